/*
 * Provides a device card with a badge and up to three text lines, a side menu panel with title,
 * footer text and separator lines, and a yes/no dialog. The card and panel paint everything
 * themselves from public fields, so callers set those fields and then trigger a layout or repaint;
 * for the card, Yerles does both and also sets its height. The dialog is only built through its
 * static Sor and Sec methods, which construct it, show it modally and turn its result into a
 * return value.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SeldeTor
{
    /// <summary>Cihaz kartı: ad/renk rozeti, üst satır, ad ve isteğe bağlı durum satırı.
    /// Boş kartta rozet yerine kesik çizgili bir yer tutucu yuvarlak çizilir.</summary>
    sealed class CihazKarti : Control
    {
        /// <summary>
        /// Bos draws a dashed placeholder circle with "?" instead of a badge; Kare and Renk are
        /// passed on to Tasarim.RozetCiz.
        /// </summary>
        public Boolean Bos, Kare = true;
        /// <summary>
        /// A null Durum means no status line: the card is then 66 pixels high instead of 84 and the
        /// text block is centred without it.
        /// </summary>
        public String Ust = "", Ad = "", Durum;
        public Int32? Renk;
        public Color DurumRenk = Tasarim.MU;
        SkButon dugme;

        public CihazKarti()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            BackColor = Tasarim.CARD;
            Height = 66;
            AccessibleRole = AccessibleRole.Grouping;
        }

        public SkButon Dugme
        {
            get { return dugme; }
            // Replacing the button removes the old one from Controls before adding the new one,
            // then relayouts so the new one is placed at the right edge.
            set { if (dugme != null) Controls.Remove(dugme); dugme = value; if (value != null) Controls.Add(value); PerformLayout(); }
        }

        /// <summary>
        /// Call after changing Ust, Ad or Durum, because height and accessible name are computed
        /// only here, not in OnPaint.
        /// </summary>
        public void Yerles()
        {
            Height = Durum == null ? 66 : 84;
            AccessibleName = Ust + ": " + Ad + (Durum != null ? ", " + Durum : "");
            PerformLayout();
            Invalidate();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // The button sits 14 pixels from the right edge, centred vertically.
            if (dugme != null) dugme.Location = new Point(Width - 14 - dugme.Width, (Height - dugme.Height) / 2);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Tasarim.KartZemini(g, this, 12, Tasarim.Kar(Tasarim.KONTRAST, Tasarim.ArkaRenk(this), .08f));
            RectangleF rozet = new RectangleF(14, (Height - 40) / 2F, 40, 40);
            if (Bos)
            {
                using (Pen kalem = new Pen(Tasarim.MU, 1.5F))
                {
                    kalem.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                    g.DrawEllipse(kalem, rozet.X + .75F, rozet.Y + .75F, rozet.Width - 1.5F, rozet.Height - 1.5F);
                }
                TextRenderer.DrawText(g, "?", Tasarim.Metin(11, true), Rectangle.Round(rozet), Tasarim.MU,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            else
                Tasarim.RozetCiz(g, rozet, Ad, Renk, Kare, 8, Tasarim.Metin(11, true));
            // Text ends 10 pixels before a visible button or 14 pixels from the right edge; the
            // Math.Max(0, ...) calls below keep rectangle widths from going negative on narrow
            // cards.
            Int32 x = 66, son = dugme != null && dugme.Visible ? dugme.Left - 10 : Width - 14;
            // Centres a 40-pixel block (18 + 22) or, with status, a 58-pixel block (18 + 22 + 18);
            // at height 84 with status y is 13, so the lines start at 13, 31 and 53, and at height
            // 66 without status y is also 13.
            Int32 y = (Height - (Durum != null ? 58 : 40)) / 2;
            TextRenderer.DrawText(g, Ust, Tasarim.Metin(9.5F, false), new Rectangle(x, y, Math.Max(0, son - x), 17), Tasarim.MU,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            y += 18;
            TextRenderer.DrawText(g, Ad, Tasarim.Baslik(11.5F, true), new Rectangle(x, y, Math.Max(0, son - x), 22), Tasarim.TX,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            y += 22;
            if (Durum != null)
                TextRenderer.DrawText(g, Durum, Tasarim.Metin(9.5F, true), new Rectangle(x, y, Math.Max(0, son - x), 18), DurumRenk,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    /// <summary>Yan menü paneli: üstte program adı, altta alt metin; araya ayraç çizgileri çizilir.</summary>
    sealed class MenuPaneli : Panel
    {
        public String Alt = "";
        /// <summary>
        /// Y positions of extra separator lines, drawn inset 16 pixels from both sides in addition
        /// to the two fixed ones.
        /// </summary>
        public readonly List<Int32> Ayraclar = new List<Int32>();

        public MenuPaneli()
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);
            BackColor = Tasarim.MENU;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            using (Pen kalem = new Pen(Tasarim.Kar(Tasarim.KONTRAST, BackColor, .08f)))
            {
                // Fixed lines: one under the 51-pixel title band and one above the 41-pixel footer
                // strip that holds Alt.
                g.DrawLine(kalem, 0, 51, Width - 2, 51);
                g.DrawLine(kalem, 0, Height - 42, Width - 2, Height - 42);
                foreach (Int32 y in Ayraclar) g.DrawLine(kalem, 16, y, Width - 17, y);
            }
            // The right edge line uses a stronger 0.14 contrast blend than the inner 0.08 lines.
            using (Pen kalem = new Pen(Tasarim.Kar(Tasarim.KONTRAST, BackColor, .14f))) g.DrawLine(kalem, Width - 1, 0, Width - 1, Height);
            TextRenderer.DrawText(g, "SeldeTor", Tasarim.Baslik(11.25F, true), new Rectangle(52, 0, Width - 60, 51), Tasarim.TX,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, Alt, Tasarim.Metin(9.5F, false), new Rectangle(16, Height - 41, Width - 32, 41), Tasarim.MU,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    /// <summary>Evet/Hayır sorma penceresi.</summary>
    sealed class OnayPenceresi : Form
    {
        /// <summary>
        /// Set only by Sec: makes Esc end the dialog with Cancel instead of going through
        /// CancelButton.
        /// </summary>
        Boolean escVazgec;
        /// <summary>
        /// Y of the button row, kept from the constructor so VazgecEkle can place its button on the
        /// same row.
        /// </summary>
        Int32 dugmeY;

        public static Boolean Sor(IWin32Window sahip, String baslik, String metin, String evet, String hayir)
        {
            // True only for Yes; Esc triggers CancelButton, which is the No button, and closing
            // the window also gives a result other than Yes, so both count as false.
            using (OnayPenceresi p = new OnayPenceresi(baslik, metin, evet, hayir)) return p.ShowDialog(sahip) == DialogResult.Yes;
        }

        /// <summary>Üçüncü bir "Vazgeç" seçeneği olan sorgu. Esc tuşu ve pencerenin kapatılması Hayır değil,
        /// Cancel sonucunu verir; Evet ve Hayır dışındaki her sonuç Cancel olarak döner.</summary>
        public static DialogResult Sec(IWin32Window sahip, String baslik, String metin, String evet, String hayir)
        {
            using (OnayPenceresi p = new OnayPenceresi(baslik, metin, evet, hayir))
            {
                // CancelButton is cleared so Esc no longer maps to No; ProcessCmdKey returns
                // Cancel for it instead.
                p.escVazgec = true;
                p.CancelButton = null;
                // Runs after the constructor, which has already set dugmeY for the button row.
                p.VazgecEkle();
                DialogResult r = p.ShowDialog(sahip);
                return r == DialogResult.Yes || r == DialogResult.No ? r : DialogResult.Cancel;
            }
        }

        void VazgecEkle()
        {
            SkButon vgc = new SkButon();
            vgc.Text = "Vazgeç"; vgc.Bicim = DugmeBicimi.Baglanti; vgc.Height = 32; vgc.Sigdir();
            vgc.DialogResult = DialogResult.Cancel;
            // Placed at the left of the button row, opposite the right-aligned Yes and No buttons.
            vgc.Location = new Point(16, dugmeY);
            Controls.Add(vgc);
        }

        protected override Boolean ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Returning true marks the key as handled so it is not processed further.
            if (escVazgec && keyData == Keys.Escape) { DialogResult = DialogResult.Cancel; return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        OnayPenceresi(String baslik, String metin, String evet, String hayir)
        {
            Text = baslik; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ShowInTaskbar = false; ShowIcon = false; StartPosition = FormStartPosition.CenterParent;
            BackColor = Tasarim.BG; ForeColor = Tasarim.TX;
            Font = Tasarim.Metin(9.75F, false);

            Label y = new Label();
            // A maximum width of 340 with height 0 lets the label wrap at 340 pixels and grow
            // downward as needed.
            y.AutoSize = true; y.MaximumSize = new Size(340, 0); y.Text = metin;
            y.ForeColor = Tasarim.TX; y.BackColor = Color.Transparent; y.Font = Tasarim.Metin(10F, false); y.UseMnemonic = false;
            y.Location = new Point(20, 22);
            Controls.Add(y);
            // The button row starts 22 pixels below the wrapped message; for a label 40 pixels
            // high dy is 84, and the client height becomes 84 + 32 + 18 = 134.
            Int32 dy = 22 + y.PreferredSize.Height + 22;
            dugmeY = dy;

            SkButon b1 = new SkButon();
            b1.Text = evet; b1.Bicim = DugmeBicimi.Dolu; b1.BackColor = Tasarim.ER; b1.ForeColor = Color.White;
            // Yes is at least 110 wide and right-aligned 20 pixels inside the 380-pixel client
            // width; No is 110 wide and sits 8 pixels to its left.
            b1.Height = 32; b1.Sigdir(); b1.Width = Math.Max(110, b1.Width); b1.DialogResult = DialogResult.Yes;
            b1.Location = new Point(380 - 20 - b1.Width, dy);
            SkButon b2 = new SkButon();
            b2.Text = hayir; b2.Bicim = DugmeBicimi.Ikincil; b2.Size = new Size(110, 32); b2.DialogResult = DialogResult.No;
            b2.Location = new Point(b1.Left - 8 - b2.Width, dy);
            Controls.Add(b2); Controls.Add(b1);
            CancelButton = b2;
            // Initial focus goes to the No button rather than Yes.
            ActiveControl = b2;
            ClientSize = new Size(380, dy + 32 + 18);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Tasarim.KoyuBaslik(this);
        }
    }
}
