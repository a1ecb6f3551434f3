/*
 * Handles the window's page and item clipboard and lays out the template panel. Copying builds a
 * SayfaPanosu from the selected pages or items and keeps it in the sayfaPanosu field. Only that
 * object's Belirtec goes to the system clipboard, so a paste works only while the clipboard still
 * holds the same token. A paste then goes to PanoyuKayda for pages or OgeleriKayda for items, with
 * a position taken from the selection or from the page a menu was opened on. Menu Opening handlers
 * record that page first and enable items, and the Delete key chooses between face extraction,
 * print removal and page removal.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace SeldeTor
{
    internal sealed partial class TaramalarPenceresi : Form
    {
        internal static string SayfaSayiMetni(int n)
        { return n.ToString(CultureInfo.InvariantCulture) + " sayfa"; }

        /// <summary>
        /// Places the library label, the distribute button, the card grid and the legend in
        /// sablonBolumu's client area. Cards go in two columns, and the grid gets narrower when its
        /// content is taller than the container.
        /// </summary>
        private void SablonBolumuYerlesim()
        {
            if (sablonBolumu == null) { return; }
            int g = sablonBolumu.ClientSize.Width, k = sablonBolumu.ClientSize.Height;
            lKitaplik.Location = new Point(g - SbKenar - lKitaplik.Width, 11);

            int ust = 34;
            // In the lower mode the button gets its own full-width row, which pushes the content
            // top from 34 down to 68. Otherwise it sits on the header row, sized to its text, just
            // left of the library label.
            if (DagitAltta())
            {
                lSablonlarB.Bounds = new Rectangle(SbKenar, 13, Math.Max(10, lKitaplik.Left - SbKenar - 8), 16);
                bDagit.Bounds = new Rectangle(SbKenar, 32, Math.Max(40, g - 24), 28);
                ust += 34;
            }
            else
            {
                bDagit.Size = new Size(Tasarim.Olc(DagitMetni, bDagit.Font) + 35, SbLejantH);
                bDagit.Location = new Point(lKitaplik.Left - 8 - bDagit.Width, 7);
                lSablonlarB.Bounds = new Rectangle(SbKenar, 13, Math.Max(10, bDagit.Left - SbKenar - 8), 16);
            }

            int adet = sablonKartlari.Count;
            bool bos = adet == 0;
            lSablonBos.Visible = bos;
            sablonKabi.Visible = !bos;
            sablonLejanti.Visible = !bos;
            if (bos)
            {
                lSablonBos.Bounds = new Rectangle(SbKenar, ust, Math.Max(20, g - 24), Math.Max(16, k - ust - 4));
                return;
            }

            // The container takes what is left once the header, a 6-pixel gap and the legend row
            // are removed, with a floor of 20.
            int kabH = Math.Max(20, k - ust - 6 - SbLejantH);
            sablonKabi.Bounds = new Rectangle(SbKenar, ust, Math.Max(20, g - SbKenar), kabH);

            int satirlar = SablonIcerikYuksekligi(adet);
            bool kayar = satirlar > kabH;
            // When scrolling, the column area also gives up the vertical scroll bar width. For
            // example, with g = 300 and no scrolling, orta = 276 and each card is (276 - 8) / 2 =
            // 134 wide.
            int orta = kayar ? g - 12 - SystemInformation.VerticalScrollBarWidth - 4 : g - 24;
            int kartW = Math.Max(40, (orta - 8) / 2), kartH = SablonKarti.Yukseklik();
            sablonKabi.AutoScrollMinSize = new Size(0, kayar ? satirlar : 0);
            // Child bounds in an auto-scroll panel are in scrolled client coordinates, so every
            // card's y is shifted by this offset. Without the shift, a relayout while scrolled
            // would throw the cards out of place.
            int kay = sablonKabi.AutoScrollPosition.Y;   // -(y ötelemesi), negatif
            for (int i = 0; i < adet; i++)
            {
                // Index i goes to column i % 2 and row i / 2, with an 8-pixel gap. For example, i
                // = 3 lands at x = 142 and row 1 when kartW is 134.
                var bounds = new Rectangle((i % 2) * (kartW + 8), kay + (i / 2) * (kartH + 8), kartW, kartH);
                // Bounds are assigned only when they differ, so an unchanged layout does not move
                // every card again.
                if (sablonKartlari[i].Bounds != bounds) { sablonKartlari[i].Bounds = bounds; }
            }
            sablonLejanti.Bounds = new Rectangle(SbKenar, k - SbLejantH, Math.Max(20, g - 24), 22);

        }

        /// <summary>
        /// Subscribes the viewer and drag-drop events and adds the clipboard and face items to the
        /// context menus. It must run after those controls and menus exist.
        /// </summary>
        private void SayfaPanosuKur()
        {
            goruntuleyici.SayfalarTasindi += DuzSayfalarTasi;
            goruntuleyici.KucukResimBosSagTik += SeritBosSagTik;
            goruntuleyici.SayfaSecimiDegisti += delegate
            {
                // Selecting pages in the viewer clears any selected layout items. Page and item
                // selection are kept exclusive, which PanoyaAl relies on to choose what to copy.
                if (goruntuleyici.SeciliSayi > 0
                    && (duzSecili != null || duzCoklu.Count > 0))
                {
                    duzSecili = null;
                    duzCoklu.Clear();
                    DuzYenile();
                }
            };
            goruntuleyici.SurukleVerisiIste = SurukleVerisi;
            goruntuleyici.DisariSurukleBitti += delegate { BirakmaVurgusu(null, false); };
            if (duzSeritMenu != null) { SayfaPanosuMenusu(duzSeritMenu); }
            SayfaMenusunePanoEkle(duzMenu, true);
            SayfaMenusunePanoEkle(duzSayfaMenu, false);
            YuzMenusuEkle(duzMenu);
            // The tab strip and the record list both accept page drops. Leaving without dropping
            // clears the drop highlight.
            foreach (var c in new Control[] { sekmeSeridi, liste })
            {
                if (c == null) { continue; }
                c.AllowDrop = true;
                c.DragOver += BirakmaUstunde;
                c.DragLeave += delegate { BirakmaVurgusu(null, false); };
                c.DragDrop += Birakildi;
            }
        }

        /// <summary>
        /// Inserts Cut, Copy, Paste, a separator, Copy to new document, Select all and a closing
        /// separator at the top of the strip menu. The running index s keeps them in that order
        /// ahead of any existing items.
        /// </summary>
        private void SayfaPanosuMenusu(ContextMenuStrip m)
        {
            int s = 0;
            seritKes = SeritOgesi(m, s++, KesMetni, "Ctrl+X",
                delegate { SayfalariPanoya(IsSayfalari(), true); });
            seritKopyala = SeritOgesi(m, s++, KopyalaMetni, "Ctrl+C",
                delegate { SayfalariPanoya(IsSayfalari(), false); });
            seritYapistir = SeritOgesi(m, s++, YapistirMetni, "Ctrl+V",
                delegate
                {
                    // Page content is pasted after the page recorded when the menu was prepared.
                    // Anything else on the clipboard goes to the general Yapistir path.
                    if (PanodaSayfaVar()) { PanoYapistir(seritMenuSayfasi, false); }
                    else { Yapistir(null); }
                });
            m.Items.Insert(s++, new ToolStripSeparator());
            seritYeniBelge = SeritOgesi(m, s++, YeniBelgeyeKopyalaMetni, null,
                delegate { YeniBelgeyeKopyala(); });
            seritHepsi = SeritOgesi(m, s++, ButunSayfalarMetni, null,
                delegate { goruntuleyici.TumSayfalariSec(); });
            m.Items.Insert(s, new ToolStripSeparator());
        }

        /// <summary>
        /// Creates a themed menu item at position sira. Its Click handler calls tik, and the
        /// shortcut text is for display only.
        /// </summary>
        private static ToolStripMenuItem SeritOgesi(ContextMenuStrip m, int sira, string metin,
            string kisayol, Action tik)
        {
            var o = new ToolStripMenuItem(metin);
            o.ForeColor = Tasarim.TX;
            if (kisayol != null) { o.ShortcutKeyDisplayString = kisayol; }
            o.Click += delegate { tik(); };
            m.Items.Insert(sira, o);
            return o;
        }

        /// <summary>
        /// Refreshes the strip menu items. It also stores the current page in seritMenuSayfasi, so
        /// a later paste from this menu targets the page the menu was prepared for even if the
        /// edited page changes meanwhile.
        /// </summary>
        private void SayfaPanosuMenuDurumu()
        {
            bool kopyalanir = SayfaKopyalanir();
            seritMenuSayfasi = duzSayfa;
            if (seritKes != null) { seritKes.Enabled = kopyalanir; }
            if (seritKopyala != null) { seritKopyala.Enabled = kopyalanir; }
            if (seritYapistir != null) { seritYapistir.Enabled = YapistirOlur(); }
            if (seritYeniBelge != null) { seritYeniBelge.Enabled = kopyalanir; }
            if (seritHepsi != null) { seritHepsi.Enabled = duzSayfaSayisi > 1; }
        }

        /// <summary>
        /// Copying needs an open, unclosed window with editing active, no job running (isVar) and
        /// at least one layout box.
        /// </summary>
        private bool SayfaKopyalanir()
        {
            return !kapandi && !isVar && DuzenlemeAcik()
                && duzKutular != null && duzKutular.Count > 0;
        }

        private bool YapistirOlur()
        {
            return EklenebilirMi()
                && (PanodaSayfaVar() || PanodaGoruntuVar());
        }

        /// <summary>
        /// Our page clipboard counts as present only while the system clipboard holds the current
        /// token under PanoBicimi. Once another application copies anything, this returns false.
        /// Clipboard access errors, such as the clipboard being held by another process, are also
        /// read as false.
        /// </summary>
        private bool PanodaSayfaVar()
        {
            SayfaPanosu p = sayfaPanosu;
            if (p == null) { return false; }
            try { return (Clipboard.GetData(PanoBicimi) as string) == p.Belirtec; }
            catch { return false; }
        }

        private static void PanoyaYaz(SayfaPanosu p)
        {
            try
            {
                var d = new DataObject();
                d.SetData(PanoBicimi, p.Belirtec);
                // copy = false, so the data is not kept on the clipboard after the process exits.
                // The call retries 5 times, 60 ms apart, and a final failure is ignored.
                Clipboard.SetDataObject(d, false, 5, 60);
            }
            catch { }
        }

        /// <summary>
        /// Returns true only when it handled the key. Ctrl+V is claimed only for our own page
        /// clipboard, so any other clipboard content is left to the caller's handling.
        /// </summary>
        private bool SayfaPanosuTusu(Keys tus)
        {
            if (tus == (Keys.C | Keys.Control) && SayfaKopyalanir()) { SayfaKopyala(); return true; }
            if (tus == (Keys.X | Keys.Control) && SayfaKopyalanir()) { SayfaKes(); return true; }
            if (tus == (Keys.V | Keys.Control) && EklenebilirMi() && PanodaSayfaVar()) { PanoYapistir(-1, false); return true; }
            return false;
        }

        private void SayfaKopyala() { PanoyaAl(false); }
        private void SayfaKes() { PanoyaAl(true); }

        private void PanoyaAl(bool kes)
        {
            // Item selection wins only in edit mode and when at most one viewer page is selected.
            // Otherwise, or when no items are selected, the pages from IsSayfalari are copied.
            List<SigdirOge> ogeler = DuzenlemeOlur() && goruntuleyici.SeciliSayi <= 1
                ? DuzCokluOgeler()
                : new List<SigdirOge>();
            if (ogeler.Count > 0)
            {
                OgeleriPanoya(ogeler, kes);
                return;
            }
            SayfalariPanoya(IsSayfalari(), kes);
        }

        private void OgeleriPanoya(List<SigdirOge> ogeler, bool kes)
        {
            if (!SayfaKopyalanir()) { return; }
            SayfaPanosu p = OgePanosuKur(ogeler);
            if (p == null) { return; }
            sayfaPanosu = p;
            PanoyaYaz(p);
            if (kes)
            {
                // Cutting items takes them out of the print; it does not delete them from the
                // record.
                if (DuzCokluVar) { DuzCokluBaskidanCikar(); }
                else { DuzBaskidanCikar(); }
            }
            Durum(BelgeSayiMetni(p.OgeSayisi) + (kes ? " kesildi." : " kopyalandı.") + " Yapıştırmak için Ctrl+V.", Tasarim.OK);
        }

        internal static string BelgeSayiMetni(int n)
        { return n.ToString(CultureInfo.InvariantCulture) + " belge"; }

        /// <summary>
        /// Pastes the page clipboard. A negative sayfa means the last selected page, or the current
        /// viewer page if none is selected, and sona forces the end. Outside edit mode the content
        /// is simply appended to the record (int.MaxValue).
        /// </summary>
        private void PanoYapistir(int sayfa, bool sona)
        {
            SayfaPanosu p = sayfaPanosu;
            if (p == null) { return; }
            if (!DuzenlemeOlur()) { PanoyuKayda(p, int.MaxValue); return; }
            List<int> secimli;
            if (sayfa < 0)
            {
                secimli = IsSayfalari();
                sayfa = secimli.Count > 0 ? secimli[secimli.Count - 1] : goruntuleyici.GecerliSayfa;
            }
            if (p.Oge)
            {
                // An item clipboard goes to OgeleriKayda, using the page count as the position
                // when pasting at the end.
                OgeleriKayda(p, sona ? duzSayfaSayisi : Math.Max(0, sayfa));
                return;
            }
            if (sona || duzKutular == null) { PanoyuKayda(p, int.MaxValue); return; }
            if (duzKutular.Count == 0) { PanoyuKayda(p, 0); return; }
            // An empty target page takes the pasted pages in its own place; a non-empty one gets
            // them right after it. For example, with pages 2 and 4 selected and page 4 in use, the
            // paste lands at position 5.
            bool arkaya = sayfa < 0 || YerlesimHesap.BosSayfalar(duzKutular, duzSayfaSayisi).Contains(sayfa);
            PanoyuKayda(p, arkaya ? Math.Max(0, sayfa) : sayfa + 1);
        }

        private void OgeleriKayda(SayfaPanosu p, int sayfa)
        {
            TaramaKaydi kayit = liste.SeciliKayit;
            if (p == null || !EklenebilirMi()) { return; }
            // A record with pages still waiting to be marked refuses the paste with a warning.
            if (kayit.IsaretlenecekVar) { Durum(PanoAlanSecMetni, Tasarim.WA); return; }
            TaramaIcerigi ic = sonIc;
            if (DuzenlemeOlur() && ic != null && ic.Ogeler != null)
            {
                // A new page is started when the layout is empty, the position is past the last
                // page, or the target page is empty. Otherwise the items join the existing page.
                bool arkaya = duzKutular.Count == 0 || sayfa >= duzSayfaSayisi
                    || YerlesimHesap.BosSayfalar(duzKutular, duzSayfaSayisi).Contains(sayfa);
                // Records where the pasted items should land once the background add finishes.
                // IlkOge is the index the first new item will get, and EskiYerler captures the
                // current placements.
                bekleyenYerlesim = new BekleyenYerlesim
                {
                    Kimlik = kayit.Kimlik,
                    Kip = "oge",
                    IlkOge = ic.Ogeler.Count,
                    Pano = p,
                    YeniSayfa = arkaya,
                    Konum = SikiKonum(Math.Min(sayfa, duzSayfaSayisi)),
                    EskiYerler = CanliYerler()
                };
            }
            IcerikAdimi("yapıştırma", kayit);
            // Folder and data are copied into locals before the delegate is built. The background
            // add therefore uses these values even if sayfaPanosu is replaced meanwhile.
            string klasor = kayit.Klasor;
            PanoOgeleri veri = p.Veri;
            EkleCalistir(kayit, BelgeSayiMetni(p.OgeSayisi),
                delegate { return TaramaDeposu.PanodanEkle(klasor, veri); }, null);
        }

        /// <summary>
        /// A multi-page viewer selection comes first, then the page being edited if it is in range,
        /// and finally whatever the viewer reports as selected, which may be empty.
        /// </summary>
        private List<int> IsSayfalari()
        {
            if (goruntuleyici.SeciliSayi > 1) { return goruntuleyici.SeciliSayfalar; }
            if (duzSayfa >= 0 && duzSayfa < duzSayfaSayisi) { return new List<int> { duzSayfa }; }
            return goruntuleyici.SeciliSayfalar;
        }

        private void SayfalariPanoya(List<int> sayfalar, bool kes)
        {
            if (!SayfaKopyalanir()) { return; }
            SayfaPanosu p = PanoKur(sayfalar);
            if (p == null) { return; }
            sayfaPanosu = p;
            PanoyaYaz(p);
            // Cut pages are removed as an undoable step labelled "kesme".
            if (kes) { DuzSayfalariKaldir(p.Sayfalar, "kesme"); }
            Durum(SayfaSayiMetni(p.Adet) + (kes ? " kesildi." : " kopyalandı.") + " Yapıştırmak için Ctrl+V.", Tasarim.OK);
        }

        private void SayfaMenusunePanoEkle(ContextMenuStrip m, bool belgeMenusu)
        {
            // panoluMenuler records the menus already given these items, so a second call does not
            // insert a duplicate set.
            if (m == null || !panoluMenuler.Add(m)) { return; }
            ToolStripMenuItem kes = SeritOgesi(m, 0, KesMetni, "Ctrl+X",
                delegate { SayfaMenusuPanoya(true, belgeMenusu); });
            ToolStripMenuItem kop = SeritOgesi(m, 1, KopyalaMetni, "Ctrl+C",
                delegate { SayfaMenusuPanoya(false, belgeMenusu); });
            ToolStripMenuItem yap = SeritOgesi(m, 2, YapistirMetni, "Ctrl+V",
                delegate { SayfaMenusuYapistir(); });
            m.Items.Insert(3, new ToolStripSeparator());
            m.Opening += delegate
            {
                // The page under the menu is recorded when it opens, and the paste and copy
                // handlers use that value.
                sayfaMenusuSayfasi = duzSayfa;
                bool kopyalanir = SayfaKopyalanir();
                kes.Enabled = kopyalanir;
                kop.Enabled = kopyalanir;
                yap.Enabled = YapistirOlur();
            };
        }

        private void SayfaMenusuPanoya(bool kes, bool belgeMenusu)
        {
            if (belgeMenusu)
            {
                // The document menu prefers selected layout items over pages.
                List<SigdirOge> ogeler = DuzCokluOgeler();
                if (ogeler.Count > 0)
                {
                    OgeleriPanoya(ogeler, kes);
                    return;
                }
            }
            int o = sayfaMenusuSayfasi;
            List<int> sec = goruntuleyici.SeciliSayfalar;
            // The whole selection is used only if the right-clicked page is part of a multi-page
            // selection. For example, with {1, 3} selected, right-clicking 3 copies {1, 3}, while
            // right-clicking 2 copies {2}.
            List<int> say = goruntuleyici.SeciliSayi > 1 && sec.Contains(o)
                ? sec : new List<int> { o };
            SayfalariPanoya(say, kes);
        }

        private void SayfaMenusuYapistir()
        {
            if (!PanodaSayfaVar())
            {
                Yapistir(null);
                return;
            }
            PanoYapistir(sayfaMenusuSayfasi, false);
        }

        private void YapistirKomutu()
        {
            if (PanodaSayfaVar())
            {
                PanoYapistir(-1, false);
                return;
            }
            Yapistir(null);
        }

        private void YeniBelgeOlarakYapistirKomutu()
        {
            if (PanodaSayfaVar()) { YeniBelgeOlarakYapistir(sayfaPanosu); }
        }

        private void YeniBelgeyeKopyala()
        {
            if (!SayfaKopyalanir()) { return; }
            SayfaPanosu p = PanoKur(IsSayfalari());
            if (p != null) { YeniBelgeOlarakYapistir(p); }
        }

        /// <summary>
        /// Builds a page clipboard from the selected page numbers. Returns null when there is no
        /// record, editing is off, or no usable page remains.
        /// </summary>
        private SayfaPanosu PanoKur(List<int> secim)
        {
            TaramaKaydi kayit = liste.SeciliKayit;
            if (kayit == null || !DuzenlemeOlur() || secim == null) { return null; }
            var say = new List<int>();
            foreach (int s in secim)
            {
                // Drops out-of-range and repeated numbers; the sort then puts them in order. For
                // example, {5, 2, 2, -1, 9} with 6 pages becomes {2, 5}.
                if (s >= 0 && s < duzSayfaSayisi && !say.Contains(s)) { say.Add(s); }
            }
            say.Sort();
            if (say.Count == 0) { return null; }
            // More than 50 pages are refused with a warning rather than copied.
            if (say.Count > 50) { Durum(PanoCokMetni, Tasarim.WA); return null; }
            List<YerlesimKutusu> kopyalar = YerlesimHesap.SayfaKutulari(duzKutular, say);
            return PanoTamamla(kayit, kopyalar, say, false);
        }

        private SayfaPanosu OgePanosuKur(List<SigdirOge> ogeler)
        {
            TaramaKaydi kayit = liste.SeciliKayit;
            if (kayit == null || !DuzenlemeOlur() || ogeler == null || ogeler.Count == 0) { return null; }
            // Copies the boxes of the selected items so later edits to the layout do not change
            // the clipboard.
            List<YerlesimKutusu> kopyalar = DuzKutuKopyasi(duzKutular.FindAll(x => x.Oge != null && ogeler.Contains(x.Oge)));
            if (kopyalar.Count == 0)
            {
                Durum(PanoBosMetni, Tasarim.WA);
                return null;
            }
            int min = int.MaxValue;
            foreach (YerlesimKutusu x in kopyalar) { min = Math.Min(min, x.Sayfa); }
            // Page numbers are rebased so that the earliest copied page becomes 0. For example,
            // boxes on pages 3 and 4 become 0 and 1, which lets a paste place them relative to its
            // target page.
            foreach (YerlesimKutusu x in kopyalar) { x.Sayfa -= min; }
            return PanoTamamla(kayit, kopyalar, null, true);
        }

        /// <summary>
        /// The Delete key deletes the record, after confirmation, when the list has focus or
        /// editing is closed. In the editor it works on selected items first, then on selected
        /// pages, and otherwise shows a hint.
        /// </summary>
        private void SilTusu()
        {
            if (liste.Focused || !DuzenlemeAcik()) { SilSor(); return; }
            if (DuzSecilenler().Count > 0)
            {
                if (DuzCokluVar) { DuzCokluBaskidanCikar(); }
                else if (!DuzYuzuCikar(duzSecili)) { DuzBaskidanCikar(); }
                return;
            }
            if (goruntuleyici.SeciliSayi > 0)
            {
                DuzSayfalariKaldir(goruntuleyici.SeciliSayfalar, "sayfa silme");
                return;
            }
            Durum(SilIpucuMetni, Tasarim.TX2);
        }

        private void YuzMenusuEkle(ContextMenuStrip m)
        {
            if (m == null) { return; }
            var o = new ToolStripMenuItem(YuzCikarMetni);
            o.ForeColor = Tasarim.TX;
            o.ShortcutKeyDisplayString = "Delete";
            o.Click += delegate { DuzYuzuCikar(duzSecili); };
            // The face item goes right after duzCikarOgesi when that item is in this menu, and at
            // the end otherwise.
            int cs = duzCikarOgesi != null ? m.Items.IndexOf(duzCikarOgesi) : -1;
            if (cs >= 0) { m.Items.Insert(cs + 1, o); } else { m.Items.Add(o); }
            // Shown only when the selected box belongs to a two-sided card.
            m.Opening += delegate { o.Visible = IkiYuzluKart(duzSecili) >= 0; };
        }

        /// <summary>
        /// Returns the record item index behind the box if it is an ID or card item with exactly
        /// two pages and a resolvable front and back. Returns -1 otherwise.
        /// </summary>
        private int IkiYuzluKart(YerlesimKutusu kutu)
        {
            TaramaIcerigi ic = sonIc;
            if (kutu == null || kutu.Oge == null || ic == null || ic.Ogeler == null) { return -1; }
            SigdirOge og = kutu.Oge;
            if (og.Tur != "kimlik" && og.Tur != "kart") { return -1; }
            int b = og.KayitOgesi;
            if (b < 0 || b >= ic.Ogeler.Count) { return -1; }
            TaramaOgesi k = ic.Ogeler[b];
            if (k == null || k.Sayfalar == null || k.Sayfalar.Count != 2) { return -1; }
            int on, arka;
            if (!YuzSayfalari(k, out on, out arka)) { return -1; }
            return b;
        }

        /// <summary>
        /// Front is the first marked page not tagged "arka". Every marked page after it, or any
        /// page tagged "arka", counts as back, and the first of those is kept. For example, [arka,
        /// unlabeled] gives arka = 0 and on = 1. Both must be found for true.
        /// </summary>
        private static bool YuzSayfalari(TaramaOgesi og, out int on, out int arka)
        {
            on = -1; arka = -1;
            for (int i = 0; i < og.Sayfalar.Count; i++)
            {
                TaramaSayfasi s = og.Sayfalar[i];
                if (s == null || !s.Isaretli) { continue; }
                bool arkaYuz = s.Rol == "arka" || on >= 0;   // etiketsiz ikincisi arka sayılır
                if (arkaYuz) { if (arka < 0) { arka = i; } }
                else { on = i; }
            }
            return on >= 0 && arka >= 0;
        }

        /// <summary>
        /// The copy is always labelled as a front face. Its corner array is cloned so the two items
        /// do not share one array.
        /// </summary>
        private static TaramaSayfasi YuzKopyasi(TaramaSayfasi s)
        {
            return new TaramaSayfasi
            {
                Dosya = s.Dosya, Rol = "on", Dondur = s.Dondur, Isaretli = s.Isaretli,
                Koseler = s.Koseler != null ? (double[])s.Koseler.Clone() : null,
                CekimEgimi = s.CekimEgimi
            };
        }

        /// <summary>
        /// Splits a two-sided card into two single-face cards and takes the chosen face out of the
        /// print. It returns true whenever the split was attempted, even if the write failed, so
        /// the Delete key does not also remove the whole item.
        /// </summary>
        private bool DuzYuzuCikar(YerlesimKutusu kutu)
        {
            TaramaKaydi kayit = liste.SeciliKayit;
            TaramaIcerigi ic = sonIc;
            if (kayit == null || !DuzenlemeOlur() || isVar || duzBaski == null) { return false; }
            int b = IkiYuzluKart(kutu);
            if (b < 0) { return false; }
            TaramaOgesi k = ic.Ogeler[b];
            int on, arka;
            if (!YuzSayfalari(k, out on, out arka)) { return false; }
            bool arkayiAl = kutu.Yuz == "arka";
            // A card keeps its stored two-value size; anything else uses the ID card dimensions.
            double[] boyut = k.Tur == "kart" && k.KartBoyut != null && k.KartBoyut.Length == 2
                ? new[] { k.KartBoyut[0], k.KartBoyut[1] } : new[] { KirpmaVeri.KimlikG, KirpmaVeri.KimlikY };
            var dizi = new List<TaramaOgesi>(ic.Ogeler.Count + 1);
            for (int i = 0; i < ic.Ogeler.Count; i++)
            {
                if (i != b) { dizi.Add(ic.Ogeler[i]); continue; }
                // The original item stays in place but keeps only the face that is not being
                // extracted, so its position in the list is preserved.
                dizi.Add(new TaramaOgesi
                {
                    Ad = k.Ad, Tur = "kart", KartBoyut = boyut,
                    Sayfalar = new List<TaramaSayfasi> { YuzKopyasi(k.Sayfalar[arkayiAl ? on : arka]) }
                });
            }
            string ad = string.IsNullOrEmpty(k.Ad) ? "Kart" : k.Ad;
            ad = ad + (arkayiAl ? " · arka" : " · ön");
            // The extracted face becomes a new card at the end of the list. Its name gets a face
            // suffix and is cut to OgeAdEnCok characters.
            dizi.Add(new TaramaOgesi
            {
                Ad = ad.Length > CekIstegi.OgeAdEnCok ? ad.Substring(0, CekIstegi.OgeAdEnCok) : ad, Tur = "kart", KartBoyut = new[] { boyut[0], boyut[1] },
                Sayfalar = new List<TaramaSayfasi> { YuzKopyasi(k.Sayfalar[arkayiAl ? arka : on]) }
            });
            // The new card will take the next print number, so that number is put into the
            // excluded set now. The print will then skip it once the items are reloaded.
            int yeniNo = duzBaski.OgeNolari.Count;
            IcerikAdimi("yüz çıkarma", kayit);
            // kayitOgeFiltreleri guards the exclusion sets shared with other code.
            lock (kayitOgeFiltreleri)
            {
                HashSet<int> c;
                if (!kayitCikarilan.TryGetValue(kayit.Kimlik, out c))
                {
                    c = new HashSet<int>();
                    kayitCikarilan[kayit.Kimlik] = c;
                }
                c.Add(yeniNo);   // iş yarım kalırsa aşağıda geri alınır
            }
            DuzenKirli(kayit.Kimlik);
            try { TaramaDeposu.OgeleriYaz(kayit.Klasor, dizi, "dosya"); }
            catch (Exception ex)
            {
                lock (kayitOgeFiltreleri)
                {
                    HashSet<int> c;
                    if (kayitCikarilan.TryGetValue(kayit.Kimlik, out c)) { c.Remove(yeniNo); }
                }
                Durum("Çıkarılamadı: " + KisaNeden(ex), Tasarim.ER);
                return true;
            }
            // After a successful write the cached print and filter are dropped and rebuilt, so the
            // print reflects the new item list.
            BaskiBirak();
            hazirFiltre = null; hazirKimlik = null;
            Yenile();
            HazirlikIste();
            OnizlemeGuncelle();
            Durum((arkayiAl ? "Arka yüz" : "Ön yüz") + " baskıdan çıkarıldı; öbür yüz kaldı. Geri almak için Ctrl+Z.", Tasarim.OK);
            return true;
        }

        /// <summary>
        /// Builds the empty-area menu on first use and reuses it after that. Adding a page is
        /// allowed only while there are fewer than 20 pages.
        /// </summary>
        private void SeritBosSagTik(Point ekran)
        {
            if (!DuzenlemeAcik()) { return; }
            if (seritBosMenu == null)
            {
                seritBosMenu = DuzMenuYap();
                seritBosYapistir = SeritOgesi(seritBosMenu, 0, YapistirMetni, "Ctrl+V",
                    delegate { SonaYapistir(); });
                seritBosEkle = SeritOgesi(seritBosMenu, 1, DuzSayfaEkleMetni, null,
                    delegate { DuzSayfaEkle(); });
            }
            seritBosYapistir.Enabled = YapistirOlur();
            seritBosEkle.Enabled = duzSayfaSayisi < 20;
            Tasarim.MenuGoster(seritBosMenu, goruntuleyici, goruntuleyici.PointToClient(ekran));
        }

        /// <summary>
        /// Our page clipboard is appended after the last page; anything else goes to the general
        /// paste.
        /// </summary>
        private void SonaYapistir()
        {
            if (PanodaSayfaVar()) { PanoYapistir(-1, true); }
            else { Yapistir(null); }
        }
    }
}
