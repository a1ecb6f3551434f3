/*
 * Adds pages to the selected scan entry, or creates a new document, from image files, PDFs, a
 * desktop scanner, another scan or a phone capture request. Each path gathers choices in a modal
 * dialog on the UI thread, then runs the storage work through Task.Run and handles the result in a
 * delegate passed to Don, whose second delegate at most clears a busy flag. Shared state ties the
 * paths together: isVar blocks new jobs, pdfIsliyor and taraniyor guard PDF reading and scanning,
 * and cekler holds pending phone requests keyed by target folder or "*yeni-belge*", with cekZaman
 * running while it has entries. After each dialog the code checks kapandi and the selection again,
 * because the window may have closed or the selection changed while the dialog was open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SeldeTor
{
    internal sealed partial class TaramalarPenceresi : Form
    {
            // Seçili girişe taranan sayfaları ekler.
        private void GoruntuleriAl(List<byte[]> veriler, string kaynakAdi, HazirListeOgesi oneri, bool pdf = false, System.Collections.Generic.ICollection<byte[]> hazirJpegler = null)
        {
            // The selection is captured before the dialog and compared with liste.SeciliKayit
            // afterwards, so pages chosen for one entry are never written into another.
            var k = liste.SeciliKayit;
            if (!EklenebilirMi() || veriler == null || veriler.Count == 0) return;
            string anaListe;
            // anaId is above zero only when the entry came from a ready list. It turns on the
            // dialog's add-to-list option and supplies the names already in that list.
            long anaId = KayitListesi(k, out anaListe);
            string ad, tur;
            object boyut;
            bool arka, listeye;
            List<byte[]> alinan;
            string yer;
            using (var form = new BelgeEklePenceresi(veriler, oneri, kaynakAdi, anaId > 0, ListedekiAdlar(anaId), pdf))
            {
                form.SayfaSecenekleri = DuzenlemeOlur();
                // A cancelled dialog clears isKartiBaslik, as the other cancel paths that follow
                // PDF reading do.
                if (form.ShowDialog(this) != DialogResult.OK) { isKartiBaslik = null; return; }
                if (!EklenebilirMi() || liste.SeciliKayit != k) return;
                // All results are read from the form before the using block disposes it.
                ad = form.Ad; tur = form.Tur; boyut = form.Boyut; alinan = form.Goruntuler; arka = form.Arka; listeye = form.ListeyeEkle; yer = form.Yer;
            }
            // Corner search is requested only when pdf is false. Scanner pages also arrive with
            // pdf set to true, so they skip it as well.
            EklemeyiBaslat(k, ad, tur, boyut, arka, listeye, anaId, yer, alinan, !pdf, hazirJpegler);
        }

        private void EklemeyiBaslat(TaramaKaydi k, string ad, string tur, object boyut, bool arka, bool listeyeEkle, long listeId, string yer, List<byte[]> goruntuler, bool koseAra, System.Collections.Generic.ICollection<byte[]> hazirJpegler)
        {
            // The target location is prepared before the content step is recorded and before the
            // background add is started.
            BelgeYeriHazirla(k, yer);
            IcerikAdimi("belge ekleme", k);
            // The folder is read on the UI thread, so the background delegate works with the path
            // as it is now.
            string klasor = k.Klasor;
            Action ekstra = null;
            // The list addition is passed to EkleCalistir as its success action, and EklemeBitti
            // decides whether it runs. It is built only when the user asked for it and the entry
            // belongs to a list.
            if (listeyeEkle && listeId > 0) ekstra = delegate() {
                ListeyeDeEkle(listeId, ad, tur, arka, boyut);
            };
            EkleCalistir(k, ad, delegate() {
                return TaramaDeposu.OgeEkle(klasor, ad, tur, boyut, goruntuler, koseAra, hazirJpegler);
            }, ekstra);
        }

        private void TaramalardanEkle()
        {
            var k = liste.SeciliKayit;
            if (!EklenebilirMi()) return;
            var diger = new List<TaramaKaydi>();
            // The selected entry is left out by Kimlik, so a scan cannot be copied into itself.
            foreach (var o in tum) if (o.Kimlik != k.Kimlik) diger.Add(o);
            if (diger.Count == 0) { Durum("Başka tarama yok.", Tasarim.WA); return; }
            TaramaKaydi secilen;
            using (var form = new KayitSecPenceresi(diger))
            {
                if (form.ShowDialog(this) != DialogResult.OK || form.Secilen == null) return;
                secilen = form.Secilen;
            }
            if (!EklenebilirMi() || liste.SeciliKayit != k) return;
            string ad = GorunenAd(secilen);
            string klasor = k.Klasor, kaynak = secilen.Klasor;
            IcerikAdimi("belge ekleme", k);
            // The background job copies the chosen scan's folder into the selected entry's folder.
            // Its display name is used for the status card.
            EkleCalistir(k, ad, delegate() { return TaramaDeposu.KayittanEkle(klasor, kaynak); }, null);
        }

        internal static string GorunenAd(TaramaKaydi k) {
            // An empty or null Ad falls back to KayitAdi.
            return string.IsNullOrEmpty(k.Ad) ? KayitAdi(k) : k.Ad;
        }

        // Giriş hazır listeyle açıldıysa liste kimliği ve görünen adı döner.
        private static long KayitListesi(TaramaKaydi k, out string listeAd)
        {
            listeAd = null;
            // Only entries that record a list name have their header read. Otherwise the result is
            // 0, meaning not from a list.
            if (k == null || k.ListeAdi == null) return 0;
            try
            {
                // A header that cannot be read, has no list name or has an id below 1 gives 0. Any
                // exception is treated the same way, so a damaged header only hides the list
                // option.
                var d = TaramaDeposu.BaslikOku(k.Klasor);
                if (d == null || d.ListeAdi == null || d.ListeId < 1) return 0;
                listeAd = d.ListeAdi;
                return d.ListeId;
            }
            catch (Exception) { return 0; }
        }

        // Hazır listedeki öğe adları.
        private static List<string> ListedekiAdlar(long listeId)
        {
            // Returns null, not an empty list, when the id is 0 or the list is not found. An empty
            // list means the list exists but has no named items.
            var li = listeId > 0 ? HazirListeler.Bul(listeId) : null;
            if (li == null) return null;
            var a = new List<string>();
            foreach (var o in li.Ogeler) if (o != null && o.Ad != null) a.Add(o.Ad);
            return a;
        }

        // ---- Yeni belge + Yeni menüsü ---- //

        private void YeniBelgeMenusu(Control c)
        {
            // The menu opens just under the control, 2 pixels below its bottom edge.
            if (kapandi || isVar || yeniMenu == null) return;
            Tasarim.MenuGoster(yeniMenu, c, new Point(0, c.Height + 2));
        }

        /// <summary>
        /// islem creates the record on a background thread, and sonra then runs on that same thread
        /// inside the same try. If islem succeeds but sonra throws, yeni is already set, so the new
        /// record is still shown and the error text is dropped.
        /// </summary>
        private void YeniBelgeAc(System.Func<TaramaKaydi> islem, Action<TaramaKaydi> sonra)
        {
            if (kapandi || isVar) return;
            // isVar is set before the task starts, so repeated clicks stop at the guard above.
            isVar = true;
            Durum(YeniBelgeAciliyorMetni, Tasarim.TX2);
            IsKartiEkleme(null, YeniBelgeAciliyorMetni);
            Dugmeler();
            Task.Run(delegate()
            {
                TaramaKaydi yeni = null;
                string hata = null;
                try { yeni = islem(); if (sonra != null) sonra(yeni); }
                catch (Exception ex) { hata = KisaNeden(ex); }
                Don(delegate() {
                    isVar = false;
                    if (kapandi) return;
                    // If islem returns null without throwing, hata stays null and the message
                    // shows only the prefix.
                    if (yeni == null)
                    {
                        IsKartiKapat();
                        Durum(YeniBelgeAcilamadiMetni + hata, Tasarim.ER);
                        Dugmeler();
                        return;
                    }
                    // Success hands over to the shared display routine, which the phone path also
                    // uses.
                    YeniKaydiGoster(yeni.Kimlik, GorunenAd(yeni));
                }, delegate() { isVar = false; });
            });
        }

        private void YeniKaydiGoster(string kimlik, string ad)
        {
            // The list is reloaded before selecting by Kimlik, so the new entry can be found.
            // Preparation is requested only if no other job has set isVar meanwhile.
            Yenile();
            SekmeKaydiSec(kimlik);
            if (!isVar) HazirlikIste();
            OnizlemeGuncelle();
            Dugmeler();
            IsKartiHazirligaGec();
            Durum(YeniBelgeAcildiMetni + ad, Tasarim.OK);
        }

        private void YeniBos()
        {
            // kok is copied to a local, so the background delegate uses the root as it was when
            // the command ran.
            var kokKlasor = kok;
            YeniBelgeAc(
                delegate() { return TaramaDeposu.BosBelge(kokKlasor, null); },
                delegate(TaramaKaydi y) { KayitDuzeni.Yaz(y.Klasor, "{\"v\":1,\"cikarilan\":[0]}"); });
        }

        private void YeniBilgisayardan()
        {
            if (kapandi || isVar) return;
            var secilen = new List<string>();
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "Bilgisayardan seç";
                dialog.Filter = "Görüntü ya da PDF (JPG, PNG, PDF)|*.jpg;*.jpeg;*.png;*.pdf";
                dialog.Multiselect = true;
                dialog.CheckFileExists = true;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                secilen.AddRange(dialog.FileNames);
            }
            YeniDosyalardan(secilen);
        }

        private void YeniDosyalardan(List<string> yollar)
        {
            if (kapandi || isVar) return;
            // Unsupported paths are silently dropped. The batch is refused only if nothing usable
            // remains or more than 50 files are left; with 51 valid files nothing is added.
            var uygun = yollar.FindAll(DosyaEklenebilirMi);
            if (uygun.Count == 0) { Durum("Yalnız JPG, PNG ya da PDF eklenebilir.", Tasarim.WA); return; }
            if (uygun.Count > 50) { Durum("En çok " + 50 + " görüntü eklenebilir.", Tasarim.WA); return; }
            // The source label is the file name for one file, for example "a.jpg", and a count for
            // several, for example "3 dosya".
            string kaynak = uygun.Count == 1 ? Path.GetFileName(uygun[0]) : (uygun.Count + " dosya");
            // With no PDF in the set, the files are read synchronously here. A single file over
            // DosyaEnCokBayt aborts the whole batch with an error.
            if (!uygun.Exists(DosyaPdfMi))
            {
                var veriler = new List<byte[]>();
                try
                {
                    foreach (var yol in uygun)
                    {
                        if (new FileInfo(yol).Length > DosyaEnCokBayt) throw new IOException(Path.GetFileName(yol) + " çok büyük");
                        veriler.Add(File.ReadAllBytes(yol));
                    }
                }
                catch (Exception ex) { Durum("Dosya okunamadı: " + KisaNeden(ex), Tasarim.ER); return; }
                YeniGoruntulerden(veriler, kaynak, false, null);
                return;
            }
            // A lone PDF goes to PdfTekBekleme. Several files that include a PDF, even mixed with
            // images, are read together in the background below.
            if (uygun.Count == 1) { PdfTekBekleme(uygun[0], null, true); return; }
            // Only one PDF read can run at a time. A second request only repeats the progress
            // message.
            if (pdfIsliyor) { Durum(PdfAciliyor, Tasarim.TX2); return; }
            pdfIsliyor = true;
            Durum(PdfAciliyor, Tasarim.TX2);
            var ilerleme = PdfOkumaBasla(uygun);
            Task.Run(delegate()
            {
                List<byte[]> veriler; HashSet<byte[]> hazirlar; string hata, uyari; Color renk;
                // PdfVazgecildiMi lets the read stop early. hazirlar holds the page buffers that
                // are already JPEG, so they can be stored without re-encoding.
                PdfSayfalari(uygun, ilerleme, PdfVazgecildiMi, out veriler, out hazirlar, out hata, out uyari, out renk);
                Don(delegate() {
                    pdfIsliyor = false;
                    // After a cancel nothing is shown, and the status card is left as the cancel
                    // path set it.
                    if (kapandi || pdfVazgecildi) return;
                    IsKartiKapat();
                    if (hata != null) { isKartiBaslik = null; Durum(hata, renk); return; }
                    Durum(uyari ?? "", uyari != null ? Tasarim.WA : Tasarim.TX2);
                    // pdf is true here, which turns off corner search and passes the ready JPEG
                    // set through to storage.
                    YeniGoruntulerden(veriler, kaynak, true, hazirlar);
                }, delegate() { pdfIsliyor = false; });
            });
        }

        private void YeniGoruntulerden(List<byte[]> veriler, string kaynakAdi, bool pdf, System.Collections.Generic.ICollection<byte[]> hazirJpegler = null)
        {
            if (kapandi || isVar || veriler == null || veriler.Count == 0) return;
            string ad, tur;
            object boyut;
            List<byte[]> goruntuler;
            // The dialog opens in new-document mode, with no list suggestion and no list option,
            // because a new document has no parent list.
            using (var form = new BelgeEklePenceresi(veriler, null, kaynakAdi, false, null, pdf))
            {
                form.YeniBelgeKipi = true;
                if (form.ShowDialog(this) != DialogResult.OK) { isKartiBaslik = null; return; }
                ad = form.Ad; tur = form.Tur; boyut = form.Boyut; goruntuler = form.Goruntuler;
            }
            var kokKlasor = kok;
            YeniBelgeAc(
                delegate() { return TaramaDeposu.YeniBelge(kokKlasor, ad, tur, boyut, goruntuler, !pdf, hazirJpegler); },
                null);
        }

        // ---- Mevcut taramadan Yeni menüsü ---- //

        private void YeniTaramalardan()
        {
            if (kapandi || isVar) return;
            // A separate list is handed to the dialog. Unlike adding to an entry, every scan is
            // offered here, including the selected one.
            var tumu = new List<TaramaKaydi>(tum);
            if (tumu.Count == 0) { Durum("Tarama yok.", Tasarim.WA); return; }
            TaramaKaydi secilen;
            using (var form = new KayitSecPenceresi(tumu, KopyaNotu))
            {
                if (form.ShowDialog(this) != DialogResult.OK || form.Secilen == null) return;
                secilen = form.Secilen;
            }
            var kokKlasor = kok;
            var kaynak = secilen.Klasor;
            var ad = GorunenAd(secilen);
            YeniBelgeAc(
                delegate() { return TaramaDeposu.KayittanYeni(kokKlasor, kaynak, ad); },
                null);
        }

        // ---- Telefondan Yeni belge ---- //

        private bool YeniCekVar() { return cekler.ContainsKey("*yeni-belge*"); }

        private void YeniTelefonla()
        {
            // Only one new-document phone request may be pending. It is keyed "*yeni-belge*"
            // rather than by folder, because no folder exists yet.
            if (kapandi || isVar || YeniCekVar()) return;
            string ad, tur; object boyut; bool arka;
            using (var form = BelgeEklePenceresi.Telefon(null, false, null))
            {
                form.YeniBelgeKipi = true;
                if (form.ShowDialog(this) != DialogResult.OK) return;
                ad = form.Ad; tur = form.Tur; boyut = form.Boyut; arka = form.Arka;
            }
            // The pending check is repeated, because a request may have been sent while the dialog
            // was open.
            if (kapandi || YeniCekVar()) return;
            // List id 0 and listeyeEkle false: a new document from the phone is never tied to a
            // ready list.
            CekGonder("*yeni-belge*", 0L, null, ad, tur, arka, boyut, false);
        }

        private void YeniTelefondanGeldi(string istek, string klasor, string ad)
        {
            if (kapandi) return;
            CekBekleme c;
            // The pending entry is removed only when the reply matches its request id, so a late
            // reply to an older request does not clear a newer one.
            if (cekler.TryGetValue("*yeni-belge*", out c) && c.Istek == istek) cekler.Remove("*yeni-belge*");
            if (cekler.Count == 0 && cekZaman != null) cekZaman.Stop();
            Yenile();
            TaramaKaydi yeni = null;
            // The new folder is found by a case-insensitive path match after the reload. If it is
            // missing, only the buttons are refreshed.
            foreach (var k in tum) if (string.Equals(k.Klasor, klasor, StringComparison.OrdinalIgnoreCase)) { yeni = k; break; }
            if (yeni == null) { Dugmeler(); return; }
            // While another job is running, only the status is shown and the selection is not
            // moved.
            if (isVar) { Durum(YeniBelgeAcildiMetni + (ad ?? GorunenAd(yeni)), Tasarim.OK); Dugmeler(); return; }
            YeniKaydiGoster(yeni.Kimlik, ad ?? GorunenAd(yeni));
        }

        // ---- Bilgisayardaki tarayıcıyla tara ---- //

        // Menüde o an neyin seçili olduğunu yazar.
        private string TarayiciIpucu()
        {
            string ad = ayarlar.BelgeTarayiciAdi;
            if (string.IsNullOrEmpty(ad)) return TarayiciSecinIpucu;
            // Long names are cut to 28 characters: a 30-character name becomes its first 27
            // characters plus "…".
            return ad.Length <= 28 ? ad : ad.Substring(0, 27) + "…";
        }

        // Bulunan tarayıcılar içinden seçim; kararı hatırlar.
        private bool TarayiciSec()
        {
            if (kapandi) return false;
            TarayiciBilgisi secilen;
            using (var form = new TarayiciSecPenceresi(ayarlar.BelgeTarayiciKimligi))
            {
                if (form.ShowDialog(this) != DialogResult.OK || form.Secilen == null) return false;
                secilen = form.Secilen;
            }
            ayarlar.BelgeTarayiciKimligi = secilen.Kimlik;
            ayarlar.BelgeTarayiciAdi = secilen.Ad;
            // A failed save is ignored. The choice still holds in memory for this session.
            try { ayarlar.Kaydet(); } catch (Exception) { }
            Durum("Tarayıcı: " + secilen.Ad, Tasarim.OK);
            return true;
        }

        // Tarayıcıdan arka planda tarar ve taranan sayfaları verir.
        private void TarayicidanTara(Action<List<byte[]>> sonra)
        {
            if (kapandi || taraniyor) return;
            // With no scanner chosen yet, the picker opens first, and cancelling it aborts the
            // scan.
            if (string.IsNullOrEmpty(ayarlar.BelgeTarayiciKimligi) && !TarayiciSec()) return;
            string kimlik = ayarlar.BelgeTarayiciKimligi;
            taraniyor = true;
            Durum(TaraniyorMetni, Tasarim.TX2);
            BelgeTarayici.TaraArkada(kimlik, delegate(List<byte[]> sayfalar, string hata) {
                Don(delegate() {
                    taraniyor = false;
                    if (kapandi) return;
                    // No pages counts as a failure even without an error text. Pages that arrive
                    // together with an error count as a partial scan: a warning is shown and the
                    // pages are still passed on.
                    if (sayfalar == null || sayfalar.Count == 0) { Durum(hata ?? "Tarayıcıya ulaşılamadı.", Tasarim.ER); return; }
                    if (hata != null) Durum(hata + " · Tarandı: " + sayfalar.Count + " sayfa", Tasarim.WA);
                    else Durum(TarandiMetni + sayfalar.Count + " sayfa", Tasarim.OK);
                    sonra(sayfalar);
                }, delegate() { taraniyor = false; });
            });
        }

        private string TarayicidanKaynak() {
            // The label is just the prefix when no scanner name has been saved.
            return "Tarayıcı: " + (ayarlar.BelgeTarayiciAdi ?? "");
        }

        private void YeniTarayicidan()
        {
            if (kapandi || isVar) return;
            TarayicidanTara(delegate(List<byte[]> s) {
                YeniGoruntulerden(s, TarayicidanKaynak(), true, null);
            });
        }

        private void SayfaTarayicidan(HazirListeOgesi oneri)
        {
            if (!EklenebilirMi()) return;
            var k = liste.SeciliKayit;
            TarayicidanTara(delegate(List<byte[]> s) {
                // If the selection changed during the scan, the scanned pages are dropped. They
                // pass as pdf, so no corner search runs.
                if (liste.SeciliKayit != k) return;
                GoruntuleriAl(s, TarayicidanKaynak(), oneri, true);
            });
        }

        // ---- Telefonla çekim ---- //

        private bool CekVar(TaramaKaydi k) { return k != null && k.Klasor != null && cekler.ContainsKey(k.Klasor); }

        private void TelefonlaCek(HazirListeOgesi oneri)
        {
            var k = liste.SeciliKayit;
            // CekVar allows one pending phone request per folder.
            if (!EklenebilirMi() || CekVar(k)) return;
            string anaListe;
            long anaId = KayitListesi(k, out anaListe);
            string ad, tur;
            object boyut;
            bool arka, listeye;
            using (var form = BelgeEklePenceresi.Telefon(oneri, anaId > 0, ListedekiAdlar(anaId)))
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;
                ad = form.Ad; tur = form.Tur; boyut = form.Boyut; arka = form.Arka; listeye = form.ListeyeEkle;
            }
            // The checks are repeated after the dialog, including the pending check, because a
            // request may have been sent meanwhile.
            if (!EklenebilirMi() || liste.SeciliKayit != k || CekVar(k)) return;
            CekGonder(k.Klasor, anaId, anaListe, ad, tur, arka, boyut, listeye);
        }

        private void EksiktenTelefonla(HazirListeOgesi o)
        {
            var k = liste.SeciliKayit;
            if (!EklenebilirMi() || o == null || string.IsNullOrWhiteSpace(o.Ad) || CekVar(k)) return;
            string ad = o.Ad.Trim();
            string anaListe;
            long anaId = KayitListesi(k, out anaListe);
            // Any type other than "kimlik" or "kart" becomes "belge". For "kart" the item's size
            // is used only when it has exactly two values; otherwise the default ID-card size
            // applies. A "belge" without a size uses "tam", and "kimlik" keeps a null size.
            string tur = o.Tur == "kimlik" || o.Tur == "kart" ? o.Tur : "belge";
            object boyut = null;
            if (tur == "kart") boyut = o.KartBoyut != null && o.KartBoyut.Length == 2 ? new double[] { o.KartBoyut[0], o.KartBoyut[1] } : new double[] { KirpmaVeri.KimlikG, KirpmaVeri.KimlikY };
            else if (tur == "belge") boyut = o.BelgeBoyut ?? "tam";
            // listeyeEkle is false, because the item already comes from the list.
            CekGonder(k.Klasor, anaId, anaListe, ad, tur, o.Arka, boyut, false);
        }

        private void CekGonder(string hedef, long listeId, string listeAd, string ad, string tur, bool arka, object boyut, bool listeyeEkle)
        {
            var motor = cekMotoru;
            string istek = null, nedenKisa = null;
            bool tamam = false;
            // With no engine, a fixed message tells the user to open the phone app. The same text
            // is the fallback below when sending fails without a reason.
            if (motor == null) { nedenKisa = "Telefon bağlı değil. Telefonda SeldeTor’yi açın."; }
            else
            {
                // The list id and name are sent only when the entry belongs to a list, and are
                // null otherwise.
                try { tamam = motor.CekIstegiGonder(hedef, listeId > 0 ? (long?)listeId : (long?)null, listeId > 0 ? listeAd : null, CekOgesiYap(ad, tur, arka, boyut), out istek, out nedenKisa); }
                catch (Exception ex) { nedenKisa = "Eklenemedi: " + KisaNeden(ex); }
            }
            // Both a false result and a missing request id count as failure, so nothing is tracked
            // without an id to match replies against.
            if (!tamam || istek == null) { Durum(nedenKisa ?? "Telefon bağlı değil. Telefonda SeldeTor’yi açın.", Tasarim.ER); return; }
            var c = new CekBekleme();
            c.Istek = istek; c.Klasor = hedef; c.Ad = ad;
            c.Metin = TelefonaGonderildi;
            c.Renk = Tasarim.TX2;
            // The list fields are filled only when the user asked for it. TelefondanGeldi checks
            // ListeId above zero before adding to the list.
            if (listeyeEkle && listeId > 0) { c.ListeId = listeId; c.Tur = tur; c.Arka = arka; c.Boyut = boyut; }
            // Writing by key replaces any earlier pending request for the same target.
            cekler[hedef] = c;
            if (cekZaman != null) cekZaman.Start();
            Dugmeler();
        }

        private static CekOgesi CekOgesiYap(string ad, string tur, bool arka, object boyut)
        {
            if (tur == "kimlik") return CekOgesi.Kimlik(ad);
            // A card size that is not a two-element double array falls back to the default ID-card
            // size.
            if (tur == "kart") { var b = boyut as double[]; if (b == null || b.Length != 2) b = new double[] { KirpmaVeri.KimlikG, KirpmaVeri.KimlikY }; return CekOgesi.Kart(ad, b[0], b[1], arka); }
            var s = boyut as string;
            // Only "yarim" and "ceyrek" pass through as sizes; anything else, null included,
            // becomes "tam".
            return CekOgesi.Belge(ad, s == "yarim" || s == "ceyrek" ? s : "tam");
        }

        // Telefonun isteği açıp açmadığını belgede gösterir.
        private void CekDurumu(string istek, bool acildi)
        {
            if (kapandi || istek == null) return;
            // Only the first entry with this request id is updated, and the loop then returns.
            foreach (var kv in cekler)
            {
                if (kv.Value.Istek != istek) continue;
                // Once a request is marked opened, a later not-answered signal no longer replaces
                // its text.
                if (acildi) { kv.Value.Acildi = true; kv.Value.Metin = TelefondaCekin; kv.Value.Renk = Tasarim.TX; }
                else if (!kv.Value.Acildi) { kv.Value.Metin = "Telefon yanıt vermedi. Telefonda SeldeTor’yi açın."; kv.Value.Renk = Tasarim.WA; }
                CekGorunum();
                return;
            }
        }

        private void CekVazgec()
        {
            var c = GosterilenCek();
            if (c == null) return;
            // The entry is removed locally before the cancel call. A failing cancel is ignored, so
            // the window still stops waiting.
            cekler.Remove(c.Klasor);
            try { if (cekMotoru != null) cekMotoru.CekIstegiIptal(c.Istek); } catch (Exception) { }
            if (cekler.Count == 0 && cekZaman != null) cekZaman.Stop();
            Dugmeler();
        }

        private void CekDenetle()
        {
            if (kapandi) return;
            bool degisti = false;
            // The keys are copied first because entries are removed during the loop. An error
            // while querying counts as closed.
            foreach (var k in new List<string>(cekler.Keys))
            {
                var c = cekler[k];
                bool acik = false;
                try { acik = cekMotoru != null && cekMotoru.CekIstegiAcik(c.Istek); } catch (Exception) { }
                if (acik) { c.KapaliGoruldu = false; continue; }
                // An entry is removed only when it is seen closed on two checks in a row. The
                // sequence open, closed, closed removes it; open, closed, open keeps it.
                if (!c.KapaliGoruldu) { c.KapaliGoruldu = true; continue; }
                cekler.Remove(k);
                degisti = true;
            }
            if (cekler.Count == 0 && cekZaman != null) cekZaman.Stop();
            if (degisti) Dugmeler();
        }

        // Telefondan gelen sayfa kaydedildi: bekleyen istek kapatılır ve görünüm tazelenir.
        private void TelefondanGeldi(string klasor, string ad)
        {
            if (kapandi || string.IsNullOrEmpty(klasor)) return;
            CekBekleme c;
            if (cekler.TryGetValue(klasor, out c))
            {
                bool acik = false;
                try { acik = cekMotoru != null && cekMotoru.CekIstegiAcik(c.Istek); } catch (Exception) { }
                // If the request is still open, it stays pending for more pages. c is cleared, so
                // the name fallback and the list addition below are skipped.
                if (acik) c = null;
                else cekler.Remove(klasor);
            }
            if (ad == null && c != null) ad = c.Ad;
            TaramaKaydi hangisi = null;
            foreach (var k in tum) if (string.Equals(k.Klasor, klasor, StringComparison.OrdinalIgnoreCase)) { hangisi = k; break; }
            if (hangisi != null)
            {
                // While a job runs, the entry is marked to be refreshed later. Otherwise, if it is
                // the entry prepared earlier, that preparation is released and its id and filter
                // are cleared.
                if (isVar) tazelenecekKimlik = hangisi.Kimlik;
                else if (hazirKimlik == hangisi.Kimlik) { BaskiBirak(); hazirKimlik = null; hazirFiltre = null; }
            }
            eksikKimlik = null;
            if (ad != null) Durum("Eklendi: " + ad, Tasarim.OK);
            if (cekler.Count == 0 && cekZaman != null) cekZaman.Stop();
            Yenile();
            if (!isVar) HazirlikIste();
            OnizlemeGuncelle();
            Dugmeler();
            // Çekim hazır listeye de eklenecek diye istendiyse öğe o listeye de eklenir.
            if (c != null && c.ListeId > 0 && ad != null) ListeyeDeEkle(c.ListeId, ad, c.Tur, c.Arka, c.Boyut);
        }

        // Yeni çekilen öğe hazır listeye de eklenir.
        private void ListeyeDeEkle(long listeId, string ad, string tur, bool arka, object boyut)
        {
            var motor = SablonMotoru;
            // With no template engine, an error is shown and nothing is sent.
            if (motor == null) { Durum(ListeyeEklenemedi, Tasarim.ER); return; }
            // The engine reports back through a callback. Its result is handled through Don, and
            // the fallback delegate is empty.
            motor.ListeyeOgeEkle(listeId, ad, tur, arka, boyut, delegate(bool tamam, string hata) {
                Don(delegate() {
                    if (kapandi) return;
                    if (tamam) Durum("Listeye de eklendi: " + ad, Tasarim.OK);
                    else Durum(string.IsNullOrWhiteSpace(hata) ? ListeyeEklenemedi : hata, Tasarim.ER);
                }, delegate() { });
            });
        }

        // ---- PDF'ten taramaya ---- //

        private void PdfAc()
        {
            if (kapandi) return;
            if (pdfIsliyor) { Durum(PdfAciliyor, Tasarim.TX2); return; }
            string yol;
            using (var d = new OpenFileDialog())
            {
                d.Title = "PDF aç";
                d.Filter = "PDF (*.pdf)|*.pdf";
                d.CheckFileExists = true;
                if (d.ShowDialog(this) != DialogResult.OK) return;
                yol = d.FileName;
            }
            // The file name without its extension becomes the new record's name.
            string ad = Path.GetFileNameWithoutExtension(yol);
            var kokKlasor = kok;
            pdfIsliyor = true;
            Durum(PdfAciliyor, Tasarim.TX2);
            var ilerleme = PdfOkumaBasla(new List<string> { yol });
            Task.Run(delegate()
            {
                byte[] veri = null;
                List<byte[]> sayfalar = null;
                TaramaKaydi yeni = null;
                string hata = null, uyari = null;
                int n = 0;
                // A file over PdfOkuyucu.DosyaEnCokBayt is refused before it is read into memory.
                try { if (new FileInfo(yol).Length > PdfOkuyucu.DosyaEnCokBayt) throw new IOException(Path.GetFileName(yol) + " çok büyük"); veri = File.ReadAllBytes(yol); }
                catch (Exception ex) { hata = "Dosya okunamadı: " + KisaNeden(ex); }
                if (veri != null)
                {
                    // Pages become JPEG buffers, up to EnCokSayfa pages with YkFotoEnCok as a
                    // further limit. Progress goes to the card, and PdfVazgecildiMi can stop the
                    // read.
                    sayfalar = PdfOkuyucu.SayfalariJpeg(veri, PdfOkuyucu.EnCokSayfa, YkFotoEnCok, delegate(int okunan, int toplam) { ilerleme(null, okunan, toplam); }, PdfVazgecildiMi, out uyari);
                    // A null page list means failure, and the warning text is then used as the
                    // error.
                    if (sayfalar == null) { hata = uyari; uyari = null; }
                    else
                    {
                        n = sayfalar.Count;
                        // The status card is switched to adding through Don before the record is
                        // written.
                        Don(delegate() { if (!kapandi) IsKartiEkleme(ad, "Ekleniyor…"); }, delegate() { });
                        try { yeni = TaramaDeposu.YerelKayit(kokKlasor, ad, sayfalar); }
                        catch (Exception ex) { hata = "Eklenemedi: " + KisaNeden(ex); }
                    }
                }
                // The result always returns to the UI side, whether it is a success, an error or a
                // cancel.
                Don(delegate() { PdfAcildi(yeni, n, hata, uyari); }, delegate() { });
            });
        }

        private void PdfAcildi(TaramaKaydi yeni, int n, string hata, string uyari)
        {
            pdfIsliyor = false;
            if (kapandi) return;
            if (yeni == null)
            {
                // Kullanıcı vazgeçtiyse hata iletisi gösterilmez.
                if (pdfVazgecildi) return;
                IsKartiKapat();
                isKartiBaslik = null;
                Durum(hata ?? "PDF açılamadı.", Tasarim.ER);
                return;
            }
            Yenile();
            // The list is filled with the new record selected, and the usual refresh steps follow.
            ListeyiDoldur(yeni.Kimlik);
            if (!isVar) HazirlikIste();
            OnizlemeGuncelle();
            Dugmeler();
            IsKartiHazirligaGec();
            // For example "PDF açıldı: Rapor · 12 sayfa". A warning is appended and shown in the
            // warning colour.
            string mesaj = "PDF açıldı: " + yeni.Ad + " · " + n + " sayfa";
            if (uyari != null) Durum(mesaj + " · " + uyari, Tasarim.WA);
            else Durum(mesaj, Tasarim.OK);
        }

        // ---- Eklemenin ortak taşıyıcısı ---- //

        // Bütün eklemeler aynı yolu kullanır: iş arka planda yürür, bitince sonuç EklemeBitti ile işlenir.
        private void EkleCalistir(TaramaKaydi k, string ad, System.Func<TaramaIcerigi> islem, Action basarida)
        {
            // isVar is set before the task starts, so other add and new-document commands stop at
            // their guards until EklemeBitti runs.
            isVar = true;
            Durum("Ekleniyor…", Tasarim.TX2);
            IsKartiEkleme(ad, "Ekleniyor…");
            Dugmeler();
            Task.Run(delegate()
            {
                Exception hata = null;
                // The value islem returns is discarded. Only whether it threw matters, and
                // EklemeBitti receives that exception or null.
                try { islem(); }
                catch (Exception ex) { hata = ex; }
                Don(delegate() { EklemeBitti(k, ad, hata, basarida); }, delegate() { });
            });
        }
    }
}
