/*
 * Builds the scans window and runs page cropping. The constructor sets up the top bar, the status
 * bar, the left column with filters and list, the centre viewer with its placeholders, and a
 * scrollable right column of print, save and filter buttons. It then calls the setup methods of
 * the other parts and loads the records. MakasKendiliginden opens cropping by itself for a record
 * that has something to mark. KirpmaUygula turns the panel's draft into new items written to the
 * crop folder, moves the record's filters, removed items and layout to the new item numbers, then
 * closes and refreshes. The isVar setter also runs deletions that were put off while work was
 * busy.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SeldeTor
{
    /// <summary>
    /// Taramalar penceresi: solda süzgeçler ve tarama listesi, ortada
    /// önizleme, sağda yazdırma ve kaydetme düğmeleri.
    /// </summary>
    internal sealed partial class TaramalarPenceresi : Form
    {
        // Seçili kayıtta işaretlenecek bir şey varsa makas kendiliğinden açılır
        // (kayıt başına bir kez). Kapatılan kayıtta yeniden açılmaz.
        private void MakasKendiliginden(TaramaKaydi k)
        {
            // When the selection moves to another record, the dismissal mark is cleared, so going
            // back to a dismissed record opens cropping again.
            string kim = k != null ? k.Kimlik : null;
            if (kim != makasSonKayit)
            {
                makasSonKayit = kim;
                if (kim != makasKapatilan) makasKapatilan = null;
            }
            // Nothing happens if cropping is already open, work is busy, the window is closing,
            // the user dismissed this record, or there is no handle yet, since BeginInvoke needs
            // one.
            if (k == null || !k.IsaretlenecekVar || KirpmaAcik || kapandi || isVar
                || kim == makasKapatilan || !IsHandleCreated) return;
            // The check is deferred through the message loop and repeated inside. Cropping opens
            // only if the same record is still selected and still qualifies.
            BeginInvoke(new MethodInvoker(() =>
            {
                TaramaKaydi guncel = liste.SeciliKayit;
                if (kapandi || KirpmaAcik || isVar || guncel == null || guncel.Kimlik != kim
                    || !guncel.IsaretlenecekVar || kim == makasKapatilan) return;
                KirpmaAc("kimlik"); // kimliği bulunan belge için kesim ekranı kendi açılır
            }));
        }

        // --- Sayfa kırpma (makas → “Bitti”) -------------------------------
        // Kesimler kırpma klasörüne yeni öğeler olarak yazılır; seçili kaydın
        // düzeni yeni öğelere taşınır.
        private void KirpmaUygula(MakasPaneli p)
        {
            // Ignores calls from a panel that is no longer the viewer's crop panel.
            if (!KirpmaAcik || goruntuleyici.Kirp != p) return;
            // While work is busy the user is asked to press Bitti again, and nothing is written.
            if (isVar)
            {
                p.Bildir("Önizleme hazırlanıyor. Birkaç saniye sonra yeniden Bitti'ye basın.");
                return;
            }
            List<int> ogeKaynagi;
            List<int[]> sayfaKaynagi;
            List<TaramaOgesi> yeni;
            try
            {
                // Besides the new items, this returns source maps that KirpmaDuzeniTasi later uses
                // to renumber the record's settings.
                yeni = KirpmaVeri.Ogeler(p.Taslak, p.Icerik, out ogeKaynagi, out sayfaKaynagi);
            }
            catch (Exception x)
            {
                p.Bildir("Kesimler hazırlanamadı: " + KisaNeden(x));
                return;
            }
            // A non-null text reports a limit problem; it is shown and nothing is saved.
            string hata = KirpmaVeri.SinirHatasi(yeni);
            if (hata != null)
            {
                p.Bildir(hata);
                return;
            }
            // The selected record is read before the write, and IcerikAdimi is called with it.
            TaramaKaydi kayit = liste.SeciliKayit;
            IcerikAdimi("kırpma", kayit);
            try
            {
                // Only content, I/O and access errors are caught. In each case the panel stays
                // open with the message and nothing further changes.
                TaramaDeposu.OgeleriYaz(kirpmaKlasor, yeni, KirpmaVeri.YeniTur(p.Icerik, yeni));
            }
            catch (IcerikHatasi x)
            {
                p.Bildir("Kaydedilemedi: " + x.Message);
                return;
            }
            catch (IOException x)
            {
                p.Bildir("Kaydedilemedi: " + KisaNeden(x));
                return;
            }
            catch (UnauthorizedAccessException x)
            {
                p.Bildir("Kaydedilemedi: " + KisaNeden(x));
                return;
            }
            // Settings are renumbered only when the selected record belongs to the folder just
            // written.
            if (kayit != null && kayit.Klasor == kirpmaKlasor)
                KirpmaDuzeniTasi(kayit.Kimlik, p.Icerik, yeni, ogeKaynagi, sayfaKaynagi);
            string uyari = KirpmaVeri.ButunUyarisi(p.Icerik, yeni);
            // The closing status is the warning if there is one, otherwise the success text. The
            // warning is shown again in the warning colour after the refresh steps.
            KirpmaKapat(uyari ?? KirpmaUygulandiMetni);
            BaskiBirak();
            // Both cached values are cleared before HazirlikIste, so it does not reuse results
            // from before the crop.
            hazirKimlik = null; hazirFiltre = null;
            Yenile();
            HazirlikIste();
            OnizlemeGuncelle();
            Dugmeler();
            if (uyari != null) Durum(uyari, Tasarim.WA);
        }

        // Kırpılan kaydın çıkarılan öğeleri, öğe filtreleri ve yerleşimi
        // yeni öğe numaralarına taşınır.
        private void KirpmaDuzeniTasi(string kimlik, TaramaIcerigi eski,
                                      List<TaramaOgesi> yeni, List<int> ogeKaynagi, List<int[]> sayfaKaynagi)
        {
            // esleme maps old item numbers to new ones, and any old number without a mapping is
            // dropped. For example, filters {2:"gri"} with 2→5 become {5:"gri"}, and if 2 has no
            // mapping the record's filter entry is removed entirely. The removed set and the
            // filters are both updated under the kayitOgeFiltreleri lock, and the layout under the
            // kayitYerlesimi lock.
            if (kimlik == null || eski == null) return;
            Dictionary<int, int> esleme = KirpmaVeri.NoEslemesi(eski, yeni, ogeKaynagi, sayfaKaynagi);
            int bEski = KirpmaVeri.BaskiNoSayisi(eski.Ogeler), bYeni = KirpmaVeri.BaskiNoSayisi(yeni);
            HashSet<int> giden = null, cikarilan = null;
            lock (kayitOgeFiltreleri)
            {
                HashSet<int> eskiCikan;
                if (kayitCikarilan.TryGetValue(kimlik, out eskiCikan) && eskiCikan != null)
                {
                    // giden keeps the old removed set as it was, so YerlesimiTasi receives both
                    // the old and the renumbered sets.
                    giden = new HashSet<int>(eskiCikan); cikarilan = new HashSet<int>();
                    foreach (int pn in eskiCikan)
                    {
                        int yn;
                        if (esleme.TryGetValue(pn, out yn)) cikarilan.Add(yn);
                    }
                    if (cikarilan.Count == 0) kayitCikarilan.Remove(kimlik);
                    else kayitCikarilan[kimlik] = cikarilan;
                }
                Dictionary<int, string> filtre;
                if (kayitOgeFiltreleri.TryGetValue(kimlik, out filtre) && filtre != null)
                {
                    var yenilen = new Dictionary<int, string>();
                    foreach (KeyValuePair<int, string> kv in filtre)
                    {
                        int yn;
                        if (esleme.TryGetValue(kv.Key, out yn)) yenilen[yn] = kv.Value;
                    }
                    if (yenilen.Count == 0) kayitOgeFiltreleri.Remove(kimlik);
                    else kayitOgeFiltreleri[kimlik] = yenilen;
                }
            }
            lock (kayitYerlesimi)
            {
                Sablon s;
                if (kayitYerlesimi.TryGetValue(kimlik, out s) && s != null)
                    kayitYerlesimi[kimlik] = KirpmaVeri.YerlesimiTasi(s, esleme, bEski, giden, bYeni, cikarilan);
            }
            // The record's layout is marked as changed after renumbering.
            DuzenKirli(kimlik);
        }

        // Kesim ekranını kapatır; verilen metin durum çubuğunda gösterilir
        private void KirpmaKapat(string metin)
        {
            // Does nothing if cropping is closed. It restores the shortcut text saved in
            // kisayolOnceki and clears kirpmaKlasor. A null message leaves the status empty.
            if (!KirpmaAcik) return;
            goruntuleyici.KirpKapat();
            YardimYenile();
            if (kisayolOnceki != null) { lKisayol.Text = kisayolOnceki; kisayolOnceki = null; }
            kirpmaKlasor = null;
            Durum(metin ?? "", Tasarim.TX2);
            OnizlemeGuncelle();
            Dugmeler();
            KatmanlarYenile();
        }

        // Kesim ekranı bırakılır; değişiklik yapılmışsa bu bildirilir.
        private void KirpmaBirak()
        {
            // YkBirak runs even when cropping is not open. The status mentions the discarded crop
            // only if the panel reports changes.
            YkBirak();
            if (!KirpmaAcik) return;
            bool degisti = goruntuleyici.Kirp.DegistiMi;
            KirpmaKapat(degisti ? KirpmaBirakildiMetni : null);
        }

        // Önizlemeden kesim: işaretlenecek öğesi olan ilk tarama (yoksa ilki)
        // seçilir, önizleme hazır olunca kesim uygulanır.
        public void OnizlemeKirpma(string kip)
        {
            // Modes "kirpma" and "kirpma-yeniden" open without applying; every other mode applies,
            // and "kirpma-yerinde" also sets yerinde. The first record with something to mark is
            // chosen, otherwise the first record. If the current filter hides that record, the
            // filter is cleared so it can be selected.
            bool uygula = kip != "kirpma" && kip != "kirpma-yeniden";
            bool yerinde = kip == "kirpma-yerinde";
            if (kapandi || tum.Count == 0) return;
            TaramaKaydi acilan = tum[0];
            foreach (TaramaKaydi aday in tum) if (aday.IsaretlenecekVar) { acilan = aday; break; }
            if (!SuzgecteMi(acilan, suzgec)) { suzgec = null; suzgecler.Doldur(tum, null); }
            KayitSec(acilan.Kimlik, false);
            // The follow-up state is handed to OnizlemeKirpmaZamani, with kalan 80 and a 150 ms
            // interval. Its Tik method drives what happens next.
            OnizlemeKirpmaZamani z = new OnizlemeKirpmaZamani();
            z.uygula = uygula;
            z.yerinde = yerinde;
            z.kip = kip;
            z.pencere = this;
            z.kalan = 80;
            z.zaman = new Timer();
            z.zaman.Interval = 150;
            z.zaman.Tick += z.Tik;
            z.zaman.Start();
        }

        // Yerinde önizleme: en çok 120 × 150 ms boyunca denenir.
        private void OnizlemeYerinde()
        {
            var zaman = new Timer();
            int kalan = 120;
            zaman.Interval = 150;
            zaman.Tick += delegate
            {
                if (kalan-- <= 0)
                {
                    zaman.Stop();
                    zaman.Dispose();
                }
            };
            zaman.Start();
        }

        // Kırpma kısayolları: harf tuşu kesim aracını seçer
        internal static string KirpTusAraci(Keys tus)
        {
            // Matches the whole Keys value, so a combination such as Ctrl+K returns null. Null
            // means the key is not a crop tool key.
            switch (tus)
            {
                case Keys.K: return "kimlik";
                case Keys.S: return "serbest";
                case Keys.E: return "egik";
                case Keys.F: return SerbestSecAraci;
                default: return null;
            }
        }
        /// <summary>
        /// Returns true only when it opened cropping. That needs a selected record and a visible
        /// viewer that reports KirpVar.
        /// </summary>
        private bool SayfaKirpTusu(Keys tus)
        {
            string kip = KirpTusAraci(tus);
            if (kip == null || liste.SeciliKayit == null || goruntuleyici == null
                || !goruntuleyici.Visible || !goruntuleyici.KirpVar) return false;
            KirpmaAc(kip);
            return true;
        }

        // Kesim ekranı açıkken tuşlar kesim paneline gider (metin kutusunda değilse)
        private bool KirpmaTusu(Keys keyData, out bool islendi)
        {
            // The return value says whether the yk or crop mode claimed the key, and islendi says
            // whether it was used. yk takes priority over cropping, and text boxes keep their own
            // keys.
            islendi = false;
            if (yk != null && !(ActiveControl is TextBoxBase))
            {
                islendi = YkTus(keyData);
                return true;
            }
            if (!KirpmaAcik || ActiveControl is TextBoxBase) return false;
            islendi = goruntuleyici.Kirp.Tus(keyData);
            return true;
        }

        private static Color OrtaZemin { get { return Tasarim.ORTA; } }

        /// <summary>
        /// When the busy flag turns false with files waiting in silinecekler, the deletions run.
        /// While closing they run at once through KapanistaSil; otherwise SiradakileriSil is posted
        /// to the message loop, and any exception from posting is ignored.
        /// </summary>
        private bool isVar
        {
            get { return isVarDeger; }
            set
            {
                isVarDeger = value;
                if (value || silinecekler.Count == 0) return;
                // ertelenen silme: işlem bitince bekleyen dosyalar silinir
                if (kapandi) { KapanistaSil(); return; }
                try
                {
                    if (IsHandleCreated && !IsDisposed)
                        BeginInvoke(new MethodInvoker(SiradakileriSil));
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Order matters here: lDurum and alt must exist before CopKur, and orta before KirpmaKur
        /// and the other setup calls that follow.
        /// </summary>
        public TaramalarPenceresi(Ayarlar ayarlar, string kokKlasor)
        {
            this.ayarlar = ayarlar;
            kok = kokKlasor;
            Text = "Taramalar — SeldeTor";
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true; MinimizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(1000, 640);
            ClientSize = new Size(1200, 720);
            // Koyu tema
            BackColor = Tasarim.BG;
            ForeColor = Tasarim.TX;
            Font = Tasarim.Metin(9.75f, false);
            // A failure to read the executable's icon leaves the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch (Exception) { }

            // ---------------------------------------------------------------
            // Üst çubuk: sol etiketler, ortada yazdır, sağda eylemler
            // ---------------------------------------------------------------
            ust = new Panel();
            ust.Dock = DockStyle.Top;
            ust.Height = 56;
            ust.BackColor = Tasarim.SERIT;

            bYazdir = Dugme("Yazdır", DugmeBicimi.Birincil);
            lEnter = Etiket("Enter", 8.5f, Tasarim.MU, false);
            bPdf = Dugme("PDF kaydet", DugmeBicimi.Ikincil);
            bYazici = Dugme("", DugmeBicimi.Ikincil);

            ust.Resize += delegate { UstYerlesim(); };
            bYazdir.Click += delegate { YazdirKomutu(); };
            bPdf.Click += delegate { PdfKomutu(); };
            bYazici.Click += delegate { YaziciAyari(); };

            UstCubukKur();

            // ---------------------------------------------------------------
            // Alt durum çubuğu
            // ---------------------------------------------------------------
            alt = new Panel();
            alt.Dock = DockStyle.Bottom;
            alt.Height = 30;
            alt.BackColor = Tasarim.MENU;
            lDurum = Etiket("", 9f, Tasarim.TX2, false);
            lDurum.AutoSize = false;
            lDurum.Dock = DockStyle.Fill;
            lDurum.TextAlign = ContentAlignment.MiddleLeft;
            lDurum.Padding = new Padding(16, 0, 0, 0);
            lDurum.AutoEllipsis = true;
            lKisayol = Etiket("Enter ya da Ctrl+P yazdır · Ctrl+Z geri al · Delete sil · Esc kapat", 9f, Tasarim.MU, false);
            lKisayol.AutoSize = false;
            lKisayol.Dock = DockStyle.Right;
            lKisayol.TextAlign = ContentAlignment.MiddleRight;
            // AutoSize is off, so the width is the measured text plus 32, which leaves room for
            // the 16-pixel right padding.
            lKisayol.Width = TextRenderer.MeasureText(lKisayol.Text, lKisayol.Font).Width + 32;
            lKisayol.Padding = new Padding(0, 0, 16, 0);
            alt.Controls.Add(lDurum);
            alt.Controls.Add(lKisayol);
            // Docking goes from the back of the z-order to the front. With lDurum in front, Fill
            // gets whatever space the right-docked shortcut label leaves.
            lDurum.BringToFront();
            CopKur();

            // ---------------------------------------------------------------
            // Sol sütun: üstte süzgeçler, altında taramaların listesi
            // ---------------------------------------------------------------
            solSutun = new Panel();
            solSutun.Dock = DockStyle.Left;
            solSutun.Width = 290;
            solSutun.BackColor = Tasarim.BG;
            solSutun.Padding = new Padding(0, 0, 1, 0);
            solSutun.Paint += delegate (object o, PaintEventArgs pe) { SutunAyraci(pe.Graphics, solSutun.ClientSize.Width - 1, solSutun.ClientSize.Height); };

            suzgecler = new SuzgecListesi();
            suzgecler.Dock = DockStyle.Top;
            // A filter change keeps the selected record's id and refills the list so that record
            // stays selected.
            suzgecler.Degisti += delegate { suzgec = suzgecler.Secili; ListeyiDoldur(liste.SeciliKayit == null ? null : liste.SeciliKayit.Kimlik); };

            liste = new TaramaListesi();
            liste.Dock = DockStyle.Fill;
            liste.BosMetin = "Henüz tarama yok.";

            liste.SecimDegisti += delegate { SecimDegisti(); };
            liste.KayitMenusuIstendi += new Action<TaramaKaydi, Point>(KayitSagTik);
            liste.BosMenuIstendi += new Action<Point>(BosSagTik);
            liste.GunMenusuIstendi += new Action<DateTime, Point>(GunMenusu);
            liste.CokluDegisti += delegate { Dugmeler(); };

            solSutun.Controls.Add(liste);
            solSutun.Controls.Add(suzgecler); // en üstte yapışkan

            // ---------------------------------------------------------------
            // Orta: önizleme
            // ---------------------------------------------------------------
            orta = new Panel();
            orta.Dock = DockStyle.Fill;
            orta.BackColor = OrtaZemin;

            goruntuleyici = new BelgeGoruntuleyici();
            goruntuleyici.Dock = DockStyle.Fill;
            goruntuleyici.Visible = false;
            // yuzSira follows the viewer's page, but never drops below 0.
            goruntuleyici.SayfaDegisti += delegate { yuzSira = Math.Max(0, goruntuleyici.GecerliSayfa); };

            ortaMetin = Etiket("", 10f, Tasarim.MU, false);
            ortaMetin.AutoSize = false;
            ortaMetin.Dock = DockStyle.Fill;
            ortaMetin.TextAlign = ContentAlignment.MiddleCenter;
            ortaMetin.BackColor = OrtaZemin;

            cagri = new AlanSecCagrisi();
            cagri.Visible = false;
            cagri.Dock = DockStyle.Fill;
            cagri.Dugme.Click += delegate { AlanSecAc(); };

            orta.Controls.Add(cagri);      // görsel yok: kısa açıklama + düğme
            orta.Controls.Add(goruntuleyici);
            orta.Controls.Add(ortaMetin);  // metin yok: ortada durum yazısı

            KirpmaKur();
            YardimKur();
            IsKartiKur();

            // ---------------------------------------------------------------
            // Sağ sütun: kayıt bilgisi, yazdırma ve kaydetme düğmeleri;
            // kaydırılabilir panelin içinde
            // ---------------------------------------------------------------
            sagSutun = new Panel();
            sagSutun.Dock = DockStyle.Right;
            sagSutun.Width = 320;
            sagSutun.BackColor = Tasarim.BG;
            sagSutun.Padding = new Padding(1, 0, 0, 0);
            sagSutun.Paint += delegate (object o, PaintEventArgs pe) { SutunAyraci(pe.Graphics, 0, sagSutun.ClientSize.Height); };

            sagKap = new OdaklaKaymayanPanel();
            sagKap.Dock = DockStyle.Fill;
            sagKap.BackColor = Tasarim.BG;
            // yatay kaydırma çubuğu çıkmasın: otomatik kaydırmadan önce kapatılır
            sagKap.HorizontalScroll.Maximum = 0;
            sagKap.HorizontalScroll.Enabled = false;
            sagKap.HorizontalScroll.Visible = false;
            sagKap.AutoScroll = true;
            sagKap.HandleCreated += delegate { BelgeGoruntuleyici.KoyuTema(sagKap); };

            sag = new Panel();
            sag.BackColor = Tasarim.BG;
            // iç içe tablo değil, tek düzenli panel: yüksekliği elle biçilir
            sag.Bounds = new Rectangle(0, 0, 300, 600);
            // Draws a horizontal divider at each y in ayraclar, inset by SagKenar on both sides.
            sag.Paint += delegate (object o, PaintEventArgs pe)
            {
                using (Pen kalem = new Pen(Tasarim.AYRAC))
                foreach (int y in ayraclar)
                    pe.Graphics.DrawLine(kalem, SagKenar, y, sag.ClientSize.Width - SagKenar, y);
            };

            sagKap.Controls.Add(sag);
            sagSutun.Controls.Add(sagKap);
            sagKap.Resize += delegate { SagYerlesim(); };

            lKayitAd = Etiket("", 10.5f, Tasarim.TX, true);
            lKayitAlt = Etiket("", 9f, Tasarim.MU, false);
            foreach (Label l in new Label[] { lKayitAd, lKayitAlt })
            {
                l.AutoSize = false;
                l.AutoEllipsis = true;
                l.Visible = false;
            }

            // Bölüm başlıkları
            lBolYazdir = SagBolumBasligi("YAZDIR");
            lBolKaydet = SagBolumBasligi("KAYDET");

            bYazdirSag = Dugme("Yazdır", DugmeBicimi.Birincil);
            bYazdirSag.Height = 38;
            lEnterSag = new GecirgenEtiket();
            lEnterSag.AutoSize = true;
            lEnterSag.Text = "Enter";
            lEnterSag.UseMnemonic = false;
            lEnterSag.Font = Tasarim.Metin(8.5f, false);
            // The "Enter" hint sits inside the print button with a transparent background.
            lEnterSag.ForeColor = Color.FromArgb(229, 225, 255);
            lEnterSag.BackColor = Color.Transparent;
            bYazdirSag.Controls.Add(lEnterSag);
            bPdfSag = Dugme("PDF kaydet", DugmeBicimi.Ikincil);

            bAraPdfSag = Dugme("Aranabilir PDF", DugmeBicimi.Ikincil);
            bWordSag = Dugme("Word’e aktar", DugmeBicimi.Ikincil);
            bYazdirSag.Click += delegate { YazdirKomutu(); };
            bPdfSag.Click += delegate { PdfKomutu(); };
            bAraPdfSag.Click += delegate { MetinKaydet(false); };
            bWordSag.Click += delegate { MetinKaydet(true); };

            // One button per filter code. kod is copied into a local because the loop variable b
            // is shared by all the closures; reading FiltreKodlari[b] in the handler would use b's
            // final value.
            for (int b = 0; b < bFiltre.Length; b++)
            {
                SkButon d = Dugme(FiltreAdi(FiltreKodlari[b]), DugmeBicimi.Dolu);
                d.Font = Tasarim.Metin(9.25f, true);
                string kod = FiltreKodlari[b];
                d.Click += delegate { FiltreSec(kod); };
                bFiltre[b] = d;
            }
            bAlanSec = Dugme("Alan seç", DugmeBicimi.Ikincil);
            // "Alan seç" starts disabled.
            bAlanSec.Enabled = false;
            bAlanSec.Click += delegate { AlanSecAc(); };
            sag.Controls.AddRange(new Control[] {
                lKayitAd, lKayitAlt,
                lBolYazdir, bYazdirSag,
                lBolKaydet, bPdfSag, bAraPdfSag, bWordSag,
                bAlanSec});
            sag.Controls.AddRange(bFiltre);

            // Dock sırası: yan sütunlar ve çubuklar arkaya, orta en öne
            Controls.Add(orta);
            Controls.Add(sagSutun);
            Controls.Add(solSutun);
            Controls.Add(alt);
            Controls.Add(ust);
            // The last control sent to the back is docked first. So the top bar spans the full
            // width, then the bottom bar, then the left and right columns, and orta fills what is
            // left.
            sagSutun.SendToBack();
            solSutun.SendToBack();
            alt.SendToBack();
            ust.SendToBack();
            orta.BringToFront();

            // Pencere boyutu değişince sütun genişlikleri yeniden hesaplanır
            Resize += delegate { SutunGenislikleri(); };

            // The setup methods of the other parts run before the column widths and right-column
            // layout are computed and the records are loaded.
            BelgeEkleKur();
            MetinAraclariKur();
            SablonKur();
            KatmanlarKur();
            BaskiPaneliKur();
            CozunurlukKur();
            KayitYerleriKur();
            AyarPencereleriKur();
            MenuCubuguKur();
            SekmeleriKur();
            SayfaPanosuKur();
            KayitAdlandirmaKur();
            SeritKur();

            SutunGenislikleri();
            YaziciCipi();
            SagYerlesim();

            Yenile();
            liste.GizliKayitBul = Bul;

            ActiveControl = liste;
        }

        // ------------------------------------------------------------------
        // Dış çağrılar
        // ------------------------------------------------------------------
        public void Yenile()
        {
            // Any error reading the store, or a null result, gives an empty list instead of
            // throwing.
            try { tum = TaramaDeposu.Liste(kok); }
            catch (Exception) { tum = new List<TaramaKaydi>(); }
            if (tum == null) tum = new List<TaramaKaydi>();
            SekmeleriEsle();

            string etkin = SekmeHesap.Depo.Etkin;
            // A filter that no longer matches any record is dropped before the filters and the
            // list are filled again. The list reselects the id from SekmeHesap.Depo.Etkin.
            if (suzgec != null && Say(suzgec) == 0) suzgec = null;
            suzgecler.Doldur(tum, suzgec);
            ListeyiDoldur(etkin);
            SekmeleriGoster();
        }

        // Verilen tarama seçilir ve yazdırma için hazırlık istenir.
        public void Yazdir(string kimlik)
        {
            // If the record cannot be selected, nothing is queued. Otherwise its id is stored in
            // yazdirBekleyen before preparation is requested.
            if (!KayitSec(kimlik, true)) return;
            yazdirBekleyen = kimlik;
            HazirlikIste();
        }

        // Verilen tarama listede seçilir.
        public void KayitGoster(string kimlik)
        {
            // Selects the record in the same way as Yazdir, but queues no print.
            KayitSec(kimlik, false);
        }
    }
}
