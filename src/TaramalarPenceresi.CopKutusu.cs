/*
 * Covers several parts of the scans window: the menu for a multi-item selection on the layout
 * page, the drawing of the drag box, the selection outlines and the page-margin measurements, the
 * right-click menus of the scan list, the single-record delete button, and a timed trash with
 * undo. Deleting moves records into the trash with TaramaDeposu.CopeTasi. Their ids stay in
 * copKimlikleri while copSayaci runs. The status-bar link or the welcome panel's button brings
 * them back through SilmeyiGeriAl, and the timer tick or CopKapat empties the trash for good. When
 * no records remain, a centred welcome panel is built on first need and laid out by hand.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace SeldeTor {
    internal sealed partial class TaramalarPenceresi : Form {
        /// <summary>
        /// The menu is built on the first call and reused after that. Only the remove item's text
        /// changes on each open, so it shows the current count: with 3 selected items it reads
        /// "Baskıdan çıkar (3 belge)". The alignment items pass a short code string to DuzHizala.
        /// </summary>
        private void DuzCokluMenuAc(Point p) {
            if (duzCokluMenu == null) {
                duzCokluMenu = DuzMenuYap();
                DuzCokluMenuOgesi(duzCokluMenu.Items, SayfadaOrtalaMetni, (s, e) => DuzHizala("orta"));
                var kutu = new ToolStripMenuItem("Hizala") { ForeColor = Tasarim.TX };
                DuzCokluMenuOgesi(kutu.DropDownItems, "Sayfanın soluna", (s, e) => DuzHizala("sol"));
                DuzCokluMenuOgesi(kutu.DropDownItems, "Yatayda ortala", (s, e) => DuzHizala("yorta"));
                DuzCokluMenuOgesi(kutu.DropDownItems, "Sayfanın sağına", (s, e) => DuzHizala("sag"));
                kutu.DropDownItems.Add(new ToolStripSeparator());
                DuzCokluMenuOgesi(kutu.DropDownItems, "Sayfanın üstüne", (s, e) => DuzHizala("ust"));
                DuzCokluMenuOgesi(kutu.DropDownItems, "Dikeyde ortala", (s, e) => DuzHizala("dorta"));
                DuzCokluMenuOgesi(kutu.DropDownItems, "Sayfanın altına", (s, e) => DuzHizala("alt"));
                DuzAltMenuBicim(kutu, false);
                duzCokluMenu.Items.Add(kutu);
                DuzCokluMenuOgesi(duzCokluMenu.Items, HizalaDuzenleMetni, (s, e) => DuzDuzenle());
                DuzCokluMenuOgesi(duzCokluMenu.Items, AyniBoyMetni, (s, e) => DuzAyniBoy());
                DuzCokluMenuOgesi(duzCokluMenu.Items, "90° döndür", (s, e) => DuzDondurKomutu());
                duzCokluMenu.Items.Add(new ToolStripSeparator());
                duzCokluCikar = DuzCokluMenuOgesi(duzCokluMenu.Items, "Baskıdan çıkar", (s, e) => DuzCokluBaskidanCikar());
                SayfaMenusunePanoEkle(duzCokluMenu, true);
            }
            duzCokluCikar.Text = "Baskıdan çıkar (" + DuzCokluOgeler().Count.ToString(CultureInfo.InvariantCulture) + " belge)";
            Tasarim.MenuGoster(duzCokluMenu, goruntuleyici, p);
        }
        /// <summary>
        /// Creates a themed item, attaches its click handler and appends it to the given
        /// collection. The item is returned so the caller can keep a reference to it.
        /// </summary>
        private static ToolStripMenuItem DuzCokluMenuOgesi(ToolStripItemCollection l, string metin, EventHandler tik) {
            var i = new ToolStripMenuItem(metin) { ForeColor = Tasarim.TX };
            i.Click += tik;
            l.Add(i);
            return i;
        }
        /// <summary>
        /// The box runs from duzKutuBas to duzKutuSon in page units, scaled by s and shifted by ox,
        /// oy. Min and Abs give the same rectangle whichever way the user dragged.
        /// </summary>
        private void DuzSecimKutusuCiz(Graphics g, float s, float ox, float oy) {
            float x = ox + Math.Min(duzKutuBas.X, duzKutuSon.X) * s, y = oy + Math.Min(duzKutuBas.Y, duzKutuSon.Y) * s;
            float w = Math.Abs(duzKutuSon.X - duzKutuBas.X) * s, h = Math.Abs(duzKutuSon.Y - duzKutuBas.Y) * s;
            // Returns only when both sides are under 2 pixels, so a bare click draws nothing while
            // a thin horizontal or vertical drag is still shown.
            if (w < 2 && h < 2) return;
            using (var sol = new SolidBrush(Tasarim.A(Tasarim.PR, .08f))) g.FillRectangle(sol, x, y, w, h);
            using (var k = new Pen(Tasarim.PR, 1f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash }) g.DrawRectangle(k, x, y, w, h);
        }
        /// <summary>
        /// Draws the snap guides (NaN means no guide on that axis), each selected item's rotated
        /// outline, and a dashed group box 6 pixels outside the group bounds. It then moves the
        /// floating alignment strip next to that box.
        /// </summary>
        private void DuzCokluCiz(Graphics g, float s, float ox, float oy) {
            using (var k = new Pen(Tasarim.AC, 1f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash }) {
                if (!double.IsNaN(duzKilX)) { float x = ox + (float)duzKilX * s; g.DrawLine(k, x, oy, x, oy + GoruntuleyiciHesap.A4Y * s); }
                if (!double.IsNaN(duzKilY)) { float y = oy + (float)duzKilY * s; g.DrawLine(k, ox, y, ox + GoruntuleyiciHesap.A4G * s, y); }
            }
            foreach (var b in duzCoklu) {
                // Each outline is drawn about the item's centre after translating and rotating.
                // Restoring the state in finally stops one item's transform from carrying over to
                // the next.
                var st = g.Save();
                try {
                    g.TranslateTransform(ox + (float)b.OrtaX * s, oy + (float)b.OrtaY * s);
                    g.RotateTransform((float)b.Aci);
                    float fg = (float)b.G * s, fh = (float)b.H * s;
                    using (var k = new Pen(Tasarim.PR, 1.8f)) g.DrawRectangle(k, -fg / 2f, -fh / 2f, fg, fh);
                } finally { g.Restore(st); }
            }
            RectangleF gr = DuzGrupAlani(duzCoklu);
            float gx0 = ox + gr.Left * s, gy0 = oy + gr.Top * s, gx1 = ox + gr.Right * s, gy1 = oy + gr.Bottom * s;
            using (var k = new Pen(Tasarim.A(Tasarim.PR, .85f), 1f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                g.DrawRectangle(k, gx0 - 6, gy0 - 6, gx1 - gx0 + 12, gy1 - gy0 + 12);
            var serit = duzHizaSerit;
            if (serit == null || !serit.Visible) return;
            const int ust = 48;
            // The strip goes 50 pixels above the group box. If that falls within 6 pixels of the
            // 48-pixel top band, it goes 14 pixels below the box, and if that passes the height
            // minus MenuSatiriY it drops to 56. For example, gy0 = 80 gives py = 30, which is
            // under 54, so py becomes gy1 + 14.
            int yuk = goruntuleyici.ClientSize.Height; float py = gy0 - 50; if (py < ust + 6) py = gy1 + 14; if (py > yuk - MenuSatiriY) py = ust + 8;
            // Centred on the group horizontally, but kept between 26 and the client width minus
            // the strip width minus 22.
            float px = Math.Max(26, Math.Min(goruntuleyici.ClientSize.Width - serit.Width - 22, (gx0 + gx1) / 2f - serit.Width / 2f));
            var p = new Point((int)px, (int)py);
            // Assigning only on change avoids moving the control on every paint.
            if (serit.Location != p) serit.Location = p;
        }
        /// <summary>
        /// Draws red dashed lines from the selection's centre out to each page edge, with a
        /// distance label midway along each line. Item coordinates are passed straight to the label
        /// as millimetres, and the page spans A4G by A4Y in the same units.
        /// </summary>
        private void DuzKenarOlcusuCiz(Graphics g, float s, float ox, float oy) {
            var secili = DuzSecilenler();
            if (secili.Count == 0) return;
            RectangleF gr = DuzGrupAlani(secili);
            float mx = gr.Left + gr.Width / 2f, my = gr.Top + gr.Height / 2f;
            float sayfaG = GoruntuleyiciHesap.A4G, sayfaY = GoruntuleyiciHesap.A4Y;
            var renk = Color.FromArgb(230, 214, 69, 69);
            using (var k = new Pen(renk, 1f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash }) {
                g.DrawLine(k, ox, oy + my * s, ox + gr.Left * s, oy + my * s);
                g.DrawLine(k, ox + gr.Right * s, oy + my * s, ox + sayfaG * s, oy + my * s);
                g.DrawLine(k, ox + mx * s, oy, ox + mx * s, oy + gr.Top * s);
                g.DrawLine(k, ox + mx * s, oy + gr.Bottom * s, ox + mx * s, oy + sayfaY * s);
            }
            DuzOlcuEtiketi(g, gr.Left, ox + gr.Left / 2f * s, oy + my * s);
            // The right and bottom gaps are the page size minus the group's far edge. With a 210
            // page width and a right edge at 180, the label reads 30 mm and is centred at 195.
            DuzOlcuEtiketi(g, (sayfaG - gr.Right), ox + (gr.Right + sayfaG) / 2f * s, oy + my * s);
            DuzOlcuEtiketi(g, gr.Top, ox + mx * s, oy + gr.Top / 2f * s);
            DuzOlcuEtiketi(g, (sayfaY - gr.Bottom), ox + mx * s, oy + (gr.Bottom + sayfaY) / 2f * s);
        }
        /// <summary>
        /// A negative gap (the group crosses the edge) is shown as 0. The pill is the text width
        /// plus SbKenar wide and 18 high, and its radius of 9 makes the ends fully round.
        /// </summary>
        private static void DuzOlcuEtiketi(Graphics g, double mm, float x, float y) {
            string t = YerlesimDuzenleyici.Mm(Math.Max(0, mm)) + " mm";
            var font = Tasarim.Metin(8.25f, true);
            var boyut = TextRenderer.MeasureText(t, font);
            var r = new RectangleF(x - (boyut.Width + SbKenar) / 2f, y - 9f, boyut.Width + SbKenar, 18f);
            Tasarim.YuvarlakDoldur(g, r, 9f, Color.FromArgb(235, 214, 69, 69));
            TextRenderer.DrawText(g, t, font, Rectangle.Round(r), Color.White, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        /// <summary>
        /// Builds a new menu for a record. The single-record commands are enabled only when at most
        /// one record is selected and it is this one, and they then follow the state of the
        /// matching toolbar buttons. With several records selected, batch print and PDF replace
        /// them, and TopluOlur decides whether those are enabled.
        /// </summary>
        private void KayitSagTik(TaramaKaydi k, Point ekran) {
            if (kapandi || k == null) return;
            int n = liste.SeciliKayitlar.Count;
            bool tek = n <= 1 && liste.SeciliKayit == k;
            bool yazdir = tek && bYazdir.Enabled;
            bool pdf = tek && bPdf.Enabled;
            bool ekle = tek && EklenebilirMi();
            // "Bu günü temizle" is enabled only while the list's search text is empty.
            bool gunVar = string.IsNullOrEmpty(liste.Arama);
            DateTime gun = TaramaListesi.Yerel(k.Zaman).Date;
            // The id and the day are captured now, so the click handlers act on this record even
            // if the selection changes before a click.
            string kimlik = k.Kimlik;
            var m = SagTikMenusu();
            // Any multi-selection is dropped before showing, so the record opens alone.
            MenuyeEkle(m, -1, "Aç", null, () => { liste.CokluKaldir(); KayitGoster(kimlik); }, null);
            if (n > 1) {
                bool toplu = TopluOlur();
                string sayi = " (" + n + ")";
                MenuyeEkle(m, -1, SecilenleriYazdirMetni + sayi, "Ctrl+P", () => TopluBaslat(false), () => toplu).Enabled = toplu;
                MenuyeEkle(m, -1, TekPdfKaydetMetni + sayi, "Ctrl+S", () => TopluBaslat(true), () => toplu).Enabled = toplu;
            } else {
                MenuyeEkle(m, -1, "Yazdır", "Ctrl+P", () => YazdirBaslat(), () => yazdir).Enabled = yazdir;
                MenuyeEkle(m, -1, "PDF kaydet", "Ctrl+S", () => PdfKaydet(), () => pdf).Enabled = pdf;
            }
            MenuyeEkle(m, -1, "Sayfa ekle…", "JPG, PNG, PDF", () => BilgisayardanSec(null), () => ekle).Enabled = ekle;
            MenuyeEkle(m, -1, YenidenAdlandirMetni, "F2", () => AdVer(Bul(kimlik)), () => tek).Enabled = tek;
            m.Items.Add(new ToolStripSeparator());
            MenuyeEkle(m, -1, n > 1 ? "Seçilenleri sil (" + n + ")" : "Sil", "Delete", () => SilSor(), null).ForeColor = Tasarim.ER;
            var temizle = MenuyeEkle(m, -1, "Bu günü temizle", null, () => GunuTemizle(gun), () => gunVar);
            temizle.Enabled = gunVar;
            temizle.ForeColor = Tasarim.ER;
            m.Show(ekran);
        }
        /// <summary>
        /// Menu for empty list space. "PDF aç…" is enabled unless a PDF job is running, and
        /// clearing today is enabled only if today has records.
        /// </summary>
        private void BosSagTik(Point ekran) {
            if (kapandi) return;
            bool pdf = !pdfIsliyor;
            bool bugun = liste.GunKayitlari(DateTime.Now.Date).Count > 0;
            var m = SagTikMenusu();
            MenuyeEkle(m, -1, "PDF aç…", "Ctrl+O", () => PdfAc(), () => pdf).Enabled = pdf;
            m.Items.Add(new ToolStripSeparator());
            var temizle = MenuyeEkle(m, -1, "Bugünü temizle", null, () => GunuTemizle(DateTime.Now.Date), () => bugun);
            temizle.Enabled = bugun;
            temizle.ForeColor = Tasarim.ER;
            m.Show(ekran);
        }
        /// <summary>
        /// The previous menu is disposed before a new one is made, so at most one is held. CopKapat
        /// disposes the last one.
        /// </summary>
        private ContextMenuStrip SagTikMenusu() {
            if (sagTikMenusu != null) sagTikMenusu.Dispose();
            sagTikMenusu = KoyuMenu();
            return sagTikMenusu;
        }
        /// <summary>
        /// The button starts enabled only when the list exists and has a selected record.
        /// </summary>
        private void BelgeSilKur() {
            bBelgeSil = Dugme(SilBelgeMetni, DugmeBicimi.Ikincil);
            bBelgeSil.Click += (s, e) => BelgeSilSor();
            bBelgeSil.Enabled = liste != null && liste.SeciliKayit != null;
        }
        /// <summary>
        /// Passes the selected record to SilSor. BelgeSilOnayli instead calls SilVeyaSirala
        /// directly and skips it once kapandi is set.
        /// </summary>
        private void BelgeSilSor() {
            var k = liste.SeciliKayit;
            if (k != null) SilSor(new List<TaramaKaydi> { k });
        }
        private void BelgeSilOnayli() {
            var k = liste.SeciliKayit;
            if (k != null && !kapandi) SilVeyaSirala(new List<TaramaKaydi> { k });
        }
        /// <summary>
        /// True only when the given page has items and every item in duzOgeler is on it, that is,
        /// nothing sits on any other page. A null or empty item list, or an empty page, gives
        /// false.
        /// </summary>
        private bool DuzSonDoluSayfa(int sayfa) {
            if (duzOgeler == null || duzOgeler.Count == 0) {
                return false;
            }
            var sayfada = DuzSayfaOgeleri(sayfa);
            if (sayfada == null || sayfada.Count == 0) {
                return false;
            }
            foreach (var o in duzOgeler) {
                if (!sayfada.Contains(o)) {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Adds a hidden undo link in the status bar, styled like lDurum, which must therefore
        /// exist already. Also creates the timer whose tick deletes the trash for good after
        /// CopSuresiMs, and empties any trash already under kok.
        /// </summary>
        private void CopKur() {
            lCopGeriAl = new LinkLabel();
            lCopGeriAl.AutoSize = false;
            lCopGeriAl.Dock = DockStyle.Left;
            lCopGeriAl.TextAlign = ContentAlignment.MiddleLeft;
            lCopGeriAl.Padding = lDurum.Padding;
            lCopGeriAl.Font = lDurum.Font;
            lCopGeriAl.UseMnemonic = false;
            lCopGeriAl.LinkBehavior = LinkBehavior.HoverUnderline;
            lCopGeriAl.TabStop = false;
            lCopGeriAl.Visible = false;
            lCopGeriAl.LinkClicked += (s, e) => SilmeyiGeriAl();
            alt.Controls.Add(lCopGeriAl);
            copSayaci = new Timer();
            copSayaci.Interval = CopSuresiMs;
            copSayaci.Tick += (s, e) => CopuKaliciSil();
            TaramaDeposu.CopuBosalt(kok);
        }
        /// <summary>
        /// Only the latest deletion can be undone. Starting a new one stops the timer, forgets the
        /// old ids and empties the trash on disk before moving the new records. The selected
        /// record's id is saved so undo can reselect it. The method returns the ids TaramaDeposu
        /// actually moved, and the timer starts only if there is at least one.
        /// </summary>
        private List<string> CopeAl(List<string> kimlikler) {
            if (copSayaci != null) copSayaci.Stop();
            copKimlikleri.Clear();
            TaramaDeposu.CopuBosalt(kok);
            copOnceki = liste.SeciliKayit != null ? liste.SeciliKayit.Kimlik : null;
            var kalanlar = TaramaDeposu.CopeTasi(kok, kimlikler);
            copKimlikleri.AddRange(kalanlar);
            if (kalanlar.Count > 0 && copSayaci != null) copSayaci.Start();
            return kalanlar;
        }
        /// <summary>
        /// The link text is "N tarama silindi · " followed by the undo text. The LinkArea starts
        /// after that prefix, so only the undo words are clickable. Because AutoSize is off, the
        /// width is set to the measured text plus the padding plus 8. Without the link, the plain
        /// result goes to lDurum.
        /// </summary>
        private void CopBaglantisiGoster(int n) {
            lDurum.ForeColor = Tasarim.TX2;
            lDurum.Text = lCopGeriAl == null ? SilmeSonucu(n, 0) : "";
            if (lCopGeriAl != null) {
                string on = (n == 1 ? "Tarama silindi" : n + " tarama silindi") + " · ";
                lCopGeriAl.Text = on + CopGeriAlMetni;
                lCopGeriAl.LinkArea = new LinkArea(on.Length, CopGeriAlMetni.Length);
                lCopGeriAl.ForeColor = Tasarim.TX2;
                lCopGeriAl.LinkColor = Tasarim.AC;
                lCopGeriAl.ActiveLinkColor = Tasarim.AC;
                lCopGeriAl.VisitedLinkColor = Tasarim.AC;
                lCopGeriAl.Width = TextRenderer.MeasureText(lCopGeriAl.Text, lCopGeriAl.Font).Width + lCopGeriAl.Padding.Horizontal + 8;
                lCopGeriAl.Visible = true;
            }
            KarsilamaGuncelle();
            GeriYineleYaz();
        }
        private void CopBaglantisiGizle() {
            if (lCopGeriAl != null) lCopGeriAl.Visible = false;
            GeriYineleYaz();
        }
        /// <summary>
        /// Trash undo applies only while there are trashed ids, and the list has focus, editing is
        /// closed, or the editor's own undo history (duzGeri) is empty. So during editing the
        /// layout undo comes first.
        /// </summary>
        private bool CopGeriAlinir() {
            return !kapandi && copKimlikleri.Count > 0
                && (liste.Focused || !DuzenlemeAcik() || duzGeri.Count == 0);
        }
        /// <summary>
        /// The ids are copied and cleared before the restore, so a second click or a timer tick
        /// finds nothing to act on. After reloading, the method reopens the record that was
        /// selected before the delete if it still exists, otherwise the first restored one.
        /// </summary>
        private void SilmeyiGeriAl() {
            if (kapandi || copKimlikleri.Count == 0) return;
            if (copSayaci != null) copSayaci.Stop();
            var adaylar = new List<string>(copKimlikleri);
            copKimlikleri.Clear();
            CopBaglantisiGizle();
            var geri = TaramaDeposu.CoptenGeriAl(kok, adaylar);
            Yenile();
            string acik = copOnceki != null && Bul(copOnceki) != null ? copOnceki
                : geri.Count > 0 ? geri[0] : null;
            if (acik != null) KayitGoster(acik);
            // Success means every candidate came back. A single restored record is named along
            // with its time; a partial restore shows CopGeriAlinamadiMetni in the error colour.
            bool tamam = geri.Count == adaylar.Count;
            TaramaKaydi tek = geri.Count == 1 ? Bul(geri[0]) : null;
            string mesaj = !tamam ? CopGeriAlinamadiMetni
                : tek != null ? KayitAdi(tek) + " " + TaramaListesi.Yerel(tek.Zaman).ToString("HH:mm") + " geri geldi."
                : geri.Count + " tarama geri geldi.";
            Durum(mesaj, tamam ? Tasarim.OK : Tasarim.ER);
            HazirlikIste();
        }
        /// <summary>
        /// Timer tick. Stopping first makes the timer fire once per deletion; the trash is then
        /// emptied and the welcome panel refreshed.
        /// </summary>
        private void CopuKaliciSil() {
            if (copSayaci != null) copSayaci.Stop();
            copKimlikleri.Clear();
            CopBaglantisiGizle();
            TaramaDeposu.CopuBosalt(kok);
            KarsilamaGuncelle();
        }
        /// <summary>
        /// The timer is disposed and set to null, so the null checks in CopeAl and SilmeyiGeriAl
        /// skip it afterwards.
        /// </summary>
        private void CopKapat() {
            if (copSayaci != null) { copSayaci.Stop(); copSayaci.Dispose(); copSayaci = null; }
            copKimlikleri.Clear();
            TaramaDeposu.CopuBosalt(kok);
            if (sagTikMenusu != null) { sagTikMenusu.Dispose(); sagTikMenusu = null; }
        }
        /// <summary>
        /// The welcome panel shows only when tum is empty and is hidden otherwise. While trashed
        /// ids remain, it shows the deleted count and the undo button, and the PDF button drops to
        /// the secondary style.
        /// </summary>
        private void KarsilamaGuncelle() {
            if (kapandi || orta == null) return;
            if (tum.Count > 0) {
                if (karsilama != null) karsilama.Visible = false;
                return;
            }
            if (karsilama == null) KarsilamaKur();
            int n = copKimlikleri.Count;
            karSilindi.Text = n > 0 ? SilmeSonucu(n, 0) : "";
            karSilindi.Visible = n > 0;
            karGeriAl.Visible = n > 0;
            karPdfAc.Bicim = n > 0 ? DugmeBicimi.Ikincil : DugmeBicimi.Birincil;
            karPdfAc.Invalidate();
            KarsilamaRenkleri();
            karsilama.Visible = true;
            karsilama.BringToFront();
            KarsilamaYerlestir();
        }
        /// <summary>
        /// Built once. The Layout handler brings the panel back to the front whenever it is visible
        /// but not at child index 0 of orta.
        /// </summary>
        private void KarsilamaKur() {
            karsilama = new Panel();
            karsilama.Dock = DockStyle.Fill;
            karsilama.Visible = false;
            karBaslik = Etiket(KarsilamaBaslikMetni, 15, Tasarim.TX, true);
            karBaslik.Font = Tasarim.Baslik(15, true);
            karSatir1 = Etiket(KarsilamaSatir1Metni, 10.5f, Tasarim.TX2, false);
            karSatir2 = Etiket(KarsilamaSatir2Metni, 10.5f, Tasarim.TX2, false);
            karSilindi = Etiket("", 10.5f, Tasarim.TX, true);
            foreach (var l in new Label[] { karBaslik, karSatir1, karSatir2, karSilindi })
                l.TextAlign = ContentAlignment.MiddleCenter;
            karGeriAl = Dugme(CopGeriAlMetni, DugmeBicimi.Birincil);
            karGeriAl.Click += (s, e) => SilmeyiGeriAl();
            karPdfAc = Dugme("PDF aç…", DugmeBicimi.Birincil);
            karPdfAc.Click += (s, e) => PdfAc();
            karsilama.Controls.AddRange(new Control[] { karBaslik, karSatir1, karSatir2, karSilindi, karGeriAl, karPdfAc });
            orta.Controls.Add(karsilama);
            karsilama.Resize += (s, e) => KarsilamaYerlestir();
            orta.BackColorChanged += (s, e) => KarsilamaRenkleri();
            orta.Layout += (s, e) => { if (karsilama.Visible && orta.Controls.GetChildIndex(karsilama) != 0) karsilama.BringToFront(); };
        }
        private void KarsilamaRenkleri() {
            if (karsilama == null) return;
            karBaslik.ForeColor = Tasarim.TX;
            karSilindi.ForeColor = Tasarim.TX;
            karSatir1.ForeColor = Tasarim.TX2;
            karSatir2.ForeColor = Tasarim.TX2;
        }
        /// <summary>
        /// The text width is gen − 48, clamped to 120–560, so gen = 400 gives 352. Labels wrap at
        /// that width and take their preferred height, and the deleted line counts only when it has
        /// text. The block is centred vertically, raised by 16 but never above 12. The buttons sit
        /// 22 below it, centred, with undo 10 pixels left of the PDF button.
        /// </summary>
        private void KarsilamaYerlestir() {
            if (karsilama == null) return;
            int gen = karsilama.ClientSize.Width, yuk = karsilama.ClientSize.Height;
            int en = Math.Max(120, Math.Min(560, gen - 48));
            bool cop = karSilindi.Text.Length > 0;
            var satirlar = new Label[] { karBaslik, karSatir1, karSatir2, karSilindi };
            // Gap above each label, in the same order as satirlar.
            var bosluk = new int[] { 0, SbKenar, 4, 18 };
            int toplam = 0;
            for (int i = 0; i < satirlar.Length; i++) {
                if (i == 3 && !cop) continue;
                satirlar[i].MaximumSize = new Size(en, 0);
                satirlar[i].Size = satirlar[i].PreferredSize;
                toplam += bosluk[i] + satirlar[i].Height;
            }
            int dugmeler = karPdfAc.Width + (cop ? karGeriAl.Width + 10 : 0);
            toplam += 22 + karPdfAc.Height;
            int y = Math.Max(12, (yuk - toplam) / 2 - 16);
            for (int i = 0; i < satirlar.Length; i++) {
                if (i == 3 && !cop) continue;
                y += bosluk[i];
                satirlar[i].Location = new Point((gen - satirlar[i].Width) / 2, y);
                y += satirlar[i].Height;
            }
            y += 22;
            int x = (gen - dugmeler) / 2;
            if (cop) { karGeriAl.Location = new Point(x, y); x += karGeriAl.Width + 10; }
            karPdfAc.Location = new Point(x, y);
        }
    }
}
