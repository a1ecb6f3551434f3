using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace SeldeTor
{
    internal static class PdfYazici
    {
        const double Pt = 72.0 / 25.4;
        static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

        public static byte[] Yaz(List<PdfSayfa> sayfalar, string baslik)
        {
            if (sayfalar == null || sayfalar.Count == 0)
                throw new ArgumentException("PDF için sayfa yok.");
            PdfBelgesi b = new PdfBelgesi();
            int katalog = b.Ayir(), agac = b.Ayir(), font = b.Ayir(), bilgi = b.Ayir();
            List<int> cocuklar = new List<int>();
            Dictionary<BaskiKatmani, string> katmanlar = new Dictionary<BaskiKatmani, string>();
            foreach (PdfSayfa s in sayfalar)
            {
                StringBuilder ic = new StringBuilder();
                StringBuilder kaynak = new StringBuilder();
                Dictionary<double, string> saydamlar = new Dictionary<double, string>();
                int no = 0;
                foreach (PdfGorsel g in s.Gorseller)
                {
                    if (g == null || g.Jpeg == null)
                        continue;
                    JpegBilgisi j = Oku(g.Jpeg);
                    GorselYaz(b, ic, kaynak, j, g, ref no);
                }
                if (s.Katman != null)
                    KatmanYaz(ic, s.Katman, saydamlar);
                StringBuilder gs = new StringBuilder();
                foreach (KeyValuePair<double, string> kv in saydamlar)
                    gs.Append('/').Append(kv.Value).Append(" << /ca ").Append(Sayi(kv.Key)).Append(" /CA ").Append(Sayi(kv.Key)).Append(" >> ");
                int icerik = b.Akis("", Latin(ic.ToString()));
                int sayfa = b.Nesne("<< /Type /Page /Parent " + agac + " 0 R /MediaBox [0 0 " + Sayi(Baski.SayfaGenisligi * Pt) + " " + Sayi(Baski.SayfaYuksekligi * Pt) + "]"
                    + " /Resources << /Font << /F1 " + font + " 0 R >> /XObject << " + kaynak + ">>"
                    + (gs.Length > 0 ? " /ExtGState << " + gs + ">>" : "") + " >> /Contents " + icerik + " 0 R >>");
                cocuklar.Add(sayfa);
            }
            StringBuilder kids = new StringBuilder();
            foreach (int c in cocuklar)
                kids.Append(c).Append(" 0 R ");
            b.Yaz(katalog, "<< /Type /Catalog /Pages " + agac + " 0 R >>");
            b.Yaz(agac, "<< /Type /Pages /Kids [" + kids + "] /Count " + cocuklar.Count + " >>");
            b.Yaz(font, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding << /Type /Encoding /BaseEncoding /WinAnsiEncoding"
                + " /Differences [208 /Gbreve 221 /Idotaccent /Scedilla 240 /gbreve 253 /dotlessi /scedilla] >> >>");
            b.Yaz(bilgi, "<< /Title " + Unicode(baslik ?? "SeldeTor") + " /Producer (SeldeTor) /CreationDate (D:"
                + DateTime.UtcNow.ToString("yyyyMMddHHmmss", Ci) + "Z) >>");
            return b.Bitir(katalog, bilgi);
        }

        static void GorselYaz(PdfBelgesi b, StringBuilder ic, StringBuilder kaynak, JpegBilgisi j, PdfGorsel g, ref int no)
        {
            double w = g.GenislikMm * Pt, h = g.YukseklikMm * Pt;
            double cx = (g.XMm + g.GenislikMm / 2) * Pt, cy = (Baski.SayfaYuksekligi - g.YMm - g.YukseklikMm / 2) * Pt;
            double a = -g.Aci * Math.PI / 180.0, cos = Math.Cos(a), sin = Math.Sin(a);
            ic.Append("q 1 0 0 1 ").Append(Sayi(cx)).Append(' ').Append(Sayi(cy)).Append(" cm ")
                .Append(Sayi(cos)).Append(' ').Append(Sayi(sin)).Append(' ').Append(Sayi(-sin)).Append(' ').Append(Sayi(cos)).Append(" 0 0 cm\n");
            if (j.Bicim == GorselBicimi.Katman)
            {
                foreach (KatmanParcasi p in j.Parcalar)
                {
                    string ad = "Im" + (++no);
                    kaynak.Append('/').Append(ad).Append(' ').Append(ResimNesnesi(b, p.Bilgi, p.Tur == 1)).Append(" 0 R ");
                    double sx = w / j.Genislik, sy = h / j.Yukseklik;
                    ic.Append("q ").Append(Sayi(p.G * sx)).Append(" 0 0 ").Append(Sayi(p.Yk * sy)).Append(' ')
                        .Append(Sayi(-w / 2 + p.X * sx)).Append(' ').Append(Sayi(h / 2 - (p.Y + p.Yk) * sy)).Append(" cm ")
                        .Append(p.Tur == 1 ? "0 g " : "").Append('/').Append(ad).Append(" Do Q\n");
                }
            }
            else
            {
                string ad = "Im" + (++no);
                kaynak.Append('/').Append(ad).Append(' ').Append(ResimNesnesi(b, j, false)).Append(" 0 R ");
                ic.Append("q ").Append(Sayi(w)).Append(" 0 0 ").Append(Sayi(h)).Append(' ').Append(Sayi(-w / 2)).Append(' ').Append(Sayi(-h / 2))
                    .Append(" cm /").Append(ad).Append(" Do Q\n");
            }
            if (g.Kelimeler != null && j.Genislik > 0 && j.Yukseklik > 0)
            {
                double sx = w / j.Genislik, sy = h / j.Yukseklik;
                ic.Append("BT 3 Tr\n");
                foreach (PdfKelime k in g.Kelimeler)
                {
                    if (k == null || string.IsNullOrEmpty(k.Metin) || k.Genislik <= 0 || k.Yukseklik <= 0)
                        continue;
                    double boy = k.Yukseklik * sy;
                    double olcu = BaskiCizim.Genislik(k.Metin.TrimEnd(), boy);
                    double tz = olcu > 0 ? 100.0 * k.Genislik * sx / olcu : 100.0;
                    ic.Append("/F1 ").Append(Sayi(boy)).Append(" Tf ").Append(Sayi(tz)).Append(" Tz 1 0 0 1 ")
                        .Append(Sayi(-w / 2 + k.X * sx)).Append(' ').Append(Sayi(h / 2 - (k.Y + k.Yukseklik * 0.8) * sy))
                        .Append(" Tm ").Append(Metin(k.Metin)).Append(" Tj\n");
                }
                ic.Append("ET\n");
            }
            ic.Append("Q\n");
        }

        static int ResimNesnesi(PdfBelgesi b, JpegBilgisi j, bool maske)
        {
            StringBuilder s = new StringBuilder("<< /Type /XObject /Subtype /Image /Width " + j.Genislik + " /Height " + j.Yukseklik);
            if (maske)
                s.Append(" /ImageMask true");
            else
                s.Append(" /ColorSpace ").Append(j.Bilesen == 1 ? "/DeviceGray" : j.Bilesen == 4 ? "/DeviceCMYK" : "/DeviceRGB").Append(" /BitsPerComponent ").Append(j.Bit);
            byte[] veri = new byte[j.VeriBoyu];
            Buffer.BlockCopy(j.Veri, j.VeriBasi, veri, 0, j.VeriBoyu);
            if (j.Bicim == GorselBicimi.Jpeg)
                s.Append(" /Filter /DCTDecode");
            else if (j.Bicim == GorselBicimi.Png)
                s.Append(" /Filter /FlateDecode /DecodeParms << /Predictor 15 /Colors ").Append(j.Bilesen).Append(" /BitsPerComponent ").Append(j.Bit).Append(" /Columns ").Append(j.Genislik).Append(" >>");
            else
            {
                s.Append(" /Filter /CCITTFaxDecode /DecodeParms << /K -1 /Columns ").Append(j.Genislik).Append(" /Rows ").Append(j.Yukseklik)
                    .Append(j.SiyahBir ? " /BlackIs1 true" : "").Append(" >>");
                if (j.BitTers)
                    for (int i = 0; i < veri.Length; i++)
                        veri[i] = TersBit(veri[i]);
            }
            return b.Akis(s.Append(" >>").ToString(), veri);
        }

        static byte TersBit(byte v)
        {
            int r = 0;
            for (int i = 0; i < 8; i++)
                if ((v & (1 << i)) != 0)
                    r |= 0x80 >> i;
            return (byte)r;
        }

        static void KatmanYaz(StringBuilder ic, BaskiKatmani k, Dictionary<double, string> saydamlar)
        {
            foreach (KatmanOgesi o in k.Ogeler)
            {
                KatmanYazi y = o as KatmanYazi;
                KatmanCerceve c = o as KatmanCerceve;
                KatmanCizgi z = o as KatmanCizgi;
                if (y != null && !string.IsNullOrEmpty(y.Metin) && y.BoyMm > 0)
                {
                    ic.Append("q ");
                    if (y.Saydamlik < 1.0)
                    {
                        double a = Math.Round(Math.Max(0, y.Saydamlik), 3);
                        string ad;
                        if (!saydamlar.TryGetValue(a, out ad))
                        {
                            ad = "GS" + (saydamlar.Count + 1);
                            saydamlar[a] = ad;
                        }
                        ic.Append('/').Append(ad).Append(" gs ");
                    }
                    double r = y.Aci * Math.PI / 180.0;
                    ic.Append(Renk(y.Renk)).Append(" rg 1 0 0 1 ").Append(Sayi(y.XMm * Pt)).Append(' ').Append(Sayi((Baski.SayfaYuksekligi - y.YMm) * Pt)).Append(" cm ")
                        .Append(Sayi(Math.Cos(r))).Append(' ').Append(Sayi(Math.Sin(r))).Append(' ').Append(Sayi(-Math.Sin(r))).Append(' ').Append(Sayi(Math.Cos(r))).Append(" 0 0 cm ")
                        .Append("BT /F1 ").Append(Sayi(y.BoyMm * Pt)).Append(" Tf ")
                        .Append(Sayi(-BaskiCizim.Genislik(y.Metin, y.BoyMm) / 2 * Pt)).Append(' ').Append(Sayi(-BaskiCizim.TabanPayi(y.BoyMm) * Pt))
                        .Append(" Td ").Append(Metin(y.Metin)).Append(" Tj ET Q\n");
                }
                else if (c != null)
                {
                    double x = c.XMm * Pt, ust = (Baski.SayfaYuksekligi - c.YMm) * Pt, w = c.GenislikMm * Pt, h = c.YukseklikMm * Pt;
                    double rr = Math.Min(c.YaricapMm * Pt, Math.Min(w, h) / 2), kk = rr * 0.5523;
                    double alt = ust - h;
                    ic.Append("q ").Append(Renk(c.Renk)).Append(" RG ").Append(Sayi(c.KalinlikMm * Pt)).Append(" w ")
                        .Append(Sayi(x + rr)).Append(' ').Append(Sayi(ust)).Append(" m ")
                        .Append(Sayi(x + w - rr)).Append(' ').Append(Sayi(ust)).Append(" l ")
                        .Append(Sayi(x + w - rr + kk)).Append(' ').Append(Sayi(ust)).Append(' ').Append(Sayi(x + w)).Append(' ').Append(Sayi(ust - rr + kk)).Append(' ').Append(Sayi(x + w)).Append(' ').Append(Sayi(ust - rr)).Append(" c ")
                        .Append(Sayi(x + w)).Append(' ').Append(Sayi(alt + rr)).Append(" l ")
                        .Append(Sayi(x + w)).Append(' ').Append(Sayi(alt + rr - kk)).Append(' ').Append(Sayi(x + w - rr + kk)).Append(' ').Append(Sayi(alt)).Append(' ').Append(Sayi(x + w - rr)).Append(' ').Append(Sayi(alt)).Append(" c ")
                        .Append(Sayi(x + rr)).Append(' ').Append(Sayi(alt)).Append(" l ")
                        .Append(Sayi(x + rr - kk)).Append(' ').Append(Sayi(alt)).Append(' ').Append(Sayi(x)).Append(' ').Append(Sayi(alt + rr - kk)).Append(' ').Append(Sayi(x)).Append(' ').Append(Sayi(alt + rr)).Append(" c ")
                        .Append(Sayi(x)).Append(' ').Append(Sayi(ust - rr)).Append(" l ")
                        .Append(Sayi(x)).Append(' ').Append(Sayi(ust - rr + kk)).Append(' ').Append(Sayi(x + rr - kk)).Append(' ').Append(Sayi(ust)).Append(' ').Append(Sayi(x + rr)).Append(' ').Append(Sayi(ust)).Append(" c s Q\n");
                }
                else if (z != null)
                {
                    ic.Append("q ").Append(Renk(z.Renk)).Append(" RG ").Append(Sayi(z.KalinlikMm * Pt)).Append(" w ")
                        .Append(Sayi(z.X1Mm * Pt)).Append(' ').Append(Sayi((Baski.SayfaYuksekligi - z.Y1Mm) * Pt)).Append(" m ")
                        .Append(Sayi(z.X2Mm * Pt)).Append(' ').Append(Sayi((Baski.SayfaYuksekligi - z.Y2Mm) * Pt)).Append(" l S Q\n");
                }
            }
        }

        static string Renk(int rgb)
        {
            return Sayi(((rgb >> 16) & 255) / 255.0) + " " + Sayi(((rgb >> 8) & 255) / 255.0) + " " + Sayi((rgb & 255) / 255.0);
        }

        static string Sayi(double d)
        {
            if (double.IsNaN(d) || double.IsInfinity(d))
                return "0";
            return Math.Round(d, 4).ToString("0.####", Ci);
        }

        static string Metin(string s)
        {
            StringBuilder sb = new StringBuilder("(");
            foreach (char c in s)
            {
                char k = Kod(c);
                if (k == '(' || k == ')' || k == '\\')
                    sb.Append('\\');
                sb.Append(k);
            }
            return sb.Append(')').ToString();
        }

        static char Kod(char c)
        {
            switch (c)
            {
                case 'Ğ': return '\u00D0';
                case 'İ': return '\u00DD';
                case 'Ş': return '\u00DE';
                case 'ğ': return '\u00F0';
                case 'ı': return '\u00FD';
                case 'ş': return '\u00FE';
                case '—': return '\u0097';
                case '–': return '\u0096';
                case '‘': return '\u0091';
                case '’': return '\u0092';
                case '“': return '\u0093';
                case '”': return '\u0094';
                case '•': return '\u0095';
                case '…': return '\u0085';
                case '€': return '\u0080';
                case '\u00D0': case '\u00DD': case '\u00DE': case '\u00F0': case '\u00FD': case '\u00FE': return '?';
            }
            if (c >= ' ' && c < 127 || c >= '\u00A0' && c <= '\u00FF')
                return c;
            return '?';
        }

        static string Unicode(string s)
        {
            StringBuilder sb = new StringBuilder("<FEFF");
            foreach (char c in s)
                sb.Append(((int)c).ToString("X4", Ci));
            return sb.Append('>').ToString();
        }

        static byte[] Latin(string s)
        {
            byte[] b = new byte[s.Length];
            for (int i = 0; i < s.Length; i++)
                b[i] = (byte)s[i];
            return b;
        }

        internal static JpegBilgisi Oku(byte[] v)
        {
            if (v.Length > 4 && v[0] == 0xFF && v[1] == 0xD8)
                return JpegOku(v);
            if (v.Length > 8 && v[0] == 0x89 && v[1] == 'P' && v[2] == 'N' && v[3] == 'G')
                return PngOku(v);
            if (v.Length > 8 && (v[0] == 'I' && v[1] == 'I' || v[0] == 'M' && v[1] == 'M'))
                return TiffOku(v);
            if (v.Length > 16 && v[0] == 'S' && v[1] == 'K' && v[2] == 'T' && v[3] == 'M')
                return KatmanOku(v);
            throw new InvalidDataException("Görsel biçimi tanınmadı.");
        }

        static JpegBilgisi JpegOku(byte[] v)
        {
            int i = 2;
            while (i + 9 < v.Length)
            {
                if (v[i] != 0xFF)
                {
                    i++;
                    continue;
                }
                byte m = v[i + 1];
                if (m == 0xFF || m == 0x01 || m >= 0xD0 && m <= 0xD9)
                {
                    i += m == 0xFF ? 1 : 2;
                    continue;
                }
                int boy = (v[i + 2] << 8) | v[i + 3];
                if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                {
                    JpegBilgisi j = new JpegBilgisi();
                    j.Bicim = GorselBicimi.Jpeg;
                    j.Yukseklik = (v[i + 5] << 8) | v[i + 6];
                    j.Genislik = (v[i + 7] << 8) | v[i + 8];
                    j.Bilesen = v[i + 9];
                    j.Veri = v;
                    j.VeriBasi = 0;
                    j.VeriBoyu = v.Length;
                    return j;
                }
                i += 2 + boy;
            }
            throw new InvalidDataException("JPEG boyutu okunamadı.");
        }

        static int Buyuk(byte[] v, int i)
        {
            return (v[i] << 24) | (v[i + 1] << 16) | (v[i + 2] << 8) | v[i + 3];
        }

        static JpegBilgisi PngOku(byte[] v)
        {
            JpegBilgisi j = new JpegBilgisi();
            j.Bicim = GorselBicimi.Png;
            MemoryStream idat = new MemoryStream();
            int i = 8;
            while (i + 8 <= v.Length)
            {
                int boy = Buyuk(v, i);
                string tur = Encoding.ASCII.GetString(v, i + 4, 4);
                if (tur == "IHDR")
                {
                    j.Genislik = Buyuk(v, i + 8);
                    j.Yukseklik = Buyuk(v, i + 12);
                    j.Bit = v[i + 16];
                    int renk = v[i + 17];
                    if (renk != 0 && renk != 2 || v[i + 20] != 0)
                        throw new InvalidDataException("PNG türü desteklenmiyor.");
                    j.Bilesen = renk == 0 ? 1 : 3;
                }
                else if (tur == "IDAT")
                    idat.Write(v, i + 8, boy);
                else if (tur == "IEND")
                    break;
                i += 12 + boy;
            }
            j.Veri = idat.ToArray();
            j.VeriBasi = 0;
            j.VeriBoyu = j.Veri.Length;
            return j;
        }

        public static JpegBilgisi TiffOku(byte[] v)
        {
            bool ii = v[0] == 'I';
            Func<int, int> k16 = delegate(int o) { return ii ? v[o] | (v[o + 1] << 8) : (v[o] << 8) | v[o + 1]; };
            Func<int, int> k32 = delegate(int o) { return ii ? v[o] | (v[o + 1] << 8) | (v[o + 2] << 16) | (v[o + 3] << 24) : Buyuk(v, o); };
            int ifd = k32(4);
            int n = k16(ifd);
            int w = 0, h = 0, sikistirma = 1, foto = 0, dolgu = 1, satir = int.MaxValue, seritSayisi = 0;
            int[] baslar = null, boylar = null;
            for (int e = 0; e < n; e++)
            {
                int o = ifd + 2 + e * 12;
                int etiket = k16(o), tip = k16(o + 2), sayi = k32(o + 4);
                Func<int, int> deger = delegate(int s)
                {
                    int boy = tip == 3 ? 2 : 4;
                    int yer = sayi * boy > 4 ? k32(o + 8) + s * boy : o + 8 + s * boy;
                    return tip == 3 ? k16(yer) : k32(yer);
                };
                switch (etiket)
                {
                    case 256: w = deger(0); break;
                    case 257: h = deger(0); break;
                    case 259: sikistirma = deger(0); break;
                    case 262: foto = deger(0); break;
                    case 266: dolgu = deger(0); break;
                    case 278: satir = deger(0); break;
                    case 273:
                        seritSayisi = sayi;
                        baslar = new int[sayi];
                        for (int s = 0; s < sayi; s++)
                            baslar[s] = deger(s);
                        break;
                    case 279:
                        boylar = new int[sayi];
                        for (int s = 0; s < sayi; s++)
                            boylar[s] = deger(s);
                        break;
                }
            }
            if (sikistirma != 4 || baslar == null || boylar == null)
                throw new ArgumentException("TIFF CCITT G4 değil.");
            JpegBilgisi j = new JpegBilgisi();
            j.Bicim = GorselBicimi.Ccitt;
            j.Genislik = w;
            j.Yukseklik = seritSayisi > 1 ? Math.Min(h, satir) : h;
            j.Bilesen = 1;
            j.Bit = 1;
            j.SiyahBir = foto == 1;
            j.BitTers = dolgu == 2;
            j.Veri = v;
            j.VeriBasi = baslar[0];
            j.VeriBoyu = boylar[0];
            return j;
        }

        static JpegBilgisi KatmanOku(byte[] v)
        {
            JpegBilgisi j = new JpegBilgisi();
            j.Bicim = GorselBicimi.Katman;
            j.Genislik = Buyuk(v, 4);
            j.Yukseklik = Buyuk(v, 8);
            int n = Buyuk(v, 12);
            j.Parcalar = new List<KatmanParcasi>();
            int i = 16;
            for (int s = 0; s < n; s++)
            {
                KatmanParcasi p = new KatmanParcasi();
                p.Tur = v[i];
                p.X = Buyuk(v, i + 1);
                p.Y = Buyuk(v, i + 5);
                p.G = Buyuk(v, i + 9);
                p.Yk = Buyuk(v, i + 13);
                int boy = Buyuk(v, i + 17);
                p.Veri = new byte[boy];
                Buffer.BlockCopy(v, i + 21, p.Veri, 0, boy);
                p.Bilgi = Oku(p.Veri);
                j.Parcalar.Add(p);
                i += 21 + boy;
            }
            j.Veri = v;
            j.VeriBoyu = v.Length;
            return j;
        }

        sealed class PdfBelgesi
        {
            readonly MemoryStream akis = new MemoryStream();
            readonly List<long> yerler = new List<long>();

            public PdfBelgesi()
            {
                Ekle("%PDF-1.5\n%\u00E2\u00E3\u00CF\u00D3\n");
            }

            void Ekle(string s)
            {
                byte[] b = Latin(s);
                akis.Write(b, 0, b.Length);
            }

            public int Ayir()
            {
                yerler.Add(-1);
                return yerler.Count;
            }

            public void Yaz(int no, string govde)
            {
                yerler[no - 1] = akis.Position;
                Ekle(no + " 0 obj\n" + govde + "\nendobj\n");
            }

            public int Nesne(string govde)
            {
                int no = Ayir();
                Yaz(no, govde);
                return no;
            }

            public int Akis(string sozluk, byte[] veri)
            {
                int no = Ayir();
                yerler[no - 1] = akis.Position;
                string s = sozluk.Length > 0 ? sozluk.Substring(0, sozluk.Length - 2) : "<<";
                if (sozluk.Length == 0 && veri.Length > 512)
                {
                    using (MemoryStream z = new MemoryStream())
                    {
                        z.WriteByte(0x78);
                        z.WriteByte(0x9C);
                        using (DeflateStream d = new DeflateStream(z, CompressionMode.Compress, true))
                            d.Write(veri, 0, veri.Length);
                        uint a = Adler(veri);
                        z.WriteByte((byte)(a >> 24));
                        z.WriteByte((byte)(a >> 16));
                        z.WriteByte((byte)(a >> 8));
                        z.WriteByte((byte)a);
                        veri = z.ToArray();
                    }
                    s += " /Filter /FlateDecode";
                }
                Ekle(no + " 0 obj\n" + s + " /Length " + veri.Length + " >>\nstream\n");
                akis.Write(veri, 0, veri.Length);
                Ekle("\nendstream\nendobj\n");
                return no;
            }

            static uint Adler(byte[] d)
            {
                uint a = 1, b = 0;
                foreach (byte x in d)
                {
                    a = (a + x) % 65521;
                    b = (b + a) % 65521;
                }
                return (b << 16) | a;
            }

            public byte[] Bitir(int kok, int bilgi)
            {
                long xref = akis.Position;
                StringBuilder s = new StringBuilder();
                s.Append("xref\n0 ").Append(yerler.Count + 1).Append("\n0000000000 65535 f \n");
                foreach (long y in yerler)
                    s.Append(y.ToString("D10", Ci)).Append(" 00000 n \n");
                s.Append("trailer\n<< /Size ").Append(yerler.Count + 1).Append(" /Root ").Append(kok).Append(" 0 R /Info ").Append(bilgi)
                    .Append(" 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
                Ekle(s.ToString());
                return akis.ToArray();
            }
        }
    }
}
