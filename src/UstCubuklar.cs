/*
 * Draws two custom header bars and declares a plain row holder. UstSatir shows an initials circle,
 * a name with a role pill, the company, and a computer badge with its name. Its menu button is
 * fixed at the left, and OnLayout keeps the settings button at the right edge. SeritCubugu is a
 * tinted status strip with an icon, a message and one link button whose text switches between
 * "Yenile" and "Kapat". Both bars paint everything in OnPaint from fields set by their setters,
 * and each draws a one-pixel line along its bottom edge.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SeldeTor
{
    internal sealed class UstSatir : Control
    {
        public readonly SkButon MenuDugmesi;
        public readonly SkButon AyarDugmesi;
        private int? pcRenk;
        private string ad = "";
        private string rol = "";
        private string firma = "";
        private string pc = "";
        private string basHarf = "?";

        public UstSatir()
        {
            // The bar is owner-drawn with double buffering, and the bar itself is kept out of
            // focus and the tab order.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            BackColor = Tasarim.BG;
            MenuDugmesi = SkButon.Ikon("menu", "Menü");
            MenuDugmesi.Location = new Point(6, 8);
            AyarDugmesi = SkButon.Ikon("gear", "Ayarlar");
            Controls.Add(MenuDugmesi);
            Controls.Add(AyarDugmesi);
            AccessibleRole = AccessibleRole.Grouping;
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // The settings button's position depends on Width, so it is recomputed on every layout
            // rather than set once in the constructor.
            AyarDugmesi.Location = new Point(Width - 8 - AyarDugmesi.Width, 8);
        }

        public void Ayarla(string ad, string rol, string firma, string pc, int? pcRenk, string basHarf)
        {
            this.ad = ad ?? "";
            this.rol = rol ?? "";
            this.firma = firma ?? "";
            this.pc = pc ?? "";
            this.pcRenk = pcRenk;
            // Null texts become empty and an empty initial becomes "?", so painting and measuring
            // never see null. The accessible name skips an empty role or company.
            this.basHarf = string.IsNullOrEmpty(basHarf) ? "?" : basHarf;
            AccessibleName = this.ad + (this.rol.Length > 0 ? ", " + this.rol : "") +
                             (this.firma.Length > 0 ? ", " + this.firma : "") + ", Bu bilgisayar: " + this.pc;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // The 36-pixel initials circle spans x 52 to 88. The text columns start at 98 and end
            // 10 pixels before the settings button.
            Color ikonZemin = Color.FromArgb(42, 37, 88);
            using (SolidBrush fill = new SolidBrush(ikonZemin)) g.FillEllipse(fill, 52, 8, 36, 36);
            using (Pen yay = new Pen(Tasarim.Kar(Tasarim.PR, ikonZemin, .55f), 1))
                g.DrawEllipse(yay, 52.5f, 8.5f, 35, 35);
            TextRenderer.DrawText(g, basHarf, Tasarim.Baslik(10f, true), new Rectangle(52, 8, 36, 36), Color.FromArgb(214, 208, 255), TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            int sol = 98;
            int sag = AyarDugmesi.Left - 10;
            // Never below 40, even when the bar is too narrow.
            int kullanilabilir = Math.Max(40, sag - sol);
            Font adFont = Tasarim.Baslik(10.75f, true);
            Font rolFont = Tasarim.Metin(8.6f, true);
            int rolG = rol.Length > 0 ? Tasarim.Olc(rol, rolFont) + 16 : 0;
            // The name is cut to leave room for the role pill plus an 8-pixel gap, but never below
            // 30 pixels. With 300 pixels available and a role measuring 40, the pill is 56 wide
            // and the name is capped at 236.
            int adG = Math.Min(Tasarim.Olc(ad, adFont) + 1, Math.Max(30, kullanilabilir - (rolG > 0 ? rolG + 8 : 0)));
            TextRenderer.DrawText(g, ad, adFont, new Rectangle(sol, 6, adG, 20), Tasarim.TX, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            if (rolG > 0)
            {
                RectangleF rr = new RectangleF(sol + adG + 8, 7, rolG, 18);
                Tasarim.YuvarlakDoldur(g, rr, 9, Tasarim.Kar(Tasarim.PR, BackColor, .2f));
                TextRenderer.DrawText(g, rol, rolFont, Rectangle.Round(rr), Tasarim.Acik ? Tasarim.PR_H : Color.FromArgb(203, 196, 255), TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }

            Font firmaFont = Tasarim.Metin(9.4f, false);
            Font harfFont = Tasarim.Metin(8.25f, true);
            Font pcFont = Tasarim.Metin(9f, true);
            int pcRozetG = Math.Max(16, Tasarim.Olc(Rozet.Bas(pc), harfFont) + 8);
            int pcYaziG = Tasarim.Olc(pc, pcFont) + 1;
            int firmaG = firma.Length > 0 ? Tasarim.Olc(firma, firmaFont) + 1 : 0;
            int ayrac = firmaG > 0 ? 17 : 0;
            // fazla is how far the second line overflows. The company text shrinks first, but not
            // below 60 pixels, and then the computer name shrinks to no less than 20. With 200
            // available, a company of 150, a badge of 30 and a name of 40, the overflow of 42
            // comes entirely out of the company, which ends at 108.
            int fazla = firmaG + ayrac + pcRozetG + 5 + pcYaziG - kullanilabilir;
            if (fazla > 0 && firmaG > 0)
            {
                int kisalt = Math.Min(fazla, Math.Max(0, firmaG - 60));
                firmaG -= kisalt;
                fazla -= kisalt;
            }
            if (fazla > 0) pcYaziG = Math.Max(20, pcYaziG - fazla);

            int x = sol;
            if (firmaG > 0)
            {
                TextRenderer.DrawText(g, firma, firmaFont, new Rectangle(x, 28, firmaG, 17), Tasarim.MU, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                // The 17-pixel separator allowance is the 7-pixel gap before the 3-pixel dot plus
                // the 10 pixels after it.
                x += firmaG + 7;
                using (SolidBrush db = new SolidBrush(Tasarim.AYRAC)) g.FillEllipse(db, x, 35, 3, 3);
                x += 10;
            }
            Tasarim.RozetCiz(g, new RectangleF(x, 28.5f, pcRozetG, 16), pc, pcRenk, true, 4, harfFont);
            x += pcRozetG + 5;
            TextRenderer.DrawText(g, pc, pcFont, new Rectangle(x, 28, pcYaziG, 17), Tasarim.TX2, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            using (Pen yay = new Pen(Tasarim.Kar(Tasarim.KONTRAST, BackColor, .08f))) g.DrawLine(yay, 0, Height - 1, Width, Height - 1);
        }
    }

    internal sealed class SeritCubugu : Control
    {
        public readonly SkButon Baglanti;
        private string metin = "";
        private Color renk = Tasarim.WA;
        private readonly ToolTip ipucu = new ToolTip();
        private string simge = "warn";

        public SeritCubugu()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            BackColor = Tasarim.BG;
            Baglanti = new SkButon();
            Baglanti.Bicim = DugmeBicimi.Baglanti;
            Baglanti.AltCizgi = true;
            Baglanti.Text = "Yenile";
            Baglanti.Font = Tasarim.Metin(9.4f, true);
            Baglanti.Height = 22;
            Baglanti.Sigdir();
            Controls.Add(Baglanti);
            AccessibleRole = AccessibleRole.StatusBar;
        }

        public void Bilgi(string metin, string ayrinti)
        {
            // Ayarla resets the icon to "warn" and the button text to "Yenile", so the success
            // icon and "Kapat" must be set after it.
            Ayarla(metin, Tasarim.OK, true, ayrinti);
            simge = "check";
            Baglanti.Text = "Kapat";
            Baglanti.Sigdir();
            PerformLayout();
            Invalidate();
        }

        public void Ayarla(string metin, Color renk, bool yenile, string ayrinti)
        {
            simge = "warn";
            // Sigdir is called only when the text actually changes.
            if (Baglanti.Text != "Yenile")
            {
                Baglanti.Text = "Yenile";
                Baglanti.Sigdir();
            }
            this.metin = metin ?? "";
            this.renk = renk;
            // The background is derived from the message colour, so each state tints the whole
            // strip.
            BackColor = Tasarim.Kar(renk, Tasarim.BG, .1f);
            Baglanti.ForeColor = renk;
            // yenile only controls the button's visibility. OnPaint widens the message area to the
            // right margin when the button is hidden.
            Baglanti.Visible = yenile;
            AccessibleName = this.metin;
            AccessibleDescription = ayrinti;
            ipucu.SetToolTip(this, ayrinti);
            PerformLayout();
            Invalidate();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // The button is right-aligned with a 14-pixel margin and centred in the height above
            // the bottom line.
            Baglanti.Location = new Point(Width - 14 - Baglanti.Width, (Height - 1 - Baglanti.Height) / 2);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            using (Pen cizgi = new Pen(Tasarim.Kar(renk, Tasarim.BG, .22f))) g.DrawLine(cizgi, 0, Height - 1, Width, Height - 1);
            Simge.Ciz(g, simge, new RectangleF(14, (Height - 1 - 15) / 2f, 15, 15), renk, 1.75f, 24f);
            // The message runs from x 37, just past the 15-pixel icon at x 14, to 8 pixels before
            // the button, or to 14 pixels from the edge when the button is hidden.
            int sag = Baglanti.Visible ? Baglanti.Left - 8 : Width - 14;
            TextRenderer.DrawText(g, metin, Tasarim.Metin(9.4f, true), new Rectangle(37, 0, Math.Max(0, sag - 37), Height - 1), renk, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        protected override void Dispose(bool disposing)
        {
            // This control creates and owns the ToolTip, so it disposes it here.
            if (disposing) ipucu.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// A plain holder for one row's name, format, time, result text and colour. It has no behaviour
    /// of its own.
    /// </summary>
    internal sealed class OkumaSatirVerisi
    {
        public string Ad;
        public string Bicim;
        public string Saat;
        public string Sonuc;
        public Color Renk;
    }
}
