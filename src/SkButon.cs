using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SeldeTor
{
    internal sealed class SkButon : Button
    {
        private DugmeBicimi bicim = DugmeBicimi.Ikincil;
        private string simgeAdi, sagSimge, altMetin, cip;
        private float yaricap = 8f;
        private bool secili, pasif, altCizgi, nokta, siki, tehlike, vurgu;
        private bool ustte, basili;

        private const TextFormatFlags Tek = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
            | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis;

        public SkButon()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                     | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            UseVisualStyleBackColor = false;
            Cursor = Cursors.Hand;
            Font = Tasarim.Metin(9.5f, true);
            ForeColor = Tasarim.TX;
            Size = new Size(100, 34);
        }

        public static SkButon Ikon(string simge, string erisimAdi)
        {
            SkButon b = new SkButon();
            b.Bicim = DugmeBicimi.Ikon;
            b.SimgeAdi = simge;
            b.AccessibleName = erisimAdi;
            b.Size = new Size(36, 36);
            return b;
        }

        public DugmeBicimi Bicim { get { return bicim; } set { bicim = value; Invalidate(); } }
        public string SimgeAdi { get { return simgeAdi; } set { simgeAdi = value; Invalidate(); } }
        public string SagSimge { get { return sagSimge; } set { sagSimge = value; Invalidate(); } }
        public string AltMetin { get { return altMetin; } set { altMetin = value; Invalidate(); } }
        public string Cip { get { return cip; } set { cip = value; Invalidate(); } }
        public float Yaricap { get { return yaricap; } set { yaricap = value; Invalidate(); } }
        public bool Secili { get { return secili; } set { secili = value; Invalidate(); } }
        public bool Pasif { get { return pasif; } set { pasif = value; Invalidate(); } }
        public bool AltCizgi { get { return altCizgi; } set { altCizgi = value; Invalidate(); } }
        public bool Nokta { get { return nokta; } set { nokta = value; Invalidate(); } }
        public bool Siki { get { return siki; } set { siki = value; Invalidate(); } }
        public bool Tehlike { get { return tehlike; } set { tehlike = value; Invalidate(); } }
        public bool Vurgu { get { return vurgu; } set { vurgu = value; Invalidate(); } }

        private bool Yalin
        {
            get { return bicim == DugmeBicimi.Baglanti || bicim == DugmeBicimi.Geri; }
        }

        private int Bosluk
        {
            get { return Yalin ? 2 : siki ? 7 : 12; }
        }

        private int SimgeBoyu
        {
            get { return bicim == DugmeBicimi.Ikon ? 18 : Height >= 26 ? 16 : Math.Max(10, Height - 7); }
        }

        public void Sigdir()
        {
            int s = SimgeBoyu;
            int w = Bosluk * 2;
            bool yazi = !string.IsNullOrEmpty(Text);
            if (simgeAdi != null) w += s + (yazi ? (siki ? 5 : 7) : 0);
            if (yazi) w += Tasarim.Olc(Text, Font) + 1;
            if (sagSimge != null) w += 3 + s - 2;
            if (!string.IsNullOrEmpty(cip)) w += 8 + Tasarim.Olc(cip, Tasarim.Metin(7.5f, true)) + 12;
            Width = Math.Max(w, simgeAdi != null && !yazi ? Height : 0);
        }

        protected override void OnClick(EventArgs e)
        {
            if (pasif) return;
            base.OnClick(e);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            ustte = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            ustte = false;
            basili = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) { basili = true; Invalidate(); }
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            basili = false;
            Invalidate();
            base.OnMouseUp(e);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            Invalidate();
            base.OnEnabledChanged(e);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Color arka = Tasarim.ArkaRenk(Parent);
            g.Clear(arka);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            bool etkin = Enabled && !pasif;
            bool uz = etkin && ustte, bas = etkin && basili;
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            Color yazi = Tasarim.Guncel(ForeColor);
            Color simge = yazi;
            Color? zemin = null, kenar = null;

            switch (bicim)
            {
                case DugmeBicimi.Birincil:
                    zemin = bas ? Tasarim.Kar(Color.Black, Tasarim.PR, .14f) : uz ? Tasarim.Kar(Color.White, Tasarim.PR, .12f) : Tasarim.PR;
                    yazi = simge = Color.White;
                    break;
                case DugmeBicimi.Dolu:
                    zemin = bas ? Tasarim.Kar(Tasarim.KONTRAST, BackColor, .14f) : uz ? Tasarim.Kar(Tasarim.KONTRAST, BackColor, .07f) : BackColor;
                    kenar = Tasarim.Kar(Tasarim.KONTRAST, BackColor, .10f);
                    break;
                case DugmeBicimi.Ikincil:
                    zemin = bas ? Tasarim.Kar(Tasarim.KONTRAST, Tasarim.HALKA, .12f) : uz ? Tasarim.Kar(Tasarim.KONTRAST, Tasarim.HALKA, .06f) : Tasarim.HALKA;
                    kenar = uz ? Tasarim.Kar(Tasarim.PR, Tasarim.KENAR, .5f) : Tasarim.KENAR;
                    break;
                case DugmeBicimi.Cip:
                    zemin = uz ? Tasarim.UZER : Tasarim.HALKA;
                    kenar = Tasarim.KENAR;
                    simge = Tasarim.MU;
                    break;
                case DugmeBicimi.Menu:
                    if (secili) zemin = Tasarim.MENUSECILI;
                    else if (uz) zemin = Tasarim.UZER;
                    simge = secili ? Tasarim.PR : Tasarim.MU;
                    break;
                case DugmeBicimi.Satir:
                case DugmeBicimi.Ikon:
                case DugmeBicimi.Serit:
                    if (bas) zemin = Tasarim.MENUSECILI;
                    else if (uz) zemin = tehlike ? Tasarim.Kar(Tasarim.ER, arka, .14f) : Tasarim.UZER;
                    if (bicim == DugmeBicimi.Ikon) yazi = simge = uz ? Tasarim.TX : Tasarim.TX2;
                    else if (bicim == DugmeBicimi.Serit) simge = Tasarim.TX2;
                    if (vurgu) yazi = simge = Tasarim.Acik ? Tasarim.PR_H : Tasarim.PR;
                    if (tehlike && uz) yazi = simge = Tasarim.ER;
                    break;
                case DugmeBicimi.Geri:
                    if (uz) yazi = simge = Tasarim.TX;
                    break;
            }
            if (!etkin && bicim == DugmeBicimi.Birincil)
            {
                zemin = Tasarim.Kar(zemin.Value, arka, .45f);
                yazi = simge = Tasarim.Kar(Color.White, zemin.Value, .85f);
            }
            else if (!etkin)
            {
                yazi = Tasarim.Kar(yazi, zemin ?? arka, .45f);
                simge = Tasarim.Kar(simge, zemin ?? arka, .45f);
            }

            float yr = bicim == DugmeBicimi.Cip ? Height / 2f : yaricap;
            if (zemin.HasValue) Tasarim.YuvarlakDoldur(g, r, yr, zemin.Value);
            if (kenar.HasValue) Tasarim.YuvarlakCiz(g, r, yr, kenar.Value, 1f);
            if (Focused && ShowFocusCues)
                Tasarim.YuvarlakCiz(g, new RectangleF(1.5f, 1.5f, Width - 3f, Height - 3f), Math.Max(0, yr - 1), Tasarim.ODAK, 1.5f);

            int s = SimgeBoyu;
            bool metinVar = !string.IsNullOrEmpty(Text);
            float kal = s <= 12 ? 2f : 1.8f;

            if (bicim == DugmeBicimi.Satir)
            {
                int sagx = Width - 14 - 14;
                int ust = string.IsNullOrEmpty(altMetin) ? 0 : 9;
                TextRenderer.DrawText(g, Text, Font, new Rectangle(14, 0, sagx - 14, Height - ust * 2), yazi, Tek);
                if (ust > 0)
                    TextRenderer.DrawText(g, altMetin, Tasarim.Metin(8.5f), new Rectangle(14, Height / 2 + 2, sagx - 14, 18), etkin ? Tasarim.MU : yazi, Tek);
                Simge.Ciz(g, "chev", new RectangleF(sagx, (Height - 14) / 2f, 14, 14), Tasarim.MU, 2f, 24f);
                return;
            }

            int yaziG = metinVar ? Tasarim.Olc(Text, Font) + 1 : 0;
            int arasi = simgeAdi != null && metinVar ? (siki ? 5 : 7) : 0;
            int sagG = sagSimge != null ? 3 + s - 2 : 0;
            int cipG = string.IsNullOrEmpty(cip) ? 0 : 8 + Tasarim.Olc(cip, Tasarim.Metin(7.5f, true)) + 12;
            int icerik = (simgeAdi != null ? s : 0) + arasi + yaziG + sagG;
            int x;
            if (bicim == DugmeBicimi.Menu || bicim == DugmeBicimi.Geri || bicim == DugmeBicimi.Baglanti && cipG > 0)
                x = Bosluk;
            else
                x = Math.Max(Bosluk, (Width - icerik - cipG) / 2);
            if (!metinVar && simgeAdi != null) x = (Width - s) / 2;

            if (simgeAdi != null)
            {
                RectangleF sr = new RectangleF(x, (Height - s) / 2f, s, s);
                Simge.Ciz(g, simgeAdi, sr, simge, kal, 24f);
                if (nokta)
                {
                    using (SolidBrush b = new SolidBrush(zemin ?? arka)) g.FillEllipse(b, sr.Right - 6, sr.Y - 3, 10, 10);
                    using (SolidBrush b = new SolidBrush(Tasarim.ER)) g.FillEllipse(b, sr.Right - 4, sr.Y - 1, 6, 6);
                }
                x += s + arasi;
            }
            if (metinVar)
            {
                int kalan = Math.Max(0, Width - x - sagG - cipG - (Yalin ? 0 : Bosluk / 2));
                int yg = Math.Min(yaziG, kalan);
                Font f = Font;
                bool cizgili = altCizgi || (bicim == DugmeBicimi.Baglanti && uz);
                if (cizgili) f = new Font(Font, Font.Style | FontStyle.Underline);
                TextRenderer.DrawText(g, Text, f, new Rectangle(x, 0, yg, Height), yazi, Tek);
                if (cizgili) f.Dispose();
                x += yg;
            }
            if (sagSimge != null)
                Simge.Ciz(g, sagSimge, new RectangleF(x + 3, (Height - (s - 2)) / 2f, s - 2, s - 2), yazi, kal, 24f);
            if (cipG > 0)
            {
                Font cf = Tasarim.Metin(7.5f, true);
                int cg = cipG - 8;
                RectangleF cr = new RectangleF(Width - Bosluk - cg, (Height - 18) / 2f, cg, 18);
                Tasarim.YuvarlakDoldur(g, cr, 9, Tasarim.Kar(Tasarim.WA, zemin ?? arka, .18f));
                TextRenderer.DrawText(g, cip, cf, Rectangle.Round(cr), Tasarim.Acik ? Tasarim.Kar(Tasarim.WA, Color.Black, .7f) : Tasarim.WA,
                    TextFormatFlags.HorizontalCenter | Tek);
            }
        }
    }
}
