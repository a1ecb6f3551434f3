using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SeldeTor
{
    internal static class Tasarim
    {
        private const int TX_ = 0, TX2_ = 1, MU_ = 2, PR_ = 3, PRH_ = 4, AC_ = 5, OK_ = 6, WA_ = 7, ER_ = 8,
            BG_ = 9, CARD_ = 10, HALKA_ = 11, MENU_ = 12, AYRAC_ = 13, KENAR_ = 14, KONTRAST_ = 15, SERIT_ = 16,
            CIZGI_ = 17, ORTA_ = 18, MENUSECILI_ = 19, UZER_ = 20, ODAK_ = 21, UYARIZEMIN_ = 22, MARKACEP_ = 23,
            MARKAKOPI_ = 24;

        private static readonly Color[] AcikRenkler =
        {
            Color.FromArgb(24, 27, 36), Color.FromArgb(62, 68, 82), Color.FromArgb(108, 117, 134),
            Color.FromArgb(108, 92, 231), Color.FromArgb(91, 75, 214), Color.FromArgb(0, 150, 146),
            Color.FromArgb(0, 140, 110), Color.FromArgb(196, 128, 16), Color.FromArgb(214, 48, 49),
            Color.FromArgb(244, 246, 250), Color.FromArgb(255, 255, 255), Color.FromArgb(236, 239, 245),
            Color.FromArgb(250, 251, 253), Color.FromArgb(190, 196, 208), Color.FromArgb(214, 219, 228),
            Color.FromArgb(0, 0, 0), Color.FromArgb(255, 255, 255), Color.FromArgb(221, 225, 234),
            Color.FromArgb(228, 231, 237), Color.FromArgb(232, 229, 252), Color.FromArgb(232, 235, 241),
            Color.FromArgb(0, 150, 146), Color.FromArgb(255, 244, 222), Color.FromArgb(10, 42, 122),
            Color.FromArgb(108, 92, 231)
        };

        private static readonly Color[] KoyuRenkler =
        {
            Color.FromArgb(236, 238, 243), Color.FromArgb(196, 202, 212), Color.FromArgb(139, 148, 164),
            Color.FromArgb(123, 108, 240), Color.FromArgb(162, 155, 254), Color.FromArgb(0, 206, 201),
            Color.FromArgb(0, 184, 148), Color.FromArgb(253, 203, 110), Color.FromArgb(235, 87, 87),
            Color.FromArgb(17, 19, 26), Color.FromArgb(27, 30, 40), Color.FromArgb(34, 38, 50),
            Color.FromArgb(22, 25, 33), Color.FromArgb(78, 85, 100), Color.FromArgb(52, 58, 74),
            Color.FromArgb(255, 255, 255), Color.FromArgb(28, 31, 42), Color.FromArgb(44, 49, 62),
            Color.FromArgb(12, 14, 19), Color.FromArgb(46, 42, 82), Color.FromArgb(36, 40, 53),
            Color.FromArgb(0, 206, 201), Color.FromArgb(66, 52, 28), Color.FromArgb(255, 255, 255),
            Color.FromArgb(162, 155, 254)
        };

        private static string kip = "sistem";
        private static bool acik = WindowsAcikMi();
        private static bool sistemIzleniyor;
        private static readonly Dictionary<string, Font> yazilar = new Dictionary<string, Font>();

        public static event Action TemaDegisti;

        public static bool Acik { get { return acik; } }

        private static Color R(int i) { return (acik ? AcikRenkler : KoyuRenkler)[i]; }

        public static Color TX { get { return R(TX_); } }
        public static Color TX2 { get { return R(TX2_); } }
        public static Color MU { get { return R(MU_); } }
        public static Color PR { get { return R(PR_); } }
        public static Color PR_H { get { return R(PRH_); } }
        public static Color AC { get { return R(AC_); } }
        public static Color OK { get { return R(OK_); } }
        public static Color WA { get { return R(WA_); } }
        public static Color ER { get { return R(ER_); } }
        public static Color BG { get { return R(BG_); } }
        public static Color CARD { get { return R(CARD_); } }
        public static Color HALKA { get { return R(HALKA_); } }
        public static Color MENU { get { return R(MENU_); } }
        public static Color AYRAC { get { return R(AYRAC_); } }
        public static Color KENAR { get { return R(KENAR_); } }
        public static Color KONTRAST { get { return R(KONTRAST_); } }
        public static Color SERIT { get { return R(SERIT_); } }
        public static Color CIZGI { get { return R(CIZGI_); } }
        public static Color ORTA { get { return R(ORTA_); } }
        public static Color MENUSECILI { get { return R(MENUSECILI_); } }
        public static Color UZER { get { return R(UZER_); } }
        public static Color ODAK { get { return R(ODAK_); } }
        public static Color UYARIZEMIN { get { return R(UYARIZEMIN_); } }
        public static Color MarkaCep { get { return R(MARKACEP_); } }
        public static Color MarkaKopi { get { return R(MARKAKOPI_); } }

        public static void TemaSec(string kip)
        {
            Tasarim.kip = kip == "acik" || kip == "koyu" ? kip : "sistem";
            if (Tasarim.kip == "sistem" && !sistemIzleniyor)
            {
                sistemIzleniyor = true;
                try { SystemEvents.UserPreferenceChanged += SistemDegisti; }
                catch (Exception) { }
            }
            Uygula();
        }

        private static void SistemDegisti(object s, UserPreferenceChangedEventArgs e)
        {
            if (kip != "sistem") return;
            Form f = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
            if (f != null && f.InvokeRequired) f.BeginInvoke((MethodInvoker)Uygula);
            else Uygula();
        }

        private static void Uygula()
        {
            bool yeni = kip == "acik" || (kip == "sistem" && WindowsAcikMi());
            if (yeni == acik) return;
            acik = yeni;
            foreach (Form f in Application.OpenForms) RenkleriGuncelle(f);
            Action h = TemaDegisti;
            if (h != null) h();
        }

        public static bool WindowsAcikMi()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                {
                    object d = k != null ? k.GetValue("AppsUseLightTheme") : null;
                    if (d is int) return (int)d != 0;
                }
            }
            catch (Exception) { }
            return true;
        }

        public static Color Kar(Color on, Color arka, float oran)
        {
            oran = Math.Max(0f, Math.Min(1f, oran));
            return Color.FromArgb(
                (int)Math.Round(on.R * oran + arka.R * (1 - oran)),
                (int)Math.Round(on.G * oran + arka.G * (1 - oran)),
                (int)Math.Round(on.B * oran + arka.B * (1 - oran)));
        }

        public static Color A(Color c, float alfa)
        {
            return Color.FromArgb((int)Math.Round(Math.Max(0f, Math.Min(1f, alfa)) * 255), c.R, c.G, c.B);
        }

        public static Color ArkaRenk(Control c)
        {
            while (c != null)
            {
                if (c.BackColor.A == 255) return c.BackColor;
                c = c.Parent;
            }
            return BG;
        }

        private static void RenkleriGuncelle(Control c)
        {
            ToolStrip s = c as ToolStrip;
            if (s != null)
                foreach (ToolStripItem t in s.Items)
                {
                    t.BackColor = Guncel(t.BackColor);
                    t.ForeColor = Guncel(t.ForeColor);
                    ToolStripDropDownItem d = t as ToolStripDropDownItem;
                    if (d != null && d.HasDropDownItems) RenkleriGuncelle(d.DropDown);
                }
            foreach (Control a in c.Controls) RenkleriGuncelle(a);
            Color b = Guncel(c.BackColor), o = Guncel(c.ForeColor);
            if (b != c.BackColor) c.BackColor = b;
            if (o != c.ForeColor) c.ForeColor = o;
            c.Invalidate();
        }

        public static Color Guncel(Color c)
        {
            Color[] eski = acik ? KoyuRenkler : AcikRenkler;
            if (c.IsKnownColor) return c;
            for (int i = TX_; i <= MARKAKOPI_; i++)
                if (eski[i].ToArgb() == c.ToArgb()) return R(i);
            return c;
        }

        private static Font Yazi(string aile, float pt, FontStyle stil)
        {
            string anahtar = aile + "|" + pt.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + (int)stil;
            Font f;
            lock (yazilar)
            {
                if (!yazilar.TryGetValue(anahtar, out f))
                {
                    f = new Font(aile, pt, stil);
                    yazilar[anahtar] = f;
                }
            }
            return f;
        }

        public static Font Metin(float pt, bool kalin = false)
        {
            return Yazi("Segoe UI", pt, kalin ? FontStyle.Bold : FontStyle.Regular);
        }

        public static Font Baslik(float pt, bool kalin = true)
        {
            return Yazi("Segoe UI Semibold", pt, kalin ? FontStyle.Bold : FontStyle.Regular);
        }

        public static Font Saat(float pt)
        {
            return Yazi("Consolas", pt, FontStyle.Regular);
        }

        public static int Olc(string s, Font f)
        {
            return TextRenderer.MeasureText(s ?? "", f, Size.Empty,
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width;
        }

        public static GraphicsPath Yuvarlak(RectangleF r, float yaricap)
        {
            GraphicsPath yol = new GraphicsPath();
            float cap = Math.Min(yaricap * 2, Math.Min(r.Width, r.Height));
            if (cap <= 0.5f)
            {
                yol.AddRectangle(r);
                return yol;
            }
            yol.AddArc(r.X, r.Y, cap, cap, 180, 90);
            yol.AddArc(r.Right - cap, r.Y, cap, cap, 270, 90);
            yol.AddArc(r.Right - cap, r.Bottom - cap, cap, cap, 0, 90);
            yol.AddArc(r.X, r.Bottom - cap, cap, cap, 90, 90);
            yol.CloseFigure();
            return yol;
        }

        public static void YuvarlakDoldur(Graphics g, RectangleF r, float yaricap, Color c)
        {
            using (GraphicsPath yol = Yuvarlak(r, yaricap))
            using (SolidBrush f = new SolidBrush(c))
                g.FillPath(f, yol);
        }

        public static void YuvarlakCiz(Graphics g, RectangleF r, float yaricap, Color c, float kalinlik)
        {
            using (GraphicsPath yol = Yuvarlak(r, yaricap))
            using (Pen p = new Pen(c, kalinlik))
                g.DrawPath(p, yol);
        }

        public static void KartZemini(Graphics g, Control c, float yaricap, Color kenar)
        {
            g.Clear(ArkaRenk(c.Parent));
            SmoothingMode onceki = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF r = new RectangleF(0.5f, 0.5f, c.Width - 1f, c.Height - 1f);
            YuvarlakDoldur(g, r, yaricap, c.BackColor);
            YuvarlakCiz(g, r, yaricap, kenar, 1f);
            g.SmoothingMode = onceki;
        }

        public static void RozetCiz(Graphics g, RectangleF r, string ad, int? renk, bool kare, float yaricap, Font f)
        {
            int i = Rozet.Renk(ad, renk);
            SmoothingMode onceki = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (kare) YuvarlakDoldur(g, r, yaricap, Rozet.Palet[i]);
            else using (SolidBrush b = new SolidBrush(Rozet.Palet[i])) g.FillEllipse(b, r);
            g.SmoothingMode = onceki;
            TextRenderer.DrawText(g, Rozet.Bas(ad), f, Rectangle.Round(r), Rozet.Yazi(i),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix
                | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int oznitelik, ref int deger, int boy);

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr hwnd, string uygulama, string kimlikler);

        private static bool Windows
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        public static void KoyuBaslik(Form f)
        {
            if (!Windows || f == null || !f.IsHandleCreated) return;
            int koyu = acik ? 0 : 1;
            try
            {
                if (DwmSetWindowAttribute(f.Handle, 20, ref koyu, 4) != 0)
                    DwmSetWindowAttribute(f.Handle, 19, ref koyu, 4);
            }
            catch (Exception) { }
        }

        public static void KaydirmaTemasi(Control c)
        {
            if (!Windows || c == null) return;
            try { SetWindowTheme(c.Handle, acik ? "Explorer" : "DarkMode_Explorer", null); }
            catch (Exception) { }
        }

        public static void MenuGoster(ContextMenuStrip m, Control c, Point p)
        {
            if (m == null || c == null) return;
            m.BackColor = CARD;
            m.ForeColor = TX;
            m.Show(c, p);
        }
    }
}
