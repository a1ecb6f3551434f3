using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace SeldeTor
{
    internal static class Simge
    {
        public static void Ciz(Graphics g, string ad, RectangleF r, Color renk, float kalinlik, float izgara)
        {
            if (r.Width <= 0 || r.Height <= 0) return;
            using (GraphicsPath yol = new GraphicsPath())
            {
                if (!Kur(yol, ad)) return;
                using (Matrix m = new Matrix())
                {
                    m.Translate(r.X, r.Y);
                    m.Scale(r.Width / izgara, r.Height / izgara);
                    yol.Transform(m);
                }
                SmoothingMode onceki = g.SmoothingMode;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (Pen p = new Pen(renk, kalinlik))
                {
                    p.StartCap = LineCap.Round;
                    p.EndCap = LineCap.Round;
                    p.LineJoin = LineJoin.Round;
                    g.DrawPath(p, yol);
                }
                g.SmoothingMode = onceki;
            }
        }

        private static void C(GraphicsPath y, params float[] n)
        {
            y.StartFigure();
            PointF[] p = new PointF[n.Length / 2];
            for (int i = 0; i < p.Length; i++) p[i] = new PointF(n[i * 2], n[i * 2 + 1]);
            y.AddLines(p);
        }

        private static void K(GraphicsPath y, params float[] n)
        {
            C(y, n);
            y.CloseFigure();
        }

        private static void D(GraphicsPath y, float x, float yy, float r)
        {
            y.StartFigure();
            y.AddEllipse(x - r, yy - r, r * 2, r * 2);
        }

        private static void Kutu(GraphicsPath y, float x, float yy, float w, float h, float yr)
        {
            y.StartFigure();
            using (GraphicsPath k = Tasarim.Yuvarlak(new RectangleF(x, yy, w, h), yr))
                y.AddPath(k, false);
        }

        private static void Isinlar(GraphicsPath y, int n, float ic, float dis)
        {
            for (int i = 0; i < n; i++)
            {
                double a = Math.PI * 2 * i / n;
                C(y, 12 + (float)Math.Cos(a) * ic, 12 + (float)Math.Sin(a) * ic,
                     12 + (float)Math.Cos(a) * dis, 12 + (float)Math.Sin(a) * dis);
            }
        }

        private static void Sayfa(GraphicsPath y)
        {
            K(y, 6, 3, 14, 3, 19, 8, 19, 21, 6, 21);
            C(y, 14, 3, 14, 8, 19, 8);
        }

        private static void Goz(GraphicsPath y)
        {
            y.StartFigure();
            y.AddBezier(2, 12, 6, 5, 18, 5, 22, 12);
            y.AddBezier(22, 12, 18, 19, 6, 19, 2, 12);
            y.CloseFigure();
            D(y, 12, 12, 3);
        }

        private static void Kose(GraphicsPath y)
        {
            C(y, 4, 8, 4, 4, 8, 4);
            C(y, 16, 4, 20, 4, 20, 8);
            C(y, 20, 16, 20, 20, 16, 20);
            C(y, 8, 20, 4, 20, 4, 16);
        }

        private static bool Kur(GraphicsPath y, string ad)
        {
            switch (ad)
            {
                case "x": C(y, 6, 6, 18, 18); C(y, 18, 6, 6, 18); return true;
                case "check": C(y, 5, 12.5f, 10, 17.5f, 19, 7); return true;
                case "chev": C(y, 9, 6, 15, 12, 9, 18); return true;
                case "back": C(y, 19, 12, 5, 12); C(y, 11, 6, 5, 12, 11, 18); return true;
                case "plus": C(y, 12, 5, 12, 19); C(y, 5, 12, 19, 12); return true;
                case "menu": C(y, 4, 7, 20, 7); C(y, 4, 12, 20, 12); C(y, 4, 17, 20, 17); return true;
                case "gear": D(y, 12, 12, 3); D(y, 12, 12, 7); Isinlar(y, 8, 7, 9.5f); return true;
                case "gunes": D(y, 12, 12, 4); Isinlar(y, 8, 7, 9.5f); return true;
                case "ay":
                    y.StartFigure();
                    y.AddArc(4, 4, 16, 16, 9.9f, 250.2f);
                    y.AddArc(10, 0, 14, 14, 204.3f, -138.6f);
                    y.CloseFigure();
                    return true;
                case "home":
                    C(y, 4, 11, 12, 4, 20, 11);
                    C(y, 6, 10, 6, 20, 18, 20, 18, 10);
                    C(y, 10, 20, 10, 14, 14, 14, 14, 20);
                    return true;
                case "doc":
                case "belge":
                    Sayfa(y); C(y, 9, 13, 16, 13); C(y, 9, 17, 16, 17); return true;
                case "dosya": K(y, 3, 6, 10, 6, 12, 9, 21, 9, 21, 19, 3, 19); return true;
                case "kart": Kutu(y, 3, 6, 18, 12, 2); C(y, 3, 10, 21, 10); return true;
                case "kimlik":
                    Kutu(y, 3, 5, 18, 14, 2); D(y, 8.5f, 10.5f, 2);
                    C(y, 6, 16, 11, 16); C(y, 13, 10, 18, 10); C(y, 13, 14, 18, 14);
                    return true;
                case "clock": D(y, 12, 12, 9); C(y, 12, 7, 12, 12, 16, 14); return true;
                case "dev": Kutu(y, 7, 3, 10, 18, 2); C(y, 11, 18, 13, 18); return true;
                case "key": D(y, 8, 15, 4); C(y, 11, 12, 20, 3); C(y, 17, 6, 19.5f, 8.5f); C(y, 14.5f, 8.5f, 16.5f, 10.5f); return true;
                case "user": D(y, 12, 8, 4); y.StartFigure(); y.AddArc(5, 14, 14, 14, 180, 180); return true;
                case "help":
                    D(y, 12, 12, 9);
                    y.StartFigure(); y.AddArc(9.5f, 6.5f, 5, 5, 180, 225); y.AddLine(13.8f, 10.8f, 12, 14);
                    C(y, 12, 17.2f, 12, 17.4f);
                    return true;
                case "warn": K(y, 12, 3, 22, 20, 2, 20); C(y, 12, 9, 12, 14); C(y, 12, 17, 12, 17.2f); return true;
                case "lock":
                    Kutu(y, 5, 11, 14, 10, 2);
                    y.StartFigure(); y.AddLine(8, 11, 8, 8); y.AddArc(8, 4, 8, 8, 180, 180); y.AddLine(16, 8, 16, 11);
                    return true;
                case "ext": C(y, 18, 13, 18, 19, 5, 19, 5, 6, 11, 6); C(y, 14, 4, 20, 4, 20, 10); C(y, 10, 14, 20, 4); return true;
                case "tray": K(y, 3, 13, 6, 5, 18, 5, 21, 13, 21, 19, 3, 19); C(y, 3, 13, 8, 13, 10, 16, 14, 16, 16, 13, 21, 13); return true;
                case "pen": K(y, 4, 20, 5, 15.5f, 16, 4.5f, 19.5f, 8, 8.5f, 19); C(y, 14, 6.5f, 17.5f, 10); return true;
                case "pin": C(y, 12, 15, 12, 21); K(y, 8, 3, 16, 3, 15, 9, 18, 13, 6, 13, 9, 9); return true;
                case "swap":
                    C(y, 4, 8, 18, 8); C(y, 15, 5, 18, 8, 15, 11);
                    C(y, 20, 16, 6, 16); C(y, 9, 13, 6, 16, 9, 19);
                    return true;
                case "goz": Goz(y); return true;
                case "gozKapali": Goz(y); C(y, 4, 4, 20, 20); return true;
                case "kirp": C(y, 6, 2, 6, 18, 22, 18); C(y, 2, 6, 18, 6, 18, 22); return true;
                case "egik":
                    K(y, 5, 6, 19, 4, 20, 19, 4, 18);
                    D(y, 5, 6, 1.5f); D(y, 19, 4, 1.5f); D(y, 20, 19, 1.5f); D(y, 4, 18, 1.5f);
                    return true;
                case "secim": Kose(y); C(y, 11, 4, 13, 4); C(y, 11, 20, 13, 20); C(y, 4, 11, 4, 13); C(y, 20, 11, 20, 13); return true;
                case "alan": Kose(y); C(y, 12, 9, 12, 15); C(y, 9, 12, 15, 12); return true;
                case "beam": C(y, 9, 4, 15, 4); C(y, 9, 20, 15, 20); C(y, 12, 4, 12, 20); return true;
                case "dagit": Kutu(y, 4, 4, 7, 7, 1.5f); Kutu(y, 13, 4, 7, 7, 1.5f); Kutu(y, 4, 13, 7, 7, 1.5f); Kutu(y, 13, 13, 7, 7, 1.5f); return true;
                case "sablon": Kutu(y, 3, 3, 18, 18, 2); C(y, 3, 9, 21, 9); C(y, 9, 9, 9, 21); return true;
                case "belgeEkle": Sayfa(y); C(y, 12.5f, 11, 12.5f, 17); C(y, 9.5f, 14, 15.5f, 14); return true;
                case "sayfaEkle": Kutu(y, 5, 3, 14, 18, 2); C(y, 12, 8, 12, 16); C(y, 8, 12, 16, 12); return true;
                case "sayfaSil": Kutu(y, 5, 3, 14, 18, 2); C(y, 8, 12, 16, 12); return true;
                case "sil":
                    C(y, 4, 7, 20, 7); C(y, 9, 7, 9, 4, 15, 4, 15, 7); C(y, 6, 7, 7, 20, 17, 20, 18, 7);
                    C(y, 10, 11, 10, 16); C(y, 14, 11, 14, 16);
                    return true;
                case "temizle": K(y, 3, 15, 12, 6, 19, 13, 12, 20, 8, 20); C(y, 7.5f, 10.5f, 14.5f, 17.5f); C(y, 12, 20, 21, 20); return true;
                case "sifirla":
                    y.StartFigure(); y.AddArc(5, 5, 14, 14, 210, 300);
                    C(y, 5.5f, 3.5f, 5.9f, 8.5f, 10.5f, 7);
                    return true;
                case "yazici":
                    C(y, 6, 9, 6, 3, 18, 3, 18, 9); Kutu(y, 3, 9, 18, 8, 2);
                    K(y, 6, 14, 18, 14, 18, 21, 6, 21);
                    return true;
                case "hizaSol": C(y, 4, 3, 4, 21); Kutu(y, 7, 6, 12, 4, 1); Kutu(y, 7, 14, 8, 4, 1); return true;
                case "hizaSag": C(y, 20, 3, 20, 21); Kutu(y, 5, 6, 12, 4, 1); Kutu(y, 9, 14, 8, 4, 1); return true;
                case "hizaYOrta": C(y, 12, 3, 12, 21); Kutu(y, 6, 6, 12, 4, 1); Kutu(y, 8, 14, 8, 4, 1); return true;
                case "hizaUst": C(y, 3, 4, 21, 4); Kutu(y, 6, 7, 4, 12, 1); Kutu(y, 14, 7, 4, 8, 1); return true;
                case "hizaAlt": C(y, 3, 20, 21, 20); Kutu(y, 6, 5, 4, 12, 1); Kutu(y, 14, 9, 4, 8, 1); return true;
                case "hizaDOrta": C(y, 3, 12, 21, 12); Kutu(y, 6, 6, 4, 12, 1); Kutu(y, 14, 8, 4, 8, 1); return true;
                default: return false;
            }
        }
    }
}
