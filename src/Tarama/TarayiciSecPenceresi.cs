using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SeldeTor
{
    internal sealed class TarayiciSecPenceresi : Form
    {
        private readonly string seciliKimlik;
        private readonly ListBox liste;
        private readonly Label lDurum;
        private readonly SkButon bYenile, bSec;
        private TarayiciBilgisi secilen;
        private int surum;

        public TarayiciSecPenceresi(string seciliKimlik)
        {
            this.seciliKimlik = seciliKimlik;

            Text = "Tarayıcı seç";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = ShowIcon = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Tasarim.BG;
            ForeColor = Tasarim.TX;
            Font = Tasarim.Metin(9.75f, false);
            ClientSize = new Size(420, 306);

            Label ust = BelgeEklePenceresi.Etiket("Bu bilgisayardaki tarayıcılar", true, Tasarim.TX);
            ust.Location = new Point(20, 16);

            liste = new ListBox();
            liste.BorderStyle = BorderStyle.FixedSingle;
            liste.BackColor = Tasarim.HALKA;
            liste.ForeColor = Tasarim.TX;
            liste.Font = Tasarim.Metin(10f, false);
            liste.IntegralHeight = false;
            liste.FormattingEnabled = true;
            liste.Format += delegate(object o, ListControlConvertEventArgs e) { e.Value = ((TarayiciBilgisi)e.ListItem).Ad; };
            liste.AccessibleName = "Tarayıcılar";
            liste.SetBounds(20, 42, 380, 170);
            liste.SelectedIndexChanged += delegate { bSec.Enabled = liste.SelectedIndex >= 0; };
            liste.DoubleClick += delegate { Sec(); };

            lDurum = BelgeEklePenceresi.Etiket("", false, Tasarim.MU);
            lDurum.AutoSize = false;
            lDurum.SetBounds(20, 218, 380, 36);

            bYenile = new SkButon();
            bYenile.Text = "Yeniden ara";
            bYenile.Bicim = DugmeBicimi.Ikincil;
            bYenile.Click += delegate { Ara(); };
            bYenile.SetBounds(20, 258, 120, 32);
            SkButon bVazgec = new SkButon();
            bVazgec.Text = "Vazgeç";
            bVazgec.Bicim = DugmeBicimi.Ikincil;
            bVazgec.DialogResult = DialogResult.Cancel;
            bSec = new SkButon();
            bSec.Text = "Seç";
            bSec.Bicim = DugmeBicimi.Birincil;
            bSec.BackColor = Tasarim.PR;
            bSec.ForeColor = Color.White;
            bSec.Click += delegate { Sec(); };
            bSec.SetBounds(290, 258, 110, 32);
            bVazgec.SetBounds(bSec.Left - 8 - 110, 258, 110, 32);

            Controls.AddRange(new Control[] { ust, liste, lDurum, bYenile, bVazgec, bSec });
            AcceptButton = bSec;
            CancelButton = bVazgec;
            bSec.Enabled = false;
        }

        public TarayiciBilgisi Secilen { get { return secilen; } }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Ara();
        }

        private void Ara()
        {
            int s = ++surum;
            liste.Items.Clear();
            bSec.Enabled = false;
            bYenile.Enabled = false;
            lDurum.ForeColor = Tasarim.MU;
            lDurum.Text = "Tarayıcılar aranıyor…";
            Task.Run(delegate
            {
                List<TarayiciBilgisi> bulunan = null;
                string hata = null;
                try { bulunan = BelgeTarayici.Tarayicilar(); }
                catch (Exception ex) { hata = ex.Message; }
                try
                {
                    if (IsDisposed || !IsHandleCreated) return;
                    BeginInvoke((Action)delegate { if (!IsDisposed && s == surum) Bulundu(bulunan, hata); });
                }
                catch (Exception) { }
            });
        }

        private void Bulundu(List<TarayiciBilgisi> bulunan, string hata)
        {
            bYenile.Enabled = true;
            liste.Items.Clear();
            if (bulunan != null) foreach (TarayiciBilgisi t in bulunan) liste.Items.Add(t);
            if (liste.Items.Count == 0)
            {
                lDurum.ForeColor = hata != null ? Tasarim.ER : Tasarim.WA;
                lDurum.Text = hata != null ? "Tarayıcılar aranamadı: " + hata
                    : "Tarayıcı bulunamadı. Tarayıcının açık ve bağlı olduğunu denetleyin.";
                return;
            }
            lDurum.Text = "";
            int sec = 0;
            for (int i = 0; i < liste.Items.Count; i++)
                if (((TarayiciBilgisi)liste.Items[i]).Kimlik == seciliKimlik) { sec = i; break; }
            liste.SelectedIndex = sec;
            liste.Focus();
        }

        private void Sec()
        {
            secilen = liste.SelectedItem as TarayiciBilgisi;
            if (secilen == null) return;
            DialogResult = DialogResult.OK;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Tasarim.KoyuBaslik(this);
        }
    }
}
