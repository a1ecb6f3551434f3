/*
 * Handles multi-selection of layout boxes in the editing view. It covers rubber-band selection,
 * dragging a selection as one group with snapping, and aligning or centring the group on the page.
 * It also arranges front/back pairs into rows, restores real size, and rotates with reflow that
 * can spill onto a new page. Editing commands read the selection through DuzSecilenler, call
 * DuzOkBitir, take DuzImza before moving anything, and hand that value plus duzAdimAdi to DuzBitir
 * after the moves. A multi-selection lives in duzCoklu and is filled only when more than one box
 * is chosen. The single or last box lives in duzSecili.
 */
using System;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace SeldeTor
{
    internal sealed partial class TaramalarPenceresi : Form
    {
        // ---- DÜZ BELGELERİ DÜZENLE SERİSİ ----
        // Birden fazla belge aynı anda seçilir. Seçim sürüklenince hepsi birlikte
        // gider. Aralarındaki düzen korunur. Sürüklenen belge öteki belgelere
        // yapışır.
        //
        // • Sayfada ortala : seçimin tamamı sayfanın ortasına gelir. Aralarındaki
        //   göreli düzen aynı kalır.
        // • Düzenle        : ön solda, arka sağda, aralarında 6 mm, ortalanmış
        //   biçimde dizilir. Sığmazsa söyler.
        // • Aynı boy       : Hepsi gerçek boyuna döner.

        private void DuzKutuBitir(Point p)
        {
            // A movement under 5 units on both axes counts as a click, so no band selection is
            // applied. Dragging from (100,100) to (103,98) is a click. Only DuzYenile runs.
            duzKutuSecimi = false;
            bool tiklama = Math.Abs(p.X - duzKutuBasNokta.X) < 5 && Math.Abs(p.Y - duzKutuBasNokta.Y) < 5;
            if (!tiklama && duzKutular != null)
            {
                // Normalises the band so it can be dragged in any direction. Start (50,80) and end
                // (20,30) give left 20, top 30, right 50, bottom 80.
                RectangleF alan = RectangleF.FromLTRB(
                    Math.Min(duzKutuBas.X, duzKutuSon.X), Math.Min(duzKutuBas.Y, duzKutuSon.Y),
                    Math.Max(duzKutuBas.X, duzKutuSon.X), Math.Max(duzKutuBas.Y, duzKutuSon.Y));
                // When duzKutuEk is set, the band adds to the current selection. Otherwise it
                // replaces it.
                List<YerlesimKutusu> secilen = duzKutuEk ? DuzSecilenler() : new List<YerlesimKutusu>();
                // Boxes from other pages are dropped so the selection stays on the band's page.
                secilen.RemoveAll(k => k.Sayfa != duzKutuSayfa);
                foreach (YerlesimKutusu k in duzKutular)
                {
                    // Touching the band is enough; a box need not lie fully inside it. The
                    // Contains check keeps additive selection free of duplicates.
                    if (k.Sayfa == duzKutuSayfa && !secilen.Contains(k) && DuzKutuAlani(k).IntersectsWith(alan))
                        secilen.Add(k);
                }
                // duzCoklu is filled only for two or more boxes. A single pick is held in
                // duzSecili alone.
                duzCoklu.Clear();
                if (secilen.Count > 1)
                    duzCoklu.AddRange(secilen);
                // The last box added becomes duzSecili. An empty band clears it.
                duzSecili = secilen.Count > 0 ? secilen[secilen.Count - 1] : null;
                duzSayfa = duzKutuSayfa;
                if (secilen.Count > 1)
                    Durum(secilen.Count.ToString(CultureInfo.InvariantCulture) + " belge seçildi.", Tasarim.TX2);
            }
            DuzYenile();
        }

        /// <summary>
        /// Moves every box recorded in duzGrupBas together, following the box k under the pointer.
        /// Each entry in duzGrupBas holds a box's X and Y from when the drag began.
        /// </summary>
        private void DuzGrupSurukle(YerlesimKutusu k, int sayfa, PointF mm, Point p, bool alt)
        {
            double[] bas;
            PointF konum;
            // Does nothing when k is not part of the group or the pointer position cannot be
            // turned into page coordinates.
            if (!duzGrupBas.TryGetValue(k, out bas) || !DuzSayfadaMm(k.Sayfa, sayfa, mm, p, out konum))
                return;
            // duzOfX and duzOfY keep the point where the box was grabbed under the pointer.
            k.X = konum.X - duzOfX;
            k.Y = konum.Y - duzOfY;
            // Only boxes outside the group are snap targets, so group members never snap to one
            // another.
            List<YerlesimKutusu> digerleri = duzKutular.FindAll(x => !duzGrupBas.ContainsKey(x));
            YerlesimHesap.Yapistir(k, digerleri, alt, out duzKilX, out duzKilY);
            // The delta is taken after snapping, so the whole group follows the snapped position.
            // If k began at (40,50) and now sits at (47,52), a member that began at (100,20) moves
            // to (107,22).
            double dx = k.X - bas[0];
            double dy = k.Y - bas[1];
            foreach (KeyValuePair<YerlesimKutusu, double[]> ikili in duzGrupBas)
            {
                ikili.Key.X = ikili.Value[0] + dx;
                ikili.Key.Y = ikili.Value[1] + dy;
            }
            // The group is clamped as one unit, so its internal layout survives being pushed back
            // onto the page.
            DuzGrupKistir(new List<YerlesimKutusu>(duzGrupBas.Keys));
            duzEtiket = null;
            duzSonuc = YerlesimHesap.Sonuc(duzKutular);
            DuzCetvel();
            goruntuleyici.Gecersiz();
        }

        /// <summary>
        /// Puts each dragged box back at its recorded start position and empties duzGrupBas. A
        /// second call therefore returns false. It also returns false when there is no group drag
        /// or no multi-selection.
        /// </summary>
        private bool DuzGrupBasaDon()
        {
            if (duzGrupBas.Count == 0 || !DuzCokluVar)
                return false;
            foreach (KeyValuePair<YerlesimKutusu, double[]> ikili in duzGrupBas)
            {
                ikili.Key.X = ikili.Value[0];
                ikili.Key.Y = ikili.Value[1];
            }
            duzGrupBas.Clear();
            return true;
        }

        private bool DuzTumunuSec()
        {
            if (!DuzenlemeAcik() || duzKutular == null)
                return false;
            // The page is taken from the selected box if there is one. Otherwise duzSayfa is used
            // when it is not negative, and the viewer's current page is the last fallback.
            int sf = duzSecili != null ? duzSecili.Sayfa : duzSayfa >= 0 ? duzSayfa : goruntuleyici.GecerliSayfa;
            List<YerlesimKutusu> kutular = duzKutular.FindAll(k => k.Sayfa == sf);
            // An empty page still returns true, meaning the command was handled even though
            // nothing was selected.
            if (kutular.Count == 0)
                return true;
            duzCoklu.Clear();
            if (kutular.Count > 1)
                duzCoklu.AddRange(kutular);
            duzSecili = kutular[kutular.Count - 1];
            duzYazi = -1;
            duzSayfa = sf;
            DuzYenile();
            if (kutular.Count > 1)
                Durum(kutular.Count.ToString(CultureInfo.InvariantCulture) + " belge seçildi. Üstteki çubuktan Sayfada ortala’ya basabilirsiniz.", Tasarim.TX2);
            return true;
        }

        private void DuzOrtalaKomutu()
        {
            // With several boxes the group is centred as a whole. "orta" falls through to the
            // default case of DuzHizala. A single box goes through DuzKutuIsle instead.
            if (DuzCokluVar)
            {
                DuzHizala("orta");
                return;
            }
            DuzKutuIsle(DuzSayfayaOrtala);
        }

        /// <summary>
        /// Aligns the selection's bounding box and applies one dx/dy to every box, so the spacing
        /// between boxes never changes. yon selects the case. "orta" and any unknown value centre
        /// on both axes.
        /// </summary>
        private void DuzHizala(string yon)
        {
            List<YerlesimKutusu> secilen = DuzSecilenler();
            if (secilen.Count == 0 || !DuzenlemeAcik())
                return;
            DuzOkBitir();
            string imza = DuzImza();
            RectangleF alan = DuzGrupAlani(secilen);
            double kenar = YerlesimHesap.Kenar;
            double dx = 0d;
            double dy = 0d;
            double ortaX = alan.Left + alan.Width / 2d;
            double ortaY = alan.Top + alan.Height / 2d;
            string mesaj;
            switch (yon)
            {
                case "sol":
                    // Kenar is the margin kept from the page edge. With the group's left at 4 and
                    // Kenar at 10, dx is 6.
                    dx = kenar - alan.Left;
                    mesaj = "Sayfanın soluna yaslandı";
                    break;
                case "yorta":
                    dx = YerlesimHesap.SayfaG / 2 - ortaX;
                    mesaj = "Sayfada yatayda ortalandı";
                    break;
                case "sag":
                    // The right edge of the group is placed Kenar away from the page's right side.
                    dx = YerlesimHesap.SayfaG - kenar - alan.Right;
                    mesaj = "Sayfanın sağına yaslandı";
                    break;
                case "ust":
                    dy = kenar - alan.Top;
                    mesaj = "Sayfanın üstüne yaslandı";
                    break;
                case "dorta":
                    dy = YerlesimHesap.SayfaY / 2 - ortaY;
                    mesaj = "Sayfada dikeyde ortalandı";
                    break;
                case "alt":
                    dy = YerlesimHesap.SayfaY - kenar - alan.Bottom;
                    mesaj = "Sayfanın altına yaslandı";
                    break;
                default:
                    dx = YerlesimHesap.SayfaG / 2 - ortaX;
                    dy = YerlesimHesap.SayfaY / 2 - ortaY;
                    mesaj = secilen.Count > 1
                        ? secilen.Count.ToString(CultureInfo.InvariantCulture) + " belge sayfada ortalandı"
                        : "Sayfada ortalandı";
                    break;
            }
            foreach (YerlesimKutusu k in secilen)
            {
                k.X += dx;
                k.Y += dy;
            }
            // A move can push part of the group off the page. Clamping pulls it back, or centres
            // it when the group is larger than the page.
            DuzGrupKistir(secilen);
            duzAdimAdi = yon == "orta" ? "sayfada ortalama" : "hizalama";
            DuzBitir(imza);
            Durum(mesaj + (secilen.Count > 1 ? "; aralarındaki düzen aynı." : "."), Tasarim.OK);
        }

        private void DuzDuzenle()
        {
            List<YerlesimKutusu> secilen = DuzSecilenler();
            // Arranging needs at least two boxes.
            if (secilen.Count < 2 || !DuzenlemeAcik())
                return;
            DuzOkBitir();
            string imza = DuzImza();
            // Front and back boxes of one item form a pair. Pairs are sorted by their current
            // position, so the reading order on the page decides the new row order.
            List<YerlesimKutusu[]> gruplar = DuzGruplar(secilen);
            DuzYerSirasi(gruplar);
            bool tasti = DuzSatirlaraDiz(gruplar);
            duzAdimAdi = "düzenli dizme";
            // The new layout is committed even when it overflows; only the status message changes.
            DuzBitir(imza);
            if (tasti)
            {
                Durum("Sayfaya sığmadı. Aynı boy ya da başka sayfaya taşımayı deneyin.", Tasarim.WA);
                return;
            }
            Durum(secilen.Count.ToString(CultureInfo.InvariantCulture) + " belge düzenlendi: ön solda, arka sağda, eşit aralıkla, ortalı.", Tasarim.OK);
        }

        private void DuzAyniBoy()
        {
            List<YerlesimKutusu> secilen = DuzSecilenler();
            if (secilen.Count == 0 || !DuzenlemeAcik())
                return;
            DuzOkBitir();
            string imza = DuzImza();
            // Only sizes are reset here. Positions are left as GercekBoyut leaves them.
            foreach (YerlesimKutusu k in secilen)
                YerlesimHesap.GercekBoyut(k);
            duzAdimAdi = "aynı boy";
            DuzBitir(imza);
            Durum(secilen.Count.ToString(CultureInfo.InvariantCulture) + " belge gerçek boyunda.", Tasarim.OK);
        }

        private void DuzDondurKomutu()
        {
            // Without a multi-selection, rotation falls back to the single-box path.
            if (!DuzCokluVar)
            {
                DuzKutuIsle(YerlesimHesap.Dondur90);
                return;
            }
            if (!DuzenlemeAcik() || duzKutular == null)
                return;
            List<YerlesimKutusu> secilen = DuzSecilenler();
            DuzOkBitir();
            string imza = DuzImza();
            // Reflow works on every box on the first selected box's page, not only the selected
            // ones, because rotated boxes may now overlap unselected neighbours.
            int sf = secilen[0].Sayfa;
            List<YerlesimKutusu> sayfadakiler = duzKutular.FindAll(k => k.Sayfa == sf);
            // Grouping and sorting happen before rotation, so the order follows the layout the
            // user saw.
            List<YerlesimKutusu[]> gruplar = DuzGruplar(sayfadakiler);
            DuzYerSirasi(gruplar);
            foreach (YerlesimKutusu k in secilen)
                YerlesimHesap.Dondur90(k);

            string adet = secilen.Count.ToString(CultureInfo.InvariantCulture);
            string mesaj = adet + " belge döndürüldü.";
            Color renk = Tasarim.OK;
            // A reflow runs only when a box now leaves the page or two boxes overlap. Otherwise
            // the rotated boxes stay where they are.
            if (DuzBinenVar(sayfadakiler))
            {
                List<YerlesimKutusu[]> tasanlar = new List<YerlesimKutusu[]>();
                bool sigdi = DuzAkisaDiz(gruplar);
                // Trailing groups in reading order are moved aside one at a time until the rest
                // fits or a single group remains. Insert(0) keeps the moved-aside groups in their
                // original order.
                while (!sigdi && gruplar.Count > 1)
                {
                    tasanlar.Insert(0, gruplar[gruplar.Count - 1]);
                    gruplar.RemoveAt(gruplar.Count - 1);
                    sigdi = DuzAkisaDiz(gruplar);
                }
                int yeniSayfa = -1;
                int tasinan = 0;
                // A new page is used only when there is overflow and SayfaEkle succeeds. Its index
                // is the last one, duzSayfaSayisi - 1.
                if (tasanlar.Count > 0 && YerlesimHesap.SayfaEkle(ref duzSayfaSayisi))
                {
                    yeniSayfa = duzSayfaSayisi - 1;
                    foreach (YerlesimKutusu[] grup in tasanlar)
                    {
                        foreach (YerlesimKutusu k in grup)
                        {
                            if (k != null)
                            {
                                k.Sayfa = yeniSayfa;
                                tasinan++;
                            }
                        }
                    }
                    // If the moved groups do not fit on the new page either, the warning message
                    // is shown.
                    if (!DuzAkisaDiz(tasanlar))
                        sigdi = false;
                    DuzSayfalariYenile();
                }
                else if (tasanlar.Count > 0)
                {
                    // Without a new page every group returns to the current page and is flowed
                    // together. That case always ends with the warning.
                    gruplar.AddRange(tasanlar);
                    DuzAkisaDiz(gruplar);
                    sigdi = false;
                }
                if (!sigdi)
                {
                    mesaj = adet + " belge döndürüldü; sayfaya sığmadı. Aynı boy ya da başka sayfaya taşımayı deneyin.";
                    renk = Tasarim.WA;
                }
                else if (yeniSayfa >= 0)
                {
                    mesaj = adet + " belge döndürüldü; sayfa yeniden dizildi. Sığmayan " + tasinan.ToString(CultureInfo.InvariantCulture)
                        + " belge yeni sayfaya geçti (Sayfa " + (yeniSayfa + 1).ToString(CultureInfo.InvariantCulture) + ").";
                }
                else
                {
                    mesaj = adet + " belge döndürüldü; üst üste binmesin diye sayfa yeniden dizildi.";
                }
            }
            duzAdimAdi = "döndürme";
            DuzBitir(imza);
            Durum(mesaj, renk);
        }

        /// <summary>
        /// Reports a box that reaches more than 0.5 beyond any page edge, or two boxes that overlap
        /// by more than 0.5 on both axes. Touching edges and thin slivers do not count. Every pair
        /// of boxes is checked.
        /// </summary>
        private static bool DuzBinenVar(IList<YerlesimKutusu> l)
        {
            for (int i = 0; i < l.Count; i++)
            {
                RectangleF r1 = DuzKutuAlani(l[i]);
                if (r1.Left < -0.5f || r1.Top < -0.5f || r1.Right > YerlesimHesap.SayfaG + 0.5 || r1.Bottom > YerlesimHesap.SayfaY + 0.5)
                    return true;
                for (int j = i + 1; j < l.Count; j++)
                {
                    RectangleF r2 = DuzKutuAlani(l[j]);
                    float en = Math.Min(r1.Right, r2.Right) - Math.Max(r1.Left, r2.Left);
                    float boy = Math.Min(r1.Bottom, r2.Bottom) - Math.Max(r1.Top, r2.Top);
                    if (en > 0.5f && boy > 0.5f)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tries four layouts in order and keeps the first that fits: rows keeping pairs, columns
        /// keeping pairs, rows with pairs split, then columns with pairs split.
        /// </summary>
        private static bool DuzAkisaDiz(List<YerlesimKutusu[]> gruplar)
        {
            if (DuzAkis(gruplar, false, false) || DuzAkis(gruplar, true, false)
                || DuzAkis(gruplar, false, true) || DuzAkis(gruplar, true, true))
                return true;
            // Every attempt moves the boxes. When none fits, the first layout is rerun so the page
            // shows rows with pairs rather than the last failed attempt.
            DuzAkis(gruplar, false, false);
            return false;
        }

        /// <summary>
        /// Flows groups into lines and centres them on the page. In row mode a line may be at most
        /// 190 long and the stacked lines at most 281; column mode swaps the two limits. Boxes in a
        /// line are 6 apart and lines are 8 apart.
        /// </summary>
        private static bool DuzAkis(List<YerlesimKutusu[]> gruplar, bool sutun, bool ayir)
        {
            double satirSiniri = sutun ? 281d : 190d;
            double toplamSiniri = sutun ? 190d : 281d;
            List<List<YerlesimKutusu>> satirlar = new List<List<YerlesimKutusu>>();
            List<YerlesimKutusu> satir = new List<YerlesimKutusu>();
            double satirUzunlugu = 0d;
            bool sigdi = true;
            foreach (YerlesimKutusu[] grup in gruplar)
            {
                List<List<YerlesimKutusu>> parcalar = new List<List<YerlesimKutusu>>();
                YerlesimKutusu on = grup[0];
                YerlesimKutusu arka = grup[1];
                // A pair stays together only when splitting is off and both sides plus the gap fit
                // one line.
                if (!ayir && on != null && arka != null && DuzBoyut(on, sutun) + 6d + DuzBoyut(arka, sutun) <= satirSiniri)
                {
                    parcalar.Add(new List<YerlesimKutusu> { on, arka });
                }
                else
                {
                    if (on != null)
                        parcalar.Add(new List<YerlesimKutusu> { on });
                    if (arka != null)
                        parcalar.Add(new List<YerlesimKutusu> { arka });
                }
                foreach (List<YerlesimKutusu> parca in parcalar)
                {
                    // Starting at -6 counts one gap fewer than boxes. Pieces of 80 and 60 give -6
                    // + 86 + 66 = 146.
                    double uzunluk = -6d;
                    foreach (YerlesimKutusu k in parca)
                        uzunluk += DuzBoyut(k, sutun) + 6d;
                    // A piece longer than a line marks the result as not fitting, but it is still
                    // placed.
                    if (uzunluk > satirSiniri)
                        sigdi = false;
                    // A new line starts when the piece would push the line past its limit. A line
                    // at 146 plus a gap and a 50-long piece gives 202, which is over 190. Pair
                    // pieces are never split across lines.
                    if (satir.Count > 0 && satirUzunlugu + 6d + uzunluk > satirSiniri)
                    {
                        satirlar.Add(satir);
                        satir = new List<YerlesimKutusu>();
                        satirUzunlugu = 0d;
                    }
                    satirUzunlugu = satir.Count == 0 ? uzunluk : satirUzunlugu + 6d + uzunluk;
                    satir.AddRange(parca);
                }
            }
            if (satir.Count > 0)
                satirlar.Add(satir);
            if (satirlar.Count == 0)
                return true;

            List<double> kalinliklar = new List<double>();
            // Each line's thickness is its largest cross size. The total starts at -8 so there is
            // one gap fewer than lines.
            double toplam = -8d;
            foreach (List<YerlesimKutusu> s in satirlar)
            {
                double kalinlik = 0d;
                foreach (YerlesimKutusu k in s)
                    kalinlik = Math.Max(kalinlik, DuzBoyut(k, !sutun));
                kalinliklar.Add(kalinlik);
                toplam += kalinlik + 8d;
            }
            double satirYonu = sutun ? YerlesimHesap.SayfaY : YerlesimHesap.SayfaG;
            double dikYon = sutun ? YerlesimHesap.SayfaG : YerlesimHesap.SayfaY;
            // The block of lines is centred across the page, and each line is centred along it.
            double konum = (dikYon - toplam) / 2d;
            for (int i = 0; i < satirlar.Count; i++)
            {
                double uzunluk = -6d;
                foreach (YerlesimKutusu k in satirlar[i])
                    uzunluk += DuzBoyut(k, sutun) + 6d;
                double bas = (satirYonu - uzunluk) / 2d;
                foreach (YerlesimKutusu k in satirlar[i])
                {
                    // Each box is centred inside its line's thickness. DuzKoy takes left then top,
                    // so column mode swaps the arguments.
                    double yan = konum + (kalinliklar[i] - DuzBoyut(k, !sutun)) / 2d;
                    if (sutun)
                        DuzKoy(k, yan, bas);
                    else
                        DuzKoy(k, bas, yan);
                    bas += DuzBoyut(k, sutun) + 6d;
                }
                konum += kalinliklar[i] + 8d;
            }
            // Positions are set whether or not the layout fits. The return value only reports the
            // fit.
            return sigdi && toplam <= toplamSiniri;
        }

        private static double DuzBoyut(YerlesimKutusu k, bool dikey)
        {
            RectangleF alan = DuzKutuAlani(k);
            return dikey ? alan.Height : alan.Width;
        }

        /// <summary>
        /// Removes the items of the selected boxes from the print without deleting them. A copy of
        /// each item's boxes is kept in duzCikanKutular, keyed by the item.
        /// </summary>
        private void DuzCokluBaskidanCikar()
        {
            if (!DuzenlemeAcik() || duzOgeler == null || duzBaski == null)
                return;
            List<SigdirOge> ogeler = DuzCokluOgeler();
            if (ogeler.Count == 0)
                return;
            DuzOkBitir();
            string imza = DuzImza();
            foreach (SigdirOge oge in ogeler)
            {
                // DuzOgeNo is read while the item is still in duzOgeler.
                int no = DuzOgeNo(oge);
                duzCikanKutular[oge] = DuzKutuKopyasi(duzKutular.FindAll(x => ReferenceEquals(x.Oge, oge)));
                duzKutular.RemoveAll(x => ReferenceEquals(x.Oge, oge));
                duzOgeler.Remove(oge);
                duzBaski.Cikarilan.Add(oge);
                DuzCikarilanYaz(no, true);
            }
            // The selection is cleared because the removed boxes are no longer in duzKutuler.
            duzCoklu.Clear();
            duzSecili = null;
            duzUzerinde = null;
            duzAdimAdi = "baskıdan çıkarma";
            DuzBitir(imza);
            DuzCikarilanSatirlari();
            if (DuzBelgeDenetle())
                Durum(ogeler.Count.ToString(CultureInfo.InvariantCulture) + " belge baskıdan çıktı (silinmedi). Sağdaki satırda Geri al’a basın.", Tasarim.OK);
        }

        /// <summary>
        /// Collects each selected box's item once. A front and back of the same item yield one
        /// entry. Boxes with no item, or whose item has a negative DuzOgeNo, are skipped.
        /// </summary>
        private List<SigdirOge> DuzCokluOgeler()
        {
            List<SigdirOge> ogeler = new List<SigdirOge>();
            foreach (YerlesimKutusu k in DuzSecilenler())
            {
                if (k.Oge != null && !ogeler.Contains(k.Oge) && DuzOgeNo(k.Oge) >= 0)
                    ogeler.Add(k.Oge);
            }
            return ogeler;
        }

        /// <summary>
        /// Builds [front, back] pairs in order of first appearance. Boxes whose face is "on" or
        /// "arka" share their item's pair. Any other box gets a pair of its own in slot 0, and a
        /// lone "arka" box goes in slot 1. A second box for an already filled slot becomes a new
        /// pair with an empty back. For example, A front, A back and B front give [[A front, A
        /// back], [B front, null]].
        /// </summary>
        private static List<YerlesimKutusu[]> DuzGruplar(IList<YerlesimKutusu> l)
        {
            List<YerlesimKutusu[]> gruplar = new List<YerlesimKutusu[]>();
            Dictionary<SigdirOge, YerlesimKutusu[]> ogeGruplari = new Dictionary<SigdirOge, YerlesimKutusu[]>();
            foreach (YerlesimKutusu k in l)
            {
                bool iki = k.Oge != null && (k.Yuz == "on" || k.Yuz == "arka");
                YerlesimKutusu[] grup;
                if (!iki || !ogeGruplari.TryGetValue(k.Oge, out grup))
                {
                    grup = new YerlesimKutusu[2];
                    gruplar.Add(grup);
                    if (iki)
                        ogeGruplari[k.Oge] = grup;
                }
                int yer = k.Yuz == "arka" ? 1 : 0;
                if (grup[yer] == null)
                    grup[yer] = k;
                else
                    gruplar.Add(new YerlesimKutusu[] { k, null });
            }
            return gruplar;
        }

        private static void DuzYerSirasi(List<YerlesimKutusu[]> gruplar)
        {
            // Tops within 10 of each other count as one row and are then ordered left to right.
            // Tops of 20 and 27 are compared by left edge. A pair is placed by its front box, or
            // by its back box when there is no front.
            gruplar.Sort((g1, g2) =>
            {
                RectangleF r1 = DuzKutuAlani(g1[0] ?? g1[1]);
                RectangleF r2 = DuzKutuAlani(g2[0] ?? g2[1]);
                if (Math.Abs(r1.Top - r2.Top) > 10f)
                    return r1.Top.CompareTo(r2.Top);
                return r1.Left.CompareTo(r2.Left);
            });
        }

        /// <summary>
        /// The row is as tall as the taller box when both fit side by side within 190 with a 6 gap.
        /// Otherwise it is both heights stacked with a 6 gap between them.
        /// </summary>
        private static double DuzSatirBoyu(YerlesimKutusu[] g)
        {
            YerlesimKutusu on = g[0];
            YerlesimKutusu arka = g[1];
            SizeF onBoy = on != null ? DuzKutuAlani(on).Size : SizeF.Empty;
            SizeF arkaBoy = arka != null ? DuzKutuAlani(arka).Size : SizeF.Empty;
            bool yanYana = on != null && arka != null && onBoy.Width + arkaBoy.Width + 6f <= 190d;
            return yanYana
                ? Math.Max(onBoy.Height, arkaBoy.Height)
                : onBoy.Height + (on != null && arka != null ? 6 : 0) + arkaBoy.Height;
        }

        /// <summary>
        /// Places each pair on its own row, starting at top 12 with 8 between rows. A side-by-side
        /// pair is centred in a width of 190 starting at 10; a stacked pair is centred on 105.
        /// Afterwards the whole block is recentred on the page, so these starting values only fix
        /// the relative layout.
        /// </summary>
        private static bool DuzSatirlaraDiz(List<YerlesimKutusu[]> gruplar)
        {
            List<YerlesimKutusu> dizilen = new List<YerlesimKutusu>();
            double ust = 12d;
            double en = 190d;
            double orta = 105d;
            foreach (YerlesimKutusu[] grup in gruplar)
            {
                YerlesimKutusu on = grup[0];
                YerlesimKutusu arka = grup[1];
                SizeF onBoy = on != null ? DuzKutuAlani(on).Size : SizeF.Empty;
                SizeF arkaBoy = arka != null ? DuzKutuAlani(arka).Size : SizeF.Empty;
                bool yanYana = on != null && arka != null && onBoy.Width + arkaBoy.Width + 6f <= en;
                double satirBoyu = DuzSatirBoyu(grup);
                if (yanYana)
                {
                    // Two boxes 85.6 wide need 177.2, so the left side starts at 10 + (190 -
                    // 177.2) / 2 = 16.4.
                    double sol = 10d + (en - onBoy.Width - arkaBoy.Width - 6d) / 2d;
                    DuzKoy(on, sol, ust + (satirBoyu - onBoy.Height) / 2d);
                    DuzKoy(arka, sol + onBoy.Width + 6d, ust + (satirBoyu - arkaBoy.Height) / 2d);
                }
                else
                {
                    double y = ust;
                    if (on != null)
                    {
                        DuzKoy(on, orta - onBoy.Width / 2f, y);
                        y += onBoy.Height + 6f;
                    }
                    if (arka != null)
                        DuzKoy(arka, orta - arkaBoy.Width / 2f, y);
                }
                if (on != null)
                    dizilen.Add(on);
                if (arka != null)
                    dizilen.Add(arka);
                ust += satirBoyu + 8d;
            }
            // With no boxes placed there is nothing to recentre, and no overflow is reported.
            if (dizilen.Count == 0)
                return false;
            // Overflow means the bottom of the last row, with the trailing gap removed, lies below
            // 289.
            bool tasti = ust - 8d > 289d;
            RectangleF alan = DuzGrupAlani(dizilen);
            double dx = YerlesimHesap.SayfaG / 2 - (alan.Left + alan.Width / 2d);
            double dy = YerlesimHesap.SayfaY / 2 - (alan.Top + alan.Height / 2d);
            foreach (YerlesimKutusu k in dizilen)
            {
                k.X += dx;
                k.Y += dy;
            }
            return tasti;
        }

        /// <summary>
        /// Turns a wanted left/top for the box's visible area into X and Y, using the difference
        /// between that area and G/H. With an area 54 wide, G of 85.6 and left 20, X becomes 20 +
        /// 27 - 42.8 = 4.2.
        /// </summary>
        private static void DuzKoy(YerlesimKutusu k, double sol, double ust)
        {
            RectangleF alan = DuzKutuAlani(k);
            k.X = sol + alan.Width / 2d - k.G / 2d;
            k.Y = ust + alan.Height / 2d - k.H / 2d;
        }

        /// <summary>
        /// Returns the union of the boxes' areas, or RectangleF.Empty for an empty list. The first
        /// area is used as it is because a union with Empty would stretch the result to the origin.
        /// </summary>
        private static RectangleF DuzGrupAlani(IList<YerlesimKutusu> l)
        {
            RectangleF alan = RectangleF.Empty;
            bool ilk = true;
            foreach (YerlesimKutusu k in l)
            {
                RectangleF r = DuzKutuAlani(k);
                alan = ilk ? r : RectangleF.Union(alan, r);
                ilk = false;
            }
            return alan;
        }

        /// <summary>
        /// Moves the whole list by one offset per axis, so the group's bounding box comes back onto
        /// the page.
        /// </summary>
        private static void DuzGrupKistir(IList<YerlesimKutusu> l)
        {
            if (l.Count == 0)
                return;
            RectangleF alan = DuzGrupAlani(l);
            double dx = DuzIter(alan.Left, alan.Right, YerlesimHesap.SayfaG);
            double dy = DuzIter(alan.Top, alan.Bottom, YerlesimHesap.SayfaY);
            if (dx == 0d && dy == 0d)
                return;
            foreach (YerlesimKutusu k in l)
            {
                k.X += dx;
                k.Y += dy;
            }
        }

        /// <summary>
        /// Gives the shift for one axis. A span as large as the page is centred: a = -10, b = 220
        /// and boy = 210 give 0. Otherwise an edge that is out is pulled in: a = -5 gives +5.
        /// </summary>
        private static double DuzIter(double a, double b, double boy)
        {
            if (b - a >= boy)
                return (boy - (a + b)) / 2d;
            if (a < 0d)
                return -a;
            if (b > boy)
                return boy - b;
            return 0d;
        }

        /// <summary>
        /// Builds the floating strip once and keeps it hidden; DuzHizaSeritYaz decides when it
        /// shows. Each button passes a direction key that matches a case in DuzHizala.
        /// </summary>
        private void DuzHizaSeritKur()
        {
            if (duzHizaSerit != null)
                return;
            YuzenSerit serit = new YuzenSerit();
            serit.Dugme(SayfadaOrtalaMetni, "Seçilen belgeler bir bütün olarak sayfanın ortasına gelir; aralarındaki düzen bozulmaz", true, () => DuzHizala("orta"));
            serit.Ayrac();
            serit.SimgeDugmesi("hizaSol", "Sayfanın soluna yasla (belgelerin düzeni bozulmaz)", () => DuzHizala("sol"));
            serit.SimgeDugmesi("hizaYOrta", "Sayfada yatayda ortala (belgelerin düzeni bozulmaz)", () => DuzHizala("yorta"));
            serit.SimgeDugmesi("hizaSag", "Sayfanın sağına yasla (belgelerin düzeni bozulmaz)", () => DuzHizala("sag"));
            serit.SimgeDugmesi("hizaUst", "Sayfanın üstüne yasla (belgelerin düzeni bozulmaz)", () => DuzHizala("ust"));
            serit.SimgeDugmesi("hizaDOrta", "Sayfada dikeyde ortala (belgelerin düzeni bozulmaz)", () => DuzHizala("dorta"));
            serit.SimgeDugmesi("hizaAlt", "Sayfanın altına yasla (belgelerin düzeni bozulmaz)", () => DuzHizala("alt"));
            serit.Ayrac();
            serit.Dugme(HizalaDuzenleMetni, "Ön solda, arka sağda, eşit aralıkla, ortalı dizilir", false, () => DuzDuzenle());
            serit.Dugme(AyniBoyMetni, "Hepsi gerçek boyuna döner (kimlik 85,6 × 54 mm)", false, () => DuzAyniBoy());
            serit.Visible = false;
            goruntuleyici.Controls.Add(serit);
            duzHizaSerit = serit;
        }

        private void DuzHizaSeritYaz()
        {
            if (goruntuleyici == null)
                return;
            // The strip shows only with a multi-selection, no yk, editing open, and no drag of the
            // DuzIs.Tasi kind in progress.
            bool goster = DuzCokluVar && yk == null && (!duzSurukluyor || duzIs != DuzIs.Tasi) && DuzenlemeAcik();
            if (!goster)
            {
                if (duzHizaSerit != null && duzHizaSerit.Visible)
                    duzHizaSerit.Visible = false;
                return;
            }
            DuzHizaSeritKur();
            string yazi = duzCoklu.Count.ToString(CultureInfo.InvariantCulture) + " belge seçili";
            // Text and visibility are set only when they change. BringToFront runs when the strip
            // first appears so it stays above the viewer's content.
            if (duzHizaSerit.Yazi != yazi)
                duzHizaSerit.Yazi = yazi;
            if (!duzHizaSerit.Visible)
            {
                duzHizaSerit.Visible = true;
                duzHizaSerit.BringToFront();
            }
            goruntuleyici.Invalidate();
        }
    }
}
