/*
 * Edit mode of the scans window: per-record undo history, layout signatures, adding, removing and
 * resetting pages, saving a layout as a new template, and the editor's button rows and context
 * menus. Undo keeps a live current snapshot duzSimdi with the stacks duzGeri and duzIleri.
 * AyarAdimi pushes the snapshot before a change, and AyarAdimiBitti takes a fresh one afterwards
 * under the pending name duzBekleyenAd; DuzYavasYukle applies a snapshot back. KayitGecmisiniSakla
 * parks the live stacks in duzGecmisler when another record is edited, and KayitGecmisiniYukle
 * brings them back. String signatures of items, boxes, texts and exclusions show whether content
 * or layout really changed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SeldeTor
{
    internal sealed partial class TaramalarPenceresi : Form
    {
        /// <summary>
        /// Applies an undo/redo snapshot, but only when the selected record is the one being
        /// edited. duzGecmisYukleniyor stays true for the whole body and is reset in finally, so
        /// AyarAdimi and IcerikAdimi ignore the control changes this restore triggers instead of
        /// recording them as new steps.
        /// </summary>
        private void DuzYavasYukle(DuzAnlik a)
        {
            TaramaKaydi k = liste.SeciliKayit;
            if (k == null || k.Kimlik != duzKimlik) return;
            duzGecmisYukleniyor = true;
            try
            {
            filtreSecimi = a.Filtre;
            koyuluk = a.Koyuluk;
            // temizlemeKapali holds the ids where cleaning is off, so an enabled snapshot removes
            // the id and a disabled one adds it.
            if (a.Temizle) temizlemeKapali.Remove(k.Kimlik); else temizlemeKapali.Add(k.Kimlik);
            DuzenKirli(k.Kimlik);
            // A snapshot with full watermark settings replaces the panel's settings with a copy;
            // one without them restores only the on/off state.
            if (a.FiligranAyar != null) panelFiligran = FiligranKopya(a.FiligranAyar);
            else panelFiligran.Acik = a.Filigran;

            FiltreDugmeleri();
            KoyulukDugmeleri();
            TemizleDugmesi();
            BaskiPaneliEsle(k);

            TaramaIcerigi i = sonIc;
            // Content counts as changed only when the snapshot carries items and their signature
            // differs from the last loaded content; a snapshot without items never causes a
            // write-back.
            bool iceriOynadi = a.Ogeleri != null && a.IcerikImza != IcerikImzasi(i != null ? i.Ogeler : null);
            // Fast path: unchanged content, saved boxes, the same print object and a ready record
            // let DuzYukle apply the snapshot directly, skipping the write-back and re-preparation
            // below.
            if (!iceriOynadi && a.Kutular != null && ReferenceEquals(a.Baski, duzBaski) && HazirMi(k))
            { DuzYukle(a); return; }

            // Sayfalar geri yazılmadan göstericiye verilince ilk görüntü birkaç adım geriden
            // gelip kendiliğinden yeniliyordu.
            if (iceriOynadi)
            {
                // If the write fails, the method stops before touching layout, texts or
                // exclusions, and finally still clears the restore flag.
                try { TaramaDeposu.IcerikGeriYaz(k.Klasor, a.Ogeleri, a.Tur ?? k.Tur); }
                catch (Exception ex) { Durum("Geri alınamadı: " + KisaNeden(ex), Tasarim.ER); return; }
                // Rewritten content no longer matches the old print or prepared filter, so both
                // are dropped.
                BaskiBirak();
                hazirFiltre = null;
            }

            lock (kayitYerlesimi)
            {
                // A snapshot without a custom layout removes the record's entry rather than
                // storing null.
                if (a.Ozel == null) kayitYerlesimi.Remove(k.Kimlik);
                else kayitYerlesimi[k.Kimlik] = a.Ozel;
            }
            SablonSecimiYukle(a, k.Kimlik);
            // Texts and exclusions are stored as fresh copies, so later edits to the live record
            // do not alter the snapshot held in the history.
            if (a.Yazilar == null) kayitYazilari.Remove(k.Kimlik);
            else kayitYazilari[k.Kimlik] = DuzYaziKopyasi(a.Yazilar);
            lock (kayitOgeFiltreleri)
            {
                // An empty exclusion set is stored as no entry at all; this dictionary is guarded
                // by the kayitOgeFiltreleri lock.
                if (a.Cikarilan == null || a.Cikarilan.Count == 0) kayitCikarilan.Remove(k.Kimlik);
                else kayitCikarilan[k.Kimlik] = new HashSet<int>(a.Cikarilan);
            }

            // The snapshot's name becomes pending and duzSimdi is cleared, so AyarAdimiBitti later
            // captures the restored state as the new current snapshot; a null name becomes empty
            // so it still counts as pending.
            duzBekleyenAd = a.Ad ?? "";
            duzSimdi = null;
            hazirKimlik = null;
            if (iceriOynadi) Yenile();
            HazirlikIste();
            OnizlemeGuncelle();
            }
            finally { duzGecmisYukleniyor = false; }
        }

        /// <summary>
        /// Starts an undoable settings step: the current snapshot goes onto the undo stack, redo is
        /// cleared, and ad waits as the pending name until AyarAdimiBitti captures the after-state.
        /// Nothing is recorded during a restore, without an edited record, or without a current
        /// snapshot, for example while a previous step is still pending.
        /// </summary>
        private void AyarAdimi(string ad)
        {
            if (duzGecmisYukleniyor || duzSimdi == null || duzKimlik == null) return;
            duzGeri.Add(duzSimdi);
            // The undo stack is capped at 50: pushing a 51st entry drops the oldest one at index
            // 0.
            if (duzGeri.Count > 50) duzGeri.RemoveAt(0);
            duzIleri.Clear();
            duzSimdi = null;
            duzBekleyenAd = ad;
            GeriYineleYaz();
        }

        /// <summary>
        /// Records a content change for record k. If k is the record with a live snapshot, the
        /// normal settings step is used. Otherwise a snapshot is built from the last loaded content
        /// and the panel state and pushed straight into k's stored history in duzGecmisler.
        /// </summary>
        private void IcerikAdimi(string ad, TaramaKaydi k)
        {
            if (k == null || k.Kimlik == null || duzGecmisYukleniyor) return;
            if (duzSimdi != null && duzKimlik == k.Kimlik) { AyarAdimi(ad); return; }
            TaramaIcerigi i = sonIc;
            if (i == null) return;
            // This snapshot has no Kutular, so DuzYavasYukle never takes its DuzYukle fast path
            // for it.
            DuzAnlik a = new DuzAnlik();
            a.Ogeleri = i.Ogeler;
            a.Tur = i.Tur;
            a.IcerikImza = IcerikImzasi(i.Ogeler);
            a.Filtre = EtkinFiltre(k);
            a.Koyuluk = koyuluk;
            a.Temizle = TemizleAcik(k);
            a.Filigran = panelFiligran.Acik;
            a.FiligranAyar = FiligranKopya(panelFiligran);
            // TryGetValue leaves Ozel null when no custom layout exists, and DuzYavasYukle treats
            // that as removing the layout.
            lock (kayitYerlesimi) kayitYerlesimi.TryGetValue(k.Kimlik, out a.Ozel);
            lock (kayitSablonu) a.SablonVar = kayitSablonu.TryGetValue(k.Kimlik, out a.SablonId);
            KayitGecmisi g;
            // The stored history is created on first use with empty stacks; the same 50-entry cap
            // and redo clearing apply as for the live stacks.
            if (!duzGecmisler.TryGetValue(k.Kimlik, out g))
            { g = new KayitGecmisi(); g.Geri = new List<DuzAnlik>(); g.Ileri = new List<DuzAnlik>(); duzGecmisler[k.Kimlik] = g; }
            g.Geri.Add(a);
            if (g.Geri.Count > 50) g.Geri.RemoveAt(0);
            g.Ileri.Clear();
            g.SimdiAd = ad;
        }

        /// <summary>
        /// Builds a text fingerprint of the items so DuzYavasYukle can compare content. Each item
        /// adds its type and name, and each page adds its file, role, rotation, mark flag and
        /// corners, with ';' after a page and '#' after an item. Null entries are skipped, and a
        /// null list gives an empty string.
        /// </summary>
        private static string IcerikImzasi(IList<TaramaOgesi> l)
        {
            if (l == null) return "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (TaramaOgesi o in l)
            {
                if (o == null) continue;
                sb.Append(o.Tur).Append('|').Append(o.Ad).Append('|');
                if (o.Sayfalar != null)
                    foreach (TaramaSayfasi p in o.Sayfalar)
                    {
                        if (p == null) continue;
                        sb.Append(p.Dosya).Append(',').Append(p.Rol).Append(',').Append(p.Dondur).Append(',').Append(p.Isaretli ? 1 : 0).Append(',');
                        if (p.Koseler != null)
                            foreach (double q in p.Koseler)
                                sb.Append(q.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)).Append(' ');
                        sb.Append(';');
                    }
                sb.Append('#');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Completes a step begun by AyarAdimi or DuzYavasYukle. It runs only when there is no
        /// current snapshot, a name is pending and boxes are loaded; the present state then becomes
        /// duzSimdi under that name.
        /// </summary>
        private void AyarAdimiBitti()
        {
            if (duzSimdi != null || duzBekleyenAd == null || duzKutular == null) return;
            duzSimdi = DuzAnlikAl();
            duzSimdi.Ad = duzBekleyenAd;
            duzBekleyenAd = null;
            GeriYineleYaz();
        }

        /// <summary>
        /// Parks the live history of the edited record in duzGecmisler. The stacks are copied into
        /// new lists, so clearing the live ones later leaves the stored entry intact. A record with
        /// no steps and no pending name loses its entry.
        /// </summary>
        private void KayitGecmisiniSakla()
        {
            if (duzKimlik == null) return;
            if (duzGeri.Count == 0 && duzIleri.Count == 0 && duzBekleyenAd == null)
            { duzGecmisler.Remove(duzKimlik); return; }
            KayitGecmisi g = new KayitGecmisi();
            g.Geri = new List<DuzAnlik>(duzGeri);
            g.Ileri = new List<DuzAnlik>(duzIleri);
            // The stored name prefers a pending step name over the current snapshot's name.
            g.SimdiAd = duzBekleyenAd ?? (duzSimdi != null ? duzSimdi.Ad : null);
            duzGecmisler[duzKimlik] = g;
        }

        /// <summary>
        /// Loads the live stacks for kimlik from duzGecmisler and names the current snapshot,
        /// preferring a pending name over the stored one. Without a stored entry the stacks stay as
        /// they are and only a pending name is applied. In both cases the pending name is then
        /// cleared.
        /// </summary>
        private void KayitGecmisiniYukle(string kimlik)
        {
            KayitGecmisi g;
            if (kimlik != null && duzGecmisler.TryGetValue(kimlik, out g))
            {
                duzGeri.Clear(); duzGeri.AddRange(g.Geri);
                duzIleri.Clear(); duzIleri.AddRange(g.Ileri);
                if (duzSimdi != null) duzSimdi.Ad = duzBekleyenAd ?? g.SimdiAd;
            }
            else if (duzSimdi != null && duzBekleyenAd != null) duzSimdi.Ad = duzBekleyenAd;
            duzBekleyenAd = null;
            GeriYineleYaz();
        }

        /// <summary>
        /// Builds the layout fingerprint: the page count, each box, the text positions of the
        /// edited record, then the excluded indices. Exclusions are sorted so set order does not
        /// matter; with 3 pages, no boxes or texts and exclusions {5, 2} the result is "3|c2;c5;".
        /// </summary>
        private string DuzImza()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(duzSayfaSayisi).Append('|');
            if (duzKutular != null) DuzKutuImzasi(sb, duzKutular);
            List<BaskiYazisi> yazilar;
            if (duzKimlik != null && kayitYazilari.TryGetValue(duzKimlik, out yazilar) && yazilar != null)
                foreach (BaskiYazisi y in yazilar)
                    if (y != null) sb.Append('y').Append(DuzSayi(y.X)).Append(',').Append(DuzSayi(y.Y)).Append(';');
            foreach (int c in DuzCikarilanKumesi().OrderBy(v => v))
                sb.Append('c').Append(c).Append(';');
            return sb.ToString();
        }

        /// <summary>
        /// Fingerprints the boxes as they would be after compacting; a copy is compacted, so the
        /// caller's list is left unchanged.
        /// </summary>
        private static string DuzSikiImza(IList<YerlesimKutusu> l)
        {
            List<YerlesimKutusu> kopya = DuzKutuKopyasi(l);
            YerlesimHesap.Sikistir(kopya);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            DuzKutuImzasi(sb, kopya);
            return sb.ToString();
        }

        private static void DuzKutuImzasi(System.Text.StringBuilder sb, IList<YerlesimKutusu> l)
        {
            foreach (YerlesimKutusu o in l)
                sb.Append(o.Sayfa).Append(',').Append(DuzSayi(o.X)).Append(',').Append(DuzSayi(o.Y)).Append(',')
                  .Append(DuzSayi(o.Olcek)).Append(',').Append(DuzSayi(o.Aci)).Append(';');
        }

        /// <summary>
        /// Rounds to three decimals in invariant culture: 1.23456 gives "1.235" and 2.0 gives "2".
        /// Tiny float noise therefore does not change a signature, and the ',' separators stay
        /// unambiguous.
        /// </summary>
        private static string DuzSayi(double v)
        {
            return Math.Round(v, 3).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Copies boxes field by field into new objects; Oge keeps the same reference, which
        /// DuzSira needs for its IndexOf lookup. A null list yields an empty list.
        /// </summary>
        private static List<YerlesimKutusu> DuzKutuKopyasi(IList<YerlesimKutusu> l)
        {
            List<YerlesimKutusu> s = new List<YerlesimKutusu>();
            if (l == null) return s;
            foreach (YerlesimKutusu o in l)
            {
                YerlesimKutusu y = new YerlesimKutusu();
                y.Oge = o.Oge; y.Yuz = o.Yuz; y.Sayfa = o.Sayfa;
                y.X = o.X; y.Y = o.Y;
                y.GercekG = o.GercekG; y.GercekY = o.GercekY;
                y.Olcek = o.Olcek; y.Aci = o.Aci;
                s.Add(y);
            }
            return s;
        }

        /// <summary>
        /// Null entries stay null in place, so indices into the copy keep pointing at the same
        /// texts.
        /// </summary>
        private static List<BaskiYazisi> DuzYaziKopyasi(IList<BaskiYazisi> l)
        {
            List<BaskiYazisi> s = new List<BaskiYazisi>();
            if (l == null) return s;
            foreach (BaskiYazisi o in l)
            {
                if (o == null) { s.Add(null); continue; }
                BaskiYazisi y = new BaskiYazisi();
                y.Metin = o.Metin; y.Damga = o.Damga;
                y.X = o.X; y.Y = o.Y;
                s.Add(y);
            }
            return s;
        }

        /// <summary>
        /// Adds a page at the end when YerlesimHesap.SayfaEkle allows it. The signature taken
        /// beforehand goes to DuzBitir.
        /// </summary>
        private void DuzSayfaEkle()
        {
            if (!DuzenlemeOlur()) return;
            string eski = DuzImza();
            if (!YerlesimHesap.SayfaEkle(ref duzSayfaSayisi)) return;
            // The new page is the last one: with 4 pages after the add, duzSayfa becomes 3.
            // Selections are cleared because they belong to another page.
            duzSayfa = duzSayfaSayisi - 1;
            duzSecili = null; duzYazi = -1;
            DuzSayfalariYenile();
            DuzBitir(eski);
            goruntuleyici.SayfayaGit(duzSayfa);
        }

        private void DuzSayfaSil() { DuzSayfaKaldir(MenuSayfasi()); }

        /// <summary>
        /// Follows the viewer's page into duzSayfa. It is skipped while dragging, during another
        /// edit operation, or while DuzSayfalariYenile rebuilds the pages, so page jumps from those
        /// do not reset the selection.
        /// </summary>
        private void DuzSayfaDegisti()
        {
            if (duzKutular == null || duzSurukluyor || duzIs != DuzIs.Yok || duzSayfaKuruluyor) return;
            int s = goruntuleyici.GecerliSayfa;
            if (s >= 0 && duzSayfa >= 0 && duzSayfa != s)
            {
                duzSayfa = s;
                // Only a selection on another page is dropped; one on the new page stays.
                if (duzSecili != null && duzSecili.Sayfa != s) duzSecili = null;
                if (duzYazi >= 0 && duzYaziSayfa != s) duzYazi = -1;
                goruntuleyici.Invalidate();
            }
            DuzenlemeDugmeleri();
        }

        /// <summary>
        /// Only a changed page count rebuilds the viewer. duzSayfaKuruluyor is held during the
        /// rebuild so DuzSayfaDegisti ignores the page events it raises, and finally clears it even
        /// if the rebuild throws.
        /// </summary>
        private void DuzSayfalariYenile()
        {
            duzSonuc = YerlesimHesap.Sonuc(duzKutular);
            if (goruntuleyici.SayfaSayisi != duzSayfaSayisi)
            {
                gosterilenSayfa = duzSayfaSayisi;
                duzSayfaKuruluyor = true;
                try
                {
                    goruntuleyici.Ayarla(duzSayfaSayisi, GoruntuSayfasiCiz);
                    if (duzSayfa >= 0) goruntuleyici.SayfayaGit(duzSayfa);
                }
                finally { duzSayfaKuruluyor = false; }
            }
            else goruntuleyici.Gecersiz();
            DuzBaskiBilgisi();
            DuzenlemeDugmeleri();
        }

        private void DuzSifirla()
        {
            TaramaKaydi k = liste.SeciliKayit;
            if (!DuzenlemeOlur() || k == null) return;
            // The step is recorded before anything changes, so the reset itself can be undone.
            AyarAdimi("sıfırlama");
            koyuluk = 0;
            KoyulukDugmeleri();
            lock (kayitYerlesimi) kayitYerlesimi.Remove(k.Kimlik);
            DuzenKirli(k.Kimlik);
            DuzModelBirak();
            DuzenlemeDugmeleri();
            hazirKimlik = null;
            HazirlikIste();
            Durum(SifirlandiMetni, Tasarim.OK);
        }

        /// <summary>
        /// Saves the current layout as a new library template. When ListeId points to a list, the
        /// default name is based on the list's name, and BostakiAd turns it into an unused name.
        /// </summary>
        private void YeniSablonOlarakKaydet()
        {
            TaramaKaydi k = liste.SeciliKayit;
            TaramaIcerigi i = sonIc;
            if (!DuzenlemeOlur() || k == null || i == null || SablonMotoru == null || duzKaydediliyor) return;
            HazirListe hk = i.ListeId > 0L ? HazirListeler.Bul(i.ListeId) : null;
            using (SablonAdiPenceresi pen = new SablonAdiPenceresi("Yeni şablon olarak kaydet",
                HazirListeler.BostakiAd(hk != null ? hk.Ad + " şablonu" : "Yeni şablon"), 0L,
                hk != null ? hk.Ad : null))
            {
                if (pen.ShowDialog(this) != DialogResult.OK) return;
                string ad = pen.Ad; bool ata = pen.ListeyeAta;
                // The dialog may stay open for a while, so editing must still be possible and the
                // same record still selected.
                if (!DuzenlemeOlur() || !ReferenceEquals(liste.SeciliKayit, k)) return;
                // A copy is compacted so the live boxes stay as they are. Boxes are then ordered
                // by their item's position in duzOgeler.
                List<YerlesimKutusu> tam = DuzKutuKopyasi(duzKutular);
                YerlesimHesap.Sikistir(tam);
                List<SigdirOge> ogeler = duzOgeler;
                List<YerlesimKutusu> sirali = tam.OrderBy(
                    o => DuzSira(ogeler, o)).ToList();
                // The separate arrangement is passed as "ayri" and every other arrangement as
                // "alt".
                Sablon s = YerlesimHesap.KayittanSablon(sirali, i.Ogeler, duzDuzen == SigdirDuzen.Ayri ? "ayri" : "alt");
                string uyari = Sablon.Dogrula(s);
                // A template with no faces or with a validation warning is not sent, and the
                // warning is shown if there is one.
                if (s.Yuzler.Count == 0 || uyari != null)
                {
                    Durum("Şablon kaydedilemedi." + (uyari != null ? " " + uyari : ""), Tasarim.ER);
                    return;
                }
                // The id and list id are captured now because the callback runs later, when
                // another record may be selected.
                string kimlik = k.Kimlik;
                long listeId = hk != null ? hk.Id : 0L;
                // duzKaydediliyor blocks a second save and disables the template selector; both
                // delegates handed to Don clear it.
                duzKaydediliyor = true;
                DuzenlemeDugmeleri();
                SablonMotoru.SablonKaydet(0L, ad, s, delegate(bool tamam, string hata, KitaplikSablonu ks)
                {
                    Don(delegate()
                    {
                        duzKaydediliyor = false;
                        if (kapandi) return;
                        DuzenlemeDugmeleri();
                        if (!tamam) { Durum(string.IsNullOrEmpty(hata) ? "Şablon kaydedilemedi." : hata, Tasarim.ER); return; }
                        if (ks != null)
                        {
                            // The record now points at the new template, and its custom layout is
                            // dropped so the template's layout applies.
                            kayitSablonu[kimlik] = ks.Id;
                            lock (kayitYerlesimi) kayitYerlesimi.Remove(kimlik);
                            DuzenKirli(kimlik);
                            if (ata && listeId > 0L) ListeyeAta(listeId, ks.Id);
                        }
                        TaramaKaydi secili = liste.SeciliKayit;
                        // Re-preparation happens only if the saved record is still selected.
                        if (secili != null && secili.Kimlik == kimlik) { DuzModelBirak(); hazirKimlik = null; HazirlikIste(); }
                        Durum(SablonKaydedildiMetni + ad, Tasarim.OK);
                    }, delegate() { duzKaydediliyor = false; });
                });
            }
        }

        /// <summary>
        /// Sort key for template order: the item's index, or int.MaxValue when the box has no item
        /// or the item is not found. Because OrderBy is stable, such boxes keep their relative
        /// order at the end.
        /// </summary>
        private static int DuzSira(List<SigdirOge> ogeler, YerlesimKutusu k)
        {
            int d = k.Oge != null && ogeler != null ? ogeler.IndexOf(k.Oge) : -1;
            return d >= 0 ? d : int.MaxValue;
        }

        private void DuzenlemeDugmeleri()
        {
            DuzCokluDenetle();
            KatmanlarYenile();
            YardimYenile();
            if (bSablonSecici == null || bSayfaEkle == null) return;
            bool acik = DuzenlemeOlur();
            List<int> bos = acik ? YerlesimHesap.BosSayfalar(duzKutular, duzSayfaSayisi) : new List<int>();
            bool kurulu = false;
            if (acik) lock (kayitYerlesimi) kurulu = kayitYerlesimi.ContainsKey(duzKimlik);
            bSablonSecici.Enabled = acik && !duzKaydediliyor;
            bSayfaEkle.Enabled = EklenebilirMi();
            bSayfaSil.Enabled = acik && DuzSayfaSilinir(MenuSayfasi());
            // Reset is enabled only when a custom layout exists, a page is empty, or darkness is
            // not 0.
            bSifirla.Enabled = acik && (kurulu || bos.Count > 0 || koyuluk != 0);
            GeriYineleYaz();
        }

        /// <summary>
        /// The list is empty unless the buttons exist and the edit panel is visible, so no row is
        /// laid out for hidden buttons.
        /// </summary>
        private List<SkButon> SayfaDugmeleri()
        {
            List<SkButon> l = new List<SkButon>();
            if (bSayfaEkle != null && duzenleGorunur) { l.Add(bSayfaEkle); l.Add(bSayfaSil); l.Add(bSifirla); }
            return l;
        }

        private void DuzDugmeGorunur(bool g)
        {
            if (bSayfaEkle == null) return;
            bSayfaEkle.Visible = g; bSayfaSil.Visible = g; bSifirla.Visible = g;
            if (bDagitSayfa != null) bDagitSayfa.Visible = g;
        }

        /// <summary>Pencerenin yandan taşırılması uzun metinli düğmelere saklanamaz kırpma
        /// veriyordu; yan yana sığmayan satıra geçer, bütün düğmelerin herkesçe aynı olan
        /// yüksekliği de bozulmaz.</summary>
        private static int DugmeSatirlari(List<SkButon> l, int x, int w, int y)
        {
            // Buttons are packed greedily into rows of width w. The first button of a row is
            // placed even if it is wider than w, so every pass advances. Leftover width is shared
            // evenly, and the last button stretches to the right edge to absorb rounding.
            const int bosluk = 6, yuk = 34;
            int bas = 0;
            while (bas < l.Count)
            {
                int i = bas, g = 0;
                while (i < l.Count)
                {
                    int gu = DuzTercih(l[i]) + (i > bas ? bosluk : 0);
                    if (i > bas && g + gu > w) break;
                    g += gu; i++;
                }
                // Example with w = 300 and widths 100, 120, 90: row one holds 100 + 126 = 226,
                // since adding 96 would exceed 300. That leaves 74, so the first button gets 137
                // and the last spans the remaining 157. The 90 button goes alone to row two and
                // spans all 300.
                int adet = i - bas, serbest = Math.Max(0, w - g), imlec = x;
                for (int k = bas; k < i; k++)
                {
                    int d = k == i - 1 ? (x + w - imlec) : DuzTercih(l[k]) + serbest / adet;
                    l[k].Bounds = new Rectangle(imlec, y, Math.Max(10, d), yuk);
                    imlec += d + bosluk;
                }
                bas = i; y += yuk + bosluk;
            }
            // Each row moves y by 40. The result lies one gap below the last row, and an empty
            // list returns y unchanged.
            return y;
        }

        private static int DuzTercih(SkButon b)
        {
            // Preferred width is the measured text width plus SbLejantH.
            return System.Windows.Forms.TextRenderer.MeasureText(b.Text, b.Font).Width + SbLejantH;
        }

        /// <summary>
        /// Selects the first box on page 1, or else the first box, and scrolls the viewer to its
        /// page.
        /// </summary>
        private void DuzenlemeOnizleme()
        {
            if (duzKutular == null || duzKutular.Count == 0) return;
            YerlesimKutusu k = null;
            foreach (YerlesimKutusu o in duzKutular) { if (o.Sayfa == 1) { k = o; break; } }
            if (k == null) k = duzKutular[0];
            duzSecili = k;
            duzSayfa = k.Sayfa;
            duzYazi = -1;
            goruntuleyici.SayfayaGit(k.Sayfa);
            DuzYenile();
        }

        private void DuzEkMenuKur()
        {
            duzMenu.Items.Add(new ToolStripSeparator());
            duzRenkMenu = new ToolStripMenuItem("Filtre");
            duzRenkMenu.ForeColor = Tasarim.TX;
            foreach (string r in FiltreKodlari)
            {
                // Each handler captures its own kod. Tag keeps it so DuzSagTik can tick the entry
                // matching the box's filter.
                string kod = r;
                ToolStripMenuItem m = new ToolStripMenuItem(DuzRenkAdi(kod));
                m.ForeColor = Tasarim.TX;
                m.Tag = kod;
                m.Click += delegate { DuzRenkSec(kod); };
                duzRenkMenu.DropDownItems.Add(m);
            }
            DuzAltMenuBicim(duzRenkMenu, true);
            duzMenu.Items.Add(duzRenkMenu);
            duzCikarOgesi = new ToolStripMenuItem("Baskıdan çıkar");
            duzCikarOgesi.ForeColor = Tasarim.TX;
            duzCikarOgesi.Click += delegate { DuzBaskidanCikar(); };
            duzMenu.Items.Add(duzCikarOgesi);
            duzBuSayfaSilOgesi = new ToolStripMenuItem(DuzBuSayfayiSilMetni);
            duzBuSayfaSilOgesi.ForeColor = Tasarim.TX;
            duzBuSayfaSilOgesi.Click += delegate { if (duzSecili != null) DuzSayfaKaldir(duzSecili.Sayfa); };
            duzMenu.Items.Add(duzBuSayfaSilOgesi);

            duzSayfaMenu = DuzMenuYap();
            duzYaziEkleMenu = new ToolStripMenuItem("Yazı ekle");
            duzYaziEkleMenu.ForeColor = Tasarim.TX;
            // The text submenu starts with only a separator; DuzSagTik calls DuzYaziEkleKur before
            // this menu is shown.
            duzYaziEkleMenu.DropDownItems.Add(new ToolStripSeparator());
            DuzAltMenuBicim(duzYaziEkleMenu, false);
            duzSayfaMenu.Items.Add(duzYaziEkleMenu);
            // Sayfa bölgelerini başka araçlar da okur; düzenden de getirilebilsin.
            ToolStripMenuItem bolgeAcKutu = new ToolStripMenuItem(BuAlaninMetniniOkuMetni);
            bolgeAcKutu.ForeColor = Tasarim.TX;
            bolgeAcKutu.Click += delegate { AracAc("bolge"); };
            duzSayfaMenu.Items.Add(bolgeAcKutu);
            duzSayfaMenu.Items.Add(new ToolStripSeparator());
            duzSayfaSilOgesi = new ToolStripMenuItem(DuzSayfaSilMetni);
            duzSayfaSilOgesi.ForeColor = Tasarim.TX;
            // Deletion uses the page stored when the menu was opened: duzMenuSayfa here,
            // duzSeritSayfa for the strip menu.
            duzSayfaSilOgesi.Click += delegate { DuzSayfaKaldir(duzMenuSayfa); };
            duzSayfaMenu.Items.Add(duzSayfaSilOgesi);

            duzSeritMenu = DuzMenuYap();
            duzSeritSilOgesi = new ToolStripMenuItem(DuzSayfaSilMetni);
            duzSeritSilOgesi.ForeColor = Tasarim.TX;
            duzSeritSilOgesi.Click += delegate { DuzSayfaKaldir(duzSeritSayfa); };
            duzSeritMenu.Items.Add(duzSeritSilOgesi);
            duzSeritEkleOgesi = new ToolStripMenuItem(DuzSayfaEkleMetni);
            duzSeritEkleOgesi.ForeColor = Tasarim.TX;
            duzSeritEkleOgesi.Click += delegate { DuzSayfaEkle(); };
            duzSeritMenu.Items.Add(duzSeritEkleOgesi);

            duzYaziMenu = DuzMenuYap();
            ToolStripMenuItem d = new ToolStripMenuItem("Yazıyı kaldır");
            d.ForeColor = Tasarim.TX;
            d.Click += delegate { DuzYaziKaldir(); };
            duzYaziMenu.Items.Add(d);
        }

        private static ContextMenuStrip DuzMenuYap()
        {
            return new ContextMenuStrip { Renderer = new MenuCubuguCizici(), ShowImageMargin = false, Font = Tasarim.Metin(9.5f, false) };
        }

        /// <summary>
        /// The check margin is shown only where entries can be ticked, as in the filter list; a
        /// drop-down of another type is left alone.
        /// </summary>
        private static void DuzAltMenuBicim(ToolStripMenuItem ust, bool isaretli)
        {
            ToolStripDropDownMenu d = ust.DropDown as ToolStripDropDownMenu;
            if (d == null) return;
            d.Renderer = new MenuCubuguCizici();
            d.ShowImageMargin = false;
            d.ShowCheckMargin = isaretli;
            d.Font = Tasarim.Metin(9.5f, false);
        }

        /// <summary>
        /// Opens the menu for what was right-clicked, in priority order: a text, a box in the
        /// multi-selection, a single box, then empty page area. Each branch sets the selection
        /// first so the highlight matches the menu. Negative pages are ignored.
        /// </summary>
        private void DuzSagTik(int sayfa, PointF mm, Point p)
        {
            if (sayfa < 0) return;
            int yi = YaziFiligranHesap.Isabet(DuzYazilari(), mm.X, mm.Y, DateTime.Now);
            if (yi >= 0)
            {
                duzYazi = yi; duzSecili = null; duzSayfa = sayfa; duzMenuYazi = yi;
                DuzYenile();
                Tasarim.MenuGoster(duzYaziMenu, goruntuleyici, p);
                return;
            }
            YerlesimKutusu k = DuzUsttekiKutu(sayfa, mm);
            if (k != null && DuzCokluVar && duzCoklu.Contains(k))
            {
                duzSecili = k; duzYazi = -1; duzSayfa = k.Sayfa; DuzYenile();
                DuzCokluMenuAc(p);
                return;
            }
            if (k != null)
            {
                duzSecili = k; duzYazi = -1; duzSayfa = k.Sayfa; DuzYenile();
                string f = DuzOgeFiltresi(k.Oge);
                // Only the entry whose Tag equals the box's filter ends up ticked.
                foreach (ToolStripItem o in duzRenkMenu.DropDownItems)
                {
                    ToolStripMenuItem m = o as ToolStripMenuItem;
                    if (m != null) m.Checked = (string)m.Tag == f;
                }
                // Excluding is offered only when the editor has items.
                duzCikarOgesi.Enabled = duzOgeler != null && duzOgeler.Count > 0;
                DuzTasiKur();
                duzBuSayfaSilOgesi.Enabled = DuzSayfaSilinir(k.Sayfa);
                Tasarim.MenuGoster(duzMenu, goruntuleyici, p);
            }
            else
            {
                // The page and point mm are stored for the menu's later actions, such as deleting
                // this page.
                duzSecili = null; duzYazi = -1; duzSayfa = sayfa; duzMenuSayfa = sayfa; duzMenuMm = mm;
                DuzYenile();
                DuzYaziEkleKur();
                duzSayfaSilOgesi.Enabled = DuzSayfaSilinir(sayfa);
                Tasarim.MenuGoster(duzSayfaMenu, goruntuleyici, p);
            }
        }
    }
}
