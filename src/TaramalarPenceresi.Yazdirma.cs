/*
 * Shows the selected saved scan, prepares its print output in the background, and prints it, saves
 * it as PDF, estimates PDF sizes or deletes scans. One flag, isVar, marks a background job in
 * flight, and yazdiriliyor tells a print job apart from a preparation. The hazir* fields record
 * which record, filter, darkness and cleanup setting the current baski was built with. A print
 * asked for during preparation waits in yazdirBekleyen, and deletes asked for during any job wait
 * in silinecekler. Each Task.Run hands its result back through Don with a UI continuation and a
 * second cleanup delegate. Finished jobs call HazirlikIste again, so deferred preparation and
 * pending prints continue from there.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SeldeTor
{
    /// <summary>Kayıtlı taramalar: listeden bir taramayı seç, önizleyip aynısını yazdır.</summary>
    internal sealed partial class TaramalarPenceresi : Form
    {
        /// <summary>
        /// Does nothing once the window is closed; a null text is shown as an empty string in the
        /// OK style.
        /// </summary>
        public void DurumYaz(string metin) { if (!this.kapandi) this.Durum(metin ?? "", Tasarim.OK); }

        // ---- modele unsurlar -----------------------------------------------

        /// <summary>Kimliği verilen taramayı seçer; gerekirse süzgeci ve aramayı bırakır.
        /// Tarama bulunamazsa false döner.</summary>
        private bool KayitSec(string kimlik, bool sekmesiz)
        {
            // Returns false when the window is closed or the id is null or empty.
            if (this.kapandi || string.IsNullOrEmpty(kimlik)) return false;
            // HazirlikIste returns early while no handle exists, so the handle is forced here
            // before the selection triggers preparation.
            if (!this.IsHandleCreated) this.CreateHandle();
            TaramaKaydi k = this.Bul(kimlik);
            // A record missing from the in-memory list causes one reload via Yenile and a second
            // search before the method gives up.
            if (k == null)
            {
                this.Yenile();
                k = this.Bul(kimlik);
            }
            if (k == null) return false;
            // When the current type filter hides the record, the filter is dropped and its control
            // is refilled with no selection, so the record can appear in the list.
            if (!SuzgecteMi(k, this.suzgec))
            {
                this.suzgec = null;
                this.suzgecler.Doldur(this.tum, null);
            }
            // The search is cleared for the same reason when it would hide the record.
            if (!this.AramadaGorunur(k)) this.AramaBirak();
            // sekmesizSecim holds only while ListeyiDoldur runs; the finally resets it even on an
            // exception, so later selections are not affected.
            this.sekmesizSecim = sekmesiz;
            try { this.ListeyiDoldur(kimlik); }
            finally { this.sekmesizSecim = false; }
            return true;
        }

        /// <summary>
        /// Linear search of tum by Kimlik; returns the first match or null.
        /// </summary>
        private TaramaKaydi Bul(string kimlik)
        {
            foreach (TaramaKaydi k in this.tum) if (k.Kimlik == kimlik) return k;
            return null;
        }

        /// <summary>
        /// Counts records in tum that pass SuzgecteMi for the given type.
        /// </summary>
        private int Say(string tur)
        {
            int n = 0;
            foreach (TaramaKaydi k in this.tum) if (SuzgecteMi(k, tur)) n++;
            return n;
        }

        /// <summary>
        /// A null id to keep falls back to SekmeHesap.Depo.Etkin; the rows pass the type filter,
        /// then AramaSuz, then refresh buttons, preview and welcome view.
        /// </summary>
        private void ListeyiDoldur(string korunacak)
        {
            if (korunacak == null) korunacak = SekmeHesap.Depo.Etkin;
            List<TaramaKaydi> gorunen = new List<TaramaKaydi>();
            foreach (TaramaKaydi k in this.tum)
            {
                if (SuzgecteMi(k, this.suzgec)) gorunen.Add(k);
            }
            this.liste.Doldur(this.AramaSuz(gorunen), korunacak);
            this.Dugmeler();
            this.OnizlemeGuncelle();
            this.KarsilamaGuncelle();
        }

        /// <summary>
        /// The per-record output settings are swapped here. The old pair is saved under
        /// ciktiAyariKimlik before the new record's pair is loaded. Example: A uses filter "x" and
        /// darkness 2, and the user switches to B, which has no entry. A's pair is stored and B
        /// starts at null/0. Switching back to A restores "x"/2.
        /// </summary>
        private void SecimDegisti()
        {
            this.KirpmaBirak();
            this.SekmeGorunumuSakla();
            // When SekmeyeAc returns false, the method stops before any output settings change.
            if (!this.SekmeyeAc()) return;
            this.DuzenOku(this.liste.SeciliKayit);
            this.MetinSecimDegisti();
            // Stores the settings of the record that was selected until now, keyed by its id.
            if (this.ciktiAyariKimlik != null)
                this.kayitCiktiAyari[this.ciktiAyariKimlik] = new KeyValuePair<string, int>(this.filtreSecimi, this.koyuluk);
            TaramaKaydi k = this.liste.SeciliKayit;
            KeyValuePair<string, int> oge;
            if (k != null && this.kayitCiktiAyari.TryGetValue(k.Kimlik, out oge))
            {
                this.filtreSecimi = oge.Key;
                this.koyuluk = oge.Value;
            }
            else
            {
                this.filtreSecimi = null;
                this.koyuluk = 0;
            }
            // Remembers which record the current filtreSecimi/koyuluk belong to, for the next
            // swap.
            this.ciktiAyariKimlik = k != null ? k.Kimlik : null;
            this.KoyulukDugmeleri();
            this.yuzSira = 0;
            this.FiltreDugmeleri();
            this.HazirlikIste();
            this.Dugmeler();
            this.OnizlemeGuncelle();
        }

        // ---- Türet --------------------------------------------------------

        private string EtkinFiltre(TaramaKaydi k)
        {
            // An explicit user choice wins. Otherwise the record's stored filter is used, and
            // "orijinal" when that is empty.
            if (this.filtreSecimi != null) return this.filtreSecimi;
            return !string.IsNullOrEmpty(k.Filtre) ? k.Filtre : "orijinal";
        }

        private bool HazirMi(TaramaKaydi k)
        {
            // The prepared output counts only if all four inputs match those it was built with;
            // changing any one of them makes it stale and forces new preparation.
            return k != null && this.hazirKimlik == k.Kimlik && this.hazirFiltre == this.EtkinFiltre(k) && this.hazirKoyuluk == this.koyuluk
                && this.hazirTemizle == this.TemizleAcik(k);
        }

        // ---- çıktı düzeni --------------------------------------------------

        private void FiltreSec(string kod)
        {
            if (this.liste.SeciliKayit == null) return;
            // A settings step is logged only when the chosen code differs from the filter now in
            // effect.
            if (kod != this.EtkinFiltre(this.liste.SeciliKayit)) AyarAdimi("filtre: " + FiltreAdi(kod));
            this.filtreSecimi = kod;
            this.FiltreDugmeleri();
            this.HazirlikIste();
            this.OnizlemeGuncelle();
        }

        private void YuzGit(int d)
        {
            if (this.goruntuleyici == null || !this.goruntuleyici.Visible || this.goruntuleyici.SayfaSayisi < 2) return;
            // Clamps to the valid page range. Example: 5 pages, current 3, d = +4 gives min(4, 7)
            // = 4; d = -10 gives max(0, -7) = 0.
            int hedef = Math.Max(0, Math.Min(this.goruntuleyici.SayfaSayisi - 1, this.goruntuleyici.GecerliSayfa + d));
            if (hedef != this.goruntuleyici.GecerliSayfa) this.goruntuleyici.SayfayaGit(hedef);
        }

        private void HazirlikIste()
        {
            // Ignored while a job runs; since each finished job calls HazirlikIste again, the
            // request is picked up then.
            if (this.kapandi || !this.IsHandleCreated || this.isVar) return;
            // When TopluBekleyeniBaslat returns true, this call ends here.
            if (this.TopluBekleyeniBaslat()) return;
            TaramaKaydi k = this.liste.SeciliKayit;
            // With nothing selected, the prepared output is released and forgotten, so HazirMi
            // fails for every record.
            if (k == null)
            {
                this.BaskiBirak();
                this.hazirKimlik = null;
                this.hazirFiltre = null;
                this.OnizlemeGuncelle();
                this.Dugmeler();
                return;
            }
            this.DuzenOku(k);
            // Already prepared for the current settings: only a pending print and BekleyenDonusum
            // are run.
            if (this.HazirMi(k))
            {
                this.BekleyeniYazdir();
                this.BekleyenDonusum();
                return;
            }
            this.BaskiBirak();
            // Inputs are copied to locals so the background task uses the values from this moment,
            // even if the selection or settings change meanwhile.
            string kimlik = k.Kimlik;
            string klasor = k.Klasor;
            string filtre = this.EtkinFiltre(k);
            int koyu = this.koyuluk;
            bool temizle = this.TemizleAcik(k);
            // isVar is set before the task starts so no second preparation or print can begin in
            // parallel.
            this.isVar = true;
            this.OnizlemeGuncelle();
            this.Dugmeler();
            Task.Run(delegate
            {
                KopyaBaskisi b = null;
                Exception hata = null;
                try
                {
                    TaramaIcerigi icerik = KopyaCikti.Oku(klasor);
                    this.ListeNoKaydet(kimlik, icerik);
                    b = this.SablonluHazirla(icerik, kimlik, filtre, KoyulukParlakligi(koyu), temizle);
                }
                catch (Exception ex)
                {
                    hata = ex;
                    if (b != null) b.Dispose();
                    b = null;
                }
                // On the UI thread, the result is stored and darkness and cleanup are recorded for
                // HazirMi. The second delegate only disposes the prepared output, so it is not
                // kept when Don takes that path.
                this.Don(delegate { this.hazirKoyuluk = koyu; this.hazirTemizle = temizle; this.KartliKaydet(kimlik, b); this.HazirlikBitti(kimlik, filtre, b, hata); this.TemizleDugmesi(); }, delegate { if (b != null) b.Dispose(); });
            });
        }

        private void HazirlikBitti(string kimlik, string filtre, KopyaBaskisi b, Exception hata)
        {
            this.isVar = false;
            this.IsKartiHazirlikBitti();
            // If the window closed while preparing, the new output and any held output are
            // released and nothing else is updated.
            if (this.kapandi) { if (b != null) b.Dispose(); this.BaskiBirak(); this.BayatBirak(); return; }
            this.baski = b;
            // The id and filter are stored even when preparation failed and baski is null. HazirMi
            // then succeeds, so HazirlikIste does not retry in a loop, and YazdirBaslat reports
            // the failure instead.
            this.hazirKimlik = kimlik;
            this.hazirFiltre = filtre;
            if (hata != null)
            {
                // A print waiting for this record is dropped, because there is nothing to print.
                if (this.yazdirBekleyen == kimlik) this.yazdirBekleyen = null;
                this.Durum("Önizleme hazırlanamadı: " + KisaNeden(hata), Tasarim.ER);
            }
            this.OnizlemeGuncelle();
            this.Dugmeler();
            // Starts preparation for a record selected while this job ran, or runs a print that is
            // waiting.
            this.HazirlikIste();
        }

        private void BekleyeniYazdir()
        {
            TaramaKaydi k = this.liste.SeciliKayit;
            if (this.yazdirBekleyen == null) return;
            // A pending print is honoured only while the same record is still selected; otherwise
            // it is discarded.
            if (k == null || k.Kimlik != this.yazdirBekleyen) { this.yazdirBekleyen = null; return; }
            // Cleared before printing so the same request cannot fire twice.
            this.yazdirBekleyen = null;
            if (this.baski != null) this.YazdirBaslat();
        }

        private void YazdirBaslat()
        {
            TaramaKaydi k = this.liste.SeciliKayit;
            if (k == null || this.kapandi || k.IsaretlenecekVar) return;
            // During preparation the request is remembered for later; during printing it is not
            // queued.
            if (this.isVar) { if (!this.yazdiriliyor) this.yazdirBekleyen = k.Kimlik; return; }   // arka plan yazdırma/hazırlık sürüyorsa sırayla
            // Not yet prepared for the current settings: the request is remembered and preparation
            // is started, and BekleyeniYazdir resumes it when done.
            if (!this.HazirMi(k)) { this.yazdirBekleyen = k.Kimlik; this.HazirlikIste(); return; }
            if (this.baski == null) { this.Durum("Yazdırılamadı: önizleme hazırlanamadı", Tasarim.ER); return; }
            // An empty output gives a warning instead of a print.
            if (BaskiBos(this.baski)) { this.Durum(TaramalarPenceresi.BosBelgeMetni, Tasarim.WA); return; }
            if (this.baski.Isaretlenecek) return;
            if (BaskiBos(this.baski)) { this.Durum(TaramalarPenceresi.BosBelgeMetni, Tasarim.WA); return; }
            // The printer comes from the settings for this record's list number; an empty name
            // means the default printer.
            string yazici = ayarlar.ListeYazicisi(this.ListeNo(k));
            // Unless silent printing is on, the print dialog opens on that printer; Cancel aborts
            // and the chosen printer replaces the stored one.
            if (!ayarlar.KopyaSessiz)
            {
                using (PrintDialog dlg = new PrintDialog())
                {
                    dlg.UseEXDialog = true;
                    dlg.AllowSomePages = false;
                    dlg.AllowSelection = false;
                    dlg.AllowPrintToFile = false;
                    PrinterSettings ps = new PrinterSettings();
                    if (!string.IsNullOrEmpty(yazici)) ps.PrinterName = yazici;
                    dlg.PrinterSettings = ps;
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    yazici = dlg.PrinterSettings.PrinterName;
                }
            }
            // Copies, overlay layer and printer scale are kept in fields, and IsBas copies them
            // into locals for each job.
            BaskiAyari baski = EtkinBaski(k);
            this.isNusha = baski.Nusha;
            this.isKatman = BaskiCizim.Duzen(baski, DateTime.Now);
            this.isOlcek = this.ayarlar.YaziciOlcegi(string.IsNullOrEmpty(yazici) ? VarsayilanYazici() : yazici);
            // The plan splits the pages into jobs, and each entry of Isler is a list of page
            // indices printed as one PrintDocument. A plan with no jobs prints nothing.
            YazdirmaPlani plan = KopyaYazdirma.Planla(this.baski.Yerlesim, KopyaYazdirma.CiftYuzBasarMi(yazici), ayarlar.ArkaliOnlu);
            if (plan.Isler.Count == 0) return;
            this.IsBas(k, this.baski, yazici, plan, 0);
        }

        /// <summary>Taramayı arka planda yazdır. Çift yüzde arka yüzler ayrı bir işte
        /// basılır; bitince durumu bildir.</summary>
        private void IsBas(TaramaKaydi k, KopyaBaskisi b, string yazici, YazdirmaPlani plan, int sira)
        {
            this.isVar = true;
            // yazdiriliyor separates printing from preparation for YazdirBaslat, the PDF size
            // estimate and the deferred-delete message.
            this.yazdiriliyor = true;
            this.Durum("Yazdırılıyor…", Tasarim.TX2);
            this.Dugmeler();
            // Değerler durum değişikliğine (liste seçimi/filtre) takılmasın diye yakalanır.
            List<int> yuzler = plan.Isler[sira];
            int nusha = this.isNusha;
            BaskiKatmani katman = this.isKatman;
            double olcek = this.isOlcek;
            Task.Run(delegate
            {
                Exception hata = null;
                try
                {
                    // Falls back to "SeldeTor" as the document title when the output has no title.
                    PrintDocument belge = KopyaYazdirma.BelgeHazirla(yazici, b.Yerlesim, yuzler, b.Gorsel, plan.CiftYuz, string.IsNullOrEmpty(b.Baslik) ? "SeldeTor" : b.Baslik, nusha, katman, olcek);
                    // The using disposes the PrintDocument once Print returns or throws.
                    using (belge) belge.Print();
                }
                catch (Exception ex) { hata = ex; }
                // The result goes to IsBitti on the UI thread; the other delegate releases the
                // output only if the window has closed.
                this.Don(delegate { this.IsBitti(k, b, yazici, plan, sira, hata); }, delegate { if (this.kapandi) this.BaskiBirak(); });
            });
        }

        /// <summary>
        /// Chains the jobs of a plan. Example with two jobs: job 0 succeeds, 0 + 1 &lt; 2, so the
        /// user is asked (when the paper must be turned) and job 1 starts. After job 1, 2 &lt; 2 is
        /// false and success is reported. An error in job 0 skips the back pages and reports the
        /// error.
        /// </summary>
        private void IsBitti(TaramaKaydi k, KopyaBaskisi b, string yazici, YazdirmaPlani plan, int sira, Exception hata)
        {
            if (this.kapandi) { this.isVar = false; this.yazdiriliyor = false; this.BaskiBirak(); return; }
            if (hata == null && sira + 1 < plan.Isler.Count)
            {
                // Arka yüzler: kâğıdı ters taktır, onayla, basmayı sürdür.
                bool devam = !plan.CevirmeGerekir || OnayPenceresi.Sor(this, "Arka yüzler", "Kağıdı çevirip yazıcıya geri takın", "Arka yüzleri bas", "Vazgeç");
                // kapandi is checked again because the window can close while the modal
                // confirmation is open.
                if (devam && !this.kapandi)
                {
                    this.IsBas(k, b, yazici, plan, sira + 1);
                    return;
                }
                this.isVar = false; this.yazdiriliyor = false;
                this.Durum("Arka yüzler basılmadı.", Tasarim.WA);
            }
            else
            {
                this.isVar = false; this.yazdiriliyor = false;
                if (hata != null)
                {
                    this.Durum("Yazdırılamadı: " + KisaNeden(hata), Tasarim.ER);
                }
                else
                {
                    this.Durum(YazdirildiMetni(k, b, this.isNusha), Tasarim.OK);
                    // Only a fully completed print is recorded through DurumuIsle with the number
                    // of copies.
                    this.DurumuIsle(k, true, this.isNusha);
                }
            }
            this.Dugmeler();
            // Now that isVar is clear, any preparation that was deferred during printing can
            // start.
            this.HazirlikIste();
        }

        // ---- PDF ------------------------------------------------------------

        private void PdfKaydet() { this.PdfKaydet(false); }

        private void PdfKaydet(bool eposta)
        {
            TaramalarPenceresi.KayitHedefi hedef;
            BaskiKatmani katman;
            TaramaKaydi k = this.liste.SeciliKayit;
            // Returns silently unless the selected record has a prepared, non-empty output that
            // needs no marking and no job is running.
            if (k == null || this.isVar || !this.HazirMi(k) || this.baski == null || k.IsaretlenecekVar || this.baski.Isaretlenecek || BaskiBos(this.baski)) return;
            // The target and the overlay are resolved on the UI thread first; a failure is shown
            // both as status and as a notification.
            try { hedef = this.KayitYolu(k, "pdf"); katman = BaskiCizim.Duzen(this.EtkinBaski(k), DateTime.Now); }
            catch (Exception ex) { this.Durum("PDF kaydedilemedi: " + KisaNeden(ex), Tasarim.ER); this.Bildir("PDF kaydedilemedi", KisaNeden(ex), null, true); return; }
            // The output is captured so the task keeps working on it even if baski changes
            // meanwhile.
            KopyaBaskisi o = this.baski;
            this.isVar = true;
            int dpi = PdfCozunurluk.Duzelt(this.ayarlar.PdfCozunurluk);
            // bayt and pdfSinir are written by the task and read in the UI continuation after it.
            long bayt = 0;
            int pdfSinir = 0;
            this.Durum("PDF hazırlanıyor…", Tasarim.TX2);
            this.Ilerleme("PDF hazırlanıyor…");
            this.Dugmeler();
            Task.Run(delegate
            {
                Exception hata = null;
                string yol = null;
                // The PDF is built in memory with progress reports. The path is taken from
                // hedef.Yol() only afterwards, and the file is written in one call.
                try { byte[] veri = KopyaCikti.Pdf(o, null, katman, dpi, (i, n) => this.PdfIlerleme(i, n), out pdfSinir); yol = hedef.Yol(); File.WriteAllBytes(yol, veri); bayt = veri.LongLength; }
                catch (Exception ex) { hata = ex; }
                this.Don(delegate
                {
                    this.isVar = false;
                    if (this.kapandi) { this.BaskiBirak(); return; }
                    // On success, shows path, size and resolution-limit note, then either opens
                    // e-mail with the file or goes through the open-after-save step.
                    if (hata == null) { this.Durum("PDF kaydedildi: " + KisaYol(yol) + " · " + PdfCozunurluk.Boyut(bayt) + PdfCozunurluk.SinirNotu(dpi, pdfSinir), Tasarim.OK); this.Bildir("PDF kaydedildi", Path.GetFileName(yol) + " · " + PdfCozunurluk.Boyut(bayt) + PdfCozunurluk.SinirNotu(dpi, pdfSinir), yol, false); this.DurumuIsle(k, false, 0); if (eposta) this.EpostaAc(yol); else this.KaydedinceAcIste(yol); }
                    else { this.Durum("PDF kaydedilemedi: " + KisaNeden(hata), Tasarim.ER); this.Bildir("PDF kaydedilemedi", KisaNeden(hata), null, true); }
                    this.Dugmeler();
                    this.HazirlikIste();
                }, delegate { if (this.kapandi) this.BaskiBirak(); });
            });
        }

        // ---- PDF çözünürlüğü ----------------------------------------------

        private void CozunurlukKur()
        {
            // The stored resolution is normalised once at setup, so later reads start from a valid
            // option.
            ayarlar.PdfCozunurluk = PdfCozunurluk.Duzelt(ayarlar.PdfCozunurluk);
            this.lCozunurluk = Etiket("Çözünürlük", 9f, Tasarim.MU, false);
            this.lCozunurluk.AutoSize = false;
            this.lFotoNotu = Etiket("", 8.5f, Tasarim.MU, false);
            this.lFotoNotu.AutoSize = false;
            this.lFotoNotu.Visible = false;

            this.bCozunurluk = Dugme("", DugmeBicimi.Ikincil);
            this.bCozunurluk.Click += (a, b) => this.CozunurlukMenusu();
            this.cozunurlukMenu = new ContextMenuStrip();
            this.cozunurlukMenu.Renderer = new MenuCubuguCizici();

            this.sag.Controls.Add(this.lCozunurluk);
            this.sag.Controls.Add(this.lFotoNotu);
            this.sag.Controls.Add(this.bCozunurluk);
            this.CozunurlukMetni();

            // PDF boyut tahmini zamanlayıcısı.
            this.tahminZamanlayici = new System.Windows.Forms.Timer();
            // Checked every 300 ms; PdfTahminDenetle waits for the signature to stay unchanged for
            // 400 ms before starting an estimate.
            this.tahminZamanlayici.Interval = 300;
            this.tahminZamanlayici.Tick += (a, b) => this.PdfTahminDenetle();
            this.tahminZamanlayici.Start();
            this.GoruntuleyiciGorunumuKur();
        }

        /// <summary>
        /// Stacks label, button and optional note from y and returns the next free y. Example: y =
        /// 100 gives label 100–118, button 120–152, y = 160. A note measuring 30 px goes at 156
        /// with height 32, giving y = 192.
        /// </summary>
        private int CozunurlukYerlesim(int x, int w, int y)
        {
            if (this.bCozunurluk == null) return y;
            this.lCozunurluk.Bounds = new Rectangle(x, y, w, 18);
            this.bCozunurluk.Bounds = new Rectangle(x, y + 20, w, 32);
            y += 60;
            // Foto notu yalnız metni varsa yer kaplar.
            if (this.lFotoNotu.Text.Length > 0)
            {
                int gh = TextRenderer.MeasureText(this.lFotoNotu.Text, this.lFotoNotu.Font, new Size(w, 0), TextFormatFlags.WordBreak).Height;
                this.lFotoNotu.Bounds = new Rectangle(x, y - 4, w, gh + 2);
                y += gh + 2;
            }
            return y;
        }

        private void CozunurlukMenusu()
        {
            // Rebuilt on every opening so each entry shows the latest size estimate.
            this.cozunurlukMenu.Items.Clear();
            int simdiki = PdfCozunurluk.Duzelt(ayarlar.PdfCozunurluk);
            int foto = this.KayitFotoDpi();
            for (int i = 0; i < PdfCozunurluk.Secenekler.Length; ++i)
            {
                // dpi is declared inside the loop, so each item's click handler captures its own
                // value.
                int dpi = PdfCozunurluk.Secenekler[i];
                ToolStripMenuItem oge = MenuOgesi(PdfCozunurluk.SecenekMetni(dpi, this.TahminBoyutu(i), foto), null);
                oge.Checked = (dpi == simdiki);
                oge.Click += (a, b) => this.CozunurlukSec(dpi);
                this.cozunurlukMenu.Items.Add(oge);
            }
            Tasarim.MenuGoster(this.cozunurlukMenu, this.bCozunurluk, new Point(0, this.bCozunurluk.Height));
        }

        private void CozunurlukSec(int dpi)
        {
            ayarlar.PdfCozunurluk = PdfCozunurluk.Duzelt(dpi);
            // A failed save is ignored; the new resolution still applies in memory.
            try { ayarlar.Kaydet(); } catch (Exception) { }
            this.CozunurlukMetni();
        }

        private long TahminBoyutu(int i)
        {
            // Returns -1 when nothing is observed or the estimate failed for the current
            // signature. It returns the estimated size when the estimate matches the current
            // signature and i is in range, and 0 otherwise.
            if (this.tahminIzlenen == null || this.tahminIzlenen == this.tahminHatali) return -1;
            if (this.tahminIzlenen == this.tahminImza && this.tahminBoyutlari != null && i >= 0 && i < this.tahminBoyutlari.Length) return this.tahminBoyutlari[i];
            return 0;
        }

        private void CozunurlukMetni()
        {
            if (this.bCozunurluk == null) return;
            int g = PdfCozunurluk.Duzelt(ayarlar.PdfCozunurluk);
            int foto = this.KayitFotoDpi();
            // Array.IndexOf gives -1 for a value not in Secenekler, and TahminBoyutu then returns
            // 0 or -1, never a size.
            this.bCozunurluk.Text = PdfCozunurluk.SecenekMetni(g, this.TahminBoyutu(Array.IndexOf(PdfCozunurluk.Secenekler, g))) + " ▾";
            this.bCozunurluk.Invalidate();
            string fotoNotu = PdfCozunurluk.FotoNotu(g, foto);
            // Eski önizleme gösterilirken foto notu korunur.
            if (foto == 0 && this.BayatGosteriliyor()) fotoNotu = this.lFotoNotu.Text;
            if (this.lFotoNotu.Text != fotoNotu)
            {
                this.lFotoNotu.Text = fotoNotu;
                this.lFotoNotu.Visible = fotoNotu.Length > 0;
                this.SagYerlesim();
            }
            // While the menu is open its item texts are refreshed in place; Math.Min guards
            // against an item count that differs from the options.
            if (!this.cozunurlukMenu.Visible) return;
            int n = Math.Min(this.cozunurlukMenu.Items.Count, PdfCozunurluk.Secenekler.Length);
            for (int i = 0; i < n; ++i)
                this.cozunurlukMenu.Items[i].Text = PdfCozunurluk.SecenekMetni(PdfCozunurluk.Secenekler[i], this.TahminBoyutu(i), foto);
        }

        private int KayitFotoDpi()
        {
            // Gives 0 when no signature is observed and when FotoDpi throws.
            if (this.tahminIzlenen == null) return 0;
            try { return KopyaCikti.FotoDpi(this.baski); }
            catch (Exception) { return 0; }
        }

        // İşçi iş parçacığından çağrılır; ilerlemeyi arayüz iş parçacığında yazar.
        private void PdfIlerleme(int i, int n)
        {
            // The progress text uses invariant digits, e.g. "3/10". The second delegate does
            // nothing.
            this.Don(delegate
            {
                if (this.kapandi) return;
                string m = "PDF hazırlanıyor… " + i.ToString(CultureInfo.InvariantCulture) + "/" + n.ToString(CultureInfo.InvariantCulture);
                this.Durum(m, Tasarim.TX2);
                this.Ilerleme(m);
            }, () => { });
        }

        private string PdfTahminImzasi()
        {
            TaramaKaydi k = this.liste.SeciliKayit;
            KopyaBaskisi snp = this.baski;
            // Null means no estimate is possible: no selection, no or stale output, no layout, or
            // marking needed.
            if (k == null || snp == null || snp.Isaretlenecek || snp.Yerlesim == null || k.IsaretlenecekVar || !this.HazirMi(k)) return null;
            CultureInfo ci = CultureInfo.InvariantCulture;
            StringBuilder sb = new StringBuilder();
            // RuntimeHelpers.GetHashCode is identity-based, so a newly built output changes the
            // signature even when its contents match.
            sb.Append(RuntimeHelpers.GetHashCode(snp));
            if (this.onizlemeKatmani != null)
                foreach (KatmanOgesi oe in this.onizlemeKatmani.Ogeler)
                {
                    KatmanYazi ey = oe as KatmanYazi;
                    // Text overlay items add their text and size; other items add only their type
                    // name.
                    sb.Append('|').Append(ey == null ? oe.GetType().Name : ey.Metin + "@" + ey.BoyMm.ToString("R", ci));
                }
            foreach (SigdirYuz y in snp.Yerlesim.Yuzler)
            {
                sb.Append('/');
                foreach (SigdirYerlesim ys in y.Yerlesimler)
                {
                    Image gorsel = snp.Gorsel != null ? snp.Gorsel(ys) : null;
                    // Each placement adds image identity, position, size and angle. "R" keeps
                    // values round-trippable, so any change in geometry changes the string.
                    sb.Append(gorsel == null ? 0 : RuntimeHelpers.GetHashCode(gorsel)).Append(':')
                      .Append(ys.XMm.ToString("R", ci)).Append(',').Append(ys.YMm.ToString("R", ci)).Append(',')
                      .Append(ys.GenislikMm.ToString("R", ci)).Append(',').Append(ys.YukseklikMm.ToString("R", ci)).Append(',')
                      .Append(ys.Aci.ToString("R", ci)).Append(';');
                }
            }
            return sb.ToString();
        }

        // Zamanlayıcı: imza bir süre sabit kalınca tahmini başlat.
        private void PdfTahminDenetle()
        {
            // The timer stops itself once the window is closed or disposed.
            if (this.kapandi || this.IsDisposed) { this.tahminZamanlayici.Stop(); return; }
            string imza;
            try { imza = this.PdfTahminImzasi(); }
            catch (Exception) { imza = null; }
            // On a new signature, its time is noted and the button text is refreshed, so sizes go
            // back to pending.
            if (imza != this.tahminIzlenen) { this.tahminIzlenen = imza; this.tahminDegisti = Environment.TickCount; this.CozunurlukMetni(); }
            // No estimate starts while there is no signature, the signature is already estimated
            // or has failed, an estimate is running, or a job is busy.
            if (imza == null || imza == this.tahminImza || imza == this.tahminHatali || this.tahminCalisiyor || this.isVar || this.yazdiriliyor) return;
            // unchecked subtraction keeps the difference correct when TickCount wraps. Example:
            // changed at 1000; at 1300 the difference is 300 and it waits; at 1600 it starts.
            if (unchecked(Environment.TickCount - this.tahminDegisti) < 400) return;
            this.PdfTahminBaslat(imza);
        }

        private void PdfTahminBaslat(string imza)
        {
            TaramaKaydi k = this.liste.SeciliKayit;
            KopyaBaskisi snp = this.baski;
            List<List<PdfYer>> yerler;
            // Placements are computed on the UI thread; a failure marks this signature as failed,
            // so it is not retried until the signature changes.
            try { yerler = KopyaCikti.PdfYerleri(snp); }
            catch (Exception) { this.tahminHatali = imza; this.CozunurlukMetni(); return; }
            BaskiKatmani katman = null;
            // An overlay that cannot be built is tolerated as null.
            try { katman = BaskiCizim.Duzen(this.EtkinBaski(k), DateTime.Now); }
            catch (Exception) { katman = null; }
            string baslik = snp.Baslik;
            // The options array is cloned so the background work gets its own copy.
            int[] dpiler = (int[])PdfCozunurluk.Secenekler.Clone();
            this.tahminCalisiyor = true;
            TahminIsi t = new TahminIsi { b = snp, yerler = yerler, katman = katman, baslik = baslik, dpiler = dpiler, pencere = this, imza = imza };
            Task.Run(new Action(t.Calistir));
        }

        private Bitmap TahminKopyasi(KopyaBaskisi b, Image g)
        {
            // Runs on the UI thread through Invoke. It returns a copy of the image only while the
            // window is open, no job is running and b is still the current output; otherwise, or
            // on any exception, it returns null.
            try { return (Bitmap)this.Invoke(new Func<Bitmap>(delegate { return (this.kapandi || this.IsDisposed || this.isVar || this.yazdiriliyor || !ReferenceEquals(b, this.baski)) ? null : PdfCozunurluk.Kopya(g); })); }
            catch (Exception) { return null; }
        }

        // ---- Görüntüleyici Görünümü: cetvel, iki sayfa, küçük resimler ----

        private void GoruntuleyiciGorunumuKur()
        {
            try
            {
                // Saved viewer options are applied only where a value was stored; errors leave the
                // viewer defaults.
                if (ayarlar.GoruntuleyiciCetvel.HasValue) goruntuleyici.Cetvel = ayarlar.GoruntuleyiciCetvel.Value;
                if (ayarlar.GoruntuleyiciIkiSayfa.HasValue) goruntuleyici.IkiSayfa = ayarlar.GoruntuleyiciIkiSayfa.Value;
                if (ayarlar.GoruntuleyiciKucukResimler.HasValue) goruntuleyici.KucukResimler = ayarlar.GoruntuleyiciKucukResimler.Value;
            }
            catch (Exception) { }
            // Any view change writes all three options back and saves; save errors are ignored.
            goruntuleyici.GorunumDegisti += delegate
            {
                ayarlar.GoruntuleyiciCetvel = goruntuleyici.Cetvel;
                ayarlar.GoruntuleyiciIkiSayfa = goruntuleyici.IkiSayfa;
                ayarlar.GoruntuleyiciKucukResimler = goruntuleyici.KucukResimler;
                try { ayarlar.Kaydet(); }
                catch (Exception) { }
            };
        }

        // ---- Sil: çöp kutusuna taşı ---------------------------------------

        /// <summary>Seçili taramaları onay alıp siler.</summary>
        private void SilSor() { this.SilSor(this.liste.SeciliKayitlar); }

        private void SilSor(List<TaramaKaydi> l)
        {
            if (l == null || l.Count == 0 || this.kapandi) return;
            // One record gets a message with its name and page count; several get only the count.
            string mesaj = l.Count == 1
                ? GorunenAd(l[0]) + " · " + l[0].SayfaSayisi.ToString(CultureInfo.InvariantCulture) + " sayfa: bütün tarama silinsin mi?"
                : l.Count.ToString(CultureInfo.InvariantCulture) + " tarama bütün sayfalarıyla silinsin mi?";
            if (!OnayPenceresi.Sor(this, l.Count == 1 ? "Taramayı sil" : "Taramaları sil", mesaj, "Sil", "Vazgeç")) return;
            this.SilVeyaSirala(l);
        }

        private void GunuTemizle(DateTime gun)
        {
            List<TaramaKaydi> l = this.liste.GunKayitlari(gun);
            if (l.Count == 0 || this.kapandi) return;
            // The date is always formatted as dd.MM.yyyy.
            string mesaj = gun.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) + " günündeki " + l.Count + " tarama silinsin mi?";
            // Adds a warning when the day holds at least as many records as the whole list.
            if (l.Count >= this.tum.Count) mesaj += " Listede başka tarama kalmayacak.";
            if (!OnayPenceresi.Sor(this, "Günü temizle", mesaj, "Sil", "Vazgeç")) return;
            this.SilVeyaSirala(l);
        }

        private void GunMenusu(DateTime gun, Point ekran)
        {
            if (this.kapandi) return;
            // The previous day menu is disposed before a new one replaces it.
            if (this.gunMenusu != null) this.gunMenusu.Dispose();
            this.gunMenusu = KoyuMenu();
            MenuyeEkle(this.gunMenusu, -1, "Bu günü temizle", null, delegate { this.GunuTemizle(gun); }, null);
            this.gunMenusu.Show(ekran);
        }

        private void SilVeyaSirala(List<TaramaKaydi> l)
        {
            List<string> kimlikler = new List<string>();
            // Duplicate ids are dropped while the first-seen order is kept.
            foreach (TaramaKaydi k2 in l)
                if (!kimlikler.Contains(k2.Kimlik)) kimlikler.Add(k2.Kimlik);
            if (kimlikler.Count == 0 || this.kapandi) return;
            // With no job running, deletion happens at once; otherwise the ids are queued without
            // duplicates.
            if (!this.isVar) { this.KayitlariSil(kimlikler); return; }
            foreach (string kimlik in kimlikler)
                if (!this.silinecekler.Contains(kimlik)) this.silinecekler.Add(kimlik);
            // Süren iş bitince silinir.
            this.Durum(this.yazdiriliyor ? "Yazdırma bitince silinecek." : "Hazırlık bitince silinecek.", Tasarim.TX2);
        }

        /// <summary>Kayıtları çöp kutusuna taşı ve listeyi yenile.</summary>
        private void KayitlariSil(List<string> kimlikler)
        {
            // Order matters. Pending layout data is written first. The next record is picked while
            // the deleted ids are still in the list. Output and pending print for deleted records
            // are dropped before CopeAl removes them.
            this.DuzenHepsiniYaz();
            string sonraki = this.liste.SilinenlerdenSonraki(kimlikler);
            if (this.hazirKimlik != null && kimlikler.Contains(this.hazirKimlik)) { this.BaskiBirak(); this.hazirKimlik = null; this.hazirFiltre = null; }
            if (this.yazdirBekleyen != null && kimlikler.Contains(this.yazdirBekleyen)) this.yazdirBekleyen = null;
            int silindi = this.CopeAl(kimlikler).Count;
            this.Yenile();
            if (sonraki != null) this.KayitGoster(sonraki);
            // The trash link appears only when every requested record was deleted. Otherwise
            // counts are shown, in error style if any failed. Example: 3 requested, 2 deleted
            // gives "2 tarama silindi. 1 tarama silinemedi.".
            if (silindi > 0 && silindi == kimlikler.Count) this.CopBaglantisiGoster(silindi);
            else this.Durum(SilmeSonucu(silindi, kimlikler.Count - silindi), silindi == kimlikler.Count ? Tasarim.TX2 : Tasarim.ER);
            this.HazirlikIste();
        }

        private void SiradakileriSil()
        {
            if (this.kapandi || this.isVar || this.silinecekler.Count == 0) return;
            // The queue is copied and cleared before deleting, so ids added during KayitlariSil
            // are not lost or handled twice.
            List<string> kimlikler = new List<string>(this.silinecekler);
            this.silinecekler.Clear();
            this.KayitlariSil(kimlikler);
        }

        /// <summary>Kapanışta sırada bekleyen silmeleri kısa bir beklemeden sonra
        /// arka planda yapar.</summary>
        private void KapanistaSil()
        {
            // The ids and root path are copied to locals for the worker; it waits 500 ms, then
            // deletes, and any exception is ignored.
            string[] l = this.silinecekler.ToArray();
            this.silinecekler.Clear();
            string kokYolu = this.kok;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                try { System.Threading.Thread.Sleep(500); TaramaDeposu.HepsiniSil(kokYolu, l); }
                catch (Exception) { }
            });
        }

        internal static string SilmeSonucu(int silinen, int silinemeyen)
        {
            // Examples: (1, 0) gives "Tarama silindi."; (0, 2) gives "2 tarama silinemedi."; (0,
            // 0) takes the first branch and gives "0 tarama silindi.".
            if (silinemeyen <= 0) return silinen == 1 ? "Tarama silindi." : silinen + " tarama silindi.";
            if (silinen <= 0) return silinemeyen == 1 ? "Tarama silinemedi." : silinemeyen + " tarama silinemedi.";
            return silinen + " tarama silindi. " + silinemeyen + " tarama silinemedi.";
        }

        // ---- Ayar pencereleri ---------------------------------------------

        private void YaziciAyari()
        {
            using (YaziciAyarPenceresi frm = new YaziciAyarPenceresi(this.ayarlar))
            {
                // The printer indicator is refreshed only when the dialog closes with OK.
                if (frm.ShowDialog(this) == DialogResult.OK) this.YaziciCipi();
            }
        }

        private void GelenBelgeAyari()
        {
            using (GelenBelgeAyarPenceresi frm = new GelenBelgeAyarPenceresi(ayarlar))
            {
                frm.ShowDialog(this);
            }
        }
    }
}
