using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace SeldeTor
{
    internal static class BaskiCizim
    {
        public const double YaziBoyu = 6.72;
        public const int FiligranRengi = 0x808080;
        public const int YaziRengi = 0x111111;
        public const int DamgaRengi = 0x1A3D8F;
        const double FiligranPayi = 15.0;
        static readonly double[] FiligranBoylari = { 14.0, 22.0, 32.0 };
        static readonly double[] FiligranOranlari = { 0.5, 0.75, 1.0 };

        static readonly short[] Genislikler =
        {
            278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278,
            556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556,
            1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778,
            667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556,
            333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556,
            556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584
        };

        public static double Genislik(string metin, double boy)
        {
            if (string.IsNullOrEmpty(metin))
                return 0.0;
            double toplam = 0;
            foreach (char c in metin)
                toplam += KarakterGenisligi(c);
            return toplam * boy / 1000.0;
        }

        static int KarakterGenisligi(char c)
        {
            if (c >= 32 && c <= 126)
                return Genislikler[c - 32];
            switch (c)
            {
                case 'Ç': case 'Ü': return 722;
                case 'Ö': case 'Ğ': return 778;
                case 'Ş': return 667;
                case 'İ': case 'ı': return 278;
                case 'ç': case 'ş': return 500;
                case 'ö': case 'ü': case 'ğ': return 556;
                case '·': return 278;
                case '—': return 1000;
                case '–': return 556;
                default: return 556;
            }
        }

        public static BaskiKatmani Duzen(BaskiAyari ayar, DateTime simdi)
        {
            BaskiKatmani k = new BaskiKatmani();
            if (ayar == null)
                return k;
            BaskiFiligran f = ayar.Filigran;
            string filigran = f == null ? "" : YaziFiligranHesap.GorunenMetin(f.Yazi, false, simdi);
            if (f != null && f.Acik && filigran.Length > 0)
            {
                int b = Math.Max(0, Array.IndexOf(Baski.Boyutlar, f.Boyut));
                double uzunluk = f.Aci == 0 ? Baski.SayfaGenisligi - 2 * FiligranPayi
                    : Math.Sqrt(Baski.SayfaGenisligi * Baski.SayfaGenisligi + Baski.SayfaYuksekligi * Baski.SayfaYuksekligi) - 4 * FiligranPayi;
                KatmanYazi y = new KatmanYazi();
                y.Metin = filigran;
                y.BoyMm = Math.Min(FiligranBoylari[b], uzunluk * FiligranOranlari[b] / Genislik(filigran, 1.0));
                y.XMm = Baski.SayfaGenisligi / 2.0;
                y.YMm = Baski.SayfaYuksekligi / 2.0;
                y.Aci = f.Aci;
                y.Renk = FiligranRengi;
                y.Saydamlik = 1.0 - Math.Max(0, Math.Min(100, f.Saydam)) / 100.0;
                k.Ogeler.Add(y);
            }
            if (ayar.Yazilar == null)
                return k;
            foreach (BaskiYazisi b in ayar.Yazilar)
            {
                if (b == null || b.Metin == null || b.Metin.Trim().Length == 0)
                    continue;
                double x, ust, w, h;
                YaziFiligranHesap.Kutu(b, simdi, out x, out ust, out w, out h);
                KatmanYazi y = new KatmanYazi();
                y.Metin = YaziFiligranHesap.GorunenMetin(b.Metin, b.Damga, simdi);
                y.BoyMm = YaziBoyu;
                y.XMm = x + w / 2.0;
                y.YMm = ust + h / 2.0;
                y.Renk = b.Damga ? DamgaRengi : YaziRengi;
                k.Ogeler.Add(y);
                if (!b.Damga)
                    continue;
                KatmanCerceve c = new KatmanCerceve();
                c.XMm = x;
                c.YMm = ust;
                c.GenislikMm = w;
                c.YukseklikMm = h;
                c.YaricapMm = 1.5;
                c.KalinlikMm = 0.5;
                c.Renk = DamgaRengi;
                k.Ogeler.Add(c);
            }
            return k;
        }

        public static double TabanPayi(double boy)
        {
            return 0.35 * boy;
        }

        public static void Ciz(Graphics g, BaskiKatmani katman, float x, float y)
        {
            if (katman == null)
                return;
            GraphicsState durum = g.Save();
            try
            {
                g.TranslateTransform(x, y);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                foreach (KatmanOgesi o in katman.Ogeler)
                {
                    KatmanYazi yazi = o as KatmanYazi;
                    KatmanCerceve cerceve = o as KatmanCerceve;
                    KatmanCizgi cizgi = o as KatmanCizgi;
                    if (yazi != null)
                        YaziCiz(g, yazi);
                    else if (cerceve != null)
                        using (Pen p = new Pen(Renk(cerceve.Renk, 1.0), (float)cerceve.KalinlikMm))
                        using (GraphicsPath yol = Tasarim.Yuvarlak(new RectangleF((float)cerceve.XMm, (float)cerceve.YMm, (float)cerceve.GenislikMm, (float)cerceve.YukseklikMm), (float)cerceve.YaricapMm))
                            g.DrawPath(p, yol);
                    else if (cizgi != null)
                        using (Pen p = new Pen(Renk(cizgi.Renk, 1.0), (float)cizgi.KalinlikMm))
                            g.DrawLine(p, (float)cizgi.X1Mm, (float)cizgi.Y1Mm, (float)cizgi.X2Mm, (float)cizgi.Y2Mm);
                }
            }
            finally
            {
                g.Restore(durum);
            }
        }

        static void YaziCiz(Graphics g, KatmanYazi y)
        {
            if (string.IsNullOrEmpty(y.Metin) || !(y.BoyMm > 0))
                return;
            GraphicsState durum = g.Save();
            try
            {
                g.TranslateTransform((float)y.XMm, (float)y.YMm);
                g.RotateTransform((float)-y.Aci);
                using (FontFamily aile = new FontFamily("Arial"))
                using (GraphicsPath yol = new GraphicsPath())
                using (GraphicsPath taban = new GraphicsPath())
                using (SolidBrush firca = new SolidBrush(Renk(y.Renk, y.Saydamlik)))
                using (StringFormat sf = (StringFormat)StringFormat.GenericTypographic.Clone())
                using (Matrix m = new Matrix())
                {
                    sf.FormatFlags |= StringFormatFlags.NoWrap | StringFormatFlags.MeasureTrailingSpaces;
                    float w = (float)Genislik(y.Metin, y.BoyMm);
                    yol.AddString(y.Metin, aile, (int)FontStyle.Regular, (float)y.BoyMm, new PointF(-w / 2f, 0f), sf);
                    taban.AddString("H", aile, (int)FontStyle.Regular, (float)y.BoyMm, new PointF(0f, 0f), sf);
                    m.Translate(0f, (float)TabanPayi(y.BoyMm) - taban.GetBounds().Bottom);
                    yol.Transform(m);
                    g.FillPath(firca, yol);
                }
            }
            finally
            {
                g.Restore(durum);
            }
        }

        static Color Renk(int rgb, double saydamlik)
        {
            int a = (int)Math.Round(255 * Math.Max(0.0, Math.Min(1.0, saydamlik)));
            return Color.FromArgb(a, (rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255);
        }
    }
}
