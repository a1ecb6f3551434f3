using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace SeldeTor
{
    internal sealed class BolgeListesi : Panel
    {
        private const int SatirH = 40, SilCap = 24;

        private readonly List<MetinBolgesi> bolgeler = new List<MetinBolgesi>();
        private int ustte = -1;

        public event Action<int> Sil;

        public BolgeListesi()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            AutoScroll = true;
            BackColor = Tasarim.BG;
            AccessibleRole = AccessibleRole.List;
            AccessibleName = "Seçilen bölgeler";
        }

        public void Doldur(List<MetinBolgesi> liste)
        {
            bolgeler.Clear();
            if (liste != null) bolgeler.AddRange(liste);
            AutoScrollMinSize = new Size(0, bolgeler.Count * SatirH);
            ustte = -1;
            Invalidate();
        }

        private static string SatirMetni(MetinBolgesi b)
        {
            if (b.Hata != null) return b.Hata;
            if (!b.Okundu) return "Okunuyor…";
            string m = (b.Metin ?? "").Trim();
            if (m.Length == 0) return "Metin bulunamadı";
            int s = m.IndexOfAny(new[] { '\r', '\n' });
            return s > 0 ? m.Substring(0, s) + " …" : m;
        }

        private Rectangle Satir(int i)
        {
            return new Rectangle(0, AutoScrollPosition.Y + i * SatirH, ClientSize.Width, SatirH);
        }

        private static Rectangle SilYeri(Rectangle satir)
        {
            return new Rectangle(satir.Right - SilCap - 8, satir.Y + (SatirH - SilCap) / 2, SilCap, SilCap);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            TextFormatFlags bicim = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            for (int i = 0; i < bolgeler.Count; i++)
            {
                Rectangle r = Satir(i);
                if (r.Bottom < 0 || r.Top > ClientSize.Height) continue;
                MetinBolgesi b = bolgeler[i];
                RectangleF kart = new RectangleF(r.X + 0.5f, r.Y + 2.5f, r.Width - 1f, r.Height - 5f);
                Tasarim.YuvarlakDoldur(g, kart, 8f, i == ustte ? Tasarim.Kar(Tasarim.KONTRAST, Tasarim.CARD, 0.06f) : Tasarim.CARD);
                RectangleF rozet = new RectangleF(r.X + 8, r.Y + (SatirH - 22) / 2f, 22, 22);
                Tasarim.YuvarlakDoldur(g, rozet, 11f, Tasarim.PR);
                TextRenderer.DrawText(g, (i + 1).ToString(CultureInfo.InvariantCulture), Tasarim.Metin(8.75f, true),
                    Rectangle.Round(rozet), Color.White, TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                Rectangle sil = SilYeri(r);
                Color renk = b.Hata != null ? Tasarim.ER : (b.Okundu ? Tasarim.TX : Tasarim.MU);
                TextRenderer.DrawText(g, SatirMetni(b), Tasarim.Metin(9.5f, false),
                    new Rectangle(r.X + 38, r.Y, Math.Max(0, sil.Left - 6 - r.X - 38), SatirH), renk, bicim);
                using (Pen p = new Pen(i == ustte ? Tasarim.TX : Tasarim.MU, 1.5f))
                {
                    g.DrawLine(p, sil.X + 7, sil.Y + 7, sil.Right - 7, sil.Bottom - 7);
                    g.DrawLine(p, sil.Right - 7, sil.Y + 7, sil.X + 7, sil.Bottom - 7);
                }
            }
        }

        private int SatirBul(Point p)
        {
            int i = (p.Y - AutoScrollPosition.Y) / SatirH;
            return p.Y >= AutoScrollPosition.Y && i >= 0 && i < bolgeler.Count ? i : -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int i = SatirBul(e.Location);
            Cursor = i >= 0 && SilYeri(Satir(i)).Contains(e.Location) ? Cursors.Hand : Cursors.Default;
            if (i != ustte) { ustte = i; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (ustte >= 0) { ustte = -1; Invalidate(); }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            int i = SatirBul(e.Location);
            if (e.Button != MouseButtons.Left || i < 0 || !SilYeri(Satir(i)).Contains(e.Location)) return;
            Action<int> olay = Sil;
            if (olay != null) olay(i);
        }

        protected override void OnScroll(ScrollEventArgs se)
        {
            base.OnScroll(se);
            Invalidate();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            Invalidate();
        }
    }
}
