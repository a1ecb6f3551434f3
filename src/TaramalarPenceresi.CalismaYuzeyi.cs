/*
 * Runs the form's work surface for two tools: reading an identity card and reading text from
 * regions the user draws. It also saves recognized text to Word or PDF. Background work returns
 * through Don callbacks, and a result is used only while the form is open and the aracSurum value
 * captured at start still matches. AracKapat increments that counter, so late results are dropped
 * and their bitmaps disposed. The page bitmap in aracGorsel is shared with the canvas (tuval) and
 * is released only through GorselBirak. In identity mode a 100 ms timer watches the foreground
 * window until the user picks a target window, and then the fields are typed into it on a worker
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SeldeTor
{
    sealed partial class TaramalarPenceresi : Form
    {
        /// <summary>
        /// Applies a finished tool load on the UI thread. A stale call (form closed, version
        /// changed or tool closed) disposes the incoming bitmap and returns, because no other code
        /// holds it. Otherwise this method frees the previous image and takes ownership of bmp.
        /// Cases are checked in this order: an error, then no selected page, then identity mode
        /// with or without an MRZ result, and last the missing-language flag.
        /// </summary>
        void AracHazir(int surum, TaramaIcerigi ic, List<MetinSayfasi> sl, MetinSayfasi sec,
            System.Drawing.Bitmap bmp, MrzSonucu mrz, System.Drawing.RectangleF vurgu,
            bool dilYok, Exception hata)
        {
            if (kapandi || surum != aracSurum || arac == null) { if (bmp != null) bmp.Dispose(); return; }
            aracIcerik = ic;
            aracSayfalar = sl ?? new List<MetinSayfasi>();
            GorselBirak();
            aracGorsel = bmp;
            // IndexOf yields -1 when sec is absent from the list, the same value used for "no
            // page".
            aracSayfa = sec != null ? aracSayfalar.IndexOf(sec) : -1;

            tuval.Gorsel = bmp; tuval.Sayfa = aracSayfa; tuval.Metin = null;
            tuval.Vurgu = vurgu; tuval.VurguMetni = "Makine okunur satırlar";

            if (hata != null)
            {
                string dyay = hata is OcrDilYokHatasi
                    ? "Windows'ta Türkçe yazı okuma paketi yüklü değil. Ayarlar › Zaman ve dil › Dil'den Türkçe'yi ekleyin."
                    : "Okunamadı: " + KisaNeden(hata);
                // The error text is drawn on the canvas only when there is no image to show; with
                // an image it goes to the panel or status line instead.
                if (bmp == null) tuval.Metin = dyay;
                if (arac == "kimlik") KimlikGoster(null, dyay, Tasarim.ER, null);
                else Durum(dyay, Tasarim.ER);
            }
            else if (sec == null)
            {
                tuval.Metin = arac == "kimlik" ? "Yalnız kimlik kartında" : "Bu kayıtta sayfa yok.";
                if (arac == "kimlik") KimlikGoster(null, "Yalnız kimlik kartında", Tasarim.WA, null);
            }
            else if (arac == "kimlik")
            {
                if (mrz == null)
                    KimlikGoster(null, "Makine okunur satırlar bulunamadı. Arka yüzü yeniden tarayın.",
                        Tasarim.WA, null);
                else
                {
                    string uyari = null;
                    // An invalid MRZ with no listed warnings still gets a generic "check the data"
                    // warning, so a failed check is never shown silently.
                    if (!mrz.Gecerli) uyari = mrz.Uyarilar.Count > 0
                        ? string.Join(" ", mrz.Uyarilar.ToArray()) : "Bilgileri denetleyin.";
                    KimlikGoster(mrz, "Makine okunur satırlardan okundu.", Tasarim.OK, uyari);
                }
            }
            else if (dilYok) Durum("Windows'ta Türkçe yazı okuma paketi yüklü değil. Ayarlar › Zaman ve dil › Dil'den Türkçe'yi ekleyin.", Tasarim.ER);

            // The header is laid out after the page state is set, because its label and arrows
            // depend on aracSayfa and aracSayfalar.
            CalismaUstYerlesim();
            tuval.Invalidate();
        }

        /// <summary>
        /// Leaves the tool view and returns to the list. Incrementing aracSurum makes AracHazir,
        /// SayfaGit and BolgeEkle ignore any result still pending. The target-window wait is
        /// stopped first, so its timer cannot tick against the cleared state.
        /// </summary>
        void AracKapat()
        {
            if (arac == null) return;
            HedefBeklemeDur();
            arac = null; aracKayit = null; aracSurum++;
            aracIcerik = null;
            aracSayfalar = new List<MetinSayfasi>();
            aracSayfa = -1;
            sayfaYukleniyor = false;
            KimlikGoster(null, "", Tasarim.TX2, null);
            bolgeler.Clear();
            BolgeGuncelle();
            MetinSecBirak();
            GorselBirak();
            tuval.Vurgu = System.Drawing.RectangleF.Empty;
            tuval.Metin = null;
            kimlikPaneli.Visible = false; bolgePaneli.Visible = false; calisma.Visible = false;
            orta.Visible = true;
            // Restores the shortcut hint that was saved in kisayolEski.
            KisayolYaz(kisayolEski);
            AracDugmeleri();
            liste.Focus();
        }

        /// <summary>
        /// Syncs the two toggle buttons with the active tool; region mode also switches the viewer
        /// into text-selection mode.
        /// </summary>
        void AracDugmeleri()
        {
            if (bKimlikArac == null) return;
            bKimlikArac.Checked = arac == "kimlik";
            bBolgeArac.Checked = arac == "bolge";
            if (goruntuleyici != null) goruntuleyici.MetinSecKipi = arac == "bolge";
        }

        void KisayolYaz(string metin)
        {
            lKisayol.Text = metin ?? "";
            // The label is sized to its text plus 32 px of padding; null is shown as empty.
            lKisayol.Width = TextRenderer.MeasureText(lKisayol.Text, lKisayol.Font).Width + 32;
        }

        /// <summary>
        /// The canvas reference is cleared before the bitmap is disposed, so the canvas never
        /// paints a disposed image.
        /// </summary>
        void GorselBirak()
        {
            if (tuval != null) { tuval.Gorsel = null; tuval.Invalidate(); }
            if (aracGorsel != null) { aracGorsel.Dispose(); aracGorsel = null; }
        }

        /// <summary>
        /// Builds a display-ready bitmap for one page. It decodes the stored file bytes, then
        /// either perspective-corrects the page to a face size from eight corner values or applies
        /// reading-skew correction, and finally rotates if needed. It throws IcerikHatasi when the
        /// page is null or its Dosya index is outside the file list. It is static and reads no form
        /// state, so the Task.Run workers call it.
        /// </summary>
        internal static System.Drawing.Bitmap SayfaGorseli(TaramaIcerigi ic, TaramaSayfasi sy)
        {
            if (sy == null || sy.Dosya < 0 || sy.Dosya >= ic.Dosyalar.Count)
                throw new IcerikHatasi("Sayfa dosyası yok.");
            RgbaGoruntu g;
            // The decoded source bitmap and its stream live only while BitmapOku converts them;
            // both are disposed once g holds the pixels.
            using (MemoryStream ms = new MemoryStream(ic.Dosyalar[sy.Dosya]))
            using (System.Drawing.Bitmap b = new System.Drawing.Bitmap(ms))
                g = Goruntu.BitmapOku(b);
            double[] k = DuzCekim.Koseler(sy);
            // Eight values mean four x,y corner pairs; null or any other length falls through to
            // skew correction.
            if (k != null && k.Length == 8)
            {
                System.Drawing.Size bo = MetinAraclariVeri.YuzBoyutu(k);
                g = Goruntu.Duzelt(g, k, bo.Width, bo.Height, true);
            }
            else g = KopyaCikti.OkumaEgimi(ic, sy, g);
            if (sy.Dondur != 0) g = Goruntu.Dondur(g, sy.Dondur);
            return Goruntu.BitmapYap(g);
        }

        /// <summary>
        /// Lays out the header row from left to right: back button, optional previous arrow, page
        /// label, optional next arrow, and a hint that fills the rest. The arrows appear only in
        /// region mode with more than one page. Example: 3 pages with aracSayfa 0 gives the label
        /// "Ad  ·  1 / 3", a disabled previous arrow and an enabled next arrow, and both are
        /// disabled while a page is loading.
        /// </summary>
        void CalismaUstYerlesim()
        {
            if (calismaUst == null) return;
            bool sayfaKip = arac == "bolge" && aracSayfalar.Count > 1;
            MetinSayfasi sayfa = aracSayfa >= 0 && aracSayfa < aracSayfalar.Count ? aracSayfalar[aracSayfa] : null;
            lSayfa.Text = sayfa == null ? "" : sayfa.Ad + (sayfaKip ? "  ·  " + (aracSayfa + 1) + " / " + aracSayfalar.Count : "");
            lIpucu.Text = arac == "bolge" && (sayfa == null || !sayfa.Kimlik) ? IkiSutunIpucu : "";
            bSayfaOnceki.Visible = sayfaKip; bSayfaSonraki.Visible = sayfaKip;
            bSayfaOnceki.Enabled = aracSayfa > 0 && !sayfaYukleniyor;
            bSayfaSonraki.Enabled = aracSayfa < aracSayfalar.Count - 1 && !sayfaYukleniyor;
            // duz centers the 34 px buttons vertically; for example, a 50 px header gives
            // (50-34)/2 = 8.
            int yukseklik = calismaUst.ClientSize.Height, duz = (yukseklik - 34) / 2;
            int x = 16;
            bGeriDon.Location = new System.Drawing.Point(x, duz);
            x = bGeriDon.Right + 16;
            if (sayfaKip) { bSayfaOnceki.Location = new System.Drawing.Point(x, duz); x = bSayfaOnceki.Right + 10; }
            lSayfa.Location = new System.Drawing.Point(x, (yukseklik - lSayfa.Height) / 2);
            x = lSayfa.Right + 10;
            if (sayfaKip) { bSayfaSonraki.Location = new System.Drawing.Point(x, duz); x = bSayfaSonraki.Right + 16; }
            // The hint keeps a width of at least 10 px even when the row overflows the header.
            lIpucu.Bounds = new System.Drawing.Rectangle(x, 0, Math.Max(10, calismaUst.ClientSize.Width - 16 - x), yukseklik);
        }

        /// <summary>
        /// Moves d pages in region mode, clamped to the page range. Example: at index 2 of 3 pages
        /// with d = +1, hedef stays 2 and nothing happens. The page is rendered on a worker.
        /// sayfaYukleniyor blocks further paging and region adding until the result is applied.
        /// </summary>
        void SayfaGit(int d)
        {
            if (arac != "bolge" || aracIcerik == null || sayfaYukleniyor || aracSayfa < 0) return;
            int hedef = Math.Max(0, Math.Min(aracSayfalar.Count - 1, aracSayfa + d));
            if (hedef == aracSayfa) return;
            // The version is captured so that a result arriving after the tool was closed or
            // reopened is dropped and its bitmap disposed.
            int surum = aracSurum;
            TaramaIcerigi ic = aracIcerik; TaramaSayfasi sy = aracSayfalar[hedef].Bilgi;
            sayfaYukleniyor = true; CalismaUstYerlesim();
            System.Threading.Tasks.Task.Run(delegate
            {
                System.Drawing.Bitmap bmp = null; Exception hata = null;
                try { bmp = SayfaGorseli(ic, sy); }
                catch (Exception e) { hata = e; }
                Don(delegate
                {
                    if (kapandi || surum != aracSurum) { if (bmp != null) bmp.Dispose(); return; }
                    // The loading flag is cleared on failure too, so the arrows re-enable; on
                    // failure the current page stays shown.
                    sayfaYukleniyor = false;
                    if (hata != null) Durum("Sayfa açılamadı: " + KisaNeden(hata), Tasarim.ER);
                    else { GorselBirak(); aracGorsel = bmp; aracSayfa = hedef; tuval.Gorsel = bmp; tuval.Sayfa = hedef; tuval.Metin = null; }
                    CalismaUstYerlesim(); tuval.Invalidate();
                }, delegate { if (bmp != null) bmp.Dispose(); });
            });
        }

        /// <summary>
        /// Fills the four field rows from r, or blanks them when r is null. A copy button is
        /// enabled only for a non-empty value. Row 2 is marked "✓ doğru" when Mrz.TcGecerli accepts
        /// it. Row 3 gets a plain check unless a warning starts with "Doğum". Forma yaz is enabled
        /// only with at least one field and no write in progress.
        /// </summary>
        void KimlikGoster(MrzSonucu r, string durum, System.Drawing.Color renk, string uyari)
        {
            kimlikBilgi = r != null ? MetinAraclariVeri.KimlikBilgileri(r) : null;
            kDurum.Text = durum ?? ""; kDurum.ForeColor = renk;
            bool dg = false;
            if (r != null) foreach (string s in r.Uyarilar)
                if (s.StartsWith("Doğum", StringComparison.Ordinal)) dg = true;
            for (int i = 0; i < 4; i++)
            {
                string d = kimlikBilgi != null ? kimlikBilgi[i] : "";
                // Empty values show an em dash rather than a blank.
                kDeger[i].Text = d.Length > 0 ? d : "—";
                kKopyala[i].Enabled = d.Length > 0;
                kIsaret[i].Text = i == 2 && d.Length > 0 && Mrz.TcGecerli(d) ? "✓ doğru"
                    : i == 3 && d.Length > 0 && !dg ? "✓" : "";
            }
            kUyari.Text = uyari ?? ""; kNot.Visible = kimlikBilgi != null;
            bFormaYaz.Enabled = kimlikBilgi != null && MetinAraclariVeri.BilgiSayisi(kimlikBilgi) > 0 && !formaYaziyor;
            KimlikYerlesim();
        }

        /// <summary>
        /// Normalizes the stored separator settings and highlights the matching button in each
        /// group. The code arrays are indexed the same way as the button arrays. The help text ends
        /// with the typing order for the chosen separator.
        /// </summary>
        void SecimleriBoya()
        {
            string a = MetinAraclariVeri.ArayaDuzelt(ayarlar.FormaAraya);
            string s = MetinAraclariVeri.SondakiDuzelt(ayarlar.FormaSondaki);
            for (int i = 0; i < kAraya.Length; i++) SecimBoya(kAraya[i], MetinAraclariVeri.ArayaKodlari[i] == a);
            for (int i = 0; i < kSondaki.Length; i++) SecimBoya(kSondaki[i], MetinAraclariVeri.SondakiKodlari[i] == s);
            kAciklama.Text = "Forma yaz'a basın, sonra hedef formdaki ilk alana tıklayın. Sırayla yazar: "
                + MetinAraclariVeri.SiraOzeti(a);
        }
        /// <summary>
        /// The selected state is also exposed through AccessibleDescription, not only through
        /// color.
        /// </summary>
        static void SecimBoya(SkButon b, bool secili)
        {
            b.BackColor = secili ? Tasarim.PR : Tasarim.CARD;
            b.ForeColor = secili ? Color.White : Tasarim.TX2;
            b.AccessibleDescription = secili ? "seçili" : null;
            b.Invalidate();
        }

        /// <summary>
        /// Stacks the identity panel's controls top-down from SagKenar, offset by
        /// AutoScrollPosition, which is zero or negative while scrolled. Each field row takes 52
        /// px, with an 84 px copy button on the right. The value label shrinks to its measured
        /// text, with a 40 px minimum, so the check mark sits right after it. The final height has
        /// the scroll offset removed, so the scroll range does not depend on the current scroll
        /// position.
        /// </summary>
        void KimlikYerlesim()
        {
            Panel alt = kimlikPaneli;
            if (alt == null || bFormaYaz == null) return;
            Point kay = alt.AutoScrollPosition;
            int x = 16 + kay.X, w = Math.Max(160, alt.ClientSize.Width - 32), y = SagKenar + kay.Y;
            kBaslik.Location = new Point(x, y); y += 32;
            int h = Yukseklik(kDurum, w);
            kDurum.Bounds = new Rectangle(x, y, w, h); y += h + 10;
            for (int i = 0; i < 4; i++)
            {
                kAd[i].Location = new Point(x, y);
                kKopyala[i].Bounds = new Rectangle(x + w - 84, y + 9, 84, 28);
                int isW = kIsaret[i].Text.Length > 0
                    ? TextRenderer.MeasureText(kIsaret[i].Text, kIsaret[i].Font).Width + 4 : 0;
                int degerW = Math.Max(40, w - 84 - SbKenar - isW);
                int olcuW = Math.Min(degerW, TextRenderer.MeasureText(kDeger[i].Text, kDeger[i].Font).Width + 4);
                kDeger[i].Bounds = new Rectangle(x, y + 17, olcuW, SbLejantH);
                kIsaret[i].Location = new Point(x + olcuW + 2, y + 22);
                y += 52;
            }
            h = Yukseklik(kUyari, w);
            kUyari.Bounds = new Rectangle(x, y, w, h); kUyari.Visible = h > 0;
            if (h > 0) y += h + 6;
            h = kNot.Visible ? Yukseklik(kNot, w) : 0;
            kNot.Bounds = new Rectangle(x, y, w, h); y += h + SbKenar;
            kArayaEt.Location = new Point(x, y); y += 22;
            SegYerlesim(kAraya, x, y, w); y += 42;
            kSondakiEt.Location = new Point(x, y); y += 22;
            SegYerlesim(kSondaki, x, y, w); y += SeritY;
            bFormaYaz.Bounds = new Rectangle(x, y, w, 36); y += 42;
            h = Yukseklik(kAciklama, w);
            kAciklama.Bounds = new Rectangle(x, y, w, h); y += h + 16;
            Size en = new Size(0, y - kay.Y);
            // AutoScrollMinSize is assigned only when it differs, so repeated layout calls leave
            // an unchanged scroll range alone.
            if (alt.AutoScrollMinSize != en) alt.AutoScrollMinSize = en;
        }
        /// <summary>
        /// Gives the buttons equal widths with 6 px gaps. Example: w = 300 and 3 buttons give e =
        /// (300-12)/3 = 96, at offsets 0, 102 and 204. Any remainder from the integer division is
        /// left empty on the right.
        /// </summary>
        static void SegYerlesim(SkButon[] d, int x, int y, int w)
        {
            int g = 6, e = (w - (d.Length - 1) * g) / d.Length;
            for (int i = 0; i < d.Length; i++) d[i].Bounds = new Rectangle(x + i * (e + g), y, e, 30);
        }

        /// <summary>
        /// The button works as a toggle: pressing it while waiting cancels the wait. The current
        /// foreground window is stored as hedefIlk so it cannot be picked as the target. Polling
        /// runs every 100 ms until FormaBekleSn seconds have passed.
        /// </summary>
        void FormaYazBaslat()
        {
            if (formaYaziyor) return;
            if (hedefZaman != null) { HedefBeklemeDur(); Durum("", Tasarim.TX2); return; }
            if (kimlikBilgi == null || MetinAraclariVeri.BilgiSayisi(kimlikBilgi) == 0) return;
            hedefIlk = MetinYerel.GetForegroundWindow(); hedefPencere = IntPtr.Zero;
            hedefBitis = DateTime.UtcNow.AddSeconds(FormaBekleSn);
            bFormaYaz.Text = "Hedef forma tıklayın…"; Durum("Hedef forma tıklayın…", Tasarim.AC);
            hedefZaman = new Timer(); hedefZaman.Interval = 100;
            hedefZaman.Tick += delegate { HedefDenetle(); };
            hedefZaman.Start();
        }

        /// <summary>
        /// Works in two phases. First it waits for a foreground window that is neither the starting
        /// one nor one of this program's, then sets a 300 ms delay. Second, if focus leaves that
        /// window it goes back to phase one. It types only after the delay and once the mouse
        /// button is released, so the click that chose the field has finished. The timeout applies
        /// only in phase one.
        /// </summary>
        void HedefDenetle()
        {
            // Ends the wait if the form closed, the tool changed or the identity data was cleared.
            if (kapandi || arac != "kimlik" || kimlikBilgi == null) { HedefBeklemeDur(); return; }
            IntPtr on = MetinYerel.GetForegroundWindow();
            if (hedefPencere == IntPtr.Zero)
            {
                if (on != IntPtr.Zero && on != hedefIlk && !MetinYerel.BizimMi(on))
                { hedefPencere = on; hedefYazma = DateTime.UtcNow.AddMilliseconds(300); }
                else if (DateTime.UtcNow > hedefBitis)
                { HedefBeklemeDur(); Durum("Hedef pencere seçilmedi. Forma yaz'a yeniden basın.", Tasarim.WA); }
                return;
            }
            if (on != hedefPencere) { hedefPencere = IntPtr.Zero; return; }
            if (DateTime.UtcNow < hedefYazma || MetinYerel.FareBasili()) return;
            // The target is copied before HedefBeklemeDur clears hedefPencere, and stopping the
            // timer first keeps it from starting a second write.
            IntPtr hedef = hedefPencere; HedefBeklemeDur(); FormaYaz(hedef);
        }

        void HedefBeklemeDur()
        {
            if (hedefZaman != null) { hedefZaman.Stop(); hedefZaman.Dispose(); hedefZaman = null; }
            hedefPencere = IntPtr.Zero;
            if (bFormaYaz != null) bFormaYaz.Text = "Forma yaz";
        }

        /// <summary>
        /// Builds the typing sequence from the fields and the two separator settings; n counts the
        /// filled fields for the status message. Writing runs on a worker, and any exception
        /// becomes Yazilamadi. formaYaziyor keeps the button disabled until FormaYazildi runs.
        /// </summary>
        void FormaYaz(IntPtr hedef)
        {
            List<Parca> dizi = MetinAraclariVeri.YazmaDizisi(kimlikBilgi, ayarlar.FormaAraya, ayarlar.FormaSondaki);
            int n = MetinAraclariVeri.BilgiSayisi(kimlikBilgi);
            if (dizi.Count == 0) return;
            formaYaziyor = true; bFormaYaz.Enabled = false; Durum("Yazılıyor…", Tasarim.TX2);
            Yazici y = new Yazici(ayarlar);
            // Gives the writer a way to read the target window's current title.
            y.PencereBasligi = delegate { return MetinYerel.Baslik(hedef); };
            System.Threading.Tasks.Task.Run(delegate
            {
                YazmaSonucu s;
                try { s = y.Yaz(dizi); }
                catch (Exception) { s = YazmaSonucu.Yazilamadi; }
                Don(delegate { FormaYazildi(s, n); }, delegate { });
            });
        }

        /// <summary>
        /// The flag is cleared before the close check, so it never stays set. The button state is
        /// recomputed from the current kimlikBilgi, which may have changed during the write.
        /// </summary>
        void FormaYazildi(YazmaSonucu s, int n)
        {
            formaYaziyor = false;
            if (kapandi) return;
            bFormaYaz.Enabled = kimlikBilgi != null && MetinAraclariVeri.BilgiSayisi(kimlikBilgi) > 0;
            if (s == YazmaSonucu.Yazildi) Durum("Forma yazıldı: " + n + " bilgi", Tasarim.OK);
            else if (s == YazmaSonucu.TusIzinsiz) Durum("Forma yazılamadı: Tab ya da Enter tuşuna izin verilmemiş.", Tasarim.ER);
            else Durum("Forma yazılamadı.", Tasarim.ER);
        }

        /// <summary>
        /// Adds the region at once, so the list shows it as pending, then reads its text on a
        /// worker. The crop is taken here on the UI thread because GorselBirak may dispose
        /// aracGorsel later. The worker owns the crop and disposes it in finally. Boxes that clip
        /// to less than 2 px are ignored.
        /// </summary>
        void BolgeEkle(System.Drawing.RectangleF kutu)
        {
            if (arac != "bolge" || aracGorsel == null || aracSayfa < 0 || sayfaYukleniyor) return;
            System.Drawing.Bitmap kirpik = Kirp(aracGorsel, kutu);
            if (kirpik == null) return;
            MetinBolgesi b = new MetinBolgesi(); b.Sayfa = aracSayfa; b.Kutu = kutu; bolgeler.Add(b);
            BolgeGuncelle();
            int surum = aracSurum;
            System.Threading.Tasks.Task.Run(delegate
            {
                OcrSonucu o = null; Exception hata = null;
                try
                {
                    try { o = Ocr.BolgeOku(kirpik, new System.Drawing.RectangleF(0, 0, kirpik.Width, kirpik.Height)); }
                    catch (Exception e) { hata = e; }
                }
                finally { kirpik.Dispose(); }
                Don(delegate
                {
                    // The result is dropped if the tool changed or the user deleted this region
                    // while it was being read.
                    if (kapandi || surum != aracSurum || !bolgeler.Contains(b)) return;
                    b.Okundu = true;
                    if (hata != null)
                    {
                        b.Hata = hata is OcrDilYokHatasi
                            ? "Windows'ta Türkçe yazı okuma paketi yüklü değil. Ayarlar › Zaman ve dil › Dil'den Türkçe'yi ekleyin."
                            : "Okunamadı: " + KisaNeden(hata);
                        Durum(b.Hata, Tasarim.ER);
                    }
                    else { b.Metin = o != null ? o.Metin ?? "" : ""; b.Paragraflar = o != null ? o.Paragraflar : null; }
                    BolgeGuncelle();
                }, delegate { });
            });
        }

        /// <summary>
        /// Rounds the box to whole pixels, clips it to the image and returns null below 2 px in
        /// either size. Example: box (-5, 10, 20, 30.4) on a 100×100 image rounds to (-5, 10, 20,
        /// 30) and clips to (0, 10, 15, 30). Nearest-neighbor drawing with a half-pixel offset
        /// copies pixels 1:1 without smoothing. The caller owns the returned 24-bit bitmap.
        /// </summary>
        static System.Drawing.Bitmap Kirp(System.Drawing.Bitmap kaynak, System.Drawing.RectangleF kutu)
        {
            System.Drawing.Rectangle a = System.Drawing.Rectangle.Intersect(System.Drawing.Rectangle.Round(kutu),
                new System.Drawing.Rectangle(0, 0, kaynak.Width, kaynak.Height));
            if (a.Width < 2 || a.Height < 2) return null;
            System.Drawing.Bitmap k = new System.Drawing.Bitmap(a.Width, a.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(k))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                g.DrawImage(kaynak, new System.Drawing.Rectangle(0, 0, a.Width, a.Height),
                    a, System.Drawing.GraphicsUnit.Pixel);
            }
            return k;
        }

        /// <summary>
        /// An index outside the list is ignored.
        /// </summary>
        void BolgeSil(int sira)
        { if (sira < 0 || sira >= bolgeler.Count) return; bolgeler.RemoveAt(sira); BolgeGuncelle(); }

        void BolgeKopyala()
        { string m = MetinAraclariVeri.BolgeMetni(bolgeler); if (m.Length > 0) Panoya(m); }

        /// <summary>
        /// Refreshes everything that depends on the region list: rows, combined text, button
        /// states, canvas and viewer paint, and layout. Call it after any change to bolgeler.
        /// </summary>
        void BolgeGuncelle()
        {
            if (bListe == null) return;
            string m = MetinAraclariVeri.BolgeMetni(bolgeler);
            bListe.Doldur(bolgeler); bMetin.Text = m.Length > 0 ? m : "—";
            bKopyala.Enabled = m.Length > 0; bTemizle.Enabled = bolgeler.Count > 0; bWordBolge.Enabled = bolgeler.Count > 0;
            if (tuval != null) tuval.Invalidate();
            if (goruntuleyici != null && arac == "bolge") goruntuleyici.Invalidate();
            BolgeYerlesim();
        }

        /// <summary>
        /// Shows at most 5 list rows of 40 px. The text box fills the space above the bottom
        /// buttons, whose row top sag is pinned 50 px above the panel bottom but never less than
        /// y+122. Example: with a 600 px panel, sag = max(y+122, 550), and the text box is always
        /// at least 60 px tall.
        /// </summary>
        void BolgeYerlesim()
        {
            Panel alt = bolgePaneli;
            if (alt == null || bTemizle == null || bWordBolge == null) return;
            int x = 16, w = Math.Max(160, alt.ClientSize.Width - 32), alan = alt.ClientSize.Height;
            int y = SagKenar;
            bGeriDonBolge.Location = new Point(x, y); y += bGeriDonBolge.Height + SbKenar;
            bBaslik.Location = new Point(x, y); y += 32;
            bool bos = bolgeler.Count == 0; bBos.Visible = bos; bListe.Visible = !bos;
            int h;
            if (bos) { h = Yukseklik(bBos, w); bBos.Bounds = new Rectangle(x, y, w, h); }
            else { h = Math.Min(bolgeler.Count, 5) * 40; bListe.Bounds = new Rectangle(x, y, w, h); }
            y += h + 8;
            h = Yukseklik(bNot, w); bNot.Bounds = new Rectangle(x, y, w, h); y += h + 10;
            bMetinEt.Location = new Point(x, y); y += 24;
            int sag = Math.Max(y + 122, alan - 16 - 34);
            int metinH = Math.Max(60, sag - 42 - SbKenar - y);
            bMetin.Bounds = new Rectangle(x, y, w, metinH);
            bKopyala.Location = new Point(x, sag - 42); bWordBolge.Location = new Point(bKopyala.Right + 8, sag - 42); bTemizle.Location = new Point(x, sag);
        }

        void MetinKaydet(bool word)
        { MetinKaydet(word, null); }

        /// <summary>
        /// Exports the selected record as Word or as a PDF built with the OCR words. It returns
        /// early when there is no record, a job is running, the record is not ready or marking is
        /// pending. When a forced target was given it calls DonusumBitti on every exit path, so the
        /// caller's flow finishes. Everything the worker needs is captured before Task.Run. isVar
        /// blocks other jobs until one of the completion callbacks clears it.
        /// </summary>
        void MetinKaydet(bool word, KayitHedefi zorla)
        {
            TaramaKaydi k = liste.SeciliKayit;
            if (k == null || isVar || !HazirMi(k) || baski == null || k.IsaretlenecekVar || baski.Isaretlenecek) { if (zorla != null) DonusumBitti(); return; }
            // Region export applies only to Word, only without a forced target, and only when the
            // region tool is open on this same record with at least one region.
            bool bolgeli = zorla == null && word && arac == "bolge" && aracKayit == k.Kimlik && bolgeler.Count > 0;
            // If any region is still being read, the export waits: the user sees "Okunuyor…" and
            // nothing is saved.
            if (bolgeli) foreach (MetinBolgesi bo in bolgeler) if (!bo.Okundu) { Durum("Okunuyor…", Tasarim.TX2); return; }
            List<DocxParagraf> bolgeParagraflari = bolgeli ? MetinAraclariVeri.BolgeParagraflari(bolgeler) : null;
            int bolgeSayisi = bolgeler.Count;
            BaskiKatmani katman = null;
            KayitHedefi hedef;
            try { hedef = zorla ?? KayitYolu(k, word ? "docx" : "pdf");
                if (!word) katman = BaskiCizim.Duzen(EtkinBaski(k), DateTime.Now); }
            catch (Exception e) { Durum((word ? "Word belgesi kaydedilemedi: " : "PDF kaydedilemedi: ") + KisaNeden(e), Tasarim.ER); if (zorla != null) DonusumBitti(); return; }
            KopyaBaskisi b = baski;
            int dpi = PdfCozunurluk.Duzelt(ayarlar.PdfCozunurluk);
            long bayt = 0, pdfSinir = 0;
            // The size of each bitmap in the print job is recorded now, keyed by bitmap, and
            // passed to BaskiKelimeleri so the worker does not query those bitmaps.
            List<Dictionary<string, System.Drawing.Bitmap>> sira = new List<Dictionary<string, System.Drawing.Bitmap>>(b.Gorseller.Values);
            Dictionary<System.Drawing.Bitmap, System.Drawing.Size> boylar = new Dictionary<System.Drawing.Bitmap, System.Drawing.Size>();
            foreach (Dictionary<string, System.Drawing.Bitmap> a in sira)
                foreach (System.Drawing.Bitmap g in a.Values) if (!boylar.ContainsKey(g)) boylar[g] = g.Size;
            string klasor = k.Klasor; HashSet<int> cikarilan = MdBaskiDisi(k.Kimlik);
            TaramaIcerigi ic = bolgeli ? aracIcerik : b.Icerik;
            // In whole-page export the pages come from the print content, minus the indices
            // MdBaskiDisi returns.
            List<MetinSayfasi> sl = bolgeli ? aracSayfalar : MetinAraclariVeri.BaskiSayfalari(ic, cikarilan);
            isVar = true;
            Durum(bolgeli ? "" : "Okunuyor…", Tasarim.TX2);
            if (!bolgeli) Ilerleme("Okunuyor…");
            Dugmeler();
            System.Threading.Tasks.Task.Run(delegate
            {
                List<OkunanParca> parcalar;
                // For whole-page export an empty region list makes ParcalariOku read every page in
                // full.
                try { parcalar = ParcalariOku(ic, sl, bolgeli ? bolgeler : new List<MetinBolgesi>(),
                        delegate (int g, int t) { Ilerleme("Okunuyor… " + g + " / " + t); }); }
                catch (Exception e) { string nd = e is OcrDilYokHatasi ? "Windows'ta Türkçe yazı okuma paketi yüklü değil. Ayarlar › Zaman ve dil › Dil'den Türkçe'yi ekleyin." : "Okunamadı: " + KisaNeden(e);
                    // A read failure resets isVar and reports the error; no file is written.
                    Don(delegate { isVar = false; DonusumBitti(); Durum(nd, Tasarim.ER); Dugmeler(); }, delegate { }); return; }
                if (!bolgeli) Don(delegate { Durum("", Tasarim.TX2); Ilerleme(""); }, delegate { });
                if (word)
                    DosyaYaz(hedef.Yol(), true, delegate (string dn) { return DocxYazici.Yaz(bolgeli ? bolgeParagraflari : ParcaParagraflari(parcalar)); });
                else
                    DosyaYaz(hedef.Yol(), true, delegate (string dn)
                    {
                        return KopyaCikti.Pdf(b, BaskiKelimeleri(ic, sl, parcalar, sira, boylar), katman, dpi);
                    });
                Don(delegate
                {
                    isVar = false;
                    DonusumBitti();
                    if (word) Durum("Word belgesi kaydedildi: " + k.Ad + ".docx", Tasarim.OK);
                    else Durum("PDF kaydedildi: " + k.Ad + ".pdf", Tasarim.OK);
                    if (ayarlar.KaydedinceAc && zorla == null) KlasoruAc(klasor);
                    Dugmeler();
                }, delegate { bool sildik = zorla != null && File.Exists(hedef.Yol()); try { if (File.Exists(hedef.Yol())) File.Delete(hedef.Yol()); } catch (Exception) { }
                        DonusumBitti(); Durum((sildik && !word ? "İkinci PDF kaydedilemedi." : word ? "Word belgesi kaydedilemedi." : "PDF kaydedilemedi.") + " Aynısı dosyanız açıksa kapatın, olmadıysa ayarlarda başka klasör seçin ya da Masaüstü'nü seçin.", Tasarim.ER); Dugmeler(); });
                return;
            });
        }

        /// <summary>
        /// Reads text in two modes. With no regions, every page is read in order with progress i+1
        /// of the page count. With regions, each page is rendered at most once and only if a region
        /// lies on it. Pieces come back in region order, and a region whose Sayfa is beyond the
        /// page list yields nothing. Exceptions reach the caller.
        /// </summary>
        static List<OkunanParca> ParcalariOku(TaramaIcerigi ic, List<MetinSayfasi> sl, List<MetinBolgesi> bl, Action<int, int> ilerleme)
        {
            List<OkunanParca> parcalar = new List<OkunanParca>();
            if (bl.Count == 0)
            {
                for (int i = 0; i < sl.Count; i++) using (System.Drawing.Bitmap bmp = SayfaGorseli(ic, sl[i].Bilgi))
                    { if (ilerleme != null) ilerleme(i + 1, sl.Count); OcrSonucu o = Ocr.Oku(bmp); OkunanParca p = new OkunanParca(); p.Sayfa = i; p.Genislik = bmp.Width; p.Yukseklik = bmp.Height; p.Satirlar = o.Satirlar ?? new List<OcrSatiri>(); p.Metin = o.Metin ?? ""; p.Paragraflar = o.Paragraflar ?? new List<OcrParagrafi>(); parcalar.Add(p); }
                return parcalar;
            }
            OkunanParca[] bolgelenmis = new OkunanParca[bl.Count];
            for (int sayfa = 0; sayfa < sl.Count; sayfa++)
            {
                System.Drawing.Bitmap bmp = null;
                try
                {
                    for (int i = 0; i < bl.Count; i++) if (bl[i].Sayfa == sayfa)
                    {
                        if (bmp == null) bmp = SayfaGorseli(ic, sl[sayfa].Bilgi);
                        OkunanParca p = new OkunanParca(); p.Sayfa = sayfa; p.Genislik = bmp.Width; p.Yukseklik = bmp.Height;
                        // dilim is the same clipped rectangle Kirp uses, so its origin shifts word
                        // boxes back to page coordinates. Example: a crop at (40, 60) moves a word
                        // at (5, 3) to (45, 63).
                        System.Drawing.Rectangle dilim = System.Drawing.Rectangle.Intersect(System.Drawing.Rectangle.Round(bl[i].Kutu),
                            new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height));
                        System.Drawing.Bitmap kirpik = Kirp(bmp, bl[i].Kutu);
                        // A region too small to crop still gives a piece with only its page and
                        // size set.
                        if (kirpik != null) using (kirpik)
                        {
                            OcrSonucu o = Ocr.BolgeOku(kirpik, new System.Drawing.RectangleF(0, 0, kirpik.Width, kirpik.Height));
                            p.Metin = o.Metin ?? "";
                            if (o.Paragraflar != null) p.Paragraflar = o.Paragraflar;
                            if (o.Satirlar != null) foreach (OcrSatiri satir in o.Satirlar)
                            {
                                foreach (OcrKelimesi kelime in satir.Kelimeler)
                                    kelime.Kutu = new System.Drawing.RectangleF(kelime.Kutu.X + dilim.X, kelime.Kutu.Y + dilim.Y, kelime.Kutu.Width, kelime.Kutu.Height);
                                p.Satirlar.Add(satir);
                            }
                        }
                        bolgelenmis[i] = p;
                    }
                }
                finally { if (bmp != null) bmp.Dispose(); }
            }
            foreach (OkunanParca p in bolgelenmis) if (p != null) parcalar.Add(p);
            return parcalar;
        }

        /// <summary>
        /// Passes each piece's paragraph list, in piece order, to SayfaParagraflari for the
        /// whole-page Word document.
        /// </summary>
        static List<DocxParagraf> ParcaParagraflari(List<OkunanParca> parcalar)
        {
            List<List<OcrParagrafi>> e = new List<List<OcrParagrafi>>(); foreach (OkunanParca p in parcalar) e.Add(p.Paragraflar); return MetinAraclariVeri.SayfaParagraflari(e);
        }
    }
}
