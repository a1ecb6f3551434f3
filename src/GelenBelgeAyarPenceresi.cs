using System;
using System.Drawing;
using System.Windows.Forms;

namespace SeldeTor
{
    internal sealed class GelenBelgeAyarPenceresi : Form
    {
        private static readonly string[] Kipler = { Ayarlar.GelenBelgeBildirim, Ayarlar.GelenBelgeAc, Ayarlar.GelenBelgeYazdir };
        private static readonly string[] KipAdlari = { "Bildirim göster", "Taramalar’da aç", "Hemen yazdır" };
        private static readonly string[] KipAciklamalari = {
            "Köşede bir bildirim çıkar; tıklayınca belge açılır.",
            "Belge hemen Taramalar penceresinde açılır.",
            "Belge yazıcıya gönderilir; bildirim de çıkar." };
        private static readonly string[] Sureler = { Ayarlar.BildirimSuresi8, Ayarlar.BildirimSuresi30, Ayarlar.BildirimSuresiKapatana };
        private static readonly string[] SureAdlari = { "8 saniye", "30 saniye", "Kapatana dek" };

        private readonly Ayarlar ayarlar;
        private readonly GelenSecenek[] secenekler = new GelenSecenek[3];
        private readonly SkButon[] bSure = new SkButon[3];
        private readonly Label lSure, lHata;
        private readonly SkButon bVazgec, bKaydet;
        private string kip, sure;

        public GelenBelgeAyarPenceresi(Ayarlar ayarlar)
        {
            this.ayarlar = ayarlar;
            kip = Array.IndexOf(Kipler, ayarlar.GelenBelge) >= 0 ? ayarlar.GelenBelge : Ayarlar.GelenBelgeBildirim;
            sure = Array.IndexOf(Sureler, ayarlar.BildirimSuresi) >= 0 ? ayarlar.BildirimSuresi : Ayarlar.BildirimSuresiKapatana;

            Text = "Gelen belge";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = ShowIcon = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Tasarim.BG;
            ForeColor = Tasarim.TX;
            Font = Tasarim.Metin(9.75f, false);

            Label ust = BelgeEklePenceresi.Etiket("Belge gelince", true, Tasarim.TX);
            ust.Location = new Point(20, 16);
            Controls.Add(ust);

            for (int i = 0; i < 3; i++)
            {
                string k = Kipler[i];
                secenekler[i] = new GelenSecenek(KipAdlari[i], KipAciklamalari[i]);
                secenekler[i].Click += delegate { kip = k; Guncelle(); };
                secenekler[i].KeyDown += Tus;
                Controls.Add(secenekler[i]);
            }

            lSure = BelgeEklePenceresi.Etiket("Bildirim ekranda kalsın", true, Tasarim.TX);
            Controls.Add(lSure);
            for (int i = 0; i < 3; i++)
            {
                string s = Sureler[i];
                bSure[i] = BelgeEklePenceresi.Secim(SureAdlari[i]);
                bSure[i].Click += delegate { sure = s; Guncelle(); };
                Controls.Add(bSure[i]);
            }

            lHata = BelgeEklePenceresi.Etiket("", false, Tasarim.ER);
            lHata.AutoSize = false;
            Controls.Add(lHata);

            bVazgec = new SkButon();
            bVazgec.Text = "Vazgeç";
            bVazgec.Bicim = DugmeBicimi.Ikincil;
            bVazgec.DialogResult = DialogResult.Cancel;
            bKaydet = new SkButon();
            bKaydet.Text = "Kaydet";
            bKaydet.Bicim = DugmeBicimi.Birincil;
            bKaydet.BackColor = Tasarim.PR;
            bKaydet.ForeColor = Color.White;
            bKaydet.Click += delegate { Kaydet(); };
            Controls.Add(bVazgec);
            Controls.Add(bKaydet);
            AcceptButton = bKaydet;
            CancelButton = bVazgec;
            Guncelle();
            ActiveControl = secenekler[Array.IndexOf(Kipler, kip)];
        }

        private void Kaydet()
        {
            string eskiKip = ayarlar.GelenBelge, eskiSure = ayarlar.BildirimSuresi;
            ayarlar.GelenBelge = kip;
            ayarlar.BildirimSuresi = sure;
            try { ayarlar.Kaydet(); }
            catch (Exception)
            {
                ayarlar.GelenBelge = eskiKip;
                ayarlar.BildirimSuresi = eskiSure;
                lHata.Text = "Ayar kaydedilemedi.";
                return;
            }
            DialogResult = DialogResult.OK;
        }

        private void Tus(object s, KeyEventArgs e)
        {
            int i = Array.IndexOf(secenekler, s);
            if (e.KeyCode == Keys.Return) { Kaydet(); e.Handled = true; return; }
            if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Left) i = (i + 2) % 3;
            else if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Right) i = (i + 1) % 3;
            else if (e.KeyCode != Keys.Space) return;
            kip = Kipler[i];
            Guncelle();
            secenekler[i].Focus();
            e.Handled = true;
        }

        private void Guncelle()
        {
            for (int i = 0; i < 3; i++) secenekler[i].Secili = Kipler[i] == kip;
            for (int i = 0; i < 3; i++) BelgeEklePenceresi.SecimRengi(bSure[i], Sureler[i] == sure);
            Yerlesim();
        }

        private void Yerlesim()
        {
            int y = 44;
            for (int i = 0; i < 3; i++) { secenekler[i].SetBounds(20, y, 400, 56); y += 62; }
            bool sureVar = kip != Ayarlar.GelenBelgeAc;
            lSure.Visible = sureVar;
            foreach (SkButon b in bSure) b.Visible = sureVar;
            if (sureVar)
            {
                y += 8;
                lSure.Location = new Point(20, y);
                y += 26;
                for (int i = 0; i < 3; i++) bSure[i].SetBounds(20 + i * 136, y, 128, 30);
                y += 38;
            }
            lHata.SetBounds(20, y, 400, 20);
            y += 26;
            bKaydet.SetBounds(310, y, 110, 32);
            bVazgec.SetBounds(bKaydet.Left - 8 - 110, y, 110, 32);
            ClientSize = new Size(440, y + 32 + 18);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Tasarim.KoyuBaslik(this);
        }
    }
}
