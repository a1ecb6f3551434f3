using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace SeldeTor
{
    internal sealed class BelgeEklePenceresi : Form
    {
        private const int EtX = 20, KutuX = 110, KutuW = 390;
        private static readonly string[] Turler = { "belge", "kart", "kimlik" };
        private static readonly string[] TurAdlari = { "Belge", "Kart", "Kimlik kartı" };
        private static readonly string[] Boylar = { "tam", "yarim", "ceyrek" };
        private static readonly string[] BoyAdlari = { "Tam sayfa", "Yarım sayfa", "Çeyrek sayfa" };
        private static readonly string[] Yerler = { "bu", "yeni" };
        private static readonly string[] YerAdlari = { "Bu sayfaya", "Yeni sayfaya" };

        private readonly List<byte[]> veriler;
        private readonly List<string> listedekiAdlar;
        private readonly bool listeVar, telefon;
        private readonly int sayfaSayisi;

        private readonly Label lKaynak, lAd, lTur, lBoyut, lYer, lKimlik, lCarpi, lMm, lHata;
        private readonly ComboBox kutuAd;
        private readonly SkButon[] bTur = new SkButon[3];
        private readonly SkButon[] bBoy = new SkButon[3];
        private readonly SkButon[] bYer = new SkButon[2];
        private readonly NumericUpDown kartEn, kartBoy;
        private readonly CheckBox cArka, cIkinci, cListe;
        private readonly SkButon bArkaDosya, bVazgec, bTamam;

        private string tur = "belge", boy = "tam", yer = "bu";
        private bool yeniBelgeKipi, sayfaSecenekleri;
        private byte[] arkaVerisi;

        public BelgeEklePenceresi(List<byte[]> veriler, HazirListeOgesi oneri, string kaynakAdi,
            bool listeVar, List<string> listedekiAdlar, bool pdf, int sayfa = 0)
            : this(veriler, oneri, kaynakAdi, listeVar, listedekiAdlar, sayfa, false)
        {
        }

        private BelgeEklePenceresi(List<byte[]> veriler, HazirListeOgesi oneri, string kaynakAdi,
            bool listeVar, List<string> listedekiAdlar, int sayfa, bool telefon)
        {
            this.veriler = veriler;
            this.listeVar = listeVar;
            this.listedekiAdlar = listedekiAdlar ?? new List<string>();
            this.telefon = telefon;
            sayfaSayisi = veriler != null ? veriler.Count : Math.Max(0, sayfa);

            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = ShowIcon = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Tasarim.BG;
            ForeColor = Tasarim.TX;
            Font = Tasarim.Metin(9.75f, false);

            lKaynak = Etiket(KaynakMetni(kaynakAdi), false, Tasarim.MU);
            lKaynak.AutoSize = false;
            lKaynak.AutoEllipsis = true;

            lAd = Etiket("Ad", false, Tasarim.TX);
            kutuAd = new ComboBox();
            kutuAd.DropDownStyle = ComboBoxStyle.DropDown;
            kutuAd.FlatStyle = FlatStyle.Flat;
            kutuAd.BackColor = Tasarim.HALKA;
            kutuAd.ForeColor = Tasarim.TX;
            kutuAd.Font = Tasarim.Metin(10f, false);
            kutuAd.MaxLength = CekIstegi.OgeAdEnCok;
            kutuAd.AccessibleName = "Ad";
            foreach (string a in this.listedekiAdlar) kutuAd.Items.Add(a);
            kutuAd.TextChanged += delegate { lHata.Text = ""; Guncelle(); };

            lTur = Etiket("Tür", false, Tasarim.TX);
            for (int i = 0; i < 3; i++)
            {
                string t = Turler[i];
                bTur[i] = Secim(TurAdlari[i]);
                bTur[i].Click += delegate { tur = t; Guncelle(); };
            }

            lBoyut = Etiket("Boyut", false, Tasarim.TX);
            for (int i = 0; i < 3; i++)
            {
                string b = Boylar[i];
                bBoy[i] = Secim(BoyAdlari[i]);
                bBoy[i].Click += delegate { boy = b; Guncelle(); };
            }
            kartEn = Mm("En (mm)", 85.6m);
            kartBoy = Mm("Boy (mm)", 54m);
            lCarpi = Etiket("×", false, Tasarim.TX);
            lMm = Etiket("mm", false, Tasarim.MU);
            lKimlik = Etiket("Kimlik kartının ön ve arka yüzü alınır.", false, Tasarim.MU);

            cArka = Kutucuk("Arka yüzü de var");
            cArka.CheckedChanged += delegate { Guncelle(); };
            cIkinci = Kutucuk(veriler != null ? "İkinci görüntü arka yüz" : "PDF’in ikinci sayfası arka yüz");
            cIkinci.Checked = true;
            cIkinci.CheckedChanged += delegate { if (cIkinci.Checked) arkaVerisi = null; Guncelle(); };
            bArkaDosya = new SkButon();
            bArkaDosya.Text = "Arka yüzü dosyadan seç…";
            bArkaDosya.Bicim = DugmeBicimi.Ikincil;
            bArkaDosya.Height = 28;
            bArkaDosya.Click += delegate { ArkaDosyaSec(); };

            lYer = Etiket("Yerleşim", false, Tasarim.TX);
            for (int i = 0; i < 2; i++)
            {
                string y = Yerler[i];
                bYer[i] = Secim(YerAdlari[i]);
                bYer[i].Click += delegate { yer = y; Guncelle(); };
            }

            cListe = Kutucuk("Listeye de ekle");

            lHata = Etiket("", false, Tasarim.ER);
            lHata.AutoSize = false;

            bVazgec = new SkButon();
            bVazgec.Text = "Vazgeç";
            bVazgec.Bicim = DugmeBicimi.Ikincil;
            bVazgec.DialogResult = DialogResult.Cancel;
            bTamam = new SkButon();
            bTamam.Bicim = DugmeBicimi.Birincil;
            bTamam.BackColor = Tasarim.PR;
            bTamam.ForeColor = Color.White;
            bTamam.Click += delegate { Tamam(); };

            Controls.AddRange(new Control[] {
                lKaynak, lAd, kutuAd, lTur, bTur[0], bTur[1], bTur[2],
                lBoyut, bBoy[0], bBoy[1], bBoy[2], kartEn, lCarpi, kartBoy, lMm, lKimlik,
                cArka, cIkinci, bArkaDosya, lYer, bYer[0], bYer[1], cListe, lHata, bVazgec, bTamam });
            AcceptButton = bTamam;
            CancelButton = bVazgec;

            if (oneri != null)
            {
                kutuAd.Text = oneri.Ad ?? "";
                if (Array.IndexOf(Turler, oneri.Tur) >= 0) tur = oneri.Tur;
                if (Array.IndexOf(Boylar, oneri.BelgeBoyut) >= 0) boy = oneri.BelgeBoyut;
                if (oneri.KartBoyut != null && oneri.KartBoyut.Length == 2)
                {
                    kartEn.Value = Sinirla(oneri.KartBoyut[0]);
                    kartBoy.Value = Sinirla(oneri.KartBoyut[1]);
                }
                cArka.Checked = oneri.Arka;
            }
            else kutuAd.Text = OnerilenAd(kaynakAdi);
            Guncelle();
            ActiveControl = kutuAd;
        }

        public static BelgeEklePenceresi Telefon(HazirListeOgesi oneri, bool listeVar, List<string> listedekiAdlar)
        {
            return new BelgeEklePenceresi(null, oneri, null, listeVar, listedekiAdlar, 0, true);
        }

        public static Label Etiket(string metin, bool kalin, Color renk)
        {
            return new Label
            {
                AutoSize = true, Text = metin, ForeColor = renk, BackColor = Color.Transparent,
                UseMnemonic = false, Font = Tasarim.Metin(9.75f, kalin)
            };
        }

        public bool YeniBelgeKipi
        {
            get { return yeniBelgeKipi; }
            set { yeniBelgeKipi = value; Guncelle(); }
        }

        public bool SayfaSecenekleri
        {
            get { return sayfaSecenekleri; }
            set { sayfaSecenekleri = value; Guncelle(); }
        }

        public string Ad { get { return (kutuAd.Text ?? "").Trim(); } }

        public string Tur { get { return tur; } }

        public object Boyut
        {
            get
            {
                if (tur == "belge") return boy;
                if (tur == "kart") return new double[] { (double)kartEn.Value, (double)kartBoy.Value };
                return null;
            }
        }

        public bool Arka { get { return tur == "kimlik" || tur == "kart" && cArka.Checked; } }

        public bool ArkaPdfSayfasi { get { return Arka && arkaVerisi == null && sayfaSayisi >= 2 && cIkinci.Checked; } }

        public byte[] ArkaVerisi { get { return Arka ? arkaVerisi : null; } }

        public bool ListeyeEkle { get { return ListeSecenegi() && cListe.Checked; } }

        public string Yer { get { return YerSecenegi() ? yer : null; } }

        public List<byte[]> Goruntuler
        {
            get
            {
                if (veriler == null) return null;
                if (tur == "belge" || veriler.Count == 0) return new List<byte[]>(veriler);
                var g = new List<byte[]> { veriler[0] };
                if (ArkaVerisi != null) g.Add(ArkaVerisi);
                else if (ArkaPdfSayfasi) g.Add(veriler[1]);
                return g;
            }
        }

        private bool ListeSecenegi() { return listeVar && !yeniBelgeKipi; }

        private bool YerSecenegi() { return sayfaSecenekleri && !yeniBelgeKipi && !telefon; }

        private bool AdGecerli() { return CekIstegi.AdGecerli(Ad, CekIstegi.OgeAdEnCok); }

        private void Tamam()
        {
            if (!AdGecerli())
            {
                lHata.Text = "Ad 1–" + CekIstegi.OgeAdEnCok + " karakter olmalı.";
                kutuAd.Focus();
                return;
            }
            DialogResult = DialogResult.OK;
        }

        private void ArkaDosyaSec()
        {
            using (var d = new OpenFileDialog())
            {
                d.Title = "Arka yüzü seç";
                d.Filter = "Görüntü (JPG, PNG)|*.jpg;*.jpeg;*.png";
                d.CheckFileExists = true;
                if (d.ShowDialog(this) != DialogResult.OK) return;
                try { arkaVerisi = File.ReadAllBytes(d.FileName); }
                catch (Exception ex) { lHata.Text = "Dosya okunamadı: " + ex.Message; return; }
                cIkinci.Checked = false;
                bArkaDosya.Text = "Arka yüz: " + Path.GetFileName(d.FileName);
            }
            Guncelle();
        }

        private void Guncelle()
        {
            Text = yeniBelgeKipi ? (telefon ? "Yeni belge · telefonla çek" : "Yeni belge")
                : (telefon ? "Telefonla çek" : "Belge ekle");
            bTamam.Text = telefon ? "Telefona gönder" : (yeniBelgeKipi ? "Aç" : "Ekle");
            for (int i = 0; i < 3; i++) SecimRengi(bTur[i], Turler[i] == tur);
            for (int i = 0; i < 3; i++) SecimRengi(bBoy[i], Boylar[i] == boy);
            for (int i = 0; i < 2; i++) SecimRengi(bYer[i], Yerler[i] == yer);
            bool adListede = listedekiAdlar.Contains(Ad);
            cListe.Enabled = !adListede;
            if (adListede) cListe.Checked = false;
            bTamam.Enabled = Ad.Length > 0;
            Yerlesim();
        }

        private void Yerlesim()
        {
            int y = 16;
            lKaynak.Visible = lKaynak.Text.Length > 0;
            if (lKaynak.Visible) { lKaynak.SetBounds(EtX, y, KutuX + KutuW - EtX, 20); y += 30; }

            lAd.Location = new Point(EtX, y + 4);
            kutuAd.SetBounds(KutuX, y, KutuW, 28);
            y += 42;

            lTur.Location = new Point(EtX, y + 7);
            Sira(bTur, y);
            y += 42;

            bool belge = tur == "belge", kart = tur == "kart", kimlik = tur == "kimlik";
            lBoyut.Visible = !kimlik;
            foreach (SkButon b in bBoy) b.Visible = belge;
            kartEn.Visible = kartBoy.Visible = lCarpi.Visible = lMm.Visible = kart;
            lKimlik.Visible = kimlik;
            if (kimlik) lKimlik.Location = new Point(KutuX, y + 7);
            else
            {
                lBoyut.Location = new Point(EtX, y + 7);
                if (belge) Sira(bBoy, y);
                else
                {
                    kartEn.SetBounds(KutuX, y + 2, 80, 26);
                    lCarpi.Location = new Point(KutuX + 88, y + 6);
                    kartBoy.SetBounds(KutuX + 108, y + 2, 80, 26);
                    lMm.Location = new Point(KutuX + 196, y + 6);
                }
            }
            y += 42;

            cArka.Visible = kart;
            if (kart) { cArka.Location = new Point(KutuX, y); y += 28; }
            bool arka = Arka && !telefon;
            cIkinci.Visible = arka && sayfaSayisi >= 2;
            if (cIkinci.Visible) { cIkinci.Location = new Point(KutuX, y); y += 28; }
            bArkaDosya.Visible = arka;
            if (arka) { bArkaDosya.Sigdir(); bArkaDosya.Location = new Point(KutuX, y); y += 38; }

            bool yerVar = YerSecenegi();
            lYer.Visible = yerVar;
            foreach (SkButon b in bYer) b.Visible = yerVar;
            if (yerVar) { lYer.Location = new Point(EtX, y + 7); Sira(bYer, y); y += 42; }

            cListe.Visible = ListeSecenegi();
            if (cListe.Visible) { cListe.Location = new Point(KutuX, y); y += 30; }

            lHata.SetBounds(EtX, y, KutuX + KutuW - EtX, 20);
            y += 28;
            bTamam.SetBounds(KutuX + KutuW - 140, y, 140, 32);
            bVazgec.SetBounds(bTamam.Left - 8 - 110, y, 110, 32);
            ClientSize = new Size(KutuX + KutuW + 20, y + 32 + 18);
        }

        private static void Sira(SkButon[] d, int y)
        {
            int g = 8, w = (KutuW - (d.Length - 1) * g) / d.Length;
            for (int i = 0; i < d.Length; i++) d[i].SetBounds(KutuX + i * (w + g), y, w, 30);
        }

        private string KaynakMetni(string kaynakAdi)
        {
            if (telefon) return "Telefonda SeldeTor açıkken çekim isteği gönderilir.";
            if (string.IsNullOrEmpty(kaynakAdi)) return "";
            if (veriler == null || veriler.Count < 2) return "Kaynak: " + kaynakAdi;
            return "Kaynak: " + kaynakAdi + " · " + veriler.Count.ToString(CultureInfo.InvariantCulture) + " görüntü";
        }

        private static string OnerilenAd(string kaynakAdi)
        {
            if (string.IsNullOrEmpty(kaynakAdi)) return "";
            string ad = kaynakAdi;
            int nokta = ad.IndexOf(" · ", StringComparison.Ordinal);
            if (nokta >= 0) ad = ad.Substring(0, nokta);
            string uz = Path.GetExtension(ad).ToLowerInvariant();
            if (uz != ".pdf" && uz != ".jpg" && uz != ".jpeg" && uz != ".png") return "";
            ad = Path.GetFileNameWithoutExtension(ad).Trim();
            return ad.Length > CekIstegi.OgeAdEnCok ? ad.Substring(0, CekIstegi.OgeAdEnCok) : ad;
        }

        private static decimal Sinirla(double mm)
        {
            if (double.IsNaN(mm)) return 20m;
            return (decimal)Math.Max(CekIstegi.KartMmEnAz, Math.Min(CekIstegi.KartMmEnCok, Math.Round(mm, 1)));
        }

        private static NumericUpDown Mm(string ad, decimal deger)
        {
            var n = new NumericUpDown();
            n.Minimum = (decimal)CekIstegi.KartMmEnAz;
            n.Maximum = (decimal)CekIstegi.KartMmEnCok;
            n.DecimalPlaces = 1;
            n.Increment = 0.5m;
            n.Value = deger;
            n.BorderStyle = BorderStyle.FixedSingle;
            n.BackColor = Tasarim.HALKA;
            n.ForeColor = Tasarim.TX;
            n.Font = Tasarim.Metin(10f, false);
            n.AccessibleName = ad;
            return n;
        }

        private static CheckBox Kutucuk(string metin)
        {
            var c = new CheckBox();
            c.Text = metin;
            c.AutoSize = true;
            c.UseMnemonic = false;
            c.ForeColor = Tasarim.TX;
            c.BackColor = Color.Transparent;
            c.Font = Tasarim.Metin(9.25f, false);
            return c;
        }

        public static SkButon Secim(string metin)
        {
            return new SkButon { Text = metin, Bicim = DugmeBicimi.Dolu, Font = Tasarim.Metin(9.25f, true), Height = 30, AccessibleName = metin };
        }

        public static void SecimRengi(SkButon b, bool secili)
        {
            b.BackColor = secili ? Tasarim.PR : Tasarim.CARD;
            b.ForeColor = secili ? Color.White : Tasarim.TX2;
            b.AccessibleDescription = secili ? "seçili" : null;
            b.Invalidate();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Tasarim.KoyuBaslik(this);
        }
    }
}
