/*
 * Provides several Windows UI helpers: a custom option control drawn like a radio button, a
 * watcher that hands settled PDF, JPG and PNG files from an incoming folder to a callback, a
 * dialog for choosing how many days to keep scans, jump list task setup through shell COM
 * interfaces, and a plain RGBA pixel buffer. In GelenKlasoru, watcher events and full folder scans
 * only queue candidate paths under a shared lock. A one-second WinForms timer then polls each
 * queued file until it is stable and can be opened exclusively, removes it from the queue, and
 * invokes the callback outside the lock. Baslat must run before anything is watched, and Durdur
 * stops both the timer and the watcher and empties the queue.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Windows.Data.Pdf;
using Windows.Storage.Streams;

namespace SeldeTor
{
    // =====================================================================
    //  GELEN SEÇENEĞİ
    //
    //  Başlık ve isteğe bağlı açıklama satırı olan, radyo düğmesi gibi
    //  davranan seçenek kutusu.
    // =====================================================================
    internal sealed class GelenSecenek : Control
    {
        private readonly string ad;
        private readonly string aciklama;
        /// <summary>
        /// Selection state. It is changed only through Secili. This class never sets it from clicks
        /// or keys.
        /// </summary>
        private bool secili;
        /// <summary>
        /// True while the mouse is over the control; while not selected, OnPaint uses it to pick
        /// the hover border colour.
        /// </summary>
        private bool ustte;

        private static Color Kenar
        {
            get { return Tasarim.KENAR; }
        }

        private static Color KenarUstte
        {
            get
            {
                // When Tasarim.Acik is false, a darker hover border is returned; otherwise a
                // lighter one.
                if (!Tasarim.Acik) return Color.FromArgb(58, 66, 88);
                return Color.FromArgb(169, 177, 193);
            }
        }

        public GelenSecenek(string ad, string aciklama)
        {
            this.ad = ad;
            this.aciklama = aciklama;
            // All drawing happens in OnPaint with double buffering, ResizeRedraw repaints the
            // whole control on resize, and Selectable lets it take keyboard focus.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Tasarim.BG;
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.RadioButton;
            AccessibleName = ad;
            AccessibleDescription = aciklama;
        }

        public bool Secili
        {
            get { return secili; }
            set
            {
                // Skips the repaint when the value does not change.
                if (secili == value) return;
                secili = value;
                Invalidate();
            }
        }

        protected override AccessibleObject CreateAccessibilityInstance()
        {
            return new Erisim(this);
        }

        protected override bool IsInputKey(Keys k)
        {
            // Masking with Keys.KeyCode drops modifiers, so Shift+Up is also treated as an input
            // key.
            Keys tus = k & Keys.KeyCode;
            // Arrows, Space and Return are claimed as input keys so they reach this control's key
            // events instead of being used for dialog navigation or the accept button.
            if (tus == Keys.Up || tus == Keys.Down || tus == Keys.Left || tus == Keys.Right
                || tus == Keys.Space || tus == Keys.Return)
            {
                return true;
            }
            return base.IsInputKey(k);
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            // Repaints so the focus ring drawn in OnPaint appears or disappears.
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            ustte = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            ustte = false;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Tasarim.BG);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The 1.5 inset keeps the 1-pixel border inside the bounds and leaves room for the
            // focus ring drawn at 0.5.
            RectangleF kutu = new RectangleF(1.5f, 1.5f, Width - 3f, Height - 3f);
            if (secili)
            {
                Tasarim.YuvarlakDoldur(g, kutu, 10f, Tasarim.Kar(Tasarim.PR, Tasarim.BG, 0.12f));
            }
            // Border colour precedence: selected first, then hover, then normal.
            Tasarim.YuvarlakCiz(g, kutu, 10f, secili ? Tasarim.PR : (ustte ? KenarUstte : Kenar), 1f);
            // The focus ring is drawn only while focused and only when Windows wants focus cues
            // shown.
            if (Focused && ShowFocusCues)
            {
                Tasarim.YuvarlakCiz(g, new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f), 11f,
                                    Tasarim.AC, 1.5f);
            }

            bool tekSatir = string.IsNullOrEmpty(aciklama);
            // The 14-pixel circle is centred vertically for a single-line item; with Height 40
            // that gives (40 - 14) / 2 = 13. With a description it is pinned at y 13 beside the
            // title row.
            RectangleF daire = new RectangleF(13f, tekSatir ? (Height - 14) / 2f : 13f, 14f, 14f);
            using (Pen kalem = new Pen(secili ? Tasarim.PR : Tasarim.MU, 1.5f))
            {
                g.DrawEllipse(kalem, daire);
            }
            if (secili)
            {
                using (SolidBrush firca = new SolidBrush(Tasarim.PR))
                {
                    // A 7-pixel dot offset by 3.5 sits centred in the 14-pixel circle, since 3.5 +
                    // 7 + 3.5 = 14.
                    g.FillEllipse(firca, daire.X + 3.5f, daire.Y + 3.5f, 7f, 7f);
                }
            }

            // Text is kept to one line, and overflow ends in an ellipsis. NoPrefix shows '&'
            // literally instead of as a mnemonic.
            TextFormatFlags bicim = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                                    | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
                                    | TextFormatFlags.NoPadding;
            if (tekSatir)
            {
                TextRenderer.DrawText(g, ad, Tasarim.Metin(10f, true),
                                      new Rectangle(36, 0, Width - 42, Height), Tasarim.TX, bicim);
                return;
            }
            // The two-line layout uses a title band from y 7 to 29 and a description band from 29
            // to 49, so the description needs a control at least 49 pixels tall.
            TextRenderer.DrawText(g, ad, Tasarim.Metin(10f, true),
                                  new Rectangle(38, 7, Width - 48, 22), Tasarim.TX, bicim);
            TextRenderer.DrawText(g, aciklama, Tasarim.Metin(9f, false),
                                  new Rectangle(38, 29, Width - 48, 20), Tasarim.MU, bicim);
        }

        /// <summary>
        /// Reports the radio-button role and adds the Checked state while the item is selected, so
        /// assistive tools can announce the choice.
        /// </summary>
        private sealed class Erisim : Control.ControlAccessibleObject
        {
            private readonly GelenSecenek s;

            public Erisim(GelenSecenek s) : base(s)
            {
                this.s = s;
            }

            public override AccessibleRole Role
            {
                get { return AccessibleRole.RadioButton; }
            }

            public override AccessibleStates State
            {
                get
                {
                    AccessibleStates durum = base.State;
                    if (s.secili) durum |= AccessibleStates.Checked;
                    return durum;
                }
            }
        }
    }

    // =====================================================================
    //  GELEN KLASÖRÜ
    //
    //  Bu klasöre konan PDF, JPG ve PNG dosyaları izlenir; yazılması bitip
    //  dosya tek başına açılabilir olunca Taramalar'a verilir.
    // =====================================================================
    internal sealed class GelenKlasoru : IDisposable
    {
        public const string KlasorAdi = "Gelen";
        public const string AcilanlarAdi = "Açılanlar";
        public const string IzleMetni = "Gelen klasörünü izle";
        public const string AcMetni = "Gelen klasörünü aç";
        public const string IzleIpucu = "Bu klasöre konan PDF, JPG ve PNG Taramalar’a gelir.";

        private const int EnCokDenetim = 600; // 1 sn aralıkla 10 dk

        /// <summary>
        /// Polling state for one queued file. Boy starts at -1 so the first tick can never count as
        /// stable, and at least two ticks are needed before a file is handed on.
        /// </summary>
        private sealed class Bekleyen
        {
            public long Boy = -1;
            public DateTime Saat;
            public int Denetim;
        }

        private readonly string klasor;
        /// <summary>
        /// Callback that receives each settled file's full path. It runs on the timer's thread, and
        /// any exception it throws is swallowed.
        /// </summary>
        private readonly Action<string> hazir;
        private FileSystemWatcher izleyici;
        private System.Windows.Forms.Timer saat;

        /// <summary>
        /// Queued paths, compared case-insensitively. Watcher events arrive on thread-pool threads
        /// while Denetle runs on the timer, so every access goes through kilit.
        /// </summary>
        private readonly Dictionary<string, Bekleyen> bekleyenler =
            new Dictionary<string, Bekleyen>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Paths that are never queued again. Durdur does not clear this set.
        /// </summary>
        private readonly HashSet<string> birakilan =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly object kilit = new object();

        /// <summary>
        /// KisaYol shows this path when it is set, otherwise the default folder.
        /// </summary>
        internal static string Etkin;

        internal static string VarsayilanKlasor()
        {
            return Path.Combine(Baski.VarsayilanKlasor(null), KlasorAdi);
        }

        // Belgeler altındaki klasör "Belgeler\..." diye kısaltılır.
        internal static string KisaYol()
        {
            string tam = Etkin ?? VarsayilanKlasor();
            string kok;
            try
            {
                // Trailing separators are trimmed so the prefix test works either way. A null root
                // or a failure leaves kok empty, and then the full path is returned unchanged.
                kok = (Environment.GetFolderPath(Environment.SpecialFolder.Personal)
                       ?? "").TrimEnd('\\', '/');
            }
            catch (Exception)
            {
                kok = "";
            }
            // The separator check after the prefix stops a sibling such as Documents2\x from being
            // treated as inside the personal folder.
            if (kok.Length > 0 && tam.Length > kok.Length
                && tam.StartsWith(kok, StringComparison.OrdinalIgnoreCase)
                && (tam[kok.Length] == '\\' || tam[kok.Length] == '/'))
            {
                return "Belgeler" + tam.Substring(kok.Length);
            }
            return tam;
        }

        // Gizli (".") ve geçici ("~") dosyalar alınmaz.
        internal static bool UygunMu(string yol)
        {
            if (string.IsNullOrEmpty(yol)) return false;
            string ad = Path.GetFileName(yol);
            if (ad.Length == 0) return false;
            if (ad.StartsWith("~", StringComparison.Ordinal)) return false;
            if (ad.StartsWith(".", StringComparison.Ordinal)) return false;
            // The extension is compared in lower case, so SCAN.JPEG is accepted, while a.pdf.tmp
            // is rejected because only the last extension counts.
            string uz = Path.GetExtension(ad).ToLowerInvariant();
            return uz == ".pdf" || uz == ".jpg" || uz == ".jpeg" || uz == ".png";
        }

        internal static string AcilanYolu(string kaynak)
        {
            // The target is an Açılanlar subfolder beside the source file. The base name and the
            // extension without its dot are passed separately to Baski.BenzersizYol.
            string klasor = Path.Combine(Path.GetDirectoryName(kaynak), AcilanlarAdi);
            return Baski.BenzersizYol(klasor,
                Path.GetFileNameWithoutExtension(kaynak),
                Path.GetExtension(kaynak).TrimStart('.'));
        }

        public GelenKlasoru(string klasor, Action<string> hazir)
        {
            this.klasor = klasor;
            this.hazir = hazir;
        }

        public string Klasor { get { return klasor; } }

        // True → izleme başladı. Klasör açılamazsa başlamaz.
        public bool Baslat()
        {
            // Calling again while already watching changes nothing.
            if (izleyici != null) return true;
            try
            {
                Directory.CreateDirectory(klasor);
                izleyici = new FileSystemWatcher(klasor);
                // Only the top level is watched, so files in the Açılanlar subfolder are ignored.
                izleyici.IncludeSubdirectories = false;
                izleyici.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite
                                        | NotifyFilters.Size;
                // Created, changed and renamed events only queue the path; Ekle ignores repeats.
                // For a rename, the new path is used.
                izleyici.Created += (s, e) => Ekle(e.FullPath);
                izleyici.Changed += (s, e) => Ekle(e.FullPath);
                izleyici.Renamed += (s, e) => Ekle(e.FullPath);
                // On a watcher error, such as a buffer overflow, the whole folder is rescanned so
                // missed files are still queued.
                izleyici.Error += (s, e) => Tara();
                izleyici.EnableRaisingEvents = true;
            }
            catch (Exception)
            {
                // Releases a partly built watcher. The timer is never started on this path.
                Durdur();
                return false;
            }
            // The WinForms timer ticks through the message loop of the thread that created it, so
            // Denetle and the callback run there.
            saat = new System.Windows.Forms.Timer();
            saat.Interval = 1000;
            saat.Tick += (s, e) => Denetle();
            saat.Start();
            // The first scan queues files that were already in the folder before watching began.
            Tara();
            return true;
        }

        public void Durdur()
        {
            if (saat != null)
            {
                saat.Stop();
                saat.Dispose();
                saat = null;
            }
            if (izleyici != null)
            {
                try
                {
                    izleyici.EnableRaisingEvents = false;
                    izleyici.Dispose();
                }
                catch (Exception)
                {
                }
                izleyici = null;
            }
            // Only the pending queue is cleared; released paths stay released.
            lock (kilit)
            {
                bekleyenler.Clear();
            }
        }

        public void Dispose()
        {
            Durdur();
        }

        // Bırakılan yol bir daha ele alınmaz.
        public void Birak(string yol)
        {
            lock (kilit)
            {
                // This does not remove a path that is already queued; it only stops Ekle from
                // queueing the path again.
                birakilan.Add(yol);
            }
        }

        private void Tara()
        {
            try
            {
                // Failures here are swallowed, for example if the folder has been removed.
                string[] dosyalar = Directory.GetFiles(klasor);
                int i;
                for (i = 0; i < dosyalar.Length; i++)
                {
                    Ekle(dosyalar[i]);
                }
            }
            catch (Exception)
            {
            }
        }

        private void Ekle(string yol)
        {
            if (!UygunMu(yol)) return;
            lock (kilit)
            {
                if (birakilan.Contains(yol)) return;
                if (bekleyenler.ContainsKey(yol)) return;
                // A new entry starts with Boy -1 and a zero tick count.
                bekleyenler[yol] = new Bekleyen();
            }
        }

        private void Denetle()
        {
            // Ready paths are collected under the lock but handed to the callback after it is
            // released, so watcher threads are not blocked during the callback.
            List<string> acilacak = new List<string>();
            lock (kilit)
            {
                List<string> bitir = new List<string>();
                foreach (KeyValuePair<string, Bekleyen> ikili in bekleyenler)
                {
                    // The counter advances on every tick, including ticks where the file could not
                    // be read.
                    ikili.Value.Denetim++;
                    FileInfo fi = new FileInfo(ikili.Key);
                    // A vanished file is dropped without being released, so it is queued again if
                    // it reappears.
                    if (!fi.Exists)
                    {
                        bitir.Add(ikili.Key);
                        continue;
                    }
                    // After more than EnCokDenetim ticks, the file is given up for good by adding
                    // it to birakilan.
                    if (ikili.Value.Denetim > EnCokDenetim)
                    {
                        bitir.Add(ikili.Key);
                        birakilan.Add(ikili.Key);
                        continue;
                    }
                    long boy;
                    DateTime saat;
                    try
                    {
                        fi.Refresh();
                        boy = fi.Length;
                        saat = fi.LastWriteTimeUtc;
                    }
                    catch (Exception)
                    {
                        // A read error skips only this tick; the entry stays queued.
                        continue;
                    }
                    // Stable means a non-zero size and the same size and write time as the
                    // previous tick. For example, tick 1 records 5000 against -1, and tick 2 sees
                    // 5000 with the same time. A zero-byte file never counts as stable, so it ends
                    // up released once the tick limit is passed.
                    bool durdu = boy > 0 && boy == ikili.Value.Boy
                                 && saat == ikili.Value.Saat;
                    ikili.Value.Boy = boy;
                    ikili.Value.Saat = saat;
                    // The exclusive-open test is tried only once the file looks stable.
                    if (durdu && TekBasinaAcilir(ikili.Key))
                    {
                        bitir.Add(ikili.Key);
                        acilacak.Add(ikili.Key);
                    }
                }
                int j;
                // Removal happens after the foreach because changing a Dictionary while
                // enumerating it throws.
                for (j = 0; j < bitir.Count; j++) bekleyenler.Remove(bitir[j]);
            }
            // Files that become ready on the same tick are handed on in name order, ignoring case.
            acilacak.Sort(StringComparer.CurrentCultureIgnoreCase);
            int i;
            for (i = 0; i < acilacak.Count; i++)
            {
                // An exception from the callback is swallowed so the remaining files are still
                // delivered. That file has already left the queue and is retried only if a new
                // event queues it.
                try
                {
                    if (hazir != null) hazir(acilacak[i]);
                }
                catch (Exception)
                {
                }
            }
        }

        // Başka bir süreç dosyayı hâlâ açık tutuyorsa false.
        private static bool TekBasinaAcilir(string yol)
        {
            try
            {
                // FileShare.None fails while any other handle to the file is open, including a
                // writer's. The stream is closed at once.
                using (FileStream akis = new FileStream(yol, FileMode.Open, FileAccess.Read,
                                                        FileShare.None))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    // =====================================================================
    //  GİZLİLİK PENCERESİ
    //
    //  Taramaların kaç gün sonra kendiliğinden silineceği seçilir.
    // =====================================================================
    internal sealed class GizlilikPenceresi : Form
    {
        /// <summary>
        /// Day choices. GunAdlari names non-positive entries "hiç", and Guncelle treats 0 as never
        /// deleting.
        /// </summary>
        private static readonly int[] Gunler = Ayarlar.SaklamaGunSecenekleri();
        /// <summary>
        /// Must stay declared after Gunler, because static initialisers run in textual order and
        /// GunAdlari reads Gunler.
        /// </summary>
        private static readonly string[] Adlar = GunAdlari();

        private readonly Label lOn;
        private readonly Label lSon;
        private readonly Label lNot;
        private readonly ComboBox secim;
        private readonly SkButon bVazgec;
        private readonly SkButon bKaydet;

        public GizlilikPenceresi(int gun)
        {
            Text = "Otomatik silme";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ShowIcon = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Tasarim.BG;
            ForeColor = Tasarim.TX;
            Font = Tasarim.Metin(9.75f, false);

            lOn = Etiket("Taramaları", 10f, Tasarim.TX);

            secim = new ComboBox();
            secim.DropDownStyle = ComboBoxStyle.DropDownList;
            secim.FlatStyle = FlatStyle.Flat;
            secim.BackColor = Tasarim.HALKA;
            secim.ForeColor = Tasarim.TX;
            secim.Font = Tasarim.Metin(10f, false);
            secim.AccessibleName = "Gün";
            secim.Items.AddRange(Adlar);
            int sira = Array.IndexOf(Gunler, gun);
            // An unknown day count falls back to the default's entry. If that is also missing,
            // IndexOf gives -1 and nothing is selected, and Gun then returns the default.
            secim.SelectedIndex = sira >= 0 ? sira : Array.IndexOf(Gunler, Ayarlar.VarsayilanSaklamaGun);

            lSon = Etiket("", 10f, Tasarim.TX);
            lNot = Etiket("", 9.25f, Tasarim.MU);
            lNot.AutoSize = false;

            bVazgec = new SkButon();
            bVazgec.Text = "Vazgeç";
            bVazgec.Bicim = DugmeBicimi.Ikincil;
            bVazgec.DialogResult = DialogResult.Cancel;

            bKaydet = new SkButon();
            bKaydet.Text = "Kaydet";
            bKaydet.Bicim = DugmeBicimi.Birincil;
            bKaydet.BackColor = Tasarim.PR;
            bKaydet.ForeColor = Color.White;
            bKaydet.DialogResult = DialogResult.OK;

            Controls.AddRange(new Control[] { lOn, secim, lSon, lNot, bVazgec, bKaydet });
            AcceptButton = bKaydet;
            CancelButton = bVazgec;
            // Attached only after the initial SelectedIndex is set, because lSon and lNot do not
            // exist yet at that point and Guncelle would touch them.
            secim.SelectedIndexChanged += (s, e) => Guncelle();
            Guncelle();
            ActiveControl = secim;
        }

        public int Gun
        {
            get
            {
                int sira = secim.SelectedIndex;
                // With no selection or an out-of-range index, the default day count is reported.
                if (sira < 0 || sira >= Gunler.Length) return Ayarlar.VarsayilanSaklamaGun;
                return Gunler[sira];
            }
        }

        private void Guncelle()
        {
            bool hic = Gun == 0;
            lSon.Text = hic ? "silme" : "gün sonra sil";
            lNot.Text = hic
                ? "Hiç seçilirse kopyalar siz silene kadar bu bilgisayarda kalır."
                : "Kimlik kopyaları bu bilgisayardan kendiliğinden silinir.";
            lNot.ForeColor = hic ? Tasarim.WA : Tasarim.MU;
            // The layout is recomputed after the label texts change.
            Yerlesim();
        }

        private void Yerlesim()
        {
            int y = 24;
            lOn.Location = new Point(20, y);
            // For example, if lOn is 80 pixels wide, the combo starts at x 106 and lSon at 106 +
            // 64 + 6 = 176.
            int x = 20 + lOn.PreferredWidth + 6;
            secim.SetBounds(x, y - 4, 64, 26);
            lSon.Location = new Point(x + 64 + 6, y);
            y += 40;
            lNot.SetBounds(20, y, 380, 38);
            y += 50;
            bKaydet.SetBounds(290, y, 110, 32);
            // Kaydet covers x 290 to 400, and Vazgeç sits 8 pixels to its left at 172 to 282.
            bVazgec.SetBounds(bKaydet.Left - 8 - 110, y, 110, 32);
            // Here y is 24 + 40 + 50 = 114, so the client height is 114 + 32 + 18 = 164, and the
            // width is 420 for a 20-pixel right margin.
            ClientSize = new Size(420, y + 32 + 18);
        }

        private static string[] GunAdlari()
        {
            string[] adlar = new string[Gunler.Length];
            for (int i = 0; i < Gunler.Length; i++)
            {
                adlar[i] = Gunler[i] > 0
                    ? Gunler[i].ToString(CultureInfo.InvariantCulture)
                    : "hiç";
            }
            return adlar;
        }

        internal static void OnizlemeAc(IWin32Window sahip)
        {
            // Shows the dialog with the default day count and discards the result.
            using (GizlilikPenceresi pencere = new GizlilikPenceresi(Ayarlar.VarsayilanSaklamaGun))
            {
                pencere.ShowDialog(sahip);
            }
        }

        private static Label Etiket(string metin, float boy, Color renk)
        {
            return new Label
            {
                AutoSize = true,
                Text = metin,
                ForeColor = renk,
                BackColor = Color.Transparent,
                Font = Tasarim.Metin(boy, false),
                UseMnemonic = false
            };
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Called here because the title bar styling needs a window handle.
            Tasarim.KoyuBaslik(this);
        }
    }

    // =====================================================================
    //  GÖREV ÇUBUĞU MENÜSÜ
    //
    //  Görev çubuğu simgesinin atlama listesine kısayol görevleri koyar.
    // =====================================================================
    internal static class GorevCubuguMenusu
    {
        public const string TaramalarMetni = "Taramaları aç";
        public const string TelefonMetni = "QR Okut / Bağlan";
        public const string PanelMetni = "Paneli aç";

        /// <summary>
        /// Each row holds a task title and the command-line argument passed to the exe.
        /// </summary>
        internal static string[,] Gorevler()
        {
            string[,] tablo = new string[3, 2];
            tablo[0, 0] = TaramalarMetni;
            tablo[0, 1] = "--taramalar";
            tablo[1, 0] = TelefonMetni;
            tablo[1, 1] = "--telefon";
            tablo[2, 0] = PanelMetni;
            tablo[2, 1] = "--panel";
            return tablo;
        }

        /// <summary>
        /// Follows the COM sequence of BeginList, adding user tasks, then CommitList. A negative
        /// HRESULT counts as failure, and AbortList is called only when adding the tasks fails.
        /// </summary>
        internal static bool Kur(string exe)
        {
            ICustomDestinationList liste = null;
            try
            {
                liste = (ICustomDestinationList)new DestinationListNesnesi();
                uint enCok;
                object kaldirilanlar;
                // Asks for the removed-items list as IObjectArray; it is not used afterwards.
                Guid dizi = typeof(IObjectArray).GUID;
                if (liste.BeginList(out enCok, ref dizi, out kaldirilanlar) < 0) return false;

                IObjectCollection gorevler = (IObjectCollection)new NesneDizisiNesnesi();
                string[,] tablo = Gorevler();
                int i;
                for (i = 0; i < tablo.GetLength(0); i++)
                {
                    gorevler.AddObject(Baglanti(exe, tablo[i, 1], tablo[i, 0]));
                }
                if (liste.AddUserTasks((IObjectArray)gorevler) < 0)
                {
                    liste.AbortList();
                    return false;
                }
                liste.CommitList();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // The COM object is released on every path, including early returns.
                if (liste != null) Marshal.ReleaseComObject(liste);
            }
        }

        internal static void Sil()
        {
            ICustomDestinationList liste = null;
            try
            {
                liste = (ICustomDestinationList)new DestinationListNesnesi();
                // A null app ID refers to the list of the calling application.
                liste.DeleteList(null);
            }
            catch (Exception)
            {
            }
            finally
            {
                if (liste != null) Marshal.ReleaseComObject(liste);
            }
        }

        private static IShellLinkW Baglanti(string exe, string arguman, string baslik)
        {
            // Each task is a shell link that starts the same exe with the given argument and takes
            // icon index 0 from it.
            IShellLinkW baglanti = (IShellLinkW)new ShellLinkNesnesi();
            baglanti.SetPath(exe);
            baglanti.SetArguments(arguman);
            baglanti.SetIconLocation(exe, 0);
            baglanti.SetDescription(baslik);

            // Görev başlığı (System.Title) olarak yazılır.
            IPropertyStore ozellikler = (IPropertyStore)baglanti;
            OzellikAnahtari anahtar = default(OzellikAnahtari);
            anahtar.Bicim = new Guid("F29F85E0-4FF9-1068-AB91-08002B27B3D9");
            anahtar.Kimlik = 2u;
            OzellikDegeri deger = default(OzellikDegeri);
            deger.Tur = 31; // VT_LPWSTR
            // The string lives in COM task memory and is freed in finally whether SetValue or
            // Commit throws.
            deger.Isaretci = Marshal.StringToCoTaskMemUni(baslik);
            try
            {
                ozellikler.SetValue(ref anahtar, ref deger);
                ozellikler.Commit();
            }
            finally
            {
                Marshal.FreeCoTaskMem(deger.Isaretci);
            }
            return baglanti;
        }
    }

    /// <summary>
    /// Pixel buffer with 4 bytes per pixel; for example, 100 by 50 gives 20000 bytes. The
    /// parameterless constructor leaves Veri null and the sizes zero.
    /// </summary>
    internal sealed class RgbaGoruntu
    {
        public int Genislik;
        public int Yukseklik;
        public byte[] Veri;

        public RgbaGoruntu()
        {
        }

        public RgbaGoruntu(int genislik, int yukseklik)
        {
            Genislik = genislik;
            Yukseklik = yukseklik;
            Veri = new byte[genislik * yukseklik * 4];
        }
    }
}
