/*
 * A modal dialog lets the user rename this computer and pick its badge color, with a live preview.
 * Edits in the text box and color strip clear any server error and call Guncelle, which validates
 * the name through Motor.CihazAdiTemizle and pushes the result to the save button, the error
 * label, the preview and the strip. Kaydet locks the inputs and calls motor.CihazAdiDegistir,
 * whose callback returns to the UI thread through BeginInvoke. On success the dialog closes with
 * OK; on failure the inputs are restored and the server's message is shown. RenkSecici maps its
 * slots 0..6 to a null (automatic) or 0..5 color index, and RozetOnizleme draws a 40-pixel badge
 * beside the name.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SeldeTor
{
    /// <summary>Bilgisayar adı + renk penceresi.</summary>
    internal sealed class AdPenceresi : Form
    {
        private readonly Motor motor;
        private readonly TextBox kutu;
        private readonly Label hata;
        private readonly RenkSecici renkler;
        private readonly RozetOnizleme onizleme;
        private readonly SkButon kaydet;
        /// <summary>
        /// dokunuldu hides the length error until the user has edited the box. gonderiliyor is true
        /// while a save is pending, which keeps Kaydet disabled and blocks a second submit.
        /// </summary>
        private bool dokunuldu, gonderiliyor;
        /// <summary>
        /// Holds the message from a failed save; it is shown ahead of the validation message until
        /// the next text or color change clears it.
        /// </summary>
        private string sunucuHatasi;

        public AdPenceresi(Motor motor, CihazBilgisi c)
        {
            this.motor = motor;
            Text = "Bu bilgisayarın adı";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            ShowIcon = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Tasarim.BG;
            ForeColor = Tasarim.TX;
            Font = Tasarim.Metin(9.75f, false);
            ClientSize = new Size(380, 300);

            onizleme = new RozetOnizleme();
            onizleme.SetBounds(20, 16, 340, 44);

            Label lAd = Etiket("Ad", true, Tasarim.TX);
            lAd.Location = new Point(20, 72);
            Label ipucu = Etiket("(en çok 40 karakter)", false, Tasarim.MU);
            // Places the hint 2 pixels after the bold label's measured width, so it follows the
            // label whatever the font size.
            ipucu.Location = new Point(20 + lAd.PreferredWidth + 2, 72);
            kutu = new TextBox
            {
                MaxLength = 40,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Tasarim.HALKA,
                ForeColor = Tasarim.TX,
                Font = Tasarim.Metin(10.5f, false)
            };
            kutu.SetBounds(20, 95, 340, 26);
            // A null device or name starts the box empty. This assignment runs before TextChanged
            // is subscribed, so it does not set dokunuldu.
            kutu.Text = c != null && c.Ad != null ? c.Ad : "";
            kutu.AccessibleName = "Ad";

            hata = Etiket("", false, Tasarim.ER);
            hata.AutoSize = false;
            hata.SetBounds(20, 125, 340, 18);

            Label lRenk = Etiket("Renk", true, Tasarim.TX);
            lRenk.Location = new Point(20, 150);
            renkler = new RenkSecici();
            renkler.SetBounds(20, 172, 340, 32);
            // The Secili setter turns any value outside 0..5 into null, which means automatic.
            renkler.Secili = c == null ? (int?)null : c.Renk;

            Label not = Etiket("Telefonda da bu ad ve renk görünür.", false, Tasarim.MU);
            not.Location = new Point(20, 214);

            var vazgec = new SkButon { Text = "Vazgeç", Bicim = DugmeBicimi.Ikincil, Size = new Size(110, 32), DialogResult = DialogResult.Cancel };
            kaydet = new SkButon { Text = "Kaydet", Bicim = DugmeBicimi.Birincil, BackColor = Tasarim.PR, ForeColor = Color.White, Size = new Size(110, 32) };
            kaydet.Location = new Point(250, 250);
            // Puts Vazgeç 8 pixels left of Kaydet: 250 - 8 - 110 = 132.
            vazgec.Location = new Point(kaydet.Left - 8 - 110, 250);

            Controls.AddRange(new Control[] { onizleme, lAd, ipucu, kutu, hata, lRenk, renkler, not, vazgec, kaydet });
            AcceptButton = kaydet;
            CancelButton = vazgec;

            // The handlers are attached only after the initial values are set, so filling in the
            // form does not count as a user edit.
            kutu.TextChanged += (_, __) => { dokunuldu = true; sunucuHatasi = null; Guncelle(); };
            renkler.Degisti += (_, __) => { sunucuHatasi = null; Guncelle(); };
            kaydet.Click += (_, __) => Kaydet();
            // With an empty starting name, Kaydet is disabled but no error shows, because
            // dokunuldu is still false.
            Guncelle();
        }

        private static Label Etiket(string t, bool kalin, Color c)
        {
            return new Label
            {
                AutoSize = true, Text = t, ForeColor = c, BackColor = Color.Transparent,
                UseMnemonic = false, Font = Tasarim.Metin(9.75f, kalin)
            };
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Tasarim.KoyuBaslik(this);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            kutu.Focus();
            kutu.SelectAll();
        }

        /// <summary>
        /// A null result from CihazAdiTemizle means the name is invalid. For example, typing and
        /// then deleting everything gives null with dokunuldu true, so Kaydet is disabled and "Ad
        /// 1–40 karakter olmalı." appears.
        /// </summary>
        private void Guncelle()
        {
            string adi = Motor.CihazAdiTemizle(kutu.Text);
            kaydet.Enabled = adi != null && !gonderiliyor;
            hata.Text = sunucuHatasi ?? ((adi == null && dokunuldu) ? "Ad 1–40 karakter olmalı." : "");
            // When the name is invalid, the preview and strip still follow the trimmed raw text
            // instead of going blank.
            string goster = adi ?? kutu.Text.Trim();
            onizleme.Ayarla(goster, renkler.Secili);
            renkler.Ad = goster;
        }

        private void Kaydet()
        {
            string adi = Motor.CihazAdiTemizle(kutu.Text);
            // Enter can reach here through AcceptButton, so validity and any pending save are
            // checked again. An invalid name forces the error to show without calling the motor.
            if (adi == null || gonderiliyor) { dokunuldu = true; Guncelle(); return; }
            gonderiliyor = true;
            // The inputs are locked before Guncelle, so that call disables Kaydet through
            // gonderiliyor.
            kutu.Enabled = false;
            renkler.Enabled = false;
            Guncelle();
            // The callback receives a success flag and an optional error message. It may run off
            // the UI thread, so all control work goes through BeginInvoke.
            motor.CihazAdiDegistir(adi, renkler.Secili, (tamam, h) =>
            {
                // The handle can be destroyed between the check and the BeginInvoke call; any
                // exception that results is dropped here.
                try
                {
                    // BeginInvoke needs a live handle, so a closed form skips the update.
                    if (IsDisposed || !IsHandleCreated) return;
                    BeginInvoke((Action)delegate
                    {
                        // Checks again, because the form may be disposed between queueing and
                        // running.
                        if (IsDisposed) return;
                        if (tamam) { DialogResult = DialogResult.OK; Close(); return; }
                        gonderiliyor = false;
                        kutu.Enabled = true;
                        renkler.Enabled = true;
                        // An empty or null message falls back to a generic save failure text.
                        sunucuHatasi = string.IsNullOrEmpty(h) ? "Ad kaydedilemedi." : h;
                        Guncelle();
                        kutu.Focus();
                    });
                }
                catch (Exception) { }
            });
        }
    }

    /// <summary>Renk şeridi: Otomatik + 6 sabit renk (uygulamadakilerle AYNI sıra).</summary>
    internal sealed class RenkSecici : Control
    {
        /// <summary>
        /// OtoG is the automatic pill's width, Cap is a dot's diameter and Ara is the gap between
        /// dots. Ara is also reused as the pill dot's size and offset.
        /// </summary>
        private const int OtoG = 96, Cap = 26, Ara = 10;
        /// <summary>
        /// Index order matches the Secili values and the Rozet.Palet entries drawn for slots 1..6.
        /// </summary>
        private static readonly string[] Adlar = { "Mor", "Camgöbeği", "Yeşil", "Sarı", "Turuncu", "Mavi" };
        private int? secili;
        private string ad = "";

        public event EventHandler Degisti;

        public RenkSecici()
        {
            // Tab stop: odak sırada bulunmalı (odak halkası Focused + ShowFocusCues'ta çizilir).
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true;
            BackColor = Tasarim.BG;
            AccessibleRole = AccessibleRole.RadioButton;
            AccessibleName = "Renk: Otomatik";
        }

        public int? Secili
        {
            get { return secili; }
            // Setting the value repaints and updates the accessible name but does not raise
            // Degisti; only Sec does. For example, 7 becomes null and yields "Renk: Otomatik".
            set { secili = (value.HasValue && value.Value >= 0 && value.Value < Adlar.Length) ? value : (int?)null; AccessibleName = "Renk: " + (secili.HasValue ? Adlar[secili.Value] : "Otomatik"); Invalidate(); }
        }

        public string Ad { set { ad = value ?? ""; Invalidate(); } }

        private Rectangle Kutu(int i)
        {
            // Slot 0 is the pill covering x 0..96. Slot i from 1 starts at 108 + (i-1)*36, so slot
            // 6 starts at 288 and ends at 314, inside the 340-pixel width.
            if (i == 0) return new Rectangle(0, 2, OtoG, 28);
            return new Rectangle(108 + (i - 1) * (Cap + Ara), 3, Cap, Cap);
        }

        /// <summary>
        /// Each hit area is grown by 3 pixels. The 10-pixel gaps therefore keep a 4-pixel dead
        /// zone, and -1 means no slot was hit.
        /// </summary>
        private int Bul(Point p)
        {
            for (int i = 0; i <= 6; i++)
            {
                Rectangle r = Kutu(i);
                r.Inflate(3, 3);
                if (r.Contains(p)) return i;
            }
            return -1;
        }

        private void Sec(int i)
        {
            // Slot 0 is automatic; slot i is color index i-1.
            Secili = i == 0 ? (int?)null : i - 1;
            // Tells screen readers the name changed; this needs a handle.
            if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.NameChange, -1);
            var e = Degisti;
            if (e != null) e(this, EventArgs.Empty);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            Cursor = Enabled && Bul(e.Location) >= 0 ? Cursors.Hand : Cursors.Default;
            base.OnMouseMove(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            int i = Bul(e.Location);
            if (i < 0 || !Enabled) return;
            Focus();
            Sec(i);
        }

        protected override bool IsInputKey(Keys k)
        {
            // Claiming the arrow keys as input keeps them from moving focus, so OnKeyDown receives
            // them.
            if (k == Keys.Left || k == Keys.Right || k == Keys.Up || k == Keys.Down) return true;
            return base.IsInputKey(k);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Moves through 7 slots with wrap-around. From automatic (0), Left goes to slot 6
            // (Mavi); from slot 6, Right returns to 0.
            int n = 7, i = secili.HasValue ? secili.Value + 1 : 0;
            if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Up) { Sec((i + n - 1) % n); e.Handled = true; }
            else if (e.KeyCode == Keys.Right || e.KeyCode == Keys.Down) { Sec((i + 1) % n); e.Handled = true; }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Focus changes repaint so the dotted focus ring appears or disappears.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // A disabled strip blends its colors at half strength toward the background.
            float a = Enabled ? 1f : 0.5f;
            int i = secili.HasValue ? secili.Value + 1 : 0;

            Rectangle oto = Kutu(0);
            RectangleF otoR = new RectangleF(oto.X + 0.5f, oto.Y + 0.5f, oto.Width - 1, oto.Height - 1);
            // The selected pill is tinted with PR at 25%; otherwise it gets a faint contrast fill.
            Tasarim.YuvarlakDoldur(g, otoR, 14, i == 0 ? Tasarim.Kar(Tasarim.PR, BackColor, 0.25f * a) : Tasarim.Kar(Tasarim.KONTRAST, BackColor, 0.05f));
            Tasarim.YuvarlakCiz(g, otoR, 14, i == 0 ? Tasarim.Kar(Tasarim.PR, BackColor, a) : Tasarim.Kar(Tasarim.KONTRAST, BackColor, 0.14f), 1f);
            // önizleme rozeti — oluşturulacak şeyin küçük bir dilimi (otomatik seçiliyken adına göre)
            Color cizecek = Rozet.Palet[Rozet.Renk(ad, null)];
            using (SolidBrush f = new SolidBrush(Tasarim.Kar(cizecek, BackColor, a)))
                g.FillEllipse(f, oto.X + Ara, oto.Y + 9, Ara, Ara);
            // The label starts at x 26 and is 66 pixels wide (96 - 30), so it sits right of the
            // small dot.
            TextRenderer.DrawText(g, "Otomatik", Tasarim.Metin(9.5f, i == 0), new Rectangle(oto.X + Cap, oto.Y, oto.Width - 30, oto.Height), Tasarim.Kar(Tasarim.TX, BackColor, a), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            for (int k = 1; k <= 6; k++)
            {
                Rectangle r = Kutu(k);
                using (SolidBrush f = new SolidBrush(Tasarim.Kar(Rozet.Palet[k - 1], BackColor, a)))
                    g.FillEllipse(f, r);
                // The selected dot gets a 2-pixel ring 3.5 pixels outside its edge.
                if (i == k)
                    using (Pen p = new Pen(Tasarim.TX, 2f))
                        g.DrawEllipse(p, r.X - 3.5f, r.Y - 3.5f, r.Width + 7, r.Height + 7);
            }
            // The focus ring surrounds the current slot: a rectangle for the pill, an ellipse for
            // a dot.
            if (Focused && ShowFocusCues)
            {
                Rectangle r = Kutu(i);
                using (Pen p = new Pen(Tasarim.AC, 1.5f) { DashStyle = DashStyle.Dot })
                    if (i == 0)
                        g.DrawRectangle(p, r.X - 2, r.Y - 2, r.Width + 3, r.Height + 3);
                    else
                        g.DrawEllipse(p, r.X - 6, r.Y - 6, r.Width + 12, r.Height + 12);
            }
        }
    }

    /// <summary>Telefondaki başlığa benzer küçük önizleme (pencerenin kendi çizimiyle)</summary>
    internal sealed class RozetOnizleme : Control
    {
        /// <summary>
        /// A null value means automatic and is passed on to RozetCiz as is.
        /// </summary>
        private int? renk;
        private string ad = "";

        public RozetOnizleme()
        {
            // UI Automation'a da erişilebilir olsun (kendi çizimi olduğundan elle bildirilen ad)
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Not selectable and not a tab stop, so keyboard focus skips the preview.
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            BackColor = Tasarim.BG;
            AccessibleRole = AccessibleRole.Graphic;
        }

        /// <summary>
        /// A null name is stored as empty, and the accessible name mirrors the shown text.
        /// </summary>
        public void Ayarla(string ad, int? renk)
        {
            this.ad = ad ?? "";
            this.renk = renk;
            AccessibleName = this.ad;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            // Centers the 40x40 badge vertically; at the dialog's height of 44 it starts at y 2.
            Tasarim.RozetCiz(g, new RectangleF(0, (Height - 40) / 2f, 40, 40), ad, renk, true, 8, Tasarim.Metin(11f, true));
            // An empty name shows a dash. Text starts at x 52, with a 12-pixel gap after the
            // badge, and is cut with an ellipsis; Math.Max prevents a negative width.
            TextRenderer.DrawText(g, ad.Length > 0 ? ad : "—", Tasarim.Baslik(11.5f, true), new Rectangle(52, 0, Math.Max(0, Width - 52), Height), Tasarim.TX, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }
}
