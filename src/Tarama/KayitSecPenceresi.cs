using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace SeldeTor
{
    internal sealed class KayitSecPenceresi : Form
    {
        private const int SatirH = 46;

        private readonly ListBox liste;
        private readonly SkButon bSec;
        private TaramaKaydi secilen;

        public KayitSecPenceresi(List<TaramaKaydi> kayitlar, string not = null)
        {
            Text = "Taramalardan seç";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = ShowIcon = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Tasarim.BG;
            ForeColor = Tasarim.TX;
            Font = Tasarim.Metin(9.75f, false);

            Label ust = BelgeEklePenceresi.Etiket("Bir tarama seçin", true, Tasarim.TX);
            ust.Location = new Point(20, 16);

            liste = new ListBox();
            liste.DrawMode = DrawMode.OwnerDrawFixed;
            liste.ItemHeight = SatirH;
            liste.IntegralHeight = false;
            liste.BorderStyle = BorderStyle.FixedSingle;
            liste.BackColor = Tasarim.HALKA;
            liste.ForeColor = Tasarim.TX;
            liste.AccessibleName = "Taramalar";
            liste.SetBounds(20, 42, 440, 300);
            foreach (TaramaKaydi k in kayitlar) liste.Items.Add(k);
            liste.DrawItem += SatirCiz;
            liste.SelectedIndexChanged += delegate { bSec.Enabled = liste.SelectedIndex >= 0; };
            liste.DoubleClick += delegate { if (liste.SelectedIndex >= 0) Sec(); };

            int y = 352;
            Label lNot = null;
            if (!string.IsNullOrEmpty(not))
            {
                lNot = BelgeEklePenceresi.Etiket(not, false, Tasarim.MU);
                lNot.AutoSize = false;
                lNot.SetBounds(20, y, 440, 36);
                y += 40;
            }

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
            bSec.SetBounds(350, y, 110, 32);
            bVazgec.SetBounds(bSec.Left - 8 - 110, y, 110, 32);

            Controls.AddRange(new Control[] { ust, liste, bVazgec, bSec });
            if (lNot != null) Controls.Add(lNot);
            AcceptButton = bSec;
            CancelButton = bVazgec;
            ClientSize = new Size(480, y + 32 + 18);
            if (liste.Items.Count > 0) liste.SelectedIndex = 0;
            bSec.Enabled = liste.SelectedIndex >= 0;
            ActiveControl = liste;
        }

        public TaramaKaydi Secilen { get { return secilen; } }

        private void Sec()
        {
            secilen = liste.SelectedItem as TaramaKaydi;
            if (secilen == null) return;
            DialogResult = DialogResult.OK;
        }

        private void SatirCiz(object s, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= liste.Items.Count) return;
            TaramaKaydi k = (TaramaKaydi)liste.Items[e.Index];
            bool secili = (e.State & DrawItemState.Selected) != 0;
            Color zemin = secili ? Tasarim.Kar(Tasarim.PR, Tasarim.HALKA, 0.25f) : Tasarim.HALKA;
            using (SolidBrush f = new SolidBrush(zemin)) e.Graphics.FillRectangle(f, e.Bounds);
            Rectangle r = new Rectangle(e.Bounds.X + 12, e.Bounds.Y + 5, e.Bounds.Width - 24, 20);
            TextFormatFlags bicim = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            TextRenderer.DrawText(e.Graphics, TaramalarPenceresi.KayitAdi(k), Tasarim.Metin(10f, true), r, Tasarim.TX, bicim);
            r.Y += 20;
            string alt = TaramaListesi.Yerel(k.Zaman).ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture)
                + " · " + k.SayfaSayisi.ToString(CultureInfo.InvariantCulture) + " sayfa";
            TextRenderer.DrawText(e.Graphics, alt, Tasarim.Metin(9f, false), r, Tasarim.MU, bicim);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Tasarim.KoyuBaslik(this);
        }
    }
}
