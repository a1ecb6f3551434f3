/*
 * Turns clicks, double clicks, eye clicks, header clicks and drops from the layer tree into
 * selection changes on the layout boxes in duzKutular. While the crop panel is open, rows with an
 * int key instead select or delete crop cuts. A row keyed by a SigdirOge can own several boxes.
 * Where one box must stand for the item, the first box whose Yuz is not "arka" is used. Moves go
 * through DuzOgeTasi, which takes DuzImza before changing anything and passes it to DuzBitir once
 * pages are re-laid.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace SeldeTor
{
    internal sealed partial class TaramalarPenceresi : Form
    {
        /// <summary>
        /// With ek set, the click toggles the item's boxes within the current selection instead of
        /// replacing it. Both paths then clear duzYazi, jump the viewer to duzSayfa and redraw.
        /// </summary>
        private void KatmanSatirTik(KatmanSatiri r, bool ek)
        {
            // In crop mode the row key is an int that names a crop selection rather than a layout
            // item.
            if (KirpmaAcik && r != null && r.Anahtar is int)
            {
                goruntuleyici.Kirp.SecimSec((int)r.Anahtar);
                return;
            }
            if (!KatmanOlur() || r == null) return;
            if (r.Eksik)
            {
                Durum(r.Ad + " eksik: sağ üstteki Eksik bölümünden Telefonla çek ya da Belge ekle.", Tasarim.WA);
                return;
            }
            SigdirOge o = r.Anahtar as SigdirOge;
            if (o == null) return;
            if (r.Disari)
            {
                Durum(r.Ad + " baskı dışında. Göze basın: baskıya geri alınır.", Tasarim.TX2);
                return;
            }
            // Every box whose Oge is this exact item takes part, so an item with boxes on several
            // Yuz values is selected as a whole.
            List<YerlesimKutusu> taslaklar = duzKutular.FindAll(k => ReferenceEquals(k.Oge, o));
            if (taslaklar.Count == 0) return;
            DuzOkBitir();
            if (ek)
            {
                // Additive selection stays on one page. The page of the non-"arka" box, or else of
                // the first box, wins, and selected boxes or item boxes on other pages are
                // dropped.
                int sf = (taslaklar.Find(k => k.Yuz != "arka") ?? taslaklar[0]).Sayfa;
                List<YerlesimKutusu> sec = DuzSecilenler();
                sec.RemoveAll(k => k.Sayfa != sf);
                taslaklar.RemoveAll(k => k.Sayfa != sf);
                // If every box of the item is already selected, the click removes them; otherwise
                // it adds the missing ones. Example: item boxes A and B with only A selected adds
                // B, and a second click removes both.
                bool hepsiIci = taslaklar.TrueForAll(k => sec.Contains(k));
                foreach (YerlesimKutusu k in taslaklar)
                    if (hepsiIci) sec.Remove(k); else if (!sec.Contains(k)) sec.Add(k);
                duzCoklu.Clear();
                // duzCoklu is filled only for two or more boxes. A single remaining box lives in
                // duzSecili alone, and an empty selection leaves duzSecili null.
                if (sec.Count > 1) duzCoklu.AddRange(sec);
                duzSecili = sec.Count > 0 ? sec[sec.Count - 1] : null;
                duzSayfa = sf;
            }
            else
            {
                duzCoklu.Clear();
                duzSecili = taslaklar.Find(k => k.Yuz != "arka") ?? taslaklar[0];
                duzSayfa = duzSecili.Sayfa;
            }
            duzYazi = -1;
            goruntuleyici.SayfayaGit(duzSayfa);
            DuzYenile();
        }

        /// <summary>
        /// Selects the exact box behind a Yuz entry. It falls back to a plain row click when crop
        /// mode is open or the entry does not resolve to a box currently in duzKutular.
        /// </summary>
        private void KatmanYuzTik(KatmanSatiri r, KatmanYuzu y)
        {
            // Makas sayfaları düzenleyici kutularıyla çizmez; ağaç satırı ve göz
            // düğmesi yine de çalışır.
            if (KirpmaAcik)
            {
                KatmanSatirTik(r, false);
                return;
            }
            YerlesimKutusu t = y != null ? y.Anahtar as YerlesimKutusu : null;
            if (!KatmanOlur() || t == null || !duzKutular.Contains(t))
            {
                KatmanSatirTik(r, false);
                return;
            }
            DuzOkBitir();
            duzCoklu.Clear();
            duzSecili = t;
            duzYazi = -1;
            duzSayfa = t.Sayfa;
            goruntuleyici.SayfayaGit(duzSayfa);
            DuzYenile();
        }

        private void KatmanCiftTik(KatmanSatiri r)
        {
            // Out-of-print and missing rows have no box, so a double click on them does nothing.
            if (r == null || r.Disari || r.Eksik) return;
            KatmanSatirTik(r, false);
            // The crop panel opens with the free selection tool only if the row click actually
            // left a box selected.
            if (duzSecili != null && KatmanOlur()) KirpmaAc(SerbestSecAraci);
        }

        private void KatmanGozTik(KatmanSatiri r)
        {
            // In crop mode the eye deletes the cut with that int key.
            if (KirpmaAcik && r != null && r.Anahtar is int)
            {
                goruntuleyici.Kirp.KesimSil((int)r.Anahtar);
                return;
            }
            SigdirOge o = r != null ? r.Anahtar as SigdirOge : null;
            if (!KatmanOlur() || o == null) return;
            if (r.Disari)
            {
                // Paneldeki Geri al'ın doğrudan aynısı: sadece baskıya döner,
                // hiçbir şey silinmez.
                DuzBaskiyaEkle(o);
                Durum(r.Ad + " baskıya geri alındı.", Tasarim.OK);
                return;
            }
            // The item's first box becomes the sole selection, so DuzBaskidanCikar acts on this
            // item alone.
            YerlesimKutusu icinde = duzKutular.Find(k => ReferenceEquals(k.Oge, o));
            if (icinde == null) return;
            duzCoklu.Clear();
            duzSecili = icinde;
            duzYazi = -1;
            duzSayfa = icinde.Sayfa;
            DuzBaskidanCikar();
            // The status line is written only while baski is not empty after the removal.
            if (!BaskiBos(baski)) Durum(r.Ad + " baskıdan çıktı (silinmedi). Göze basın: geri alınır.", Tasarim.OK);
        }

        private void KatmanBaslikTik(KatmanGrubu g)
        {
            // Headers with a negative page are ignored.
            if (!KatmanOlur() || g == null || g.Sayfa < 0) return;
            DuzOkBitir();
            duzSayfa = g.Sayfa;
            duzSecili = null;
            duzCoklu.Clear();
            duzYazi = -1;
            goruntuleyici.SayfayaGit(g.Sayfa);
            // The selection is cleared first, so DuzTumunuSec starts from nothing on the header's
            // page.
            DuzTumunuSec();
            DuzYenile();
        }

        private void KatmanBirakildi(KatmanSatiri r, int hedef, KatmanSatiri once)
        {
            SigdirOge eleman = r != null ? r.Anahtar as SigdirOge : null;
            if (eleman == null || r.Disari || r.Eksik || !KatmanOlur()) return;
            // The drop names the row it lands before. A null before-row makes the item go to the
            // end of the target page.
            DuzOgeTasi(eleman, hedef, once != null ? once.Anahtar as SigdirOge : null);
        }

        private void DuzOgeTasi(SigdirOge o, int hedef, SigdirOge once)
        {
            // A negative hedef means a new page. A target at or past duzSayfaSayisi is rejected.
            if (!DuzenlemeAcik() || o == null || duzKutular == null || hedef >= duzSayfaSayisi) return;
            List<YerlesimKutusu> taslaklar = duzKutular.FindAll(k => ReferenceEquals(k.Oge, o));
            if (taslaklar.Count == 0) return;
            YerlesimKutusu birinci = taslaklar.Find(k => k.Yuz != "arka") ?? taslaklar[0];
            int eski = birinci.Sayfa;
            // The capacity check runs only for a move to another existing page. Each box group
            // adds its row height plus 8, and the last gap is taken off. Example: the item's row
            // of 130 and one target row of 140 give 130+8+140+8-8 = 278, which is over 277, so the
            // page order changes instead.
            if (hedef >= 0 && hedef != eski)
            {
                double dolu = 0;
                foreach (YerlesimKutusu[] grup in DuzGruplar(taslaklar)) dolu += DuzSatirBoyu(grup) + 8d;
                foreach (YerlesimKutusu[] grup in DuzGruplar(duzKutular.FindAll(k => k.Sayfa == hedef && !ReferenceEquals(k.Oge, o))))
                    dolu += DuzSatirBoyu(grup) + 8d;
                if (dolu - 8d > 277d)
                {
                    // Sayfa dolu: eleman başka sayfaya atlayarak dolanmaz,
                    // sayfanın KENDİ yerine gider (sayfa sırası değişir).
                    int bura = hedef < eski ? hedef : hedef - 1;
                    duzAdimAdi = "sayfa sırası";
                    // bura is the source page's new index. Moving backward keeps hedef, while
                    // moving forward subtracts one because the source page leaves its old slot
                    // first. Example: eski 1 and hedef 3 give bura 2.
                    DuzSayfaSirasi(eski, bura);
                    Durum("Belge o sayfaya sığmıyor: sayfa sırası değişti. Bu sayfa artık Sayfa " + (bura + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + ".", Tasarim.OK);
                    return;
                }
            }
            DuzOkBitir();
            // The signature is taken before any change, as the before-state handed to DuzBitir
            // together with the step name in duzAdimAdi.
            string imza = DuzImza();
            if (hedef < 0)
            {
                // Bir sayfa eklenir, belge oraya gider.
                if (!YerlesimHesap.SayfaEkle(ref duzSayfaSayisi)) return;
                hedef = duzSayfaSayisi - 1;
            }
            // Target rows exclude the moving item, so a reorder on the same page takes it out
            // first and then reinserts it.
            List<YerlesimKutusu[]> hedefGruplari = DuzGruplar(duzKutular.FindAll(k => k.Sayfa == hedef && !ReferenceEquals(k.Oge, o)));
            DuzYerSirasi(hedefGruplari);
            List<YerlesimKutusu[]> satirlar = new List<YerlesimKutusu[]>(hedefGruplari);
            int yer = -1;
            // Rows are matched by the item of their first box. If once is not found on the target
            // page, the item's rows are appended.
            if (once != null) yer = satirlar.FindIndex(s => ReferenceEquals(s[0].Oge, once));
            List<YerlesimKutusu[]> gelen = DuzGruplar(taslaklar);
            if (yer >= 0) satirlar.InsertRange(yer, gelen); else satirlar.AddRange(gelen);
            foreach (YerlesimKutusu k in taslaklar) k.Sayfa = hedef;
            // A true result from laying out the rows is kept to report that the page overflowed.
            bool tasti = DuzSatirlaraDiz(satirlar);
            if (eski != hedef)
            {
                // The source page is re-laid without the item. If nothing remains, the page is
                // deleted, and a target after it shifts down by one index.
                List<YerlesimKutusu[]> kaynaklar = DuzGruplar(duzKutular.FindAll(k => k.Sayfa == eski && !ReferenceEquals(k.Oge, o)));
                DuzYerSirasi(kaynaklar);
                if (kaynaklar.Count > 0) DuzSatirlaraDiz(kaynaklar);
                else if (YerlesimHesap.SayfaSil(duzKutular, ref duzSayfaSayisi, eski) && hedef > eski) hedef--;
            }
            duzCoklu.Clear();
            duzSecili = birinci;
            duzYazi = -1;
            duzSayfa = birinci.Sayfa;
            duzAdimAdi = eski != hedef ? "sayfaya taşıma" : "sıra değiştirme";
            DuzSayfalariYenile();
            DuzBitir(imza);
            goruntuleyici.SayfayaGit(duzSayfa);
            if (tasti) Durum("Sayfaya sığmadı. Belgeleri küçültün ya da başka sayfaya taşıyın.", Tasarim.WA);
            else if (eski != hedef) Durum("Taşındı: Sayfa " + (duzSayfa + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + ". İki sayfa yeniden dizildi.", Tasarim.OK);
            else Durum("Sıra değişti; sayfa yeniden dizildi.", Tasarim.OK);
        }
    }
}
