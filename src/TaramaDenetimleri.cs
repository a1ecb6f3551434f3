/*
 * Supplies themed WinForms pieces that take their colors and fonts from Tasarim. A color table
 * feeds the menu renderer. A modal dialog lays out a two-column string table by hand. A
 * self-painted search box wraps a borderless TextBox that draws its own hint. A template card
 * shows a SablonOnizleme preview, a name wrapped to two lines and a compatibility line, and raises
 * Secildi on a completed left click. A legend draws a swatch per template kind. The painted
 * controls use double buffering and are not selectable. Two plain holders carry page clipboard
 * data and a pending placement.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SeldeTor
{
    // Menü çubuğu ve açılır menüler için renk tablosu
    class MenuCubuguRenkleri : ProfessionalColorTable
    {
        /// <summary>
        /// One highlight color serves hover, checked and selected borders, so every selected state
        /// looks the same.
        /// </summary>
        static Color Secili { get { return Tasarim.MENUSECILI; } }
        public override Color ToolStripDropDownBackground { get { return Tasarim.CARD; } }
        public override Color MenuBorder { get { return Tasarim.AYRAC; } }
        public override Color MenuItemBorder { get { return Secili; } }
        public override Color MenuItemSelected { get { return Secili; } }
        /// <summary>
        /// The gradient begin and end are the same color, so the hover highlight is drawn flat.
        /// </summary>
        public override Color MenuItemSelectedGradientBegin { get { return Secili; } }
        public override Color MenuItemSelectedGradientEnd { get { return Secili; } }
        /// <summary>
        /// Pressed colors equal the dropdown background, so an open top-level item blends into the
        /// dropdown below it.
        /// </summary>
        public override Color MenuItemPressedGradientBegin { get { return Tasarim.CARD; } }
        public override Color MenuItemPressedGradientMiddle { get { return Tasarim.CARD; } }
        public override Color MenuItemPressedGradientEnd { get { return Tasarim.CARD; } }
        /// <summary>
        /// The strip gradient and its border all use MENU, so the bar is one flat color with no
        /// visible edge line.
        /// </summary>
        public override Color MenuStripGradientBegin { get { return Tasarim.MENU; } }
        public override Color MenuStripGradientEnd { get { return Tasarim.MENU; } }
        public override Color ToolStripBorder { get { return Tasarim.MENU; } }
        public override Color ImageMarginGradientBegin { get { return Tasarim.CARD; } }
        public override Color ImageMarginGradientMiddle { get { return Tasarim.CARD; } }
        public override Color ImageMarginGradientEnd { get { return Tasarim.CARD; } }
        public override Color CheckBackground { get { return Tasarim.CARD; } }
        public override Color CheckSelectedBackground { get { return Secili; } }
        public override Color CheckPressedBackground { get { return Secili; } }
        public override Color ButtonSelectedBorder { get { return Secili; } }
        public override Color SeparatorDark { get { return Tasarim.AYRAC; } }
        public override Color SeparatorLight { get { return Tasarim.CARD; } }
    }

    // Başlık ve iki sütunlu satırlardan oluşan bilgi penceresi
    class MenuBilgiPenceresi : Form
    {
        /// <summary>
        /// satirlar must have two columns: column 0 is a bold label and column 1 is a value. Labels
        /// are measured first so that every value starts at the same x. The form size is then
        /// computed from the measured widths and the running y.
        /// </summary>
        internal MenuBilgiPenceresi(string baslik, string ustYazi, string[,] satirlar)
        {
            Text = baslik;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Tasarim.BG; ForeColor = Tasarim.TX;
            Font = Tasarim.Metin(9.75f, false);
            Font etiket = Tasarim.Metin(9.75f, true);

            // sol and sag end as the widest label and widest value. y is the running top of the
            // next control.
            int kenar = 24, y = 20, sol = 0, sag = 0, satirAdet = satirlar.GetLength(0);
            int ustGen = 0;
            if (!string.IsNullOrEmpty(ustYazi))
            {
                Label ust = Yazi(ustYazi, Tasarim.Metin(13f, true), Tasarim.TX);
                ust.Location = new Point(kenar, y);
                Controls.Add(ust);
                // ustGen keeps the heading width so a heading wider than the rows can widen the
                // dialog.
                ustGen = ust.PreferredWidth;
                y += ust.PreferredHeight + 12;
            }
            for (int i = 0; i < satirAdet; i++)
            {
                sol = Math.Max(sol, TextRenderer.MeasureText(satirlar[i, 0], etiket).Width);
                sag = Math.Max(sag, TextRenderer.MeasureText(satirlar[i, 1], Font).Width);
            }
            const int bosluk = 24;
            // Row pitch is at least 24 px. For example, a font height of 16 gives 26.
            int satir = Math.Max(24, Font.Height + 10);
            for (int i = 0; i < satirAdet; i++)
            {
                Label a = Yazi(satirlar[i, 0], etiket, Tasarim.TX);
                a.Location = new Point(kenar, y);
                Label b = Yazi(satirlar[i, 1], Font, Tasarim.TX2);
                b.Location = new Point(kenar + sol + bosluk, y);
                Controls.Add(a); Controls.Add(b);
                y += satir;
            }
            SkButon kapat = new SkButon();
            kapat.Text = "Kapat"; kapat.Bicim = DugmeBicimi.Ikincil; kapat.Sigdir();
            kapat.DialogResult = DialogResult.Cancel;

            // For example, with sol 80 and sag 150, the rows need 24+80+24+150+24 = 302. The 320
            // minimum then makes the client width 320.
            int icerik = Math.Max(kenar + sol + bosluk + sag + kenar, kenar + ustGen + kenar);
            int client = Math.Max(icerik, 320);
            // The button is right-aligned inside the margin and placed 14 px below the last row.
            kapat.Location = new Point(client - kenar - kapat.Width, y + 14);
            Controls.Add(kapat);
            // The button is both the cancel and accept button, so Esc and Enter both close the
            // dialog.
            CancelButton = kapat; AcceptButton = kapat;
            ClientSize = new Size(client, kapat.Bottom + 20);
        }
        static Label Yazi(string metin, Font f, Color renk)
        {
            // UseMnemonic is false so an '&' in the data is shown literally instead of becoming an
            // access key.
            return new Label { AutoSize = true, UseMnemonic = false, Text = metin, Font = f,
                ForeColor = renk, BackColor = Color.Transparent };
        }
        // Koyu başlık çubuğu
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Runs after the base call so the window handle exists when the title bar is restyled.
            Tasarim.KoyuBaslik(this);
        }
    }

    // Arama kutusu: kendi çizimi yapan yuvarlak çerçeve + içinde iç kenar boşluklu TextBox
    class AramaKutusu : Control
    {
        // Boşken ipucu yazısını kendisi çizen metin kutusu
        class IpucluKutu : TextBox
        {
            /// <summary>
            /// Native paint message number, checked after the base TextBox has painted.
            /// </summary>
            const int WM_PAINT = 0x000F;

            readonly string ipucu;
            public IpucluKutu(string ipucu) { this.ipucu = ipucu ?? ""; }
            /// <summary>
            /// Repaints on every text change so the hint appears or disappears immediately.
            /// </summary>
            protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
            protected override void WndProc(ref Message m)
            {
                // The native control paints first, and the hint is overlaid only when the box is
                // empty and a hint was given.
                base.WndProc(ref m);
                if (m.Msg != WM_PAINT || TextLength > 0 || ipucu.Length == 0) return;
                using (Graphics g = CreateGraphics())
                {
                    // The hint uses a 1 px left inset, the muted color and the box's own
                    // background, on one line with ellipsis.
                    TextRenderer.DrawText(g, ipucu, Font,
                        new Rectangle(1, 0, Math.Max(1, ClientSize.Width - 1), ClientSize.Height),
                        Tasarim.MU, BackColor, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                        | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
            }
        }

        public readonly TextBox Kutu;
        /// <summary>
        /// Records whether the pointer is over the clear cross, so the cursor and repaint change
        /// only when this state flips.
        /// </summary>
        bool carpiUstunde;

        public AramaKutusu(string ipucu)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            // The frame never takes focus or a tab stop; clicks send focus to the inner box
            // instead.
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            // Setting Height fires OnResize while Kutu is still null, which is why Yerlestir
            // checks for null.
            Height = 34;
            Cursor = Cursors.IBeam;

            Kutu = new IpucluKutu(ipucu);
            Kutu.BorderStyle = BorderStyle.None;
            // The box background matches the fill that OnPaint draws, so the TextBox looks part of
            // the rounded frame.
            Kutu.BackColor = Tasarim.HALKA;
            Kutu.ForeColor = Tasarim.TX;
            Kutu.Font = Tasarim.Metin(9.75f, false);
            Kutu.MaxLength = 100;
            Kutu.AccessibleName = ipucu;
            // The frame repaints on text changes to show or hide the cross. It repaints on focus
            // changes to switch the border between PR and AYRAC.
            Kutu.TextChanged += (s, e) => Invalidate();
            Kutu.GotFocus += (s, e) => Invalidate();
            Kutu.LostFocus += (s, e) => Invalidate();
            Controls.Add(Kutu);
            Yerlestir();
        }

        Rectangle CarpiAlani
        {
            // A 22 px square 8 px from the right edge, centered vertically. At height 34 its top
            // is 6.
            get { return new Rectangle(Width - 30, (Height - 22) / 2, 22, 22); }
        }

        void Yerlestir()
        {
            if (Kutu == null) return;
            // Leaves 32 px on the left for the magnifier and 32 px on the right for the cross. A
            // 200 px wide control gives a 136 px box, and the width never drops below 10.
            Kutu.SetBounds(32, (Height - Kutu.Height) / 2,
                Math.Max(10, Width - 32 - 32), Kutu.Height);
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); Yerlestir(); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // The cross clears text only while text exists, matching the only case in which it is
            // drawn. Any click on the frame focuses the box.
            if (Kutu.TextLength > 0 && CarpiAlani.Contains(e.Location)) Kutu.Clear();
            Kutu.Focus();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // The cross counts as hovered only when it is drawn.
            bool u = Kutu.TextLength > 0 && CarpiAlani.Contains(e.Location);
            if (u == carpiUstunde) return;
            carpiUstunde = u;
            Cursor = u ? Cursors.Hand : Cursors.IBeam;
            Invalidate();
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (!carpiUstunde) return;
            carpiUstunde = false;
            Cursor = Cursors.IBeam;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clearing with the parent color makes the area outside the rounded corners match what
            // is behind the control.
            g.Clear(Parent != null ? Parent.BackColor : Tasarim.MENU);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // The half-pixel offset puts the 1 px outline on pixel centers so antialiasing keeps
            // it sharp.
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            Tasarim.YuvarlakDoldur(g, r, 8f, Tasarim.HALKA);
            Tasarim.YuvarlakCiz(g, r, 8f, Kutu.Focused ? Tasarim.PR : Tasarim.AYRAC, 1f);

            // Büyüteç
            using (Pen ince = new Pen(Tasarim.MU, 1.6f))
            {
                // The lens is a 10 px circle centered at x 15, just above the middle, with a short
                // diagonal handle toward the bottom right.
                float mx = 15, my = Height / 2f - 1.5f;
                g.DrawEllipse(ince, mx - 5, my - 5, 10, 10);
                g.DrawLine(ince, mx + 3.7f, my + 3.7f, mx + 7.5f, my + 7.5f);
            }
            if (Kutu.TextLength > 0)
            {
                Rectangle c = CarpiAlani;
                using (Pen ince = new Pen(carpiUstunde ? Tasarim.TX : Tasarim.MU, 1.6f))
                {
                    // An inset of 7 on each side of the 22 px square draws an 8 px X.
                    g.DrawLine(ince, c.Left + 7, c.Top + 7, c.Right - 7, c.Bottom - 7);
                    g.DrawLine(ince, c.Right - 7, c.Top + 7, c.Left + 7, c.Bottom - 7);
                }
            }
        }
    }

    // Kart: resim (84pt) + ad (2 satır) + uyum yazısı.
    class SablonKarti : Control
    {
        /// <summary>
        /// Fixed preview height; both the card height and the preview width are derived from it.
        /// </summary>
        public const int ResimH = 84;
        public KitaplikSablonu Kaynak;
        readonly SablonOnizleme resim;
        /// <summary>
        /// tam selects the bold font and the OK color for the compatibility line.
        /// </summary>
        bool tam;

        static Font AdYazisi { get { return Tasarim.Metin(8.75f, true); } }   // UI, bold
        static Font UyumYazisi(bool kalin) { return Tasarim.Metin(8f, kalin); }

        static int SatirH(Font f)
        {
            // Line height is the measured height of a sample containing a capital and a descender,
            // plus 2 px.
            return TextRenderer.MeasureText("Ağ", f, Size.Empty,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Height + 2;
        }

        public SablonKarti(KitaplikSablonu s)
        {
            Kaynak = s;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Tasarim.CARD;
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.PushButton;
            AccessibleName = s.Ad ?? "";
            // The preview is built once in small mode from the template's Sablon data.
            resim = new SablonOnizleme { Kucuk = true };
            resim.Kur(s.Sablon);
            Controls.Add(resim);
        }

        /// <summary>
        /// 6 px top padding, the image, 6 px gap, two name lines, one compatibility line and 6 px
        /// bottom. The bold font is measured so either weight fits. For example, with every line at
        /// 16 px the height is 6+84+6+32+16+6 = 150.
        /// </summary>
        public static int Yukseklik() { return 6 + ResimH + 6 + 2 * SatirH(AdYazisi) + SatirH(UyumYazisi(true)) + 6; }

        bool uygulandi;
        public bool Uygulandi
        {
            get { return uygulandi; }
            // Repaints only when the value actually changes.
            set { if (uygulandi == value) return; uygulandi = value; Invalidate(); }
        }

        string uyum = "";
        public void UyumYaz(string metin, bool tamam)
        {
            // Unchanged input causes no repaint. A null text is stored as empty.
            if (metin == uyum && tamam == tam) return;
            uyum = metin ?? ""; tam = tamam; Invalidate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The preview width keeps a 205:297 ratio to its height, plus 2. For height 84 that is
            // 57.98, rounded to 58, giving 60. The preview is centered horizontally at top 6.
            int w = (int)Math.Round(ResimH * 205.0 / 297.0) + 2;
            resim.Bounds = new Rectangle((Width - w) / 2, 6, w, ResimH);
        }

        bool ustunde, basili;
        public event EventHandler Secildi;
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); ustunde = true; Invalidate(); }
        /// <summary>
        /// Leaving the card also drops the pressed state, so releasing the button outside never
        /// selects it.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); ustunde = false; basili = false; Invalidate(); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left) basili = true;
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // A selection needs a left press and release that both happen inside the card while it
            // is enabled.
            bool b = basili && e.Button == MouseButtons.Left && ClientRectangle.Contains(e.Location);
            basili = false;
            if (!b || !Enabled) return;
            // The handler is copied to a local first so an unsubscribe between the check and the
            // call cannot null it.
            EventHandler h = Secildi;
            if (h != null) h(this, EventArgs.Empty);
        }
        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            Cursor = Enabled ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // The surrounding background fills the corners outside the rounded card.
            g.Clear(Tasarim.ArkaRenk(this));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Tasarim.YuvarlakDoldur(g, new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f), 8f, Tasarim.CARD);
            // An applied card gets a 2 px PR border inset by 1.5. Otherwise the border is 1 px, PR
            // while hovered and enabled, and CIZGI in every other case.
            if (uygulandi)
                Tasarim.YuvarlakCiz(g, new RectangleF(1.5f, 1.5f, Width - 3f, Height - 3f), 8f, Tasarim.PR, 2f);
            else
                Tasarim.YuvarlakCiz(g, new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f), 8f,
                    (ustunde && Enabled) ? Tasarim.PR : Tasarim.CIZGI, 1f);
            // Antialiasing is switched off before text is drawn.
            g.SmoothingMode = SmoothingMode.None;

            // Ad: en çok iki satır; sığmayan kısım üç noktayla kısalır
            Font f = AdYazisi;
            int sH = SatirH(f), y = 6 + ResimH + 6;
            int metinW = Math.Max(10, Width - 16);
            string s1, s2;
            IkiSatir(Kaynak.Ad ?? "", f, metinW, out s1, out s2);
            Color renk = Enabled ? Tasarim.TX : Tasarim.MU;
            TextRenderer.DrawText(g, s1, f, new Rectangle(8, y, metinW, sH), renk,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            if (s2.Length > 0)
                TextRenderer.DrawText(g, s2, f, new Rectangle(8, y + sH, metinW, sH), renk,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            Font fu = UyumYazisi(tam);
            // The compatibility line sits directly under the last name line used, so for a
            // one-line name it moves up and the spare space is at the bottom.
            int y2 = y + (s2.Length > 0 ? 2 : 1) * sH;
            TextRenderer.DrawText(g, uyum, fu, new Rectangle(8, y2, metinW, SatirH(fu)),
                tam ? Tasarim.OK : Tasarim.MU,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// Words fill the first line greedily. The first word is always taken even if too wide, in
        /// which case the ellipsis cuts it. All remaining words go to b, which may also end in an
        /// ellipsis. Repeated spaces collapse, and an empty name gives two empty lines. Example:
        /// for "Araç Ruhsat Ön Yüz" where only "Araç Ruhsat" fits, a is "Araç Ruhsat" and b is "Ön
        /// Yüz".
        /// </summary>
        static void IkiSatir(string metin, Font f, int w, out string a, out string b)
        {
            // İlk satıra sığan sözcükler, kalanı ikinci satır
            string[] s = metin.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            a = ""; b = "";
            int i = 0;
            while (i < s.Length)
            {
                string deneme = a.Length == 0 ? s[i] : a + " " + s[i];
                if (a.Length > 0 &&
                    TextRenderer.MeasureText(deneme, f, Size.Empty, TextFormatFlags.NoPrefix
                        | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width > w) break;
                a = deneme; i++;
                // This check can only stop the loop after the first word, since any later word
                // that would overflow is rejected by the check above it.
                if (TextRenderer.MeasureText(a, f, Size.Empty, TextFormatFlags.NoPrefix
                    | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width > w) break;
            }
            if (i < s.Length) b = string.Join(" ", s, i, s.Length - i);
        }
    }

    // Şablon türlerinin renk açıklaması
    class SablonLejanti : Control
    {
        /// <summary>
        /// Turler holds the keys passed to TurRengi, and Adlar holds the labels at the same index.
        /// The loop runs over Turler.Length, so both arrays must keep the same length.
        /// </summary>
        static readonly string[] Turler = new[] { "kimlik", "kart", "belge" };
        static readonly string[] Adlar = new[] { "Kimlik", "Ruhsat", "Belge" };

        public SablonLejanti()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            AccessibleRole = AccessibleRole.StaticText;
            AccessibleName = "Renkler: Kimlik, Ruhsat, Belge";
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Tasarim.ArkaRenk(this));
            Font f = Tasarim.Metin(8.25f, false);
            // x is the running left edge and y the vertical center of the swatches.
            int x = 0, y = Height / 2;
            for (int i = 0; i < Turler.Length; i++)
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Each swatch is a 10 px rounded square with a 2 px radius, centered on y.
                Tasarim.YuvarlakDoldur(g, new RectangleF(x, y - 5, 10, 10), 2,
                    SablonOnizleme.TurRengi(Turler[i], true));
                g.SmoothingMode = SmoothingMode.None;
                int w = TextRenderer.MeasureText(g, Adlar[i], f, Size.Empty,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
                TextRenderer.DrawText(g, Adlar[i], f, new Rectangle(x + 14, 0, w + 2, Height), Tasarim.MU,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
                    | TextFormatFlags.NoPadding);
                // The next entry starts after 14 px for the swatch and its gap, the text width,
                // and 12 px of spacing.
                x += 14 + w + 12;
            }
        }
    }

    class SayfaPanosu
    {
        public string Belirtec;
        public string KaynakKimlik, KaynakAd;
        public PanoOgeleri Veri;
        public List<YerlesimKutusu> Kutular;
        public List<int> Sayfalar;
        public int Adet;
        /// <summary>
        /// Anahtar is created with the object, so it is never null; the other reference fields
        /// start as null.
        /// </summary>
        public readonly Dictionary<YerlesimKutusu, string> Anahtar = new Dictionary<YerlesimKutusu, string>();
        public bool Oge;
        public int OgeSayisi;
    }

    // Uygulanmayı bekleyen yerleşim
    class BekleyenYerlesim
    {
        /// <summary>
        /// Only fields are declared; reference fields such as Pano and EskiYerler stay null until
        /// assigned.
        /// </summary>
        public string Kimlik, Kip;
        public int IlkOge;
        public int Konum;
        public SayfaPanosu Pano;
        public bool YeniSayfa;
        public Dictionary<string, double[]> EskiYerler;
        public bool YeniBelge;
    }
}
