/*
 * Two cooperating pieces are defined here. The first is a modal dialog that edits one list's print
 * settings: copy count, printer, watermark switch, save folder and file-name template. It lays out
 * its controls with a running vertical offset and shows a live file-name preview. On save it
 * validates through YaziFiligranHesap.SablonHatasi and closes with OK only when no error comes
 * back; callers then read the chosen values from its properties. The second is a generic undo/redo
 * history that stores deep copies of a list and moves whole snapshots between two stacks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace SeldeTor
{
    // Kişi listelerine özel baskı ayarları penceresi: kopya sayısı, yazıcı, filigran,
    // kayıt klasörü ve dosya adı şablonu.
    sealed class ListeAyarlariPenceresi : Form
    {
        /// <summary>
        /// EtX is the label column, KutuX the input column and KutuW the full input width. Other
        /// coordinates below are placed by hand around these values.
        /// </summary>
        const int EtX = 20, KutuX = 180, KutuW = 340;

        readonly string listeAdi;
        readonly string ornekAd;
        readonly BaskiAyari baski;
        readonly DateTime ornekZaman;
        readonly Label lNushaSayi, lOrnek, lHata;
        readonly SkButon bEksi, bArti, bKaydet;
        readonly ComboBox kutuYazici;
        readonly AnahtarKutusu anahtar;
        readonly TextBox kutuKlasor, kutuSablon;
        /// <summary>
        /// Every write to this field goes through NushaSinirla, both in the constructor and in
        /// NushaAyarla.
        /// </summary>
        int nusha;
        /// <summary>
        /// This is set only in Kaydet, so after a successful save Yazici returns the saved choice
        /// rather than whatever the combo box shows later.
        /// </summary>
        string secilenYazici;

        public ListeAyarlariPenceresi(string listeAdi, BaskiAyari baski, string yazici,
            string klasor, string ornekAd, DateTime ornekZaman)
        {
            this.listeAdi = listeAdi ?? "";
            // A null settings object is replaced by the defaults, so every later this.baski access
            // can skip null checks.
            this.baski = baski ?? Baski.Varsayilan();
            this.ornekAd = ornekAd ?? "";
            this.ornekZaman = ornekZaman;
            this.nusha = YaziFiligranHesap.NushaSinirla(this.baski.Nusha);

            Text = "Liste ayarları — " + this.listeAdi;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ShowIcon = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Tasarim.BG;
            ForeColor = Tasarim.TX;
            Font = Tasarim.Metin(9.75f, false);

            // y is the top of the current row and grows by a fixed step per row; its final value
            // sizes the client area.
            int y = 18;
            Label lKopya = Satir("Kopya Sayısı", y + 6);
            bEksi = KucukDugme("−", "Kopya sayısını azalt");
            bEksi.SetBounds(KutuX, y, 32, 30);
            lNushaSayi = BelgeEklePenceresi.Etiket("", true, Tasarim.TX);
            lNushaSayi.AutoSize = false;
            lNushaSayi.TextAlign = ContentAlignment.MiddleCenter;
            // The count label sits between the two buttons: bEksi spans 180–212, the label 216–260
            // and bArti 264–296.
            lNushaSayi.SetBounds(216, y, 44, 30);
            bArti = KucukDugme("+", "Kopya sayısını artır");
            bArti.SetBounds(264, y, 32, 30);
            // The buttons only request n−1 or n+1; NushaAyarla clamps the value and disables
            // whichever button has reached its bound.
            bEksi.Click += delegate { NushaAyarla(nusha - 1); };
            bArti.Click += delegate { NushaAyarla(nusha + 1); };

            y += 44;
            Label lYazici = Satir("Yazıcı", y + 5);
            kutuYazici = new ComboBox();
            kutuYazici.DropDownStyle = ComboBoxStyle.DropDownList;
            kutuYazici.FlatStyle = FlatStyle.Flat;
            kutuYazici.BackColor = Tasarim.HALKA;
            kutuYazici.ForeColor = Tasarim.TX;
            kutuYazici.Font = Tasarim.Metin(10f, false);
            kutuYazici.AccessibleName = "Yazıcı";
            kutuYazici.SetBounds(KutuX, y, KutuW, 28);
            YazicilariDoldur(yazici);

            y += 42;
            Label lFiligran = Satir("Filigran", y + 1);
            anahtar = new AnahtarKutusu(
                this.baski.Filigran != null && this.baski.Filigran.Acik);
            anahtar.AccessibleName = "Filigran";
            anahtar.Location = new Point(KutuX, y);

            y += 38;
            Label lKlasor = Satir("Kayıt klasörü", y + 5);
            kutuKlasor = Kutu("Kayıt klasörü");
            kutuKlasor.Text = klasor ?? "";
            // The width 228 stops the box at 408, which leaves an 8 px gap before the "Değiştir…"
            // button at 416.
            kutuKlasor.SetBounds(KutuX, y + 1, 228, 26);
            SkButon bKlasor = new SkButon();
            bKlasor.Text = "Değiştir…";
            bKlasor.Bicim = DugmeBicimi.Ikincil;
            bKlasor.SetBounds(416, y, 104, 28);
            bKlasor.Click += delegate { KlasorSec(); };

            y += 42;
            Label lSablon = Satir("Dosya adı şablonu", y + 5);
            kutuSablon = Kutu("Dosya adı şablonu");
            kutuSablon.MaxLength = Baski.SablonUzunlugu;
            // This default template applies only when the stored DosyaAdi is null, not when it is
            // an empty string.
            kutuSablon.Text = this.baski.DosyaAdi ?? "{ad soyad} — {liste} — {tarih}";
            kutuSablon.SetBounds(KutuX, y + 1, KutuW, 26);
            // Each edit refreshes the preview, and OrnekGuncelle also clears any earlier
            // validation error.
            kutuSablon.TextChanged += delegate { OrnekGuncelle(); };

            y += 34;
            Label lYerTutar = BelgeEklePenceresi.Etiket(
                "Kullanılabilir: {ad soyad} · {liste} · {tarih} · {saat}", false, Tasarim.MU);
            lYerTutar.AutoSize = false;
            lYerTutar.Font = Tasarim.Metin(8.75f, false);
            lYerTutar.SetBounds(KutuX, y, KutuW, 18);

            y += 20;
            lOrnek = BelgeEklePenceresi.Etiket("", false, Tasarim.TX2);
            lOrnek.AutoSize = false;
            lOrnek.Font = Tasarim.Metin(8.75f, false);
            lOrnek.SetBounds(KutuX, y, KutuW, 34);

            y += 46;
            Label lAciklama = BelgeEklePenceresi.Etiket(
                "Bu liste her seferinde bu ayarlarla basılır.", false, Tasarim.TX2);
            lAciklama.Location = new Point(EtX, y);

            y += 24;
            lHata = BelgeEklePenceresi.Etiket("", false, Tasarim.ER);
            lHata.AutoSize = false;
            lHata.SetBounds(EtX, y, 500, 34);

            y += 42;
            SkButon bVazgec = new SkButon();
            bVazgec.Text = "Vazgeç";
            bVazgec.Bicim = DugmeBicimi.Ikincil;
            bVazgec.DialogResult = DialogResult.Cancel;
            bKaydet = new SkButon();
            bKaydet.Text = "Kaydet";
            bKaydet.Bicim = DugmeBicimi.Birincil;
            bKaydet.BackColor = Tasarim.PR;
            bKaydet.ForeColor = Color.White;
            bKaydet.SetBounds(410, y, 110, 32);
            // Vazgeç ends 8 px left of Kaydet: 410 − 8 − 110 = 292.
            bVazgec.SetBounds(bKaydet.Left - 8 - 110, y, 110, 32);
            bKaydet.Click += delegate { Kaydet(); };

            // The height is the button row's top, plus the 32 px button height, plus an 18 px
            // bottom margin.
            ClientSize = new Size(540, y + 32 + 18);
            Controls.AddRange(new Control[] {
                lKopya, bEksi, lNushaSayi, bArti,
                lYazici, kutuYazici,
                lFiligran, anahtar,
                lKlasor, kutuKlasor, bKlasor,
                lSablon, kutuSablon, lYerTutar, lOrnek,
                lAciklama, lHata, bVazgec, bKaydet
            });
            // bKaydet has no DialogResult of its own, so Enter and clicks both go through Kaydet's
            // validation before the dialog closes; Escape cancels directly through bVazgec.
            AcceptButton = bKaydet;
            CancelButton = bVazgec;
            // Re-applying the clamped count fills the count label and sets the initial enabled
            // state of both buttons.
            NushaAyarla(nusha);
            OrnekGuncelle();
            ActiveControl = bKaydet;
        }

        public int Nusha { get { return nusha; } }
        /// <summary>
        /// Before a save, this falls back to the live combo selection; with no selection it yields
        /// an empty string.
        /// </summary>
        public string Yazici { get { return secilenYazici ?? kutuYazici.SelectedItem as string ?? ""; } }
        public bool FiligranAcik { get { return anahtar.Acik; } }

        public string Klasor
        {
            get
            {
                string d = kutuKlasor.Text.Trim();
                // A blank or whitespace-only folder is never returned; the list's default folder
                // replaces it.
                return d.Length > 0 ? d : Baski.VarsayilanKlasor(listeAdi);
            }
        }

        public string DosyaAdiSablonu { get { return Baski.PhpTrim(kutuSablon.Text); } }

        void NushaAyarla(int n)
        {
            nusha = YaziFiligranHesap.NushaSinirla(n);
            // Invariant culture keeps the digits the same regardless of the user's locale.
            lNushaSayi.Text = nusha.ToString(System.Globalization.CultureInfo.InvariantCulture);
            bEksi.Enabled = nusha > 1;
            // The minus button stops at 1 and the plus button at Baski.EnCokNusha.
            bArti.Enabled = nusha < Baski.EnCokNusha;
        }

        // Kurulu yazıcılar listelenir. Kayıtlı yazıcı bilgisayarda bulunmasa da listenin
        // başına eklenir; kayıtlı yazıcı yoksa sistemin varsayılan yazıcısı seçilir.
        void YazicilariDoldur(string yazici)
        {
            List<string> liste = new List<string>();
            try
            {
                // Any exception while enumerating printers is ignored, leaving the list empty or
                // partly filled.
                foreach (string ad in PrinterSettings.InstalledPrinters) liste.Add(ad);
            }
            catch (Exception) { }

            // With no saved printer, the system default's name is used only to choose the
            // selection, never to add an entry.
            string varsayilan = yazici;
            if (string.IsNullOrEmpty(varsayilan))
            {
                try { varsayilan = new PrinterSettings().PrinterName; }
                catch (Exception) { varsayilan = null; }
            }
            // A saved printer that is not installed still goes first. For example, saved "A" with
            // installed {B, C} gives [A, B, C] with A selected.
            if (!string.IsNullOrEmpty(yazici) && !liste.Contains(yazici)) liste.Insert(0, yazici);
            foreach (string ad in liste) kutuYazici.Items.Add(ad);
            int sec = (varsayilan == null) ? -1 : liste.IndexOf(varsayilan);
            // An unknown or missing default falls back to the first entry. An empty list keeps
            // SelectedIndex at −1, so nothing is selected.
            if (sec < 0 && liste.Count > 0) sec = 0;
            kutuYazici.SelectedIndex = sec;
        }

        void KlasorSec()
        {
            using (FolderBrowserDialog f = new FolderBrowserDialog())
            {
                f.Description = "Kayıt klasörü";
                f.ShowNewFolderButton = true;
                string baslangic = kutuKlasor.Text.Trim();
                try
                {
                    // The dialog starts in the current folder only if that folder exists;
                    // otherwise it keeps its own starting location.
                    if (baslangic.Length > 0 && System.IO.Directory.Exists(baslangic))
                        f.SelectedPath = baslangic;
                }
                catch (Exception) { }
                // A cancel or an empty path leaves the text box unchanged.
                if (f.ShowDialog(this) == DialogResult.OK && !string.IsNullOrEmpty(f.SelectedPath))
                    kutuKlasor.Text = f.SelectedPath;
            }
        }

        void OrnekGuncelle()
        {
            // The preview uses the raw text, while DosyaAdiSablonu returns a trimmed copy.
            lOrnek.Text = YaziFiligranHesap.Ornek(kutuSablon.Text, ornekAd, listeAdi, ornekZaman);
            lHata.Text = "";
        }

        void Kaydet()
        {
            // Validation sees the untrimmed template, the current count and the switch state. A
            // non-null message keeps the dialog open and puts focus back on the template box.
            string hata = YaziFiligranHesap.SablonHatasi(baski, nusha, kutuSablon.Text, anahtar.Acik);
            if (hata != null)
            {
                lHata.Text = hata;
                kutuSablon.Focus();
                return;
            }
            // The selection is captured at save time so that Yazici stays fixed after the dialog
            // closes.
            secilenYazici = kutuYazici.SelectedItem as string ?? "";
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Row labels always sit in the left column at the given height.
        /// </summary>
        static Label Satir(string metin, int y)
        {
            Label l = BelgeEklePenceresi.Etiket(metin, false, Tasarim.TX);
            l.Location = new Point(EtX, y);
            return l;
        }

        static TextBox Kutu(string ad)
        {
            TextBox t = new TextBox();
            t.BorderStyle = BorderStyle.FixedSingle;
            t.BackColor = Tasarim.HALKA;
            t.ForeColor = Tasarim.TX;
            t.Font = Tasarim.Metin(10f, false);
            t.AccessibleName = ad;
            return t;
        }

        /// <summary>
        /// These are the compact ± buttons; the accessible name gives screen readers a label for
        /// the bare symbol.
        /// </summary>
        static SkButon KucukDugme(string metin, string ad)
        {
            SkButon d = new SkButon();
            d.Text = metin;
            d.Bicim = DugmeBicimi.Dolu;
            d.BackColor = Tasarim.CARD;
            d.ForeColor = Tasarim.TX;
            d.Font = Tasarim.Metin(11f, true);
            d.AccessibleName = ad;
            return d;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The title-bar styling needs an existing window handle, so it runs after the base
            // handler.
            Tasarim.KoyuBaslik(this);
        }

        // Örnek kişiyle ayar penceresini gösterir.
        internal static void OnizlemeAc(IWin32Window sahip)
        {
            // This opens with sample data and a default folder, and the dialog result is
            // discarded.
            using (ListeAyarlariPenceresi p = new ListeAyarlariPenceresi(
                "Araç satışı · şahıs", Baski.Varsayilan(), "", Baski.VarsayilanKlasor("Araç satışı · şahıs"),
                "Deneme Kişi", DateTime.Now))
                p.ShowDialog(sahip);
        }
    }

    // Geri al / yinele geçmişi:
    //
    //   geri  : önceki haller   ← GERİ AL buradan alır
    //   ileri : geri alınanlar  ← YİNELE buradan alır
    //   Geri kuyruğu en çok EnCok adım tutar; en eski adım düşer.
    //   Yeni işlem ileriyi siler; aynı anahtarla art arda gelen kayıtlarda yeni adım açılmaz.
    sealed class MakasGecmisi<T>
    {
        /// <summary>
        /// Once a push takes the undo stack past 200 steps, the oldest step is removed from the
        /// front.
        /// </summary>
        public const int EnCok = 200;

        sealed class Adim
        {
            public readonly string Ad;
            /// <summary>
            /// The list holds copies made through the kopyala delegate, not the caller's objects.
            /// </summary>
            public readonly List<T> Liste;
            public Adim(string ad, List<T> liste) { Ad = ad; Liste = liste; }
        }

        readonly List<Adim> geri = new List<Adim>();
        readonly List<Adim> ileri = new List<Adim>();
        readonly Func<T, T> kopyala;
        /// <summary>
        /// zincir is the key of the last recorded step; null means the next record always opens a
        /// new step.
        /// </summary>
        string zincir;

        public MakasGecmisi(Func<T, T> kopyala)
        {
            if (kopyala == null) throw new ArgumentNullException("kopyala");
            this.kopyala = kopyala;
        }

        /// <summary>En üstteki adımın adı — listeyi değiştirmeden okunur.</summary>
        public string GeriAlAdi { get { return geri.Count > 0 ? geri[geri.Count - 1].Ad : null; } }
        public string YineleAdi { get { return ileri.Count > 0 ? ileri[ileri.Count - 1].Ad : null; } }
        public int GeriSayisi { get { return geri.Count; } }
        public int YineleSayisi { get { return ileri.Count; } }

        /// <summary>
        /// Each element is copied separately through kopyala, so later edits to the originals do
        /// not reach stored steps.
        /// </summary>
        public List<T> Kopya(IEnumerable<T> liste)
        {
            List<T> r = new List<T>();
            foreach (T o in liste) r.Add(kopyala(o));
            return r;
        }

        /// <summary>Anahtarsız kayıt: her çağrı yeni bir adım açar.</summary>
        public bool Kaydet(string ad, IEnumerable<T> once)
        {
            return Kaydet(ad, once, null);
        }

        /// <summary>Veriyi değiştiren işlemden önce çağrılır — `once` değişmemiş haldir.
        /// `anahtar` bir önceki kayıttakiyle aynıysa yeni adım açılmaz ve false döner.</summary>
        public bool Kaydet(string ad, IEnumerable<T> once, string anahtar)
        {
            // The redo stack is cleared even when the record merges into the previous step, so any
            // new change drops redo.
            ileri.Clear();
            // Example: Kaydet("Yaz", a, "k") then Kaydet("Yaz", b, "k") returns false and keeps
            // only snapshot a, so one undo restores the state before the whole run. An empty undo
            // stack always gets a new step.
            if (anahtar != null && anahtar == zincir && geri.Count > 0) return false;
            geri.Add(new Adim(ad, Kopya(once)));
            if (geri.Count > EnCok) geri.RemoveAt(0);
            // Storing a null key here makes a later keyed record open a fresh step.
            zincir = anahtar;
            return true;
        }
        /// <summary>Art arda kayıt zincirini keser; sonraki kayıt yeni bir adım açar.</summary>
        public void ZinciriKes() { zincir = null; }
        /// <summary>Geri kuyruğundaki en üstteki adımı uygular; canlı hal ileri kuyruğuna gider.</summary>
        public bool GeriAl(List<T> liste, out string ad) { return Tasi(geri, ileri, liste, out ad); }
        /// <summary>İleri kuyruğundaki en üstteki adımı uygular.</summary>
        public bool Yinele(List<T> liste, out string ad) { return Tasi(ileri, geri, liste, out ad); }

        bool Tasi(List<Adim> kaynak, List<Adim> hedef, List<T> liste, out string ad)
        {
            ad = null;
            // The chain is broken before the early return, so even a failed undo or redo ends the
            // merging run.
            zincir = null; // geri al / yinele art arda kayıt zincirini keser
            if (liste == null || kaynak.Count == 0) return false;
            Adim s = kaynak[kaynak.Count - 1];
            kaynak.RemoveAt(kaynak.Count - 1);
            // The live state is copied onto the opposite stack so that the move can be reversed.
            hedef.Add(new Adim(s.Ad, Kopya(liste)));
            liste.Clear();
            // The stored snapshot's objects become the live items without another copy; the step
            // has already left its stack, so nothing else holds them.
            liste.AddRange(s.Liste);
            ad = s.Ad;
            return true;
        }
    }
}
