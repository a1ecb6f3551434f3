/*
 * Builds a tray context menu once from actions the caller supplies, then keeps item labels and
 * enabled states in step with application state through Guncelle. The constructor adds the items
 * in a fixed order and keeps references to the five items that Guncelle changes later. Guncelle
 * does nothing when its inputs match those of the last call that changed the menu.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SeldeTor
{
    // Tepsi simgesinin küçük menüsü.
    internal sealed class TepsiMenusu
    {
        public const string TaramalarMetni = "Taramaları aç";

        private readonly ToolStripLabel bas;
        private readonly ToolStripMenuItem tar, yaz, bag, pnl, dst;

        /// <summary>
        /// Joined inputs of the last Guncelle call that changed the menu; it is null until then, so
        /// the first call always applies.
        /// </summary>
        private string sonAnahtar;

        internal TepsiMenusu(ContextMenuStrip menu, Color soluk, Action ac, Action yazDegistir,
            Action telefon, Action panel, Action destek, Action cik, Action taramalar)
        {
            bas = new ToolStripLabel("SeldeTor");
            bas.ForeColor = soluk;
            tar = Madde(TaramalarMetni, taramalar);
            tar.Font = new Font(tar.Font, FontStyle.Bold);
            // Stays hidden until Guncelle is told that scans exist.
            tar.Visible = false;
            yaz = Madde("Yazmayı durdur", yazDegistir);
            bag = Madde("QR Okut / Bağlan", telefon);
            pnl = Madde("Paneli aç", panel);
            dst = Madde("Destek talebi aç", destek);
            menu.Items.Add(bas);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(tar);
            menu.Items.Add(Madde("Aç", ac));
            menu.Items.Add(yaz);
            menu.Items.Add(bag);
            menu.Items.Add(pnl);
            menu.Items.Add(dst);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(Madde("Çıkış", cik));
        }

        private static ToolStripMenuItem Madde(string metin, Action tik)
        {
            // A null action gives an item that does nothing when clicked.
            return new ToolStripMenuItem(metin, null, delegate
            {
                if (tik != null) tik();
            });
        }

        // Durum değişmediyse menüye dokunmaz; değiştiyse true döner.
        internal bool Guncelle(string durum, bool yazmaAcik, bool baglandi, string telefonDugmesi, bool oturumAcik,
            bool taramalarVar, string taramalarTusu)
        {
            // The inputs are joined with newlines into one key, and bools print as True or False,
            // so any change in a flag changes the key; a null string and an empty one give the
            // same key.
            string anahtar = durum + "\n" + yazmaAcik + "\n" + baglandi + "\n" + telefonDugmesi + "\n" + oturumAcik + "\n" + taramalarVar + "\n" + taramalarTusu;
            if (anahtar == sonAnahtar) return false;
            sonAnahtar = anahtar;
            bas.Text = "SeldeTor · " + durum;
            tar.Visible = taramalarVar;
            tar.ShortcutKeyDisplayString = taramalarTusu;
            yaz.Text = yazmaAcik ? "Yazmayı durdur" : "Yazmayı başlat";
            // The writing, phone and panel items work only while connected, and the support item
            // needs an open session.
            yaz.Enabled = baglandi;
            bag.Text = telefonDugmesi;
            bag.Enabled = baglandi;
            pnl.Enabled = baglandi;
            dst.Enabled = oturumAcik;
            return true;
        }
    }
}
