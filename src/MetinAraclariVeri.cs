/*
 * Turns scanned identity fields into keystroke and text sequences, collects OCR text regions into
 * clipboard text or Word paragraphs, and orders scanned pages for printing and layout. YazmaDizisi
 * normalises the separator and trailing codes, then builds Parca items through TusEkle and
 * MetinEkle. Sayfalar and BaskiSayfalari build numbered MetinSayfasi lists from a TaramaIcerigi.
 * YerlesimSirasi then reorders such a list to follow a SigdirSonuc layout and renumbers it.
 * YatayYaziOrani supplies the text-direction ratio that GosterimYonu compares with YaziYonuEsigi
 * to decide whether a 90/270 rotation is kept.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;

namespace SeldeTor
{
    // Taranan bilgi dizisini klavye olaylarına çevirme kuralları ve metin toplama:
    // bilgi dizisi → araya kod → sondaki kod → "yazma dizisi" (gönderilecek tuş/metin listesi),
    // ayrıca belgeden gelen metin bölgeleri → panoya gidecek metin ve Word belgesindeki paragraflar.
    // Aynı sınıf, sayfa listelerini baskı ve yerleşim sırasına dizer ve bir resimdeki
    // yatay/dikey yazı oranını ölçer.
    internal static class MetinAraclariVeri
    {
        /// <summary>
        /// Two CRLF pairs, so BolgeMetni leaves exactly one blank line between regions.
        /// </summary>
        public const string BolgeAyraci = "\r\n\r\n";
        /// <summary>
        /// GosterimYonu compares this with YatayYaziOrani: 2.0 means row variation is at least
        /// twice column variation.
        /// </summary>
        public const double YaziYonuEsigi = 2.0;

        /// <summary>
        /// Parallel to ArayaAdlari by index: the codes are compared in code, and the names are what
        /// is shown to the user.
        /// </summary>
        public static readonly string[] ArayaKodlari = { "tab", "satir", "bosluk", "yok" };

        public static readonly string[] ArayaAdlari = { "Tab", "Satır", "Boşluk", "Yok" };

        /// <summary>
        /// Parallel to SondakiAdlari by index, in the same way as the separator arrays.
        /// </summary>
        public static readonly string[] SondakiKodlari = { "yok", "enter", "tab" };

        public static readonly string[] SondakiAdlari = { "Yok", "Enter", "Tab" };

        /// <summary>
        /// Same order as the four values from KimlikBilgileri; KisaAdlar is the shorter form that
        /// SiraOzeti uses.
        /// </summary>
        public static readonly string[] AlanAdlari = { "Adı", "Soyadı", "T.C. kimlik no", "Doğum tarihi" };

        public static readonly string[] KisaAdlar = { "Adı", "Soyadı", "T.C.", "Doğum tarihi" };

        /// <summary>
        /// Any code not in ArayaKodlari, including null, falls back to "tab".
        /// </summary>
        public static string ArayaDuzelt(string kod)
        {
            if (Array.IndexOf(ArayaKodlari, kod) < 0)
            {
                return "tab";
            }
            return kod;
        }
        /// <summary>
        /// Unknown codes fall back to "yok", meaning no trailing key.
        /// </summary>
        public static string SondakiDuzelt(string kod)
        {
            if (Array.IndexOf(SondakiKodlari, kod) < 0)
            {
                return "yok";
            }
            return kod;
        }
        /// <summary>
        /// "tab" and anything normalised to it gets ⇥.
        /// </summary>
        public static string ArayaIzi(string araya)
        {
            switch (ArayaDuzelt(araya))
            {
                case "satir":
                    return "↵";
                case "bosluk":
                    return "␣";
                case "yok":
                    return "+";
            }
            return "⇥";
        }
        /// <summary>
        /// For "bosluk" this gives "Adı ␣ Soyadı ␣ T.C. ␣ Doğum tarihi".
        /// </summary>
        public static string SiraOzeti(string araya)
        {
            return string.Join(" " + ArayaIzi(araya) + " ", KisaAdlar);
        }
        /// <summary>
        /// Always returns four strings in AlanAdlari order; a null result or a null field becomes
        /// "".
        /// </summary>
        public static string[] KimlikBilgileri(MrzSonucu r)
        {
            if (r == null)
            {
                return new[] { "", "", "", "" };
            }
            return new[] { r.Ad ?? "", r.Soyad ?? "", r.TcKimlikNo ?? "", r.DogumTarihi ?? "" };
        }
        /// <summary>
        /// Counts entries with at least one non-whitespace character; {"Ali", " ", null, "1"} gives
        /// 2.
        /// </summary>
        public static int BilgiSayisi(IList<string> bilgiler)
        {
            int n = 0;
            if (bilgiler != null)
            {
                foreach (string b in bilgiler)
                {
                    if (!string.IsNullOrEmpty(b) && b.Trim().Length > 0)
                    {
                        n++;
                    }
                }
            }
            return n;
        }

        // "Yazma dizisi": bilgi dizisi → gönderilecek tuş/metin listesi.
        public static List<Parca> YazmaDizisi(IList<string> bilgiler, string araya, string sondaki)
        {
            // Normalising first means unknown codes behave like the defaults in the comparisons
            // below.
            araya = ArayaDuzelt(araya);
            sondaki = SondakiDuzelt(sondaki);
            var l = new List<Parca>();
            // A separator goes only between entries that are actually written, so blank entries
            // never cause doubled separators.
            var ilk = true;
            if (bilgiler != null)
            {
                foreach (string b in bilgiler)
                {
                    string t = (b ?? "").Trim();
                    if (t.Length == 0) continue;
                    if (!ilk)
                    {
                        // "yok" adds nothing. "bosluk" adds a text space, which MetinEkle merges
                        // into the previous text. For {"Ali","Veli"} with "bosluk" and "enter" the
                        // result is ["Ali Veli"] then [Enter].
                        if (araya == "tab") TusEkle(l, "Tab");
                        else if (araya == "satir") TusEkle(l, "Enter");
                        else if (araya == "bosluk") MetinEkle(l, " ");
                    }
                    MetinEkle(l, t);
                    ilk = false;
                }
            }
            // The trailing key is added only when something was written, so blank input yields an
            // empty list.
            if (l.Count > 0)
            {
                if (sondaki == "enter") TusEkle(l, "Enter");
                else if (sondaki == "tab") TusEkle(l, "Tab");
            }
            return l;
        }

        /// <summary>
        /// A key item has Tus set and Metin left unset.
        /// </summary>
        static void TusEkle(List<Parca> l, string tus)
        {
            var m = new Parca();
            m.Tus = tus;
            l.Add(m);
        }

        /// <summary>
        /// Appends to the last item when that item is text (no Tus, non-null Metin). Consecutive
        /// texts therefore become one item, and any key item starts a new run.
        /// </summary>
        static void MetinEkle(List<Parca> l, string m)
        {
            if (l.Count > 0 && string.IsNullOrEmpty(l[l.Count - 1].Tus) && l[l.Count - 1].Metin != null)
            {
                l[l.Count - 1].Metin += m;
                return;
            }
            var el = new Parca();
            el.Metin = m;
            l.Add(el);
        }
        /// <summary>
        /// Text items are quoted and keys are bracketed, e.g. "Ali" [Tab] "Veli" [Enter].
        /// </summary>
        public static string DiziOzeti(IList<Parca> l)
        {
            var p = new List<string>();
            foreach (Parca x in l)
            {
                p.Add(string.IsNullOrEmpty(x.Tus) ? "\"" + x.Metin + "\"" : "[" + x.Tus + "]");
            }
            return string.Join(" ", p.ToArray());
        }

        // Kaynaktan gelen metin bölgeleri pano metnine dönüştürülür. Boş bölgeler
        // hiç eklenmez ve geçerli bölgeler arasına tek boş satır girer.
        public static string BolgeMetni(IList<MetinBolgesi> bolgeler)
        {
            var p = new List<string>();
            if (bolgeler != null)
            {
                foreach (MetinBolgesi x in bolgeler)
                {
                    // A null region becomes "" and is skipped. The blank test uses a trimmed copy,
                    // but the MetinKirp result itself is what gets added.
                    string t = x == null ? "" : MetinSecHesap.MetinKirp(x.Metin);
                    if (t.Trim().Length <= 0) continue;
                    p.Add(t);
                }
            }
            return string.Join(BolgeAyraci, p.ToArray());
        }
        /// <summary>
        /// Uses the same filter as BolgeMetni, with an empty paragraph between kept regions in
        /// place of the blank line. OCR paragraphs keep their alignment and indent. Otherwise each
        /// text line becomes one paragraph.
        /// </summary>
        public static List<DocxParagraf> BolgeParagraflari(IList<MetinBolgesi> bolgeler)
        {
            var p = new List<DocxParagraf>();
            if (bolgeler == null) return p;
            foreach (MetinBolgesi z in bolgeler)
            {
                string t = z == null ? "" : MetinSecHesap.MetinKirp(z.Metin);
                // A null z yields "" and continues here, so z is non-null below.
                if (t.Trim().Length <= 0)
                {
                    continue;
                }
                if (p.Count > 0) p.Add(new DocxParagraf());
                if (z.Paragraflar != null && z.Paragraflar.Count > 0)
                {
                    foreach (OcrParagrafi op in z.Paragraflar)
                    {
                        if (op != null) p.Add(DocxParagrafi(op));
                    }
                    continue;
                }
                // CRLF is replaced before lone CR so it counts as one break; "a\r\nb\rc" gives
                // three paragraphs.
                string[] sat = t.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                foreach (string le in sat) p.Add(new DocxParagraf(le));
            }
            return p;
        }
        public static List<DocxParagraf> SayfaParagraflari(IList<List<OcrParagrafi>> sayfalar)
        {
            // Birinci sayfa doğrudan eklenir, sonrakiler sayfa sonu paragrafıyla başlar.
            var p = new List<DocxParagraf>();
            if (sayfalar == null) return p;
            for (int i = 0; i < sayfalar.Count; i++)
            {
                // The page-break paragraph is added even when the page is null or empty, so n
                // pages always produce n−1 breaks.
                if (i > 0)
                {
                    var ks = new DocxParagraf();
                    ks.SayfaSonu = true;
                    p.Add(ks);
                }
                if (sayfalar[i] != null)
                {
                    foreach (OcrParagrafi op in sayfalar[i])
                    {
                        if (op != null) p.Add(DocxParagrafi(op));
                    }
                }
            }
            return p;
        }
        /// <summary>
        /// Alignment defaults to "sol" when the OCR paragraph has none.
        /// </summary>
        static DocxParagraf DocxParagrafi(OcrParagrafi p)
        {
            var dp = new DocxParagraf(p.Metin);
            dp.Hiza = p.Hiza ?? "sol";
            dp.Girinti = p.Girinti;
            return dp;
        }

        // Uzun metnin ilk sözcükleri: boşluklar teke indirilir, sınırı aşan metin "…" ile kısaltılır.
        public static string IlkSozcukler(string metin, int enCok)
        {
            // A space is emitted only before the next non-space character, so leading and trailing
            // whitespace vanish: "  a \n b  " becomes "a b".
            var b = new StringBuilder();
            bool ara = false;
            foreach (char c in metin ?? "")
            {
                if (char.IsWhiteSpace(c)) { ara = b.Length > 0; continue; }
                if (ara) { b.Append(' '); ara = false; }
                b.Append(c);
            }
            string tek = b.ToString();
            if (tek.Length <= enCok) return tek;
            // An empty char array makes TrimEnd drop whitespace. With enCok 4, "abc def" becomes
            // "abc…", so the result can be one character longer than enCok.
            return tek.Substring(0, enCok).TrimEnd(new char[0]) + "…";
        }
        public static RectangleF Dikdortgen(PointF a, PointF b, SizeF sinir)
        {
            // Sürükleme dikdörtgeni: noktalar (0,0–sinir) aralığına kırpılır, köşeler normalize edilir.
            float x1 = Math.Max(0, Math.Min(a.X, b.X)), y1 = Math.Max(0, Math.Min(a.Y, b.Y));
            float x2 = Math.Min(sinir.Width, Math.Max(a.X, b.X)), y2 = Math.Min(sinir.Height, Math.Max(a.Y, b.Y));
            // Gives Empty when the clipped box has no width or height. Example: a (-5,10), b
            // (50,40) and sinir 40×30 give (0,10)–(40,30).
            if (x2 <= x1 || y2 <= y1) return RectangleF.Empty;
            return RectangleF.FromLTRB(x1, y1, x2, y2);
        }
        // Dört köşe noktasından yüz boyutu; uzun kenar 3000'i aşarsa orantılı küçültülür.
        public static Size YuzBoyutu(double[] k)
        {
            if (k == null || k.Length != 8) return Size.Empty;
            double pw = Math.Max(Uzaklik(k[0], k[1], k[2], k[3]), Uzaklik(k[6], k[7], k[4], k[5]));
            double ph = Math.Max(Uzaklik(k[0], k[1], k[6], k[7]), Uzaklik(k[2], k[3], k[4], k[5]));
            double buyuk = Math.Max(pw, ph);
            // Both sides scale by the same factor to keep the aspect: 6000×3000 becomes 3000×1500.
            if (buyuk > 3000) { pw = pw * 3000 / buyuk; ph = ph * 3000 / buyuk; }
            return new Size(Math.Max(16, (int)Math.Round(pw)), Math.Max(16, (int)Math.Round(ph)));
        }
        static double Uzaklik(double x1, double y1, double x2, double y2)
        {
            double a = x2 - x1, b = y2 - y1;
            return Math.Sqrt(a * a + b * b);
        }

        /// <summary>
        /// Flattens every page of every item into one list numbered from 1 across items, while Oge
        /// and Sira keep the item and page indexes.
        /// </summary>
        public static List<MetinSayfasi> Sayfalar(TaramaIcerigi ic)
        {
            var l = new List<MetinSayfasi>();
            if (ic == null || ic.Ogeler == null) return l;
            for (int oi = 0; oi < ic.Ogeler.Count; oi++)
            {
                TaramaOgesi o = ic.Ogeler[oi];
                if (o == null || o.Sayfalar == null) continue;
                bool kimlik = o.Tur == "kimlik";
                for (int si = 0; si < o.Sayfalar.Count; si++)
                {
                    var sayfa = new MetinSayfasi();
                    sayfa.Oge = oi;
                    sayfa.Sira = si;
                    sayfa.No = l.Count + 1;
                    sayfa.Kimlik = kimlik;
                    sayfa.Bilgi = o.Sayfalar[si];
                    string rol = (sayfa.Bilgi.Rol ?? "").ToLowerInvariant();
                    // Role match is case-insensitive here. With no role, odd indexes (the second,
                    // fourth… page) count as back; a page named this way reads "3. sayfa · arka
                    // yüz".
                    sayfa.Arka = rol.Contains("arka") || rol.Contains("back") || (rol.Length == 0 && si % 2 == 1);
                    sayfa.Ad = sayfa.No + ". sayfa" + (kimlik ? (sayfa.Arka ? " · arka yüz" : " · ön yüz") : "");
                    l.Add(sayfa);
                }
            }
            return l;
        }
        // Baskı listesi: yalnız işaretli sayfalar; kimlik öğesinde ön ve arka yüz için birer sayfa
        public static List<MetinSayfasi> BaskiSayfalari(TaramaIcerigi ic, ICollection<int> cikarilan)
        {
            var l = new List<MetinSayfasi>();
            if (ic == null || ic.Ogeler == null) return l;
            int sira = 0;
            for (int oi = 0; oi < ic.Ogeler.Count; oi++)
            {
                TaramaOgesi o = ic.Ogeler[oi];
                if (o == null || o.Sayfalar == null) continue;
                if (o.Tur == "belge")
                {
                    for (int i = 0; i < o.Sayfalar.Count; i++)
                    {
                        TaramaSayfasi sp = o.Sayfalar[i];
                        if (sp == null || !sp.Isaretli) continue;
                        int no = sira++;
                        if (cikarilan != null && cikarilan.Contains(no)) continue;
                        BaskiSayfasiEkle(l, oi, i, sp, false, false);
                    }
                    continue;
                }
                bool kimlik = o.Tur == "kimlik";
                int ks = sira++;
                if (cikarilan != null && cikarilan.Contains(ks)) continue;
                bool onAlindi = false, arkaAlindi = false;
                for (int i = 0; i < o.Sayfalar.Count; i++)
                {
                    TaramaSayfasi sp = o.Sayfalar[i];
                    if (sp == null || !sp.Isaretli) continue;
                    // Role "arka" is matched exactly here. Once a front is taken, every later page
                    // counts as back, so each item keeps at most one front and one back. Unroled
                    // pages 0, 1, 2 give front, back, skipped.
                    bool arka = sp.Rol == "arka" || onAlindi;
                    if (arka ? arkaAlindi : onAlindi) continue;
                    if (arka) arkaAlindi = true; else onAlindi = true;
                    // Only "kimlik" items get side names; other items still carry the Arka flag.
                    BaskiSayfasiEkle(l, oi, i, sp, kimlik, arka);
                }
            }
            return l;
        }
        static void BaskiSayfasiEkle(List<MetinSayfasi> l, int oge, int sira, TaramaSayfasi bilgi, bool kimlik, bool arka)
        {
            var sayfa = new MetinSayfasi();
            sayfa.Oge = oge;
            sayfa.Sira = sira;
            sayfa.No = l.Count + 1;
            sayfa.Kimlik = kimlik;
            sayfa.Arka = arka;
            sayfa.Bilgi = bilgi;
            sayfa.Ad = SayfaAdi(sayfa.No, kimlik, arka);
            l.Add(sayfa);
        }
        static string SayfaAdi(int no, bool kimlik, bool arka)
        {
            return no + ". sayfa" + (kimlik ? (arka ? " · arka yüz" : " · ön yüz") : "");
        }
        /// <summary>
        /// Without a layout the same list comes back untouched, numbering included. Otherwise
        /// placed pages follow each face's reading order, unplaced pages follow in their old order
        /// with rotation and width cleared, and all pages are renumbered.
        /// </summary>
        public static List<MetinSayfasi> YerlesimSirasi(List<MetinSayfasi> sayfalar, SigdirSonuc yerlesim)
        {
            if (sayfalar == null) return new List<MetinSayfasi>();
            if (yerlesim == null) return sayfalar;
            var l = new List<MetinSayfasi>();
            var alinan = new HashSet<MetinSayfasi>();
            foreach (SigdirYuz y in yerlesim.Yuzler)
            {
                if (y == null) continue;
                var sira = new List<SigdirYerlesim>();
                var kutular = new List<RectangleF>();
                foreach (SigdirYerlesim ys in y.Yerlesimler)
                {
                    if (ys == null || ys.Oge == null) continue;
                    RectangleF kutu = MetinSecHesap.YerlesimSiniri(ys.XMm, ys.YMm, ys.GenislikMm, ys.YukseklikMm, ys.Aci);
                    int konum = 0;
                    // Insertion sort into reading order: boxes whose tops differ by at most 2
                    // share a row and sort by left. Tops/lefts 10/100, 11/20, 50/0 end as (11,20),
                    // (10,100), (50,0).
                    while (konum < kutular.Count)
                    {
                        RectangleF o = kutular[konum];
                        if (o.Top < kutu.Top - 2f) { konum++; continue; }
                        if (Math.Abs(o.Top - kutu.Top) <= 2f && kutular[konum].Left <= kutu.Left) { konum++; continue; }
                        break;
                    }
                    kutular.Insert(konum, kutu);
                    sira.Insert(konum, ys);
                }
                foreach (SigdirYerlesim ys in sira)
                {
                    MetinSayfasi sayfa = YerlesimEsi(sayfalar, alinan, ys);
                    if (sayfa == null) continue;
                    alinan.Add(sayfa);
                    // For a 90 or 270 rotation the placed height becomes the width across the
                    // shown page.
                    sayfa.Donus = MetinSecHesap.DoksaninKati(ys.Aci);
                    sayfa.Mm = sayfa.Donus % 180 == 90 ? ys.YukseklikMm : ys.GenislikMm;
                    l.Add(sayfa);
                }
            }
            foreach (MetinSayfasi sayfa in sayfalar)
            {
                if (alinan.Contains(sayfa)) continue;
                sayfa.Donus = 0;
                sayfa.Mm = 0;
                l.Add(sayfa);
            }
            // Numbers and names are rebuilt because the order changed.
            for (int i = 0; i < l.Count; i++)
            {
                l[i].No = i + 1;
                l[i].Ad = SayfaAdi(i + 1, l[i].Kimlik, l[i].Arka);
            }
            return l;
        }
        // 90/270 derece döndürülecek sayfada yazı zaten yataysa döndürme yapılmaz.
        public static int GosterimYonu(int donus, double yatayYaziOrani)
        {
            if ((donus == 90 || donus == 270) && yatayYaziOrani >= YaziYonuEsigi) return 0;
            return donus;
        }
        /// <summary>
        /// Scales so the longer side is at most 1000 and never enlarges, e.g. 4000×2000 to
        /// 1000×500. Counts dark pixels per row and column, then returns row variation over column
        /// variation. Horizontal text lines make row sums swing, so the value rises.
        /// </summary>
        public static double YatayYaziOrani(Bitmap b)
        {
            if (b == null || b.Width < 2 || b.Height < 2) return 1;
            double oran = Math.Min(1.0, 1000.0 / Math.Max(b.Width, b.Height));
            int en = Math.Max(2, (int)Math.Round(b.Width * oran));
            int yukseklik = Math.Max(2, (int)Math.Round(b.Height * oran));
            long[] satirlar = new long[yukseklik];
            long[] sutunlar = new long[en];
            long koyu = 0;
            using (Bitmap hedef = new Bitmap(en, yukseklik, PixelFormat.Format24bppRgb))
            {
                using (Graphics cizim = System.Drawing.Graphics.FromImage(hedef))
                {
                    // The white background makes transparent areas count as light.
                    cizim.Clear(Color.White);
                    cizim.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    cizim.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                    cizim.DrawImage(b, new Rectangle(0, 0, en, yukseklik));
                }
                BitmapData kilit = hedef.LockBits(
                    new Rectangle(0, 0, en, yukseklik),
                    ImageLockMode.ReadOnly,
                    PixelFormat.Format24bppRgb);
                try
                {
                    byte[] satir = new byte[en * 3];
                    for (int y = 0; y < yukseklik; y++)
                    {
                        // Rows are copied one by one because Stride may include padding beyond
                        // en*3.
                        Marshal.Copy(new IntPtr(kilit.Scan0.ToInt64() + (long)y * kilit.Stride), satir, 0, satir.Length);
                        for (int x = 0, p = 0; x < en; x++, p += 3)
                        {
                            // 24-bpp bytes are in blue, green, red order; pure red (255,0,0) gives
                            // 76, so it counts as dark.
                            int g = (satir[p + 2] * 299 + satir[p + 1] * 587 + satir[p] * 114) / 1000;
                            if (g >= 128) continue;
                            satirlar[y]++;
                            sutunlar[x]++;
                            koyu++;
                        }
                    }
                }
                finally { hedef.UnlockBits(kilit); }
            }
            // Fewer than one dark pixel per thousand returns a neutral 1; for 1000×500 that is
            // under 500 dark pixels.
            if (koyu * 1000L < (long)en * yukseklik) return 1;
            double yatay = Dalga(satirlar), dikey = Dalga(sutunlar);
            // Row variation with none across columns returns 100; no variation either way returns
            // 1.
            return dikey <= 1e-9 ? (yatay > 1e-9 ? 100 : 1) : yatay / dikey;
        }
        /// <summary>
        /// Zero ends are trimmed, then the result is variance divided by squared mean. {0,4,0,4,0}
        /// trims to {4,0,4}: mean 8/3, mean of squares 32/3, result 0.5.
        /// </summary>
        static double Dalga(long[] p)
        {
            int a = 0, c = p.Length - 1;
            while (a <= c && p[a] == 0) a++;
            while (c >= a && p[c] == 0) c--;
            int d = c - a + 1;
            if (d < 2) return 0;
            double s = 0, k = 0;
            for (int i = a; i <= c; i++) { s += p[i]; k += (double)p[i] * p[i]; }
            double ort = s / d;
            return ort <= 0 ? 0 : (k / d - ort * ort) / (ort * ort);
        }
        /// <summary>
        /// A negative linked item returns null. For "belge" faces the page index must match; for
        /// other faces the back flag must match an "arka" face. Otherwise the item's first unused
        /// page is the fallback.
        /// </summary>
        static MetinSayfasi YerlesimEsi(List<MetinSayfasi> sayfalar, HashSet<MetinSayfasi> alinan, SigdirYerlesim y)
        {
            int oge = y.Oge.KayitOgesi;
            if (oge < 0) return null;
            MetinSayfasi ilk = null;
            foreach (MetinSayfasi s in sayfalar)
            {
                if (s.Oge != oge || alinan.Contains(s)) continue;
                if ((y.Yuz == "belge" ? s.Sira == y.Oge.KayitSayfasi : s.Arka == (y.Yuz == "arka"))) return s;
                if (ilk == null) ilk = s;
            }
            return ilk;
        }
        // Sayfanın baskı genişliği (mm): kimlik kartı, kart boyutu ya da A4'e sığan genişlik.
        public static double GenislikMm(TaramaOgesi o, int g, int y)
        {
            if (g <= 0 || y <= 0) return Baski.SayfaGenisligi;
            bool yatay = (g >= y);
            if (o != null && o.Tur == "kimlik") return yatay ? KirpmaVeri.KimlikG : KirpmaVeri.KimlikY;
            if (o != null && o.Tur == "kart")
            {
                double en = 148, boy = 105;
                if (o.KartBoyut != null && o.KartBoyut.Length == 2 && o.KartBoyut[0] > 0 && o.KartBoyut[1] > 0)
                { en = o.KartBoyut[0]; boy = o.KartBoyut[1]; }
                return yatay ? Math.Max(en, boy) : Math.Min(en, boy);
            }
            // The width matches a 297 mm height at the same aspect, capped at the page width;
            // 1000×2000 gives 148.5 before the cap.
            return Math.Min(Baski.SayfaGenisligi, 297.0 * g / y);
        }
        /// <summary>
        /// Looks only at the first kimlik item, stopping at a kimlik page of another item. Returns
        /// its first back page, otherwise its first page, and null when there is no kimlik page.
        /// </summary>
        public static MetinSayfasi KimlikArkaYuzu(List<MetinSayfasi> sayfalar)
        {
            MetinSayfasi ilk = null;
            foreach (MetinSayfasi s in sayfalar)
            {
                if (!s.Kimlik) continue;
                if (ilk != null && s.Oge != ilk.Oge) break;
                if (ilk == null) ilk = s;
                if (s.Arka) return s;
            }
            return ilk;
        }
        /// <summary>
        /// Joins the boxes of OCR lines whose normalised text exactly equals an MRZ line; returns
        /// Empty when none match.
        /// </summary>
        public static RectangleF MrzKutusu(OcrSonucu sonuc, string[] mrz)
        {
            var k = RectangleF.Empty;
            if (sonuc == null || sonuc.Satirlar == null || mrz == null) return k;
            foreach (OcrSatiri sat in sonuc.Satirlar)
            {
                string n = Mrz.Normallestir(sat.Metin);
                if (Array.IndexOf(mrz, n) >= 0) k = k.IsEmpty ? sat.Kutu : RectangleF.Union(k, sat.Kutu);
            }
            return k;
        }
    }
}
