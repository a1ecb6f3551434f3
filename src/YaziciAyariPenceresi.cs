/*
 * Runs a three-step dialog that prints a test page on the named printer, reads the line length the
 * user measured, and exposes the resulting scale. Printing runs on a background thread, and Bitti
 * posts the outcome back to the UI thread. Guncelle then rebuilds every visible state from the
 * fields basildi, basiliyor and hata and from the text box, and finishes with Yerlesim, which
 * repositions the controls and resizes the window. Olcek is nonzero only after a successful print
 * and a parseable measurement. Preview mode, opened through OnizlemeAc, skips real printing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Threading;
using System.Windows.Forms;

namespace SeldeTor
{
    /// <summary>
    /// Yazıcının ölçek düzeltmesini, deneme sayfası basıp çizgiyi ölçtürerek bulan sihirbaz.
    /// </summary>
    internal sealed class YaziciAyariPenceresi : Form
    {
        /// <summary>
        /// Sol is the x of the step markers and also the bottom padding; Ic is the x of the text
        /// column, so that column is 460 - 20 - 58 = 382 pixels wide.
        /// </summary>
        private const int Sol = 20;
        private const int Ic = 58;
        private const int En = 460;

        private readonly string yazici;
        private readonly Numara n1, n2, n3;
        private readonly Label b1, not1, hataL, b2, mmL, beklenenL, duzeltmeL, b3;
        private readonly SkButon bBas, bKaydet, bVazgec;
        private readonly TextBox kutu;

        /// <summary>
        /// basildi becomes true after a successful print, or on any press in preview; basiliyor is
        /// true only while the print thread runs; onizleme is set only by OnizlemeAc.
        /// </summary>
        private bool basildi, basiliyor, onizleme;
        private string hata;
        /// <summary>
        /// Recomputed on every Guncelle call, so it never keeps a value from an earlier, valid
        /// input.
        /// </summary>
        private double olcek;

        public YaziciAyariPenceresi(string yazici)
        {
            // A null name is stored as empty, and the title then drops the printer suffix.
            this.yazici = yazici ?? "";
            Text = this.yazici.Length > 0 ? "Yazıcı ayarı — " + this.yazici : "Yazıcı ayarı";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ShowIcon = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Tasarim.BG;
            ForeColor = Tasarim.TX;
            Font = Tasarim.Metin(9.75f, false);

            n1 = new Numara("1");
            n2 = new Numara("2");
            n3 = new Numara("3");

            b1 = Etiket("Deneme sayfası bas", true, Tasarim.TX);
            not1 = Etiket("Sayfada 100 mm’lik bir çizgi çıkar.", false, Tasarim.MU);

            bBas = new SkButon();
            bBas.Text = "Deneme sayfası bas";
            bBas.Bicim = DugmeBicimi.Birincil;
            bBas.Height = 32;
            bBas.Sigdir();
            bBas.Click += (s, e) => Bas();

            hataL = Etiket("", false, Tasarim.ER);
            hataL.AutoSize = false;
            hataL.AutoEllipsis = true;

            b2 = Etiket("Cetvelle ölçün: çizginin boyu kaç mm?", true, Tasarim.TX);

            kutu = new TextBox();
            kutu.MaxLength = 12;
            kutu.BorderStyle = BorderStyle.FixedSingle;
            kutu.BackColor = Tasarim.HALKA;
            kutu.ForeColor = Tasarim.TX;
            kutu.Font = Tasarim.Metin(10.5f, false);
            kutu.AccessibleName = "Çizginin boyu (mm)";
            kutu.TextChanged += (s, e) => Guncelle();
            mmL = Etiket("mm", false, Tasarim.TX2);

            beklenenL = Etiket("Beklenen: 100 mm", false, Tasarim.MU);
            duzeltmeL = Etiket("", true, Tasarim.AC);

            b3 = Etiket("Kaydet", true, Tasarim.TX);
            bKaydet = new SkButon();
            bKaydet.Text = "Kaydet";
            bKaydet.Bicim = DugmeBicimi.Birincil;
            bKaydet.BackColor = Tasarim.PR;
            bKaydet.ForeColor = Color.White;
            // Checks Hazir again instead of relying on the button's Enabled state alone.
            bKaydet.Click += (s, e) => { if (Hazir) { DialogResult = DialogResult.OK; Close(); } };
            bVazgec = new SkButon();
            bVazgec.Text = "Vazgeç";
            bVazgec.Bicim = DugmeBicimi.Ikincil;
            bVazgec.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            Controls.AddRange(new Control[]
            {
                n1, b1, not1, bBas, hataL,
                n2, b2, kutu, mmL, beklenenL, duzeltmeL,
                n3, b3, bKaydet, bVazgec
            });
            // Pressing Enter anywhere in the dialog goes through bKaydet and its Hazir check.
            AcceptButton = bKaydet;

            // Sets the initial colours and runs the first layout, which also sets ClientSize
            // before the dialog is shown.
            Guncelle();
            ActiveControl = bBas;
        }

        /// <summary>Ölçümden hesaplanan ölçek; sihirbaz hazır değilken 0.</summary>
        public double Olcek { get { return olcek; } }
        /// <summary>Ayar yapılan yazıcının adı.</summary>
        public string YaziciAdi { get { return yazici; } }

        /// <summary>
        /// Uses the same condition Guncelle uses for its local hazir, so Save and the enabled state
        /// agree.
        /// </summary>
        private bool Hazir
        {
            get
            {
                double olculen;
                return basildi && TaramaArama.OlcuAyristir(kutu.Text, out olculen);
            }
        }

        private void Guncelle()
        {
            double olculen;
            bool gecerli = TaramaArama.OlcuAyristir(kutu.Text, out olculen);
            bool hazir = basildi && gecerli;
            // Both conditions are needed; a valid number typed before printing still yields 0.
            olcek = hazir ? TaramaArama.Olcek(olculen) : 0;

            n1.Ayarla(basildi, basildi ? Tasarim.OK : Tasarim.PR, Color.White);
            bBas.Enabled = !basiliyor;
            bBas.Bicim = basildi ? DugmeBicimi.Ikincil : DugmeBicimi.Birincil;
            bBas.BackColor = basildi ? Tasarim.BG : Tasarim.PR;
            bBas.ForeColor = basildi ? Tasarim.TX : Color.White;
            bBas.Invalidate();
            hataL.Text = hata ?? "";

            n2.Ayarla(false, basildi ? Tasarim.PR : Tasarim.CARD, basildi ? Color.White : Tasarim.MU);
            b2.ForeColor = basildi ? Tasarim.TX : Tasarim.MU;
            kutu.Enabled = basildi;
            mmL.ForeColor = basildi ? Tasarim.TX2 : Tasarim.MU;
            // Depends only on the input parsing, so the correction text can appear even when Save
            // stays disabled.
            duzeltmeL.Text = gecerli ? TaramaArama.DuzeltmeMetni(olculen) : "";

            n3.Ayarla(false, hazir ? Tasarim.PR : Tasarim.CARD, hazir ? Color.White : Tasarim.MU);
            b3.ForeColor = hazir ? Tasarim.TX : Tasarim.MU;
            bKaydet.Enabled = hazir;

            // Layout runs last because the error label's visibility changes the height of
            // everything below it.
            Yerlesim();
        }

        /// <summary>
        /// Stacks the rows from y = 18. Without an error, step 2 starts at 18+30+24+32+22 = 126,
        /// Save sits at y = 284 and the client area is 460 × 336. An error line adds 24 to all of
        /// these.
        /// </summary>
        private void Yerlesim()
        {
            int x = Ic;
            int en = En - Sol - Ic;
            int y = 18;

            n1.Location = new Point(Sol, y);
            b1.Location = new Point(x, y + 4);
            y += 30;
            not1.Location = new Point(x, y);
            y += 24;
            bBas.Location = new Point(x, y);
            y += 32;
            hataL.Visible = hata != null;
            if (hata != null) { hataL.SetBounds(x, y + 6, en, 18); y += 24; }
            y += 22;

            n2.Location = new Point(Sol, y);
            b2.Location = new Point(x, y + 4);
            y += 32;
            kutu.SetBounds(x, y, 80, 26);
            mmL.Location = new Point(x + 86, y + 5);
            y += 34;
            beklenenL.Location = new Point(x, y);
            y += 20;
            duzeltmeL.Location = new Point(x, y);
            y += 20;
            y += 20;

            n3.Location = new Point(Sol, y);
            b3.Location = new Point(x, y + 4);
            y += 32;
            bKaydet.SetBounds(x, y, 110, 32);
            // Right-aligned, so it ends at 58 + 382 = 440, which is En - Sol.
            bVazgec.SetBounds(x + en - 110, y, 110, 32);
            y += 32;

            ClientSize = new Size(En, y + Sol);
        }

        private void Bas()
        {
            // Prevents a second print while one is still running; the button is also disabled
            // through Guncelle.
            if (basiliyor) return;
            hata = null;
            // In preview, step 1 is marked as done at once, and focus moves to the measurement
            // box.
            if (onizleme)
            {
                basildi = true;
                Guncelle();
                kutu.Focus();
                return;
            }
            basiliyor = true;
            Guncelle();
            // The name is copied into a local for the worker thread's closure.
            string ad = yazici;
            var evre = new Thread(() =>
            {
                string neden = null;
                try
                {
                    using (var belge = KopyaYazdirma.DenemeSayfasiHazirla(ad))
                    {
                        // Replaces the default controller, which would show a printing-progress
                        // dialog.
                        belge.PrintController = new StandardPrintController();
                        belge.Print();
                    }
                }
                catch (Exception e)
                {
                    // Any failure becomes short text. Bitti is reached either way, so basiliyor is
                    // always reset.
                    neden = KisaNeden(e);
                }
                Bitti(neden);
            });
            // A background thread does not keep the process alive if the app exits mid-print.
            evre.IsBackground = true;
            // Must be set before Start, or SetApartmentState throws.
            evre.SetApartmentState(ApartmentState.STA);
            evre.Start();
        }

        /// <summary>
        /// Called on the worker thread; all field and control changes happen inside yap on the UI
        /// thread.
        /// </summary>
        private void Bitti(string neden)
        {
            MethodInvoker yap = () =>
            {
                basiliyor = false;
                if (neden == null)
                {
                    basildi = true;
                    hata = null;
                }
                else
                {
                    // A failed print leaves basildi as it was, so an earlier success still counts.
                    hata = "Yazdırılamadı: " + neden;
                }
                Guncelle();
                // Focus moves only on success; after a failure the error stays next to the print
                // button.
                if (neden == null && kutu.CanFocus) kutu.Focus();
            };
            try
            {
                // If the form is already closed, the result is dropped. The catch covers a handle
                // destroyed between the check and BeginInvoke.
                if (!IsDisposed && IsHandleCreated) BeginInvoke(yap);
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Example: a 120-character message becomes its first 89 characters, trimmed, plus "…".
        /// Line breaks become spaces, a trailing period is removed, and an empty message falls back
        /// to the exception type name.
        /// </summary>
        private static string KisaNeden(Exception e)
        {
            string ileti = (e.Message ?? "")
                .Replace('\r', ' ').Replace('\n', ' ').Trim().TrimEnd('.');
            if (ileti.Length == 0) ileti = e.GetType().Name;
            return ileti.Length <= 90 ? ileti : ileti.Substring(0, 89).TrimEnd() + "…";
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Handled here so Escape cancels no matter which control has focus.
            if (keyData == Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;
                Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// onizleme is set before ShowDialog, so the Bas calls made in the dialog all take the
        /// preview path.
        /// </summary>
        internal static void OnizlemeAc(IWin32Window sahip)
        {
            using (var p = new YaziciAyariPenceresi("Ofis Yazıcısı"))
            {
                p.onizleme = true;
                p.ShowDialog(sahip);
            }
        }

        /// <summary>
        /// UseMnemonic is false, so an ampersand in the text is shown literally. Bold labels are
        /// 9.75 pt and regular ones 9.25 pt.
        /// </summary>
        private static Label Etiket(string metin, bool kalin, Color renk)
        {
            return new Label
            {
                AutoSize = true,
                Text = metin,
                ForeColor = renk,
                BackColor = Color.Transparent,
                Font = Tasarim.Metin(kalin ? 9.75f : 9.25f, kalin),
                UseMnemonic = false
            };
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            // Runs after the base call, once the window handle exists.
            base.OnHandleCreated(e);
            Tasarim.KoyuBaslik(this);
        }

        /// <summary>
        /// A 26×26 filled circle that shows its number, or a checkmark once Ayarla marks the step
        /// as done.
        /// </summary>
        private sealed class Numara : Control
        {
            private bool tamam;
            private Color zemin = Tasarim.CARD;

            public Numara(string metin)
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor
                    | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                // Decorative only: it takes no focus and is skipped by Tab.
                SetStyle(ControlStyles.Selectable, false);
                BackColor = Color.Transparent;
                ForeColor = Color.White;
                Font = Tasarim.Metin(9.75f, true);
                Text = metin;
                TabStop = false;
                AccessibleName = metin;
                Size = new Size(26, 26);
            }

            public void Ayarla(bool tamamlandi, Color zeminRengi, Color yaziRengi)
            {
                tamam = tamamlandi;
                zemin = zeminRengi;
                ForeColor = yaziRengi;
                // Tells screen readers the step is done, because the checkmark replaces the number
                // visually.
                AccessibleDescription = tamamlandi ? "tamam" : null;
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var f = new SolidBrush(zemin))
                {
                    // Width - 1 and Height - 1 keep the anti-aliased edge inside the control's
                    // bounds.
                    g.FillEllipse(f, 0, 0, Width - 1, Height - 1);
                }
                if (tamam)
                {
                    using (var kalem = new Pen(ForeColor, 2.2f))
                    {
                        kalem.StartCap = LineCap.Round;
                        kalem.EndCap = LineCap.Round;
                        kalem.LineJoin = LineJoin.Round;
                        // The checkmark's fixed coordinates assume the 26×26 size set in the
                        // constructor.
                        g.DrawLines(kalem, new[]
                        {
                            new PointF(7.5f, 13.5f), new PointF(11.5f, 17.5f), new PointF(18.5f, 9.5f)
                        });
                    }
                }
                else
                {
                    TextRenderer.DrawText(g, Text, Font, new Rectangle(0, 0, Width, Height), ForeColor,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                        | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
                }
            }
        }
    }
}
