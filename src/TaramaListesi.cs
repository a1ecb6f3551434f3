/*
 * Draws a vertically scrolling list of scan records. The records are grouped under day headers, or
 * under a single result header while a search is active. Doldur turns the records into a flat row
 * layout whose content-pixel Y and H values are read by painting, hit-testing, scrolling and the
 * inline name editor; Olcule recomputes those positions without rebuilding the rows. Selection is
 * held in three places: an index into the record list, a record outside the list (gizliSecili),
 * and a set of ids for multi-selection with an anchor id for Shift ranges. Mouse input is turned
 * into events, and the host decides what each one does.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace SeldeTor
{
    /// Taramalar ekranının gövdesi — dikey kaydırmalı, günlere ayrılmış düz liste.
    /// Model–Görünüm: bu denetim Oturum'u bilmez; veriyi biçimlendirir, etkileşimi olayla bildirir.
    internal sealed class TaramaListesi : Control
    {
        /// <summary>
        /// Raised by Sec, SecimiKaldir and Doldur. Doldur raises it only when the selected record's
        /// id differs before and after the rebuild.
        /// </summary>
        public event EventHandler SecimDegisti;
        /// <summary>
        /// Raised on a plain left click inside the "Yeniden bas" button, which exists only in
        /// search view and only for records without IsaretlenecekVar.
        /// </summary>
        public event Action<TaramaKaydi> YenidenBas;
        /// <summary>
        /// Raised by a right click on a day header, but not in search view; the point is in screen
        /// coordinates.
        /// </summary>
        public event Action<DateTime, Point> GunMenusuIstendi;
        public event Action<TaramaKaydi, Point> KayitMenusuIstendi;
        public event Action<Point> BosMenuIstendi;
        /// <summary>
        /// Raised by a double click in the top 31 pixels of a card. The host decides whether to
        /// start editing through AdDuzenle.
        /// </summary>
        public event Action<TaramaKaydi> AdDuzenleIstendi;
        /// <summary>
        /// Raised when the inline editor finishes with saving requested, carrying the record
        /// captured when editing began.
        /// </summary>
        public event Action<TaramaKaydi, string> AdVerildi;
        /// <summary>
        /// Raised whenever the multi-selection set may have changed, so the host can refresh
        /// actions that depend on it.
        /// </summary>
        public event EventHandler CokluDegisti;

        /// <summary>
        /// Pixel sizes: day header height, base card height, gap after each card, and the extra
        /// strip added to cards that show printed/PDF badges. DurumBoy is also the scroll
        /// SmallChange and the minimum badge width.
        /// </summary>
        const int BaslikBoy = 34;
        const int SatirBoy = 58;
        const int Ara = 4;
        const int DurumBoy = 20;

        /// <summary>
        /// Centered text shown when there are no records. Arama is read by Doldur to choose search
        /// view, and again during painting for match highlighting.
        /// </summary>
        public string BosMetin;
        public string Arama;
        /// <summary>
        /// When set, Doldur resolves a preserved id that is missing from the list into gizliSecili,
        /// and does not fall back to an index-based selection.
        /// </summary>
        public Func<string, TaramaKaydi> GizliKayitBul;

        private readonly VScrollBar kaydirma;
        /// <summary>
        /// Total content height in pixels, including top and bottom padding; it sets the scrollbar
        /// range.
        /// </summary>
        private int toplam;
        /// <summary>
        /// Flat layout in content coordinates. Header rows have a null Kayit; record rows follow in
        /// list order.
        /// </summary>
        private readonly List<Satir> satirlar = new List<Satir>();
        private readonly List<TaramaKaydi> kayitlar = new List<TaramaKaydi>();
        /// <summary>
        /// Index into kayitlar, or -1 when no listed record is selected.
        /// </summary>
        private int secili = -1;
        /// <summary>
        /// Ids in the multi-selection. While it is empty, the single selection is what gets
        /// highlighted.
        /// </summary>
        private readonly HashSet<string> coklu = new HashSet<string>();
        private bool aramaGorunumu;
        /// <summary>
        /// The row whose reprint button is under the mouse; painting uses it for the hover tint.
        /// </summary>
        private Satir basUstu;
        private TaramaKaydi gizliSecili;
        /// <summary>
        /// Id of the last Ctrl-clicked record, used as the anchor for Shift ranges.
        /// </summary>
        private string capaKimlik;

        public TaramaListesi()
        {
            // Double buffering with full user painting avoids flicker; ResizeRedraw repaints the
            // whole surface whenever the width changes.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true;
            BackColor = Tasarim.BG;
            AccessibleName = "Taramalar";
            kaydirma = new VScrollBar();
            kaydirma.Dock = DockStyle.Right;
            kaydirma.Visible = false;
            kaydirma.SmallChange = DurumBoy;
            // The name editor's bounds depend on Kayma, so it must move along with every scroll.
            kaydirma.ValueChanged += delegate { Invalidate(); AdKutusuYerlestir(); };
            Controls.Add(kaydirma);
        }

        public TaramaKaydi SeciliKayit
        {
            get
            {
                // An out-of-range index falls back to the record outside the list, which may also
                // be null.
                return secili < 0 || secili >= kayitlar.Count ? gizliSecili : kayitlar[secili];
            }
        }

        private string birakmaHedefi;
        private bool yeniBelgeVurgusu;

        /// <summary>
        /// Id of the card to outline as a drop target. The setter repaints only when the value
        /// changes.
        /// </summary>
        public string BirakmaHedefi
        {
            get { return birakmaHedefi; }
            set
            {
                if (value == birakmaHedefi) return;
                birakmaHedefi = value;
                Invalidate();
            }
        }

        /// <summary>
        /// When true, painting draws a dashed "+ Yeni belge" box below the last row.
        /// </summary>
        public bool YeniBelgeVurgusu
        {
            get { return yeniBelgeVurgusu; }
            set
            {
                if (value == yeniBelgeVurgusu) return;
                yeniBelgeVurgusu = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Takes client coordinates and returns the record row under the point. Points on headers
        /// or in gaps return null with bosYer false, while points below the last row set bosYer.
        /// Example: rows end at content Y 500, Kayma 100, p.Y 420 gives y 520, so bosYer is true.
        /// </summary>
        public TaramaKaydi NoktadakiKayit(Point p, out bool bosYer)
        {
            bosYer = false;
            if (p.X < 0 || p.Y < 0 || p.X >= ClientSize.Width || p.Y >= ClientSize.Height) return null;
            int y = p.Y + Kayma, bitis = 0;
            foreach (Satir satir in satirlar)
            {
                if (y >= satir.Y && y < satir.Y + satir.H) return satir.Kayit;
                bitis = Math.Max(bitis, satir.Y + satir.H);
            }
            bosYer = y >= bitis;
            return null;
        }

        /// <summary>
        /// Linear search by id over the listed records only; the record held in gizliSecili does
        /// not count.
        /// </summary>
        public bool SatirdaMi(string kimlik)
        {
            foreach (TaramaKaydi k in kayitlar) if (k.Kimlik == kimlik) return true;
            return false;
        }

        /// <summary>
        /// Returns early when SeciliKayit is null. Otherwise it clears the index, the outside-list
        /// record, the multi-selection and the anchor, then raises both change events.
        /// </summary>
        public void SecimiKaldir()
        {
            if (SeciliKayit == null) return;
            secili = -1;
            gizliSecili = null;
            coklu.Clear();
            capaKimlik = null;
            CokluBildir();
            Invalidate();
            if (SecimDegisti != null) SecimDegisti(this, EventArgs.Empty);
        }

        /// Yeniden oluşturma. Gün başlıkları burada üretilir:
        /// Bugün/Dün, ondan öncesi tam tarih.
        public void Doldur(List<TaramaKaydi> yeni, string korunacak)
        {
            // The previous id is captured so the event at the end fires only on a real change of
            // selection.
            string onceki = SeciliKayit != null ? SeciliKayit.Kimlik : null;
            // The old index is kept as a position fallback when the preserved id is not found.
            int eski = secili;
            kayitlar.Clear();
            kayitlar.AddRange(yeni);
            satirlar.Clear();
            // Today's date is taken once, so every header in one rebuild uses the same day
            // boundary.
            DateTime bugun = DateTime.Now.Date;
            DateTime aktif = DateTime.MinValue;
            int y = Ara * 2;
            aramaGorunumu = !string.IsNullOrEmpty(Arama);
            basUstu = null;
            // Search view uses one count header instead of day headers.
            if (aramaGorunumu)
            {
                Satir baslik = new Satir();
                baslik.Baslik = TaramaArama.AramaBasligi(kayitlar.Count);
                baslik.Y = y;
                baslik.H = BaslikBoy;
                satirlar.Add(baslik);
                y += BaslikBoy;
            }
            foreach (TaramaKaydi k in kayitlar)
            {
                DateTime zaman = Yerel(k.Zaman);
                // A new header is started whenever the local date differs from the previous
                // record's, so the records must arrive grouped by day. Dates 5, 5, 4 give two
                // headers, but 5, 4, 5 would give three. The Count check makes sure the first
                // record always gets a header.
                if (!aramaGorunumu && (satirlar.Count == 0 || aktif != zaman.Date))
                {
                    aktif = zaman.Date;
                    Satir gun = new Satir();
                    gun.Baslik = GunBasligi(aktif, bugun);
                    gun.Gun = aktif;
                    gun.Y = y;
                    gun.H = BaslikBoy;
                    satirlar.Add(gun);
                    y += BaslikBoy;
                }
                Satir satir = new Satir();
                satir.Kayit = k;
                satir.Y = y;
                satir.H = SatirBoyu(k);
                satirlar.Add(satir);
                // Example without search: header at 8 with height 34, then one record with a PDF
                // badge at 42 with height 78 gives y 124 and toplam 132.
                y += satir.H + Ara;
            }
            toplam = y + Ara * 2;
            int i = -1;
            if (korunacak != null)
            {
                for (int j = 0; j < kayitlar.Count; j++)
                    if (kayitlar[j].Kimlik == korunacak) { i = j; break; }
            }
            gizliSecili = null;
            // If GizliKayitBul is set, a preserved id that is missing is looked up outside the
            // list and the index stays -1. If it is not set, the old index is clamped into range:
            // eski 7 with 5 records gives 4, and eski -1 gives 0.
            if (GizliKayitBul != null)
            {
                if (i < 0 && korunacak != null) gizliSecili = GizliKayitBul(korunacak);
            }
            else if (i < 0 && kayitlar.Count > 0)
                i = Math.Min(Math.Max(eski, 0), kayitlar.Count - 1);
            secili = i;
            // Drops multi-selected ids that are no longer listed before the scrollbar and painting
            // use the set.
            CokluBuda();
            KaydirmaAyarla();
            // Scrolling to the selection must come after KaydirmaAyarla, which fixes the range and
            // visibility it depends on.
            GorunurYap();
            Invalidate();
            AdKutusuYerlestir();
            string sonraki = SeciliKayit != null ? SeciliKayit.Kimlik : null;
            if (sonraki != onceki && SecimDegisti != null) SecimDegisti(this, EventArgs.Empty);
        }

        /// <summary>
        /// Moves the selection by d rows, clamped to the list, and starts at the first row when
        /// nothing is selected. Example: secili 2 with d -5 gives 0. Keyboard movement always
        /// leaves multi-selection.
        /// </summary>
        public void Tasi(int d)
        {
            if (kayitlar.Count == 0) return;
            capaKimlik = null;
            if (coklu.Count > 0)
            {
                coklu.Clear();
                Invalidate();
                CokluBildir();
            }
            Sec(secili < 0 ? 0 : Math.Max(0, Math.Min(kayitlar.Count - 1, secili + d)));
        }

        /// <summary>
        /// Selecting the same index again only scrolls it into view and raises no event.
        /// </summary>
        private void Sec(int i)
        {
            if (i == secili) { GorunurYap(); return; }
            secili = i;
            gizliSecili = null;
            GorunurYap();
            Invalidate();
            if (SecimDegisti != null) SecimDegisti(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns the multi-selected records in list order. When there are none, it returns the
        /// single selection, which may be the record outside the list.
        /// </summary>
        public List<TaramaKaydi> SeciliKayitlar
        {
            get
            {
                List<TaramaKaydi> sonuc = new List<TaramaKaydi>();
                foreach (TaramaKaydi k in kayitlar) if (coklu.Contains(k.Kimlik)) sonuc.Add(k);
                if (sonuc.Count == 0 && SeciliKayit != null) sonuc.Add(SeciliKayit);
                return sonuc;
            }
        }

        /// <summary>
        /// Compares local calendar dates, which matches how the day headers were built.
        /// </summary>
        public List<TaramaKaydi> GunKayitlari(DateTime gun)
        {
            List<TaramaKaydi> sonuc = new List<TaramaKaydi>();
            foreach (TaramaKaydi k in kayitlar)
                if (Yerel(k.Zaman).Date == gun.Date) sonuc.Add(k);
            return sonuc;
        }

        public List<TaramaKaydi> ListedekiKayitlar()
        {
            return new List<TaramaKaydi>(kayitlar);
        }

        /// <summary>
        /// Picks the id to select after the given ids are deleted. A selection that survives is
        /// kept. Otherwise it takes the first survivor after the last deleted index, then the
        /// nearest one before it. Example: with A B C D and B, C deleted, D is chosen; with C, D
        /// deleted, B is chosen.
        /// </summary>
        public string SilinenlerdenSonraki(ICollection<string> silinecek)
        {
            TaramaKaydi secili = SeciliKayit;
            if (secili != null && !silinecek.Contains(secili.Kimlik)) return secili.Kimlik;
            int tepe = -1;
            for (int i = 0; i < kayitlar.Count; i++) if (silinecek.Contains(kayitlar[i].Kimlik)) tepe = i;
            for (int i = tepe + 1; i < kayitlar.Count; i++) if (!silinecek.Contains(kayitlar[i].Kimlik)) return kayitlar[i].Kimlik;
            for (int i = tepe - 1; i >= 0; i--) if (!silinecek.Contains(kayitlar[i].Kimlik)) return kayitlar[i].Kimlik;
            return null;
        }

        /// <summary>
        /// Reports whether the visible highlight changes. A one-element set holding the current
        /// selection looks the same as a plain selection, so no repaint or event happens. The
        /// short-circuit keeps kayitlar[secili] from being read when secili is -1.
        /// </summary>
        public bool CokluKaldir()
        {
            bool degisti = coklu.Count > 1 ||
                (coklu.Count == 1 && (secili < 0 || !coklu.Contains(kayitlar[secili].Kimlik)));
            coklu.Clear();
            capaKimlik = null;
            if (degisti)
            {
                Invalidate();
                CokluBildir();
            }
            return degisti;
        }

        /// <summary>
        /// Plain selection: clears the anchor and any multi-selection, notifying only if a set
        /// existed, then selects.
        /// </summary>
        private void TekSec(int i)
        {
            capaKimlik = null;
            if (coklu.Count > 0)
            {
                coklu.Clear();
                Invalidate();
                CokluBildir();
            }
            Sec(i);
        }

        /// <summary>
        /// Ctrl-click toggle. An empty set is seeded with the current selection so the click
        /// extends it. An id is removed only while more than one remains. Example: with A selected,
        /// Ctrl-B gives {A,B}, Ctrl-B again gives {A}, and Ctrl-A leaves {A}. The single index does
        /// not move.
        /// </summary>
        private void CokluDegistir(int i)
        {
            string kimlik = kayitlar[i].Kimlik;
            if (coklu.Count == 0 && secili >= 0) coklu.Add(kayitlar[secili].Kimlik);
            if (!coklu.Add(kimlik) && coklu.Count > 1) coklu.Remove(kimlik);
            capaKimlik = kimlik;
            Invalidate();
            CokluBildir();
        }

        private void CokluBildir()
        {
            if (CokluDegisti != null)
                CokluDegisti(this, EventArgs.Empty);
        }

        /// <summary>
        /// Shift-click replaces the set with the inclusive index range from the anchor to i. The
        /// anchor is the Ctrl anchor if it is still listed, else the selection, else i. Example:
        /// anchor 1 and click 4 select indices 1 to 4. The anchor does not move, so repeated
        /// Shift-clicks pivot on it.
        /// </summary>
        private void AralikSec(int i)
        {
            int capa = -1;
            if (capaKimlik != null)
                for (int j = 0; j < kayitlar.Count; j++)
                    if (kayitlar[j].Kimlik == capaKimlik) { capa = j; break; }
            if (capa < 0) capa = secili >= 0 ? secili : i;
            coklu.Clear();
            for (int j = Math.Min(capa, i); j <= Math.Max(capa, i); j++)
                coklu.Add(kayitlar[j].Kimlik);
            Invalidate();
            CokluBildir();
        }

        /// <summary>
        /// Intersects the multi-selection with the current list ids, keeping the set instance the
        /// rest of the class holds.
        /// </summary>
        private void CokluBuda()
        {
            if (coklu.Count == 0) return;
            HashSet<string> kalan = new HashSet<string>();
            foreach (TaramaKaydi k in kayitlar)
                if (coklu.Contains(k.Kimlik)) kalan.Add(k.Kimlik);
            coklu.Clear();
            coklu.UnionWith(kalan);
        }

        /// <summary>
        /// Local values pass through unchanged, while both Utc and Unspecified values are treated
        /// as UTC and converted to local time.
        /// </summary>
        internal static DateTime Yerel(DateTime z)
        {
            return z.Kind == DateTimeKind.Local
                ? z
                : DateTime.SpecifyKind(z, DateTimeKind.Utc).ToLocalTime();
        }

        /// <summary>
        /// Both arguments are midnight dates, so equality means the same calendar day. The
        /// invariant culture keeps the dotted format fixed.
        /// </summary>
        private static string GunBasligi(DateTime gun, DateTime bugun)
        {
            string tam = gun.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            if (gun == bugun) return "BUGÜN · " + tam;
            if (gun == bugun.AddDays(-1)) return "DÜN · " + tam;
            return tam;
        }

        private int Kayma { get { return kaydirma.Visible ? kaydirma.Value : 0; } }

        /// <summary>
        /// LargeChange is the viewport height, so the highest reachable value is toplam minus the
        /// viewport. Example: toplam 1000 and height 400 give Maximum 999 and top value 600.
        /// </summary>
        private void KaydirmaAyarla()
        {
            int gorunen = Math.Max(1, ClientSize.Height);
            bool gerek = toplam > gorunen;
            kaydirma.Visible = gerek;
            // A hidden scrollbar is reset to 0, so Kayma and drawing agree.
            if (!gerek) { kaydirma.Value = 0; return; }
            kaydirma.Minimum = 0;
            kaydirma.LargeChange = gorunen;
            kaydirma.Maximum = toplam - 1;
            // Re-clamps the current offset after a resize or a content change shrinks the range.
            KaymaYap(kaydirma.Value);
        }

        /// <summary>
        /// WinForms scrollbars can be set up to Maximum, but only Maximum - LargeChange + 1 shows
        /// the last page correctly, so values are clamped to that.
        /// </summary>
        private void KaymaYap(int v)
        {
            int ust = Math.Max(0, kaydirma.Maximum - kaydirma.LargeChange + 1);
            kaydirma.Value = Math.Max(0, Math.Min(ust, v));
        }

        /// Seçimi görünür alana kaydırır — klavyeyle dolaşırken ekranda kalsın.
        private void GorunurYap()
        {
            if (!kaydirma.Visible || secili < 0) return;
            foreach (Satir satir in satirlar) if (satir.Kayit == kayitlar[secili]) { SatirGorunurYap(satir); return; }
        }

        /// <summary>
        /// Scrolls the least amount needed with an 8-pixel margin. If the row above is a header,
        /// its top is used so the day label stays visible. Example: a row at Y 600 with H 58,
        /// viewport 400 and Kayma 100 has its bottom at 666 &gt; 500, so the offset becomes 266.
        /// </summary>
        private void SatirGorunurYap(Satir s)
        {
            if (!kaydirma.Visible) return;
            int i = satirlar.IndexOf(s), ust = s.Y - Ara * 2;
            if (i > 0 && satirlar[i - 1].Kayit == null) ust = satirlar[i - 1].Y;
            if (ust < Kayma) KaymaYap(ust);
            else if (s.Y + s.H + Ara * 2 > Kayma + ClientSize.Height) KaymaYap(s.Y + s.H + Ara * 2 - ClientSize.Height);
        }

        /// <summary>
        /// Only record rows are matched; a null id gives null, which callers treat as "row gone".
        /// </summary>
        private Satir KayitSatiri(string kimlik)
        {
            if (kimlik == null) return null;
            foreach (Satir satir in satirlar)
                if (satir.Kayit != null && satir.Kayit.Kimlik == kimlik) return satir;
            return null;
        }

        /// <summary>
        /// A card is 58 pixels, or 78 when it shows printed or PDF badges.
        /// </summary>
        private static int SatirBoyu(TaramaKaydi k)
        {
            return SatirBoy + (k.Yazdirildi || k.PdfVar ? DurumBoy : 0);
        }

        /// <summary>
        /// Recomputes positions and record heights in place after record flags change, keeping
        /// header heights and the same stacking rules as Doldur.
        /// </summary>
        public void Olcule()
        {
            int y = Ara * 2;
            foreach (Satir s in satirlar)
            {
                s.Y = y;
                if (s.Kayit == null) y += s.H;
                else { s.H = SatirBoyu(s.Kayit); y += s.H + Ara; }
            }
            toplam = y + Ara * 2;
            KaydirmaAyarla();
            AdKutusuYerlestir();
            Invalidate();
        }

        /// <summary>
        /// At most one inline editor exists; adKayit is the record it edits.
        /// </summary>
        private AdKutusu adKutusu;
        private TaramaKaydi adKayit;

        /// <summary>
        /// Any open editor is finished with saving first, which may raise AdVerildi. Returns false
        /// when the id has no row. The row is scrolled into view before the editor is placed and
        /// focused with its text selected.
        /// </summary>
        public bool AdDuzenle(string kimlik)
        {
            if (adKutusu != null) adKutusu.Bitir(true);
            Satir s = KayitSatiri(kimlik);
            if (s == null) return false;
            SatirGorunurYap(s);
            AdKutusu kutu = new AdKutusu(TaramalarPenceresi.KayitAdi(s.Kayit));
            kutu.Bitti += AdKutusuBitti;
            adKutusu = kutu;
            adKayit = s.Kayit;
            Controls.Add(kutu);
            AdKutusuYerlestir();
            kutu.Focus();
            kutu.SelectAll();
            return true;
        }

        /// <summary>
        /// Keeps the editor over its card on scroll, resize or rebuild. If the record's row no
        /// longer exists, the editor is finished with saving requested.
        /// </summary>
        private void AdKutusuYerlestir()
        {
            if (adKutusu == null) return;
            Satir s = KayitSatiri(adKayit != null ? adKayit.Kimlik : null);
            if (s == null) { adKutusu.Bitir(true); return; }
            adKutusu.Bounds = new Rectangle(23, s.Y - Kayma + 6,
                Math.Max(60, Genislik - 46), adKutusu.PreferredHeight);
        }

        /// <summary>
        /// Editors that are no longer current are ignored. The fields are cleared before removal
        /// and before AdVerildi, so a handler that opens a new editor does not see the old one.
        /// </summary>
        private void AdKutusuBitti(AdKutusu t, bool kaydet)
        {
            if (t != adKutusu) return;
            TaramaKaydi kayit = adKayit;
            string yeni = t.Text;
            adKutusu = null;
            adKayit = null;
            t.Kaldir(this);
            Invalidate();
            if (kaydet && kayit != null && AdVerildi != null) AdVerildi(kayit, yeni);
        }

        /// <summary>
        /// Only the first 31 pixels of a card, the name line, start editing, so clicks on the
        /// badges and the button are not affected.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (e.Button != MouseButtons.Left || (ModifierKeys & (Keys.Shift | Keys.Control)) != 0) return;
            int y = e.Y + Kayma;
            foreach (Satir satir in satirlar)
            {
                if (satir.Kayit != null && y >= satir.Y && y < satir.Y + 31)
                {
                    if (AdDuzenleIstendi != null) AdDuzenleIstendi(satir.Kayit);
                    return;
                }
            }
        }

        /// <summary>
        /// Draws the status badges in the strip added by SatirBoyu. The PDF badge width is measured
        /// first so the printed badge gets the remaining width. Up to three text variants are
        /// tried, keeping the first that fits; otherwise the width is clamped and Rozet's ellipsis
        /// trims the text.
        /// </summary>
        private static void DurumCiz(Graphics g, TaramaKaydi k, int y, int gen)
        {
            Font f = Tasarim.Metin(8.25f, false);
            TextFormatFlags bayrak = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            Size sinir = new Size(int.MaxValue, 18);
            int sol = 28, sag = gen - 28;
            string pdf = k.PdfVar ? "PDF ✓" : null;
            int pdfG = pdf == null ? 0 : TextRenderer.MeasureText(g, pdf, f, sinir, bayrak).Width + 14;
            if (k.Yazdirildi)
            {
                int sigacakGen = sag - sol - (pdf != null ? pdfG + 6 : 0);
                string metin = null;
                int gen2 = 0;
                for (int deneme = 0; deneme < 3; deneme++)
                {
                    metin = TaramalarPenceresi.YazdirildiRozetMetni(k, deneme);
                    gen2 = TextRenderer.MeasureText(g, metin, f, sinir, bayrak).Width + 14;
                    if (gen2 <= sigacakGen) break;
                }
                gen2 = Math.Max(0, Math.Min(gen2, sigacakGen));
                Rozet(g, metin, f, new Rectangle(sol, y, gen2, 18));
                sol += gen2 + 6;
            }
            if (pdf != null) Rozet(g, pdf, f, new Rectangle(sol, y, pdfG, 18));
        }

        /// <summary>
        /// Badges narrower than DurumBoy (20 px) are skipped entirely rather than drawn as slivers.
        /// </summary>
        private static void Rozet(Graphics g, string m, Font f, Rectangle r)
        {
            if (r.Width < DurumBoy) return;
            Tasarim.YuvarlakDoldur(g, r, 9, Tasarim.A(Tasarim.OK, 0.16f));
            TextRenderer.DrawText(g, m, f, r, Tasarim.OK,
                TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter |
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            KaydirmaAyarla();
            AdKutusuYerlestir();
        }

        /// <summary>
        /// One wheel notch (delta 120) scrolls one base card height of 58 pixels; scrolling down
        /// gives a negative delta and a larger offset.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (kaydirma.Visible) KaymaYap(Kayma - e.Delta * SatirBoy / 120);
        }

        /// <summary>
        /// Takes focus, then hit-tests in content coordinates. A right click on a record keeps an
        /// existing multi-selection that contains it, so the menu acts on the group. A left click
        /// in a gap does nothing, and a right click there opens the empty-area menu.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            int y = e.Y + Kayma;
            foreach (Satir satir in satirlar)
            {
                if (y >= satir.Y && y < satir.Y + satir.H)
                {
                    if (satir.Kayit == null)
                    {
                        if (e.Button == MouseButtons.Right && !aramaGorunumu && GunMenusuIstendi != null)
                            GunMenusuIstendi(satir.Gun, PointToScreen(e.Location));
                        return;
                    }
                    int i = kayitlar.IndexOf(satir.Kayit);
                    if (e.Button == MouseButtons.Right)
                    {
                        if (!coklu.Contains(satir.Kayit.Kimlik)) TekSec(i);
                        if (KayitMenusuIstendi != null) KayitMenusuIstendi(satir.Kayit, PointToScreen(e.Location));
                        return;
                    }
                    Keys degistirici = ModifierKeys;
                    if ((degistirici & Keys.Shift) == Keys.Shift) AralikSec(i);
                    else if ((degistirici & Keys.Control) == Keys.Control) CokluDegistir(i);
                    else
                    {
                        TekSec(i);
                        // The click Y is in content coordinates, matching BasAlani, so the button
                        // test agrees with where painting placed it.
                        if (BasVar(satir) && BasAlani(satir, Genislik).Contains(e.X, y) && YenidenBas != null) YenidenBas(satir.Kayit);
                    }
                    return;
                }
            }
            if (e.Button == MouseButtons.Right && BosMenuIstendi != null) BosMenuIstendi(PointToScreen(e.Location));
        }

        /// <summary>
        /// Hover tracking applies only in search view, where the reprint button exists; it repaints
        /// only when the hovered row changes.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Satir ust = null;
            int y = e.Y + Kayma;
            if (aramaGorunumu)
            {
                foreach (Satir satir in satirlar)
                    if (BasVar(satir) && BasAlani(satir, Genislik).Contains(e.X, y)) { ust = satir; break; }
            }
            Cursor = ust != null ? Cursors.Hand : Cursors.Default;
            if (ust == basUstu) return;
            basUstu = ust;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (basUstu == null) return;
            basUstu = null;
            Invalidate();
        }

        /// <summary>
        /// Usable width, excluding a visible scrollbar.
        /// </summary>
        private int Genislik { get { return ClientSize.Width - (kaydirma.Visible ? kaydirma.Width : 0); } }

        private bool BasVar(Satir s)
        {
            return aramaGorunumu && s.Kayit != null && !s.Kayit.IsaretlenecekVar;
        }

        /// <summary>
        /// Returns content coordinates: right-aligned 24 pixels from the edge, on the second line
        /// of the card (Y+31), 22 pixels tall and as wide as the text plus 16.
        /// </summary>
        private Rectangle BasAlani(Satir s, int gen)
        {
            int g = TextRenderer.MeasureText("Yeniden bas", BasYazisi).Width + 16;
            return new Rectangle(gen - 24 - g, s.Y + 31, g, 22);
        }

        private static Font BasYazisi { get { return Tasarim.Metin(8.75f, true); } }

        /// <summary>
        /// Shows the custom name in front of the file name only when that name matches the search,
        /// so the reason for the hit is visible.
        /// </summary>
        private string AramaAdi(TaramaKaydi k)
        {
            string dosya = TaramalarPenceresi.KayitAdi(k);
            return string.IsNullOrEmpty(k.Ad) || !TaramaArama.Eslesme(k.Ad, Arama).Var ? dosya : k.Ad + " · " + dosya;
        }

        /// <summary>
        /// Paints the match background before the text is drawn over it. The match start is taken
        /// as the width through the end of the match minus the match width. It is clipped to the
        /// text area, so a match hidden by the ellipsis may be skipped, yet it still returns true
        /// so the caller highlights only one line.
        /// </summary>
        private bool Vurgu(Graphics g, string metin, Font f, Rectangle r)
        {
            AramaEslesmesi e = TaramaArama.Eslesme(metin, Arama);
            if (!e.Var || e.Baslangic + e.Uzunluk > metin.Length) return false;
            TextFormatFlags bayrak = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            Size boyut = new Size(int.MaxValue, r.Height);
            int son = TextRenderer.MeasureText(g, metin.Substring(0, e.Baslangic + e.Uzunluk), f, boyut, bayrak).Width;
            int eslesmeGen = TextRenderer.MeasureText(g, metin.Substring(e.Baslangic, e.Uzunluk), f, boyut, bayrak).Width;
            float bas = r.X + son - eslesmeGen - 2;
            float bit = Math.Min(r.Right, r.X + son + 2);
            if (bit - bas < 4f) return true;
            float yukseklik = Math.Min(r.Height, f.Height + 2);
            Tasarim.YuvarlakDoldur(g, new RectangleF(bas, r.Y + (r.Height - yukseklik) / 2f, bit - bas, yukseklik), 4, Tasarim.A(Tasarim.AC, 0.30f));
            return true;
        }

        /// <summary>
        /// The selected card's outline color depends on Focused, so focus changes must repaint.
        /// </summary>
        protected override void OnGotFocus(EventArgs e)
        {
            Invalidate();
            base.OnGotFocus(e);
        }

        protected override void OnLostFocus(EventArgs e)
        {
            Invalidate();
            base.OnLostFocus(e);
        }

        /// <summary>
        /// With no records it draws only the search header, if any, and the centered empty text.
        /// Otherwise it draws the optional new-document box, then each row that overlaps the
        /// viewport.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            int genislik = ClientSize.Width - (kaydirma.Visible ? kaydirma.Width : 0);
            if (kayitlar.Count == 0)
            {
                if (satirlar.Count > 0)
                    TextRenderer.DrawText(g, satirlar[0].Baslik, Tasarim.Metin(8.25f, true),
                        new Rectangle(22, satirlar[0].Y + Ara * 2, Math.Max(10, genislik - 44), BaslikBoy - Ara * 2),
                        Tasarim.MU, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, BosMetin ?? "", Tasarim.Metin(10.5f, false),
                    new Rectangle(40, 0, Math.Max(10, genislik - 80), ClientSize.Height), Tasarim.MU,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix |
                    TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                return;
            }
            int kayma = Kayma;
            TaramaKaydi secili = SeciliKayit;
            Font baslikFont = Tasarim.Metin(8.25f, true);
            Font adFont = Tasarim.Metin(10.5f, true);
            Font altFont = Tasarim.Metin(9f, false);
            Font saatFont = Tasarim.Saat(10f);
            if (yeniBelgeVurgusu)
            {
                int bitis = 0;
                foreach (Satir s in satirlar) bitis = Math.Max(bitis, s.Y + s.H);
                Rectangle r = new Rectangle(13, bitis - kayma + Ara * 2, Math.Max(10, genislik - 26), 44);
                using (Pen p = new Pen(Tasarim.PR, 1.5f))
                {
                    p.DashPattern = new float[] { 4, 3 };
                    g.DrawRectangle(p, r);
                }
                TextRenderer.DrawText(g, "+ Yeni belge", Tasarim.Metin(9.5f, true), r, Tasarim.PR,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            }
            foreach (Satir satir in satirlar)
            {
                int y = satir.Y - kayma;
                if (y + satir.H < 0 || y > ClientSize.Height) continue;
                if (satir.Kayit == null)
                {
                    TextRenderer.DrawText(g, satir.Baslik, baslikFont, new Rectangle(22, y + Ara * 2, genislik - 44, satir.H - Ara * 2),
                        Tasarim.MU, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    continue;
                }
                RectangleF kart = new RectangleF(12.5f, y + 0.5f, genislik - 25f, satir.H - 1);
                // A multi-selection, when present, replaces the single selection as the fill
                // highlight; the outline below still marks the single selection.
                bool vurgulu = coklu.Count > 0 ? coklu.Contains(satir.Kayit.Kimlik) : satir.Kayit == secili;
                Tasarim.YuvarlakDoldur(g, kart, 8, vurgulu
                    ? Tasarim.Kar(Tasarim.PR, Tasarim.BG, 0.22f) : Tasarim.CARD);
                if (satir.Kayit == secili)
                    Tasarim.YuvarlakCiz(g, kart, 8, Focused ? Tasarim.PR : Tasarim.A(Tasarim.PR, 0.55f), 1.5f);
                if (birakmaHedefi != null && satir.Kayit.Kimlik == birakmaHedefi)
                    Tasarim.YuvarlakCiz(g, kart, 8, Tasarim.PR, 3f);
                TaramaKaydi k = satir.Kayit;
                string saat = Yerel(k.Zaman).ToString("HH:mm", CultureInfo.InvariantCulture);
                int saatG = TextRenderer.MeasureText(saat, saatFont).Width;
                string ad = aramaGorunumu ? AramaAdi(k) : TaramalarPenceresi.KayitAdi(k);
                // The name area leaves room for the right-aligned time and its spacing.
                Rectangle adAlani = new Rectangle(28, y + Ara * 2, Math.Max(10, genislik - 56 - saatG - Ara * 3), 22);
                // The highlight is painted before the text, so the name draws on top of it.
                bool adVurgulu = aramaGorunumu && Vurgu(g, ad, adFont, adAlani);
                TextRenderer.DrawText(g, ad, adFont, adAlani, Tasarim.TX,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                string taranma = aramaGorunumu ? TaramaArama.TarihMetni(k) + " · " : "";
                int altSag = 0;
                if (BasVar(satir))
                {
                    Rectangle b = BasAlani(satir, genislik);
                    b.Y -= kayma;
                    altSag = b.Width + Ara * 2;
                    Tasarim.YuvarlakDoldur(g, b, 11, Tasarim.A(Tasarim.AC, satir == basUstu ? 0.32f : 0.14f));
                    TextRenderer.DrawText(g, "Yeniden bas", BasYazisi, b, Tasarim.AC, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                }
                TextRenderer.DrawText(g, saat, saatFont, new Rectangle(genislik - 28 - saatG, y + Ara * 2, saatG, 22),
                    Tasarim.TX2, TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                // Records awaiting marking show a photo count and a warning badge instead of page
                // count and filter, and BasVar gives them no reprint button.
                if (k.IsaretlenecekVar)
                {
                    TextFormatFlags dogalBayrak = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
                    string on = taranma + k.DosyaSayisi + " fotoğraf · ";
                    int onG = TextRenderer.MeasureText(g, on, altFont, new Size(int.MaxValue, 18), dogalBayrak).Width;
                    TextRenderer.DrawText(g, on, altFont, new Rectangle(28, y + 32, onG + 2, 18),
                        Tasarim.MU, dogalBayrak | TextFormatFlags.VerticalCenter);
                    string durumMetni = YenidenCek.BekliyorMu(k.Klasor)
                        ? "Telefondan yeniden çekim bekleniyor…" : "İşaretlenecek";
                    int durumG = TextRenderer.MeasureText(g, durumMetni, altFont, new Size(int.MaxValue, 18), dogalBayrak).Width + 14;
                    RectangleF durumR = new RectangleF(28 + onG + Ara, y + 32, durumG, 18);
                    Tasarim.YuvarlakDoldur(g, durumR, 9, Tasarim.A(Tasarim.WA, 0.16f));
                    TextRenderer.DrawText(g, durumMetni, altFont, Rectangle.Round(durumR), Tasarim.WA,
                        dogalBayrak | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
                else
                {
                    string alt = taranma + k.SayfaSayisi + " sayfa · " + TaramalarPenceresi.FiltreAdi(k.Filtre);
                    Rectangle altAlani = new Rectangle(28, y + 32, Math.Max(10, genislik - 56 - altSag), 18);
                    // The subtitle is highlighted only when the name had no match, so a card shows
                    // at most one highlight.
                    if (aramaGorunumu && !adVurgulu) Vurgu(g, alt, altFont, altAlani);
                    TextRenderer.DrawText(g, alt, altFont, altAlani, Tasarim.MU,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
                // Y+54 falls inside the extra DurumBoy strip that SatirBoyu adds for exactly these
                // records.
                if (k.Yazdirildi || k.PdfVar) DurumCiz(g, k, y + 54, genislik);
            }
        }

        /// <summary>
        /// One layout entry. A header has a null Kayit and a Baslik (day headers also set Gun); a
        /// record row has Kayit set. Y and H are content pixels.
        /// </summary>
        private sealed class Satir
        {
            public string Baslik;
            public TaramaKaydi Kayit;
            public int Y;
            public int H;
            public DateTime Gun;
        }
    }
}
