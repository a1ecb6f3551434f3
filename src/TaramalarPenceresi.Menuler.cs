using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SeldeTor
{
    internal sealed partial class TaramalarPenceresi
    {
        private sealed partial class KutuSuzgeci
        {
            public SigdirOge oge;
            public int sayfa;
        }

        private ContextMenuStrip UstMenu(string baslik, bool isaretli)
        {
            ContextMenuStrip m = AcilirMenu(isaretli);
            ToolStripMenuItem ust = new ToolStripMenuItem(baslik);
            ust.ForeColor = Tasarim.TX;
            ust.DropDown = m;
            menuCubugu.Items.Add(ust);
            return m;
        }

        private ContextMenuStrip AcilirMenu(bool isaretli)
        {
            ContextMenuStrip m = KoyuMenu();
            m.ShowCheckMargin = isaretli;
            m.Opening += delegate { MenuDurumu(m); };
            menuAcilirlari.Add(m);
            return m;
        }

        private ContextMenuStrip AltMenu(ContextMenuStrip ust, string metin, Func<bool> etkin, bool isaretli,
                                         Action<ContextMenuStrip> doldur)
        {
            ContextMenuStrip alt = AcilirMenu(isaretli);
            ToolStripMenuItem o = MenuOgesi(metin, null);
            o.DropDown = alt;
            if (etkin != null) menuKosullari[o] = etkin;
            ust.Items.Add(o);
            if (doldur == null) return alt;
            doldur(alt);
            alt.Opening += delegate
            {
                foreach (ToolStripItem eski in KalanOgeler(alt))
                {
                    menuKosullari.Remove(eski);
                    ToolStripMenuItem mi = eski as ToolStripMenuItem;
                    if (mi != null) menuIsaretleri.Remove(mi);
                    eski.Dispose();
                }
                alt.Items.Clear();
                doldur(alt);
                MenuDurumu(alt);
            };
            return alt;
        }

        private void MenuDurumu(ToolStripDropDown m)
        {
            foreach (ToolStripItem o in m.Items)
            {
                Func<bool> kosul;
                if (menuKosullari.TryGetValue(o, out kosul)) o.Enabled = kosul();
                ToolStripMenuItem mi = o as ToolStripMenuItem;
                if (mi != null && menuIsaretleri.TryGetValue(mi, out kosul)) mi.Checked = kosul();
            }
        }

        private ToolStripItem Al(ContextMenuStrip menu, string metin)
        {
            if (menu == null) return null;
            foreach (ToolStripItem o in menu.Items)
            {
                if (o.Text != null && o.Text.StartsWith(metin, StringComparison.Ordinal))
                {
                    menu.Items.Remove(o);
                    return o;
                }
            }
            return null;
        }

        private void Tasi(ToolStripItem oge, ContextMenuStrip hedef)
        {
            if (oge == null || hedef == null) return;
            if (oge.Owner != null) oge.Owner.Items.Remove(oge);
            hedef.Items.Add(oge);
        }

        private IEnumerable<ToolStripItem> KalanOgeler(ContextMenuStrip menu)
        {
            List<ToolStripItem> l = new List<ToolStripItem>();
            if (menu == null) return l;
            foreach (ToolStripItem o in menu.Items) l.Add(o);
            return l;
        }

        private void Isaretle(ToolStripMenuItem o, Func<bool> isaretli)
        {
            if (o == null || isaretli == null) return;
            menuIsaretleri[o] = isaretli;
            o.Checked = isaretli();
        }

        private void DuzenMenusu(ContextMenuStrip d)
        {
            MenuyeEkle(d, -1, "Geri al", "Ctrl+Z", () =>
            {
                if (MdKomut("geriAl")) return;
                if (CopGeriAlinir()) SilmeyiGeriAl();
                else DuzGeriAl();
            }, () => mdAcik || CopGeriAlinir() || (DuzenlemeAcik() && duzGeri.Count > 0));
            MenuyeEkle(d, -1, "Yinele", "Ctrl+Y", () => { if (!MdKomut("yinele")) DuzYinele(); },
                () => mdAcik || (DuzenlemeAcik() && duzIleri.Count > 0));
            d.Items.Add(new ToolStripSeparator());
            MenuyeEkle(d, -1, KesMetni, "Ctrl+X", () => { if (!MdKomut("kes")) SayfaKes(); }, () => mdAcik || SayfaKopyalanir());
            MenuyeEkle(d, -1, KopyalaMetni, "Ctrl+C", () => { if (!MdKomut("kopyala")) SayfaKopyala(); }, () => mdAcik || SayfaKopyalanir());
            MenuyeEkle(d, -1, YapistirMetni, "Ctrl+V", () => { if (!MdKomut("yapistir")) YapistirKomutu(); }, () => mdAcik || YapistirOlur());
            d.Items.Add(new ToolStripSeparator());
        }

        private void GorunumMenusu(ContextMenuStrip g)
        {
            SekmeMenusuEkle(g);
            g.Items.Add(new ToolStripSeparator());
            AltMenu(g, "Tema", null, true, TemaOgeleri);
        }

        private void AraclarMenusu(ContextMenuStrip a)
        {
            MenuyeEkle(a, -1, "Kırp", "K", () => KirpmaAc("kimlik"),
                () => liste.SeciliKayit != null && goruntuleyici.Visible && goruntuleyici.KirpVar);
            MenuyeEkle(a, -1, "Alan seç…", null, () => AlanSecAc(), () => bAlanSec != null && bAlanSec.Enabled);
            MenuyeEkle(a, -1, MdMenuMetni, "Ctrl+E", () => MetinDuzenleyiciAc(), MdOlur);
            a.Items.Add(new ToolStripSeparator());
        }

        private void YardimMenusu(ContextMenuStrip y)
        {
            MenuyeEkle(y, -1, "SeldeTor yardım merkezi", "F1",
                () => Tarayici.Ac(Tarayici.YardimAdresi(ayarlar.SunucuAdresi)), null);
            MenuyeEkle(y, -1, "Klavye kısayolları", null, () => KisayollariGoster(), null);
            MenuyeEkle(y, -1, "Destek talebi aç…", null,
                () => { if (DestekAcIstegi != null) DestekAcIstegi(); }, () => DestekAcIstegi != null);
            y.Items.Add(new ToolStripSeparator());
            MenuyeEkle(y, -1, "SeldeTor hakkında", null, () => HakkindaGoster(), null);
        }

        private void CozunurlukAltMenusu(ContextMenuStrip m)
        {
            int foto = KayitFotoDpi();
            for (int i = 0; i < PdfCozunurluk.Secenekler.Length; i++)
            {
                int dpi = PdfCozunurluk.Secenekler[i];
                Isaretle(MenuyeEkle(m, -1, PdfCozunurluk.SecenekMetni(dpi, TahminBoyutu(i), foto), null,
                    () => CozunurlukSec(dpi), null),
                    () => PdfCozunurluk.Duzelt(ayarlar.PdfCozunurluk) == dpi);
            }
        }

        private void YeniBelgeAltMenusu(ContextMenuStrip m)
        {
            MenuyeEkle(m, -1, BosBelgeMenuMetni, null, () => YeniBos(), null).ToolTipText = BosBelgeIpucu;
            MenuyeEkle(m, -1, "Telefonla çek", null, () => YeniTelefonla(), () => !YeniCekVar());
            MenuyeEkle(m, -1, "Bilgisayardan seç", "JPG, PNG, PDF", () => YeniBilgisayardan(), null);
            MenuyeEkle(m, -1, "Taramalardan ekle", null, () => YeniTaramalardan(), () => tum.Count > 0)
                .ToolTipText = KopyaIpucu;
            MenuyeEkle(m, -1, TarayicidanMetni, TarayiciIpucu(), () => YeniTarayicidan(), () => !taraniyor);
            m.Items.Add(new ToolStripSeparator());
            MenuyeEkle(m, -1, TarayiciSecMetni, null, () => TarayiciSec(), null);
        }

        private bool MenuTusu(Keys tus)
        {
            if (SekmeTusu(tus)) return true;
            switch (mdAcik ? Keys.None : tus & ~Keys.Shift)
            {
                case Keys.Control | Keys.Oemplus: case Keys.Control | Keys.Add: goruntuleyici.ZoomAdimla(1); return true;
                case Keys.Control | Keys.OemMinus: case Keys.Control | Keys.Subtract: goruntuleyici.ZoomAdimla(-1); return true;
                case Keys.Control | Keys.D0: case Keys.Control | Keys.NumPad0: goruntuleyici.Zoom = 100; return true;
            }
            if (menuCubugu == null) return false;
            string ad = tus == Keys.F1 ? "F1"
                : tus == (Keys.Control | Keys.O) ? "Ctrl+O"
                : tus == (Keys.Control | Keys.S) ? "Ctrl+S" : null;
            if (ad == null) return false;
            ToolStripMenuItem o = KisayolOgesi(menuCubugu.Items, ad);
            if (o == null) return false;
            Func<bool> kosul;
            if (menuKosullari.TryGetValue(o, out kosul) && !kosul()) return true;
            o.PerformClick();
            return true;
        }

        private static ToolStripMenuItem KisayolOgesi(ToolStripItemCollection ogeler, string ad)
        {
            foreach (ToolStripItem o in ogeler)
            {
                ToolStripMenuItem mi = o as ToolStripMenuItem;
                if (mi == null) continue;
                if (mi.ShortcutKeyDisplayString == ad && !mi.HasDropDownItems) return mi;
                if (!mi.HasDropDownItems) continue;
                ToolStripMenuItem alt = KisayolOgesi(mi.DropDownItems, ad);
                if (alt != null) return alt;
            }
            return null;
        }

        private void MenuSatiriYerlesim()
        {
            if (menuSatiri == null || menuCubugu == null) return;
            int h = menuSatiri.ClientSize.Height;
            menuCubugu.Location = new Point(0, Math.Max(0, (h - menuCubugu.Height) / 2));
            int x = menuSatiri.ClientSize.Width - SagKenar;
            if (bTema != null && bTema.Parent == menuSatiri)
            {
                x -= bTema.Width;
                bTema.Location = new Point(x, (h - bTema.Height) / 2);
                x -= 8;
            }
            if (ustAramaKutusu != null && ustAramaKutusu.Parent == menuSatiri)
            {
                int w = Math.Max(120, Math.Min(AramaGenislik, x - menuCubugu.Right - 16));
                ustAramaKutusu.Bounds = new Rectangle(x - w, (h - ustAramaKutusu.Height) / 2, w, ustAramaKutusu.Height);
            }
        }

        private int MenuSayfasi()
        {
            return duzSecili != null ? duzSecili.Sayfa : duzSayfa >= 0 ? duzSayfa : goruntuleyici.GecerliSayfa;
        }

        public void OnizlemeAlanSec()
        {
            if (kapandi || tum.Count == 0) return;
            KayitSec(tum[0].Kimlik, false);
            AlanSecZamani z = new AlanSecZamani();
            z.pencere = this;
            z.kalan = 80;
            z.zaman = new Timer();
            z.zaman.Interval = 150;
            z.zaman.Tick += z.Tik;
            z.zaman.Start();
        }

        private void MetinDuzenleyiciyiHazirdaAc(TaramaKaydi k)
        {
            if (kapandi || k == null || liste.SeciliKayit != k) return;
            MetinDuzenleyiciZamani z = new MetinDuzenleyiciZamani();
            z.pencere = this;
            z.z = new Timer();
            z.z.Interval = 200;
            z.z.Tick += z.Tik;
            z.z.Start();
        }

        private void DosyaYaz(string yol, bool gecici, Func<string, byte[]> uret)
        {
            string ara = gecici ? yol + ".tmp" : yol;
            try
            {
                File.WriteAllBytes(ara, uret(Path.GetFileName(yol)));
                if (!gecici) return;
                if (File.Exists(yol)) File.Replace(ara, yol, null);
                else File.Move(ara, yol);
            }
            catch (Exception x)
            {
                try { if (File.Exists(ara)) File.Delete(ara); }
                catch (Exception) { }
                Don(delegate
                {
                    isVar = false;
                    DonusumBitti();
                    Durum("Kaydedilemedi: " + KisaNeden(x), Tasarim.ER);
                    Dugmeler();
                }, delegate { });
                throw;
            }
        }

        private void KlasoruAc(string klasor)
        {
            if (string.IsNullOrEmpty(klasor)) return;
            try
            {
                Process p = Process.Start("explorer.exe", "\"" + klasor + "\"");
                if (p != null) p.Dispose();
            }
            catch (Exception x)
            {
                Durum("Klasör açılamadı: " + KisaNeden(x), Tasarim.ER);
            }
        }
    }
}
