/*
 * Keeps the tab strip in step with the scan records and the shared tab store, saves and restores
 * each tab's viewer zoom and scroll, and builds and lays out the top ribbon: template picker,
 * filter buttons, darkness buttons, the background-cleaning switch, the document and page button
 * rows, and the theme menu. Ribbon layout runs in two modes of the same code: measuring passes
 * (uygula false) return a width, and one final applying pass places the controls. The flags
 * sekmeEsleniyor and temizleEsliyor are set around programmatic changes so that the matching
 * change handlers ignore them. SeritKur must run before SeritYerlesim, which does nothing while
 * lGrupSablon or ust is null, and SeritKapat removes the theme subscription that SeritKur adds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace SeldeTor
{
    internal sealed partial class TaramalarPenceresi : Form
    {
        /// <summary>
        /// Runs when the tab store changes. The strip is redrawn on every notification unless the
        /// window is closed or disposed. While SekmeleriEsle is applying a batch of changes, it
        /// stops right after the redraw, so each intermediate change does not move the selection.
        /// </summary>
        private void SekmelerDegisti(object o, EventArgs e)
        {
            if (kapandi || IsDisposed)
            {
                return;
            }

            if (sekmeSeridi != null)
            {
                sekmeSeridi.Tazele();
            }

            if (sekmeEsleniyor)
            {
                return;
            }

            SekmeHesap depo = SekmeHesap.Depo;
            string etkin = depo.Etkin;
            // Comparing with the cached sekmeEtkin selects the record only when the active tab
            // really changed. A repeated notification with the same active id does not reselect
            // the record.
            if (etkin != sekmeEtkin)
            {
                sekmeEtkin = etkin;
                SekmeKaydiSec(etkin);
            }

            TaramaKaydi secili = liste.SeciliKayit;
            // depo.Gor is called only when the list's selected record is the active tab. If
            // SekmeKaydiSec did not end on that record, nothing is marked.
            if (etkin != null && secili != null && secili.Kimlik == etkin)
            {
                depo.Gor(etkin);
            }
        }

        /// <summary>
        /// Opens the tab, then caches the id the store reports as active rather than the argument.
        /// A later SekmelerDegisti compares against this cache, finds no change and does not select
        /// the record a second time.
        /// </summary>
        private void SekmeSecildi(string kimlik)
        {
            SekmeHesap.Depo.Ac(kimlik);
            sekmeEtkin = SekmeHesap.Depo.Etkin;
            SekmeKaydiSec(kimlik);
        }

        /// <summary>
        /// The id is kept in sekmeMenuKimlik for the menu's handlers. The pin item's text is set
        /// from the tab's current Sabit state before the menu opens. Unknown ids and a missing menu
        /// are ignored.
        /// </summary>
        private void SekmeSagTik(string kimlik, Point yer)
        {
            Sekme s = SekmeHesap.Depo.Bul(kimlik);
            if (s == null || sekmeMenu == null)
            {
                return;
            }

            sekmeMenuKimlik = kimlik;
            sekmeMenuSabit.Text = s.Sabit ? "Sabitlemeyi kaldır" : "Sabitle";
            Tasarim.MenuGoster(sekmeMenu, sekmeSeridi, yer);
        }

        /// <summary>
        /// A null id is ignored. Any other id is passed to the store as given.
        /// </summary>
        private static void SekmeKapat(string kimlik)
        {
            if (kimlik != null)
            {
                SekmeHesap.Depo.Kapat(kimlik);
            }
        }

        /// <summary>
        /// Toggles the pinned state. An id the store cannot find is ignored.
        /// </summary>
        private static void SekmeSabitle(string kimlik)
        {
            Sekme s = SekmeHesap.Depo.Bul(kimlik);
            if (s != null)
            {
                SekmeHesap.Depo.Sabitle(kimlik, !s.Sabit);
            }
        }

        // Program açıldıktan sonra gelen ve henüz bilinmeyen taramalar, zaman sırasıyla
        // sekme olarak eklenir; artık var olmayan kayıtların sekmeleri ayıklanır.
        private void SekmeleriEsle()
        {
            // Without a strip there is nothing to keep in sync.
            if (sekmeSeridi == null)
            {
                return;
            }

            SekmeHesap depo = SekmeHesap.Depo;
            // Ordinal comparison matches ids exactly, with no culture or case folding. varolan
            // collects every non-null record id and is used to prune the store.
            HashSet<string> varolan = new HashSet<string>(StringComparer.Ordinal);
            List<TaramaKaydi> yeniler = new List<TaramaKaydi>();
            foreach (TaramaKaydi k in tum)
            {
                if (k != null && k.Kimlik != null)
                {
                    varolan.Add(k.Kimlik);
                    // A record becomes a new tab only if the store does not know its id and its
                    // time, in UTC, is not earlier than ProgramBasi. Records from before program
                    // start never open tabs.
                    if (!depo.Bilinir(k.Kimlik) && Utc(k.Zaman) >= ProgramBasi)
                    {
                        yeniler.Add(k);
                    }
                }
            }

            // Oldest first, so tabs are added in time order. For example, records at 10:05 and
            // 10:01 are added as 10:01, then 10:05.
            yeniler.Sort((x, y) => Utc(x.Zaman).CompareTo(Utc(y.Zaman)));
            string ileti = null;
            // The flag makes SekmelerDegisti only redraw during pruning and adding. The finally
            // block clears it even if the store throws, otherwise tab notifications would stay
            // muted.
            sekmeEsleniyor = true;
            try
            {
                depo.Ayikla(kimlik => varolan.Contains(kimlik));
                foreach (TaramaKaydi k in yeniler)
                {
                    // Keeps the last non-null message. For the results A, null, B the message is
                    // B. For A, null it stays A. Only that one message is shown, after the loop.
                    ileti = SekmeHesap.Ileti(depo.Gelen(k.Kimlik)) ?? ileti;
                }
            }
            finally
            {
                sekmeEsleniyor = false;
            }

            if (ileti != null)
            {
                Durum(ileti, Tasarim.WA);
            }
        }

        /// <summary>
        /// Replays the change handler once so the strip and selection match the store's current
        /// state.
        /// </summary>
        private void SekmeleriGoster()
        {
            SekmelerDegisti(this, EventArgs.Empty);
        }

        /// <summary>
        /// Stores the viewer's zoom, fit mode and scroll in the tab of the record now shown. It
        /// does nothing when no record is shown, the viewer is missing or has no pages, or the tab
        /// is gone. GorunumVar tells SekmeGorunumuYukle that these values are real.
        /// </summary>
        private void SekmeGorunumuSakla()
        {
            if (gosterilenKimlik == null || goruntuleyici == null || goruntuleyici.SayfaSayisi <= 0)
            {
                return;
            }

            Sekme s = SekmeHesap.Depo.Bul(gosterilenKimlik);
            if (s == null)
            {
                return;
            }

            Point k = goruntuleyici.Kaydirma;
            s.GorunumVar = true;
            s.Zoom = goruntuleyici.Zoom;
            s.Kip = (int)goruntuleyici.SigdirKip;
            s.KaydirmaX = k.X;
            s.KaydirmaY = k.Y;
        }

        /// <summary>
        /// Tabs without a saved view leave the viewer as it is.
        /// </summary>
        private void SekmeGorunumuYukle(string kimlik)
        {
            Sekme s = SekmeHesap.Depo.Bul(kimlik);
            if (s == null || !s.GorunumVar)
            {
                return;
            }

            // A saved fit mode other than Yok takes precedence, and the saved zoom is then not
            // applied. Zoom is restored only for a tab that had no fit mode.
            SigdirKipi kip = (SigdirKipi)s.Kip;
            if (kip != SigdirKipi.Yok)
            {
                goruntuleyici.SigdirKip = kip;
            }
            else
            {
                goruntuleyici.Zoom = s.Zoom;
            }

            goruntuleyici.Kaydirma = new Point(s.KaydirmaX, s.KaydirmaY);
            // yuzSira follows the viewer's current page after scrolling, clamped so a negative
            // page, for example -1, becomes 0.
            yuzSira = Math.Max(0, goruntuleyici.GecerliSayfa);
        }

        /// <summary>
        /// Converts only Local values. Utc and Unspecified values are returned as they are, so an
        /// Unspecified time is treated as if it were already UTC.
        /// </summary>
        private static DateTime Utc(DateTime z)
        {
            if (z.Kind != DateTimeKind.Local)
            {
                return z;
            }

            return z.ToUniversalTime();
        }

        // Program başlangıcını geçerli süreçten okur; okunamazsa şimdiki an alınır.
        private static DateTime ProgramBasiniBul()
        {
            try
            {
                // The Process object is disposed right after StartTime is read. The result is UTC,
                // like the values Utc produces, so the two can be compared directly.
                using (Process s = Process.GetCurrentProcess())
                {
                    return s.StartTime.ToUniversalTime();
                }
            }
            catch (Exception)
            {
                return DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Builds every ribbon control once. The group labels and the template selector are created
        /// first, then the document, page, text and writing rows, the filter, darkness and cleaning
        /// groups, the printer button and the theme menu. The final SeritYerlesim places them all.
        /// </summary>
        private void SeritKur()
        {
            lGrupSablon = SeritGrupAdi(SablonGrupMetni);
            lGrupStil = SeritGrupAdi(StilGrupMetni);
            SeritDugmesi(bSablonSecici, "sablon");

            BelgeSilKur();
            BelgeSatiriKur();
            SayfaSatiriKur();
            MetinGrubuKur();
            YaziSatiriKur();

            renkKabi = new SeritKabi();
            // The index loop pairs each filter button with the code at the same position in
            // FiltreKodlari. The two arrays are treated as parallel.
            for (int i = 0; i < bFiltre.Length; i++)
            {
                if (ipucu != null && bFiltre[i] != null)
                {
                    ipucu.SetToolTip(bFiltre[i], FiltreIpucu(FiltreKodlari[i]));
                }
            }

            foreach (SkButon b in bFiltre)
            {
                b.Height = SbLejantH;
                b.Font = Tasarim.Metin(9.25f, true);
                b.Yaricap = 7f;
                b.Visible = true;
                b.Sigdir();
                // The button is narrowed by 10 pixels after Sigdir sizes it to its content, which
                // keeps the filter chips compact. The darkness buttons get the same trim in
                // KoyulukMetinleri.
                b.Width -= 10;
                renkKabi.Controls.Add(b);
            }

            ust.Controls.Add(renkKabi);

            koyuKabi = new SeritKabi();
            bAc = Dugme("Aç", DugmeBicimi.Dolu);
            bAc.AccessibleName = "Aç";
            bKoyuluk = Dugme("Normal", DugmeBicimi.Dolu);
            bKoyuluk.AccessibleName = "Koyuluk";
            bKoyulastir = Dugme("Koyulaştır", DugmeBicimi.Dolu);
            bKoyulastir.AccessibleName = "Koyulaştır";
            // The buttons pass one step below, zero, or one step above the current level.
            // KoyulukSec clamps out-of-range values and ignores clicks when no record is selected.
            bAc.Click += delegate { KoyulukSec(koyuluk - 1); };
            bKoyuluk.Click += delegate { KoyulukSec(0); };
            bKoyulastir.Click += delegate { KoyulukSec(koyuluk + 1); };

            foreach (SkButon b in new[] { bAc, bKoyuluk, bKoyulastir })
            {
                b.Height = SbLejantH;
                b.Font = Tasarim.Metin(9.25f, true);
                b.Yaricap = 7f;
                b.Visible = true;
                koyuKabi.Controls.Add(b);
            }

            KoyulukMetinleri(false);
            ust.Controls.Add(koyuKabi);
            lTemizle = Etiket(TemizleAdi, 9.25f, Tasarim.TX2, true);
            lTemizle.Cursor = Cursors.Hand;
            ust.Controls.Add(lTemizle);
            aTemizle = new AnahtarKutusu(true);
            aTemizle.AccessibleName = TemizleAdi;
            aTemizle.TabStop = false;
            // TemizleDugmesi sets temizleEsliyor while it flips the switch to match the selected
            // record. That programmatic flip is not treated as a user choice.
            aTemizle.Degisti += delegate(bool acik) { if (!temizleEsliyor) TemizleSec(acik); };
            // The label acts as part of the switch, but only while the switch is enabled.
            lTemizle.Click += delegate { if (aTemizle.Enabled) aTemizle.Degistir(); };
            if (ipucu != null)
            {
                ipucu.SetToolTip(aTemizle, TemizleIpucuMetni);
                ipucu.SetToolTip(lTemizle, TemizleIpucuMetni);
            }

            ust.Controls.Add(aTemizle);
            TemizleDugmesi();

            ust.Height = SeritY;
            ust.BackColor = Tasarim.SERIT;
            ust.Paint += SeritCiz;
            // Every resize reruns the full measure-and-apply layout.
            ust.Resize += delegate { SeritYerlesim(); };

            bYazici.Bicim = DugmeBicimi.Cip;
            bYazici.SimgeAdi = "yazici";
            bYazici.Height = 32;
            bYazici.Font = Tasarim.Metin(9f, true);
            sag.Controls.Add(bYazici);

            temaMenusu = AcilirMenu(true);
            TemaOgeleri(temaMenusu);
            bTema = new TemaDugmesi();
            bTema.Click += delegate { TemaMenusuAc(); };
            if (ipucu != null)
            {
                ipucu.SetToolTip(bTema, TemaIpucu());
            }
            menuSatiri.Controls.Add(bTema);

            // Paired with the removal in SeritKapat, so the form does not stay subscribed to theme
            // changes after it closes.
            Tasarim.TemaDegisti += TemaDegistiTaramalar;

            SeritYerlesim();
            MenuSatiriYerlesim();
        }

        /// <summary>
        /// Any code not listed, including null, gets the text of the default branch.
        /// </summary>
        internal static string FiltreIpucu(string kod)
        {
            switch (kod)
            {
                case "otomatik":
                    return "Otomatik: ışığı ve renk kaymasını kendiliğinden düzeltir.";
                case "gri":
                    return "Gri: renksiz; gölge ve kâğıt tonu olduğu gibi kalır.";
                case "siyah-beyaz":
                    return "Siyah-beyaz: yalnız siyah ve beyaz; yazı keskin olur.";
                case "fotokopi":
                    return "Fotokopi: gölgeyi siler, zemini beyaz yapar. " +
                        "Telefonla çekilen kâğıtta fark görünür.";
                default:
                    return "Orijinal: fotoğrafın kendi renkleri.";
            }
        }

        /// <summary>
        /// Short form: 2 gives "+2", -3 gives "−3" (a minus sign character, not a hyphen), and 0
        /// gives "0". Long form: 2 gives "Koyu 2", -3 gives "Açık 3", and 0 gives "Normal".
        /// </summary>
        internal static string KoyulukAdi(int d, bool kisa)
        {
            if (kisa)
            {
                if (d == 0)
                {
                    return "0";
                }

                return d > 0 ? "+" + d : "−" + (-d);
            }

            if (d == 0)
            {
                return "Normal";
            }

            return d > 0 ? "Koyu " + d : "Açık " + (-d);
        }

        /// <summary>
        /// Maps the darkness level to a brightness offset of 6 per step with the opposite sign. For
        /// example, 3 gives -18 and -2 gives 12.
        /// </summary>
        internal static int KoyulukParlakligi(int d)
        {
            return -6 * d;
        }

        /// <summary>
        /// Switches the side buttons between symbol and word texts. The middle button is sized to
        /// the widest of its texts for 0, 3 and -3, so its width stays the same as the level
        /// changes. SeritDiz calls this during measuring passes as well, so the final applying pass
        /// decides which texts remain.
        /// </summary>
        private void KoyulukMetinleri(bool kisa)
        {
            if (koyuKabi == null)
            {
                return;
            }

            koyulukKisa = kisa;
            bAc.Text = kisa ? "−" : "Aç";
            bKoyulastir.Text = kisa ? "+" : "Koyulaştır";
            bAc.Sigdir();
            bKoyulastir.Sigdir();
            bAc.Width -= 10;
            bKoyulastir.Width -= 10;
            int gen = 0;
            foreach (int d in new[] { 0, 3, -3 })
            {
                bKoyuluk.Text = KoyulukAdi(d, kisa);
                bKoyuluk.Sigdir();
                gen = Math.Max(gen, bKoyuluk.Width - 10);
            }
            bKoyuluk.Width = gen;
            KoyulukDugmeleri();
        }

        /// <summary>
        /// Reflects the current level and selection on the three buttons. The side buttons disable
        /// at the ends of the -3..3 range; for example, at level 3 only Aç and the middle button
        /// stay enabled. All three disable when nothing is selected.
        /// </summary>
        private void KoyulukDugmeleri()
        {
            if (koyuKabi == null)
            {
                return;
            }

            bool secili = liste != null && liste.SeciliKayit != null;
            bool acilir = secili && koyuluk > -3;
            bool koyulasir = secili && koyuluk < 3;
            // Focus is moved to the list before a focused button is disabled, so keyboard focus
            // does not sit on a disabled control.
            if ((!acilir && bAc.Focused) || (!koyulasir && bKoyulastir.Focused))
            {
                liste.Focus();
            }

            bAc.Enabled = acilir;
            bKoyulastir.Enabled = koyulasir;
            bKoyuluk.Enabled = secili;
            bKoyuluk.Text = KoyulukAdi(koyuluk, koyulukKisa);
            // The middle button is drawn filled only while the level is not 0, and its accessible
            // description then reads as selected.
            bool sapma = koyuluk != 0;
            foreach (var item in new Control[] { bAc, bKoyuluk, bKoyulastir })
            {
                bool dolu = sapma && item == bKoyuluk;
                item.BackColor = dolu ? Tasarim.PR : Tasarim.HALKA;
                item.ForeColor = dolu ? Color.White : Tasarim.TX2;
                item.Invalidate();
            }
            bKoyuluk.AccessibleDescription = sapma ? "seçili" : null;
            if (ipucu != null)
            {
                ipucu.SetToolTip(bAc, koyulukKisa
                    ? "Aç: kopyayı açar."
                    : "Kopyayı açar.");
                ipucu.SetToolTip(bKoyulastir, koyulukKisa
                    ? "Koyulaştır: kopyayı koyulaştırır."
                    : "Kopyayı koyulaştırır.");
                ipucu.SetToolTip(bKoyuluk, (koyulukKisa
                    ? KoyulukAdi(koyuluk, false) + ": "
                    : "") + "Normal'e döndürür.");
            }

            // The cleaning switch depends on the same selection, so it is refreshed here as well.
            TemizleDugmesi();
        }

        /// <summary>
        /// Does nothing without a selected record. The level is clamped to -3..3, so at level 3 a
        /// request for 4 becomes 3 and returns unchanged. AyarAdimi receives the step's name before
        /// koyuluk changes, and the preview is then refreshed.
        /// </summary>
        private void KoyulukSec(int d)
        {
            if (liste.SeciliKayit == null)
            {
                return;
            }

            d = Math.Max(-3, Math.Min(3, d));
            if (d == koyuluk)
            {
                return;
            }

            AyarAdimi(d > koyuluk
                ? "koyulaştırma"
                : "açma");
            koyuluk = d;
            KoyulukDugmeleri();
            DuzenlemeDugmeleri();
            HazirlikIste();
            OnizlemeGuncelle();
        }

        /// <summary>
        /// Cleaning is on by default. Only ids listed in temizlemeKapali are off, and a null record
        /// or id counts as on.
        /// </summary>
        private bool TemizleAcik(TaramaKaydi k)
        {
            return k == null || k.Kimlik == null || !temizlemeKapali.Contains(k.Kimlik);
        }

        /// <summary>
        /// Aligns the switch with the selected record. Degistir is called only when the states
        /// differ, with temizleEsliyor set so the Degisti handler ignores the flip.
        /// </summary>
        private void TemizleDugmesi()
        {
            if (aTemizle == null)
            {
                return;
            }

            TaramaKaydi k = liste != null ? liste.SeciliKayit : null;
            bool acik = TemizleAcik(k);
            temizleEsliyor = true;
            if (aTemizle.Acik != acik)
            {
                aTemizle.Degistir();
            }
            temizleEsliyor = false;

            bool kartli;
            // The switch is enabled only when kartliKayitlar holds true for the selected id. A
            // missing entry, false, or no selection disables it.
            aTemizle.Enabled = k != null && k.Kimlik != null && kartliKayitlar.TryGetValue(k.Kimlik, out kartli) && kartli;
            if (lTemizle != null)
            {
                lTemizle.ForeColor = aTemizle.Enabled ? Tasarim.TX2 : Tasarim.MU;
            }
        }

        /// <summary>
        /// Ignores a value that already matches the record's state, such as a repeated
        /// notification. Otherwise it updates temizlemeKapali, marks the record's layout dirty and
        /// requests a new preview.
        /// </summary>
        private void TemizleSec(bool acik)
        {
            TaramaKaydi k = liste.SeciliKayit;
            if (k == null || k.Kimlik == null || acik == TemizleAcik(k))
            {
                return;
            }

            AyarAdimi(acik
                ? "arka planı temizleme"
                : "arka planı temizlemeyi kapama");
            if (acik)
            {
                temizlemeKapali.Remove(k.Kimlik);
            }
            else
            {
                temizlemeKapali.Add(k.Kimlik);
            }

            DuzenKirli(k.Kimlik);
            HazirlikIste();
            OnizlemeGuncelle();
        }

        /// <summary>
        /// Records per id whether the print result has a card, overwriting any earlier value.
        /// TemizleDugmesi reads this map to enable the switch.
        /// </summary>
        private void KartliKaydet(string kimlik, KopyaBaskisi b)
        {
            if (kimlik == null || b == null)
            {
                return;
            }

            kartliKayitlar[kimlik] = b.KartVar;
        }

        /// <summary>
        /// With a name, the prefix is followed by the tooltip text with its first character
        /// replaced by "k". SeritDiz requests this form in the short layout, where the switch's
        /// label is hidden.
        /// </summary>
        internal static string TemizleIpucu(bool adli)
        {
            if (!adli)
            {
                return TemizleIpucuMetni;
            }

            return "Arka planı temizle: k" +
                TemizleIpucuMetni.Substring(1);
        }

        /// <summary>
        /// Creates a small muted group label directly on the ribbon. Its position is set later by
        /// SeritGrup.
        /// </summary>
        private System.Windows.Forms.Label SeritGrupAdi(string metin)
        {
            System.Windows.Forms.Label etiket = Etiket(metin, 7.75f, Tasarim.MU, true);
            ust.Controls.Add(etiket);
            return etiket;
        }

        /// <summary>
        /// Stores the button's original text and icon name. SeritDugmeYerlesim can then blank or
        /// shorten the text and later restore it from these maps.
        /// </summary>
        private void SeritDugmesi(SkButon b, string simge)
        {
            if (b == null)
            {
                return;
            }

            seritAdlari[b] = b.Text;
            seritSimgeleri[b] = simge;
            b.Bicim = DugmeBicimi.Serit;
            b.Height = 30;
            b.Font = Tasarim.Metin(9.25f, true);
            b.Yaricap = 7f;
            b.AccessibleName = b.Text;
            b.Visible = true;
            ust.Controls.Add(b);
        }

        /// <summary>
        /// The document row is docked at the top of the left column. It sizes its own height on
        /// every resize.
        /// </summary>
        private void BelgeSatiriKur()
        {
            belgeSatiri = new Panel();
            belgeSatiri.Dock = DockStyle.Top;
            belgeSatiri.BackColor = Tasarim.BG;

            lGrupBelge = Etiket(BelgeGrupMetni, 7.75f, Tasarim.MU, true);
            belgeSatiri.Controls.Add(lGrupBelge);

            // Silme ve temizleme geri alınamaz; düğmeleri "Tehlike" biçimiyle çizilir.
            SatirDugmesi(bBelgeEkle, belgeSatiri, "Ekle", "belgeEkle", BelgeEkleAdi);
            SatirDugmesi(bAlanSec, belgeSatiri, "Alan seç", "alan", "Alan seç");
            SatirDugmesi(bBelgeSil, belgeSatiri, "Sil", "sil", SilBelgeMetni);
            if (bBelgeSil != null)
            {
                bBelgeSil.Tehlike = true;
            }

            // KayitTemizleKur runs before bKayitTemizle receives its row styling.
            KayitTemizleKur();
            SatirDugmesi(bKayitTemizle, belgeSatiri, "Temizle", "temizle", "Taramaları temizle");
            if (bKayitTemizle != null)
            {
                bKayitTemizle.Tehlike = true;
            }

            belgeSatiri.Resize += delegate { BelgeSatiriYerlesim(); };
            BelgeSatiriYerlesim();
            solSutun.Controls.Add(belgeSatiri);
        }

        /// <summary>
        /// Puts the group label at the top and the four buttons in one row below it, 2 pixels
        /// apart.
        /// </summary>
        private void BelgeSatiriYerlesim()
        {
            if (belgeSatiri == null)
            {
                return;
            }

            int y = 8;
            int x = 8;
            lGrupBelge.Location = new Point(SbKenar, y);
            y += lGrupBelge.Height + 3;
            SkButon[] d = { bBelgeEkle, bAlanSec, bBelgeSil, bKayitTemizle };

            // Fits the row into the panel width minus the left margin and 4 pixels. If it does not
            // fit, text is removed first from Ekle, then Sil, then Temizle, then Alan seç.
            SatirSigdir(d, new[] { 0, 2, 3, 1 }, belgeSatiri.ClientSize.Width - x - 4, 2);
            foreach (SkButon b in d)
            {
                if (b != null)
                {
                    b.Location = new Point(x, y);
                    x += b.Width + 2;
                }
            }

            // The row height is the label block plus the 28-pixel buttons and 6 pixels of padding.
            // It is assigned only when it differs, so a layout run started by Resize does not set
            // an unchanged size again.
            int h = y + 28 + 6;
            if (belgeSatiri.Height != h)
            {
                belgeSatiri.Height = h;
            }
        }

        /// <summary>
        /// The full text is stored in satirYazilari so SatirSigdir can restore it after shortening.
        /// With a null owner, the button is only styled and not added; the page buttons are handed
        /// to the viewer instead.
        /// </summary>
        private void SatirDugmesi(SkButon b, System.Windows.Forms.Control sahip, string yazi, string simge, string ad)
        {
            if (b == null)
            {
                return;
            }

            b.Bicim = DugmeBicimi.Serit;
            b.Height = 28;
            b.Font = Tasarim.Metin(9.25f, true);
            b.Yaricap = 7f;
            b.Text = yazi;
            b.SimgeAdi = simge;
            b.AccessibleName = ad;
            b.Visible = true;
            satirYazilari[b] = yazi;
            b.Sigdir();
            if (ipucu != null)
            {
                ipucu.SetToolTip(b, ad);
            }

            if (sahip != null)
            {
                sahip.Controls.Add(b);
            }
        }

        private void SayfaSatiriKur()
        {
            // The distribute button starts passive, and its click selects template 0 only when
            // DagitOlur allows it.
            bDagitSayfa = new SkButon();
            bDagitSayfa.TabStop = false;
            bDagitSayfa.Vurgu = true;
            bDagitSayfa.Pasif = true;
            bDagitSayfa.Click += delegate { if (DagitOlur()) SablonSec(0); };
            SatirDugmesi(bSayfaEkle, null, "Ekle", "sayfaEkle", DuzSayfaEkleMetni);
            SatirDugmesi(bDagitSayfa, null, DagitKisaMetni, "dagit", DagitMetni);
            SatirDugmesi(bSifirla, null, SifirlaKisaMetni, "sifirla", SifirlaIpucuMetni);
            SatirDugmesi(bSayfaSil, null, "Sil", "sayfaSil", DuzSayfaSilMetni);
            if (bSayfaSil != null)
            {
                bSayfaSil.Tehlike = true;
            }

            // A fixed 226-pixel row. Text is removed first from the reset button, then Ekle, then
            // Sil, then the distribute button.
            SatirSigdir(new[] { bSayfaEkle, bDagitSayfa, bSifirla, bSayfaSil },
                new[] { 2, 0, 3, 1 }, 226, 2);

            goruntuleyici.SayfaDugmeleri(new[] { bSayfaEkle, bDagitSayfa, bSifirla, bSayfaSil });
            DagitDugmeleri();
        }

        // Önce bütün düğmeler tam yazılarına döner; satır sığmazsa hepsi sıkılaştırılır,
        // yine sığmazsa verilen sırayla düğmelerin yazısı kaldırılır.
        private void SatirSigdir(SkButon[] dugmeler, int[] sira, int alan, int aralik)
        {
            // Restoring full text first lets a row that has become wider grow its buttons back.
            // Only buttons whose full text was recorded are reset.
            foreach (SkButon b in dugmeler)
            {
                string tam;
                if (b != null && satirYazilari.TryGetValue(b, out tam) && (b.Text != tam || b.Siki))
                {
                    b.Text = tam;
                    b.Siki = false;
                    b.Sigdir();
                }
            }

            if (SatirGenisligi(dugmeler, aralik) <= alan)
            {
                return;
            }

            foreach (SkButon b in dugmeler)
            {
                if (b != null)
                {
                    b.Siki = true;
                    b.Sigdir();
                }
            }

            // The width is rechecked before each removal, so text is removed only while the row is
            // still too wide. Indices outside the array are skipped.
            foreach (int sira2 in sira)
            {
                if (SatirGenisligi(dugmeler, aralik) <= alan)
                {
                    break;
                }

                SkButon b = sira2 >= 0 && sira2 < dugmeler.Length ? dugmeler[sira2] : null;
                if (b != null && b.Text.Length > 0)
                {
                    b.Text = "";
                    b.Sigdir();
                }
            }
        }

        /// <summary>
        /// Sum of widths plus one gap between each pair of non-null buttons. For example, 60, 80,
        /// null and 50 with a gap of 2 give 190 + 2 × 2 = 194.
        /// </summary>
        private static int SatirGenisligi(SkButon[] dugmeler, int aralik)
        {
            int g = 0;
            int say = 0;
            foreach (SkButon b in dugmeler)
            {
                if (b != null)
                {
                    g += b.Width;
                    say++;
                }
            }

            return g + Math.Max(0, say - 1) * aralik;
        }

        /// <summary>
        /// One button toggles the text editor open or closed depending on mdAcik. It starts
        /// disabled and is handed to the viewer with its short text and icon.
        /// </summary>
        private void MetinGrubuKur()
        {
            bMetinDuzenleyici = Dugme(MdMenuMetni, DugmeBicimi.Ikincil);
            bMetinDuzenleyici.AccessibleName = MdMenuMetni;
            bMetinDuzenleyici.Enabled = false;
            bMetinDuzenleyici.Click += delegate
            {
                if (mdAcik)
                {
                    MetinDuzenleyiciKapat();
                    return;
                }

                MetinDuzenleyiciAc();
            };
            if (ipucu != null)
            {
                ipucu.SetToolTip(bMetinDuzenleyici, MdIpucuMetni);
            }

            goruntuleyici.MetinDugmesiEkle(bMetinDuzenleyici, MdKisaMetni, "pen");
        }

        /// <summary>
        /// If any of the three watermark controls is missing, it returns before the writing label
        /// is created. tFiligran is hidden and removed from the panel, and the label becomes
        /// clickable like the cleaning label.
        /// </summary>
        private void YaziSatiriKur()
        {
            if (lFiligran == null || aFiligran == null || bYaziFiligran == null)
            {
                return;
            }

            lYazi = Etiket(YaziGrupMetni, 7.75f, Tasarim.MU, true);
            sag.Controls.Add(lYazi);
            if (tFiligran != null)
            {
                tFiligran.Visible = false;
                sag.Controls.Remove(tFiligran);
            }

            lFiligran.Visible = true;
            aFiligran.Visible = true;
            lFiligran.Cursor = Cursors.Hand;
            lFiligran.Click += delegate { if (aFiligran.Enabled) aFiligran.Degistir(); };

            bYaziFiligran.Bicim = DugmeBicimi.Ikincil;
            bYaziFiligran.Font = Tasarim.Metin(9.25f, true);
            bYaziFiligran.AccessibleName = bYaziFiligran.Text;
            bYaziFiligran.Sigdir();
            bYaziFiligran.Height = 32;
            // The button shows only when YaziFiligranAc is non-null.
            bYaziFiligran.Visible = YaziFiligranAc != null;
        }

        /// <summary>
        /// Undoes SeritKur's theme subscription and disposes the theme menu. The field is set to
        /// null so a second call skips the dispose.
        /// </summary>
        private void SeritKapat()
        {
            Tasarim.TemaDegisti -= TemaDegistiTaramalar;
            if (temaMenusu != null)
            {
                temaMenusu.Dispose();
                temaMenusu = null;
            }
        }

        // Düzenler sırayla ölçülür, ilk sığan uygulanır; hiçbiri sığmazsa en dar düzende
        // seçicinin genişliği taşan kadar kısılır (en az 90).
        private void SeritYerlesim()
        {
            if (lGrupSablon == null || ust == null)
            {
                return;
            }

            int w = ust.ClientSize.Width;
            // Each row is icons, group names, short texts. Rows 1 and 2 differ only in the
            // selector width (AramaGenislik versus 160). Row 3 drops the group names, and row 4
            // also uses short texts.
            bool[,] plan =
            {
                { true, true, false },
                { false, true, false },
                { false, true, false },
                { false, false, false },
                { false, false, true }
            };

            int[] secici = { AramaGenislik, AramaGenislik, 160, 160, 160 };
            int sectim = -1;
            int sectGen = 160;
            // The first plan whose measured width fits within the width minus 10 is chosen. For
            // example, if row 0 is too wide but row 1 fits, row 1 is applied with AramaGenislik.
            for (int i = 0; i < plan.GetLength(0); i++)
            {
                if (SeritDiz(plan[i, 0], plan[i, 1], plan[i, 2], secici[i], false) <= w - 10)
                {
                    sectim = i;
                    sectGen = secici[i];
                    break;
                }
            }

            // If nothing fits, the narrowest plan is used with a reduced selector. For a width of
            // 500 and a need of 530 at 160, the overflow is 530 − 490 = 40, so the selector gets
            // 120. An overflow of 100 would give 60, which is raised to 90.
            if (sectim < 0)
            {
                sectim = plan.GetLength(0) - 1;
                int tasma = SeritDiz(plan[sectim, 0], plan[sectim, 1], plan[sectim, 2], 160, false) - (w - 10);
                sectGen = Math.Max(90, 160 - tasma);
            }

            SeritDiz(plan[sectim, 0], plan[sectim, 1], plan[sectim, 2], sectGen, true);
            ust.Invalidate();
        }

        // uygula false iken yalnız ölçer: gereken genişliği döndürür, denetimlere dokunmaz.
        private int SeritDiz(bool simgeli, bool grupAdi, bool kisa, int seciciEnCok, bool uygula)
        {
            // satirY centres a 30-pixel button vertically. For example, a height of 50 gives (50 −
            // 30) / 2 = 10.
            int H = ust.ClientSize.Height - 1;
            int x = 10;
            int satirY = (H - 30) / 2;

            if (uygula)
            {
                // Separator positions are rebuilt only in the applying pass. SeritCiz draws
                // whatever the last applied layout stored.
                seritAyraclari.Clear();
                seritInceAyraclari.Clear();
            }

            x = SeritGrup(lGrupSablon, grupAdi, x, H, uygula);
            if (bSablonSecici != null)
            {
                x = SeritDugmeYerlesim(bSablonSecici, simgeli, true, x, satirY, seciciEnCok, uygula, grupAdi) + 2;
            }

            x = SeritAyrac(x, uygula);
            x = SeritGrup(lGrupStil, grupAdi, x, H, uygula);
            // The containers are arranged in every pass, so their Width is current when it is
            // added to x, even when only measuring.
            renkKabi.Yerlestir();
            if (uygula)
            {
                renkKabi.Location = new Point(x, (H - renkKabi.Height) / 2);
            }

            x += renkKabi.Width;
            if (koyuKabi == null)
            {
                return x;
            }

            x = SeritInceAyrac(x, uygula);
            // This changes the darkness button texts and widths even when measuring. After the
            // measuring passes, the applying pass leaves the texts of the chosen plan.
            KoyulukMetinleri(kisa);
            koyuKabi.Yerlestir();
            if (uygula)
            {
                koyuKabi.Location = new Point(x, (H - koyuKabi.Height) / 2);
            }

            x += koyuKabi.Width;
            if (aTemizle == null)
            {
                return x;
            }

            x = SeritInceAyrac(x, uygula);
            if (uygula)
            {
                // In the short layout the cleaning label is hidden and takes no width. The
                // switch's tooltip then carries its name instead.
                lTemizle.Visible = !kisa;
            }

            if (!kisa)
            {
                if (uygula)
                {
                    lTemizle.Location = new Point(x, (H - lTemizle.Height) / 2);
                }

                x += lTemizle.Width + 6;
            }

            if (uygula)
            {
                aTemizle.Location = new Point(x, (H - aTemizle.Height) / 2);
                if (ipucu != null)
                {
                    ipucu.SetToolTip(aTemizle, TemizleIpucu(kisa));
                }
            }

            return x + aTemizle.Width;
        }

        /// <summary>
        /// A hidden group label takes no width. A shown one is centred vertically and followed by a
        /// 7-pixel gap.
        /// </summary>
        private int SeritGrup(System.Windows.Forms.Label l, bool goster, int x, int H, bool uygula)
        {
            if (uygula)
            {
                l.Visible = goster;
            }

            if (!goster)
            {
                return x;
            }

            if (uygula)
            {
                l.Location = new Point(x, (H - l.Height) / 2);
            }

            return x + l.Width + 7;
        }

        /// <summary>
        /// Full separator: 7-pixel gap, 1-pixel line at x + 7, 9-pixel gap, 17 pixels in all.
        /// </summary>
        private int SeritAyrac(int x, bool uygula)
        {
            if (uygula)
            {
                seritAyraclari.Add(x + 7);
            }

            return x + 7 + 1 + 9;
        }

        /// <summary>
        /// Thin separator: 6-pixel gap, line at x + 6, 6-pixel gap, 13 pixels in all.
        /// </summary>
        private int SeritInceAyrac(int x, bool uygula)
        {
            if (uygula)
            {
                seritInceAyraclari.Add(x + 6);
            }

            return x + 6 + 1 + 6;
        }

        /// <summary>
        /// The text always comes from the stored original, so earlier blanking does not carry over.
        /// The template selector keeps its text even when others are blanked. Its prefix is dropped
        /// when oneksiz is true (SeritDiz passes grupAdi), and its width is capped at seciciEnCok.
        /// </summary>
        private int SeritDugmeYerlesim(SkButon b, bool simgeli, bool yazili, int x, int y, int seciciEnCok, bool uygula, bool oneksiz = false)
        {
            string ad;
            if (!seritAdlari.TryGetValue(b, out ad))
            {
                ad = b.Text;
            }

            string simge;
            seritSimgeleri.TryGetValue(b, out simge);

            bool secici = b == bSablonSecici;
            if (secici && oneksiz && ad.StartsWith(SeciciOneki, StringComparison.Ordinal))
            {
                ad = ad.Substring(SeciciOneki.Length);
            }

            b.SimgeAdi = simgeli ? simge : null;
            b.Text = yazili || secici ? ad : "";
            b.Sigdir();
            if (secici && b.Width > seciciEnCok)
            {
                b.Width = seciciEnCok;
            }

            if (uygula)
            {
                // Other buttons get their name as a tooltip only when their text is hidden. With
                // visible text the tooltip is cleared.
                if (ipucu != null && !secici)
                {
                    ipucu.SetToolTip(b, yazili ? null : ad);
                }

                b.Location = new Point(x, y);
            }

            return x + b.Width;
        }

        /// <summary>
        /// Draws the ribbon's bottom border and the separators placed by the last applying layout.
        /// Full separators are 22 pixels tall and thin ones 16, both centred above the border line.
        /// </summary>
        private void SeritCiz(object s, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            int H = ust.ClientSize.Height;
            using (Pen kalem = new Pen(Tasarim.CIZGI))
            {
                g.DrawLine(kalem, 0, H - 1, ust.ClientSize.Width, H - 1);
                foreach (int x in seritAyraclari)
                {
                    g.DrawLine(kalem, x, (H - 1 - 22) / 2, x, (H - 1 - 22) / 2 + 22);
                }

                foreach (int x in seritInceAyraclari)
                {
                    g.DrawLine(kalem, x, (H - 1 - 16) / 2, x,
                        (H - 1 - 16) / 2 + 16);
                }
            }
        }

        /// <summary>
        /// The three theme items each show a check when ayarlar.Tema equals their code, and
        /// choosing one calls TemaSecimi. Two disabled items below the separator act as notes.
        /// </summary>
        private void TemaOgeleri(ContextMenuStrip m)
        {
            ToolStripMenuItem sistem = MenuyeEkle(m, -1, TemaSistemMetni, null, delegate { TemaSecimi("sistem"); }, null);
            Isaretle(sistem, delegate { return ayarlar.Tema == "sistem"; });
            Isaretle(MenuyeEkle(m, -1, TemaAcikMetni, null, delegate { TemaSecimi("acik"); }, null),
                delegate { return ayarlar.Tema == "acik"; });
            Isaretle(MenuyeEkle(m, -1, TemaKoyuMetni, null, delegate { TemaSecimi("koyu"); }, null),
                delegate { return ayarlar.Tema == "koyu"; });
            m.Items.Add(new ToolStripSeparator());

            foreach (string n in new[] { TemaNotKoyu, TemaNotSistem })
            {
                ToolStripMenuItem etiket = MenuOgesi(n, null);
                etiket.Enabled = false;
                m.Items.Add(etiket);
            }

            // Sistem satırı, menü her açılışta Windows'un geçerli temasını gösterir.
            m.Opening += delegate
            {
                sistem.ShortcutKeyDisplayString = "şimdi " + (Tasarim.WindowsAcikMi() ? "açık" : "koyu");
            };
        }
    }
}
