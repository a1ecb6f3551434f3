using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace SeldeTor
{
    internal sealed class KayitTemizlePenceresi : Form
    {
        private static readonly int[] Gunler = { 1, 7, 30, 0 };
        private static readonly string[] Adlar = { "Bugünden öncekiler", "Son 7 günden öncekiler", "Son 30 günden öncekiler", "Listedekilerin tümü" };

        private readonly List<TaramaKaydi> gosterilen;
        private readonly DateTime simdi;
        private readonly GelenSecenek[] secenekler = new GelenSecenek[4];
        private readonly SkButon bSil;
        private int secili = 1;

        public KayitTemizlePenceresi(List<TaramaKaydi> gosterilen, int toplam, DateTime simdi)
        {
            this.gosterilen = gosterilen;
            this.simdi = simdi;

            Text = "Taramaları temizle";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = ShowIcon = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Tasarim.BG;
            ForeColor = Tasarim.TX;
            Font = Tasarim.Metin(9.75f, false);

            Label ust = BelgeEklePenceresi.Etiket("Hangi taramalar çöpe taşınsın?", true, Tasarim.TX);
            ust.Location = new Point(20, 16);
            Controls.Add(ust);

            int y = 44;
            for (int i = 0; i < Gunler.Length; i++)
            {
                int no = i;
                int n = Secilenleri(this.gosterilen, Gunler[i], simdi).Count;
                secenekler[i] = new GelenSecenek(Adlar[i], n.ToString(CultureInfo.InvariantCulture) + " tarama");
                secenekler[i].SetBounds(20, y, 380, 56);
                secenekler[i].Click += delegate { Sec(no); };
                secenekler[i].KeyDown += Tus;
                Controls.Add(secenekler[i]);
                y += 62;
            }

            string not = "Çöp kutusundan geri alınabilir.";
            if (toplam > this.gosterilen.Count)
                not = "Yalnız listede görünen " + this.gosterilen.Count.ToString(CultureInfo.InvariantCulture)
                    + " tarama arasından seçilir (toplam " + toplam.ToString(CultureInfo.InvariantCulture) + "). " + not;
            Label lNot = BelgeEklePenceresi.Etiket(not, false, Tasarim.MU);
            lNot.AutoSize = false;
            lNot.SetBounds(20, y + 4, 380, 36);
            Controls.Add(lNot);
            y += 48;

            SkButon bVazgec = new SkButon();
            bVazgec.Text = "Vazgeç";
            bVazgec.Bicim = DugmeBicimi.Ikincil;
            bVazgec.DialogResult = DialogResult.Cancel;
            bSil = new SkButon();
            bSil.Text = "Çöpe taşı";
            bSil.Bicim = DugmeBicimi.Birincil;
            bSil.Tehlike = true;
            bSil.BackColor = Tasarim.ER;
            bSil.ForeColor = Color.White;
            bSil.Click += delegate { if (Secilenler.Count > 0) DialogResult = DialogResult.OK; };
            bSil.SetBounds(290, y, 110, 32);
            bVazgec.SetBounds(bSil.Left - 8 - 110, y, 110, 32);
            Controls.Add(bVazgec);
            Controls.Add(bSil);
            CancelButton = bVazgec;
            ClientSize = new Size(420, y + 32 + 18);
            Sec(secili);
            ActiveControl = secenekler[secili];
        }

        public List<TaramaKaydi> Secilenler { get { return Secilenleri(gosterilen, Gunler[secili], simdi); } }

        private static List<TaramaKaydi> Secilenleri(List<TaramaKaydi> kayitlar, int gun, DateTime simdi)
        {
            if (gun <= 0) return new List<TaramaKaydi>(kayitlar);
            DateTime sinir = simdi.Date.AddDays(1 - gun);
            return kayitlar.FindAll(delegate(TaramaKaydi k) { return TaramaListesi.Yerel(k.Zaman) < sinir; });
        }

        private void Sec(int i)
        {
            secili = i;
            for (int j = 0; j < secenekler.Length; j++) secenekler[j].Secili = j == i;
            bSil.Enabled = Secilenler.Count > 0;
        }

        private void Tus(object s, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Left) Sec((secili + Gunler.Length - 1) % Gunler.Length);
            else if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Right) Sec((secili + 1) % Gunler.Length);
            else if (e.KeyCode == Keys.Space) Sec(Array.IndexOf(secenekler, s));
            else if (e.KeyCode == Keys.Return) { bSil.PerformClick(); e.Handled = true; return; }
            else return;
            secenekler[secili].Focus();
            e.Handled = true;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Tasarim.KoyuBaslik(this);
        }
    }
}
