/*
 * Provides a modal dialog that edits a print setting's watermark and its placed texts while
 * showing a live, to-scale page preview, plus a small dialog for entering a new preset text. Every
 * control writes straight into the working copy `calisan` and then invalidates the preview, which
 * repaints from that copy through BaskiCizim and lets texts be dragged by mouse in millimetre
 * coordinates. The preset list `hazir` is shown as a row of chips that toggle a preset on or off
 * the page, and a trailing chip opens YeniYaziPenceresi to add one. After the dialog closes, the
 * caller reads Ayar, HazirYazilar and ListeyeBagla, which check DialogResult to choose between the
 * edited copies and the untouched originals. OnizlemeAc opens the dialog on a sample page with
 * made-up data and discards the result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace SeldeTor
{
    // Yazı/Filigran penceresi: sayfayı sürüklenebilir yazılarıyla önizlerken
    // yazı, açı, boyut, saydamlık ve hazır yazılar tek yerde ayarlanır. Çalışma kopyası
    // üzerinde çalışır; Tamam'la kapanınca çalışma kopyası, Vazgeç'le ilk ayar döner.
    internal sealed class YaziFiligranPenceresi : Form
    {
        /// <summary>
        /// 396 × 560 px keeps the A4 ratio: 396/210 and 560/297 both come to about 1.886 px per
        /// millimetre.
        /// </summary>
        private const int SayfaW = 396, SayfaH = 560; // 210 × 297 mm
        /// <summary>
        /// Left edge and width of the right-hand settings column; Yerlesim sizes the angle and size
        /// button rows to fill exactly this width.
        /// </summary>
        private const int SagX = 444, SagW = 300;

        /// <summary>
        /// The setting as passed in; it is never edited, so Ayar can return it unchanged on cancel.
        /// </summary>
        private readonly BaskiAyari ilk;
        /// <summary>
        /// Working copy that every control and drag edits, and that the preview draws.
        /// </summary>
        private readonly BaskiAyari calisan;
        /// <summary>
        /// Preset list as passed in, kept for HazirYazilar to return on cancel.
        /// </summary>
        private readonly List<HazirYazi> ilkHazir;
        /// <summary>
        /// Editable copy of the presets; chip indexes map one-to-one onto this list.
        /// </summary>
        private readonly List<HazirYazi> hazir;
        private readonly Action<Graphics> sayfaCiz;
        private readonly bool listeVar;
        private readonly DateTime simdi;

        private readonly Tuval tuval;
        private readonly Label lIpucu, lFiligranBaslik, lFiligran, lYazi, lSaydam, lAci, lBoyut;
        private readonly Label lEkleBaslik, lHazir, lDurum;
        private readonly AnahtarKutusu anahtar;
        private readonly TextBox kutuYazi;
        private readonly TrackBar kaydirici;
        private readonly SkButon[] bAci = new SkButon[2];
        private readonly SkButon[] bBoyut = new SkButon[3];
        private readonly FlowLayoutPanel cipler;
        private readonly CheckBox bagla;
        private readonly SkButon bTamam, bVazgec;

        /// <summary>
        /// Stays true until the constructor finishes, so value-change handlers leave `calisan`
        /// alone while controls are being filled.
        /// </summary>
        private bool kuruluyor = true;
        /// <summary>
        /// Index into calisan.Yazilar of the text being dragged (surukle) and the text under the
        /// pointer (ustte); -1 means none.
        /// </summary>
        private int surukle = -1, ustte = -1;
        /// <summary>
        /// Drag start state in millimetres: the pointer position at press, and the pressed text's
        /// box origin and size, set together in TuvalBasti.
        /// </summary>
        private double basMmX, basMmY, basX, basY, kutuW, kutuH;

        // Baski.Boyutlar sırasıyla Küçük/Orta/Büyük.
        private static readonly string[] BoyutAd = { "Küçük", "Orta", "Büyük" };

        public YaziFiligranPenceresi(BaskiAyari ayar, Action<Graphics> sayfaCiz,
            List<HazirYazi> hazirYazilar, bool listeVar, DateTime simdi)
        {
            // A null setting falls back to Baski.Varsayilan, so `ilk` and the working copy always
            // exist.
            ilk = ayar ?? Baski.Varsayilan();
            // Edits go to a separate copy so that Vazgeç can return `ilk` unchanged.
            calisan = YaziFiligranHesap.Kopya(ilk);
            ilkHazir = hazirYazilar ?? new List<HazirYazi>();
            hazir = YaziFiligranHesap.Kopya(ilkHazir);
            this.sayfaCiz = sayfaCiz;
            this.listeVar = listeVar;
            this.simdi = simdi;

            Text = "Yazı ve filigran";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = ShowIcon = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Tasarim.BG;
            ForeColor = Tasarim.TX;
            Font = Tasarim.Metin(9.75f, false);

            tuval = new Tuval();
            tuval.AccessibleName = "Sayfa önizlemesi";
            tuval.Paint += TuvalCiz;
            tuval.MouseDown += TuvalBasti;
            tuval.MouseMove += TuvalKaydi;
            // Releasing any button ends a drag; the hover index is kept so the pointer still shows
            // as over a text.
            tuval.MouseUp += delegate { surukle = -1; TuvalImleci(); tuval.Invalidate(); };
            tuval.MouseLeave += delegate {
                // Hover is cleared only when no drag is active, so dragging past the canvas edge
                // keeps the dashed highlight.
                if (surukle < 0 && ustte >= 0) { ustte = -1; TuvalImleci(); tuval.Invalidate(); }
            };

            lIpucu = BelgeEklePenceresi.Etiket("Yazıları sayfada sürükleyip yerleştirin.", false, Tasarim.MU);

            BaskiFiligran f = calisan.Filigran;
            lFiligranBaslik = Baslik("Filigran");
            lFiligran = BelgeEklePenceresi.Etiket("Filigran", false, Tasarim.TX);
            anahtar = new AnahtarKutusu(f.Acik);
            anahtar.AccessibleName = "Filigran";
            // Toggling the watermark refreshes the enabled state and colours of all watermark
            // controls, then the preview.
            anahtar.Degisti += delegate(bool a) { calisan.Filigran.Acik = a; FiligranGuncelle(); tuval.Invalidate(); };

            lYazi = BelgeEklePenceresi.Etiket("Filigran yazısı", false, Tasarim.TX);
            kutuYazi = new TextBox();
            kutuYazi.MaxLength = Baski.FiligranUzunlugu;
            kutuYazi.BorderStyle = BorderStyle.FixedSingle;
            kutuYazi.BackColor = Tasarim.HALKA;
            kutuYazi.ForeColor = Tasarim.TX;
            kutuYazi.Font = Tasarim.Metin(10f, false);
            kutuYazi.AccessibleName = "Filigran yazısı";
            kutuYazi.Text = f.Yazi ?? "";
            kutuYazi.TextChanged += delegate {
                // Ignores changes while the constructor is still setting up; after that every
                // keystroke goes into the working copy.
                if (kuruluyor) return;
                calisan.Filigran.Yazi = kutuYazi.Text;
                tuval.Invalidate();
            };

            lSaydam = BelgeEklePenceresi.Etiket("", false, Tasarim.TX);
            kaydirici = new TrackBar();
            kaydirici.Minimum = Baski.SaydamEnAz;
            kaydirici.Maximum = Baski.SaydamEnCok;
            kaydirici.SmallChange = kaydirici.LargeChange = 5;
            kaydirici.TickFrequency = 5;
            kaydirici.TickStyle = TickStyle.None;
            kaydirici.AutoSize = false;
            kaydirici.BackColor = Tasarim.BG;
            kaydirici.AccessibleName = "Saydamlık";
            // The stored opacity is snapped to a slider step before it is shown.
            kaydirici.Value = YaziFiligranHesap.SaydamAdim(f.Saydam);
            kaydirici.ValueChanged += delegate { SaydamDegisti(); };

            lAci = BelgeEklePenceresi.Etiket("Açı", false, Tasarim.TX);
            string[] acilar = { "0°", "45°" };
            for (int c = 0; c < 2; c++)
            {
                // The loop index is copied into a local so each click handler captures its own
                // button number.
                int no = c;
                bAci[c] = Secim(acilar[c]);
                // Button 0 stores an angle of 0 and button 1 stores 45.
                bAci[c].Click += delegate { calisan.Filigran.Aci = no == 0 ? 0 : 45; FiligranGuncelle(); tuval.Invalidate(); };
            }

            lBoyut = BelgeEklePenceresi.Etiket("Boyut", false, Tasarim.TX);
            for (int c = 0; c < 3; c++)
            {
                int no = c;
                bBoyut[c] = Secim(BoyutAd[c]);
                // Size buttons map by position onto Baski.Boyutlar, in the same order as BoyutAd.
                bBoyut[c].Click += delegate { calisan.Filigran.Boyut = Baski.Boyutlar[no]; FiligranGuncelle(); tuval.Invalidate(); };
            }

            lEkleBaslik = Baslik("Yazı/damga ekle");
            lHazir = BelgeEklePenceresi.Etiket("Hazır yazılar", false, Tasarim.MU);
            cipler = new FlowLayoutPanel();
            cipler.BackColor = Tasarim.BG;
            cipler.AutoScroll = true;
            cipler.WrapContents = true;
            cipler.FlowDirection = FlowDirection.LeftToRight;
            cipler.Margin = Padding.Empty;
            cipler.Padding = Padding.Empty;
            cipler.AccessibleName = "Hazır yazılar";
            lDurum = BelgeEklePenceresi.Etiket("", false, Tasarim.WA);
            lDurum.AutoSize = false;
            bagla = new CheckBox();
            bagla.Text = "Bu listeye bağla";
            bagla.AutoSize = true;
            bagla.UseMnemonic = false;
            bagla.ForeColor = Tasarim.TX;
            bagla.BackColor = Color.Transparent;
            bagla.Font = Tasarim.Metin(9.25f, false);
            bagla.Visible = listeVar;

            bTamam = new SkButon();
            bTamam.Text = "Tamam";
            bTamam.Bicim = DugmeBicimi.Birincil;
            bTamam.BackColor = Tasarim.PR;
            bTamam.ForeColor = Color.White;
            bTamam.DialogResult = DialogResult.OK;
            bVazgec = new SkButon();
            bVazgec.Text = "Vazgeç";
            bVazgec.Bicim = DugmeBicimi.Ikincil;
            // Cancel is set explicitly, unlike Tamam, which closes through its DialogResult.
            bVazgec.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };

            Controls.AddRange(new Control[] {
                tuval, lIpucu,
                lFiligranBaslik, lFiligran, anahtar,
                lYazi, kutuYazi,
                lSaydam, kaydirici,
                lAci, bAci[0], bAci[1],
                lBoyut, bBoyut[0], bBoyut[1], bBoyut[2],
                lEkleBaslik, lHazir, cipler, lDurum, bagla,
                bVazgec, bTamam });
            AcceptButton = bTamam;

            // Order matters: layout first, then clear the setup flag, then apply the watermark
            // state (which also fills the empty opacity label), then build the chips.
            Yerlesim();
            kuruluyor = false;
            FiligranGuncelle();
            CipleriKur();
            ActiveControl = bTamam;
        }

        /// <summary>Kapatıldıktan sonra çağrılır: Tamam çalışma kopyasını, Vazgeç ilk ayarı döndürür.</summary>
        public BaskiAyari Ayar
        {
            get
            {
                // On OK the working copy is returned, otherwise the original; both go through
                // Kopya before the watermark text is trimmed on the returned value.
                BaskiAyari a = YaziFiligranHesap.Kopya(DialogResult == DialogResult.OK ? calisan : ilk);
                a.Filigran.Yazi = Baski.PhpTrim(a.Filigran.Yazi ?? "");
                return a;
            }
        }

        /// <summary>Kapatıldıktan sonra çağrılır: Tamam hazır yazı düzenlemelerini, Vazgeç ilk listeyi döndürür.</summary>
        public List<HazirYazi> HazirYazilar
        {
            // Same choice as Ayar: edited presets on OK, the original list otherwise.
            get { return YaziFiligranHesap.Kopya(DialogResult == DialogResult.OK ? hazir : ilkHazir); }
        }

        /// <summary>
        /// True only when the dialog was accepted, a list exists and its check box is ticked.
        /// </summary>
        public bool ListeyeBagla { get { return DialogResult == DialogResult.OK && listeVar && bagla.Checked; } }

        private void Yerlesim()
        {
            // The canvas sits at (20, 16) at exact page size, and the hint line goes 8 px below
            // it.
            tuval.SetBounds(20, 16, SayfaW, SayfaH);
            lIpucu.Location = new Point(20, 16 + SayfaH + 8);

            int y = 16;
            lFiligranBaslik.Location = new Point(SagX, y);
            y += 30;
            lFiligran.Location = new Point(SagX, y + 2);
            anahtar.Location = new Point(SagX + SagW - anahtar.Width, y);
            y += 34;

            lYazi.Location = new Point(SagX, y);
            y += 20;
            kutuYazi.SetBounds(SagX, y, SagW, 26);
            y += 38;
            lSaydam.Location = new Point(SagX, y);
            y += 20;
            kaydirici.SetBounds(SagX - 4, y, SagW + 8, 30);
            y += 38;

            lAci.Location = new Point(SagX, y + 7);
            const int aw = 111;
            // Two 111 px buttons with an 8 px gap after a 70 px label column take 70 + 230 = 300
            // px, the full column width.
            for (int c = 0; c < 2; c++) bAci[c].SetBounds(SagX + 70 + c * (aw + 8), y, aw, 30);
            y += 40;
            lBoyut.Location = new Point(SagX, y + 7);
            const int bw = 71;
            // Three 71 px buttons with 8 px gaps take 70 + 229 = 299 px.
            for (int c = 0; c < 3; c++) bBoyut[c].SetBounds(SagX + 70 + c * (bw + 8), y, bw, 30);
            y += 54;

            lEkleBaslik.Location = new Point(SagX, y);
            y += 26;
            lHazir.Location = new Point(SagX, y);
            y += 24;

            // The chip area fills what is left between the headings above and the status line and
            // buttons below. Example: the chips start at y = 340; with a list, the status line
            // sits at 544 − 12 − 30 − 20 = 482 and the chips get 476 − 340 = 136 px; without one
            // they get 506 − 340 = 166 px.
            int altY = 544;
            int altDurum = altY - 12 - (listeVar ? 30 : 0) - 20; // durum satırı, varsa liste onay kutusunun üstünde
            int cipTavan = altDurum - 6;
            // Height never drops below 40 px, even if the space above the status line gets
            // smaller.
            cipler.SetBounds(SagX, y, SagW, Math.Max(40, cipTavan - y));
            lDurum.SetBounds(SagX, altDurum, SagW, 20);
            // Places the list check box at 544 − 38 = 506, between the status line and the
            // buttons.
            if (listeVar) bagla.Location = new Point(SagX, altY - 12 - 26);

            bTamam.SetBounds(624, altY, 120, 32);
            // Vazgeç goes 8 px to the left of Tamam: 624 − 8 − 110 = 506.
            bVazgec.SetBounds(bTamam.Left - 8 - 110, altY, 110, 32);

            // Width is 444 + 300 + 20 = 764, so the right margin matches the 20 px left margin.
            ClientSize = new Size(SagX + SagW + 20, 618);
        }

        // ── Uygulama ──

        private void FiligranGuncelle()
        {
            BaskiFiligran f = calisan.Filigran;
            bool acik = f.Acik;
            // When the watermark is off, its labels, text box, slider and buttons turn muted and
            // cannot be used, but they keep their values.
            Color renk = acik ? Tasarim.TX : Tasarim.MU;
            lYazi.ForeColor = lSaydam.ForeColor = lAci.ForeColor = lBoyut.ForeColor = renk;
            kutuYazi.ReadOnly = !acik;
            kutuYazi.TabStop = acik;
            kutuYazi.ForeColor = renk;
            kaydirici.Enabled = acik;
            lSaydam.Text = "Saydamlık %" + kaydirici.Value;

            // An unknown size value shows as the middle (Orta) button.
            int bidx = Array.IndexOf(Baski.Boyutlar, f.Boyut);
            if (bidx < 0) bidx = 1;
            for (int c = 0; c < 2; c++)
            {
                // Any nonzero angle marks the 45° button as selected.
                bool sec = c == (f.Aci == 0 ? 0 : 1);
                bAci[c].Enabled = acik;
                SecimRengi(bAci[c], sec, acik);
            }
            for (int c = 0; c < 3; c++)
            {
                bBoyut[c].Enabled = acik;
                SecimRengi(bBoyut[c], c == bidx, acik);
            }
        }

        /// <summary>
        /// Snaps the slider to a step before the value is used anywhere.
        /// </summary>
        private void SaydamDegisti()
        {
            int d = YaziFiligranHesap.SaydamAdim(kaydirici.Value);
            // Setting an off-step value raises ValueChanged again; that second pass, now on a
            // step, does the work, so this pass stops here to avoid writing twice.
            if (d != kaydirici.Value) { kaydirici.Value = d; return; } // adım olayını tetikler
            lSaydam.Text = "Saydamlık %" + d;
            if (kuruluyor) return;
            calisan.Filigran.Saydam = d;
            tuval.Invalidate();
        }

        // ── Önizleme ──

        private double Olcek { get { return YaziFiligranHesap.Olcek(tuval.Width); } }

        /// <summary>
        /// Paints the page preview: white page, caller's page drawing, watermark and texts, then a
        /// dashed box around the dragged or hovered text.
        /// </summary>
        private void TuvalCiz(object s, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (SolidBrush beyaz = new SolidBrush(Color.White))
                g.FillRectangle(beyaz, 0, 0, tuval.Width, tuval.Height);
            double olcek = Olcek;
            GraphicsState sv = g.Save();
            try
            {
                // With millimetre page units one unit is Dpi/25.4 px; scaling by olcek·25.4/Dpi
                // makes one page millimetre cover `olcek` pixels, so all drawing below uses page
                // millimetres.
                g.PageUnit = GraphicsUnit.Millimeter;
                g.ScaleTransform((float)(olcek * 25.4 / g.DpiX), (float)(olcek * 25.4 / g.DpiY));
                g.SetClip(new RectangleF(0f, 0f, Baski.SayfaGenisligi, Baski.SayfaYuksekligi)); // sayfa dışına taşanlar önizlemede görünmez
                // The caller's drawing runs inside its own saved state and its exceptions are
                // discarded, so a failing page drawing neither changes the transform nor stops the
                // watermark and texts from drawing.
                if (sayfaCiz != null) { GraphicsState d = g.Save(); try { sayfaCiz(g); } catch { } finally { g.Restore(d); } }
                BaskiCizim.Ciz(g, BaskiCizim.Duzen(calisan, simdi), 0, 0);
                // A drag takes priority over hover; the bounds check guards against an index left
                // over from a list that has since shrunk.
                int sec = surukle >= 0 ? surukle : ustte;
                if (sec >= 0 && sec < calisan.Yazilar.Count)
                {
                    double x, y, w, h;
                    YaziFiligranHesap.Kutu(calisan.Yazilar[sec], simdi, out x, out y, out w, out h);
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    using (Pen kalem = new Pen(Tasarim.AC, 0.4f))
                    {
                        kalem.DashStyle = DashStyle.Dash;
                        // The dashed frame is padded by 0.8 mm on each side so it does not cover
                        // the text's own edge.
                        g.DrawRectangle(kalem, (float)x - 0.8f, (float)y - 0.8f, (float)w + 1.6f, (float)h + 1.6f);
                    }
                }
            }
            finally { g.Restore(sv); }
        }

        /// <summary>
        /// Starts a drag when the left button presses on a placed text.
        /// </summary>
        private void TuvalBasti(object s, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            double olcek = Olcek;
            // Pointer pixels are converted to page millimetres with no offset, since the page
            // starts at the canvas origin.
            double mx = YaziFiligranHesap.PxdenMm(e.X, 0, olcek), my = YaziFiligranHesap.PxdenMm(e.Y, 0, olcek);
            int idx = YaziFiligranHesap.Isabet(calisan.Yazilar, mx, my, simdi);
            if (idx < 0) return;
            surukle = idx;
            basMmX = mx; basMmY = my;
            // Saves the text box's starting origin and size; TuvalKaydi moves from these by the
            // pointer's offset, not step by step.
            YaziFiligranHesap.Kutu(calisan.Yazilar[idx], simdi, out basX, out basY, out kutuW, out kutuH);
            TuvalImleci();
            tuval.Invalidate();
        }

        /// <summary>
        /// During a drag this moves the text; otherwise it tracks which text is under the pointer.
        /// </summary>
        private void TuvalKaydi(object s, MouseEventArgs e)
        {
            double olcek = Olcek;
            double mx = YaziFiligranHesap.PxdenMm(e.X, 0, olcek), my = YaziFiligranHesap.PxdenMm(e.Y, 0, olcek);
            if (surukle >= 0 && surukle < calisan.Yazilar.Count)
            {
                BaskiYazisi y = calisan.Yazilar[surukle];
                double x, yp;
                // The new position comes from the start origin plus the total pointer offset since
                // the press, with the box size passed in as well.
                YaziFiligranHesap.Surukle(basX, basY, mx - basMmX, my - basMmY, kutuW, kutuH, out x, out yp);
                // Redraws only when the position actually changed, which avoids repainting on
                // every small pointer move.
                if (x != y.X || yp != y.Y) { y.X = x; y.Y = yp; tuval.Invalidate(); }
                return;
            }
            int u = YaziFiligranHesap.Isabet(calisan.Yazilar, mx, my, simdi);
            // Hover changes update the cursor and the dashed highlight only when the hovered index
            // differs.
            if (u != ustte) { ustte = u; TuvalImleci(); tuval.Invalidate(); }
        }

        private void TuvalImleci()
        {
            // Move cursor while dragging, hand over a text, default elsewhere.
            tuval.Cursor = surukle >= 0 ? Cursors.SizeAll : (ustte >= 0 ? Cursors.Hand : Cursors.Default);
        }

        // ── Hazır yazılar ──

        private void CipleriKur()
        {
            // Rebuilds all chips: old ones are removed and disposed, one chip is added per preset
            // in list order, and the "new text" chip goes last.
            cipler.SuspendLayout();
            while (cipler.Controls.Count > 0) { Control c = cipler.Controls[0]; cipler.Controls.RemoveAt(0); c.Dispose(); }
            for (int i = 0; i < hazir.Count; i++)
            {
                int no = i;
                SkButon cip = Cip("");
                cip.Click += delegate { CipTiklandi(no); };
                cipler.Controls.Add(cip);
            }
            SkButon yeni = Cip("Yeni yazı…");
            yeni.ForeColor = Tasarim.AC;
            yeni.Click += delegate { YeniYazi(); };
            cipler.Controls.Add(yeni);
            CipleriYenile();
            cipler.ResumeLayout();
        }

        /// <summary>
        /// Updates chip labels and colours to show which presets are currently on the page.
        /// </summary>
        private void CipleriYenile()
        {
            // The two-sided bound skips the trailing "new text" chip, which has no matching
            // preset.
            for (int i = 0; i < hazir.Count && i < cipler.Controls.Count; i++)
            {
                SkButon cip = (SkButon)cipler.Controls[i];
                bool sayfada = YaziFiligranHesap.SayfadaIndeks(calisan, hazir[i]) >= 0;
                cip.Text = YaziFiligranHesap.CipMetni(hazir[i], sayfada, simdi);
                cip.BackColor = sayfada ? Tasarim.PR : Tasarim.CARD;
                cip.ForeColor = sayfada ? Color.White : Tasarim.TX2;
                cip.AccessibleDescription = sayfada ? "sayfada" : null;
                CipBoyu(cip);
                cip.Invalidate();
            }
        }

        /// <summary>
        /// Toggles a preset: if it is on the page, remove it; otherwise try to add it.
        /// </summary>
        private void CipTiklandi(int no)
        {
            if (no < 0 || no >= hazir.Count) return;
            HazirYazi h = hazir[no];
            if (YaziFiligranHesap.SayfadaIndeks(calisan, h) >= 0)
            {
                YaziFiligranHesap.Kaldir(calisan, h);
                Durum(null);
            }
            else if (YaziFiligranHesap.Ekle(calisan, h, simdi)) Durum(null);
            else Durum(calisan.Yazilar.Count >= Baski.EnCokYazi ? DoluIleti : null);
            // Adding or removing can shift text indexes, so the old drag and hover indexes are
            // dropped.
            surukle = ustte = -1;
            CipleriYenile();
            tuval.Invalidate();
        }

        /// <summary>
        /// Asks for a new text, adds it to the presets unless an identical one exists, and places
        /// it on the page.
        /// </summary>
        private void YeniYazi()
        {
            using (YeniYaziPenceresi y = new YeniYaziPenceresi())
            {
                if (y.ShowDialog(this) != DialogResult.OK) return;
                HazirYazi h = new HazirYazi();
                h.Metin = y.Metin;
                h.Damga = y.Damga;
                if (!hazir.Exists(delegate(HazirYazi v) {
                    // A duplicate means the same stamp flag and the same trimmed text, compared
                    // ordinally; the new text is already trimmed by YeniYaziPenceresi.Metin.
                    return v.Damga == h.Damga && string.Equals((v.Metin ?? "").Trim(), h.Metin, StringComparison.Ordinal);
                })) hazir.Add(h);
                // The text is placed on the page even when it already existed as a preset; the
                // full message appears if placing fails.
                Durum(YaziFiligranHesap.Ekle(calisan, h, simdi) ? null : DoluIleti);
            }
            // Chips are rebuilt whether or not the dialog was confirmed.
            CipleriKur();
            tuval.Invalidate();
        }

        private const string DoluIleti = "Sayfada en çok 8 yazı olur.";

        private void Durum(string m) { lDurum.Text = m ?? ""; }

        // ── Tasarım yardımcıları ──

        private static SkButon Cip(string metin)
        {
            SkButon c = new SkButon();
            c.Text = metin;
            c.Bicim = DugmeBicimi.Dolu;
            c.Font = Tasarim.Metin(9f, true);
            c.Height = 28;
            c.Yaricap = 14f;
            c.BackColor = Tasarim.CARD;
            c.ForeColor = Tasarim.TX2;
            c.Margin = new Padding(0, 0, 6, 6);
            CipBoyu(c);
            return c;
        }

        private static void CipBoyu(SkButon b)
        {
            // Width is the measured text width plus 26 px of padding, capped at 276 px so a chip
            // fits the 300 px panel; for example, 100 px of text gives a 126 px chip.
            b.Width = Math.Min(276, Tasarim.Olc(b.Text, b.Font) + 26);
        }

        private static Label Baslik(string metin)
        {
            Label l = BelgeEklePenceresi.Etiket(metin, true, Tasarim.TX);
            l.Font = Tasarim.Metin(10.5f, true);
            return l;
        }

        private static SkButon Secim(string metin)
        {
            return new SkButon { Text = metin, Bicim = DugmeBicimi.Dolu, Font = Tasarim.Metin(9.25f, true), Height = 30 };
        }

        // Seçili dolgu Primary (devre dışıyken BG ile karışık); seçili değilse Card.
        private static void SecimRengi(SkButon b, bool secili, bool acik)
        {
            // A selected button on a disabled watermark is shown in the primary colour mixed with
            // the background at 0.35, so the choice stays visible but looks inactive.
            b.BackColor = secili ? (acik ? Tasarim.PR : Tasarim.Kar(Tasarim.PR, Tasarim.BG, 0.35f)) : Tasarim.CARD;
            b.ForeColor = acik ? (secili ? Color.White : Tasarim.TX2) : Tasarim.MU;
            b.AccessibleDescription = secili ? "seçili" : null;
            b.Invalidate();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape cancels and closes, because this form sets no CancelButton.
            if (keyData == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// The title bar styling runs after the base call, once the window handle exists.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Tasarim.KoyuBaslik(this);
        }

        // ── Önizlemede aç (Windows) ──

        // Pencereyi örnek bir sayfa, açık filigran ve iki hazır yazıyla açar; çıkan ayar kaydedilmez.
        internal static void OnizlemeAc(IWin32Window sahip)
        {
            DateTime simdi = DateTime.Now;
            BaskiAyari o = Baski.Varsayilan();
            o.Filigran.Acik = true;
            // Sample watermark text ends with today's date in a fixed dd.MM.yyyy form, independent
            // of the current culture.
            o.Filigran.Yazi = "Yalnız araç satış işlemi için verilmiştir · " +
                simdi.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            List<HazirYazi> hazir = new List<HazirYazi>();
            hazir.Add(new HazirYazi { Metin = "Aslı gibidir", Damga = true });
            hazir.Add(new HazirYazi { Metin = "{tarih}" });
            // The returned setting is never read, so nothing from the preview session is kept.
            using (YaziFiligranPenceresi p = new YaziFiligranPenceresi(o, OrnekSayfa, hazir, true, simdi))
                p.ShowDialog(sahip);
        }

        // Örnek belge yaklaşığı: başlık satırı, iki büyük kutu ve altında metin çizgileri.
        private static void OrnekSayfa(Graphics g)
        {
            using (SolidBrush kutu = new SolidBrush(Color.FromArgb(230, 234, 240)))
            using (SolidBrush cizgi = new SolidBrush(Color.FromArgb(201, 207, 217)))
            using (SolidBrush metin = new SolidBrush(Color.FromArgb(93, 101, 119)))
            using (Font kucuk = new Font("Arial", 4f, FontStyle.Bold, GraphicsUnit.World))
            {
                g.DrawString("Deneme Kişi · Araç satışı · şahıs", kucuk, metin, 20, 16);
                // Each box starts at 62.2 mm and is 85.6 mm wide, so it is centred on 105 mm, the
                // middle of a 210 mm page.
                g.FillRectangle(kutu, 62.2f, 34f, 85.6f, 54f);
                g.FillRectangle(kutu, 62.2f, 98f, 85.6f, 54f);
                for (int i = 0; i < 6; i++)
                    g.FillRectangle(cizgi, 20f, 166f + i * 9f, i % 2 == 0 ? 170f : 120f, 2.2f);
            }
        }

        // Çift arabellekli önizleme yüzeyi.
        private sealed class Tuval : Control
        {
            public Tuval()
            {
                // Painting is done entirely in TuvalCiz into an off-screen buffer, and the control
                // repaints whenever it is resized.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                         ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Color.White; // sayfa zemini her zaman beyaz
            }
        }
    }

    // Yeni yazı penceresi: metin en çok 60 karakter; isteğe bağlı damga işareti.
    internal sealed class YeniYaziPenceresi : Form
    {
        private readonly TextBox kutu;
        private readonly CheckBox damga;
        private readonly SkButon bEkle;

        /// <summary>
        /// Builds the fixed-size new-text dialog; Ekle starts disabled and is enabled only while
        /// the text passes YaziFiligranHesap.YeniYaziGecerli.
        /// </summary>
        public YeniYaziPenceresi()
        {
            Text = "Yeni yazı";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = ShowIcon = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Tasarim.BG;
            ForeColor = Tasarim.TX;
            Font = Tasarim.Metin(9.75f, false);
            ClientSize = new Size(360, 156);

            Label ust = BelgeEklePenceresi.Etiket("Yazı", true, Tasarim.TX);
            ust.Location = new Point(20, 14);

            kutu = new TextBox();
            kutu.MaxLength = Baski.YaziUzunlugu;
            kutu.BorderStyle = BorderStyle.FixedSingle;
            kutu.BackColor = Tasarim.HALKA;
            kutu.ForeColor = Tasarim.TX;
            kutu.Font = Tasarim.Metin(10.5f, false);
            kutu.AccessibleName = "Yazı";
            kutu.SetBounds(20, 36, 320, 26);

            damga = new CheckBox();
            damga.Text = "Damga";
            damga.AutoSize = true;
            damga.UseMnemonic = false;
            damga.ForeColor = Tasarim.TX;
            damga.BackColor = Color.Transparent;
            damga.Font = Tasarim.Metin(9.25f, false);
            damga.Location = new Point(20, 72);

            SkButon bVaz = new SkButon();
            bVaz.Text = "Vazgeç";
            bVaz.Bicim = DugmeBicimi.Ikincil;
            bVaz.DialogResult = DialogResult.Cancel;
            bVaz.SetBounds(132, 106, 100, 32);
            bEkle = new SkButon();
            bEkle.Text = "Ekle";
            bEkle.Bicim = DugmeBicimi.Birincil;
            bEkle.BackColor = Tasarim.PR;
            bEkle.ForeColor = Color.White;
            bEkle.SetBounds(240, 106, 100, 32);
            // Validity is checked again on click, so accepting through AcceptButton cannot close
            // the dialog with an invalid text.
            bEkle.Click += delegate {
                if (YaziFiligranHesap.YeniYaziGecerli(kutu.Text)) { DialogResult = DialogResult.OK; Close(); }
            };
            kutu.TextChanged += delegate { bEkle.Enabled = YaziFiligranHesap.YeniYaziGecerli(kutu.Text); };

            Controls.AddRange(new Control[] { ust, kutu, damga, bVaz, bEkle });
            AcceptButton = bEkle;
            CancelButton = bVaz;
            bEkle.Enabled = false;
            ActiveControl = kutu;
        }

        /// <summary>
        /// Returns the text trimmed with Baski.PhpTrim; the caller compares presets using this
        /// trimmed form.
        /// </summary>
        public string Metin { get { return Baski.PhpTrim(kutu.Text); } }
        public bool Damga { get { return damga.Checked; } }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Tasarim.KoyuBaslik(this);
        }
    }
}
