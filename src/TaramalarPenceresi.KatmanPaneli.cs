/*
 * Carries out page and layer edits in the layout editor and manages a delayed progress card. Drag
 * cancelling, moving an item to another page and deleting a page all work on the shared
 * duzKutular, duzOgeler and duzBaski.Cikarilan collections. Each takes a DuzImza signature first,
 * and DuzBitir compares against it afterwards. A timer shows the progress card only if a task is
 * still running after IsKartiHesap.GecikmeMs, and a PDF read reports its progress through the
 * returned delegate. KatmanlarYenile rebuilds the layer panel from KatmanModeli, or from the crop
 * model while cropping, and keeps resized face thumbnails cached in katmanResimleri keyed by
 * source image.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace SeldeTor
{
    internal sealed partial class TaramalarPenceresi : Form
    {
        /// <summary>
        /// Returns false when nothing is in progress. Otherwise it clears every piece of drag
        /// state, puts the dragged text or box back where it started, and hands the pre-drag
        /// signature to DuzBitir. Returning true tells the caller that the cancel used up the
        /// input.
        /// </summary>
        private bool DuzSurukIptal()
        {
            if (duzIs == DuzIs.Yok) { return false; }
            // The kind of drag is captured before duzIs is reset, because the branch below still
            // needs it.
            DuzIs hangi = duzIs;
            duzIs = DuzIs.Yok;
            duzSurukluyor = false;
            duzKilX = duzKilY = double.NaN;   // kılavuz çizgileri iptal edilince silinir
            duzEtiket = null;
            goruntuleyici.KucukResimHedef(-1);
            goruntuleyici.SeritKenarKaydirDur();
            if (hangi == DuzIs.Yazi)
            {
                List<BaskiYazisi> yz = DuzYazilari();
                // The text is restored only when its index is in range and its position differs
                // from the saved duzYaziX/duzYaziY. The write goes to DuzKayitYazilari at the same
                // index that was read from DuzYazilari.
                if (yz != null && duzYazi >= 0 && duzYazi < yz.Count && yz[duzYazi] != null
                    && (yz[duzYazi].X != duzYaziX || yz[duzYazi].Y != duzYaziY))
                {
                    BaskiYazisi k = DuzKayitYazilari()[duzYazi];
                    k.X = duzYaziX; k.Y = duzYaziY;
                    KatmanYenile(liste.SeciliKayit);
                }
                // BaskiDegisti fires only if the signature really differs from the one taken when
                // the drag began.
                if (DuzImza() != duzOnceImza) { BaskiDegisti(); }
            }
            else if (!DuzGrupBasaDon()) { DuzBasaDon(duzSecili); }
            DuzBitir(duzOnceImza);
            DuzYenile();
            return true;
        }

        // "Sayfaya taşı" alt menüsü her açılışta silinip yeniden kurulur.
        private void DuzTasiKur()
        {
            // The selection is read once, so every page item is enabled or disabled against the
            // same box.
            YerlesimKutusu t = duzSecili;
            List<ToolStripItem> eski = new List<ToolStripItem>();
            // Old items are copied out and disposed only after Clear, so the collection is never
            // changed while it is being enumerated.
            foreach (ToolStripItem o in duzTasiMenu.DropDownItems) { eski.Add(o); }
            duzTasiMenu.DropDownItems.Clear();
            foreach (ToolStripItem o in eski) { o.Dispose(); }
            for (int s = 0; s < duzSayfaSayisi; s++)
            {
                // A per-iteration copy, because a for loop variable is shared and every handler
                // would otherwise see the final value.
                int sayfa = s;
                ToolStripMenuItem m = new ToolStripMenuItem((s + 1).ToString(CultureInfo.InvariantCulture) + DuzSayfaEki);
                m.ForeColor = Tasarim.TX;
                // The page the selection already sits on is disabled, and with no selection all
                // pages are enabled. With 3 pages and the box on index 1, items "1" and "3" are
                // enabled and "2" is not.
                m.Enabled = t == null || t.Sayfa != s;
                m.Click += delegate { DuzSayfayaTasi(sayfa); };
                duzTasiMenu.DropDownItems.Add(m);
            }
            duzTasiMenu.DropDownItems.Add(new ToolStripSeparator());
            ToolStripMenuItem yeni = new ToolStripMenuItem(DuzYeniSayfaMetni);
            yeni.ForeColor = Tasarim.TX;
            // New pages are offered only below 20 pages.
            yeni.Enabled = duzSayfaSayisi < 20;
            yeni.Click += delegate { DuzSayfayaTasi(-1); };
            duzTasiMenu.DropDownItems.Add(yeni);
        }

        // Seçili öğeyi başka bir sayfada boş bir yere taşır.
        // hedef -1: yeni sayfa oluşturulur ve öğe oraya konur.
        private void DuzSayfayaTasi(int hedef)
        {
            YerlesimKutusu k = duzSecili;
            // A target of -1 passes these guards because it is negative; the same page or an index
            // at or beyond the page count returns at once.
            if (!DuzenlemeAcik() || k == null || hedef == k.Sayfa || hedef >= duzSayfaSayisi) { return; }
            DuzOkBitir();
            string onceki = DuzImza();
            int once = duzSayfaSayisi;
            if (hedef < 0)
            {
                // If SayfaEkle refuses to add a page, nothing is moved, even though DuzOkBitir has
                // already run.
                if (!YerlesimHesap.SayfaEkle(ref duzSayfaSayisi)) { return; }
                hedef = duzSayfaSayisi - 1;
            }
            double x, y;
            // The free position on the target page is worked out before the box is moved there.
            YerlesimHesap.BosYerBul(duzKutular, k, hedef, out x, out y);
            YerlesimHesap.SayfayaTasi(k, hedef, x, y);
            duzYazi = -1;
            duzSayfa = hedef;
            goruntuleyici.CetvelSayfasi = duzSayfa;
            // The change flag is taken against the signature recorded before the move, and it
            // gates DuzKenarDenetle further down.
            bool değişti = DuzImza() != onceki;
            // Page thumbnails are rebuilt only when a new page was actually added.
            if (duzSayfaSayisi != once) { DuzSayfalariYenile(); }
            DuzBitir(onceki);
            goruntuleyici.SayfayaGit(hedef);
            if (değişti) { DuzKenarDenetle(k, -1); }
        }

        // Bir sayfadaki öğeler, her biri bir kez.
        private List<SigdirOge> DuzSayfaOgeleri(int sayfa)
        {
            // An item can have several boxes, such as front and back, on the same page, so
            // Contains keeps each item to one entry.
            List<SigdirOge> sonuc = new List<SigdirOge>();
            if (duzKutular != null)
            {
                foreach (YerlesimKutusu k in duzKutular)
                {
                    if (k == null || k.Sayfa != sayfa || k.Oge == null) { continue; }
                    if (!sonuc.Contains(k.Oge)) { sonuc.Add(k.Oge); }
                }
            }
            return sonuc;
        }

        // Sayfa silinebilir mi?
        private bool DuzSayfaSilinir(int sayfa)
        {
            // A page cannot be deleted when editing is not possible or there is no item list.
            if (!DuzenlemeOlur() || duzOgeler == null) { return false; }
            if (sayfa < 0 || sayfa >= duzSayfaSayisi) { return false; }
            foreach (YerlesimKutusu k in duzKutular)
            {
                if (k == null || k.Sayfa != sayfa) { continue; }
                // A box on the page with no item, or with an item DuzOgeNo cannot find (a negative
                // number), blocks deletion. YerlesimHesap.SayfaSilinir then has the final say.
                if (k.Oge == null || DuzOgeNo(k.Oge) < 0) { return false; }
            }
            return YerlesimHesap.SayfaSilinir(duzKutular, duzSayfaSayisi, sayfa);
        }

        // Sayfadaki öğeler baskı dışına çıkarılır, sayfa kaldırılır.
        private void DuzSayfaKaldir(int sayfa)
        {
            if (!DuzSayfaSilinir(sayfa)) { return; }
            DuzOkBitir();
            // Son dolu sayfa silinecek: belge silinsin mi, boş mu kalsın?
            if (DuzSonDoluSayfa(sayfa))
            {
                // Yes deletes the whole document, No goes on to delete the page and leave it
                // empty, and any other result cancels.
                DialogResult d = OnayPenceresi.Sec(this, DuzSayfaSilMetni, SilSonSayfaMetni, SilBelgeMetni, SilBosBirakMetni);
                if (d == DialogResult.Yes) { BelgeSilOnayli(); return; }
                if (d != DialogResult.No) { return; }
            }
            string onceki = DuzImza();
            List<SigdirOge> giden = DuzSayfaOgeleri(sayfa);
            foreach (SigdirOge o in giden)
            {
                // numara öğe çıkarılmadan önce alınır
                int no = DuzOgeNo(o);
                // Copies are taken of all of the item's boxes, including those on other pages.
                // Boxes on the deleted page get 20, which is outside every valid index since the
                // count never exceeds 20. Later pages shift down: deleting index 1 of 3 moves a
                // box on 2 to 1.
                List<YerlesimKutusu> cikan = DuzKutuKopyasi(duzKutular.FindAll(delegate(YerlesimKutusu k) { return ReferenceEquals(k.Oge, o); }));
                foreach (YerlesimKutusu ck in cikan)
                {
                    if (ck.Sayfa == sayfa) { ck.Sayfa = 20; }
                    else if (ck.Sayfa > sayfa) { ck.Sayfa--; }
                }
                // The saved copies let KatmanModeli still show the removed item's size and
                // position.
                duzCikanKutular[o] = cikan;
                duzKutular.RemoveAll(delegate(YerlesimKutusu k) { return ReferenceEquals(k.Oge, o); });
                duzOgeler.Remove(o);
                duzBaski.Cikarilan.Add(o);
                DuzCikarilanYaz(no, true);
            }
            // SayfaSil updates the remaining boxes and lowers duzSayfaSayisi through the ref.
            YerlesimHesap.SayfaSil(duzKutular, ref duzSayfaSayisi, sayfa);
            duzSecili = null; duzUzerinde = null;
            duzYazi = -1; duzUzerindeYazi = -1;
            // The current page is clamped into range. Deleting index 2 of 3 leaves 2 pages, so
            // min(2, 1) gives 1; with no pages left, Max gives 0.
            duzSayfa = Math.Max(0, Math.Min(sayfa, duzSayfaSayisi - 1));
            DuzSayfalariYenile();
            DuzBitir(onceki);
            if (giden.Count > 0) { DuzCikarilanSatirlari(); }
            goruntuleyici.SayfayaGit(duzSayfa);
            // The success message appears only when the document is not empty; otherwise
            // DuzBelgeDenetle's warning stays.
            if (DuzBelgeDenetle()) { Durum(SayfaSilindiMetni, Tasarim.OK); }
        }

        // Küçük resimde sağ tık: sayfa menüsü
        private void DuzKucukSagTik(int sayfa, Point ekran)
        {
            // Right-clicking a thumbnail makes that page current and clears the selection. It also
            // enables delete and add under the same rules as elsewhere, then opens the menu at the
            // screen point converted to viewer coordinates.
            if (!DuzenlemeAcik() || sayfa < 0 || sayfa >= duzSayfaSayisi) { return; }
            DuzOkBitir();
            duzSeritSayfa = sayfa;
            duzSecili = null;
            duzYazi = -1;
            duzSayfa = sayfa;
            DuzYenile();
            goruntuleyici.SayfayaGit(sayfa);
            duzSeritSilOgesi.Enabled = DuzSayfaSilinir(sayfa);
            duzSeritEkleOgesi.Enabled = duzSayfaSayisi < 20;
            SayfaPanosuMenuDurumu();
            Tasarim.MenuGoster(duzSeritMenu, goruntuleyici, goruntuleyici.PointToClient(ekran));
        }

        // Baskıdaki tüm öğeler dışarı çıkarıldıysa belge boştur.
        private static bool BaskiBos(KopyaBaskisi b)
        {
            // A null print job, or one with no item numbers, counts as not empty. With 3 numbers
            // and 3 excluded items, the counts meet and it is empty.
            if (b == null || b.OgeNolari.Count <= 0) { return false; }
            return b.Cikarilan.Count >= b.OgeNolari.Count;
        }

        // Belge boşaldı mı? Boşsa durum satırında uyarı gösterilir.
        private bool DuzBelgeDenetle()
        {
            Dugmeler();
            if (BaskiBos(baski)) { Durum(BosBelgeMetni, Tasarim.WA); return false; }
            // artık boş değil: bayat uyarı kalmasın
            if (lDurum != null && lDurum.Text == BosBelgeMetni) { lDurum.Text = ""; }
            return true;
        }

        // ---- İş kartı --------------------------------------------------------
        private void IsKartiKur()
        {
            // The card starts hidden and is added to the centre panel. Both its own size changes
            // and panel resizes call IsKartiYerlestir again.
            isKarti = new IsKarti();
            isKarti.Visible = false;
            isKarti.VazgecDugmesi.Click += delegate { IsKartiVazgec(); };
            isKarti.SizeChanged += delegate { IsKartiYerlestir(); };
            orta.Controls.Add(isKarti);
            orta.Resize += delegate { IsKartiYerlestir(); };
            isKartiGecikme = new Timer();
            isKartiGecikme.Interval = IsKartiHesap.GecikmeMs;   // eşik: bu sürede bitenlere kart çıkmaz
            isKartiGecikme.Tick += delegate {
                isKartiGecikme.Stop();
                // isKartiAcik and kapandi are checked again on the tick, because the task or the
                // window may have closed while the delay ran.
                if (isKartiAcik && !kapandi) { IsKartiYerlestir(); isKarti.Visible = true; isKarti.BringToFront(); }
            };
        }

        private void IsKartiAc(string baslik, string bilgi, string adim, double oran, bool vazgecilir)
        {
            if (isKarti == null || kapandi) { return; }
            isKartiAcik = true;
            isKartiHazirlikta = false;
            isKarti.Ayarla(baslik, bilgi, adim, oran, vazgecilir);
            IsKartiYerlestir();
            // The delay is started only when the card is hidden and no countdown is running;
            // updates to a visible card only change its content.
            if (!isKarti.Visible && !isKartiGecikme.Enabled) { isKartiGecikme.Start(); }
        }

        // PDF okuması başlarken kart açılır; dönen eylem okuma ilerlemesini bildirir.
        private Action<string, int, int> PdfOkumaBasla(List<string> yollar)
        {
            // The cancel flag is reset, and the total size of the files is summed. A file whose
            // length cannot be read is skipped silently and adds nothing.
            pdfVazgecildi = false;
            long bayt = 0;
            foreach (string y in yollar) { try { bayt += new FileInfo(y).Length; } catch (Exception) { } }
            isKartiBaslik = IsKartiHesap.Baslik(yollar);
            isKartiBilgi = IsKartiHesap.Bilgi(bayt, 0);
            IsKartiAc(isKartiBaslik, isKartiBilgi, PdfAciliyor, -1, true);
            bool cok = yollar.Count > 1;
            // This returned callback captures the byte total. Once cancelled it does nothing; the
            // info line is refreshed only while the card is open, then the step text and ratio are
            // set.
            return delegate(string dosya, int okunan, int toplam) {
                    if (pdfVazgecildi) { return; }
                    if (isKartiAcik) { isKartiBilgi = IsKartiHesap.Bilgi(bayt, toplam); isKarti.BilgiAyarla(isKartiBilgi); }
                    isKarti.AdimAyarla(IsKartiHesap.Aciliyor(dosya, okunan, toplam), IsKartiHesap.Oran(okunan, toplam));
                };
        }

        private bool PdfVazgecildiMi() { return pdfVazgecildi; }

        /// <summary>
        /// Same update as the callback above, but the byte total is passed in and it also returns
        /// when the card is closed or missing.
        /// </summary>
        private void IsKartiOkuma(string dosya, int okunan, int toplam, long bayt)
        {
            if (!isKartiAcik || isKarti == null || pdfVazgecildi) { return; }
            isKartiBilgi = IsKartiHesap.Bilgi(bayt, toplam);
            isKarti.BilgiAyarla(isKartiBilgi);
            isKarti.AdimAyarla(IsKartiHesap.Aciliyor(dosya, okunan, toplam), IsKartiHesap.Oran(okunan, toplam));
        }

        /// <summary>
        /// Hides the card and stops a pending delay, but keeps the timer for later tasks.
        /// </summary>
        private void IsKartiKapat()
        {
            isKartiAcik = false;
            isKartiHazirlikta = false;
            if (isKartiGecikme != null) { isKartiGecikme.Stop(); }
            if (isKarti != null) { isKarti.Visible = false; }
        }

        // Okumadan kalan başlık ve bilgi varsa ekleme aşamasında onlar kullanılır.
        private void IsKartiEkleme(string ad, string adim)
        {
            // A title left by the PDF read is used together with its info; otherwise the given
            // name is used with empty info. Both are cleared so a later task does not reuse them,
            // and this stage cannot be cancelled.
            string baslik = isKartiBaslik ?? ad;
            string bilgi = isKartiBaslik != null ? isKartiBilgi : "";
            isKartiBaslik = null;
            isKartiBilgi = null;
            IsKartiAc(baslik, bilgi, adim, -1, false);
        }

        // Okuma bitti; iş yoksa kart kapanır, varsa Hazırlanıyor aşamasına geçer.
        private void IsKartiHazirligaGec()
        {
            // When there is nothing to prepare (isVar false) the card closes; otherwise it stays
            // open with a step and a -1 ratio.
            if (!isKartiAcik) { return; }
            if (!isVar) { IsKartiKapat(); return; }
            isKartiHazirlikta = true;
            isKarti.AdimAyarla("Hazırlanıyor…", -1, false);
        }

        private void IsKartiHazirlikBitti()
        {
            // Closes only when still in the preparing stage. IsKartiAc resets that flag, so a card
            // opened for another task in between is left alone.
            if (isKartiHazirlikta) { IsKartiKapat(); }
        }

        /// <summary>
        /// Cancelling is allowed only when the card is open and the card itself reports that it can
        /// be cancelled.
        /// </summary>
        private bool IsKartiVazgecilir { get { return isKartiAcik && isKarti != null && isKarti.Vazgecilir; } }

        private void IsKartiVazgec()
        {
            if (!IsKartiVazgecilir) { return; }
            // The flag is the one that PdfVazgecildiMi and the progress callbacks read.
            pdfVazgecildi = true;
            isKartiBaslik = null;
            isKartiBilgi = null;
            IsKartiKapat();
            Durum("Vazgeçildi.", Tasarim.TX2);
        }

        // Ortadaki panelde ortalanır, biraz yukarıda durur.
        private void IsKartiYerlestir()
        {
            if (isKarti == null || orta == null) { return; }
            // The card is centred and lifted 24 px, with at least 8 px of margin. A 400×300 panel
            // and a 200×100 card give (100, 76).
            Point yer = new Point(Math.Max(8, (orta.ClientSize.Width - isKarti.Width) / 2),
                Math.Max(8, (orta.ClientSize.Height - isKarti.Height) / 2 - 24));
            if (isKarti.Location != yer) { isKarti.Location = yer; }
            // Child index 0 is the front of the z-order, so BringToFront runs only when the card
            // is visible and not already on top.
            if (isKarti.Visible && orta.Controls.GetChildIndex(isKarti, false) > 0) { isKarti.BringToFront(); }
        }

        private void IsKartiBirak()
        {
            isKartiAcik = false;
            if (isKartiGecikme != null)
            {
                isKartiGecikme.Stop();
                isKartiGecikme.Dispose();
                isKartiGecikme = null;
            }
        }

        // ==================== katman paneli =================================

        private void KatmanlarKur()
        {
            // The header and panel start hidden, with all their events wired up; KatmanlarYenile
            // decides when they are shown.
            lBolKatman = SagBolumBasligi("KATMANLAR");
            katmanPaneli = new KatmanPaneli();
            katmanPaneli.Ipucu = KatmanIpucuMetni;
            katmanPaneli.YeniSayfaYazisi = KatmanYeniSayfaMetni;
            katmanPaneli.SatirTik += KatmanSatirTik;
            katmanPaneli.YuzTik += KatmanYuzTik;
            katmanPaneli.CiftTik += KatmanCiftTik;
            katmanPaneli.GozTik += KatmanGozTik;
            katmanPaneli.BaslikTik += KatmanBaslikTik;
            katmanPaneli.Birakildi += KatmanBirakildi;
            lBolKatman.Visible = false;
            katmanPaneli.Visible = false;
            sag.Controls.Add(lBolKatman);
            sag.Controls.Add(katmanPaneli);
        }

        /// <summary>
        /// Returns the next free y. A hidden panel takes no space, and a shown one adds its
        /// measured height plus a 6 px gap.
        /// </summary>
        private int KatmanYerlesim(int x, int w, int y)
        {
            if (katmanPaneli == null || !katmanGorunur) { return y; }
            y = SagBolum(lBolKatman, x, w, y);
            int yk = katmanPaneli.Olc(w);
            katmanPaneli.Bounds = new Rectangle(x, y, w, yk);
            return y + yk + 6;
        }

        private void KatmanlarYenile()
        {
            if (katmanPaneli == null || sag == null) { return; }
            // Kırpma açıkken panel kırpmanın katmanlarını gösterir.
            if (KirpmaAcik)
            {
                string yukOzeti;
                // In crop mode the rows come from the viewer's crop model, and the new-page label
                // is turned off.
                List<KatmanGrubu> km = goruntuleyici.Kirp.Katmanlar(out yukOzeti);
                lBolKatman.Text = "KATMANLAR · " + yukOzeti;
                int kirpOnceki = katmanPaneli.Height;
                katmanPaneli.Ipucu = "Satıra tıklayın: seçim seçilir. ✕: seçimi siler. Numaralar ön ve arka yüzü eşler.";
                katmanPaneli.YeniSayfaYazisi = null;
                katmanPaneli.Ayarla(km);
                bool yeni = !katmanGorunur;
                katmanGorunur = true;
                lBolKatman.Visible = true;
                katmanPaneli.Visible = true;
                // A full right-column layout runs only when the panel has just appeared or its
                // measured height (at width at least 120) has changed; otherwise a repaint is
                // enough.
                if (yeni || katmanPaneli.Olc(Math.Max(120, katmanPaneli.Width)) != kirpOnceki) { SagYerlesim(); }
                else { katmanPaneli.Invalidate(); }
                return;
            }
            katmanPaneli.Ipucu = KatmanIpucuMetni;
            katmanPaneli.YeniSayfaYazisi = KatmanYeniSayfaMetni;
            bool goster = DuzenlemeOlur() && duzBaski != null && yk == null && !KirpmaAcik;
            if (!goster)
            {
                if (!katmanGorunur) { return; }
                // While the panel is visible it stays up when a stale view is showing, or when
                // work is running with boxes present outside crop or yk mode.
                if (BayatGosteriliyor() || (isVar && duzKutular != null && yk == null && !KirpmaAcik)) { return; }
                katmanGorunur = false;
                lBolKatman.Visible = false;
                katmanPaneli.Visible = false;
                katmanPaneli.Ayarla(null);
                // Hiding with a null argument releases every cached thumbnail.
                KatmanResimleriBirak(null);
                SagYerlesim();
                return;
            }
            string ozet;
            List<KatmanGrubu> grup = KatmanModeli(out ozet);
            lBolKatman.Text = "KATMANLAR · " + ozet;
            int onceki = katmanPaneli.Height;
            katmanPaneli.Ayarla(grup);
            bool goruluyor = !katmanGorunur;
            katmanGorunur = true;
            lBolKatman.Visible = true;
            katmanPaneli.Visible = true;
            if (goruluyor || katmanPaneli.Olc(Math.Max(120, katmanPaneli.Width)) != onceki) { SagYerlesim(); }
            else { katmanPaneli.Invalidate(); }
        }

        /// <summary>
        /// Builds one group per page, plus optional "Baskı dışı" and "Eksik" groups. It fills rows
        /// from the current items and the excluded ones, then sorts and numbers them and returns
        /// the summary text through ozet.
        /// </summary>
        private List<KatmanGrubu> KatmanModeli(out string ozet)
        {
            List<KatmanGrubu> gruplar = new List<KatmanGrubu>();
            Dictionary<int, KatmanGrubu> bolmeler = new Dictionary<int, KatmanGrubu>();
            for (int s = 0; s < duzSayfaSayisi; s++)
            {
                KatmanGrubu g = new KatmanGrubu();
                g.Sayfa = s; g.Baslik = "Sayfa " + (s + 1).ToString(CultureInfo.InvariantCulture);
                g.Etkin = (s == duzSayfa);
                gruplar.Add(g); bolmeler[s] = g;
            }
            KatmanGrubu disari = null;
            HashSet<YerlesimKutusu> secililer = new HashSet<YerlesimKutusu>(DuzSecilenler());
            HashSet<Image> gorseller = new HashSet<Image>();
            List<SigdirOge> tum = new List<SigdirOge>();
            if (duzOgeler != null) { tum.AddRange(duzOgeler); }
            // Excluded items are added after the current ones, each only once.
            foreach (SigdirOge o in duzBaski.Cikarilan) { if (!tum.Contains(o)) { tum.Add(o); } }
            int say = 0;
            foreach (SigdirOge o in tum)
            {
                bool disariMi = duzBaski.Cikarilan.Contains(o);
                List<YerlesimKutusu> parcalar;
                if (disariMi)
                {
                    // Excluded items use the box copies saved when their page was deleted, or none
                    // at all.
                    if (!duzCikanKutular.TryGetValue(o, out parcalar)) { parcalar = new List<YerlesimKutusu>(); }
                }
                else
                {
                    parcalar = duzKutular.FindAll(delegate(YerlesimKutusu k) { return ReferenceEquals(k.Oge, o); });
                }
                // A current item without any box is left out, while an excluded one is always
                // listed.
                if (!disariMi && parcalar.Count == 0) { continue; }
                // The first box whose face is not "arka" represents the row; only if none exists
                // is the first box used.
                YerlesimKutusu temsil = parcalar.Find(delegate(YerlesimKutusu k) { return k.Yuz != "arka"; });
                if (temsil == null && parcalar.Count > 0) { temsil = parcalar[0]; }
                KatmanGrubu g;
                // With no representative box, or a page index outside the groups (such as 20), the
                // row goes into "Baskı dışı".
                if (temsil == null || !bolmeler.TryGetValue(temsil.Sayfa, out g))
                {
                    if (disari == null) { disari = new KatmanGrubu(); disari.Sayfa = -1; disari.Baslik = "Baskı dışı"; }
                    g = disari;
                }
                KatmanSatiri s = new KatmanSatiri();
                s.Anahtar = o; s.Sayfa = g.Sayfa; s.Disari = disariMi;
                string ad;
                s.Ad = duzBaski.OgeAdlari.TryGetValue(o, out ad) && !string.IsNullOrEmpty(ad) ? ad : "Belge";
                s.Tur = o.Tur == "kimlik" ? "Kimlik" : o.Tur == "kart" ? "Kart" : "Belge";
                double gw = temsil != null ? temsil.GercekG : 0;
                double gh = temsil != null ? temsil.GercekY : 0;
                // The size text is empty when there is no representative box or its width is 0.
                s.Alt = (gw > 0 ? YerlesimDuzenleyici.Mm(gw) + " × " + YerlesimDuzenleyici.Mm(gh) + " mm" : "") +
                    (disariMi ? " · baskı dışı" : "");
                if (temsil != null)
                {
                    RectangleF ara = DuzKutuAlani(temsil);
                    s.SiraX = ara.Left; s.SiraY = ara.Top;
                }
                Dictionary<string, Bitmap> gorselleri;
                duzBaski.Gorseller.TryGetValue(o, out gorselleri);
                // Faces are checked in a fixed order, and a face with no source image adds
                // nothing. Excluded rows get a null key, so their faces point at no box.
                foreach (string yuz in new string[] { "on", "arka", "belge" })
                {
                    Bitmap kaynak = null;
                    if (gorselleri != null) { gorselleri.TryGetValue(yuz, out kaynak); }
                    YerlesimKutusu ky = parcalar.Find(delegate(YerlesimKutusu k) { return k.Yuz == yuz; });
                    if (kaynak == null) { continue; }
                    KatmanYuzu y = new KatmanYuzu();
                    y.Etiket = yuz == "on" ? "ön" : yuz == "arka" ? "arka" : "sayfa";
                    y.Anahtar = disariMi ? null : ky;
                    y.Secili = ky != null && secililer.Contains(ky);
                    // Document pages get 52 px thumbnails and other types 36 px. The source is
                    // recorded so that its cached thumbnail is kept.
                    y.Resim = KatmanResmi(kaynak, o.Tur == "belge" ? 52 : 36);
                    gorseller.Add(kaynak);
                    s.Yuzler.Add(y);
                    if (y.Secili) { s.Secili = true; }
                }
                s.ArkaYok = o.Tur != "belge" && !o.ArkaVar;
                g.Satirlar.Add(s);
                say++;
            }
            foreach (KatmanGrubu g in gruplar)
            {
                // Rows whose tops differ by more than 10 go top to bottom; closer rows go left to
                // right. For a at (50, 0) and b at (10, 8), the gap is 8, so b comes first.
                g.Satirlar.Sort(delegate(KatmanSatiri a, KatmanSatiri b) {
                    return Math.Abs(a.SiraY - b.SiraY) > 10 ? a.SiraY.CompareTo(b.SiraY) : a.SiraX.CompareTo(b.SiraX);
                });
            }
            // The excluded group is added after sorting, so its rows keep their collection order.
            if (disari != null) { gruplar.Add(disari); }
            // baskı sırası: sayfa 1, 2, 3, sonra dışarıda kalanlar
            int no = 0;
            foreach (KatmanGrubu g in gruplar)
            {
                // Numbers run on across groups: 2 rows on page 1 and 1 on page 2 give 1, 2, 3.
                foreach (KatmanSatiri s in g.Satirlar) { s.No = ++no; }
                g.Ek = g.Satirlar.Count.ToString(CultureInfo.InvariantCulture) + " öğe";
            }
            // Hazır listede var, bu belgede yok: ayrı grupta gösterilir, numaralanmaz.
            int eksikSayi = 0;
            // The missing group appears only when the stored identity matches the current document
            // and the list is not empty.
            if (eksikKimlik != null && eksikKimlik == duzKimlik && eksikler.Count > 0)
            {
                KatmanGrubu eg = new KatmanGrubu();
                eg.Sayfa = -1; eg.Baslik = "Eksik";
                foreach (HazirListeOgesi e in eksikler)
                {
                    KatmanSatiri s = new KatmanSatiri();
                    s.Eksik = true; s.Sayfa = -1; s.Anahtar = e;
                    s.Ad = e.Ad ?? ""; s.Tur = "eksik"; s.Alt = "listede var, çekilmedi";
                    eg.Satirlar.Add(s);
                }
                eksikSayi = eg.Satirlar.Count;
                eg.Ek = eksikSayi.ToString(CultureInfo.InvariantCulture) + " öğe";
                gruplar.Add(eg);
            }
            // Thumbnails of sources not met in this pass are released.
            KatmanResimleriBirak(gorseller);
            // The item count covers numbered rows only; missing entries are reported separately.
            ozet = say.ToString(CultureInfo.InvariantCulture) + " öğe · " + duzSayfaSayisi.ToString(CultureInfo.InvariantCulture)
                + " sayfa" + (eksikSayi > 0 ? " · " + eksikSayi.ToString(CultureInfo.InvariantCulture) + " eksik" : "");
            return gruplar;
        }

        // Katman küçük resmi: verilen yüksekliğe ölçeklenir, genişlik 8–120 arasında tutulur.
        // Kaynak görsel başına bir kez üretilir ve önbellekte tutulur.
        private Bitmap KatmanResmi(Bitmap kaynak, int yuk)
        {
            Bitmap r;
            if (katmanResimleri.TryGetValue(kaynak, out r)) { return r; }
            try
            {
                // Width follows the source's aspect ratio at the given height, is clamped to
                // 8–120, and the height is kept at least 1. A 860×540 source at 36 gives 57.
                int gen = Math.Max(8, Math.Min(120, (int)Math.Round(yuk * kaynak.Width / (double)Math.Max(1, kaynak.Height))));
                r = new Bitmap(gen, yuk);
                using (Graphics g = Graphics.FromImage(r))
                {
                    g.Clear(Color.White);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.DrawImage(kaynak, new Rectangle(0, 0, gen, yuk));
                }
            }
            catch (Exception) { r = null; }
            if (r != null) { katmanResimleri[kaynak] = r; }
            return r;
        }

        // kalan null: önbellekteki tüm küçük resimler bırakılır; değilse yalnız kalanda olmayanlar.
        private void KatmanResimleriBirak(HashSet<Image> kalan)
        {
            // Keys are gathered first and removed afterwards, because changing the dictionary
            // while enumerating it throws.
            List<Image> gidenler = new List<Image>();
            foreach (KeyValuePair<Image, Bitmap> kv in katmanResimleri)
            {
                if (kalan == null || !kalan.Contains(kv.Key)) { gidenler.Add(kv.Key); }
            }
            foreach (Image g in gidenler)
            {
                katmanResimleri[g].Dispose();
                katmanResimleri.Remove(g);
            }
        }

        private bool KatmanOlur()
        {
            // Layer actions need editing to be open, with yk null and cropping off.
            return DuzenlemeAcik() && yk == null && !KirpmaAcik;
        }
    }
}
