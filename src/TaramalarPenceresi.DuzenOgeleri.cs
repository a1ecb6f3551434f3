/*
 * Edits a print layout in this form: it adds and removes text stamps, sets per-item colour
 * filters, takes items out of the print and puts them back, moves the selection with arrow keys,
 * reorders pages and handles dragging between pages. Most edits follow one pattern: take a
 * signature with DuzImza, change the boxes, the text list or the per-record tables, then pass that
 * signature to DuzBitir. Per-record filter and removed-item tables are dictionaries keyed by
 * record id, and every access goes through a lock on kayitOgeFiltreleri. Arrow-key moves are
 * collected into one run that DuzOkBitir closes, either from a timer or when the key is released.
 * Printable-area margins are found on a background task and cached by printer name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace SeldeTor
{
    internal sealed partial class TaramalarPenceresi : Form
    {
        // ---- Düzenleme: baskı yazısı ekleme/kaldırma ----

        private void DuzYaziEkleKur()
        {
            // The menu is cleared and rebuilt on every call, and one timestamp `an` is used for
            // all labels so that stamped entries show the same moment.
            duzYaziEkleMenu.DropDownItems.Clear();
            DateTime an = DateTime.Now;
            // A null list counts as empty, so the menu then holds only the "New text…" item.
            var kayitli = ayarlar.HazirYazilar ?? new List<HazirYazi>();
            foreach (var hy in kayitli)
            {
                // Null entries and texts that fail YeniYaziGecerli are skipped here but stay in
                // the settings list.
                if (hy == null || !YaziFiligranHesap.YeniYaziGecerli(hy.Metin)) continue;
                var m = new ToolStripMenuItem(YaziFiligranHesap.GorunenMetin(hy.Metin, hy.Damga, an));
                m.ForeColor = Tasarim.TX;
                if (hy.Damga) m.Font = Tasarim.Metin(9.5f, true);
                // Each iteration captures its own `hy`, so each item inserts its own text and
                // stamp flag.
                m.Click += delegate { DuzYaziEkle(hy.Metin, hy.Damga); };
                duzYaziEkleMenu.DropDownItems.Add(m);
            }
            // The separator is added only when at least one saved text was listed, so an empty
            // list shows no leading separator.
            if (duzYaziEkleMenu.DropDownItems.Count > 0) duzYaziEkleMenu.DropDownItems.Add(new ToolStripSeparator());
            var yeniMenu = new ToolStripMenuItem("Yeni yazı…");
            yeniMenu.ForeColor = Tasarim.TX;
            yeniMenu.Click += delegate { DuzYeniYazi(); };
            duzYaziEkleMenu.DropDownItems.Add(yeniMenu);
        }

        private void DuzYaziEkle(string metin, bool damga)
        {
            // The text needs an open editor, a page picked from the context menu (duzMenuSayfa >=
            // 0) and valid text.
            if (!DuzenlemeAcik() || duzMenuSayfa < 0 || !YaziFiligranHesap.YeniYaziGecerli(metin)) return;
            var gorunur = DuzYazilari();
            // When the visible texts already reach Baski.EnCokYazi, a warning is shown and nothing
            // is added.
            if (gorunur != null && gorunur.Count >= Baski.EnCokYazi)
            {
                Durum(YaziDoluMetni, Tasarim.WA);
                return;
            }
            // The signature is taken before any change so that DuzBitir can compare the state
            // before and after the edit.
            string once = DuzImza();
            // The text is trimmed and created at 0,0 so it can be measured before it is placed.
            var yeni = YaziFiligranHesap.Yazi(Baski.PhpTrim(metin), damga, 0, 0);
            double g, h;
            YaziFiligranHesap.Olcu(yeni, DateTime.Now, out g, out h);
            double x, y;
            // This centres the text on the menu point. For example, menu point (100, 50) and size
            // 40×10 give a top-left of (80, 45), which Surukle then turns into the stored position
            // with a zero offset.
            YaziFiligranHesap.Surukle(duzMenuMm.X - g / 2, duzMenuMm.Y - h / 2, 0, 0, g, h, out x, out y);
            yeni.X = x;
            yeni.Y = y;
            // The text goes into the saved list, not the visible list from DuzYazilari. Its new
            // index becomes the selection and the box selection is cleared.
            var kayitlilar = DuzKayitYazilari();
            kayitlilar.Add(yeni);
            duzYazi = kayitlilar.Count - 1;
            duzSecili = null;
            duzSayfa = duzMenuSayfa;
            BaskiDegisti();
            DuzBitir(once);
            // The margin check runs after the edit is finished, so any warning refers to the
            // placed text.
            DuzKenarDenetle(null, duzYazi);
        }

        private void DuzYeniYazi()
        {
            if (!DuzenlemeAcik()) return;
            string metin;
            bool damga;
            using (var pencere = new YeniYaziPenceresi())
            {
                // Cancelling the dialog leaves the settings and the page untouched.
                if (pencere.ShowDialog(this) != DialogResult.OK) return;
                metin = pencere.Metin;
                damga = pencere.Damga;
            }
            // Invalid text is neither saved as a preset nor placed.
            if (!YaziFiligranHesap.YeniYaziGecerli(metin)) return;
            var kayitli = ayarlar.HazirYazilar;
            if (kayitli == null) { kayitli = new List<HazirYazi>(); ayarlar.HazirYazilar = kayitli; }
            // The text is saved only while under HazirYaziEnCok and when no entry has the same
            // stamp flag and the same text, compared ordinally after trimming the stored text. For
            // example, a stored " Onay " matches a new "Onay".
            if (kayitli.Count < Ayarlar.HazirYaziEnCok
                && !kayitli.Exists(delegate (HazirYazi v)
                {
                    return v != null && v.Damga == damga
                        && string.Equals((v.Metin ?? "").Trim(), metin, StringComparison.Ordinal);
                }))
            {
                kayitli.Add(new HazirYazi { Metin = metin, Damga = damga });
                // If saving fails, the new entry stays in the in-memory list and the text is still
                // placed.
                try { ayarlar.Kaydet(); } catch (Exception)
                {
                }
            }
            // The text is placed whether or not it was saved as a preset.
            DuzYaziEkle(metin, damga);
        }

        private void DuzYaziKaldir()
        {
            // duzMenuYazi is the text index the context menu was opened on and is checked against
            // the saved list.
            if (!DuzenlemeAcik() || duzMenuYazi < 0) return;
            var kayitlilar = DuzKayitYazilari();
            if (duzMenuYazi >= kayitlilar.Count) return;
            string once = DuzImza();
            kayitlilar.RemoveAt(duzMenuYazi);
            // All three text indexes are reset because the indexes after the removed text shift
            // down by one.
            duzYazi = -1;
            duzMenuYazi = -1;
            duzUzerindeYazi = -1;
            BaskiDegisti();
            DuzBitir(once);
        }

        // ---- Düzenleme: öğe renk filtresi ----

        private static string DuzRenkAdi(string kod)
        {
            // Any code not listed here, including null and "orijinal", gets the label "Orijinal".
            switch (kod)
            {
                case "otomatik": return "Otomatik";
                case "gri": return "Gri";
                case "siyah-beyaz": return "Siyah-beyaz";
                case "fotokopi": return "Fotokopi";
                default: return "Orijinal";
            }
        }

        private int DuzOgeNo(SigdirOge o)
        {
            int no;
            // The item number comes from the current print's OgeNolari map. It is -1 when there is
            // no print or the item is unknown, and callers treat a negative number as "not
            // editable".
            return o != null && duzBaski != null && duzBaski.OgeNolari.TryGetValue(o, out no) ? no : -1;
        }

        private string DuzOgeFiltresi(SigdirOge o)
        {
            // A per-item override for the record being edited comes first. Otherwise the selected
            // record's effective filter is used, or "orijinal" when no record is selected.
            int no = DuzOgeNo(o);
            string kod = null;
            Dictionary<int, string> tablo;
            lock (kayitOgeFiltreleri)
            {
                if (no >= 0 && duzKimlik != null && kayitOgeFiltreleri.TryGetValue(duzKimlik, out tablo))
                    tablo.TryGetValue(no, out kod);
            }
            if (!string.IsNullOrEmpty(kod)) return kod;
            TaramaKaydi k = liste.SeciliKayit;
            return k == null ? "orijinal" : EtkinFiltre(k);
        }

        private void DuzRenkSec(string kod)
        {
            YerlesimKutusu k = duzSecili;
            TaramaKaydi k2 = liste.SeciliKayit;
            int no = k != null ? DuzOgeNo(k.Oge) : -1;
            // The change needs an open editor, a selected box whose item has a number and a
            // selected record in the list.
            if (!DuzenlemeAcik() || no < 0 || k2 == null) return;
            // Picking the filter already in effect does nothing, so the record is not marked dirty
            // and nothing is prepared again.
            if (DuzOgeFiltresi(k.Oge) == kod) return;
            // A pending arrow-key run is closed first so it is recorded before the model is
            // released.
            DuzOkBitir();
            lock (kayitOgeFiltreleri)
            {
                Dictionary<int, string> tablo;
                if (!kayitOgeFiltreleri.TryGetValue(k2.Kimlik, out tablo))
                {
                    tablo = new Dictionary<int, string>();
                    kayitOgeFiltreleri[k2.Kimlik] = tablo;
                }
                // The record is marked dirty under the same lock as the table write.
                DuzenKirli(k2.Kimlik);
                tablo[no] = kod;
            }
            // A colour change needs the model prepared again. duzSecilecekNo and
            // duzSecilecekKimlik remember the item so DuzModelEk can select it again, and
            // hazirKimlik is cleared before HazirlikIste is called.
            DuzModelBirak();
            DuzenlemeDugmeleri();
            duzSecilecekNo = no;
            duzSecilecekKimlik = k2.Kimlik;
            hazirKimlik = null;
            HazirlikIste();
        }

        // ---- Düzenleme: baskıya seçilmemiş öğeler (çıkarılan) ----

        // Kaydın öğe filtrelerinin ve çıkarılan öğelerinin anlık kopyası
        private void DuzOgeAyarlari(string kimlik,
            out Dictionary<int, string> filtreler, out HashSet<int> cikarilan)
        {
            // A null output means the record has no overrides or no removed items. Empty tables
            // are also reported as null.
            filtreler = null;
            cikarilan = null;
            // The copies are made under the lock so callers can read them afterwards without
            // holding it.
            lock (kayitOgeFiltreleri)
            {
                Dictionary<int, string> tablo;
                if (kayitOgeFiltreleri.TryGetValue(kimlik, out tablo) && tablo.Count > 0)
                    filtreler = new Dictionary<int, string>(tablo);
                HashSet<int> cik;
                if (kayitCikarilan.TryGetValue(kimlik, out cik) && cik.Count > 0)
                    cikarilan = new HashSet<int>(cik);
            }
        }

        private HashSet<int> DuzCikarilanKumesi()
        {
            HashSet<int> cik;
            lock (kayitOgeFiltreleri)
            {
                // This never returns null: with no record, or no entry for it, a new empty set is
                // returned.
                return duzKimlik != null && kayitCikarilan.TryGetValue(duzKimlik, out cik)
                    ? new HashSet<int>(cik) : new HashSet<int>();
            }
        }

        private void DuzCikarilanYaz(int no, bool cikar)
        {
            // The set for duzKimlik is created when needed and removed once it is empty, so a
            // missing entry means nothing is removed.
            lock (kayitOgeFiltreleri)
            {
                HashSet<int> cik;
                if (!kayitCikarilan.TryGetValue(duzKimlik, out cik))
                {
                    cik = new HashSet<int>();
                    kayitCikarilan[duzKimlik] = cik;
                }
                if (cikar) cik.Add(no); else cik.Remove(no);
                DuzenKirli(duzKimlik);
                if (cik.Count == 0) kayitCikarilan.Remove(duzKimlik);
            }
        }

        private void DuzBaskidanCikar()
        {
            YerlesimKutusu k = duzSecili;
            // This needs a selected box with an item and at least one placed item.
            if (!DuzenlemeAcik() || k == null || k.Oge == null
                || duzOgeler == null || duzOgeler.Count == 0) return;
            SigdirOge o = k.Oge;
            int no = DuzOgeNo(o);
            if (no < 0) return;
            string once = DuzImza();
            // geri alınınca öğe aynı kutulara dönebilsin
            duzCikanKutular[o] = DuzKutuKopyasi(duzKutular.FindAll(delegate (YerlesimKutusu x)
            { return x.Oge == o; }));
            // An item can occupy several boxes, so all of them are removed. Their copies were
            // saved just before in duzCikanKutular.
            duzKutular.RemoveAll(delegate (YerlesimKutusu x) { return x.Oge == o; });
            duzOgeler.Remove(o);
            // The item goes into the print's Cikarilan set and its number into the record's
            // removed table, which keeps the two in step.
            duzBaski.Cikarilan.Add(o);
            DuzCikarilanYaz(no, true);
            duzSecili = null;
            duzUzerinde = null;
            DuzBitir(once);
            // The side panel is rebuilt after DuzBitir so the new "outside print" row appears.
            DuzCikarilanSatirlari();
            DuzBelgeDenetle();
        }

        private void DuzBaskiyaEkle(SigdirOge o)
        {
            // Only items currently in Cikarilan can be added back.
            if (!DuzenlemeOlur() || o == null || !duzBaski.Cikarilan.Contains(o)) return;
            DuzOkBitir();
            int no = DuzOgeNo(o);
            string once = DuzImza();
            List<YerlesimKutusu> kutu;
            // Saved boxes are reused only if they exist, are not empty and every one lies on a
            // page that still exists. Otherwise a new layout is made.
            if (!duzCikanKutular.TryGetValue(o, out kutu) || kutu.Count == 0
                || kutu.Exists(delegate (YerlesimKutusu x) { return x.Sayfa < 0 || x.Sayfa >= duzSayfaSayisi; }))
            {
                // The item is laid out alone and centred, and its boxes are moved after the
                // existing pages. For example, with 3 pages a box on page 0 goes to page 3. With
                // no boxes at all, the offset is 0.
                SigdirSonuc tek = Sigdir.Yerlestir(new List<SigdirOge> { o }, duzDuzen);
                Sigdir.Ortala(tek, duzDuzen);
                kutu = YerlesimHesap.Kutular(tek);
                int kaydir = duzKutular.Count == 0 ? 0 : duzSayfaSayisi;
                foreach (YerlesimKutusu bk in kutu) bk.Sayfa += kaydir;
            }
            else kutu = DuzKutuKopyasi(kutu);
            duzCikanKutular.Remove(o);
            duzBaski.Cikarilan.Remove(o);
            duzOgeler.Add(o);
            // The item list is sorted by item number so the item returns to its original order.
            duzOgeler.Sort(delegate (SigdirOge a, SigdirOge b) { return DuzOgeNo(a).CompareTo(DuzOgeNo(b)); });
            duzKutular.AddRange(kutu);
            // The page count is recomputed from the boxes so it covers any appended pages.
            duzSayfaSayisi = YerlesimHesap.SayfaSayisi(duzKutular, duzSayfaSayisi);
            DuzCikarilanYaz(no, false);
            // The first restored box is selected, and its page becomes current and is shown in the
            // viewer.
            duzSecili = kutu.Count > 0 ? kutu[0] : null;
            duzYazi = -1;
            if (duzSecili != null) duzSayfa = duzSecili.Sayfa;
            DuzSayfalariYenile();
            DuzBitir(once);
            DuzCikarilanSatirlari();
            if (duzSecili != null) goruntuleyici.SayfayaGit(duzSecili.Sayfa);
            DuzBelgeDenetle();
        }

        // Anlıktan öğe listesini ve çıkarılan öğeleri geri yükler.
        private void DuzCikarilanYukle(DuzAnlik a)
        {
            // The item list is replaced only when the snapshot has one. A null removed set means
            // nothing is removed.
            if (a.Ogeler != null) duzOgeler = new List<SigdirOge>(a.Ogeler);
            HashSet<int> cikti = a.Cikarilan ?? new HashSet<int>();
            lock (kayitOgeFiltreleri)
            {
                // The record table is rebuilt from the numbers. The print's Cikarilan set is then
                // rebuilt by a reverse lookup through OgeNolari.
                if (cikti.Count == 0) kayitCikarilan.Remove(duzKimlik);
                else kayitCikarilan[duzKimlik] = new HashSet<int>(cikti);
                DuzenKirli(duzKimlik);
            }
            if (duzBaski != null)
            {
                duzBaski.Cikarilan.Clear();
                foreach (var kv in duzBaski.OgeNolari)
                {
                    if (cikti.Contains(kv.Value)) duzBaski.Cikarilan.Add(kv.Key);
                }
            }
            DuzCikarilanSatirlari();
        }

        // Baskıdan çıkarılan öğelerin satırlarını sağ panelde kurar.
        private void DuzCikarilanSatirlari()
        {
            if (sag == null) return;
            // With no editing model and BayatGosteriliyor true, the panel is left as it is.
            if (duzKutular == null && BayatGosteriliyor()) return;
            var rows = new List<SigdirOge>();
            // Rows are listed only when a model exists and the edited print is the one displayed.
            // Otherwise the empty list clears the rows.
            if (duzKutular != null && duzBaski != null && duzBaski == baski)
                rows.AddRange(duzBaski.Cikarilan);
            rows.Sort(delegate (SigdirOge a, SigdirOge b)
            { return DuzOgeNo(a).CompareTo(DuzOgeNo(b)); });
            // The signature is the record id plus the item numbers, for example "abc|2|5". An
            // unchanged signature skips disposing and recreating the controls.
            var imza = new System.Text.StringBuilder(duzKimlik ?? "");
            foreach (var r in rows) imza.Append('|').Append(DuzOgeNo(r));
            if (imza.ToString() == duzCikarilanImza) return;
            duzCikarilanImza = imza.ToString();
            foreach (Control c in duzCikarilanDenetimleri) { sag.Controls.Remove(c); c.Dispose(); }
            duzCikarilanDenetimleri.Clear();
            string ad;
            foreach (var r in rows)
            {
                // The row name comes from OgeAdlari, then from the item's Ad, then falls back to
                // empty.
                if (!duzBaski.OgeAdlari.TryGetValue(r, out ad)) ad = r.Ad ?? "";
                var etiket = Etiket(BaskiDisiMetni + ad, 9, Tasarim.WA, false);
                etiket.AutoSize = false;
                etiket.AutoEllipsis = true;
                etiket.TextAlign = ContentAlignment.MiddleLeft;
                var geriAl = Dugme(CopGeriAlMetni, DugmeBicimi.Baglanti);
                geriAl.AccessibleName = "Baskıya geri al: " + ad;
                // Each button captures its own `r`, so it restores its own item.
                geriAl.Click += delegate { DuzBaskiyaEkle(r); };
                sag.Controls.Add(etiket);
                sag.Controls.Add(geriAl);
                // Controls are stored in pairs, label then button. DuzCikarilanYerlesim reads them
                // two at a time.
                duzCikarilanDenetimleri.Add(etiket);
                duzCikarilanDenetimleri.Add(geriAl);
            }
            SagYerlesim();
        }

        // Çıkarılanlar bölümünü yerleştirir; bölümün altındaki y konumunu döndürür.
        private int DuzCikarilanYerlesim(int x, int w, int y)
        {
            // The loop steps by two, so a trailing unpaired control would be skipped.
            for (int i = 0; i + 1 < duzCikarilanDenetimleri.Count; i += 2)
            {
                Control etiket = duzCikarilanDenetimleri[i], geriAl = duzCikarilanDenetimleri[i + 1];
                // The button width is the text width plus SbKenar, capped at half of w, and the
                // label takes the rest less a 6 px gap, at least 10. For example, w=300 and a
                // button width of 100 put the button at x+200 and make the label 194 wide.
                int bw = Math.Min(w / 2,
                    TextRenderer.MeasureText(geriAl.Text, geriAl.Font).Width + SbKenar);
                geriAl.Bounds = new Rectangle(x + w - bw, y, bw, 24);
                etiket.Bounds = new Rectangle(x, y, Math.Max(10, w - bw - 6), 24);
                y += SbLejantH;
            }
            // The 6 px bottom gap is added only when there are rows.
            return duzCikarilanDenetimleri.Count > 0 ? y + 6 : y;
        }

        // Düzenleme modeli yerleşince seçili öğeyi geri kur, cetveli ve çıkarılanları güncelle.
        private void DuzModelEk()
        {
            // Page reordering is on while a model is present; DuzModelEkBirak turns it off.
            goruntuleyici.SayfaSiralanabilir = true;
            // An item is selected again only if the remembered number belongs to the record now
            // being edited. The first box with that number wins.
            if (duzSecilecekNo >= 0 && duzSecilecekKimlik == duzKimlik)
            {
                foreach (YerlesimKutusu k in duzKutular)
                {
                    if (DuzOgeNo(k.Oge) == duzSecilecekNo)
                    {
                        duzSecili = k;
                        duzSayfa = k.Sayfa;
                        break;
                    }
                }
            }
            // The pending reselection is used up whether or not a box matched.
            duzSecilecekNo = -1;
            duzSecilecekKimlik = null;
            // Saved box copies refer to the old model, so they are dropped.
            duzCikanKutular.Clear();
            DuzCetvel();
            DuzCikarilanSatirlari();
        }

        private void DuzModelEkBirak()
        {
            // The pending arrow run is dropped without calling DuzOkBitir, so it is not recorded.
            if (duzOkSaat != null) duzOkSaat.Stop();
            duzOkVar = false;
            duzMenuYazi = -1;
            duzMenuSayfa = -1;
            duzCikanKutular.Clear();
            // Without a viewer, only the editing state is reset.
            if (goruntuleyici == null) return;
            goruntuleyici.SayfaSiralanabilir = false;
            goruntuleyici.CetvelVurgu(-1, null);
            DuzCikarilanSatirlari();
        }

        // Seçili kutunun ya da yazının alanını cetvelde vurgular; seçim yoksa vurguyu kaldırır.
        private void DuzCetvel()
        {
            if (goruntuleyici == null) return;
            RectangleF alan;
            int sayfa = DuzSeciliAlan(out alan);
            // A null area is passed when nothing is selected, which removes the highlight.
            goruntuleyici.CetvelVurgu(sayfa, sayfa < 0 ? (RectangleF?)null : alan);
        }

        // Seçili kutunun/yazının alanını verir ve sayfasını döndürür; seçim yoksa -1.
        private int DuzSeciliAlan(out RectangleF r)
        {
            r = RectangleF.Empty;
            YerlesimKutusu k = duzSecili;
            // A box selection takes precedence over a text. With a multi-selection, the area of
            // the whole group is used.
            if (duzKutular != null && k != null)
            {
                r = DuzCokluVar ? DuzGrupAlani(duzCoklu) : DuzKutuAlani(k);
                return k.Sayfa;
            }
            if (duzYazi >= 0 && duzKutular != null && DuzYaziAlani(duzYazi, out r))
                return duzSayfa < 0 ? 0 : duzSayfa;
            return -1;
        }

        private bool DuzYaziAlani(int yazi, out RectangleF r)
        {
            r = RectangleF.Empty;
            var yazilar = yazi >= 0 ? DuzYazilari() : null;
            if (yazilar == null || yazi >= yazilar.Count || yazilar[yazi] == null) return false;
            double x, y, w, h;
            // The bounds are measured at the current time, since the displayed text can depend on
            // it.
            YaziFiligranHesap.Kutu(yazilar[yazi], DateTime.Now, out x, out y, out w, out h);
            r = new RectangleF((float)x, (float)y, (float)w, (float)h);
            return true;
        }

        private static RectangleF DuzKutuAlani(YerlesimKutusu k)
        {
            // This gives the axis-aligned bounds of the rotated box. For example, G=40 and H=20 at
            // 90° give w=10 and hh=20, a 20×40 box around the centre.
            double a = k.Aci * Math.PI / 180, ca = Math.Abs(Math.Cos(a)), sa = Math.Abs(Math.Sin(a));
            double w = (k.G * ca + k.H * sa) / 2, hh = (k.G * sa + k.H * ca) / 2;
            return new RectangleF((float)(k.OrtaX - w), (float)(k.OrtaY - hh), (float)(2 * w), (float)(2 * hh));
        }

        // Öğe/yazı basılabilir alanın dışına taşıyorsa uyar
        private void DuzKenarDenetle(YerlesimKutusu k, int yazi)
        {
            // With no printable area known, no check is made.
            RectangleF? kal = duzYazdirmaKenari;
            if (kal == null) return;
            RectangleF r;
            // A box is checked if one is given; otherwise the text index is used, and an invalid
            // index ends the check.
            if (k != null) r = DuzKutuAlani(k);
            else if (!DuzYaziAlani(yazi, out r)) return;
            RectangleF s = kal.Value;
            const float yuvarlama = 0.05f;           // yuvarlama payı
            // Each edge gets a 0.05 tolerance, so rounding does not trigger the warning.
            if (r.Left < s.Left - yuvarlama || r.Top < s.Top - yuvarlama
                || r.Right > s.Right + yuvarlama || r.Bottom > s.Bottom + yuvarlama)
                Durum(KenarTasiyorMetni, Tasarim.WA);
        }

        // Seçili yazıcının basılabilir alanını arka planda bulur ve yazıcı adına göre önbellekte tutar.
        private void YazdirmaKenariEsle(string yazici)
        {
            string ad = yazici ?? "";
            // A null printer maps to the "" key. A repeated call for the same printer returns at
            // once.
            if (duzKenarHesaplandi && ad == duzKenarYazici) return;
            // The flags are set before the lookup so that repeated calls do not start duplicate
            // tasks.
            duzKenarHesaplandi = true;
            duzKenarYazici = ad;
            RectangleF? bulunan;
            // A cache hit is applied right away without a task.
            if (duzKenarOnbellek.TryGetValue(ad, out bulunan)) { DuzKenarUygula(bulunan); return; }
            Task.Run(delegate ()
            {
                // The area is computed off the UI thread. The result, null included, is cached in
                // the Don callback and applied only if the printer is still current and the form
                // is not closed.
                RectangleF? alan = KopyaYazdirma.BasilabilirAlan(yazici);
                Don(delegate ()
                {
                    duzKenarOnbellek[ad] = alan;
                    if (ad == duzKenarYazici && !kapandi) DuzKenarUygula(alan);
                }, delegate () { });
            });
        }

        private void DuzKenarUygula(RectangleF? r)
        {
            duzYazdirmaKenari = r;
            // The area is stored and also passed to the viewer, if there is one.
            if (goruntuleyici != null) goruntuleyici.YazdirmaKenari = r;
        }

        // Ok tuşlarıyla seçili kutuyu ya da yazıyı kaydırır (Shift ile ayrı adım);
        // art arda basışlar tek geri alma adımı olarak işlenir.
        private bool DuzOkTusu(Keys tus)
        {
            Keys anahtar = tus & Keys.KeyCode, degistirici = tus & Keys.Modifiers;
            if (anahtar != Keys.Left && anahtar != Keys.Right
                && anahtar != Keys.Up && anahtar != Keys.Down) return false;
            // Only plain or Shift-modified arrows are handled. Other combinations return false so
            // other handlers can take them.
            if (degistirici != Keys.None && degistirici != Keys.Shift) return false;
            if (duzSecili == null && duzYazi < 0) return false;
            // For example, Shift+Left gives dx=-10 and dy=0.
            double adim = degistirici == Keys.Shift ? 10 : 1;
            double dx = anahtar == Keys.Right ? adim : (anahtar == Keys.Left ? -adim : 0);
            double dy = anahtar == Keys.Down ? adim : (anahtar == Keys.Up ? -adim : 0);
            // The first press of a run records the signature and whether the run moves a text.
            // Later presses in the same run reuse these values.
            if (!duzOkVar) { duzOkVar = true; duzOkOnce = DuzImza(); duzOkYazi = duzSecili == null; }
            YerlesimKutusu k = duzSecili;
            if (k != null)
            {
                if (DuzCokluVar)
                {
                    // A group moves together and is then limited as a group; a single box is
                    // limited with Kistir.
                    foreach (YerlesimKutusu g in duzCoklu) { g.X += dx; g.Y += dy; }
                    DuzGrupKistir(duzCoklu);
                }
                else { k.X += dx; k.Y += dy; YerlesimHesap.Kistir(k); }
                duzSonuc = YerlesimHesap.Sonuc(duzKutular);
                DuzUygula();
                DuzCetvel();
                goruntuleyici.Gecersiz();
            }
            else
            {
                var yazilar = DuzYazilari();
                // An invalid text index still consumes the key, but nothing moves.
                if (yazilar == null || duzYazi >= yazilar.Count || yazilar[duzYazi] == null) return true;
                double g0, h0;
                YaziFiligranHesap.Olcu(yazilar[duzYazi], DateTime.Now, out g0, out h0);
                double x, y;
                // The position is computed from the visible list but written into the saved list
                // at the same index.
                YaziFiligranHesap.Surukle(yazilar[duzYazi].X, yazilar[duzYazi].Y, dx, dy, g0, h0,
                    out x, out y);
                var y2 = DuzKayitYazilari()[duzYazi];
                y2.X = x;
                y2.Y = y;
                KatmanYenile(liste.SeciliKayit);
                DuzCetvel();
            }
            // The timer is created once and then reused.
            if (duzOkSaat == null)
            {
                duzOkSaat = new System.Windows.Forms.Timer();
                duzOkSaat.Interval = OkSessizMs;
                duzOkSaat.Tick += delegate { DuzOkBitir(); };
            }
            // Restarting the timer means it fires OkSessizMs after the last press.
            duzOkSaat.Stop();
            duzOkSaat.Start();
            return true;
        }

        // Ok tuşlarıyla yapılan kaydırmayı tek geri alma adımı olarak işler.
        private void DuzOkBitir()
        {
            if (duzOkSaat != null) duzOkSaat.Stop();
            if (!duzOkVar) return;
            duzOkVar = false;
            // No step is recorded when editing is not possible or the signature is unchanged.
            if (!DuzenlemeOlur() || DuzImza() == duzOkOnce) return;
            // Text moves need BaskiDegisti, as text insertion does; box moves do not call it.
            if (duzOkYazi) BaskiDegisti();
            DuzIsle();
            DuzenlemeDugmeleri();
            // The margin check runs once, at the end of the run.
            DuzKenarDenetle(duzOkYazi ? null : duzSecili, duzOkYazi ? duzYazi : -1);
        }

        // Ok tuşu bırakılınca bekleyen kaydırma zamanlayıcı beklenmeden işlenir
        protected override bool ProcessKeyPreview(ref Message m)
        {
            // 0x101 and 0x105 are WM_KEYUP and WM_SYSKEYUP. They are checked only while a run is
            // pending.
            if (duzOkVar && (m.Msg == 0x101 || m.Msg == 0x105))
            {
                // The low 16 bits of WParam hold the virtual key code.
                Keys tus = (Keys)(((long)m.WParam) & 0xFFFF);
                if (tus == Keys.Left || tus == Keys.Right || tus == Keys.Up || tus == Keys.Down)
                    DuzOkBitir();
            }
            // The message is always passed on after the check.
            return base.ProcessKeyPreview(ref m);
        }

        // ---- Düzenleme: sayfa sırasını değiştirme ----

        private void DuzSayfaSirasi(int eski, int yeni)
        {
            if (!DuzenlemeOlur() || eski == yeni || eski < 0 || yeni < 0
                || eski >= duzSayfaSayisi || yeni >= duzSayfaSayisi) return;
            DuzOkBitir();
            string once = DuzImza();
            // The new order removes eski and inserts it at yeni, and eslem maps each old page to
            // its new index. For example, 4 pages with eski=0 and yeni=2 give sira [1,2,0,3], so
            // old page 0 becomes page 2.
            var sira = new List<int>();
            for (int i = 0; i < duzSayfaSayisi; i++) sira.Add(i);
            sira.RemoveAt(eski);
            sira.Insert(yeni, eski);
            int[] eslem = new int[duzSayfaSayisi];
            for (int i = 0; i < sira.Count; i++) eslem[sira[i]] = i;
            foreach (YerlesimKutusu k in duzKutular)
            {
                // Boxes whose page is out of range keep their page unchanged.
                if (k.Sayfa >= 0 && k.Sayfa < eslem.Length) k.Sayfa = eslem[k.Sayfa];
            }
            // The current page follows its page to the new position.
            if (duzSayfa >= 0 && duzSayfa < eslem.Length) duzSayfa = eslem[duzSayfa];
            DuzBitir(once);
            goruntuleyici.SayfayaGit(yeni);
        }

        // ---- Düzenleme: sayfalar arası sürükleme ----

        // İki sayfa görünümünde imlecin altındaki sayfa, aksi hâlde kutunun ortasına
        // göre hedef sayfa
        private int DuzHedefSayfa(YerlesimKutusu k, Point p)
        {
            if (goruntuleyici.IkiSayfa && duzSayfaSayisi > 1)
            {
                int h = goruntuleyici.NoktadakiSayfa(p);
                // In two-page view the page under the cursor is used; off any page, the box keeps
                // its page.
                return h < 0 || h >= duzSayfaSayisi ? k.Sayfa : h;
            }
            // Otherwise the target page comes from the box centre through DuzEsikliOrta and
            // HedefSayfa.
            return YerlesimHesap.HedefSayfa(DuzEsikliOrta(k), k.Sayfa, duzSayfaSayisi);
        }

        // Sürükleme başındaki konumu saklar; sayfa küçük resminin üstüne gelince
        // buraya dönülür
        private void DuzBasKaydet(YerlesimKutusu k)
        {
            // Only one box is remembered, and DuzBasaDon restores only that box.
            duzBasKutu = k;
            duzBasX = k.X;
            duzBasY = k.Y;
            duzBasSayfa = k.Sayfa;
            duzBasOlcek = k.Olcek;
            duzBasAci = k.Aci;
        }

        private void DuzBasaDon(YerlesimKutusu k)
        {
            if (k == null || k != duzBasKutu) return;
            k.X = duzBasX;
            k.Y = duzBasY;
            k.Sayfa = duzBasSayfa;
            k.Olcek = duzBasOlcek;
            k.Aci = duzBasAci;
            // The current page is also reset to the starting page.
            duzSayfa = duzBasSayfa;
        }

        // İmleç bir sayfa küçük resminin üstündeyse onu hedef olarak vurgular ve kutuyu
        // başlangıç konumuna döndürür; değilse false
        private bool DuzKucukResimUstunde(YerlesimKutusu k, Point p)
        {
            int no = goruntuleyici.NoktadakiKucukResim(p);
            // When the cursor is not over a thumbnail, or the box is not the one remembered, the
            // highlight is cleared and false is returned.
            if (no < 0 || no >= duzSayfaSayisi || k != duzBasKutu)
            {
                goruntuleyici.KucukResimHedef(-1);
                return false;
            }
            // This records whether duzKilX or duzKilY was set before both are reset to NaN and
            // duzEtiket is cleared.
            bool onceydi = !double.IsNaN(duzKilX) || !double.IsNaN(duzKilY);
            duzKilX = duzKilY = double.NaN;
            duzEtiket = null;
            // The thumbnail is highlighted only when it differs from the starting page.
            goruntuleyici.KucukResimHedef(no != duzBasSayfa ? no : -1);
            // The box is restored only if it moved. Otherwise the viewer is repainted only when
            // the reset values had been set.
            if (k.X != duzBasX || k.Y != duzBasY || k.Sayfa != duzBasSayfa)
            {
                DuzBasaDon(k);
                duzSonuc = YerlesimHesap.Sonuc(duzKutular);
                DuzCetvel();
                goruntuleyici.Gecersiz();
            }
            else if (onceydi) goruntuleyici.Invalidate();
            return true;
        }
    }
}
