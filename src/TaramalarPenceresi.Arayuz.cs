/*
 * Keeps the scan window's interface in step with the selected record and the current prepared
 * print job, which is held in baski. Dugmeler and OnizlemeGuncelle read the selection and the
 * flags isVar, yazdiriliyor and kapandi to set which controls are enabled and what the preview
 * viewer shows. When a job is released, BaskiBirak can keep it as a stale copy (bayat,
 * bayatKimlik, bayatSonuc), and the viewer draws that copy until the new job is ready. SagYerlesim
 * stacks the right column from top to bottom, ProcessCmdKey sends keys to handlers in a fixed
 * order, and OnFormClosed shuts everything down.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using System.Globalization;
using System.Drawing.Printing;

namespace SeldeTor
{
    internal sealed partial class TaramalarPenceresi : Form
    {
        /// <summary>
        /// Takes the printer for the selected record's list from settings and falls back to the
        /// system default. An empty result shows "Yazıcı seçilmedi". The right column is laid out
        /// again afterwards because SagDiz sizes the chip from cipAd.
        /// </summary>
        private void YaziciCipi()
        {
            var secili = liste != null ? liste.SeciliKayit : null;
            string yazici = ayarlar.ListeYazicisi(secili != null ? ListeNo(secili) : (long?)null);
            cipAd = string.IsNullOrEmpty(yazici) ? VarsayilanYazici() : yazici;
            cipSessiz = ayarlar.KopyaSessiz;
            string ipucu2 = cipAd.Length == 0 ? "Yazıcı seçilmedi"
                : "Yazıcı: " + cipAd + (cipSessiz ? " · sessiz" : "");
            bYazici.AccessibleName = ipucu2;
            if (ipucu != null) ipucu.SetToolTip(bYazici, ipucu2);
            SagYerlesim();
        }


           /// <summary>
           /// Reads the default printer through a new PrinterSettings. Any exception gives an empty
           /// string, which callers treat as no printer.
           /// </summary>
           internal static string VarsayilanYazici()
        {
            try { return new PrinterSettings().PrinterName ?? ""; }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Recomputes every action control from the selected record. Printing needs a record with
        /// nothing left to mark, no print in progress and a non-empty job. PDF does not check
        /// yazdiriliyor, but it also needs no background job (isVar), a ready record and a job that
        /// is not waiting for marking.
        /// </summary>
        private void Dugmeler()
        {
            var k = liste.SeciliKayit;
            bYazdir.Enabled = k != null && !k.IsaretlenecekVar && !yazdiriliyor && !BaskiBos(baski);
            if (bBelgeSil != null) bBelgeSil.Enabled = k != null;
            if (bKayitTemizle != null) bKayitTemizle.Enabled = tum != null && tum.Count > 0;
            bPdf.Enabled = k != null && !k.IsaretlenecekVar && !isVar && HazirMi(k) &&
                           baski != null && !baski.Isaretlenecek && !BaskiBos(baski);
            if (bYazdirSag != null)
            {
                // The right-column copies take the values already set on the main buttons, so
                // these lines must come after those assignments.
                bYazdirSag.Enabled = bYazdir.Enabled;
                bPdfSag.Enabled = bPdf.Enabled;
                lEnterSag.Visible = bYazdirSag.Enabled;
                TopluDugmeleri();
            }
            if (miSil != null) miSil.Enabled = k != null;
            foreach (var b in bFiltre) b.Enabled = k != null;
            KoyulukDugmeleri();
            MetinDugmeleri(k);
            if (bAraPdfSag != null)
            {
                // These are read after MetinDugmeleri has run, so they mirror whatever state the
                // earlier calls left on bAraPdf and bWord.
                bAraPdfSag.Enabled = bAraPdf != null && bAraPdf.Enabled;
                bWordSag.Enabled = bWord != null && bWord.Enabled;
            }
            KayitYeriGoster();
            SablonDugmeleri(k);
            AlanSecDugmeleri(k);
            BaskiDugmeleri(k);
        }

        /// <summary>
        /// The call-out is shown only when the record still needs marking, crop mode is closed and
        /// no re-fetch is pending for its folder. Its button is disabled, but stays visible, while
        /// a background job runs.
        /// </summary>
        private void AlanSecDugmeleri(TaramaKaydi k)
        {
            if (cagri == null || bAlanSec == null) return;
            BelgeEkleDugmeleri(k);
            cagri.Visible = k != null && k.IsaretlenecekVar && !KirpmaAcik && !YenidenCek.BekliyorMu(k.Klasor);
            cagri.Dugme.Enabled = !isVar;
            bAlanSec.Enabled = !isVar && k != null && !KirpmaAcik;
        }

        /// <summary>
        /// Opens the area-selection dialog modally on the selected record's content. If reading the
        /// content or building the dialog throws, the short reason goes to the status line and no
        /// dialog appears. The cursor is restored in the finally block either way.
        /// </summary>
        private void AlanSecAc()
        {
            var k = liste.SeciliKayit;
            if (k == null || kapandi || isVar || KirpmaAcik) return;
            AlanSecPenceresi pencere = null;
            Cursor = Cursors.WaitCursor;
            try
            {
                var icerik = KopyaCikti.Oku(k.Klasor);
                pencere = new AlanSecPenceresi(k.Klasor, icerik,
                    string.IsNullOrEmpty(k.ListeAdi) ? KayitAdi(k) : k.ListeAdi);
            }
            catch (Exception ex)
            {
                Durum("Alan seç açılamadı: " + KisaNeden(ex), Tasarim.ER);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
            if (pencere == null) return;
            DialogResult sonuc;
            // The using block disposes the dialog as soon as ShowDialog returns, whatever the
            // result.
            using (pencere)
                sonuc = pencere.ShowDialog(this);
            // kapandi is checked again because the window may have closed while the modal dialog
            // was open.
            if (sonuc != DialogResult.OK || kapandi) return;
            // The old job is released first, so it can become the stale copy. The stored readiness
            // identity and filter are then cleared before a new preparation is requested and the
            // preview and buttons are refreshed.
            BaskiBirak();
            hazirKimlik = null;
            hazirFiltre = null;
            Durum("", Tasarim.TX2);
            Yenile();
            HazirlikIste();
            OnizlemeGuncelle();
            Dugmeler();
        }

        /// <summary>
        /// Highlights the button whose code, taken by index from FiltreKodlari, equals the record's
        /// active filter. With no selection etkin is null, so no non-null code matches. The
        /// description "seçili" exposes the choice to accessibility tools.
        /// </summary>
        private void FiltreDugmeleri()
        {
            var k = liste.SeciliKayit;
            string etkin = k != null ? EtkinFiltre(k) : null;
            for (int i = 0; i < bFiltre.Length; i++)
            {
                bool secili = FiltreKodlari[i] == etkin;
                bFiltre[i].BackColor = secili ? Tasarim.PR : Tasarim.HALKA;
                bFiltre[i].ForeColor = secili ? Color.White : Tasarim.TX2;
                bFiltre[i].AccessibleDescription = secili ? "seçili" : null;
                bFiltre[i].Invalidate();
            }
            KoyulukDugmeleri();
        }

        /// <summary>
        /// Picks one state in order: no selection, marking needed, still preparing, preparation
        /// failed (baski null) or ready. While preparing, the stale copy is kept only if it belongs
        /// to the record the viewer is already showing. Example: if record A is displayed and B is
        /// selected while still preparing, bayatKalir is false, the copy is disposed, the viewer is
        /// cleared and "Hazırlanıyor…" is shown.
        /// </summary>
        private void OnizlemeGuncelle()
        {
            var k = liste.SeciliKayit;
            string metin = "";
            bool hazir = false;
            bool bayatKalir = false;
            if (k == null)
                metin = tum.Count == 0 ? "" : SekmeHesap.Depo.Sayi == 0 ? BosSekmeMetni : "Bir tarama seçin.";
            else if (k.IsaretlenecekVar)
                metin = "";
            else if (!HazirMi(k))
            {
                metin = "Hazırlanıyor…";
                bayatKalir = bayat != null && bayatKimlik == k.Kimlik && k.Kimlik == gosterilenKimlik;
            }
            else if (baski == null)
                metin = "Önizleme hazırlanamadı.";
            else
                hazir = true;

            // This is worked out before BayatBirak clears bayat, so the layers can still be
            // refreshed below when a stale copy was dropped.
            bool bayatGitti = !bayatKalir && bayat != null;
            if (bayatGitti) BayatBirak();
            DuzenlemeModeli(k, hazir);
            if (bayatGitti && duzKutular == null)
            {
                KatmanlarYenile();
                DuzCikarilanSatirlari();
            }

            if (hazir)
            {
                var sonuc = baski.Yerlesim;
                int sayfa = DuzenlemeSayfaSayisi(sonuc.Yuzler.Count);
                // A new record resets the viewer to its page count in fit-page mode, returns to
                // face 0 and loads that record's tab view. For the same record, only a changed
                // page count is passed on; otherwise the viewer is just redrawn.
                if (k.Kimlik != gosterilenKimlik)
                {
                    gosterilenKimlik = k.Kimlik;
                    gosterilenSayfa = sayfa;
                    goruntuleyici.Ayarla(sayfa, GoruntuSayfasiCiz);
                    goruntuleyici.SigdirKip = SigdirKipi.Sayfa;
                    yuzSira = 0;
                    SekmeGorunumuYukle(k.Kimlik);
                }
                else if (sayfa != gosterilenSayfa)
                {
                    gosterilenSayfa = sayfa;
                    goruntuleyici.SayfaSayisiDegisti(sayfa);
                }
                else
                {
                    goruntuleyici.Gecersiz();
                }
                goruntuleyici.Bilgi = KagitBilgisi(sonuc, ayarlar.ArkaliOnlu);
            }
            else if (bayatKalir)
            {
                goruntuleyici.Bilgi = metin;
            }
            else if (k == null || k.IsaretlenecekVar || k.Kimlik != gosterilenKimlik)
            {
                gosterilenKimlik = null;
                gosterilenSayfa = -1;
                goruntuleyici.Temizle();
            }

            // In crop mode the viewer stays visible even without content, and the centre text is
            // hidden then.
            goruntuleyici.Visible = hazir || bayatKalir || KirpmaAcik;
            GeriYineleYaz();
            ortaMetin.Text = metin;
            ortaMetin.Visible = !hazir && !bayatKalir && !KirpmaAcik;
            KayitBasligiGoster(k);
            SablonCipi(k);
            BaskiPaneliEsle(k);
            MakasKendiliginden(k);
            YardimYenile();
        }

        /// <summary>
        /// Page-drawing callback handed to goruntuleyici.Ayarla. Edit-mode drawing takes precedence
        /// whenever it draws the page. With no current job, the stale copy is used only if it
        /// belongs to the shown record.
        /// </summary>
        private void GoruntuSayfasiCiz(Graphics g, int i)
        {
            if (DuzenlemeSayfasiCiz(g, i)) return;
            var kb = baski;
            var sonuc = kb != null ? kb.Yerlesim : null;
            if (kb == null && bayat != null && bayatKimlik == gosterilenKimlik)
            {
                kb = bayat;
                sonuc = bayatSonuc;
            }
            if (kb == null || sonuc == null || i < 0) return;
            if (ReferenceEquals(kb, bayat))
            {
                // For the stale copy, an index past its faces, or a face with no placements, is
                // drawn as a blank page rather than left empty.
                if (i >= sonuc.Yuzler.Count || sonuc.Yuzler[i].Yerlesimler.Count == 0)
                {
                    DuzBosSayfaCiz(g);
                    return;
                }
            }
            if (i >= sonuc.Yuzler.Count) return;
            KopyaYazdirma.YuzCiz(g, sonuc.Yuzler[i], kb.Gorsel, 0f, 0f);
            var katman = onizlemeKatmani;
            if (katman == null) return;
            // The overlay is drawn on top of the face, and any exception from it is swallowed so
            // the face still appears.
            try { BaskiCizim.Ciz(g, katman, 0f, 0f); }
            catch (Exception) { }
        }

        /// <summary>
        /// The record's own Ad is used as the title only when no name was given and Ad differs from
        /// both the list name and the computed name. The type or list name goes before the time in
        /// the subtitle only for a custom title that differs from it. Example: Tur "belge" with
        /// VerilenAd "Fatura" gives the title "Fatura" and a subtitle of "Belge · " followed by the
        /// time.
        /// </summary>
        private void KayitBasligiGoster(TaramaKaydi k)
        {
            if (lKayitAd == null) return;
            string ad = "";
            string alt = "";
            if (k != null)
            {
                string kayitAdi = KayitAdi(k);
                // The time is converted to local time and formatted with a fixed pattern in the
                // invariant culture, so the separators do not depend on the user's locale.
                string zaman = k.Zaman.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
                string tur = string.IsNullOrEmpty(k.ListeAdi) ? TurAdi(k.Tur) : k.ListeAdi;
                bool verilen = !string.IsNullOrEmpty(k.VerilenAd);
                bool kendiAdi = !verilen && !string.IsNullOrEmpty(k.Ad) && k.Ad != k.ListeAdi && k.Ad != kayitAdi;
                ad = kendiAdi ? k.Ad : kayitAdi;
                alt = ((kendiAdi || verilen) && tur != ad ? tur + " · " : "") + zaman;
            }
            lKayitAd.Text = ad;
            lKayitAlt.Text = alt;
            if (ipucu != null) ipucu.SetToolTip(lKayitAd, ad);
            bool gorunur = k != null;
            // The right column is laid out again only when visibility actually changes; a text
            // change alone does not need it.
            if (gorunur == baslikGorunur) return;
            baslikGorunur = gorunur;
            lKayitAd.Visible = gorunur;
            lKayitAlt.Visible = gorunur;
            SagYerlesim();
        }

        private void Durum(string metin, Color renk)
        {
            lDurum.ForeColor = renk;
            lDurum.Text = metin;
        }

        private void UstYerlesim()
        {
            if (ust == null) return;
            SeritYerlesim();
            MenuSatiriYerlesim();
        }

        /// <summary>
        /// Lays out the right column inside its scroll container, and sagYerlesiyor blocks re-entry
        /// while bounds change. Up to two passes are made. Each pass assumes a vertical scrollbar
        /// if the last content height exceeded the visible height, narrows the width by the
        /// scrollbar, lays out and stops if the new height agrees with that assumption. Example:
        /// last height 900 and visible 700 assume a scrollbar; if the result is 650, the second
        /// pass runs without one.
        /// </summary>
        private void SagYerlesim()
        {
            if (sag == null || sagKap == null || bYazdirSag == null || sagYerlesiyor) return;
            sagYerlesiyor = true;
            try
            {
                int gorunen = sagKap.Height;
                int genislik = sagKap.Width;
                int icerik = 0;
                for (int deneme = 0; deneme < 2; deneme++)
                {
                    bool kaydirma = sagIcerikYuksekligi > gorunen;
                    genislik = sagKap.ClientSize.Width -
                               (kaydirma && !sagKap.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0);
                    icerik = SagDiz(genislik);
                    sagIcerikYuksekligi = icerik;
                    if ((icerik > gorunen) == kaydirma) break;
                }
                // When content overflows, the top keeps AutoScrollPosition.Y, which is zero or
                // negative, so the scroll offset survives. The panel is never shorter than the
                // visible area.
                sag.SetBounds(0, icerik > gorunen ? sagKap.AutoScrollPosition.Y : 0,
                    Math.Max(1, genislik), Math.Max(icerik, gorunen));
                sag.Invalidate();
            }
            finally
            {
                sagYerlesiyor = false;
            }
        }

        /// <summary>
        /// Stacks controls from top to bottom at x = SagKenar with width W - 28, but at least 120.
        /// Each helper returns the next free y, and ayraclar is rebuilt with the separator
        /// positions. The return value is the content height plus a 16 px bottom margin.
        /// </summary>
        private int SagDiz(int W)
        {
            int x = SagKenar;
            int w = Math.Max(120, W - 28);
            int y = SagKenar;
            ayraclar.Clear();
            if (baslikGorunur)
            {
                lKayitAd.Bounds = new Rectangle(x, y, w, 22);
                y += 22;
                lKayitAlt.Bounds = new Rectangle(x, y, w, 18);
                y += SbLejantH;
            }
            y = SablonCipYerlesim(x, w, y);
            y = DuzCikarilanYerlesim(x, w, y);
            y = EksikYerlesim(x, w, y);
            y = SagBolum(lBolYazdir, x, w, y);
            // The printer chip is placed only while it is a child of the right panel.
            if (bYazici.Parent == sag)
            {
                CipSigdir(w);
                bYazici.Bounds = new Rectangle(x, y, w, 32);
                y += 40;
            }
            bYazdirSag.Bounds = new Rectangle(x, y, w, 38);
            // The coordinates come from the print button's own size, putting the Enter hint at its
            // right edge and centred vertically.
            lEnterSag.Location = new Point(bYazdirSag.Width - lEnterSag.Width - SagKenar,
                (bYazdirSag.Height - lEnterSag.Height) / 2);
            y += MenuSatiriY;
            y = NushaYerlesim(x, w, y);
            y = FiligranYerlesim(x, w, y);
            // Two half-width buttons with an 8 px gap. Example: w = 264 gives yarim = 128, with
            // the second button starting at x + 136 and 128 wide.
            int yarim = (w - 8) / 2;
            y = SagBolum(lBolKaydet, x, w, y);
            y = KayitYeriYerlesim(x, w, y);
            y = CozunurlukYerlesim(x, w, y);
            bPdfSag.Bounds = new Rectangle(x, y, yarim, 34);
            bAraPdfSag.Bounds = new Rectangle(x + yarim + 8, y, w - yarim - 8, 34);
            y += 40;
            bWordSag.Bounds = new Rectangle(x, y, w, 34);
            y += 40;
            y = KaydedinceAcYerlesim(x, w, y);
            y = KatmanYerlesim(x, w, y);
            return y + 16;
        }

        /// <summary>
        /// Adds a 2 px gap and records a separator at that y. The heading goes 9 px below, 16 px
        /// tall, with 7 px after it, so each section start uses 34 px.
        /// </summary>
        private int SagBolum(Label baslik, int x, int w, int y)
        {
            y += 2;
            ayraclar.Add(y);
            baslik.Bounds = new Rectangle(x, y + 9, w, 16);
            return y + 9 + 16 + 7;
        }

        private static Label SagBolumBasligi(string metin)
        {
            var l = Etiket(metin, 8f, Tasarim.MU, true);
            l.AutoSize = false;
            return l;
        }

        /// <summary>
        /// Below 1100 px of client width both columns narrow. A minimised window is skipped because
        /// its client size is not meaningful. Widths are set only when they change, to avoid extra
        /// layout.
        /// </summary>
        private void SutunGenislikleri()
        {
            if (solSutun == null || sagSutun == null || WindowState == FormWindowState.Minimized) return;
            bool dar = ClientSize.Width < 1100;
            int solGenislik = dar ? AramaGenislik : 290;
            int sagGenislik = dar ? 280 : 320;
            if (solSutun.Width != solGenislik) solSutun.Width = solGenislik;
            if (sagSutun.Width != sagGenislik) sagSutun.Width = sagGenislik;
        }

        private static void SutunAyraci(Graphics g, int x, int h)
        {
            using (var kalem = new Pen(Tasarim.AYRAC))
                g.DrawLine(kalem, x, 0, x, h);
        }

        /// <summary>
        /// The button gets its text and style before Sigdir so that it is fitted to them, and it is
        /// kept out of tab order.
        /// </summary>
        private SkButon Dugme(string metin, DugmeBicimi bicim)
        {
            var d = new SkButon();
            d.Text = metin;
            d.Bicim = bicim;
            d.Height = 34;
            d.TabStop = false;
            d.Sigdir();
            return d;
        }

        /// <summary>
        /// UseMnemonic is off so an '&amp;' in the text is shown as written instead of underlining
        /// the next letter.
        /// </summary>
        private static Label Etiket(string metin, float boy, Color renk, bool kalin)
        {
            return new Label
            {
                AutoSize = true,
                Text = metin,
                ForeColor = renk,
                BackColor = Color.Transparent,
                Font = Tasarim.Metin(boy, kalin),
                UseMnemonic = false
            };
        }

        /// <summary>
        /// Unknown codes are returned unchanged, and null becomes an empty string.
        /// </summary>
        internal static string TurAdi(string tur)
        {
            switch (tur)
            {
                case "kimlik": return "Kimlik kartı";
                case "belge": return "Belge";
                case "dosya": return "Dosya";
                case "metin": return "Metin (OCR)";
                case "coklu": return "Çoklu belge";
            }
            return tur ?? "";
        }

        internal static string KayitAdi(TaramaKaydi k)
        {
            return string.IsNullOrEmpty(k.VerilenAd) ? VarsayilanAd(k) : k.VerilenAd;
        }

        /// <summary>
        /// A file record with a list name shows that name after "Dosya · ". Every other record uses
        /// its type name.
        /// </summary>
        internal static string VarsayilanAd(TaramaKaydi k)
        {
            if (k.Tur == "dosya" && !string.IsNullOrEmpty(k.ListeAdi)) return "Dosya · " + k.ListeAdi;
            return TurAdi(k.Tur);
        }

        /// <summary>
        /// Any code not listed, including null, is shown as "Orijinal".
        /// </summary>
        internal static string FiltreAdi(string kod)
        {
            switch (kod)
            {
                case "otomatik": return "Otomatik";
                case "gri": return "Gri";
                case "siyah-beyaz": return "Siyah-beyaz";
                case "fotokopi": return "Fotokopi";
            }
            return "Orijinal";
        }

        /// <summary>
        /// A missing printer gets its own wording. Otherwise the first line of the message is kept,
        /// trailing dots are removed and anything over 90 characters is cut to 89 plus an ellipsis.
        /// An empty result becomes "bilinmeyen hata".
        /// </summary>
        private static string KisaNeden(Exception e)
        {
            if (e is InvalidPrinterException) return "yazıcı bulunamadı";
            string s = (e.Message ?? "").Trim();
            int satirSonu = s.IndexOfAny(new[] { '\r', '\n' });
            if (satirSonu > 0) s = s.Substring(0, satirSonu);
            s = s.TrimEnd('.');
            if (s.Length > 90) s = s.Substring(0, 89) + "…";
            return s.Length != 0 ? s : "bilinmeyen hata";
        }

        /// <summary>
        /// Queues arayuz on the UI thread when the handle exists. If it doesn't, or BeginInvoke
        /// throws, yedek runs on the calling thread instead. Exceptions from yedek are swallowed,
        /// but this method does not catch exceptions that arayuz raises later on the UI thread.
        /// </summary>
        private void Don(MethodInvoker arayuz, MethodInvoker yedek)
        {
            try
            {
                if (IsHandleCreated && !IsDisposed)
                {
                    BeginInvoke(arayuz);
                    return;
                }
            }
            catch (Exception) { }
            try { yedek(); }
            catch (Exception) { }
        }

        /// <summary>
        /// If the window is open and the job being released is the one on display, it becomes the
        /// stale copy, replacing and disposing any earlier one. The edited layout is kept when it
        /// belongs to this job. Any other job is disposed here, and after this baski is always
        /// null.
        /// </summary>
        private void BaskiBirak()
        {
            if (baski != null)
            {
                if (!kapandi && gosterilenKimlik != null && hazirKimlik == gosterilenKimlik)
                {
                    BayatBirak();
                    bayat = baski;
                    bayatKimlik = gosterilenKimlik;
                    bayatSonuc = duzSonuc != null && ReferenceEquals(duzBaski, baski) ? duzSonuc : baski.Yerlesim;
                }
                else
                {
                    baski.Dispose();
                }
                baski = null;
            }
            if (goruntuleyici != null) goruntuleyici.Gecersiz();
        }

        /// <summary>
        /// BaskiBirak only hands the job over, and disposal of the stale copy happens here.
        /// </summary>
        private void BayatBirak()
        {
            if (bayat == null) return;
            bayat.Dispose();
            bayat = null;
            bayatSonuc = null;
            bayatKimlik = null;
        }

        /// <summary>
        /// True while the selected record is still preparing and its previous job is being drawn in
        /// its place.
        /// </summary>
        private bool BayatGosteriliyor()
        {
            var k = liste.SeciliKayit;
            return bayat != null && k != null && k.Kimlik == bayatKimlik && !HazirMi(k);
        }

        /// <summary>
        /// Keys go to handlers in a fixed order: cancelling the job card, crop keys, the text
        /// editor while it is open, Ctrl+E, text and menu keys. An editable text box then takes
        /// most keys, and only after that come the global shortcuts. This is why Enter prints only
        /// when focus is outside an editable box.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape && IsKartiVazgecilir)
            {
                IsKartiVazgec();
                return true;
            }
            bool islendi;
            // When crop mode claims the key, islendi says whether it was consumed; if not, the
            // base handling runs.
            if (KirpmaTusu(keyData, out islendi)) return islendi || base.ProcessCmdKey(ref msg, keyData);
            if (mdAcik)
            {
                if (keyData == Keys.Escape)
                {
                    MetinDuzenleyiciKapat();
                    return true;
                }
                if (MdTus(keyData)) return true;
                if (MenuTusu(keyData)) return true;
                return base.ProcessCmdKey(ref msg, keyData);
            }
            if (keyData == (Keys.Control | Keys.E) && MdOlur())
            {
                MetinDuzenleyiciAc();
                return true;
            }
            if (MetinSecDuzenTusu(keyData)) return true;
            if (MetinTusu(keyData)) return true;
            if (MenuTusu(keyData)) return true;

            var kutu = ActiveControl as TextBoxBase;
            if (kutu != null && !kutu.ReadOnly)
            {
                if (AramaTusu(kutu, keyData)) return true;
                // In an empty text box, Ctrl+Z and Ctrl+Y go to the edit undo and redo instead of
                // the box.
                if (kutu.TextLength == 0 &&
                    (keyData == (Keys.Control | Keys.Z) || keyData == (Keys.Control | Keys.Y)) &&
                    DuzenlemeTusu(keyData))
                    return true;
                if (keyData == Keys.Escape)
                {
                    liste.Focus();
                    return true;
                }
                return base.ProcessCmdKey(ref msg, keyData);
            }

            if (MetinSecTusu(keyData)) return true;
            if (SayfaKirpTusu(keyData)) return true;
            if (SayfaPanosuTusu(keyData)) return true;
            // Ctrl+Z first restores a deletion if the bin allows it, and only otherwise reaches
            // the edit undo.
            if (keyData == (Keys.Control | Keys.Z) && CopGeriAlinir())
            {
                SilmeyiGeriAl();
                return true;
            }
            if (DuzenlemeTusu(keyData)) return true;

            switch (keyData)
            {
                case Keys.Escape:
                    // Escape first clears a multi-selection, and the window closes only when there
                    // was none to clear.
                    if (!liste.CokluKaldir()) Close();
                    return true;
                case Keys.Enter:
                case Keys.Control | Keys.P:
                    YazdirKomutu();
                    return true;
                case Keys.Delete:
                    SilTusu();
                    return true;
                case Keys.F2:
                    AdVer(liste.SeciliKayit);
                    return true;
                case Keys.Control | Keys.V:
                    Yapistir(null);
                    return true;
                case Keys.Up:
                    liste.Tasi(-1);
                    return true;
                case Keys.Down:
                    liste.Tasi(1);
                    return true;
                case Keys.Left:
                // PageUp and PageDown change faces only while the viewer is not focused, leaving
                // them to the viewer otherwise. Left and Right always change faces.
                case Keys.PageUp when !goruntuleyici.Focused:
                    YuzGit(-1);
                    return true;
                case Keys.Right:
                case Keys.PageDown when !goruntuleyici.Focused:
                    YuzGit(1);
                    return true;
                default:
                    return base.ProcessCmdKey(ref msg, keyData);
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Tasarim.KoyuBaslik(this);
            // Preparation is queued with BeginInvoke so it runs after handle creation has
            // finished.
            BeginInvoke(new MethodInvoker(HazirlikIste));
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            liste.Focus();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // kapandi is set first, so checks made during the later shutdown steps, and in
            // callbacks queued while the form was open, see the window as closed.
            kapandi = true;
            IsKartiBirak();
            DuzenKaliciKapat();
            MdKapanirken();
            SekmeleriKapat();
            SeritKapat();
            BelgeEkleKapat();
            MetinAraclariKapat();
            SablonKapat();
            UstCubukKapat();
            AyarPencereleriKapat();
            // While isVar is set, the current job and the pending deletions are left alone; the
            // stale copy is always disposed.
            if (!isVar) BaskiBirak();
            BayatBirak();
            if (!isVar && silinecekler.Count > 0) KapanistaSil();
            if (gunMenusu != null) gunMenusu.Dispose();
            CopKapat();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Builds the main menu row. The per-menu builders run first, and then the items
        /// KalanOgeler returns from the three context menus are added to Düzen, Araçlar and
        /// Ayarlar. Adding a ToolStripItem to another strip removes it from its old owner, so this
        /// order decides where each item ends up.
        /// </summary>
        private void MenuCubuguKur()
        {
            menuCubugu = new MenuStrip
            {
                Dock = DockStyle.None,
                AutoSize = true,
                GripStyle = ToolStripGripStyle.Hidden,
                Padding = new Padding(0),
                BackColor = Tasarim.MENU,
                ForeColor = Tasarim.TX,
                Font = Tasarim.Metin(9.75f, false),
                Renderer = new MenuCubuguCizici(),
                ShowItemToolTips = true
            };

            var dosya = UstMenu("&Dosya", false);
            var duzen = UstMenu("Dü&zen", false);
            var gorunum = UstMenu("&Görünüm", true);
            var araclar = UstMenu("&Araçlar", true);
            var ayarMenu = UstMenu("Ayarla&r", true);
            var yardim = UstMenu("&Yardım", false);
            DosyaMenusu(dosya);
            DuzenMenusu(duzen);
            GorunumMenusu(gorunum);
            AraclarMenusu(araclar);
            AyarlarMenusu(ayarMenu);
            YardimMenusu(yardim);
            foreach (ToolStripItem oge in KalanOgeler(kayitMenusu)) duzen.Items.Add(oge);
            foreach (ToolStripItem oge in KalanOgeler(metinMenusu)) araclar.Items.Add(oge);
            foreach (ToolStripItem oge in KalanOgeler(ayarlarMenusu)) ayarMenu.Items.Add(oge);

            menuSatiri = new Panel();
            menuSatiri.Dock = DockStyle.Top;
            menuSatiri.Height = MenuSatiriY;
            menuSatiri.BackColor = Tasarim.MENU;
            menuSatiri.Paint += (s, pe) =>
            {
                // The bottom border line is drawn only when there is no tab strip.
                if (sekmeSeridi != null) return;
                using (var kalem = new Pen(Tasarim.AYRAC))
                    pe.Graphics.DrawLine(kalem, 0, menuSatiri.Height - 1, menuSatiri.Width, menuSatiri.Height - 1);
            };
            menuSatiri.Controls.Add(menuCubugu);
            if (ustAramaKutusu != null) menuSatiri.Controls.Add(ustAramaKutusu);
            menuSatiri.Resize += (s, e) => MenuSatiriYerlesim();
            menuCubugu.SizeChanged += (s, e) => MenuSatiriYerlesim();
            Controls.Add(menuSatiri);
            // Sending the row to the back makes it dock first, so it takes the topmost edge above
            // other top-docked controls.
            menuSatiri.SendToBack();
            // Registering the strip as MainMenuStrip lets the Alt key and the mnemonics reach it.
            MainMenuStrip = menuCubugu;
            ust.Height = 50;
            UstYerlesim();
        }

        /// <summary>
        /// Each entry gets an action and an enable test, where null means always enabled. miSil is
        /// kept so Dugmeler can toggle it. "Bugünü temizle" reads the current date each time the
        /// test or the action runs.
        /// </summary>
        private void DosyaMenusu(ContextMenuStrip d)
        {
            MenuyeEkle(d, -1, "PDF aç…", "Ctrl+O", () => PdfAc(), () => !pdfIsliyor);
            AltMenu(d, BelgeEkleAdi, () => !isVar, false, YeniBelgeAltMenusu);
            d.Items.Add(new ToolStripSeparator());
            MenuyeEkle(d, -1, "PDF kaydet", "Ctrl+S", () => PdfKomutu(), PdfKomutuOlur);
            Tasi(bAraPdf, d);
            Tasi(bWord, d);
            MenuyeEkle(d, -1, "E-postayla gönder", null, () => EpostaKomutu(), EpostaOlur);
            AltMenu(d, "Çözünürlük", null, true, CozunurlukAltMenusu);
            d.Items.Add(new ToolStripSeparator());
            MenuyeEkle(d, -1, "Yazdır", "Ctrl+P", () => YazdirKomutu(), YazdirKomutuOlur);
            var yazdirmaAyarlari = AltMenu(d, "Yazdırma ayarları", null, false, null);
            MenuyeEkle(yazdirmaAyarlari, -1, "Yazıcı seçimi…", null, () => YaziciAyari(), null);
            Tasi(Al(ayarlarMenusu, ""), yazdirmaAyarlari);
            d.Items.Add(new ToolStripSeparator());
            MenuyeEkle(d, -1, YenidenAdlandirMetni, "F2", () => AdVer(liste.SeciliKayit),
                () => liste.SeciliKayit != null);
            miSil = MenuyeEkle(d, -1, "Kaydı sil", "Delete", () => SilSor(),
                () => liste.SeciliKayitlar.Count > 0);
            MenuyeEkle(d, -1, "Bugünü temizle", null, () => GunuTemizle(DateTime.Now.Date),
                () => liste.GunKayitlari(DateTime.Now.Date).Count > 0);
            d.Items.Add(new ToolStripSeparator());
            MenuyeEkle(d, -1, "Kapat", "Esc", () => Close(), null);
        }
    }
}
