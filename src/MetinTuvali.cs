using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace SeldeTor
{
    internal sealed class MetinTuvali : Control
    {
        private const int Pay = 24, SilCap = 20;

        public Bitmap Gorsel;
        public int Sayfa = -1;
        public string Metin;
        public RectangleF Vurgu = RectangleF.Empty;
        public string VurguMetni;
        public List<MetinBolgesi> Bolgeler;

        private bool cizimAcik;

        public event Action<int> BolgeSilindi;

        public MetinTuvali()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true;
            BackColor = Tasarim.BG;
            AccessibleRole = AccessibleRole.Graphic;
            AccessibleName = "Sayfa";
        }

        public bool CizimAcik
        {
            get { return cizimAcik; }
            set { cizimAcik = value; Cursor = value ? Cursors.Cross : Cursors.Default; Invalidate(); }
        }

        private bool Yer(out RectangleF alan, out float olcek)
        {
            alan = RectangleF.Empty;
            olcek = 0;
            Bitmap g = Gorsel;
            if (g == null || g.Width <= 0 || g.Height <= 0) return false;
            float w = Math.Max(1, ClientSize.Width - 2 * Pay), h = Math.Max(1, ClientSize.Height - 2 * Pay);
            olcek = Math.Min(w / g.Width, h / g.Height);
            float gw = g.Width * olcek, gh = g.Height * olcek;
            alan = new RectangleF((ClientSize.Width - gw) / 2f, (ClientSize.Height - gh) / 2f, gw, gh);
            return true;
        }

        private static RectangleF Ekrana(RectangleF k, RectangleF alan, float olcek)
        {
            return new RectangleF(alan.X + k.X * olcek, alan.Y + k.Y * olcek, k.Width * olcek, k.Height * olcek);
        }

        private static RectangleF SilYeri(RectangleF e)
        {
            return new RectangleF(e.Right - SilCap / 2f, e.Top - SilCap / 2f, SilCap, SilCap);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            RectangleF alan;
            float olcek;
            bool gorselVar = Yer(out alan, out olcek);
            if (gorselVar)
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(Gorsel, alan);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                if (!Vurgu.IsEmpty)
                {
                    RectangleF v = Ekrana(Vurgu, alan, olcek);
                    using (SolidBrush f = new SolidBrush(Tasarim.A(Tasarim.AC, 0.15f))) g.FillRectangle(f, v);
                    using (Pen p = new Pen(Tasarim.AC, 2f)) g.DrawRectangle(p, v.X, v.Y, v.Width, v.Height);
                    if (!string.IsNullOrEmpty(VurguMetni))
                    {
                        Font f = Tasarim.Metin(9f, true);
                        int w = Tasarim.Olc(VurguMetni, f) + 16;
                        RectangleF r = new RectangleF(v.X, Math.Max(0, v.Y - 26), w, 22);
                        Tasarim.YuvarlakDoldur(g, r, 6f, Tasarim.AC);
                        TextRenderer.DrawText(g, VurguMetni, f, Rectangle.Round(r), Color.White,
                            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
                    }
                }
                if (cizimAcik && Bolgeler != null)
                    for (int i = 0; i < Bolgeler.Count; i++)
                    {
                        MetinBolgesi b = Bolgeler[i];
                        if (b == null || b.Sayfa != Sayfa) continue;
                        RectangleF k = Ekrana(b.Kutu, alan, olcek);
                        using (SolidBrush f = new SolidBrush(Tasarim.A(Tasarim.PR, 0.12f))) g.FillRectangle(f, k);
                        using (Pen p = new Pen(b.Hata != null ? Tasarim.ER : Tasarim.PR, 1.5f)) g.DrawRectangle(p, k.X, k.Y, k.Width, k.Height);
                        TextRenderer.DrawText(g, (i + 1).ToString(CultureInfo.InvariantCulture), Tasarim.Metin(9f, true),
                            new Point((int)k.X + 4, (int)k.Y + 2), Tasarim.PR, TextFormatFlags.NoPrefix);
                        RectangleF s = SilYeri(k);
                        using (SolidBrush f = new SolidBrush(Tasarim.CARD)) g.FillEllipse(f, s);
                        using (Pen p = new Pen(Tasarim.TX2, 1.5f))
                        {
                            g.DrawEllipse(p, s);
                            g.DrawLine(p, s.X + 6, s.Y + 6, s.Right - 6, s.Bottom - 6);
                            g.DrawLine(p, s.Right - 6, s.Y + 6, s.X + 6, s.Bottom - 6);
                        }
                    }
            }
            if (!string.IsNullOrEmpty(Metin))
            {
                Rectangle r = ClientRectangle;
                r.Inflate(-Pay, -Pay);
                if (gorselVar)
                    using (SolidBrush f = new SolidBrush(Tasarim.A(Tasarim.BG, 0.7f))) g.FillRectangle(f, ClientRectangle);
                TextRenderer.DrawText(g, Metin, Tasarim.Metin(11f, false), r, Tasarim.TX2,
                    TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            if (Focused && ShowFocusCues)
                using (Pen p = new Pen(Tasarim.AC, 1f) { DashStyle = DashStyle.Dot })
                    g.DrawRectangle(p, 1, 1, Width - 3, Height - 3);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            if (e.Button != MouseButtons.Left || !cizimAcik || Bolgeler == null) return;
            RectangleF alan;
            float olcek;
            if (!Yer(out alan, out olcek)) return;
            for (int i = Bolgeler.Count - 1; i >= 0; i--)
            {
                MetinBolgesi b = Bolgeler[i];
                if (b == null || b.Sayfa != Sayfa || !SilYeri(Ekrana(b.Kutu, alan, olcek)).Contains(e.Location)) continue;
                Action<int> olay = BolgeSilindi;
                if (olay != null) olay(i);
                return;
            }
        }

        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    }
}
