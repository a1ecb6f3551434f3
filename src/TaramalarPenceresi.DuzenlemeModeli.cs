/*
 * Adds the settings menu toggles, the handling of files and conversion requests that arrive from
 * outside, e-mailing a saved PDF, and the page-layout editing model with its overlay drawing.
 * DisDosyalariAc and DonusturIste queue work whenever Mesgul reports busy. A 500 ms timer then
 * drains the queues, handling one file batch or starting one conversion per tick once the form is
 * idle. A conversion reads the source on a worker task and creates a new record. Once that record
 * is selected, BekleyenDonusum writes the result next to the source, and DonusumBitti frees the
 * slot. The editing model is cached per print object and record id, and DuzUstCiz draws its
 * overlays in device pixels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SeldeTor
{
    internal sealed partial class TaramalarPenceresi
    {
		// ---- ayarlar menüsü ---------------------------------------------

		private void AyarlarMenusu(ContextMenuStrip a)
        {
            // Each toggle receives a getter and a setter for one setting, so AyarAnahtari can
            // invert the value and save it without knowing which setting it is.
            AyarAnahtari(a, "Windows açılınca başlat", null, null,
                () => ayarlar.WindowsIleBaslat, v => ayarlar.WindowsIleBaslat = v);
            AyarAnahtari(a, "Kapatınca tepsiye küçült", null, null,
                () => ayarlar.KapatincaTepsiye, v => ayarlar.KapatincaTepsiye = v);
            AyarAnahtari(a, "Yazınca kısa ses çal", null, null,
                () => ayarlar.Ses, v => ayarlar.Ses = v);
            AyarAnahtari(a, "Web adreslerini tarayıcıda aç", null,
                "Okunan kod bir web adresiyse (https://…) yazılmaz; kullandığınız tarayıcıda açılır.",
                () => ayarlar.WebAdresiTarayicida, v => ayarlar.WebAdresiTarayicida = v);
            a.Items.Add(new ToolStripSeparator());
            AyarAnahtari(a, "Sağ tık menüsünde SeldeTor", "PDF, JPG, PNG",
                "Dosyaya sağ tıklayınca: SeldeTor ile aç, Word’e dönüştür, Aranabilir PDF yap.",
                () => ayarlar.SagTikAcik, v => ayarlar.SagTikAcik = v);
            AyarAnahtari(a, "Kısayol tuşu", "Ctrl+Shift+K",
                "Ctrl+Shift+K her programda Taramalar’ı açar.",
                () => ayarlar.KisayolTusuAcik, v => ayarlar.KisayolTusuAcik = v);
            AyarAnahtari(a, "Gelen klasörünü izle", null,
                "Bu klasöre konan PDF, JPG ve PNG Taramalar’a gelir.",
                () => ayarlar.GelenKlasoruIzle, v => ayarlar.GelenKlasoruIzle = v);
            // The path is shown only as a hint; Kisalt keeps its last 40 characters so the folder
            // name stays visible in a narrow menu.
            MenuyeEkle(a, -1, "Gelen klasörünü aç", Kisalt(GelenKlasoru.KisaYol(), 40),
                () => GelenKlasorunuAc(), null);
            a.Items.Add(new ToolStripSeparator());
            Tasi(Al(ayarlarMenusu, "Otomatik silme…"), a);
            MenuyeEkle(a, -1, "Gelen belge ayarı…", null, () => GelenBelgeAyari(), null);
            a.Items.Add(new ToolStripSeparator());
            // The click invokes AyarlarAcIstegi only when a handler is attached; the second lambda
            // passes the same check to MenuyeEkle.
            MenuyeEkle(a, -1, TumAyarlarMetni, null,
                () => { if (AyarlarAcIstegi != null) AyarlarAcIstegi(); },
                () => AyarlarAcIstegi != null);
        }

        /// <summary>Açık/kapalı bir ayar anahtarı gösteren menü satırı ekler. Seçilince verilen satırın
        /// işareti değişir ve ayarlar kaydedilir; kaydedilemezse bir kez uyarılır.</summary>
        private void AyarAnahtari(ContextMenuStrip a, string metin, string sag, string ipucu,
                                  Func<bool> oku, Action<bool> yaz)
        {
            // The click writes the inverse of the current value, then saves. A failed save only
            // shows a status message: the in-memory value stays flipped and ProgramAyariDegisti is
            // still raised.
            var o = MenuyeEkle(a, -1, metin, sag, () =>
            {
                yaz(!oku());
                try { ayarlar.Kaydet(); }
                catch (Exception) { Durum(AyarKaydedilemediMetni, Tasarim.ER); }
                if (ProgramAyariDegisti != null) ProgramAyariDegisti();
            }, null);
            if (ipucu != null)
            {
                // The hint text also becomes the accessible description, so screen readers get the
                // same explanation as the tooltip.
                o.ToolTipText = ipucu;
                o.AccessibleDescription = ipucu;
            }
            Isaretle(o, oku);
        }

        private static string Kisalt(string s, int n)
        {
            // Null, empty or already short strings are returned unchanged.
            if (string.IsNullOrEmpty(s) || s.Length <= n) return s;
            // The result is exactly n characters long: the ellipsis plus the last n-1 characters.
            // For example, a 50-character path with n = 40 becomes "…" followed by its final 39
            // characters.
            return "…" + s.Substring(s.Length - (n - 1));
        }

        private void GelenKlasorunuAc()
        {
            // Falls back to the default folder when no folder is active.
            string k = GelenKlasoru.Etkin ?? GelenKlasoru.VarsayilanKlasor();
            try
            {
                // Creating the folder first means Explorer always has something to open; the call
                // does nothing if the folder already exists.
                Directory.CreateDirectory(k);
                // The path is quoted so spaces do not split the argument. The Process handle is
                // disposed at once, and Explorer keeps running on its own.
                var s = Process.Start("explorer.exe", "\"" + k + "\"");
                if (s != null) s.Dispose();
            }
            catch (Exception e) { Durum("Klasör açılamadı: " + KisaNeden(e), Tasarim.ER); }
        }
		#region Dış dosyalar (sağ tık menüsünden)
		// ---- dış dosyalar (sağ tık menüsünden) --------------------------

		/// <summary>Dışarıdan (gelen klasörü izleyicisi, sağ tık menüsü) gelen dosyalar.
		/// Meşgulken sıraya alınır ve kısa süre sonra eklenir; değilse hemen açılır.</summary>
		internal void DisDosyalariAc(List<string> yollar)
        {
            // Calls after the form has closed, and null or empty lists, are ignored.
            if (kapandi || yollar == null || yollar.Count == 0) return;
            if (Mesgul())
            {
                // The list is copied so the caller may reuse its own list. Each call stays a
                // separate batch, and the timer takes one batch per tick.
                disBekleyen.Add(new List<string>(yollar));
                DisSaatBaslat();
                return;
            }
            YeniDosyalardan(yollar);
        }

        /// <summary>Bir iş, PDF okuma ya da dönüşüm sürüyorsa veya kalıcı bir pencere açıksa true döner.
        /// Böyle anlarda gelen dosyalar beklemeye alınır.</summary>
        private bool Mesgul()
        {
            // Any open modal dialog also counts as busy, so dropped files never start work
            // underneath a dialog.
            if (isVar || pdfIsliyor || donusum != null) return true;
            foreach (Form f in Application.OpenForms)
                if (f.Modal) return true;
            return false;
        }

		/// <summary>Bekleyen dosyaları ve dönüşümleri yarım saniyede bir yoklayan zamanlayıcıyı başlatır.
		/// Gerektiğinde kurulur, işlenecek bir şey kalmayınca durur ve form kapanınca bırakılır.</summary>
		private void DisSaatBaslat()
        {
            // The timer is created once and disposed when the form closes. Later calls only start
            // it if it has stopped, so repeated requests do not reset the tick interval.
            if (disSaat == null)
            {
                disSaat = new Timer(); disSaat.Interval = 500;
                disSaat.Tick += delegate { DisSaatTik(); };
                FormClosed += delegate { disSaat.Stop(); disSaat.Dispose(); };
            }
            if (!disSaat.Enabled) disSaat.Start();
        }

        /// <summary>İki dakikadır gösterilmeyen bekleyen dönüşümü bırakır; yapılacak bir şey yoksa
        /// zamanlayıcıyı durdurur, meşgul değilse sıradaki dosyaları ya da dönüşümü başlatır.</summary>
        private void DisSaatTik()
        {
            // A tick that arrives after closing only stops the timer.
            if (kapandi) { disSaat.Stop(); return; }
            Donusum d = donusum;
            // A conversion whose record has been created (Kimlik set) but whose saving never began
            // is dropped after two minutes. For example, with KayitZamani at 10:00:00 UTC, the
            // tick at 10:02:01 sees 2.02 minutes and clears donusum.
            if (d != null && !d.Basladi && d.Kimlik != null
                && (DateTime.UtcNow - d.KayitZamani).TotalMinutes > 2)
            {
                donusum = null;
                Durum(DonusumBirakildiMetni, Tasarim.WA);
            }
            // The timer stops once both queues are empty. Code that ends a conversion calls
            // DisSaatBaslat again so the queue resumes.
            if (disBekleyen.Count == 0 && donusumSirasi.Count == 0)
            {
                disSaat.Stop();
                return;
            }
            // A pending conversion sets donusum and so keeps Mesgul true; queued files wait until
            // it has finished or been dropped.
            if (Mesgul()) return;
            // Waiting file batches take priority over queued conversions, and only one unit of
            // work starts per tick.
            if (disBekleyen.Count > 0)
            {
                List<string> liste = disBekleyen[0];
                disBekleyen.RemoveAt(0);
                YeniDosyalardan(liste);
                return;
            }
            DonusumSiradaki();
        }

        /// <summary>Dışarıdan (sağ tık menüsü ile) verilen dosyaları aranabilir PDF'e ya da Word'e
        /// çevirmek için sıraya alır; eklenemeyen dosyalar için uyarı gösterilir.</summary>
        internal void DonusturIste(List<string> yollar, bool word)
        {
            // A null list is ignored. An empty list still reaches DisSaatBaslat, and the timer
            // stops again on its next tick.
            if (kapandi || yollar == null) return;
            // Every file that cannot be added shows its own warning, and only the accepted files
            // are queued.
            foreach (string yol in yollar)
                if (!DosyaEklenebilirMi(yol))
                    Durum(YalnizDonusurMetni, Tasarim.WA);
                else donusumSirasi.Enqueue(new KeyValuePair<string, bool>(yol, word));
            // The timer keeps retrying if the form is busy now, while the direct call starts a
            // conversion at once when it is idle.
            DisSaatBaslat();
            DonusumSiradaki();
        }

        private void DonusumSiradaki()
        {
            // Mesgul is true while donusum is set, so at most one conversion runs at a time.
            if (kapandi || donusumSirasi.Count == 0 || Mesgul()) return;
            KeyValuePair<string, bool> i = donusumSirasi.Dequeue();
            // The queued bool selects Word output when true and a searchable PDF when false.
            donusum = new Donusum { Kaynak = i.Key, Word = i.Value };
            DonusumBaslat(donusum);
        }

        private static string DonusturulemediMetni(bool word)
        {
            return word ? "Word’e dönüştürülemedi: " : "Aranabilir PDF yapılamadı: ";
        }

        private void DonusumBaslat(Donusum d)
        {
            // kok is copied to a local before the worker task starts, so the task uses the folder
            // that was current at this moment.
            string yol = d.Kaynak, kokKlasor = kok;
            bool pdf = DosyaPdfMi(yol);
            // The busy flags are set on the UI thread before the task starts, so Mesgul blocks the
            // queues immediately.
            isVar = true;
            if (pdf) pdfIsliyor = true;
            Durum((d.Word ? WordeDonusturuluyorMetni : AranabilirYapiliyorMetni) +
                  Path.GetFileName(yol), Tasarim.TX2);
            // The progress callback returned here is invoked from the worker while PDF pages are
            // rendered. Non-PDF sources show a job card instead.
            Action<string, int, int> ilerleme = PdfOkumaBasla(new List<string> { yol });
            if (!pdf) IsKartiEkleme(null, YeniBelgeAciliyorMetni);
            Dugmeler();
            Task.Run(delegate
            {
                TaramaKaydi yeni = null;
                string hata = null, uyari = null;
                try
                {
                    // The size is checked before the whole file is read, with a separate limit for
                    // PDFs. An oversized file throws an IOException, which the catch below turns
                    // into the error text through KisaNeden.
                    long boyut = new FileInfo(yol).Length;
                    if (boyut > (pdf ? PdfOkuyucu.DosyaEnCokBayt : DosyaEnCokBayt))
                        throw new IOException(Path.GetFileName(yol) + " çok büyük");
                    byte[] okunan = File.ReadAllBytes(yol);
                    List<byte[]> sayfalar = null;
                    HashSet<byte[]> orijinaller = null;
                    if (pdf)
                    {
                        // A null page list means rendering failed. Its warning then becomes the
                        // error and is cleared so it is not shown twice; otherwise the warning is
                        // kept and shown after success.
                        sayfalar = PdfOkuyucu.SayfalariJpeg(
                            okunan, PdfOkuyucu.EnCokSayfa, YkFotoEnCok,
                            (okunan2, toplam2) => ilerleme(null, okunan2, toplam2),
                            PdfVazgecildiMi, out uyari);
                        if (sayfalar == null)
                        {
                            hata = uyari ?? "PDF açılamadı.";
                            uyari = null;
                        }
                        else orijinaller = new HashSet<byte[]>(sayfalar);
                    }
                    else sayfalar = new List<byte[]> { okunan };
                    if (hata == null)
                        yeni = TaramaDeposu.YeniBelge(kokKlasor,
                                   Path.GetFileNameWithoutExtension(yol), "belge",
                                   "tam", sayfalar, false, orijinaller);
                }
                catch (Exception e) { hata = KisaNeden(e); }
                // Both delegates given to Don clear the busy flags, so Mesgul cannot stay true
                // whichever path Don takes.
                Don(delegate
                {
                    isVar = false;
                    pdfIsliyor = false;
                    // Once the form has closed, only the flags are reset.
                    if (kapandi) return;
                    // A cancelled PDF read drops the conversion without an error message, and the
                    // timer restarts so the queue continues.
                    if (pdfVazgecildi && pdf)
                    {
                        donusum = null;
                        Dugmeler();
                        DisSaatBaslat();
                        return;
                    }
                    // Failure closes the job card, clears the slot and reports the output-specific
                    // prefix followed by the reason.
                    if (yeni == null)
                    {
                        IsKartiKapat();
                        donusum = null;
                        Durum(DonusturulemediMetni(d.Word) + hata, Tasarim.ER);
                        Dugmeler();
                        DisSaatBaslat();
                        return;
                    }
                    // Setting the record id and time arms both the two-minute timeout in
                    // DisSaatTik and the save in BekleyenDonusum. donusum stays set, so the form
                    // remains busy until one of them runs.
                    d.Kimlik = yeni.Kimlik;
                    d.KayitZamani = DateTime.UtcNow;
                    if (uyari != null) Durum(uyari, Tasarim.WA);
                    YeniKaydiGoster(yeni.Kimlik, GorunenAd(yeni));
                }, delegate
                {
                    isVar = false;
                    pdfIsliyor = false;
                });
            });
        }

        /// <summary>Dönüşen belge gösterilince çalışır: o belge hâlâ seçiliyse kaynak dosyanın yanına
        /// aranabilir PDF ya da Word olarak kaydedilir.</summary>
        private void BekleyenDonusum()
        {
            Donusum d = donusum;
            TaramaKaydi k = liste.SeciliKayit;
            // Nothing happens with no pending conversion, one already started, a record not yet
            // created, or no selection.
            if (d == null || d.Basladi || d.Kimlik == null || k == null) return;
            // Any other selected record cancels the pending conversion instead of waiting for it.
            if (k.Kimlik != d.Kimlik)
            {
                // Seçili kayıt dönüşen belge değil; bekleyen dönüşüm bırakılır.
                donusum = null;
                Durum(DonusumBirakildiMetni, Tasarim.WA);
                DisSaatBaslat();
                return;
            }
            // Basladi is set before the checks, so repeat calls return early and the timeout in
            // DisSaatTik no longer applies.
            d.Basladi = true;
            // Saving needs a ready preview: a print object with no marks still to be applied and
            // with content.
            if (baski == null || k.IsaretlenecekVar || baski.Isaretlenecek || BaskiBos(baski))
            {
                // Önizleme yoksa dönüşüm kaydedilmeden bırakılır.
                donusum = null;
                Durum(DonusturulemediMetni(d.Word) + "önizleme hazırlanamadı", Tasarim.ER);
                DisSaatBaslat();
                return;
            }
            // Output goes to the source's folder. Word output keeps the source name with a .docx
            // extension. PDF output adds AranabilirEki to the name, so a source PDF named "a.pdf"
            // is not overwritten by the new "a" + suffix + ".pdf".
            MetinKaydet(d.Word, new KayitHedefi
            {
                Klasor = Path.GetDirectoryName(d.Kaynak),
                Ad = Path.GetFileNameWithoutExtension(d.Kaynak) + (d.Word ? "" : AranabilirEki),
                Uzanti = d.Word ? "docx" : "pdf"
            });
        }

        private void DonusumBitti()
        {
            // Clearing the slot ends busy state from this conversion, and the timer restart lets
            // the next queued conversion begin.
            donusum = null;
            DisSaatBaslat();
        }
		#endregion
		#region E-posta
		// ---- E-posta ile gönder (PDF) -----------------------------------

		private bool EpostaOlur()
        {
            // E-mail needs a single selection and an enabled PDF button.
            return !TopluSecimVar() && bPdf.Enabled;
        }

        private void EpostaKomutu()
        {
            // The same check as the menu state is repeated here, so the command is a no-op
            // whenever e-mail is unavailable.
            if (EpostaOlur()) PdfKaydet(true);
        }

        /// <summary>PDF diske yazıldıktan sonra çağrılır; e-posta açılırken UI donmaz.</summary>
        private void EpostaAc(string yol)
        {
            Durum("E-posta hazırlanıyor…", Tasarim.TX2);
            // The result is passed through Don before any form state or status text is touched.
            Eposta.Ac(yol, IntPtr.Zero, delegate(bool ok)
            {
                Don(delegate
                {
                    if (kapandi) return;
                    if (ok)
                    {
                        Durum("E-posta açıldı: " + Path.GetFileName(yol), Tasarim.OK);
                        return;
                    }
                    // When no mail program opens, Explorer is started with /select so the saved
                    // PDF is highlighted. Any failure there is ignored because the status message
                    // already names the path.
                    Durum("E-posta programı açılamadı. PDF kaydedildi; e-postanıza ekleyin: " + KisaYol(yol), Tasarim.WA);
                    try
                    {
                        var s2 = Process.Start("explorer.exe", "/select,\"" + yol + "\"");
                        if (s2 != null) s2.Dispose();
                    } catch (Exception) { }
                }, delegate { });
            });
        }
        #endregion
		#region Düzenleme (elle taşı/boyutlandır, döndür, kitapçık sırası)
		// ---- Düzenleme (elle taşı/boyutlandır, döndür, kitapçık sırası) -

		private void DuzenlemeKur()
        {
            // The three editing buttons start disabled; DuzenlemeDugmeleri runs whenever the model
            // is built or dropped.
            bSayfaEkle = Dugme(DuzSayfaEkleMetni, DugmeBicimi.Ikincil);
            bSayfaSil = Dugme(DuzSayfaSilMetni, DugmeBicimi.Ikincil);
            bSifirla = Dugme(SifirlaKisaMetni, DugmeBicimi.Ikincil);
            foreach (SkButon b in new[] { bSayfaEkle, bSayfaSil, bSifirla })
            {
                b.Enabled = false;
                b.Font = Tasarim.Metin(9.25f, true);
                sag.Controls.Add(b);
            }
            bSayfaEkle.Click += delegate { BelgeMenusu(bSayfaEkle, null); };
            bSayfaSil.Click += delegate { DuzSayfaSil(); };
            bSifirla.Click += delegate { DuzSifirla(); };

            duzMenu = new ContextMenuStrip();
            // Sistem vurgusu menü satırını beyaz uzattığı için ortak çizici: kenar boşluksuz,
            // tutarlı vurgu, ayırıcılar boydan boya.
            duzMenu.Renderer = new MenuCubuguCizici();
            duzMenu.ShowImageMargin = false;
            duzMenu.Font = Tasarim.Metin(9.5f, false);
            DuzMenuOgesi("Gerçek boyut", delegate { DuzKutuIsle(YerlesimHesap.GercekBoyut); });
            DuzMenuOgesi("90° döndür", delegate { DuzDondurKomutu(); });
            DuzMenuOgesi("Sayfaya ortala", delegate { DuzKutuIsle(DuzSayfayaOrtala); });
            // The move submenu holds only a separator when it is created here.
            duzTasiMenu = new ToolStripMenuItem(DuzTasiMetni);
            duzTasiMenu.ForeColor = Tasarim.TX;
            duzTasiMenu.DropDownItems.Add(new ToolStripSeparator());
            DuzAltMenuBicim(duzTasiMenu, false);
            duzMenu.Items.Add(duzTasiMenu);
            DuzEkMenuKur();

            goruntuleyici.FareAsagi += DuzFareAsagi;
            goruntuleyici.FareHareket += DuzFareHareket;
            goruntuleyici.FareYukari += DuzFareYukari;
            goruntuleyici.FareCiftTik += DuzFareCiftTik;
            // Leaving the viewer clears hover state, and the early return avoids a repaint when
            // nothing was hovered.
            goruntuleyici.MouseLeave += delegate
            {
                if (duzUzerinde == null && duzUzerindeYazi < 0) return;
                duzUzerinde = null;
                duzUzerindeYazi = -1;
                goruntuleyici.Invalidate();
            };
            goruntuleyici.UstCiz = DuzUstCiz;
            goruntuleyici.SayfaSirasiDegisti += DuzSayfaSirasi;
            goruntuleyici.SayfaDegisti += delegate { DuzSayfaDegisti(); };
            goruntuleyici.KucukResimSagTik += DuzKucukSagTik;
            goruntuleyici.GeriYineleVar = true;
            // Undo first restores a deletion from the trash when one can be undone, and only
            // otherwise undoes a layout edit.
            goruntuleyici.GeriAlIstendi += delegate
            {
                if (CopGeriAlinir()) SilmeyiGeriAl();
                else DuzGeriAl();
            };
            goruntuleyici.YineleIstendi += delegate { DuzYinele(); };
        }

        private void DuzMenuOgesi(string metin, EventHandler tik)
        {
            var o = new ToolStripMenuItem(metin);
            o.ForeColor = Tasarim.TX;
            o.Click += tik;
            duzMenu.Items.Add(o);
        }

        /// <summary>Düzenleme modelini kaydın geçerli baskısına göre hazırlar ya da bırakır.
        /// Düzen: uygulanan şablonun düzeni, yoksa Sıkı; kimlik ve belge kayıtlarında her zaman Sıkı,
        /// şablonsuz toplu içerikte Toplu. Aynı baskı ve kayıt için model yeniden kurulmaz.</summary>
        private void DuzenlemeModeli(TaramaKaydi k, bool goster)
        {
            KopyaBaskisi ss = baski;
            // A model is only possible for a shown record with no pending marks and a print object
            // that has a layout.
            bool olur = goster && k != null && !k.IsaretlenecekVar && ss != null
                        && !ss.Isaretlenecek && ss.Yerlesim != null;
            if (!olur)
            {
                // A model is dropped only if one exists, so the buttons refresh only when the
                // state actually changes.
                if (duzKutular != null)
                {
                    DuzModelBirak();
                    DuzenlemeDugmeleri();
                }
                return;
            }
            // The same print object (by reference) and the same record id keep the existing model,
            // preserving its selection and undo history.
            if (duzKutular != null && ss == duzBaski && k.Kimlik == duzKimlik) return;
            DuzModelBirak();
            TaramaIcerigi ic = sonIc;
            HazirListe hl = ic != null ? HazirListeler.Bul(ic.ListeId) : null;
            List<SigdirOge> ogeler = BaskiOgeleri(ss);
            Sablon sb = UygulananSablon(k.Kimlik, ic);
            // The layout checks run in order and a later one wins: the template's layout or Siki
            // first, then Siki for kimlik and belge records, then Toplu for bulk content without a
            // template.
            SigdirDuzen duzen = sb != null ? sb.Duzen : SigdirDuzen.Siki;
            if (k.Tur == "kimlik" || k.Tur == "belge") duzen = SigdirDuzen.Siki;
            if (ic != null && ic.Toplu && sb == null) duzen = SigdirDuzen.Toplu;
            duzBaski = ss;
            duzKimlik = k.Kimlik;
            duzOgeler = ogeler;
            duzDuzen = duzen;
            duzListe = hl;
            duzKutular = YerlesimHesap.Kutular(ss.Yerlesim);
            // The page count is taken from the boxes with a minimum of one page.
            duzSayfaSayisi = YerlesimHesap.SayfaSayisi(duzKutular, Math.Max(1, ss.Yerlesim.Yuzler.Count));
            duzSonuc = YerlesimHesap.Sonuc(duzKutular);
            // duzUygulanan holds the signature of the boxes as laid out, and duzSimdi holds a
            // snapshot of the current state.
            duzUygulanan = DuzSikiImza(duzKutular);
            duzSimdi = DuzAnlikAl();
            // DuzModelBirak calls KayitGecmisiniSakla before clearing duzKimlik and the undo
            // stacks, and this call follows once the new id is set. Together they bracket each
            // record's editing session.
            KayitGecmisiniYukle(k.Kimlik);
            DuzenlemeDugmeleri();
            DuzModelEk();
            if (BaskiBos(ss)) Durum(BosBelgeMetni, Tasarim.WA);
            SayfaPanosuModelKuruldu(k);
        }

        /// <summary>Düzenleme modelini, seçimleri ve geri alma geçmişini boşaltır.</summary>
        private void DuzModelBirak()
        {
            // YkBirak and the history call run first, while duzKimlik still names the record being
            // left.
            YkBirak();
            KayitGecmisiniSakla();
            duzBaski = null;
            duzKimlik = null;
            duzKutular = null;
            duzOgeler = null;
            duzListe = null;
            duzSonuc = null;
            duzSecili = null;
            duzUzerinde = null;
            duzYazi = -1;
            duzUzerindeYazi = -1;
            duzSayfa = -1;
            duzIs = DuzIs.Yok;
            duzSurukluyor = false;
            duzEtiket = null;
            // NaN means no guide line on either axis.
            duzKilX = duzKilY = double.NaN;
            duzCoklu.Clear();
            duzGrupBas.Clear();
            duzKutuSecimi = false;
            DuzHizaSeritYaz();
            duzGeri.Clear();
            duzIleri.Clear();
            duzSimdi = null;
            duzUygulanan = "";
            DuzModelEkBirak();
            // The cursor is reset only when it differs, which avoids a needless property set.
            if (goruntuleyici != null && goruntuleyici.Cursor != Cursors.Default)
                goruntuleyici.Cursor = Cursors.Default;
            duzBasKutu = null;
            if (goruntuleyici != null)
            {
                // -1 clears any thumbnail drop target.
                goruntuleyici.KucukResimHedef(-1);
                goruntuleyici.SeritKenarKaydirDur();
            }
        }

        /// <summary>Düzenleme etkinken gösterilen sayfa sayısı; değilse baskının sayfa sayısı.</summary>
        private int DuzenlemeSayfaSayisi(int baskiSayfasi)
        {
            // The model's page count applies only when it was built for the current print object.
            if (duzKutular == null || duzBaski == null || duzBaski != baski) return baskiSayfasi;
            return duzSayfaSayisi;
        }

        private bool DuzenlemeOlur()
        {
            TaramaKaydi k = liste.SeciliKayit;
            // Editing also requires the selected record to be editable and to be the record the
            // model was built for.
            return duzKutular != null && duzBaski != null && duzBaski == baski
                   && DuzenlenebilirMi(k) && k.Kimlik == duzKimlik;
        }

        private bool DuzenlemeAcik()
        {
            // The region tool "bolge" turns editing off even when a model exists.
            return DuzenlemeOlur() && goruntuleyici.Visible && arac != "bolge";
        }

        /// <summary>Düzenleme modeli etkinse sayfayı modelin yerleşimine göre çizer ve true döner;
        /// değilse false döner.</summary>
        private bool DuzenlemeSayfasiCiz(Graphics g, int i)
        {
            KopyaBaskisi ss = baski;
            SigdirSonuc su = duzSonuc;
            // Any mismatch returns false so the caller draws the print normally.
            if (duzKutular == null || ss == null || ss != duzBaski || su == null) return false;
            // An out-of-range page or one with no placements still counts as drawn and shows the
            // placeholder text.
            if (i < 0 || i >= su.Yuzler.Count || su.Yuzler[i].Yerlesimler.Count == 0)
            {
                DuzBosSayfaCiz(g);
                return true;
            }
            KopyaYazdirma.YuzCiz(g, su.Yuzler[i], ss.Gorsel, 0f, 0f);
            BaskiKatmani katman = onizlemeKatmani;
            // Overlay errors are swallowed so the page image still appears.
            if (katman != null) { try { BaskiCizim.Ciz(g, katman, 0f, 0f); } catch (Exception) { } }
            return true;
        }


        /// <summary>Yerleştirilecek fotoğraf yoksa sayfanın ortasına silik bir açıklama yazar.</summary>
        private static void DuzBosSayfaCiz(Graphics g)
        {
            // The font is cached in a static field and uses World units, so its size of 6 scales
            // with the page transform. The text is centred in the full page rectangle.
            if (duzBosFont == null)
                duzBosFont = new Font(Tasarim.Metin(10f, false).FontFamily, 6f, FontStyle.Regular, GraphicsUnit.World);
            using (StringFormat sf = new StringFormat())
            using (SolidBrush f = new SolidBrush(Color.FromArgb(170, 176, 190)))
            {
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Center;
                g.DrawString(BosSayfaMetni, duzBosFont, f, new RectangleF(0f, 0f, GoruntuleyiciHesap.A4G, GoruntuleyiciHesap.A4Y), sf);
            }
        }

        // Graphics.TransformPoints(Device, World) gibi: dönüşüm, sayfa birimi ve ölçekle aygıt pikseline taşır.
        private static void AygitNoktalari(System.Drawing.Graphics g, PointF[] p)
        {
            // The world transform is applied first. Page units are then turned into pixels using
            // units per inch (25.4 for millimetres, 72 for points, 300 for Document). Other units
            // use PageScale alone. For example, Millimeter with scale 1 at 96 DPI gives 96 / 25.4
            // ≈ 3.78 pixels per millimetre.
            using (Matrix m = g.Transform) m.TransformPoints(p);
            GraphicsUnit u = g.PageUnit;
            float b = u == GraphicsUnit.Millimeter ? 25.4f : u == GraphicsUnit.Inch ? 1f : u == GraphicsUnit.Point ? 72f : u == GraphicsUnit.Document ? 300f : 0f;
            float sx = b > 0f ? g.PageScale * g.DpiX / b : g.PageScale, sy = b > 0f ? g.PageScale * g.DpiY / b : g.PageScale;
            for (int k = 0; k < p.Length; k++) p[k] = new PointF(p[k].X * sx, p[k].Y * sy);
        }

        /// <summary>Düzen kutularını ve seçim çerçevelerini piksel biriminde sayfanın üstüne çizer;
        /// böylece çizgiler görünümün ölçeğinden bağımsız ince kalır.</summary>
        private void DuzUstCiz(System.Drawing.Graphics g, int i)
        {
            if (arac == "bolge")
            {
                // Metin seçme aracında yalnızca seçim izi çizilir.
                MetinSecCiz(g, i);
                return;
            }
            if (duzKutular == null || duzBaski == null || duzBaski != baski) return;
            // Mapping the two page corners gives the device origin and the scale. For example,
            // corners landing at x = 100 and x = 500 with A4G = 200 give s = 2 and ox = 100.
            PointF[] uc = { new PointF(0f, 0f), new PointF(GoruntuleyiciHesap.A4G, GoruntuleyiciHesap.A4Y) };
            AygitNoktalari(g, uc);
            float s = (uc[1].X - uc[0].X) / GoruntuleyiciHesap.A4G, ox = uc[0].X, oy = uc[0].Y;
            // A zero or negative scale draws nothing.
            if (s <= 0f) return;
            duzPxMm = s;                        // mm başına piksel
            // After the reset, drawing is in raw pixels, so pen widths stay fixed at any zoom.
            g.ResetTransform();
            g.PageUnit = GraphicsUnit.Pixel;
            g.PageScale = 1f;
            Rectangle alan = goruntuleyici.ClientRectangle;
            // Visible child controls are clipped out so frames never paint over them.
            using (Region r = new Region(alan))
            {
                foreach (Control c in goruntuleyici.Controls)
                    if (c.Visible) r.Exclude(c.Bounds);
                g.Clip = r;
            }
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // While yk is active, only its overlay is drawn, and only on its own page.
            if (yk != null)
            {
                if (yk.Kutu.Sayfa == i) YkCiz(g, s, ox, oy);
                return;
            }
            // A selected page with no box or text selected gets a frame drawn 4 px outside the
            // page edge.
            if (i == duzSayfa && duzSecili == null && duzYazi < 0)
                using (Pen p = new Pen(Tasarim.AC, 2f))
                    g.DrawRectangle(p, ox - 4f, oy - 4f, uc[1].X - ox + 8f, uc[1].Y - oy + 8f);
            // Seçili ya da imleç altındaki yazının çerçevesi.
            List<BaskiYazisi> ayarliYaziK = (duzYazi >= 0 || duzUzerindeYazi >= 0) ? DuzYazilari() : null;
            if (ayarliYaziK != null)
            {
                // One time value is taken for the whole loop, so every text box is computed
                // against the same moment.
                DateTime a = DateTime.Now;
                for (int y = 0; y < ayarliYaziK.Count; y++)
                {
                    if (y != duzYazi && y != duzUzerindeYazi) continue;
                    BaskiYazisi yz = ayarliYaziK[y];
                    if (yz == null) continue;
                    double kx, kyy, kgg, khh;
                    YaziFiligranHesap.Kutu(yz, a, out kx, out kyy, out kgg, out khh);
                    // Selected text gets a 2 px dashed frame; hovered text gets a 1 px solid one.
                    // Both are padded by 3 px.
                    using (Pen p = new Pen(y == duzYazi ? Tasarim.PR : Tasarim.AC,
                                           y == duzYazi ? 2f : 1f))
                    {
                        if (y == duzYazi) p.DashStyle = DashStyle.Dash;
                        g.DrawRectangle(p, ox + (float)kx * s - 3f,
                                        oy + (float)kyy * s - 3f,
                                        (float)kgg * s + 6f, (float)khh * s + 6f);
                    }
                }
            }
            YerlesimKutusu uz = duzUzerinde;
            // The hover frame is skipped for boxes that are already selected or part of a
            // multi-selection.
            if (uz != null && uz != duzSecili && !duzCoklu.Contains(uz) && uz.Sayfa == i)
                DuzIncCerceve(g, uz, s, ox, oy);
            if (duzKutuSecimi && duzKutuSayfa == i) DuzSecimKutusuCiz(g, s, ox, oy);
            YerlesimKutusu sc = duzSecili;
            // Handles, guides and labels are drawn only on the page holding the selected box.
            if (sc == null || sc.Sayfa != i) return;
            if (DuzCokluVar) DuzCokluCiz(g, s, ox, oy);
            else YerlesimDuzenleyici.SecimCiz(g, sc, s, ox, oy, duzKilX, duzKilY);
            // Edge distances appear only while a move is actually being dragged.
            if (duzIs == DuzIs.Tasi && duzSurukluyor) DuzKenarOlcusuCiz(g, s, ox, oy);
            YerlesimDuzenleyici.EtiketCiz(g, duzEtiket, duzFare, alan);
        }

        /// <summary>Seçili olmayan düzenlenebilir kutunun ince çerçevesi.</summary>
        private static void DuzIncCerceve(Graphics g, YerlesimKutusu k, float s,
                                          float ox, float oy)
        {
            // The graphics state is saved and restored so the rotation does not affect later
            // drawing. For example, OrtaX = 50, s = 2 and ox = 10 put the rotation centre at x =
            // 110, and the rectangle is drawn centred on it.
            GraphicsState dur = g.Save();
            try
            {
                g.TranslateTransform(ox + (float)k.OrtaX * s, oy + (float)k.OrtaY * s);
                g.RotateTransform((float)k.Aci);
                float gg = (float)k.G * s, hh = (float)k.H * s;
                using (Pen p = new Pen(Tasarim.AC, 1f))
                    g.DrawRectangle(p, -gg / 2f, -hh / 2f, gg, hh);
            }
            finally { g.Restore(dur); }
        }

        /// <summary>Seçili kayıt düzenlenen kayıtsa etkin baskının yazıları; değilse ya da
        /// okunamazsa null.</summary>
        private List<BaskiYazisi> DuzYazilari()
        {
            TaramaKaydi k = liste.SeciliKayit;
            // Null is returned when another record is selected, and also when reading the active
            // print throws.
            if (k == null || k.Kimlik != duzKimlik) return null;
            try { return EtkinBaski(k).Yazilar; }
            catch (Exception) { return null; }
        }

        /// <summary>Düzenlenen kaydın yazı kopyası; yoksa etkin baskının yazılarından kopyalanıp
        /// saklanır ve düzen değişmiş olarak işaretlenir.</summary>
        private List<BaskiYazisi> DuzKayitYazilari()
        {
            List<BaskiYazisi> ys;
            // The list is cached per record id, and a stored null is rebuilt. Later calls return
            // the same list object, so edits to it accumulate for that record.
            if (kayitYazilari.TryGetValue(duzKimlik, out ys) && ys != null) return ys;
            ys = DuzYaziKopyasi(DuzYazilari());
            kayitYazilari[duzKimlik] = ys;
            DuzenKirli(duzKimlik);
            return ys;
        }
        #endregion
    }
}
