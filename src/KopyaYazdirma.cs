using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;

namespace SeldeTor
{
    internal sealed class YazdirmaPlani
    {
        public readonly List<List<int>> Isler = new List<List<int>>();
        public bool CiftYuz;
        public bool CevirmeGerekir;
    }

    internal static class KopyaYazdirma
    {
        const float Inc100Mm = 0.254f;

        public static YazdirmaPlani Planla(SigdirSonuc s, bool yaziciCiftYuz, bool arkaliOnlu)
        {
            YazdirmaPlani p = new YazdirmaPlani();
            if (s == null)
                return p;
            List<int> dolu = new List<int>();
            bool arkaVar = false;
            for (int i = 0; i < s.Yuzler.Count; i++)
            {
                if (s.Yuzler[i].Yerlesimler.Count == 0)
                    continue;
                dolu.Add(i);
                if (i % 2 == 1)
                    arkaVar = true;
            }
            if (dolu.Count == 0)
                return p;
            if (!arkaliOnlu || !arkaVar)
            {
                p.Isler.Add(dolu);
                return p;
            }
            p.CiftYuz = true;
            int son = dolu[dolu.Count - 1];
            if (yaziciCiftYuz)
            {
                List<int> hepsi = new List<int>();
                for (int i = 0; i <= son; i++)
                    hepsi.Add(i);
                p.Isler.Add(hepsi);
                return p;
            }
            List<int> onler = new List<int>();
            List<int> arkalar = new List<int>();
            for (int i = 0; i <= son; i++)
                (i % 2 == 0 ? onler : arkalar).Add(i);
            p.Isler.Add(onler);
            p.Isler.Add(arkalar);
            p.CevirmeGerekir = true;
            return p;
        }

        public static bool CiftYuzBasarMi(string yazici)
        {
            try
            {
                PrinterSettings ps = Ayarlar(yazici);
                return ps.IsValid && ps.CanDuplex;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static RectangleF? BasilabilirAlan(string yazici)
        {
            try
            {
                PrinterSettings ps = Ayarlar(yazici);
                if (!ps.IsValid)
                    return null;
                RectangleF a = ps.DefaultPageSettings.PrintableArea;
                if (a.Width <= 0 || a.Height <= 0)
                    return null;
                return new RectangleF(a.X * Inc100Mm, a.Y * Inc100Mm, a.Width * Inc100Mm, a.Height * Inc100Mm);
            }
            catch (Exception)
            {
                return null;
            }
        }

        static PrinterSettings Ayarlar(string yazici)
        {
            PrinterSettings ps = new PrinterSettings();
            if (!string.IsNullOrEmpty(yazici))
                ps.PrinterName = yazici;
            return ps;
        }

        public static bool PayliYer(Image gorsel, double x, double y, double w, double h, out double px, out double py, out double pw, out double ph)
        {
            px = x;
            py = y;
            pw = w;
            ph = h;
            GorselPayi pay = gorsel == null ? null : gorsel.Tag as GorselPayi;
            if (pay == null || !(pay.PayMm > 0) || !(pay.KartGenislikMm > 0) || !(pay.KartYukseklikMm > 0))
                return false;
            double dx = pay.PayMm * w / pay.KartGenislikMm;
            double dy = pay.PayMm * h / pay.KartYukseklikMm;
            px = x - dx;
            py = y - dy;
            pw = w + 2 * dx;
            ph = h + 2 * dy;
            return true;
        }

        public static void YuzCiz(Graphics g, SigdirYuz yuz, YerlesimGorseli gorsel, float x, float y)
        {
            if (yuz == null || gorsel == null)
                return;
            foreach (SigdirYerlesim yr in yuz.Yerlesimler)
            {
                Image img = gorsel(yr);
                if (img == null || yr.GenislikMm <= 0 || yr.YukseklikMm <= 0)
                    continue;
                double gx, gy, gw, gh;
                if (!PayliYer(img, yr.XMm, yr.YMm, yr.GenislikMm, yr.YukseklikMm, out gx, out gy, out gw, out gh))
                {
                    double k = Math.Min(yr.GenislikMm / img.Width, yr.YukseklikMm / img.Height);
                    gw = img.Width * k;
                    gh = img.Height * k;
                    gx = yr.XMm + (yr.GenislikMm - gw) / 2;
                    gy = yr.YMm + (yr.YukseklikMm - gh) / 2;
                }
                GraphicsState durum = g.Save();
                try
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.TranslateTransform(x + (float)(gx + gw / 2), y + (float)(gy + gh / 2));
                    g.RotateTransform((float)yr.Aci);
                    g.DrawImage(img, new RectangleF((float)(-gw / 2), (float)(-gh / 2), (float)gw, (float)gh));
                }
                finally
                {
                    g.Restore(durum);
                }
            }
        }

        public static PrintDocument BelgeHazirla(string yazici, SigdirSonuc sonuc, List<int> yuzler, YerlesimGorseli gorsel, bool ciftYuz, string baslik, int nusha, BaskiKatmani katman, double olcek)
        {
            bool on = false, arka = false;
            foreach (int i in yuzler)
            {
                if (i % 2 == 0)
                    on = true;
                else
                    arka = true;
            }
            bool ikiYuz = ciftYuz && on && arka;
            List<int> sayfalar = new List<int>();
            nusha = Math.Max(1, nusha);
            for (int c = 0; c < nusha; c++)
            {
                sayfalar.AddRange(yuzler);
                if (ikiYuz && yuzler.Count % 2 == 1 && c < nusha - 1)
                    sayfalar.Add(-1);
            }
            YuzBelgesi belge = new YuzBelgesi(sonuc, sayfalar, gorsel, katman, olcek);
            belge.DocumentName = baslik;
            Hazirla(belge, yazici);
            if (ikiYuz && belge.PrinterSettings.IsValid && belge.PrinterSettings.CanDuplex)
                belge.PrinterSettings.Duplex = Duplex.Vertical;
            return belge;
        }

        public static PrintDocument DenemeSayfasiHazirla(string yazici)
        {
            PrintDocument belge = new PrintDocument();
            belge.DocumentName = "SeldeTor deneme sayfası";
            Hazirla(belge, yazici);
            belge.PrintPage += delegate(object s, PrintPageEventArgs e)
            {
                Graphics g = e.Graphics;
                g.PageUnit = GraphicsUnit.Millimeter;
                g.TranslateTransform(-e.PageSettings.HardMarginX * Inc100Mm, -e.PageSettings.HardMarginY * Inc100Mm);
                DenemeCiz(g);
                e.HasMorePages = false;
            };
            return belge;
        }

        static void DenemeCiz(Graphics g)
        {
            BaskiKatmani k = new BaskiKatmani();
            k.Ogeler.Add(new KatmanCizgi { X1Mm = 55, Y1Mm = 60, X2Mm = 155, Y2Mm = 60, KalinlikMm = 0.3 });
            k.Ogeler.Add(new KatmanCizgi { X1Mm = 55, Y1Mm = 55, X2Mm = 55, Y2Mm = 65, KalinlikMm = 0.3 });
            k.Ogeler.Add(new KatmanCizgi { X1Mm = 155, Y1Mm = 55, X2Mm = 155, Y2Mm = 65, KalinlikMm = 0.3 });
            k.Ogeler.Add(new KatmanYazi { Metin = "SeldeTor deneme sayfası", XMm = 105, YMm = 45, BoyMm = 5 });
            k.Ogeler.Add(new KatmanYazi { Metin = "Bu çizgi 100 mm olmalı. Cetvelle ölçüp sonucu yazın.", XMm = 105, YMm = 75, BoyMm = 4 });
            BaskiCizim.Ciz(g, k, 0f, 0f);
        }

        static void Hazirla(PrintDocument belge, string yazici)
        {
            if (!string.IsNullOrEmpty(yazici))
                belge.PrinterSettings.PrinterName = yazici;
            belge.PrinterSettings.Copies = 1;
            belge.OriginAtMargins = false;
            if (!belge.PrinterSettings.IsValid)
                return;
            foreach (PaperSize k in belge.PrinterSettings.PaperSizes)
            {
                if (k.Kind == PaperKind.A4 || k.PaperName == "A4")
                {
                    belge.DefaultPageSettings.PaperSize = k;
                    break;
                }
            }
            belge.DefaultPageSettings.Landscape = false;
            belge.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        }

        internal sealed class YuzBelgesi : PrintDocument
        {
            readonly SigdirSonuc sonuc;
            readonly List<int> sayfalar;
            readonly YerlesimGorseli gorsel;
            readonly BaskiKatmani katman;
            readonly double olcek;
            int sira;

            public YuzBelgesi(SigdirSonuc sonuc, List<int> sayfalar, YerlesimGorseli gorsel, BaskiKatmani katman, double olcek)
            {
                this.sonuc = sonuc;
                this.sayfalar = sayfalar;
                this.gorsel = gorsel;
                this.katman = katman;
                this.olcek = olcek > 0 ? olcek : 1.0;
            }

            protected override void OnBeginPrint(PrintEventArgs e)
            {
                sira = 0;
                base.OnBeginPrint(e);
            }

            protected override void OnPrintPage(PrintPageEventArgs e)
            {
                base.OnPrintPage(e);
                e.HasMorePages = Bas(e.Graphics, e.PageSettings.HardMarginX * Inc100Mm, e.PageSettings.HardMarginY * Inc100Mm);
            }

            internal bool Bas(Graphics g, float solMm, float ustMm)
            {
                int yuz = sira < sayfalar.Count ? sayfalar[sira] : -1;
                sira++;
                if (yuz >= 0 && yuz < sonuc.Yuzler.Count && sonuc.Yuzler[yuz].Yerlesimler.Count > 0)
                {
                    GraphicsState durum = g.Save();
                    try
                    {
                        g.PageUnit = GraphicsUnit.Millimeter;
                        g.TranslateTransform(-solMm, -ustMm);
                        g.TranslateTransform(Baski.SayfaGenisligi / 2f, Baski.SayfaYuksekligi / 2f);
                        g.ScaleTransform((float)olcek, (float)olcek);
                        g.TranslateTransform(-Baski.SayfaGenisligi / 2f, -Baski.SayfaYuksekligi / 2f);
                        YuzCiz(g, sonuc.Yuzler[yuz], gorsel, 0f, 0f);
                        BaskiCizim.Ciz(g, katman, 0f, 0f);
                    }
                    finally
                    {
                        g.Restore(durum);
                    }
                }
                return sira < sayfalar.Count;
            }
        }
    }
}
