/*
 * Handles the text and naming side of the scan window: it finishes an add operation, shows a
 * notification card over the middle panel, and lets the user rename records. It also stamps print
 * and PDF times, opens the record-clearing dialog, builds the two text tools, routes their keys,
 * and loads a page on a background task. Most handlers check `kapandi` first and stop once the
 * window is closed. The open tool is tracked by `arac` and `aracKayit`. `aracSurum` is bumped on
 * every open and close so a late background result can be told apart from the current one.
 * `MetinAraclariKur` must run before the button-state and key methods do useful work, since they
 * return early while `bKimlikArac` is still null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SeldeTor
{
    internal sealed partial class TaramalarPenceresi : Form
    {
        /// <summary>
        /// Ends an add job on the UI side. It clears the busy flag, drops state tied to this
        /// record, reports the outcome, refreshes the screen, moves the job card on, and runs
        /// `basarida` only when `hata` is null.
        /// </summary>
        private void EklemeBitti(TaramaKaydi k, string ad, Exception hata, Action basarida)
        {
            isVar = false;
            // After the window has closed, only the print resource is released; none of the
            // refresh steps below run.
            if (kapandi)
            {
                BaskiBirak();
                return;
            }
            // A prepared print for this same record is stale after the add, so both the prepared
            // id and its filter are cleared with it.
            if (hazirKimlik == k.Kimlik)
            {
                BaskiBirak();
                hazirKimlik = hazirFiltre = null;
            }
            eksikKimlik = null;
            if (hata == null)
                Durum("Eklendi: " + ad, Tasarim.OK);
            else
            {
                // On failure the reason is shortened for the status line, and the record's pending
                // placement is released so it is not kept for a record that was never added.
                Durum("Eklenemedi: " + KisaNeden(hata), Tasarim.ER);
                BekleyenYerlesimBirak(k);
            }
            // These refresh steps run for both outcomes; only the card step and the callback
            // depend on `hata`.
            Yenile();
            HazirlikIste();
            OnizlemeGuncelle();
            Dugmeler();
            if (hata == null)
                IsKartiHazirligaGec();
            else
                IsKartiKapat();
            // The success callback runs last, after the list, preview, buttons and job card have
            // been updated.
            if (hata == null)
                basarida?.Invoke();
        }

        /// <summary>Bildirim kartı ilk istendiğinde kurulur ve orta panele eklenir.</summary>
        private BildirimKarti Kart()
        {
            // Created lazily and only once: later calls return the existing card, so the `Resize`
            // handler below is attached a single time.
            if (kart != null) return kart;
            kart = new BildirimKarti();
            kart.Visible = false;
            orta.Controls.Add(kart);
            orta.Resize += (_, __) => KartYeri();
            return kart;
        }

        /// <summary>
        /// Places the card near the bottom centre of `orta`. Width is kept between 200 and 480 px,
        /// and otherwise leaves 24 px on each side. Example: width 1000 gives min(480, 952) = 480
        /// and x = 260; width 300 gives 252 and x = 24; width 150 gives 200 and x = -25.
        /// </summary>
        private void KartYeri()
        {
            if (kart == null) return;
            int w = orta.ClientSize.Width, yu = orta.ClientSize.Height;
            int gen = Math.Max(200, Math.Min(480, w - 48));
            int hh = kart.Yukseklik;
            // The top edge sits 28 px above the panel bottom and is clamped to 0 when the card is
            // taller than the room left.
            kart.Bounds = new Rectangle((w - gen) / 2, Math.Max(0, yu - hh - 28), gen, hh);
        }

        /// <summary>
        /// Shows a finished message on the card (title, subtitle, optional path, error styling),
        /// repositions it, and raises it above the other controls in `orta`.
        /// </summary>
        private void Bildir(string baslik, string alt, string yol, bool hata)
        {
            if (kapandi) return;
            var b = Kart();
            b.Goster(baslik, alt, yol, hata, ilerleme: false);
            KartYeri();
            b.BringToFront();
        }

        /// <summary>
        /// Uses the same card in progress mode with only a title line, so it replaces whatever
        /// message the card was showing.
        /// </summary>
        private void Ilerleme(string metin)
        {
            if (kapandi) return;
            var b = Kart();
            b.Goster(metin, null, null, false, ilerleme: true);
            KartYeri();
            b.BringToFront();
        }

        /// <summary>
        /// Reports read progress both on the status line and on the card. Example: i = 3, n = 10
        /// gives "Okunuyor… 3/10". The work is wrapped in `Don` with an empty second action, and
        /// `kapandi` is checked again inside it.
        /// </summary>
        private void OkumaIlerlemesi(int i, int n)
        {
            Don(() =>
            {
                if (kapandi) return;
                string m = "Okunuyor… " + i + "/" + n;
                Durum(m, Tasarim.TX2);
                Ilerleme(m);
            }, () => { });
        }

        // ---------- Kayıt adı ----------

        private void KayitAdlandirmaKur()
        {
            // Rename can start in three ways: the list's own request, a double-click on the name
            // label above the panel, or a double-click on a tab. A tab passes only an id, which is
            // resolved through `Bul`.
            liste.AdDuzenleIstendi += AdVer;
            liste.AdVerildi += AdKaydet;
            lKayitAd.DoubleClick += (_, __) => PanelAdDuzenle(liste.SeciliKayit);
            if (sekmeSeridi != null)
                sekmeSeridi.CiftTik += kimlik => AdVer(Bul(kimlik));
        }

        /// <summary>
        /// Tries in-list editing first; if the list accepts the id, it handles the edit itself.
        /// Otherwise the panel box is used, but only for the selected record, because that label
        /// shows the selected record's name.
        /// </summary>
        private void AdVer(TaramaKaydi k)
        {
            if (kapandi || k == null) return;
            if (liste.AdDuzenle(k.Kimlik)) return; // satırda
            if (ReferenceEquals(k, liste.SeciliKayit))
                PanelAdDuzenle(k);
        }

        /// <summary>Ad kutusu kayıt adı etiketinin üzerine açılır.</summary>
        private void PanelAdDuzenle(TaramaKaydi k)
        {
            // The box is placed over `lKayitAd`, so nothing opens while that label is missing or
            // hidden.
            if (kapandi || k == null || lKayitAd == null || !lKayitAd.Visible) return;
            // Any box already open is finished with save = true before a new one replaces it.
            if (panelAdKutusu != null) panelAdKutusu.Bitir(true);
            var kk = new AdKutusu(KayitAdi(k));
            Rectangle r = lKayitAd.Bounds;
            // The box extends 3 px past each side of the label and starts 2 px higher so it covers
            // it, and takes its own preferred height.
            kk.Bounds = new Rectangle(r.X - 3, r.Y - 2, r.Width + 6, kk.PreferredHeight);
            // Only the id is captured, so on commit the current record is looked up again; if it
            // no longer exists, the typed name is dropped.
            string kimlik = k.Kimlik;
            kk.Bitti += (kutu, kaydet) =>
            {
                // Events from a box that has already been replaced are ignored; only the current
                // box may commit.
                if (!ReferenceEquals(kutu, panelAdKutusu)) return;
                panelAdKutusu = null;
                // The text is read before the box is removed.
                string sonuc = kutu.Text;
                kutu.Kaldir(liste);
                if (kaydet)
                {
                    TaramaKaydi h = Bul(kimlik);
                    if (h != null) AdKaydet(h, sonuc);
                }
            };
            panelAdKutusu = kk;
            sag.Controls.Add(kk);
            kk.BringToFront();
            kk.Focus();
            kk.SelectAll();
        }

        /// <summary>
        /// Saves a custom name. The text is cleaned, and an empty result or one equal to the
        /// default name becomes null, meaning "no custom name". Unchanged values, including null
        /// versus an empty stored name, return without writing. Example: typing the default name
        /// when no name is set writes nothing.
        /// </summary>
        private void AdKaydet(TaramaKaydi k, string metin)
        {
            if (kapandi || k == null) return;
            // The stored instance is preferred over the passed one; the passed one is used only
            // when `Bul` finds nothing.
            TaramaKaydi kayit = Bul(k.Kimlik) ?? k;
            string ad = AdTemizle(metin);
            if (ad.Length == 0 || ad == VarsayilanAd(kayit)) ad = null;
            if (ad == kayit.VerilenAd || ad == null && string.IsNullOrEmpty(kayit.VerilenAd))
                return;
            string eski = kayit.VerilenAd;
            kayit.VerilenAd = ad;
            try
            {
                // If writing fails, the previous name is restored in memory so it matches what is
                // on disk, and the method stops before any refresh.
                TaramaDeposu.DurumYaz(kayit);
            }
            catch (Exception ex)
            {
                kayit.VerilenAd = eski;
                Durum(AdKaydedilemediMetni + KisaNeden(ex), Tasarim.ER);
                return;
            }
            // When the caller holds a different object for the same record, it is updated too so
            // both show the same name.
            if (!ReferenceEquals(k, kayit))
                k.VerilenAd = ad;
            liste.Invalidate();
            sekmeSeridi?.Invalidate();
            KayitBasligiGoster(liste.SeciliKayit);
            Durum(ad == null ? AdKaldirildiMetni : AdVerildiMetni + ad, Tasarim.OK);
        }

        /// <summary>Bir satır yazısına sığan biçim — denetim karakterleri boşluk olur.</summary>
        internal static string AdTemizle(string metin)
        {
            // Null becomes an empty string. Each control character (tab, newline) becomes a space,
            // then the ends are trimmed. Example: "  a\tb\n" gives "a b".
            if (metin == null) return "";
            var sb = new StringBuilder(metin.Length);
            foreach (char ch in metin)
                sb.Append(char.IsControl(ch) ? ' ' : ch);
            return sb.ToString().Trim();
        }

        /// <summary>Yazdırma ya da PDF kaydı zamanını kayda işler.</summary>
        private void DurumuIsle(TaramaKaydi k, bool yazdirma, int nusha)
        {
            // Stamps a print or PDF time. Nothing happens if the record is no longer found. Both
            // the stored and the passed instance get the same UTC time, so either one shows it.
            if (kapandi || k == null) return;
            TaramaKaydi kayit = Bul(k.Kimlik);
            if (kayit == null) return;
            DateTime zaman = DateTime.UtcNow;
            foreach (TaramaKaydi h in new[] { kayit, k })
            {
                if (yazdirma)
                {
                    h.YazdirmaZamani = zaman;
                    // The copy count is kept between 1 and `Baski.EnCokNusha`; for example 0 is
                    // stored as 1.
                    h.YazdirmaNusha = Math.Max(1, Math.Min(Baski.EnCokNusha, nusha));
                }
                else h.PdfZamani = zaman;
            }
            // A failed write is ignored here; the in-memory stamp stays and the list is still
            // re-measured.
            try { TaramaDeposu.DurumYaz(kayit); } catch (Exception) { }
            liste.Olcule();
        }

        /// <summary>Satıra sığan kısa hâl.</summary>
        internal static string YazdirildiRozetMetni(TaramaKaydi k, int duzey)
        {
            // Text shortens as `duzey` grows: 2 or more gives the fixed badge, 1 adds the copy
            // count, and lower levels add the local time too. A count below 1 shows as 1. Example:
            // printed today at 14:05 with 2 copies gives "Yazdırıldı · 14:05 · 2 kopya"; on an
            // earlier day the time reads "dd.MM HH:mm".
            if (duzey >= 2) return YazdirildiRozeti;
            string nusha = Math.Max(1, k.YazdirmaNusha).ToString(CultureInfo.InvariantCulture) + " kopya";
            if (duzey == 1) return "Yazdırıldı · " + nusha;
            DateTime z = YerelZaman(k.YazdirmaZamani);
            string saat = z.ToString(z.Date == DateTime.Now.Date ? "HH:mm" : "dd.MM HH:mm", CultureInfo.InvariantCulture);
            return "Yazdırıldı · " + saat + " · " + nusha;
        }

        private void KayitTemizleKur()
        {
            bKayitTemizle = Dugme("Temizle", DugmeBicimi.Ikincil);
            bKayitTemizle.Click += (_, __) => KayitTemizleAc();
        }

        /// <summary>
        /// The dialog gets the records currently listed, plus the full count from `tum` when it
        /// exists, or otherwise the listed count.
        /// </summary>
        private void KayitTemizleAc()
        {
            if (kapandi) return;
            List<TaramaKaydi> gosterilen = liste.ListedekiKayitlar();
            using (var ekran = new KayitTemizlePenceresi(gosterilen, tum != null ? tum.Count : gosterilen.Count, DateTime.Now))
            {
                // `kapandi` is checked again after the modal dialog returns, because the window
                // may have closed while it was open.
                if (ekran.ShowDialog(this) != DialogResult.OK || kapandi) return;
                List<TaramaKaydi> sec = ekran.Secilenler;
                // An empty selection does nothing.
                if (sec.Count > 0) SilVeyaSirala(sec);
            }
        }

        // ---------- Metin araçları ----------

        /// <summary>Menüye araçları ekler ve panelleri kurar.</summary>
        private void MetinAraclariKur()
        {
            bKimlikArac = MenuOgesi("Kimlik bilgisi", "Yalnız kimlik kartında");
            bKimlikArac.AccessibleDescription = "Yalnız kimlik kartında";
            bBolgeArac = MenuOgesi("Bölge seç", null);
            bKimlikArac.Click += (_, __) => AracAc("kimlik");
            bBolgeArac.Click += (_, __) => AracAc("bolge");
            metinMenusu.Items.Add(bKimlikArac);
            metinMenusu.Items.Add(bBolgeArac);
            metinMenusu.Items.Add(new ToolStripSeparator());
            bAraPdf = MenuOgesi("Aranabilir PDF kaydet", null);
            bAraPdf.AccessibleDescription = "PDF’e görünmez bir yazı katmanı ekler; PDF’te arama ve kopyalama çalışır.";
            bWord = MenuOgesi("Word’e aktar", null);
            bWord.AccessibleDescription = "Okunan metni Word belgesi (.docx) olarak kaydeder.";
            bAraPdf.Click += (_, __) => MetinKaydet(false);
            bWord.Click += (_, __) => MetinKaydet(true);
            bAraPdf.ToolTipText = bAraPdf.AccessibleDescription;
            bWord.ToolTipText = bWord.AccessibleDescription;
            metinMenusu.Items.Add(bAraPdf);
            metinMenusu.Items.Add(bWord);

            // The shortcut label's current text is stored in `kisayolEski` before any tool writes
            // its own hint through `KisayolYaz`.
            kisayolEski = lKisayol.Text;

            calisma = new Panel { Dock = DockStyle.Fill, BackColor = Tasarim.BG, Visible = false };
            calismaUst = new Panel { Dock = DockStyle.Top, Height = SeritY, BackColor = Tasarim.BG };
            bGeriDon = Dugme("‹ Geri dön", DugmeBicimi.Ikincil);
            bSayfaOnceki = Dugme("‹", DugmeBicimi.Ikincil); bSayfaOnceki.Width = 34;
            bSayfaSonraki = Dugme("›", DugmeBicimi.Ikincil); bSayfaSonraki.Width = 34;
            lSayfa = Etiket("", 9.75f, Tasarim.TX, true);
            lIpucu = Etiket("", 9f, Tasarim.MU, false);
            lIpucu.AutoSize = false;
            lIpucu.AutoEllipsis = true;
            lIpucu.TextAlign = ContentAlignment.MiddleRight;
            calismaUst.Controls.Add(bGeriDon);
            calismaUst.Controls.Add(bSayfaOnceki);
            calismaUst.Controls.Add(lSayfa);
            calismaUst.Controls.Add(bSayfaSonraki);
            calismaUst.Controls.Add(lIpucu);
            // The page buttons, page label and hint are laid out by `CalismaUstYerlesim` whenever
            // the top strip changes size.
            calismaUst.Resize += (_, __) => CalismaUstYerlesim();
            bGeriDon.Click += (_, __) => AracKapat();
            bSayfaOnceki.Click += (_, __) => SayfaGit(-1);
            bSayfaSonraki.Click += (_, __) => SayfaGit(1);

            // The canvas is given the same `bolgeler` collection the form clears and edits, so
            // both work on one set of regions.
            tuval = new MetinTuvali { Dock = DockStyle.Fill, Bolgeler = bolgeler };
            tuval.BolgeSilindi += idx => BolgeSil(idx);
            calisma.Controls.Add(tuval);
            calisma.Controls.Add(calismaUst);
            // Docked controls are laid out from the back of the z-order, so bringing the Fill
            // canvas to the front makes it take only the space left under the Top strip.
            tuval.BringToFront();
            Controls.Add(calisma);
            calisma.BringToFront();

            // ---------- Kimlik bilgisi paneli ----------
            kimlikPaneli = YanPanel();
            kimlikPaneli.AutoScroll = true;
            kBaslik = Etiket("Kimlik bilgisi", 12f, Tasarim.TX, true);
            kDurum = SarEtiket(9.5f, Tasarim.TX2);
            kimlikPaneli.Controls.Add(kBaslik);
            kimlikPaneli.Controls.Add(kDurum);
            // Each of the four fields gets a name, a value, a mark and a copy button. The button
            // stays disabled until data arrives.
            for (int i = 0; i < 4; i++)
            {
                kAd[i] = Etiket(MetinAraclariVeri.AlanAdlari[i], 8.75f, Tasarim.MU, false);
                kDeger[i] = Etiket("—", 11f, Tasarim.TX, true);
                kDeger[i].AutoSize = false;
                kDeger[i].AutoEllipsis = true;
                kIsaret[i] = Etiket("", 9f, Tasarim.OK, true);
                kKopyala[i] = Dugme(KopyalaMetni, DugmeBicimi.Ikincil);
                kKopyala[i].Height = 28;
                kKopyala[i].Enabled = false;
                // `no` is a fresh copy of `i` on each pass; without it, every handler would share
                // the loop variable and read its final value of 4.
                int no = i;
                // Copying does nothing while no ID data has been read.
                kKopyala[i].Click += (_, __) => { if (kimlikBilgi != null) Panoya(kimlikBilgi[no]); };
                kimlikPaneli.Controls.Add(kAd[i]);
                kimlikPaneli.Controls.Add(kDeger[i]);
                kimlikPaneli.Controls.Add(kIsaret[i]);
                kimlikPaneli.Controls.Add(kKopyala[i]);
            }
            kUyari = SarEtiket(9f, Tasarim.WA);
            kNot = SarEtiket(8.75f, Tasarim.MU);
            kNot.Text = "Ad ve soyadda Ğ, İ, Ş harfleri bazen yanlış okunabilir.";
            kArayaEt = Etiket("Araya (bilgilerin arasına)", 9f, Tasarim.MU, true);
            kSondakiEt = Etiket("Sondaki tuş (en sonda basılır)", 9f, Tasarim.MU, true);
            kimlikPaneli.Controls.Add(kUyari);
            kimlikPaneli.Controls.Add(kNot);
            kimlikPaneli.Controls.Add(kArayaEt);
            kimlikPaneli.Controls.Add(kSondakiEt);
            for (int i = 0; i < kAraya.Length; i++)
            {
                // The code is captured per button. A click stores it in settings, saves, and
                // repaints the choice buttons; only this group also redoes the ID panel layout.
                string kod = MetinAraclariVeri.ArayaKodlari[i];
                kAraya[i] = SecimDugmesi(MetinAraclariVeri.ArayaAdlari[i]);
                kAraya[i].Click += (_, __) =>
                {
                    ayarlar.FormaAraya = kod;
                    AyarKaydet();
                    SecimleriBoya();
                    KimlikYerlesim();
                };
                kimlikPaneli.Controls.Add(kAraya[i]);
            }
            for (int i = 0; i < kSondaki.Length; i++)
            {
                string kod = MetinAraclariVeri.SondakiKodlari[i];
                kSondaki[i] = SecimDugmesi(MetinAraclariVeri.SondakiAdlari[i]);
                kSondaki[i].Click += (_, __) => { ayarlar.FormaSondaki = kod; AyarKaydet(); SecimleriBoya(); };
                kimlikPaneli.Controls.Add(kSondaki[i]);
            }
            bFormaYaz = Dugme("Forma yaz", DugmeBicimi.Birincil);
            bFormaYaz.Height = 36;
            bFormaYaz.Enabled = false;
            bFormaYaz.Click += (_, __) => FormaYazBaslat();
            kAciklama = SarEtiket(8.75f, Tasarim.MU);
            kimlikPaneli.Controls.Add(bFormaYaz);
            kimlikPaneli.Controls.Add(kAciklama);
            kimlikPaneli.Resize += (_, __) => KimlikYerlesim();

            // ---------- Bölge panel ----------
            bolgePaneli = YanPanel();
            bBaslik = Etiket("Seçilen bölgeler", 12f, Tasarim.TX, true);
            bBos = SarEtiket(9.5f, Tasarim.MU);
            bBos.Text = "Fareyle bir bölge çizin. Metin burada seçim sırasıyla birleşir.";
            bListe = new BolgeListesi();
            bListe.Sil += idx => BolgeSil(idx);
            bMetinEt = Etiket("Okunan metin (seçim sırasıyla)", 9f, Tasarim.MU, true);
            bMetin = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                WordWrap = true,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Tasarim.HALKA,
                ForeColor = Tasarim.TX,
                Font = Tasarim.Metin(10f, false),
                TabStop = false
            };
            bKopyala = Dugme("Kopyala  Ctrl+C", DugmeBicimi.Birincil);
            bTemizle = Dugme("Bölgeleri temizle", DugmeBicimi.Ikincil);
            bKopyala.Click += (_, __) => BolgeKopyala();
            // Clearing empties the shared region list, then `BolgeGuncelle` refreshes the panel.
            bTemizle.Click += (_, __) => { bolgeler.Clear(); BolgeGuncelle(); };
            bWordBolge = Dugme("Word’e aktar", DugmeBicimi.Ikincil);
            bWordBolge.Click += (_, __) => MetinKaydet(true);
            bGeriDonBolge = Dugme("‹ Geri dön", DugmeBicimi.Ikincil);
            bGeriDonBolge.Click += (_, __) => AracKapat();
            bNot = SarEtiket(8.75f, Tasarim.MU);
            bNot.Text = IkiSutunIpucu;
            bolgePaneli.Controls.Add(bWordBolge);
            bolgePaneli.Controls.Add(bGeriDonBolge);
            bolgePaneli.Controls.Add(bNot);
            bolgePaneli.Controls.Add(bBaslik);
            bolgePaneli.Controls.Add(bBos);
            bolgePaneli.Controls.Add(bListe);
            bolgePaneli.Controls.Add(bMetinEt);
            bolgePaneli.Controls.Add(bMetin);
            bolgePaneli.Controls.Add(bKopyala);
            bolgePaneli.Controls.Add(bTemizle);
            bolgePaneli.Resize += (_, __) => BolgeYerlesim();

            // Initial state: the ID panel is empty with no status, and the region panel shows its
            // empty hint.
            MetinSecKur();
            SecimleriBoya();
            KimlikGoster(null, "", Tasarim.TX2, null);
            BolgeGuncelle();
        }

        /// <summary>
        /// Side panels start hidden and are raised to the top of `sagSutun`; the tool opening later
        /// decides which one is shown.
        /// </summary>
        private Panel YanPanel()
        {
            var p = new Panel { Dock = DockStyle.Fill, BackColor = Tasarim.BG, Visible = false };
            sagSutun.Controls.Add(p);
            p.BringToFront();
            return p;
        }

        private static Label SarEtiket(float boy, Color renk)
        {
            var l = Etiket("", boy, renk, false);
            l.AutoSize = false;
            return l;
        }

        private SkButon SecimDugmesi(string metin)
        {
            var d = Dugme(metin, DugmeBicimi.Dolu);
            d.Font = Tasarim.Metin(9.25f, true);
            d.Height = 30;
            return d;
        }

        /// <summary>
        /// Returns the wrapped text height for width `w` plus 2 px, or 0 for empty text so an empty
        /// label takes no room. `NoPrefix` keeps '&amp;' from being treated as a mnemonic.
        /// </summary>
        private static int Yukseklik(Label l, int w)
        {
            if (string.IsNullOrEmpty(l.Text)) return 0;
            return TextRenderer.MeasureText(l.Text, l.Font, new Size(w, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + 2;
        }

        /// <summary>
        /// A failed settings save only shows a status message; the in-memory choice stays.
        /// </summary>
        private void AyarKaydet()
        {
            try { ayarlar.Kaydet(); }
            catch (Exception) { Durum(AyarKaydedilemediMetni, Tasarim.ER); }
        }

        /// <summary>
        /// Empty text is skipped. Clipboard errors are caught and reported instead of being thrown.
        /// </summary>
        private void Panoya(string metin)
        {
            if (string.IsNullOrEmpty(metin)) return;
            try { Clipboard.SetText(metin); Durum("Kopyalandı", Tasarim.OK); }
            catch (Exception) { Durum("Kopyalanamadı.", Tasarim.ER); }
        }

        /// <summary>
        /// Buttons need a selected record with no pending marking. The ID tool also needs type
        /// "kimlik" or "coklu". Both save items also need no running job, a ready record, and a
        /// non-null print object that is not awaiting marking.
        /// </summary>
        private void MetinDugmeleri(TaramaKaydi secili)
        {
            if (bKimlikArac == null) return;
            bool serbest = secili != null && !secili.IsaretlenecekVar;
            bKimlikArac.Enabled = serbest && KimlikOlabilir(secili);
            bBolgeArac.Enabled = serbest;
            // The text editor item stays enabled while it is open even if `MdOlur` would return
            // false.
            if (bMetinDuzenleyici != null) bMetinDuzenleyici.Enabled = mdAcik || MdOlur();
            if (bAraPdf != null && bWord != null)
            {
                bool kaydedilebilir = serbest && !isVar && HazirMi(secili) && baski != null && !baski.Isaretlenecek;
                bAraPdf.Enabled = kaydedilebilir;
                bWord.Enabled = kaydedilebilir;
            }
            AracDugmeleri();
        }

        private static bool KimlikOlabilir(TaramaKaydi k)
        {
            return k != null && (k.Tur == "kimlik" || k.Tur == "coklu");
        }

        /// <summary>Yüzey açıkken başka kayda geçilirse araç kapanır.</summary>
        private void MetinSecimDegisti()
        {
            // Closes the open tool when the selection is cleared, moves to another record, or the
            // record gains pending marking.
            if (arac == null) return;
            TaramaKaydi k = liste.SeciliKayit;
            if (k == null || k.Kimlik != aracKayit || k.IsaretlenecekVar)
                AracKapat();
        }

        /// <summary>Çalışma yüzeyi açıkken tuşları karşılar.</summary>
        private bool MetinTusu(Keys tus)
        {
            // Returning true means the key was handled and must not go further; false lets the
            // focused control have it. Nothing is handled while no tool is open.
            if (arac == null) return false;
            bool metinde = bMetin != null && bMetin.Focused;
            if (arac == "bolge")
                switch (tus)
                {
                    case Keys.Escape:
                        // In the region tool, the first Escape cancels a drag in progress and a
                        // second one closes the tool.
                        if (msSuruk) { msSuruk = false; goruntuleyici.Invalidate(); return true; }
                        AracKapat(); return true;
                    // Delete, R, and Ctrl+V, Ctrl+Y and Ctrl+Z are handled here without doing
                    // anything, so nothing else acts on them while the region tool is open.
                    case Keys.Delete: return true;
                    case Keys.T: AracKapat(); return true;
                    // Odak metin kutusundaysa kutunun kendi işlevi
                    case Keys.C | Keys.Control: if (metinde && bMetin.SelectionLength > 0) return false; BolgeKopyala(); return true;
                    case Keys.R: return true;
                    case Keys.V | Keys.Control: return true;
                    case Keys.Y | Keys.Control: return true;
                    case Keys.Z | Keys.Control: return true;
                    default: return false;
                }
            switch (tus)
            {
                case Keys.Escape: AracKapat(); return true;
                case Keys.C | Keys.Control: if (arac != "bolge" || metinde && bMetin.SelectionLength > 0) return false; BolgeKopyala(); return true;
                // Ok tuşları sayfa değiştirir; odak metin kutusundaysa kutuya kalır
                case Keys.Left: if (metinde) return false; SayfaGit(-1); return true;
                case Keys.Right: if (metinde) return false; SayfaGit(1); return true;
                // Up and Down are handled without action unless focus is in the text box, which
                // keeps its own scrolling.
                case Keys.Up: case Keys.Down: return !metinde;
                case Keys.Delete:
                case Keys.V | Keys.Control: return true;
                default: return false;
            }
        }

        /// <summary>
        /// Stops waiting for a target and bumps `aracSurum`, so a background load started earlier
        /// carries an older number than the current one. It then drops the read data, regions,
        /// image and content.
        /// </summary>
        private void MetinAraclariKapat()
        {
            HedefBeklemeDur();
            aracSurum++;
            kimlikBilgi = null;
            bolgeler.Clear();
            GorselBirak();
            aracIcerik = null;
        }

        /// <summary>
        /// Opening the tool that is already open for the same record closes it instead. The region
        /// tool is handed to `MetinSecAc` after the current tool closes. The ID tool is refused for
        /// other record types.
        /// </summary>
        private void AracAc(string tur)
        {
            TaramaKaydi k = liste.SeciliKayit;
            if (k == null || kapandi || k.IsaretlenecekVar) return;
            if (arac == tur && aracKayit == k.Kimlik)
            {
                AracKapat();
                return;
            }
            if (tur == "kimlik" && !KimlikOlabilir(k))
            {
                Durum("Yalnız kimlik kartında", Tasarim.WA);
                return;
            }
            AracKapat();
            if (tur == "bolge") { MetinSecAc(k); return; }
            arac = tur;
            aracKayit = k.Kimlik;
            // The number is captured for the background task. Any close or reopen before it
            // finishes raises `aracSurum` past it.
            int surum = ++aracSurum; // bitince aynı yüzeyde isek tamamla
            // The work surface replaces the middle panel, and only the side panel for this tool is
            // shown and raised.
            orta.Visible = false;
            calisma.Visible = true;
            calisma.BringToFront();
            kimlikPaneli.Visible = tur == "kimlik";
            bolgePaneli.Visible = tur == "bolge";
            (tur == "kimlik" ? kimlikPaneli : bolgePaneli).BringToFront();
            KisayolYaz(tur == "bolge" ? "Fareyle bölge çizin · Ctrl+C kopyala · Esc kapat" : "Esc kapat");
            tuval.CizimAcik = tur == "bolge";
            tuval.Gorsel = null;
            tuval.Sayfa = -1;
            tuval.Vurgu = RectangleF.Empty; // eski karede kalmasın
            tuval.Metin = tur == "kimlik" ? "Okunuyor…" : "Hazırlanıyor…";
            tuval.Invalidate();
            if (tur == "kimlik")
                KimlikGoster(null, "Okunuyor…", Tasarim.TX2, null);
            else
            {
                bolgeler.Clear();
                BolgeGuncelle();
            }
            Durum("", Tasarim.TX2);
            AracDugmeleri();
            CalismaUstYerlesim();
            tuval.Focus();
            // Only the folder path is taken into the task, so the background code does not touch
            // the record object.
            string klasor = k.Klasor;
            Task.Run(() =>
            {
                TaramaIcerigi ic = null;
                List<MetinSayfasi> sl = null;
                MetinSayfasi sec = null;
                Bitmap bmp = null;
                MrzSonucu mrz = null;
                System.Drawing.RectangleF vurgu = RectangleF.Empty;
                Exception hata = null;
                bool dilYok = false;
                try
                {
                    // For the ID tool, the back side is chosen from the page list; otherwise the
                    // first page is used, or none when the list is empty. A bitmap is made only
                    // when a page was chosen.
                    ic = KopyaCikti.Oku(klasor);
                    sl = MetinAraclariVeri.Sayfalar(ic);
                    sec = tur == "kimlik" ? MetinAraclariVeri.KimlikArkaYuzu(sl) : (sl.Count > 0 ? sl[0] : null);
                    if (sec != null) bmp = SayfaGorseli(ic, sec.Bilgi);
                    if (bmp != null && tur == "kimlik")
                    {
                        // The page is read with OCR in "sutun" mode. If an MRZ block is found it
                        // is parsed and its box is kept to highlight on the canvas; otherwise
                        // `mrz` stays null.
                        OcrSonucu oz = Ocr.Oku(bmp, "sutun");
                        string[] s = Mrz.Bul(oz);
                        if (s != null)
                        {
                            mrz = Mrz.Ayristir(s);
                            vurgu = MetinAraclariVeri.MrzKutusu(oz, s);
                        }
                    }
                    else if (tur == "bolge")
                        dilYok = !Ocr.DilVar();
                }
                catch (Exception ex) { hata = ex; }
                // Everything is passed to `AracHazir` along with the captured version number. The
                // second delegate given to `Don` disposes the bitmap when one was made.
                Don(() =>
                {
                    AracHazir(surum, ic, sl, sec, bmp, mrz, vurgu, dilYok, hata);
                }, () => { if (bmp != null) bmp.Dispose(); });
            });
        }
    }
}
