/*
 * Handles mouse, keyboard and undo/redo while the scans window is in layout editing mode. Mouse
 * down picks one action (rotate, resize or move a box, drag a text entry, or nothing), mouse move
 * applies it once the pointer passes the system drag threshold, and mouse up commits it. A change
 * is detected by comparing a DuzImza signature taken at mouse down with one taken afterwards, and
 * DuzBitir then records a DuzAnlik snapshot through DuzIsle. Undo and redo swap snapshots,
 * restoring them directly when the surrounding print state still matches and through DuzYavasYukle
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace SeldeTor
{
    partial class TaramalarPenceresi
    {
        private void DuzFareAsagi(int sayfa, PointF mm, MouseEventArgs e)
        {
            if (!DuzenlemeAcik()) return;
            // While yk is set, every button goes to its own handlers and the layout editor ignores
            // the event.
            if (yk != null) { YkFareAsagi(e); return; }
            // Per-gesture state is reset first, so no drag flag, snap guide (NaN means none) or
            // size label from an earlier gesture survives into this one.
            duzFare = e.Location; duzBasNokta = e.Location; duzSurukluyor = false; duzEtiket = null; duzKilX = duzKilY = double.NaN; duzIs = DuzIs.Yok; DuzOkBitir();
            if (e.Button == MouseButtons.Right) { DuzSagTik(sayfa, mm, e.Location); return; }
            if (e.Button != MouseButtons.Left) return;
            // Signature before any change; DuzFareYukari compares against it to decide whether an
            // undo step is needed.
            duzOnceImza = DuzImza();
            YerlesimKutusu s = duzSecili;
            // Handles are tested only for a single selection: -1 starts rotation, a non-negative
            // value starts resizing with that handle index, and anything else falls through to hit
            // testing.
            if (s != null && !DuzCokluVar)
            {
                int t = DuzTutamac(s, sayfa, mm, e.Location);
                if (t == -1) { duzIs = DuzIs.Dondur; DuzBasKaydet(s); return; }
                if (t >= 0) { duzIs = DuzIs.Boyut; duzKose = t; DuzBasKaydet(s); return; }
            }
            // A negative page index drops the selection and stops here.
            if (sayfa < 0) { duzSecili = null; duzYazi = -1; duzSayfa = -1; DuzYenile(); return; }
            List<BaskiYazisi> liste = DuzYazilari();
            // Text entries are hit-tested before boxes, so a text lying over a box wins the click.
            int y = YaziFiligranHesap.Isabet(liste, mm.X, mm.Y, DateTime.Now);
            if (y >= 0)
            {
                duzYazi = y; duzSecili = null; duzSayfa = sayfa; duzYaziSayfa = sayfa;
                // The text's start position and the pointer's start mm are kept so the drag moves
                // it by the difference from these.
                duzYaziX = liste[y].X; duzYaziY = liste[y].Y; duzBasMm = mm;
                duzIs = DuzIs.Yazi; DuzYenile(); return;
            }
            YerlesimKutusu b = DuzUsttekiKutu(sayfa, mm);
            // DuzCokluAsagi may take the click for multi-selection handling, in which case nothing
            // else is changed here.
            if (DuzCokluAsagi(b, sayfa, mm, e)) return;
            duzSecili = b; duzYazi = -1; duzSayfa = sayfa;
            if (b != null)
            {
                // The grab offset keeps the box from jumping so its corner sits under the cursor.
                duzOfX = mm.X - b.X; duzOfY = mm.Y - b.Y; duzIs = DuzIs.Tasi; DuzBasKaydet(b);
            }
            DuzYenile();
        }

        private void DuzFareHareket(int sayfa, PointF mm, MouseEventArgs e)
        {
            if (!DuzenlemeAcik()) return;
            if (yk != null) { YkFareHareket(e); return; }
            duzFare = e.Location;
            // A rubber-band selection continues only while the left button is held; seeing it
            // released here cancels the band.
            if (duzKutuSecimi)
            {
                if ((e.Button & MouseButtons.Left) != 0) { DuzKutuOynat(sayfa, mm, e.Location); return; }
                duzKutuSecimi = false; goruntuleyici.Invalidate();
            }
            // Without an active action or left button, movement only updates hover feedback and
            // the cursor.
            if (duzIs == DuzIs.Yok || (e.Button & MouseButtons.Left) == 0) { DuzUzerindeBul(sayfa, mm, e.Location); return; }
            if (!duzSurukluyor)
            {
                Size k = SystemInformation.DragSize;
                // Dragging starts only after the pointer leaves half the system drag size on
                // either axis; e.g. with a 4×4 DragSize, a move of 2 px does nothing and 3 px
                // starts the drag.
                if (Math.Abs(e.X - duzBasNokta.X) <= k.Width / 2 && Math.Abs(e.Y - duzBasNokta.Y) <= k.Height / 2) return;
                duzSurukluyor = true; DuzHizaSeritYaz();
            }
            bool hepsi = (Control.ModifierKeys & Keys.Alt) != 0;
            // A text entry is dragged only while the pointer stays on the page where it was
            // grabbed.
            if (duzIs == DuzIs.Yazi) { if (sayfa == duzYaziSayfa) DuzYaziSurukle(mm); return; }
            YerlesimKutusu o = duzSecili;
            if (o == null) return;
            if (duzIs == DuzIs.Tasi && DuzCokluVar && duzGrupBas.ContainsKey(o)) { DuzGrupSurukle(o, sayfa, mm, e.Location, hepsi); return; }
            // Only the box grabbed at mouse down scrolls the page strip when held near its edge.
            if (duzIs == DuzIs.Tasi && ReferenceEquals(o, duzBasKutu)) goruntuleyici.SeritKenarKaydir(e.Location);
            // Over a thumbnail the box is left in place; mouse up uses the thumbnail as a target
            // page instead.
            if (duzIs == DuzIs.Tasi && DuzKucukResimUstunde(o, e.Location)) return;
            PointF d;
            // Pointer mm is taken on the box's own page, even when the event reports another page.
            if (!DuzSayfadaMm(o.Sayfa, sayfa, mm, e.Location, out d)) return;
            if (duzIs == DuzIs.Tasi)
            {
                o.X = d.X - duzOfX; o.Y = d.Y - duzOfY;
                PointF h;
                int g = DuzHedefSayfa(o, e.Location);
                // If the pointer lies over another page the box is moved there, otherwise it is
                // clamped to its page.
                if (g != o.Sayfa && DuzSayfadaMm(g, sayfa, mm, e.Location, out h)) { YerlesimHesap.SayfayaTasi(o, g, h.X - duzOfX, h.Y - duzOfY); duzSayfa = g; }
                else YerlesimHesap.Kistir(o);
                // Snapping may shift the box, so it is clamped again afterwards to keep the
                // snapped result in bounds.
                YerlesimHesap.Yapistir(o, duzKutular, hepsi, out duzKilX, out duzKilY);
                YerlesimHesap.Kistir(o); duzEtiket = null;
            }
            else if (duzIs == DuzIs.Boyut)
            {
                YerlesimHesap.Boyutla(o, duzKose, d.X, d.Y); YerlesimHesap.Kistir(o);
                duzEtiket = YerlesimDuzenleyici.BoyutEtiketi(o);
            }
            else
            {
                // The pointer angle is rounded to whole degrees before snapping; the current scale
                // is then reapplied at the new angle and the box clamped.
                o.Aci = YerlesimHesap.AciYapistir(Math.Round(YerlesimHesap.FareAcisi(o.OrtaX, o.OrtaY, d.X, d.Y)), hepsi);
                YerlesimHesap.OlcekAyarla(o, o.Olcek); YerlesimHesap.Kistir(o);
                duzEtiket = YerlesimDuzenleyici.Derece(o.Aci) + "°";
            }
            // The result is recomputed on every move for live display, but no undo step is
            // recorded until mouse up.
            duzSonuc = YerlesimHesap.Sonuc(duzKutular); DuzCetvel(); goruntuleyici.Gecersiz();
        }

        private void DuzFareYukari(int sayfa, PointF mm, MouseEventArgs e)
        {
            if (yk != null) { YkFareYukari(); return; }
            if (duzKutuSecimi && e.Button == MouseButtons.Left) { DuzKutuBitir(e.Location); return; }
            if (duzIs == DuzIs.Yok || e.Button != MouseButtons.Left) return;
            DuzIs kesin = duzIs;
            // A thumbnail drop target is looked up only for a real single-box move drag.
            int b = kesin == DuzIs.Tasi && duzSurukluyor && !DuzCokluVar ? goruntuleyici.NoktadakiKucukResim(e.Location) : -1;
            goruntuleyici.KucukResimHedef(-1);
            // Gesture state is cleared before any early return, so a later move never continues
            // this gesture.
            duzIs = DuzIs.Yok; duzSurukluyor = false; duzKilX = duzKilY = double.NaN; duzEtiket = null; duzGrupBas.Clear();
            if (!DuzenlemeAcik()) { goruntuleyici.Invalidate(); return; }
            if (b >= 0 && duzSecili != null)
            {
                // On a thumbnail drop the box is first returned to its start position, then moved
                // to that page if it differs and exists.
                DuzBasaDon(duzSecili);
                if (b != duzSecili.Sayfa && b < duzSayfaSayisi) { DuzSayfayaTasi(b); return; }
                DuzBitir(duzOnceImza); DuzYenile(); return;
            }
            bool yaziydi = kesin == DuzIs.Yazi;
            // The change test runs before DuzBitir, which is what records the undo step.
            bool degisti = DuzImza() != duzOnceImza;
            if (yaziydi) { if (degisti) BaskiDegisti(); }
            DuzBitir(duzOnceImza);
            // DuzKenarDenetle receives either the moved box or the text index, never both.
            if (degisti) DuzKenarDenetle(yaziydi ? null : duzSecili, yaziydi ? duzYazi : -1);
        }

        private void DuzFareCiftTik(int sayfa, PointF mm, MouseEventArgs e)
        {
            // With the free-select tool of yk, a left double click calls YkOturt.
            if (yk != null && e.Button == MouseButtons.Left && yk.Arac == SerbestSecAraci) { YkOturt(); return; }
            if (!DuzenlemeAcik() || e.Button != MouseButtons.Left || yk != null) return;
            // Shift or Control double clicks are ignored, so they do not reset a box's size.
            if ((Control.ModifierKeys & (Keys.Shift | Keys.Control)) != 0) return;
            YerlesimKutusu k = DuzUsttekiKutu(sayfa, mm);
            if (k == null) return;
            duzIs = DuzIs.Yok; duzSecili = k; duzYazi = -1; duzSayfa = k.Sayfa;
            string once = DuzImza();
            // GercekBoyut changes the box; DuzBitir records an undo step only if the signature
            // changed.
            YerlesimHesap.GercekBoyut(k); DuzBitir(once);
        }

        private void DuzUzerindeBul(int sayfa, PointF mm, Point p)
        {
            YerlesimKutusu u = null; int y = -1;
            // -2 marks that no handle applies; only then are text entries and boxes tested for
            // hover.
            int t = duzSecili != null && !DuzCokluVar ? DuzTutamac(duzSecili, sayfa, mm, p) : -2;
            if (t == -2 && sayfa >= 0)
            {
                y = YaziFiligranHesap.Isabet(DuzYazilari(), mm.X, mm.Y, DateTime.Now);
                if (y < 0) u = DuzUsttekiKutu(sayfa, mm);
            }
            Cursor imlec = YerlesimDuzenleyici.ImlecSec(t, y >= 0 || u != null);
            if (goruntuleyici.Cursor != imlec) goruntuleyici.Cursor = imlec;
            // Repaints only when the hovered box or text actually changes, not on every move.
            if (ReferenceEquals(u, duzUzerinde) && y == duzUzerindeYazi) return;
            duzUzerinde = u; duzUzerindeYazi = y; goruntuleyici.Invalidate();
        }

        private int DuzTutamac(YerlesimKutusu k, int sayfa, PointF mm, Point p)
        {
            PointF z;
            // Returns -2 when the box's page is out of range or the pointer cannot be mapped to
            // it; otherwise TutamacAra gets pixel coordinates at duzPxMm scale.
            if (k == null || k.Sayfa < 0 || k.Sayfa >= duzSayfaSayisi || !DuzSayfadaMm(k.Sayfa, sayfa, mm, p, out z)) return -2;
            float c = duzPxMm;
            return YerlesimDuzenleyici.TutamacAra(k, new PointF(z.X * c, z.Y * c), c, 0f, 0f);
        }

        private bool DuzSayfadaMm(int j, int olaySayfa, PointF olayMm, Point p, out PointF mm)
        {
            mm = olayMm;
            // On the event's own page its mm are reused; otherwise the viewer maps pixel p onto
            // page j, and false means j is not a viewer page.
            if (j == olaySayfa) return true;
            if (j < 0 || j >= goruntuleyici.SayfaSayisi) return false;
            mm = goruntuleyici.NoktaSayfaMm(j, p);
            return true;
        }

        private double DuzSayfaAdimMm()
        {
            // Pixel scale is floored at 0.01 so the gap conversion cannot divide by zero; e.g.
            // page height 297 mm with a 20 px gap at 2 px/mm gives 307 mm.
            double px = Math.Max(0.01, duzPxMm), varsayilan = YerlesimHesap.SayfaY + GoruntuleyiciHesap.Aralik / px;
            if (goruntuleyici.SayfaSayisi < 2 || goruntuleyici.IkiSayfa) return varsayilan;
            // The measured step is the mm offset of the same screen point between pages 0 and 1,
            // used only if it exceeds a page height.
            double gercek = goruntuleyici.NoktaSayfaMm(0, Point.Empty).Y - goruntuleyici.NoktaSayfaMm(1, Point.Empty).Y;
            return gercek > YerlesimHesap.SayfaY ? gercek : varsayilan;
        }

        private YerlesimKutusu DuzUsttekiKutu(int sayfa, PointF mm)
        {
            if (duzKutular == null || sayfa < 0) return null;
            float c = duzPxMm; PointF m = new PointF(mm.X * c, mm.Y * c);
            YerlesimKutusu s = duzSecili;
            // The selected box wins even if another box lies above it, so it stays grabbable under
            // overlaps.
            if (s != null && s.Sayfa == sayfa && YerlesimDuzenleyici.KutuIcinde(s, m, c, 0f, 0f)) return s;
            // Scanning from the end treats later boxes as drawn on top.
            for (int i = duzKutular.Count - 1; i >= 0; i--)
            { s = duzKutular[i]; if (s.Sayfa == sayfa && YerlesimDuzenleyici.KutuIcinde(s, m, c, 0f, 0f)) return s; }
            return null;
        }

        private double DuzEsikliOrta(YerlesimKutusu k)
        {
            // A centre outside the page is pulled back by half the gap between pages; e.g. with a
            // 10 mm gap, a centre at 302 on a 297 mm page becomes 297.
            double orta = k.OrtaY, ara = Math.Max(0, DuzSayfaAdimMm() - YerlesimHesap.SayfaY);
            if (orta > YerlesimHesap.SayfaY) return orta - ara / 2;
            if (orta < 0) return orta + ara / 2;
            return orta;
        }

        private void DuzYaziSurukle(PointF ym)
        {
            List<BaskiYazisi> liste = DuzYazilari();
            if (liste == null || duzYazi < 0 || duzYazi >= liste.Count || liste[duzYazi] == null) return;
            double g, y;
            YaziFiligranHesap.Olcu(liste[duzYazi], DateTime.Now, out g, out y);
            double x, b;
            // The new position comes from the start position plus the pointer's travel, given the
            // text's measured size.
            YaziFiligranHesap.Surukle(duzYaziX, duzYaziY, ym.X - duzBasMm.X, ym.Y - duzBasMm.Y, g, y, out x, out b);
            if (x == liste[duzYazi].X && b == liste[duzYazi].Y) return;
            // The change is written to the entry at the same index in DuzKayitYazilari, then the
            // selected record's layers are refreshed.
            BaskiYazisi d = DuzKayitYazilari()[duzYazi]; d.X = x; d.Y = b;
            KatmanYenile(this.liste.SeciliKayit);
        }

        private void DuzYenile()
        {
            goruntuleyici.CetvelSayfasi = duzSayfa; DuzCetvel(); goruntuleyici.Invalidate(); DuzenlemeDugmeleri();
        }

        private bool DuzenlemeTusu(Keys tus)
        {
            if (!DuzenlemeAcik()) return false;
            // Arrow keys go to DuzOkTusu; any other key ends an arrow nudge first.
            if (DuzOkTusu(tus)) return true;
            DuzOkBitir();
            switch (tus)
            {
                case Keys.Control | Keys.Z: DuzGeriAl(); return true;
                case Keys.Control | Keys.Y: DuzYinele(); return true;
                case Keys.Control | Keys.A: return DuzTumunuSec();
                case Keys.R: if (duzSecili == null) return false; DuzDondurKomutu(); return true;
                // Escape cancels in order: rubber band, then a drag, then the selection; with
                // nothing to cancel it returns false so the key is not consumed.
                case Keys.Escape:
                    if (duzKutuSecimi) { duzKutuSecimi = false; goruntuleyici.Invalidate(); return true; }
                    if (DuzSurukIptal()) return true;
                    if (duzSecili == null && duzYazi < 0 && duzSayfa < 0) return false;
                    duzSecili = null; duzYazi = -1; duzSayfa = -1; DuzYenile(); return true;
            }
            return false;
        }

        private void DuzKutuIsle(Action<YerlesimKutusu> islem)
        {
            YerlesimKutusu k = duzSecili;
            if (k == null || !DuzenlemeAcik()) return;
            string once = DuzImza();
            // Every selected box is changed, but one signature pair around the loop makes it a
            // single undo step.
            foreach (YerlesimKutusu o in DuzSecilenler()) islem(o);
            DuzBitir(once);
        }

        private static void DuzSayfayaOrtala(YerlesimKutusu k)
        {
            // Centres on the page; e.g. page width 210 and box width 50 give X 80.
            k.X = (YerlesimHesap.SayfaG - k.G) / 2; k.Y = (YerlesimHesap.SayfaY - k.H) / 2; YerlesimHesap.Kistir(k);
        }

        private void DuzBitir(string once)
        {
            duzSonuc = YerlesimHesap.Sonuc(duzKutular); DuzCetvel(); goruntuleyici.Gecersiz();
            // The result is refreshed every time, but an undo step is recorded only when the
            // signature changed.
            if (DuzImza() != once) DuzIsle(); DuzenlemeDugmeleri();
        }

        private void DuzIsle()
        {
            // The layout is written back before the snapshot is taken, so the snapshot holds the
            // applied result.
            DuzUygula();
            DuzAnlik eski = duzSimdi;
            // Undo history is capped at 50 by dropping the oldest entry; any new step clears redo.
            if (duzSimdi != null) { duzGeri.Add(duzSimdi); if (duzGeri.Count > 50) duzGeri.RemoveAt(0); }
            duzIleri.Clear(); duzSimdi = DuzAnlikAl();
            // A pending name in duzAdimAdi is used once and then cleared; otherwise the name is
            // derived by comparing snapshots.
            duzSimdi.Ad = duzAdimAdi ?? DuzAdimAdi(eski, duzSimdi); duzAdimAdi = null; GeriYineleYaz();
        }

        private static string DuzAdimAdi(DuzAnlik o, DuzAnlik s)
        {
            if (o == null || s == null) return "düzenleme";
            // Names are chosen by priority: page count, excluded set, text count, then per-box
            // changes with a 1e-6 tolerance, where page beats angle, angle beats scale and scale
            // beats position; e.g. two boxes moved gives "birlikte taşıma".
            if (s.SayfaSayisi != o.SayfaSayisi) return s.SayfaSayisi > o.SayfaSayisi ? "sayfa ekleme" : "sayfa silme";
            if (o.Cikarilan != null && s.Cikarilan != null && !o.Cikarilan.SetEquals(s.Cikarilan)) return s.Cikarilan.Count > o.Cikarilan.Count ? "baskıdan çıkarma" : "baskıya geri alma";
            int oy = o.Yazilar == null ? 0 : o.Yazilar.Count, sy = s.Yazilar == null ? 0 : s.Yazilar.Count;
            if (oy != sy) return sy > oy ? "yazı ekleme" : "yazı kaldırma";
            if (o.Kutular == null || s.Kutular == null || o.Kutular.Count != s.Kutular.Count) return "düzenleme";
            int konumu = 0; bool sayfa = false, aci = false, olcek = false;
            for (int i = 0; i < s.Kutular.Count; i++)
            {
                YerlesimKutusu a = o.Kutular[i], b = s.Kutular[i];
                if (a.Sayfa != b.Sayfa) sayfa = true;
                if (Math.Abs(a.Aci - b.Aci) > 0.000001) aci = true;
                if (Math.Abs(a.Olcek - b.Olcek) > 0.000001) olcek = true;
                if (Math.Abs(a.X - b.X) > 0.000001 || Math.Abs(a.Y - b.Y) > 0.000001) konumu++;
            }
            if (sayfa) return "sayfaya taşıma";
            if (aci) return "döndürme";
            if (olcek) return "boyut";
            if (konumu > 1) return "birlikte taşıma";
            if (konumu == 1) return "taşıma";
            // With no box change but texts present, the step is taken as a text move.
            return oy > 0 ? "yazı taşıma" : "düzenleme";
        }

        private void GeriYineleYaz()
        {
            if (goruntuleyici == null) return;
            bool acik = DuzenlemeAcik();
            // When CopGeriAlinir holds, the undo label names a record deletion ahead of any layout
            // step.
            string geri = CopGeriAlinir() ? "kayıt silme" : (acik && duzGeri.Count > 0 && duzSimdi != null ? (duzSimdi.Ad ?? "düzenleme") : null);
            string ileri = acik && duzIleri.Count > 0 ? (duzIleri[duzIleri.Count - 1].Ad ?? "düzenleme") : null;
            goruntuleyici.GeriYineleDurumu(geri, ileri);
        }

        private void DuzUygula()
        {
            KopyaBaskisi b = baski;
            // Applies only when the current print is the same object the editor works on.
            if (duzKutular == null || b == null || !ReferenceEquals(b, duzBaski)) return;
            List<YerlesimKutusu> baz = DuzKutuKopyasi(duzKutular); YerlesimHesap.Sikistir(baz);
            StringBuilder yazi = new StringBuilder(); DuzKutuImzasi(yazi, baz);
            // The compacted copy's signature is compared with the last applied one, so an
            // unchanged layout is not rebuilt.
            string yeni = yazi.ToString(); if (yeni == duzUygulanan) return;
            duzUygulanan = yeni;
            Sablon sab = YerlesimHesap.SirayaCevir(baz, duzOgeler, duzDuzen == SigdirDuzen.Ayri ? "ayri" : "alt");
            lock (kayitYerlesimi) kayitYerlesimi[duzKimlik] = sab; DuzenKirli(duzKimlik);
            // If applying the template throws, the result is built directly from the compacted
            // boxes.
            SigdirSonuc s; try { s = YerlesimHesap.SirayaUygula(duzOgeler, sab); }
            catch (Exception) { s = YerlesimHesap.Sonuc(baz); }
            b.Yerlesim = s; sonSablonAdi = null; DuzBaskiBilgisi();
        }

        private void DuzBaskiBilgisi()
        {
            KopyaBaskisi b = baski;
            if (b != null && b.Yerlesim != null) goruntuleyici.Bilgi = KagitBilgisi(b.Yerlesim, ayarlar.ArkaliOnlu);
            SablonCipi(liste.SeciliKayit);
        }

        private static string KagitBilgisi(SigdirSonuc y, bool arkaliOnlu)
        {
            int yerlesen = 0;
            // Placements are counted across all faces; with none, the empty-document text is
            // shown.
            foreach (SigdirYuz u in y.Yuzler) yerlesen += u.Yerlesimler.Count;
            if (yerlesen == 0) return BosBelgeBilgisi;
            bool cift = KopyaYazdirma.Planla(y, true, arkaliOnlu).CiftYuz;
            // Paper count uses Kagit only when double-sided printing is on; e.g. Sayfa 3, Kagit 2
            // gives "3 sayfa · 2 kağıt" plus the double-sided tag when Planla reports CiftYuz.
            return y.Sayfa + " sayfa · " + (arkaliOnlu ? y.Kagit : y.Sayfa) + " kağıt" + (cift ? " · arkalı önlü" : "");
        }

        private DuzAnlik DuzAnlikAl()
        {
            DuzAnlik a = new DuzAnlik();
            a.Kutular = DuzKutuKopyasi(duzKutular); a.SayfaSayisi = duzSayfaSayisi;
            List<BaskiYazisi> yazilar; if (kayitYazilari.TryGetValue(duzKimlik, out yazilar) && yazilar != null) a.Yazilar = DuzYaziKopyasi(yazilar);
            lock (kayitYerlesimi) kayitYerlesimi.TryGetValue(duzKimlik, out a.Ozel);
            lock (kayitSablonu) a.SablonVar = kayitSablonu.TryGetValue(duzKimlik, out a.SablonId);
            a.Yerlesim = duzBaski != null ? duzBaski.Yerlesim : null; a.SablonAdi = sonSablonAdi;
            a.Ogeler = duzOgeler != null ? new List<SigdirOge>(duzOgeler) : null;
            a.Cikarilan = DuzCikarilanKumesi();
            TaramaKaydi kayit = liste.SeciliKayit;
            // Filter, darkness, cleaning, watermark and content signature are stored so
            // HizliYuklenir can tell whether the layout alone can be restored.
            a.Baski = duzBaski; a.Filtre = kayit != null ? EtkinFiltre(kayit) : null; a.Koyuluk = koyuluk;
            a.Temizle = TemizleAcik(kayit);
            a.Filigran = panelFiligran.Acik; a.FiligranAyar = FiligranKopya(panelFiligran);
            TaramaIcerigi ic = sonIc; a.Ogeleri = ic != null ? ic.Ogeler : null; a.Tur = ic != null ? ic.Tur : null; a.IcerikImza = IcerikImzasi(a.Ogeleri);
            return a;
        }
        private void DuzYukle(DuzAnlik a)
        {
            // Selection is remembered by index, since the restored boxes are fresh copies and old
            // references would not match.
            int kutu = duzSecili != null ? duzKutular.IndexOf(duzSecili) : -1;
            List<int> coklu = DuzCokluSirasi(); int once = duzKutular.Count;
            duzSimdi = a; duzKutular = DuzKutuKopyasi(a.Kutular); duzSayfaSayisi = a.SayfaSayisi; DuzenKirli(duzKimlik);
            if (a.Yazilar == null) kayitYazilari.Remove(duzKimlik); else kayitYazilari[duzKimlik] = DuzYaziKopyasi(a.Yazilar);
            lock (kayitYerlesimi) { if (a.Ozel == null) kayitYerlesimi.Remove(duzKimlik); else kayitYerlesimi[duzKimlik] = a.Ozel; }
            if (duzBaski != null && a.Yerlesim != null) duzBaski.Yerlesim = a.Yerlesim; sonSablonAdi = a.SablonAdi;
            DuzCikarilanYukle(a);
            // Marking the restored layout as applied stops the next DuzUygula from rebuilding the
            // same template.
            duzUygulanan = DuzSikiImza(duzKutular);
            duzSecili = kutu >= 0 && kutu < duzKutular.Count ? duzKutular[kutu] : null; DuzCokluSiradan(coklu, once); duzYazi = -1; duzUzerinde = null; duzUzerindeYazi = -1; duzIs = DuzIs.Yok;
            // The active page is clamped to the restored page count and follows the selected box
            // if there is one.
            if (duzSayfa >= duzSayfaSayisi) duzSayfa = duzSayfaSayisi - 1; if (duzSecili != null) duzSayfa = duzSecili.Sayfa; DuzSayfalariYenile(); BaskiDegisti(); DuzBelgeDenetle();
        }

        private void DuzGeriAl()
        {
            if (duzGeri.Count == 0 || duzSimdi == null) return;
            DuzAnlik anlik = duzGeri[duzGeri.Count - 1]; duzGeri.RemoveAt(duzGeri.Count - 1);
            // The current snapshot goes to redo; a snapshot is reloaded directly only when
            // HizliYuklenir allows it.
            duzIleri.Add(duzSimdi); if (HizliYuklenir(anlik)) DuzYukle(anlik); else DuzYavasYukle(anlik); GeriYineleYaz();
        }

        private void DuzYinele()
        {
            if (duzIleri.Count == 0 || duzSimdi == null) return;
            DuzAnlik anlik = duzIleri[duzIleri.Count - 1]; duzIleri.RemoveAt(duzIleri.Count - 1);
            duzGeri.Add(duzSimdi); if (HizliYuklenir(anlik)) DuzYukle(anlik); else DuzYavasYukle(anlik); GeriYineleYaz();
        }

        private bool HizliYuklenir(DuzAnlik a)
        {
            TaramaKaydi k = liste.SeciliKayit; TaramaIcerigi ic = sonIc;
            // The fast path needs the same print object and matching template choice, filter,
            // darkness, cleaning, watermark and content; otherwise the slow reload runs.
            return ReferenceEquals(a.Baski, duzBaski) && a.Kutular != null && k != null && SablonSecimiAyni(a, k.Kimlik)
                && a.Filtre == EtkinFiltre(k) && a.Koyuluk == koyuluk && a.Temizle == TemizleAcik(k) && FiligranAyni(a) && a.IcerikImza == IcerikImzasi(ic != null ? ic.Ogeler : null);
        }

        private bool SablonSecimiAyni(DuzAnlik a, string kimlik)
        {
            bool sablonVar; long no; lock (kayitSablonu) sablonVar = kayitSablonu.TryGetValue(kimlik, out no);
            // Equal when neither has a template, or both do with the same id.
            return sablonVar == a.SablonVar && (!sablonVar || no == a.SablonId);
        }

        private void SablonSecimiYukle(DuzAnlik a, string kimlik)
        {
            lock (kayitSablonu) { if (a.SablonVar) kayitSablonu[kimlik] = a.SablonId; else kayitSablonu.Remove(kimlik); }
        }

        private bool FiligranAyni(DuzAnlik a)
        {
            BaskiFiligran h = a.FiligranAyar, c = panelFiligran;
            // Snapshots without stored settings compare only the on/off state; null texts count as
            // empty.
            if (h == null) return a.Filigran == c.Acik;
            return h.Acik == c.Acik && (h.Yazi ?? "") == (c.Yazi ?? "") && h.Saydam == c.Saydam && h.Aci == c.Aci && (h.Boyut ?? "") == (c.Boyut ?? "");
        }
    }
}
