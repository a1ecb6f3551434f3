/*
 * Builds the settings-menu entries, the debounced search box, the auto-delete info line and the
 * ready-made template panel of the scans window, and wires their events. Each settings dialog is
 * modal: it returns if kapandi is set before or after ShowDialog, then writes into ayarlar and
 * calls Kaydet. Search text reaches the list through sonSorgu, which AramaSuz reads whenever the
 * list is refilled. Template cards are rebuilt only when the library changes, and their fit counts
 * come from kayitTurleri, which SablonPaneliIcerik fills under a lock. AyarPencereleriKapat undoes
 * the event subscription and the timer that AyarPencereleriKur creates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.IO.Compression;
using System.Threading;
using System.Windows.Forms;
using System.Linq;

namespace SeldeTor
{
    /// <summary>
    /// Son taramalar penceresi.
    /// </summary>
    sealed partial class TaramalarPenceresi : Form
    {
        // ---- Ayarlar penceresi girişleri ----
        // 1. Kayıt menüsü: liste ayarları + yazı ve filigran.
        void AyarPencereleriKur()
        {
            // The second lambda checks that a record is selected and that ListeNo gives it a
            // value, the same precondition ListeAyarlariAc checks again before opening.
            MenuyeEkle(kayitMenusu, 0, "Liste ayarları…", null,
                () => ListeAyarlariAc(), () => { var k = liste.SeciliKayit; return k != null && ListeNo(k).HasValue; });
            MenuyeEkle(kayitMenusu, 1, "Yazı ve filigran…", null,
                () => YaziFiligranPenceresiAc(), () => YaziFiligranAcilir(liste.SeciliKayit));
            // 2. Ayarlar menüsü: yazıcı ayarı ve otomatik silme.
            MenuyeEkle(ayarlarMenusu, -1, "Yazıcı ayarı…", null, () => YaziciAyariAc(), null);
            MenuyeEkle(ayarlarMenusu, -1, "Otomatik silme…", null, () => GizlilikAc(), null);
            // Exposes the text-and-watermark dialog through the YaziFiligranAc delegate, so it can
            // be opened from outside this menu.
            YaziFiligranAc = () => YaziFiligranPenceresiAc();
            BaskiDegisti();
            // ---- Arama kutusu ----
            bosListeMetni = liste.BosMetin;
            // Debounce: every keystroke restarts the timer, so AramaUygula runs only after
            // AramaBekleme ms without typing; the Tick handler stops the timer first so it fires
            // once per pause.
            aramaZamanlayici = new System.Windows.Forms.Timer();
            aramaZamanlayici.Interval = AramaBekleme;
            aramaZamanlayici.Tick += delegate { aramaZamanlayici.Stop(); AramaUygula(); };
            aramaKutusu = new AramaKutusu("Ara: ad, liste, tarih");
            aramaKutusu.Kutu.TextChanged += delegate
            {
                // AyarPencereleriKapat sets the timer to null, and TextChanged can still fire
                // after that, so the handler bails out instead of dereferencing null.
                if (aramaZamanlayici == null) return;
                aramaZamanlayici.Stop();
                // An emptied box is applied at once, without waiting for the pause.
                if (aramaKutusu.Kutu.TextLength == 0) AramaUygula();
                else aramaZamanlayici.Start();
            };
            ust.Controls.Add(aramaKutusu);
            // The same box is also kept as ustAramaKutusu before UstYerlesim lays out the top
            // strip.
            ustAramaKutusu = aramaKutusu;
            UstYerlesim();
            liste.YenidenBas += YenidenBas;
            // ---- Otomatik silme ----
            // Altta küçük bir bilgi satırı durur; tıklanınca ayarı açılır.
            lSilme = new System.Windows.Forms.Label();
            lSilme.AutoSize = false;
            lSilme.Dock = System.Windows.Forms.DockStyle.Bottom;
            lSilme.Height = 34;
            lSilme.Padding = new System.Windows.Forms.Padding(SbKenar, 0, SbKenar, 0);
            lSilme.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            lSilme.BackColor = Tasarim.BG; lSilme.ForeColor = Tasarim.MU;
            lSilme.Font = Tasarim.Metin(8.75f, false);
            lSilme.UseMnemonic = false; lSilme.Cursor = System.Windows.Forms.Cursors.Hand;
            lSilme.AccessibleRole = System.Windows.Forms.AccessibleRole.Link;
            lSilme.MouseEnter += delegate { lSilme.ForeColor = Tasarim.TX2; };
            lSilme.MouseLeave += delegate { lSilme.ForeColor = Tasarim.MU; };
            lSilme.Click += delegate { GizlilikAc(); };
            // Draws a one-pixel separator along the top edge of the info line.
            lSilme.Paint += delegate(object o, System.Windows.Forms.PaintEventArgs pe)
            {
                using (var DK = new System.Drawing.Pen(Tasarim.AYRAC))
                    pe.Graphics.DrawLine(DK, 0, 0, lSilme.Width, 0);
            };
            solSutun.Controls.Add(lSilme);
            SilmeSatiri();
            // Kept in a field so AyarPencereleriKapat can detach it; the deleted count n is
            // ignored, and the refresh goes through Don and is skipped once the window has closed.
            silindiTutucu = delegate(int n)
            {
                Don(delegate
                {
                    if (kapandi) return;
                    Yenile();
                }, delegate { });
            };
            OtomatikSilme.Silindi += silindiTutucu;
        }

        /// <summary>Ayar pencerelerindeki arka plan geri çağrılarını keser.</summary>
        void AyarPencereleriKapat()
        {
            // Detaching here stops OtomatikSilme from calling back into this closed window.
            if (silindiTutucu != null) { OtomatikSilme.Silindi -= silindiTutucu; silindiTutucu = null; }
            if (aramaZamanlayici != null)
            {
                aramaZamanlayici.Stop();
                aramaZamanlayici.Dispose();
                aramaZamanlayici = null;
            }
        }

        /// <summary>Altta bilgi satırı.</summary>
        void SilmeSatiri()
        {
            // The text is derived only from the retention days in ayarlar.SaklamaGun.
            if (lSilme != null) lSilme.Text = TaramaArama.SilmeMetni(ayarlar.SaklamaGun);
        }

        void ListeAyarlariAc()
        {
            // Rechecked here because the menu state can be stale by the time the click arrives.
            var k = liste.SeciliKayit;
            long? no = k == null ? (long?)null : ListeNo(k);
            if (kapandi || k == null || no == null) return;
            var ad = KayitListeAdi(k);
            // The per-list dictionaries are keyed by the invariant-culture number, e.g. list 42
            // becomes "42".
            var anah = no.Value.ToString(CultureInfo.InvariantCulture);
            var paket = ListeBaskisi(k);
            var yazici = ayarlar.ListeYazicisi(no) ?? "";
            using (var dlg = new ListeAyarlariPenceresi(ad, paket, yazici,
                ayarlar.ListeKlasoru(no, ad), k.Ad ?? "", YerelZaman(k.Zaman)))
            {
                // The window may close while the modal dialog is open, so kapandi is checked again
                // after it returns.
                if (dlg.ShowDialog(this) != DialogResult.OK || kapandi) return;
                if (ayarlar.ListeYazicilari == null) ayarlar.ListeYazicilari = new Dictionary<string, string>();
                if (ayarlar.ListeKlasorleri == null) ayarlar.ListeKlasorleri = new Dictionary<string, string>();
                var yeni = dlg.Yazici ?? "";
                // An empty printer removes the override. A non-empty one is stored if an entry
                // already exists or if it differs, ignoring case, from the name the dialog was
                // opened with; choosing that same name with no stored entry leaves the dictionary
                // untouched.
                if (yeni.Length == 0) ayarlar.ListeYazicilari.Remove(anah);
                else if (ayarlar.ListeYazicilari.ContainsKey(anah) || !string.Equals(yeni, yazici, StringComparison.OrdinalIgnoreCase))
                    ayarlar.ListeYazicilari[anah] = yeni;
                var klasor = dlg.Klasor ?? "";
                // A folder that matches Baski.VarsayilanKlasor for this list, ignoring case and
                // trailing slashes or backslashes, is treated as "no override" and its entry is
                // removed, so only real deviations are stored.
                if (klasor.Length == 0 || string.Equals(klasor.TrimEnd('\\', '/'),
                    Baski.VarsayilanKlasor(ad).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                    ayarlar.ListeKlasorleri.Remove(anah);
                else
                    ayarlar.ListeKlasorleri[anah] = klasor;
                ayarlar.Kaydet();
                BaskiPaneliSifirla();
                // Starts from a copy of the list's current print settings and overrides only
                // copies, file name template and watermark on/off; a missing watermark object is
                // created first.
                var ayar = YaziFiligranHesap.Kopya(paket);
                ayar.Nusha = dlg.Nusha;
                ayar.DosyaAdi = dlg.DosyaAdiSablonu;
                if (ayar.Filigran == null) ayar.Filigran = new BaskiFiligran();
                ayar.Filigran.Acik = dlg.FiligranAcik;
                // The print settings are saved separately through the template engine; the success
                // text is ListeAyarlariKaydedildi, with no extra success step.
                ListeBaskisiKaydet(no.Value, ayar, ListeAyarlariKaydedildi, null);
            }
        }

        /// <summary>
        /// Liste ayarlarındaki baskı düzeni belirlenen değerle kaydedilir.
        /// </summary>
        void ListeBaskisiKaydet(long no, BaskiAyari b, string tamamMetni, MethodInvoker basari)
        {
            // With no engine, nothing is saved and an error status is shown.
            var motor = SablonMotoru;
            if (motor == null) { Durum("Liste ayarları kaydedilemedi.", Tasarim.ER); return; }
            // The callback result is handled inside Don, and it is dropped if the window has
            // closed. On failure the engine's message is shown, or a generic one when it is empty.
            motor.BaskiKaydet(no, b, delegate(bool tamam, string hata)
            {
                Don(delegate
                {
                    if (kapandi) return;
                    if (!tamam)
                    {
                        Durum(string.IsNullOrEmpty(hata) ? "Liste ayarları kaydedilemedi." : hata, Tasarim.ER);
                        return;
                    }
                    // basari runs before the panel reset, so whatever it changes is already in
                    // place when the panel redraws.
                    if (basari != null) basari.Invoke();
                    BaskiPaneliSifirla();
                    Durum(tamamMetni, Tasarim.OK);
                }, delegate { });
            });
        }

        // ---- Yazı ve filigran ----

        /// <summary>Düzenleyici için hazır ve en az bir yüzü olan bir baskı gerekir.</summary>
        bool YaziFiligranAcilir(TaramaKaydi k)
        {
            // The editor needs a selected record, no isVar state, a ready print for it and a
            // layout with at least one face.
            return k != null && !isVar && BaskiHazir(k)
                && baski.Yerlesim != null && baski.Yerlesim.Yuzler.Count > 0;
        }

        /// <summary>
        /// Yazı ve filigran düzenleyicisi. İstenirse sonuç liste ayarına da bağlanır.
        /// </summary>
        void YaziFiligranPenceresiAc()
        {
            var k = liste.SeciliKayit;
            if (kapandi || !YaziFiligranAcilir(k)) return;
            var g = baski;
            // Clamps yuzSira into the face range: with 3 faces, yuzSira 5 gives index 2 and -1
            // gives index 0.
            var yuz = g.Yerlesim.Yuzler[Math.Max(0, Math.Min(g.Yerlesim.Yuzler.Count - 1, yuzSira))];
            Action<Graphics> ciz = delegate(Graphics g2)
            {
                // The preview delegate captures the current print g; if baski has been replaced
                // since, it draws nothing. Save/Restore keeps the caller's graphics state, and
                // drawing errors are swallowed so they do not escape into the dialog.
                if (!object.ReferenceEquals(g, baski)) return;
                var durum = g2.Save();
                try
                {
                    try { KopyaYazdirma.YuzCiz(g2, yuz, g.Gorsel, 0f, 0f); }
                    catch (Exception) { }
                }
                finally { g2.Restore(durum); }
            };
            var no = ListeNo(k);
            // no.HasValue tells the dialog whether linking the result to the list can be offered.
            using (var dlg = new YaziFiligranPenceresi(EtkinBaski(k), ciz, ayarlar.HazirYazilar,
                no.HasValue, DateTime.Now))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK || kapandi) return;
                var ayar = dlg.Ayar;
                // The record-level changes are made between AyarAdimi and AyarAdimiBitti.
                AyarAdimi("yazı ve filigran");
                var yazilar = ayar.Yazilar ?? new List<BaskiYazisi>();
                // The texts are stored per record, and that record's layout is marked dirty. The
                // watermark is kept as a copy in panelFiligran, and the dialog's ready texts are
                // saved into the settings.
                kayitYazilari[k.Kimlik] = yazilar;
                DuzenKirli(k.Kimlik);
                panelFiligran = FiligranKopya(ayar.Filigran);
                ayarlar.HazirYazilar = dlg.HazirYazilar;
                ayarlar.Kaydet();
                BaskiDegisti();
                AyarAdimiBitti();
                // Continues only when the user asked to link the result to the list and the record
                // has a list number.
                if (!dlg.ListeyeBagla || !no.HasValue) return;
                // The list-level settings get their own copies of the watermark and of the text
                // list, so they do not share objects with the record-level ones.
                var p = YaziFiligranHesap.Kopya(ListeBaskisi(k));
                p.Filigran = FiligranKopya(ayar.Filigran);
                p.Yazilar = new List<BaskiYazisi>(yazilar);
                // On a successful list save, the record-level texts are removed and the layout is
                // marked dirty again, so the record falls back to the list's settings; the id is
                // captured into a local for that callback.
                var kimlikK = k.Kimlik;
                ListeBaskisiKaydet(no.Value, p, YaziFiligranBaglandi, delegate
                {
                    kayitYazilari.Remove(kimlikK);
                    DuzenKirli(kimlikK);
                });
            }
        }

        /// <summary>Yazıcı (ölçek) ayarı penceresi.</summary>
        void YaziciAyariAc()
        {
            if (kapandi) return;
            var k = liste.SeciliKayit;
            // Preselects the printer configured for the selected record's list, or the default
            // printer when none is set or nothing is selected.
            var yapili = ayarlar.ListeYazicisi(k == null ? (long?)null : ListeNo(k));
            var yazici = string.IsNullOrEmpty(yapili) ? VarsayilanYazici() : yapili;
            using (var dlg = new YaziciAyariPenceresi(yazici ?? ""))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK || kapandi) return;
                // Without a printer name there is nothing to key the scale by, so nothing is
                // saved.
                if (string.IsNullOrEmpty(dlg.YaziciAdi)) return;
                if (ayarlar.YaziciOlcekleri == null)
                    ayarlar.YaziciOlcekleri = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                // The scale is stored per printer name; a new dictionary matches names ignoring
                // case.
                ayarlar.YaziciOlcekleri[dlg.YaziciAdi] = dlg.Olcek;
                ayarlar.Kaydet();
                Durum("Yazıcı ayarlandı: kimlik kağıtta tam 85,6 mm çıkar.", Tasarim.OK);
            }
        }

        /// <summary>"Otomatik silme" penceresi: ne kadar saklansın, hemen silinebilir.</summary>
        void GizlilikAc()
        {
            if (kapandi) return;
            using (var dlg = new GizlilikPenceresi(ayarlar.SaklamaGun))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK || kapandi) return;
                ayarlar.SaklamaGun = dlg.Gun;
                ayarlar.Kaydet();
                SilmeSatiri();
                Durum(TaramaArama.SilmeMetni(dlg.Gun), Tasarim.OK);
                // After saving the new retention, deletion is run at once; any deletion it reports
                // refreshes the list through silindiTutucu.
                OtomatikSilme.SimdiCalistir(ayarlar, kok);
            }
        }

        /// <summary>
        /// With an empty query, the highlight is cleared and the empty-list text saved at setup is
        /// restored, and the list is returned unchanged. Otherwise the query is set as the list's
        /// highlight and the records are filtered.
        /// </summary>
        List<TaramaKaydi> AramaSuz(List<TaramaKaydi> g)
        {
            if (string.IsNullOrEmpty(sonSorgu))
            {
                liste.Arama = null;
                if (bosListeMetni != null) liste.BosMetin = bosListeMetni;
                return g;
            }
            liste.Arama = sonSorgu;
            // Sorguyla boş dönen liste hiç taranmamış listeyle aynı metni göstermemeli.
            liste.BosMetin = "Sonuç yok.";
            return TaramaArama.Suz(g, sonSorgu, false, DateTime.Now);
        }

        /// <summary>
        /// Arama kutusundaki sorguyu listeye uygular; seçili kayıt korunmaya çalışılır.
        /// </summary>
        void AramaUygula()
        {
            if (kapandi || aramaKutusu == null) return;
            // The query is compared after trimming, so "abc " after "abc" does not refill the
            // list.
            var q = aramaKutusu.Kutu.Text.Trim();
            if (q == sonSorgu) return;
            sonSorgu = q;
            // The selected record's id is passed along so the refilled list can keep it selected
            // when it is still visible.
            ListeyiDoldur(liste.SeciliKayit != null ? liste.SeciliKayit.Kimlik : null);
        }

        bool AramadaGorunur(TaramaKaydi k)
        {
            if (string.IsNullOrEmpty(sonSorgu)) return true;
            // A single record is tested by filtering a one-element list with the same query.
            return TaramaArama.Suz(new List<TaramaKaydi> { k }, sonSorgu, false, DateTime.Now).Count > 0;
        }

        /// <summary>Aramayı bırakır; kutu temizlenir.</summary>
        void AramaBirak()
        {
            // sonSorgu is cleared before the box, so the TextChanged that Clear raises reaches
            // AramaUygula with "" equal to sonSorgu and returns without refilling the list.
            sonSorgu = "";
            if (aramaZamanlayici != null) aramaZamanlayici.Stop();
            if (aramaKutusu != null && aramaKutusu.Kutu.TextLength > 0) aramaKutusu.Kutu.Clear();
        }

        /// <summary>
        /// Arama kutusundaki tuşlar: Escape kutuyu temizler, Enter ve aşağı ok aramayı hemen uygulayıp listeye geçer.
        /// </summary>
        bool AramaTusu(TextBoxBase kutu, Keys tus)
        {
            // Returns true only when the key was handled here; keys from other boxes are left
            // alone.
            if (aramaKutusu == null || !object.ReferenceEquals(kutu, aramaKutusu.Kutu)) return false;
            if (tus == Keys.Escape)
            {
                // Boş haldeki escape kapatma yoluna düşürülür.
                if (kutu.TextLength > 0) { kutu.Clear(); return true; }
                return false;
            }
            if (tus == Keys.Enter || tus == Keys.Down)
            {
                // Enter or Down cancels the pending debounce, applies the query now and moves
                // focus to the list.
                if (aramaZamanlayici != null) aramaZamanlayici.Stop();
                AramaUygula();
                liste.Focus();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Listeden gelen istekle kaydı yeniden basar.
        /// </summary>
        void YenidenBas(TaramaKaydi k)
        {
            // Records with IsaretlenecekVar are not reprinted.
            if (kapandi || k == null || k.IsaretlenecekVar) return;
            // The print panel is reset only when the reprinted record is the one shown.
            if (object.ReferenceEquals(liste.SeciliKayit, k)) BaskiPaneliSifirla();
            Yazdir(k.Kimlik);
        }

        /// <summary>
        /// Önizleme sayfasını doğrudan açar. Arama için kutuya örnek bir sorgu yazılır.
        /// </summary>
        internal void OnizlemePenceresiAc(string sayfa)
        {
            if (kapandi) return;
            // For "arama", "Deneme" is typed into the box and applied at once, bypassing the
            // debounce, and the caret is placed at the end.
            if (sayfa == "arama")
            {
                if (aramaKutusu == null) return;
                aramaKutusu.Kutu.Text = "Deneme";
                if (aramaZamanlayici != null) aramaZamanlayici.Stop();
                AramaUygula();
                aramaKutusu.Kutu.Focus();
                aramaKutusu.Kutu.Select(aramaKutusu.Kutu.TextLength, 0);
                return;
            }
            // Other pages open through BeginInvoke, after the current message is handled, and
            // kapandi is checked again then; unknown page names do nothing.
            BeginInvoke(new MethodInvoker(delegate
            {
                if (kapandi) return;
                if (sayfa == "yazifiligran") YaziFiligranPenceresi.OnizlemeAc(this);
                else if (sayfa == "listeayarlari") ListeAyarlariPenceresi.OnizlemeAc(this);
                else if (sayfa == "yaziciayari") YaziciAyariPenceresi.OnizlemeAc(this);
                else if (sayfa == "gizlilik") GizlilikPenceresi.OnizlemeAc(this);
            }));
        }

        // ---- Hazır şablonlar ----

        void SablonPaneliKur()
        {
            // The starting height of 74 is replaced by SablonBolumuBoyu once the contents are
            // known.
            sablonBolumu = new Panel();
            sablonBolumu.Dock = DockStyle.Bottom;
            sablonBolumu.Height = 74;
            sablonBolumu.BackColor = Tasarim.BG;
            sablonBolumu.Paint += delegate(object o, PaintEventArgs pe)
            {
                using (var DK = new Pen(Tasarim.AYRAC))
                    pe.Graphics.DrawLine(DK, 0, 0, sablonBolumu.Width, 0);
            };
            // Solda başlık, sağda kitaplık bağlantısı.
            lSablonlarB = SagBolumBasligi(SablonlarBaslikMetni);
            lKitaplik = Etiket(KitaplikBaglantiMetni, 9f, Tasarim.AC, false);
            lKitaplik.Cursor = Cursors.Hand;
            lKitaplik.AccessibleRole = AccessibleRole.Link;
            lKitaplik.MouseEnter += delegate { lKitaplik.ForeColor = Tasarim.TX; };
            lKitaplik.MouseLeave += delegate { lKitaplik.ForeColor = Tasarim.AC; };
            lKitaplik.Click += delegate { SablonlariAc(); };
            bDagit = new SkButon();
            bDagit.Bicim = DugmeBicimi.Dolu; bDagit.TabStop = false; bDagit.Yaricap = 7f; bDagit.SimgeAdi = "dagit";
            bDagit.Font = Tasarim.Metin(9f, true);
            bDagit.Text = DagitMetni; bDagit.AccessibleName = DagitMetni;
            bDagit.Height = SbLejantH;
            bDagit.Width = Tasarim.Olc(DagitMetni, bDagit.Font) + 35;
            // Template id 0 is the value DagitOlur and SablonPaneliUygulanan treat as the
            // distributed layout, so the button selects it only while DagitOlur allows.
            bDagit.Click += delegate { if (DagitOlur()) SablonSec(0); };
            lSablonBos = Etiket("", 9f, Tasarim.MU, false); lSablonBos.AutoSize = false; lSablonBos.Visible = false;
            sablonKabi = new OdaklaKaymayanPanel();
            sablonKabi.BackColor = Tasarim.BG;
            // Yatay kaydırma kapalı; yalnız dikey taşma kalsın.
            sablonKabi.HorizontalScroll.Maximum = 0;
            sablonKabi.HorizontalScroll.Enabled = false;
            sablonKabi.HorizontalScroll.Visible = false;
            sablonKabi.AutoScroll = true;
            // The dark theme needs the control's handle, so it is applied when the handle is
            // created.
            sablonKabi.HandleCreated += delegate { BelgeGoruntuleyici.KoyuTema(sablonKabi); };
            sablonLejanti = new SablonLejanti();
            sablonBolumu.Controls.AddRange(new Control[] { lSablonlarB, bDagit, lKitaplik,
                lSablonBos, sablonKabi, sablonLejanti });
            // Sets the distribute button's initial look before the panel is shown.
            DagitDugmeleri();
            sablonBolumu.Resize += delegate { SablonBolumuYerlesim(); };
            // The panel refreshes when its handle is created and whenever the selection changes;
            // the enabled state follows bSablonSecici.
            sablonBolumu.HandleCreated += delegate { SablonPaneliYenile(); };
            solSutun.Controls.Add(sablonBolumu);
            solSutun.Resize += delegate { SablonBolumuBoyu(); };
            liste.SecimDegisti += delegate { SablonPaneliYenile(); };
            bSablonSecici.EnabledChanged += delegate { SablonPaneliEtkinlik(); };
        }

        /// <summary>
        /// Taramanın içeriğinden öğe türlerini ve işaretli yüz sayılarını çıkarıp kaydeder;
        /// şablon kartlarındaki uyum buna göre hesaplanır.
        /// </summary>
        void SablonPaneliIcerik(string kimlik, TaramaIcerigi ic)
        {
            // Records with no id or no items leave the cache unchanged.
            if (kimlik == null || ic == null || ic.Ogeler == null) return;
            var ot = new OgeTurleri();
            HashSet<int> cik = null;
            // The record's removed-item set is copied under the kayitOgeFiltreleri lock, so the
            // copy can be used after the lock is released.
            lock (kayitOgeFiltreleri)
            {
                HashSet<int> kayitli;
                if (kayitCikarilan.TryGetValue(kimlik, out kayitli) && kayitli.Count > 0)
                    cik = new HashSet<int>(kayitli);
            }
            // atla runs parallel to ic.Ogeler, so i has to advance for every item, skipped ones
            // included.
            var atla = KopyaCikti.TumuCikarilmis(ic.Ogeler, cik);
            var i = -1;
            foreach (var t in ic.Ogeler)
            {
                i++;
                if (atla[i]) continue;
                // Any type other than "kimlik" or "kart" counts as "belge".
                var tur = t.Tur == "kimlik" || t.Tur == "kart" ? t.Tur : "belge";
                var sayi = 0; var arka = false;
                if (t.Sayfalar != null) foreach (var s in t.Sayfalar)
                    if (s.Isaretli) { if (s.Rol == "arka" || sayi > 0) arka = true; sayi++; }
                ot.Turler.Add(tur);
                // Faces: a belge counts its marked pages (3 marked gives 3, none gives 0, and it
                // is still added), a kimlik is always 2, and a kart is 2 when two-sided and
                // otherwise 1.
                ot.Yuzler.Add(tur == "belge" ? sayi : tur == "kimlik" || arka ? 2 : 1);
            }
            lock (kayitTurleri)
            {
                // The cache is capped by clearing it entirely once it holds more than 250 records.
                if (kayitTurleri.Count > 250) kayitTurleri.Clear();
                kayitTurleri[kimlik] = ot;
            }
        }

        void SablonPaneliYenile()
        {
            if (sablonBolumu == null || kapandi) return;
            var kitap = HazirListeler.Kitaplik();
            // Kartlar yalnız şablonlar gerçekten değiştiyse yeniden kurulur.
            var ayni = kitap.Count == sablonKartlari.Count;
            for (int i = 0; ayni && i < kitap.Count; i++) ayni = AyniSablon(kitap[i], sablonKartlari[i].Kaynak);
            if (!ayni) SablonKartlariniKur(kitap);
            else for (int i = 0; i < kitap.Count; i++) sablonKartlari[i].Kaynak = kitap[i];
            var bos = "";
            // With an empty library, the text shows the load error, the loading notice or the
            // no-templates text, in that order of precedence.
            if (kitap.Count == 0)
            {
                var hata = HazirListeler.SonHata;
                bos = hata != null ? SablonlarPenceresi.AlinamadiMetni(hata)
                    : !HazirListeler.Yuklendi ? "Şablonlar yükleniyor…" : SablonYokMetni;
            }
            // The height is recomputed only when the cards were rebuilt or the empty text changed.
            var boyDegisir = !ayni || lSablonBos.Text != bos;
            lSablonBos.Text = bos;
            var secili = liste.SeciliKayit;
            OgeTurleri tur = null;
            if (secili != null)
                lock (kayitTurleri) kayitTurleri.TryGetValue(secili.Kimlik, out tur);
            var ana = SablonPaneliUygulanan(secili);
            foreach (var kart in sablonKartlari)
            {
                var s = kart.Kaynak.Sablon;
                var n = Sablon.YerSayisi(s);
                // With known types the card shows "filled/total", e.g. "2/3" plus YerDolarMetni,
                // and is marked full only when total > 0 and every place is filled; without types
                // it shows just the place count.
                if (tur != null)
                {
                    var dolu = Sablon.DolanYerSayisi(s, tur.Turler, tur.Yuzler);
                    kart.UyumYaz(dolu + "/" + n + YerDolarMetni, n > 0 && dolu == n);
                }
                else kart.UyumYaz(n + YerMetni, false);
                kart.Uygulandi = kart.Kaynak.Id == ana;
            }
            SablonPaneliEtkinlik();
            if (boyDegisir) SablonBolumuBoyu();
        }

        static bool AyniSablon(KitaplikSablonu a, KitaplikSablonu b)
        {
            if (ReferenceEquals(a, b)) return true;
            // Two templates match when both are non-null and have the same id, name and Imza
            // signature.
            return a != null && b != null && a.Id == b.Id && a.Ad == b.Ad && Imza(a.Sablon) == Imza(b.Sablon);
        }

        void SablonKartlariniKur(List<KitaplikSablonu> kitaplik)
        {
            // Old cards lose their tooltip, are removed and disposed; the scroll position is reset
            // before the new cards are added.
            sablonKabi.SuspendLayout();
            foreach (var eski in sablonKartlari)
            {
                if (ipucu != null) ipucu.SetToolTip(eski, null);
                sablonKabi.Controls.Remove(eski);
                eski.Dispose();
            }
            sablonKartlari.Clear();
            sablonKabi.AutoScrollPosition = new Point(0, 0);
            foreach (var k in kitaplik)
            {
                var kart = new SablonKarti(k);
                // The id is copied into a per-iteration local, so each card's handler selects its
                // own template.
                long id = k.Id;
                kart.Secildi += delegate { SablonSec(id); };
                if (ipucu != null) ipucu.SetToolTip(kart, (k.Ad ?? "") + SablonKartIpucuMetni);
                sablonKartlari.Add(kart);
                sablonKabi.Controls.Add(kart);
            }
            // No layout pass is forced here; positioning is left to SablonBolumuBoyu and
            // SablonBolumuYerlesim.
            sablonKabi.ResumeLayout(false);
        }

        /// <summary>
        /// Seçili kayda uygulanan şablonun kimliği; elle düzenlenmiş yerleşimde ya da bilinmiyorsa -1.
        /// </summary>
        long SablonPaneliUygulanan(TaramaKaydi k)
        {
            // The order is: a record with its own layout gives -1, a recorded template gives its
            // id, and a ready, unmarked record with a print gives sonSablonId, or 0 when
            // sonSablonAdi is null; anything else is -1.
            if (k == null) return -1;
            lock (kayitYerlesimi) { if (kayitYerlesimi.ContainsKey(k.Kimlik)) return -1; }
            lock (kayitSablonu) { long old; if (kayitSablonu.TryGetValue(k.Kimlik, out old)) return old; }
            if (!k.IsaretlenecekVar && HazirMi(k) && baski != null)
                return sonSablonAdi == null ? 0 : sonSablonId;
            return -1;
        }

        /// <summary>Şablon kartları yalnız kaydetme mümkünken etkindir.</summary>
        void SablonPaneliEtkinlik()
        {
            if (sablonBolumu == null) return;
            // Cards are enabled only while bSablonSecici is enabled and a record is selected.
            var iyi = bSablonSecici != null && bSablonSecici.Enabled && liste.SeciliKayit != null;
            foreach (var kart in sablonKartlari)
                if (kart.Enabled != iyi) kart.Enabled = iyi;
            DagitDugmeleri();
        }

        /// <summary>Dağıtma, seçili kayıt kaydedilebilir ve henüz dağıtılmamışken olur.</summary>
        bool DagitOlur()
        {
            // Distribution is allowed only when the record's applied template is not 0, so an
            // already distributed record disables the button.
            return liste != null && bSablonSecici != null && bSablonSecici.Enabled && liste.SeciliKayit != null
                && SablonPaneliUygulanan(liste.SeciliKayit) != 0;
        }

        /// <summary>Dağıt düğmelerinin görünüşünü ve ipuçlarını günceller.</summary>
        void DagitDugmeleri()
        {
            dagitEtkin = DagitOlur();
            // The "disabled" hint is used only when the other conditions hold and distribution is
            // blocked because the record is already distributed; all other cases get DagitIpucu.
            var ipucuM = dagitEtkin || liste == null || liste.SeciliKayit == null
                || bSablonSecici == null || !bSablonSecici.Enabled ? DagitIpucu : DagitKapaliIpucu;
            if (bDagit != null)
            {
                // Both colors blend with the background: 16% accent when active, 5% contrast when
                // passive.
                bDagit.BackColor = dagitEtkin ? Tasarim.Kar(Tasarim.AC, Tasarim.BG, 0.16f)
                    : Tasarim.Kar(Tasarim.KONTRAST, Tasarim.BG, 0.05f);
                bDagit.ForeColor = dagitEtkin ? Tasarim.AC : Tasarim.MU;
                bDagit.Pasif = !dagitEtkin;
                bDagit.Invalidate();
                if (ipucu != null) ipucu.SetToolTip(bDagit, ipucuM);
            }
            // The page distribute button, when present, shares the same passive state and hint
            // with a prefix.
            if (bDagitSayfa != null)
            {
                bDagitSayfa.Pasif = !dagitEtkin;
                if (ipucu != null) ipucu.SetToolTip(bDagitSayfa, "Sayfalara dağıt. " + ipucuM);
            }
        }

        /// <summary>Başlık satırı sığmıyorsa dağıt düğmesi alta iner.</summary>
        bool DagitAltta()
        {
            var gen = sablonBolumu.ClientSize.Width;
            // Adds margins, title width, button and link widths and two 8-pixel gaps; if the total
            // exceeds the panel's client width, the button drops to a second row and SbBaslik
            // grows from 34 to 68.
            return SbKenar + Tasarim.Olc(lSablonlarB.Text, lSablonlarB.Font) + 8 + bDagit.Width + 8 + lKitaplik.Width + SbKenar > gen;
        }

        /// <summary>Panelin başlık satırı yüksekliği.</summary>
        int SbBaslik => sablonBolumu == null || !DagitAltta() ? 34 : 68;

        /// <summary>
        /// Şablon bölümünün yüksekliğini içeriğe göre ayarlar; sol sütunun belli bir oranını aşmaz.
        /// </summary>
        void SablonBolumuBoyu()
        {
            if (sablonBolumu == null) return;
            var n = sablonKartlari.Count;
            var baslik = SbBaslik;
            var istenen = baslik + (n > 0 ? SablonIcerikYuksekligi(n) + 6 + SbLejantH
                : SablonBosYuksekligi() + 10);
            // The height is capped at a share of the left column but never below header + legend +
            // 60; e.g. a 34 header, a 400 desired height and a 300 share give 300.
            var tavan = Math.Max(baslik + SbLejantH + 60,
                (int)(solSutun.ClientSize.Height * SbEnCokOran));
            var yeni = Math.Min(istenen, tavan);
            // An unchanged height raises no Resize, so the layout is run directly instead.
            if (sablonBolumu.Height != yeni) sablonBolumu.Height = yeni;
            else SablonBolumuYerlesim();
        }

        /// <summary>Kartlar iki sütunda dizilir.</summary>
        static int SablonIcerikYuksekligi(int n)
        {
            // Rows are n/2 rounded up: 5 cards give 3 rows, so 3 card heights plus 2 gaps of 8.
            var satir = (n + 1) / 2;
            return satir * SablonKarti.Yukseklik() + (satir - 1) * 8;
        }

        int SablonBosYuksekligi()
        {
            // The empty text is measured with word wrap at the panel width minus 24, but never
            // narrower than 60.
            var gen = Math.Max(60, sablonBolumu.ClientSize.Width - 24);
            return TextRenderer.MeasureText(lSablonBos.Text ?? "", lSablonBos.Font,
                new Size(gen, 0), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + 4;
        }
    }
}
