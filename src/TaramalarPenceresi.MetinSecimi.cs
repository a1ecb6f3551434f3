/*
 * Handles region-based text reading on the scan window's viewer, and maps OCR words onto print
 * images. The user drags boxes on a page and can then move, resize or delete them. A selected box
 * shows handles and a delete button, and hit testing turns screen pixels into a code that drives
 * the cursor, the drag and the delete action. Each box change calls BolgeOkut, which crops the
 * page image in the background and reads it, using a two-entry page image cache. Results come back
 * through Don and are applied only when both the tool session number (aracSurum) and the box's own
 * Surum still match.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SeldeTor
{
    internal sealed partial class TaramalarPenceresi : Form
    {
        /// <summary>
        /// Groups OCR words by the bitmap of the page they came from. Parts that share a bitmap
        /// also share one list. Parts with no bitmap, no known size, or a zero or negative width or
        /// height are skipped.
        /// </summary>
        private static Dictionary<Image, List<PdfKelime>> BaskiKelimeleri(TaramaIcerigi ic, List<MetinSayfasi> sl,
            List<OkunanParca> parcalar, List<Dictionary<string, Bitmap>> sira, Dictionary<Bitmap, Size> boylar)
        {
            Bitmap[] gorseller = BaskiGorselleri(ic, sl, sira);
            Dictionary<Image, List<PdfKelime>> sonuc = new Dictionary<Image, List<PdfKelime>>();
            foreach (OkunanParca p in parcalar)
            {
                Bitmap g = p.Sayfa >= 0 && p.Sayfa < gorseller.Length ? gorseller[p.Sayfa] : null;
                Size boy;
                if (g == null || !boylar.TryGetValue(g, out boy) || p.Genislik <= 0 || p.Yukseklik <= 0) continue;
                // Scales OCR coordinates to the bitmap's size. For example, a 2000 px wide bitmap
                // read as a 1000 wide part gives oranX 2, so a word at X 50 lands at 100.
                double oranX = (double)boy.Width / p.Genislik, oranY = (double)boy.Height / p.Yukseklik;
                List<PdfKelime> kelimeler;
                if (!sonuc.TryGetValue(g, out kelimeler))
                {
                    kelimeler = new List<PdfKelime>();
                    sonuc[g] = kelimeler;
                }
                foreach (OcrSatiri satir in p.Satirlar)
                {
                    for (int j = 0; j < satir.Kelimeler.Count; j++)
                    {
                        OcrKelimesi k = satir.Kelimeler[j];
                        PdfKelime w = new PdfKelime();
                        // Every word except the last in its line gets a trailing space, so joined
                        // words read as a line of text.
                        w.Metin = (k.Metin ?? "") + (j < satir.Kelimeler.Count - 1 ? " " : "");
                        w.X = k.Kutu.X * oranX; w.Y = k.Kutu.Y * oranY;
                        w.Genislik = k.Kutu.Width * oranX; w.Yukseklik = k.Kutu.Height * oranY;
                        kelimeler.Add(w);
                    }
                }
            }
            return sonuc;
        }

        /// <summary>
        /// Returns one image per entry of sl, in the same order. A slot stays null when no page
        /// matches it or sira runs out. The cursor n walks sira in item order, so sira must follow
        /// the same order.
        /// </summary>
        private static Bitmap[] BaskiGorselleri(TaramaIcerigi ic, List<MetinSayfasi> sl, List<Dictionary<string, Bitmap>> sira)
        {
            Bitmap[] gorseller = new Bitmap[sl.Count];
            int n = 0;
            for (int o = 0; o < ic.Ogeler.Count; o++)
            {
                TaramaOgesi oge = ic.Ogeler[o];
                if (oge == null || oge.Sayfalar == null) continue;
                // A "belge" item takes one dictionary from sira per marked page, read under the
                // "belge" key. Any other item takes one dictionary for the whole item, holding its
                // faces.
                bool belge = oge.Tur == "belge";
                Dictionary<string, Bitmap> yuzler = null;
                if (!belge)
                {
                    if (n >= sira.Count) break;
                    yuzler = sira[n++];
                }
                HashSet<string> alinan = new HashSet<string>();
                for (int s = 0; s < oge.Sayfalar.Count; s++)
                {
                    TaramaSayfasi sayfa = oge.Sayfalar[s];
                    if (sayfa == null || !sayfa.Isaretli) continue;
                    Bitmap gorsel = null;
                    if (belge)
                    {
                        if (n >= sira.Count) break;
                        sira[n++].TryGetValue("belge", out gorsel);
                    }
                    else
                    {
                        // A page whose Rol is "arka" is the back face. Any other page is the
                        // front, or the back if the front is already taken. Once both faces are
                        // used, later pages of the item are skipped, so such an item yields at
                        // most two images.
                        string yuz = sayfa.Rol == "arka" ? "arka" : alinan.Contains("on") ? "arka" : "on";
                        if (alinan.Contains(yuz)) continue;
                        alinan.Add(yuz);
                        yuzler.TryGetValue(yuz, out gorsel);
                    }
                    // Every sl entry whose Oge and Sira match this item and page gets the image.
                    for (int i = 0; i < sl.Count; i++)
                        if (sl[i].Oge == o && sl[i].Sira == s) gorseller[i] = gorsel;
                }
            }
            return gorseller;
        }

        /// <summary>
        /// Sets up text selection on the viewer once: tool toggling, mouse handlers and the
        /// right-click menu.
        /// </summary>
        private void MetinSecKur()
        {
            goruntuleyici.MetinSecVar = true;
            goruntuleyici.MetinSecKipiDegisti += delegate
            {
                // Keeps the viewer's selection mode and the "bolge" tool in step in both
                // directions.
                if (goruntuleyici.MetinSecKipi) { if (arac != "bolge") AracAc("bolge"); }
                else if (arac == "bolge") AracKapat();
                AracDugmeleri();
            };
            goruntuleyici.FareAsagi += MsFareAsagi;
            goruntuleyici.FareHareket += MsFareHareket;
            goruntuleyici.FareYukari += MsFareYukari;

            msMenu = DuzMenuYap();
            msYon = new ToolStripMenuItem("Yön");
            msYon.ForeColor = Tasarim.TX;
            for (int i = 0; i < MetinSecHesap.YonKodlari.Length; i++)
            {
                string kod = MetinSecHesap.YonKodlari[i];
                ToolStripMenuItem m = new ToolStripMenuItem(MetinSecHesap.YonAdlari[i]);
                m.ForeColor = Tasarim.TX; m.Tag = kod;
                // kod is declared inside the loop, so each handler keeps its own code. msMenuBolge
                // is read at click time, so it points to the region that was right-clicked.
                m.Click += delegate { BolgeYonu(msMenuBolge, kod); };
                msYon.DropDownItems.Add(m);
            }
            DuzAltMenuBicim(msYon, true);
            msMenu.Items.Add(msYon);
            msSira = new ToolStripMenuItem("Okuma sırası");
            msSira.ForeColor = Tasarim.TX;
            for (int i = 0; i < MetinSecHesap.SiraKodlari.Length; i++)
            {
                string kod = MetinSecHesap.SiraKodlari[i];
                ToolStripMenuItem m = new ToolStripMenuItem(MetinSecHesap.SiraAdlari[i]);
                m.ForeColor = Tasarim.TX; m.Tag = kod;
                m.Click += delegate { BolgeSirasi(msMenuBolge, kod); };
                msSira.DropDownItems.Add(m);
            }
            DuzAltMenuBicim(msSira, true);
            msMenu.Items.Add(msSira);
            ToolStripMenuItem sil = new ToolStripMenuItem("Bölgeyi sil");
            sil.ForeColor = Tasarim.TX;
            sil.Click += delegate { BolgeSil(msMenuBolge); };
            msMenu.Items.Add(sil);
        }

        /// <summary>
        /// Opens the region tool for record k. If the viewer is hidden, the print is missing or
        /// still being marked, or the record is not ready, it only refreshes the tool buttons.
        /// </summary>
        private void MetinSecAc(TaramaKaydi k)
        {
            if (k == null || !goruntuleyici.Visible || baski == null || baski.Isaretlenecek || !HazirMi(k))
            {
                AracDugmeleri(); return;
            }
            // Bumping aracSurum makes results from earlier sessions, still in flight, drop
            // themselves when they arrive.
            arac = "bolge"; aracKayit = k.Kimlik; int surum = ++aracSurum;
            bolgeler.Clear(); msSuruk = false; msMenuBolge = -1; msSecili = null; msIs = null;
            duzSecili = null; duzUzerinde = null; duzYazi = -1; duzUzerindeYazi = -1;
            duzSayfa = -1; duzIs = DuzIs.Yok;
            bolgePaneli.Visible = true; bolgePaneli.BringToFront();
            BolgeGuncelle();
            KisayolYaz(MetinSecKisayol);
            goruntuleyici.Cursor = Cursors.Cross;
            Durum("", Tasarim.TX2);
            AracDugmeleri();
            goruntuleyici.Invalidate(); goruntuleyici.Focus();

            // Checks for the OCR language off the UI thread. The warning is shown only if the
            // window is still open and this session is still current.
            Task.Run(delegate
            {
                bool dilYok = !Ocr.DilVar();
                Don(delegate
                {
                    if (kapandi || surum != aracSurum) return;
                    if (dilYok)
                        Durum("Windows'ta Türkçe yazı okuma paketi yüklü değil. "
                            + "Ayarlar › Zaman ve dil › Dil'den Türkçe'yi ekleyin.", Tasarim.ER);
                }, delegate { });
            });
        }

        /// <summary>
        /// Ends region interaction and frees the cached page images. The viewer null check comes
        /// after the cache release, so the cache is emptied even while the form is being torn down.
        /// </summary>
        private void MetinSecBirak()
        {
            msSuruk = false; msMenuBolge = -1; msSecili = null; msIs = null;
            OkumaOnbellegiBosalt();
            if (goruntuleyici == null) return;
            if (goruntuleyici.Cursor != Cursors.Default)
                goruntuleyici.Cursor = Cursors.Default;
            goruntuleyici.Invalidate();
        }

        /// <summary>
        /// Opens the tool with T when a record is selected and the viewer is visible. It returns
        /// true only when the key was used.
        /// </summary>
        private bool MetinSecTusu(Keys tus)
        {
            if (tus != Keys.T || arac == "bolge") return false;
            TaramaKaydi k = liste.SeciliKayit;
            if (k == null || !goruntuleyici.Visible) return false;
            AracAc("bolge"); return true;
        }

        /// <summary>
        /// Returning false lets other handlers take the key.
        /// </summary>
        private bool MetinSecDuzenTusu(Keys tus)
        {
            if (arac != "bolge" || goruntuleyici == null) return false;
            // Escape first cancels a move or resize in progress, then clears the selection. It is
            // not consumed while a new box is being drawn or when nothing is selected.
            if (tus == Keys.Escape)
            {
                if (msIs != null) { msIs = null; msIsOynadi = false; }
                else if (msSuruk || MsSecili() < 0) return false;
                else msSecili = null;
                goruntuleyici.Invalidate();
                return true;
            }
            // Delete is left alone while a text box has focus, so it still deletes text there.
            if (tus != Keys.Delete || ActiveControl is TextBoxBase) return false;
            int i = MsSecili();
            if (i < 0) return false;
            msIs = null; msIsOynadi = false;
            BolgeSil(i);
            return true;
        }
        private void MsFareAsagi(int sayfa, PointF mm, MouseEventArgs e)
        {
            if (arac != "bolge") return;
            if (e.Button == MouseButtons.Right) { MsSagTik(sayfa, mm, e.Location); return; }
            if (e.Button != MouseButtons.Left) return;
            int bolge;
            // Hit codes from MsIsabet: -3 is the delete button, -2 is empty space, -1 is a box
            // body, and 0 to 7 are handles.
            int tut = MsIsabet(e.Location, out bolge);
            if (tut == -3)
            {
                // Çarpıcağa basan hiç sürüklemez; burada iş biter.
                msIs = null; BolgeSil(bolge); return;
            }
            // Starts a move or resize. The starting box and start points in pixels and in page mm
            // are kept, so every later step is measured from the start and errors do not add up.
            if (tut >= -1)
            {
                MetinBolgesi b = bolgeler[bolge];
                msSecili = b; msIs = b; msIsTut = tut; msIsOynadi = false;
                msIsIlk = b.Kutu; msIsKutu = b.Kutu;
                msIsBasPx = e.Location;
                msIsBas = goruntuleyici.NoktaSayfaMm(b.Sayfa, e.Location);
                goruntuleyici.Cursor = MsImlec(tut);
                goruntuleyici.Invalidate();
                return;
            }
            msSecili = null;
            // Starting on empty space begins drawing a new box. This needs a valid page.
            if (sayfa >= 0) { msSuruk = true; msSayfa = sayfa; msBas = mm; msSon = mm; }
            goruntuleyici.Invalidate();
        }
        private void MsFareHareket(int sayfa, PointF mm, MouseEventArgs e)
        {
            if (arac != "bolge") return;
            // A move whose mouse-up was lost is cancelled as soon as a move event arrives without
            // the left button held.
            if (msIs != null)
            {
                // Bırak hiç gelmediyse (pencere kaybolduysa) düğme da sızmıyor.
                if ((e.Button & MouseButtons.Left) == 0)
                { msIs = null; msIsOynadi = false; goruntuleyici.Invalidate(); return; }
                MsSur(e.Location);
                return;
            }
            Cursor im = Cursors.Cross;
            // The cursor follows hover hits only when no new box is being drawn.
            if (!msSuruk) { int b; im = MsImlec(MsIsabet(e.Location, out b)); }
            if (goruntuleyici.Cursor != im) goruntuleyici.Cursor = im;
            // The end point of a new box updates only over the page where the drag began.
            if (!msSuruk || sayfa != msSayfa) return;
            msSon = mm;
            goruntuleyici.Invalidate();
        }

        /// <summary>
        /// Finishing a move re-reads the box only when it really moved, still exists, and its box
        /// differs by at least 0.05.
        /// </summary>
        private void MsFareYukari(int sayfa, PointF mm, MouseEventArgs e)
        {
            if (arac != "bolge" || e.Button != MouseButtons.Left) return;
            if (msIs != null)
            {
                MetinBolgesi b = msIs; bool oynadi = msIsOynadi;
                msIs = null; msIsOynadi = false;
                goruntuleyici.Invalidate();
                if (!oynadi || !bolgeler.Contains(b) || MsAyni(msIsKutu, b.Kutu)) return;
                b.Kutu = msIsKutu;
                BolgeOkut(b);
                return;
            }
            if (!msSuruk) return;
            msSuruk = false;
            goruntuleyici.Invalidate();
            if (sayfa != msSayfa) return;
            // A new box needs the same page at both ends and a size of at least 3 by 3 page units.
            // Smaller drags count as clicks and are dropped.
            RectangleF k = MetinSecHesap.Kutu(msBas, mm);
            if (k.Width < 3 || k.Height < 3) return;
            BolgeEkle(msSayfa, k);
        }

        private int MsSecili()
        {
            return msSecili != null ? bolgeler.IndexOf(msSecili) : -1;
        }
        /// <summary>
        /// The selected box is tested first, so its delete button, handles and edges win over boxes
        /// below it. Other boxes are then tried from the last added to the first, grown by 2 px.
        /// </summary>
        private int MsIsabet(Point p, out int bolge)
        {
            PointF o; float f;
            int secili = MsSecili();
            if (secili >= 0 && MsEkran(bolgeler[secili].Sayfa, out o, out f))
            {
                RectangleF e = MsEkrana(bolgeler[secili].Kutu, o, f);
                RectangleF sil = MsSilYeri(e);
                bolge = secili;
                float dx = sil.X + sil.Width / 2 - p.X, dy = sil.Y + sil.Height / 2 - p.Y;
                // The delete button is hit inside a circle of half the button's width. For a 22 px
                // button that is a radius of 11 px around its center.
                if (dx * dx + dy * dy <= sil.Width * sil.Width / 4) return -3;
                for (int t = 0; t < 8; t++)
                {
                    // Handles 0, 2, 4 and 6 are tried before 1, 3, 5 and 7, within 6 px on each
                    // axis. Where two overlap, the even one wins.
                    int k = t < 4 ? t * 2 : (t - 4) * 2 + 1;
                    PointF c = MsTutamacYeri(e, k);
                    if (Math.Abs(p.X - c.X) <= 6 && Math.Abs(p.Y - c.Y) <= 6) return k;
                }
                // Near an edge but off a handle, the left, right, top and bottom edges give handle
                // codes 7, 3, 1 and 5, within 4 px.
                if (p.Y >= e.Top && p.Y <= e.Bottom && Math.Abs(p.X - e.Left) <= 4) return 7;
                if (p.Y >= e.Top && p.Y <= e.Bottom && Math.Abs(p.X - e.Right) <= 4) return 3;
                if (p.X >= e.Left && p.X <= e.Right && Math.Abs(p.Y - e.Top) <= 4) return 1;
                if (p.X >= e.Left && p.X <= e.Right && Math.Abs(p.Y - e.Bottom) <= 4) return 5;
                if (e.Contains(p)) return -1;
            }
            for (int i = bolgeler.Count - 1; i >= 0; i--)
            {
                if (i == secili || !MsEkran(bolgeler[i].Sayfa, out o, out f)) continue;
                RectangleF b = MsEkrana(bolgeler[i].Kutu, o, f);
                b.Inflate(2f, 2f);
                if (b.Contains(p)) { bolge = i; return -1; }
            }
            bolge = -1;
            return -2;
        }
        /// <summary>
        /// Finds the page-to-screen mapping by converting screen points (0,0) and (1000,1000) to
        /// page mm. For example, s0 = (-10,-20) and s1 = (90,80) give s = 10 px per mm and o =
        /// (100,200). It returns false when 1000 px covers under 0.01 mm.
        /// </summary>
        private bool MsEkran(int sayfa, out PointF o, out float s)
        {
            PointF s0 = goruntuleyici.NoktaSayfaMm(sayfa, Point.Empty);
            PointF s1 = goruntuleyici.NoktaSayfaMm(sayfa, new Point(1000, 1000));
            o = PointF.Empty; s = 0;
            if (s1.X - s0.X < 0.01f || s1.Y - s0.Y < 0.01f) return false;
            s = 1000f / (s1.X - s0.X);
            o = new PointF(-s0.X * s, -s0.Y * 1000f / (s1.Y - s0.Y));
            return true;
        }
        /// <summary>
        /// Converts a box in page mm to screen pixels with one scale for both axes.
        /// </summary>
        private static RectangleF MsEkrana(RectangleF k, PointF o, float s)
        {
            return new RectangleF(o.X + k.X * s, o.Y + k.Y * s, k.Width * s, k.Height * s);
        }
        private static PointF MsTutamacYeri(RectangleF e, int t)
        {
            // A handle value of -1, 0 or 1 in MsTutX or MsTutY maps to the start, middle or end of
            // that side.
            return new PointF(e.X + e.Width * (MsTutX[t] + 1) / 2, e.Y + e.Height * (MsTutY[t] + 1) / 2);
        }
        /// <summary>
        /// Puts the 22 px delete button just outside the box's top-right corner. If that spot
        /// leaves the client area or overlaps a visible child control, the button moves inside the
        /// corner.
        /// </summary>
        private RectangleF MsSilYeri(RectangleF e)
        {
            RectangleF r = new RectangleF(e.Right + 2, e.Top - 24, 22, 22);
            Rectangle ir = Rectangle.Round(r);
            bool sigar = goruntuleyici.ClientRectangle.Contains(ir);
            foreach (Control c in goruntuleyici.Controls)
                if (c.Visible && c.Bounds.IntersectsWith(ir)) sigar = false;
            return sigar ? r : new RectangleF(e.Right - 26, e.Top + 4, 22, 22);
        }
        private static Cursor MsImlec(int t)
        {
            if (t == -3) return Cursors.Hand;
            if (t == -1) return Cursors.SizeAll;
            if (t < 0) return Cursors.Cross;
            // A handle with no horizontal part resizes vertically, and one with no vertical part
            // resizes horizontally. A corner whose two parts match runs along the NW–SE diagonal.
            if (MsTutX[t] == 0) return Cursors.SizeNS;
            if (MsTutY[t] == 0) return Cursors.SizeWE;
            return MsTutX[t] == MsTutY[t] ? Cursors.SizeNWSE : Cursors.SizeNESW;
        }
        private void MsSur(Point p)
        {
            // Tık ile oynatma bu eşik hassasiyetiyle ayırt edilir; fare sarsılması yeniden okutmaz.
            if (!msIsOynadi && Math.Abs(p.X - msIsBasPx.X) < 3 && Math.Abs(p.Y - msIsBasPx.Y) < 3) return;
            PointF o; float f;
            if (!MsEkran(msIs.Sayfa, out o, out f)) return;
            msIsOynadi = true;
            PointF m = goruntuleyici.NoktaSayfaMm(msIs.Sayfa, p);
            RectangleF k = MsKutuDegis(msIsIlk, msIsTut,
                m.X - msIsBas.X, m.Y - msIsBas.Y, 6f / f);
            if (k == msIsKutu) return;
            msIsKutu = k;
            goruntuleyici.Invalidate();
        }
        /// <summary>
        /// Moving (t &lt; 0) keeps the whole box on the page. Resizing moves only the sides the
        /// handle names, clamped to the page edge and to the minimum size.
        /// </summary>
        private static RectangleF MsKutuDegis(RectangleF k, int t, float dx, float dy, float enAz)
        {
            const float w = MetinSecHesap.SayfaG, h = MetinSecHesap.SayfaY;
            if (t < 0)
                return new RectangleF(Math.Max(0, Math.Min(w - k.Width, k.X + dx)),
                    Math.Max(0, Math.Min(h - k.Height, k.Y + dy)), k.Width, k.Height);
            float l = k.Left, top = k.Top, r = k.Right, b = k.Bottom;
            // The minimum is capped at the current size, so a box already smaller than enAz is not
            // forced to grow.
            float gen = Math.Min(enAz, k.Width), yuk = Math.Min(enAz, k.Height);
            // For example, with l=10, r=50, enAz=2 and dx=45, the new l is min(48, 55) = 48, so
            // the left edge stops 2 from the right.
            if (MsTutX[t] < 0) l = Math.Max(0, Math.Min(r - gen, l + dx));
            else if (MsTutX[t] > 0) r = Math.Min(w, Math.Max(l + gen, r + dx));
            if (MsTutY[t] < 0) top = Math.Max(0, Math.Min(b - yuk, top + dy));
            else if (MsTutY[t] > 0) b = Math.Min(h, Math.Max(top + yuk, b + dy));
            return RectangleF.FromLTRB(l, top, r, b);
        }
        private static bool MsAyni(RectangleF a, RectangleF b)
        {
            const float pay = 0.05f;
            return Math.Abs(a.X - b.X) < pay && Math.Abs(a.Y - b.Y) < pay
                && Math.Abs(a.Width - b.Width) < pay && Math.Abs(a.Height - b.Height) < pay;
        }

        /// <summary>
        /// Selects the region under a right-click and ticks its current direction and reading order
        /// in the menu. Clicks outside every region show no menu.
        /// </summary>
        private void MsSagTik(int sayfa, PointF mm, Point p)
        {
            int i = BolgeBul(sayfa, mm);
            if (i < 0) return;
            msMenuBolge = i; msSecili = bolgeler[i]; goruntuleyici.Invalidate();
            foreach (ToolStripItem it in msYon.DropDownItems)
            {
                ToolStripMenuItem m = it as ToolStripMenuItem;
                if (m != null) m.Checked = (string)m.Tag == bolgeler[i].Yon;
            }
            foreach (ToolStripItem it in msSira.DropDownItems)
            {
                ToolStripMenuItem m = it as ToolStripMenuItem;
                if (m != null) m.Checked = (string)m.Tag == bolgeler[i].Sira;
            }
            Tasarim.MenuGoster(msMenu, goruntuleyici, p);
        }
        /// <summary>
        /// Matches on the page and a box grown by 1.5 mm. It searches from the last region so the
        /// most recently added one wins.
        /// </summary>
        private int BolgeBul(int sayfa, PointF mm)
        {
            for (int i = bolgeler.Count - 1; i >= 0; i--)
            {
                RectangleF k = bolgeler[i].Kutu; k.Inflate(1.5f, 1.5f);
                if (bolgeler[i].Sayfa == sayfa && k.Contains(mm)) return i;
            }
            return -1;
        }
        private void BolgeYonu(int i, string yon)
        {
            // The index comes from the menu and may be stale, so it is checked again before use.
            if (arac != "bolge" || i < 0 || i >= bolgeler.Count) return;
            bolgeler[i].Yon = yon; BolgeOkut(bolgeler[i]);
        }
        private void BolgeSirasi(int i, string sira)
        {
            if (arac != "bolge" || i < 0 || i >= bolgeler.Count) return;
            bolgeler[i].Sira = sira; BolgeOkut(bolgeler[i]);
        }
        private void BolgeEkle(int sayfa, RectangleF kutu)
        {
            if (arac != "bolge") return;
            MetinBolgesi b = new MetinBolgesi();
            b.Sayfa = sayfa; b.Kutu = kutu;
            bolgeler.Add(b); msSecili = b; BolgeOkut(b);
        }

        /// <summary>
        /// Each call bumps the region's Surum. Only the newest read for a region is applied, and
        /// only within the same tool session.
        /// </summary>
        private void BolgeOkut(MetinBolgesi b)
        {
            int surum = ++b.Surum; int aSurum = aracSurum;
            b.Okundu = false; b.Hata = null; b.Metin = ""; b.Paragraflar = null;
            List<KirpikIstegi> istekler = BolgeKirpiklari(b);
            // With no crop requests, the region is marked read with empty text at once.
            if (istekler.Count == 0) { b.Okundu = true; BolgeGuncelle(); return; }
            BolgeGuncelle();
            // Direction, order and content are copied before the task starts, so later edits do
            // not change a read already running.
            string yon = b.Yon, sira = b.Sira;
            TaramaIcerigi ic = baski != null ? baski.Icerik : null;
            Task.Run(delegate
            {
                string metin = ""; List<OcrParagrafi> paragraflar = null; string hata = null;
                try
                {
                    List<OkumaKirpigi> kirpiklar = KirpiklariHazirla(ic, istekler);
                    if (kirpiklar.Count == 0) return;
                    metin = KirpiklariOku(kirpiklar, yon, sira, out paragraflar) ?? "";
                }
                catch (Exception ex) { hata = ex.Message; }
                finally { foreach (var ky in istekler) if (ky.Kirpik != null) ky.Kirpik.Dispose(); }
                Don(delegate
                {
                    if (kapandi || aSurum != aracSurum) return;
                    MetinBolgesi hedef = null;
                    // The region is looked up by Kimlik, because it may have been removed while
                    // the read ran.
                    foreach (MetinBolgesi x in bolgeler)
                    { if (x.Kimlik == b.Kimlik) { hedef = x; break; } }
                    if (hedef == null || hedef.Surum != surum) return;
                    hedef.Metin = metin; hedef.Paragraflar = paragraflar; hedef.Hata = hata; hedef.Okundu = true;
                    BolgeGuncelle();
                }, delegate { });
            });
        }


        /// <summary>
        /// Each bitmap is locked before disposal, so a crop still reading it finishes first.
        /// </summary>
        private static void OkumaOnbellegiBosalt()
        {
            lock (okumaOnbellegi)
            {
                foreach (KeyValuePair<TaramaSayfasi, Bitmap> ky in okumaOnbellegi)
                    lock (ky.Value) ky.Value.Dispose();
                okumaOnbellegi.Clear();
            }
        }
        /// <summary>
        /// Cache entries are matched by page reference, not equality. The page is loaded outside
        /// the lock, and a load error gives null.
        /// </summary>
        private static Bitmap OkumaGorseli(TaramaIcerigi ic, KirpikIstegi r)
        {
            lock (okumaOnbellegi)
                foreach (KeyValuePair<TaramaSayfasi, Bitmap> ky in okumaOnbellegi)
                    if (ReferenceEquals(ky.Key, r.Sayfa)) return ky.Value;
            Bitmap gorsel;
            try { gorsel = SayfaGorseli(ic, r.Sayfa); }
            catch (Exception) { return null; }
            lock (okumaOnbellegi)
            {
                okumaOnbellegi.Add(new KeyValuePair<TaramaSayfasi, Bitmap>(r.Sayfa, gorsel));
                // At most two pages stay cached. The oldest inserted entry goes first, and a cache
                // hit does not reorder entries.
                while (okumaOnbellegi.Count > 2)
                {
                    KeyValuePair<TaramaSayfasi, Bitmap> eski = okumaOnbellegi[0];
                    Bitmap atilan = eski.Value;
                    okumaOnbellegi.RemoveAt(0);
                    lock (atilan) atilan.Dispose();
                }
            }
            return gorsel;
        }

        /// <summary>
        /// A request that already has a crop uses the whole crop as its kept area. Otherwise the
        /// area is cut from the cached page image.
        /// </summary>
        private List<OkumaKirpigi> KirpiklariHazirla(TaramaIcerigi ic, List<KirpikIstegi> istekler)
        {
            List<OkumaKirpigi> kirpiklar = new List<OkumaKirpigi>();
            foreach (KirpikIstegi r in istekler)
            {
                Bitmap kirpik = r.Kirpik;
                RectangleF yer = kirpik != null
                    ? new RectangleF(0, 0, kirpik.Width, kirpik.Height) : RectangleF.Empty;
                if (kirpik == null && r.Sayfa != null && ic != null)
                {
                    Bitmap kaynak = OkumaGorseli(ic, r);
                    // Locking kaynak keeps it from being disposed by cache eviction while it is
                    // cropped.
                    if (kaynak != null) lock (kaynak) try
                    {
                        // Request coordinates cover r.G by r.Y with margins PayX and PayY on each
                        // side. For example, G=220 and PayX=5 leave 210 wide, and a 2100 px image
                        // gives enOl 10, so Alan.Left 15 maps to (15-5)*10 = 100 px.
                        double icGenislik = r.G - 2 * r.PayX, icYukseklik = r.Y - 2 * r.PayY;
                        // Requests whose inner size is under 1 are skipped.
                        if (icGenislik < 1.0 || icYukseklik < 1.0) continue;
                        double enOl = kaynak.Width / icGenislik;
                        double boyOl = kaynak.Height / icYukseklik;
                        RectangleF taslak = RectangleF.FromLTRB(
                            (float)((r.Alan.Left - r.PayX) * enOl),
                            (float)((r.Alan.Top - r.PayY) * boyOl),
                            (float)((r.Alan.Right - r.PayX) * enOl),
                            (float)((r.Alan.Bottom - r.PayY) * boyOl));
                        Rectangle alan;
                        // PayliAlan returns the pixel area to cut and, in yer, where the requested
                        // area sits inside that cut. Kirp runs only when PayliAlan returns true.
                        if (MetinSecHesap.PayliAlan(taslak, kaynak.Width, kaynak.Height, out alan, out yer))
                            kirpik = Kirp(kaynak, alan);
                    } catch (ArgumentException)
                    { kirpik = null; }
                    if (kirpik != null)
                    {
                        // yer is turned with the same rotation as the crop, so it still marks the
                        // requested area after Dondur.
                        yer = MetinSecHesap.DonmusKutu(yer, kirpik.Width, kirpik.Height, r.Donus);
                        Dondur(kirpik, r.Donus);
                    }
                }
                // Requests that produce no crop are left out, so the list can be shorter than the
                // requests.
                if (kirpik != null) kirpiklar.Add(new OkumaKirpigi { Resim = kirpik, Tutulan = yer });
            }
            return kirpiklar;
        }
    }
}
