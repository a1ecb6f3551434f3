/*
 * Draws a scrollable-height list of groups, each with a header and card rows that may carry a
 * strip of image tiles, and turns mouse input into events. Olc computes every rectangle and writes
 * it into the group, row and tile objects (R, Goz) and into yeniR and ipucuR; OnPaint and the
 * mouse handlers read those stored rectangles, so Olc must run before any hit test, and OnPaint
 * does this on each paint. Olc caches its total height per width until Ayarla, OnResize or a
 * dropped image clears the cache. A left press on a draggable row begins a possible drag,
 * OnMouseMove tracks the drop target in the hedef fields, and OnMouseUp raises either Birakildi or
 * one of the click events.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Globalization;
using System.Security.Cryptography;
namespace SeldeTor {
    internal sealed class KatmanPaneli : Control {
        /// <summary>
        /// BaslikBoy is the header height and also the side of the square eye button, YeniBoy is
        /// both the eye button's inset from the right edge and the height of the new-page strip,
        /// Ara is the gap between rows and Pay the padding above and below a row's text.
        /// </summary>
        const int BaslikBoy = 24, Ara = 6, YeniBoy = 30, Pay = 7;
        /// <summary>
        /// The bool is true when Shift or Ctrl was held during the click.
        /// </summary>
        public event Action<KatmanSatiri, bool> SatirTik;
        public event Action<KatmanSatiri, KatmanYuzu> YuzTik;
        public event Action<KatmanSatiri> CiftTik, GozTik;
        public event Action<KatmanGrubu> BaslikTik;
        /// <summary>
        /// Arguments are the dragged row, the target group's Sayfa (-1 when dropped on the new-page
        /// strip) and the row it was dropped before, or null when dropped on a group header.
        /// </summary>
        public event Action<KatmanSatiri, int, KatmanSatiri> Birakildi;
        /// <summary>
        /// The list passed to Ayarla is kept, not copied, and its objects receive the layout
        /// rectangles from Olc.
        /// </summary>
        List<KatmanGrubu> gruplar = new List<KatmanGrubu>();
        public string Ipucu = "", YeniSayfaYazisi = "";
        Rectangle yeniR, ipucuR;
        /// <summary>
        /// ustSatir is the hovered row and surSatir the row pressed with the left button, which
        /// becomes the dragged row once the mouse moves far enough.
        /// </summary>
        KatmanSatiri ustSatir, surSatir;
        KatmanGrubu ustBaslik;
        bool ustGoz, ustYeni, surukluyor;
        Point basNokta;
        /// <summary>
        /// The drop target under the cursor during a drag: a row (with its group), a group header
        /// alone, or the new-page strip.
        /// </summary>
        KatmanSatiri hedefSatir;
        KatmanGrubu hedefGrup;
        bool hedefYeni;
        /// <summary>
        /// olculen is the cached total height (-1 means stale) and olcuGen the width it was
        /// computed for.
        /// </summary>
        int olculen = -1, olcuGen = -1;
        public KatmanPaneli() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Tasarim.BG;
        }
        /// <summary>
        /// Hover and drag state is reset because it may point at rows that are no longer in the new
        /// list; null becomes an empty list.
        /// </summary>
        public void Ayarla(List<KatmanGrubu> l) { gruplar = l ?? new List<KatmanGrubu>(); ustSatir = null; ustBaslik = null; surSatir = null; surukluyor = false; olculen = -1; Invalidate(); }
        static Font AdYazisi { get { return Tasarim.Metin(9f, true); } }
        static Font AltYazi { get { return Tasarim.Metin(8f, false); } }
        static Font EtiketYazisi { get { return Tasarim.Metin(7.25f, true); } }

        /// <summary>
        /// Drops any tile image whose Height is not positive or whose Height read throws
        /// ArgumentException, and marks the layout stale, because row heights depend on image
        /// heights.
        /// </summary>
        void BirakilanlariAt() {
            bool d = false;
            foreach (KatmanGrubu g in gruplar) foreach (KatmanSatiri s in g.Satirlar) foreach (KatmanYuzu y in s.Yuzler) {
                if (y.Resim != null) try { if (y.Resim.Height <= 0) { y.Resim = null; d = true; } }
                    catch (ArgumentException) { y.Resim = null; d = true; }
            }
            if (d) olculen = -1;
        }
        /// <summary>
        /// Returns the total content height for width w. Example: a row with tiles 40 and 50 high
        /// gets ong = 4+50+12+1 = 67 and height 7+18+14+67+7 = 113; a row with no tile strip is 46
        /// high; each header takes 24+2.
        /// </summary>
        public int Olc(int w) {
            BirakilanlariAt();
            // The cache is only valid for the same width; content changes must go through Ayarla
            // to be remeasured.
            if (w == olcuGen && olculen >= 0) return olculen;
            int y = 0;
            foreach (KatmanGrubu g in gruplar) {
                g.R = new Rectangle(0, y, w, BaslikBoy); y += BaslikBoy + 2;
                foreach (KatmanSatiri s in g.Satirlar) {
                    int ong = 0;
                    // Eksik rows, and rows with no tiles and no ArkaYok placeholder, get no tile
                    // strip; the extra 12 leaves room for the tile labels.
                    if (!s.Eksik && (s.Yuzler.Count > 0 || s.ArkaYok)) {
                        int i = 0; foreach (KatmanYuzu q in s.Yuzler) if (q.Resim != null) i = Math.Max(i, q.Resim.Height);
                        // With no loaded image the strip uses 36, the same height as the
                        // placeholder tiles.
                        if (i == 0) i = 36; ong = 4 + i + 12 + 1;
                    }
                    int e = Pay + 18 + 14 + ong + Pay;
                    s.R = new Rectangle(0, y, w, e);
                    // The eye button sits 30 px from the right edge and 24 px square, leaving a 6
                    // px margin; Eksik rows have no eye, so Goz.Contains is always false for them.
                    s.Goz = s.Eksik ? Rectangle.Empty : new Rectangle(w - YeniBoy, y + Pay - 2, BaslikBoy, BaslikBoy);
                    // Tiles start at x = 40, under the row's name text, and just below its two
                    // text lines.
                    int x = 40, i2 = y + Pay + 18 + 14 + 4;
                    foreach (KatmanYuzu q in s.Yuzler) {
                        // A tile without an image gets a 56 x 36 box.
                        int iw = q.Resim != null ? q.Resim.Width : 56, ih = q.Resim != null ? q.Resim.Height : 36;
                        q.R = new Rectangle(x, i2, iw, ih); x += iw + 8;
                    }
                    y += e + Ara;
                }
            }
            {
                // The new-page strip exists only when there is at least one group and a caption to
                // show.
                bool yeni = gruplar.Count > 0 && !string.IsNullOrEmpty(YeniSayfaYazisi);
                yeniR = yeni ? new Rectangle(0, y, w, YeniBoy) : Rectangle.Empty;
                if (yeni) y += YeniBoy + 6;
                {
                    // The tip height is measured with word wrapping at the control width, never
                    // narrower than 10.
                    int ih = string.IsNullOrEmpty(Ipucu) ? 0 : TextRenderer.MeasureText(Ipucu, AltYazi, new Size(Math.Max(10, w), int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
                    ipucuR = new Rectangle(0, y, w, ih); olculen = y + ih + 4; olcuGen = w;
                    return olculen;
                }
            }
        }
        /// <summary>
        /// Clearing olcuGen forces Olc to recompute on the next paint at the new width.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); olcuGen = -1; }
        protected override void OnPaint(PaintEventArgs e) {
            BirakilanlariAt();
            // Layout is refreshed first so painting and later hit tests use rectangles for the
            // current width.
            Graphics g = e.Graphics; g.Clear(BackColor); Olc(Width); g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            foreach (KatmanGrubu b in gruplar) {
                // A header is highlighted as a drop target only while dragging onto the header
                // itself, not onto one of its rows.
                bool kapsa = surukluyor && ReferenceEquals(hedefGrup, b) && hedefSatir == null;
                if (kapsa || ReferenceEquals(b, ustBaslik)) Tasarim.YuvarlakDoldur(g, b.R, 6f, kapsa ? Tasarim.A(Tasarim.PR, 0.16f) : Tasarim.A(Tasarim.TX, 0.06f));
                string ad = "▾ " + b.Baslik;
                Font f = Tasarim.Metin(8.25f, true);
                // The title width places the Ek text right after it, with the rest of the header
                // width ellipsized.
                int gen = TextRenderer.MeasureText(g, ad, f, new Size(int.MaxValue, BaslikBoy), TextFormatFlags.NoPadding).Width;
                TextRenderer.DrawText(g, ad, f, new Rectangle(b.R.X + 4, b.R.Y, gen + 4, b.R.Height),
                    b.Etkin ? Tasarim.PR : Tasarim.TX2, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                if (!string.IsNullOrEmpty(b.Ek)) TextRenderer.DrawText(g, " · " + b.Ek, Tasarim.Metin(8.25f, false), new Rectangle(b.R.X + 8 + gen, b.R.Y, b.R.Width - gen - 8, b.R.Height), Tasarim.MU, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                foreach (KatmanSatiri s in b.Satirlar) SatirCiz(g, s);
            }
            if (!yeniR.IsEmpty) {
                bool varis = surukluyor && hedefYeni;
                var r = new RectangleF(yeniR.X + 0.5f, yeniR.Y + 0.5f, yeniR.Width - 1, yeniR.Height - 1);
                if (varis) Tasarim.YuvarlakDoldur(g, r, 8f, Tasarim.A(Tasarim.PR, 0.14f));
                using (var yol = Tasarim.Yuvarlak(r, 8f)) using (var kal = new Pen(varis ? Tasarim.PR : Tasarim.KENAR, 1f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash }) g.DrawPath(kal, yol);
                TextRenderer.DrawText(g, YeniSayfaYazisi, AltYazi, yeniR, varis ? Tasarim.PR : Tasarim.MU, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
            }
            if (!string.IsNullOrEmpty(Ipucu)) TextRenderer.DrawText(g, Ipucu, AltYazi, ipucuR, Tasarim.MU, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            // The insertion line is drawn 3 px above the target row, inside the 6 px gap between
            // rows.
            if (surukluyor && hedefSatir != null) {
                using (var kal = new Pen(Tasarim.PR, 3f)) g.DrawLine(kal, hedefSatir.R.X + 4, hedefSatir.R.Y - 3, hedefSatir.R.Right - 4, hedefSatir.R.Y - 3);
            }
        }
        /// <summary>
        /// Paints one row card from the rectangles Olc stored; Eksik rows get a dashed border and
        /// no drag handle, and Disari rows are drawn at half alpha.
        /// </summary>
        void SatirCiz(Graphics g, KatmanSatiri r) {
            var kutu = new RectangleF(r.R.X + 0.5f, r.R.Y + 0.5f, r.R.Width - 1, r.R.Height - 1);
            Color zemin = r.Eksik ? Tasarim.A(Tasarim.WA, 0.10f) : Tasarim.CARD;
            Tasarim.YuvarlakDoldur(g, kutu, 9f, zemin);
            using (var yol = Tasarim.Yuvarlak(kutu, 9f))
            using (var kal = new Pen(r.Secili ? Tasarim.PR : ReferenceEquals(r, ustSatir) ? Tasarim.A(Tasarim.PR, 0.45f) : Tasarim.KENAR, r.Secili ? 1.6f : 1f)) {
                if (r.Eksik) kal.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                g.DrawPath(kal, yol);
            }
            float sc = r.Disari ? 0.5f : 1f;
            Color tx = Tasarim.A(Tasarim.TX, sc), soluk = Tasarim.A(Tasarim.MU, sc);
            int y = r.R.Y + Pay;
            if (!r.Eksik) TextRenderer.DrawText(g, "⋮⋮", Tasarim.Metin(8f, true), new Rectangle(r.R.X + 4, y, 12, 18), Tasarim.A(Tasarim.MU, 0.7f * sc), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
            var daire = new Rectangle(r.R.X + 17, y, 18, 18);
            using (var fc = new SolidBrush(r.Eksik ? Tasarim.A(Tasarim.MU, 0.45f) : Tasarim.A(Tasarim.PR, sc))) g.FillEllipse(fc, daire);
            TextRenderer.DrawText(g, r.Eksik ? "·" : r.No.ToString(CultureInfo.InvariantCulture), Tasarim.Metin(7.5f, true), daire, Color.White, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
            Color zemT, yaziT; float a;
            string etiket = r.Tur ?? "";
            // The tag colours depend on the Tur string: "Belge", "eksik" or anything else.
            if (r.Tur == "Belge") { zemT = Color.FromArgb(227, 240, 251); yaziT = Color.FromArgb(29, 79, 134); a = 1f; }
            else if (r.Tur == "eksik") { zemT = yaziT = Tasarim.WA; a = 0.22f; }
            else { zemT = yaziT = Tasarim.PR; a = 0.14f; }
            int etw = TextRenderer.MeasureText(g, etiket, EtiketYazisi, new Size(int.MaxValue, 14), TextFormatFlags.NoPadding).Width + 10;
            // The tag is right-aligned just left of the eye button, or 8 px from the edge when the
            // row has no eye.
            int x2 = r.Goz.IsEmpty ? r.R.Right - 8 : r.Goz.X - 4;
            var etR = new Rectangle(x2 - etw, y + 2, etw, 14);
            Tasarim.YuvarlakDoldur(g, etR, 4f, Tasarim.A(zemT, a * sc));
            TextRenderer.DrawText(g, etiket, EtiketYazisi, etR, Tasarim.A(yaziT, sc), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
            // The name shrinks to end 4 px before the tag, but is never narrower than 10 px.
            var ad = new Rectangle(r.R.X + 40, y, Math.Max(10, etR.X - 4 - (r.R.X + 40)), 18);
            var alt = new Rectangle(r.R.X + 40, y + 18, r.R.Width - 48, 14);
            TextRenderer.DrawText(g, r.Ad ?? "", AdYazisi, ad, tx, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, r.Alt ?? "", AltYazi, alt, soluk, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            if (!r.Goz.IsEmpty) {
                if (ReferenceEquals(r, ustSatir) && ustGoz) Tasarim.YuvarlakDoldur(g, r.Goz, 6f, Tasarim.A(Tasarim.TX, 0.08f));
                // An explicit Simge name wins; otherwise the icon reflects whether the row is
                // Disari.
                Simge.Ciz(g, r.Simge ?? (r.Disari ? "gozKapali" : "goz"), new RectangleF(r.Goz.X + 4, r.Goz.Y + 4, 16, 16), Tasarim.TX2, 1.75f, 24f);
            }
            int ox = r.R.X + 40;
            foreach (KatmanYuzu p in r.Yuzler) {
                if (p.Resim != null) {
                    // Save and Restore keep the CompositingQuality change from leaking into later
                    // drawing.
                    var eski = g.Save();
                    if (r.Disari) g.CompositingQuality = CompositingQuality.HighQuality;
                    g.DrawImage(p.Resim, p.R);
                    g.Restore(eski);
                    // Disari tiles are veiled with half-transparent card colour so they look
                    // faded.
                    if (r.Disari) using (var sol = new SolidBrush(Tasarim.A(Tasarim.CARD, 0.5f))) g.FillRectangle(sol, p.R);
                }
                using (var kal = new Pen(p.Secili ? Tasarim.PR : Tasarim.KENAR, p.Secili ? 2f : 1f)) g.DrawRectangle(kal, p.Secili ? Rectangle.Inflate(p.R, 1, 1) : p.R);
                TextRenderer.DrawText(g, p.Etiket, Tasarim.Metin(7.5f, false), new Rectangle(p.R.X - 6, p.R.Bottom + 1, p.R.Width + 12, 12), soluk, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
                // ox follows the right edge of the last tile, so the ArkaYok placeholder is drawn
                // after the tiles.
                ox = p.R.Right + 8;
            }
            if (r.ArkaYok && !r.Eksik) {
                // The placeholder matches the first tile's image height, or 36, and the first
                // tile's top when there is one.
                int ih = r.Yuzler.Count > 0 && r.Yuzler[0].Resim != null ? r.Yuzler[0].Resim.Height : 36;
                int iy = r.Yuzler.Count > 0 ? r.Yuzler[0].R.Y : r.R.Y + Pay + 18 + 14 + 4;
                var kut = new Rectangle(ox, iy, 58, ih);
                using (var kal = new Pen(Tasarim.A(Tasarim.WA, 0.8f), 1f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash }) g.DrawRectangle(kal, kut);
                TextRenderer.DrawText(g, "arka yok", Tasarim.Metin(7.5f, false), kut, Tasarim.WA, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
            }
        }
        /// <summary>
        /// Headers are tested before their rows; on a header it returns null with grup set, and in
        /// the gaps between rows or below the list both are null.
        /// </summary>
        KatmanSatiri SatirBul(Point p, out KatmanGrubu grup) {
            grup = null;
            foreach (KatmanGrubu b in gruplar) {
                if (b.R.Contains(p)) { grup = b; return null; }
                foreach (KatmanSatiri s in b.Satirlar) if (s.R.Contains(p)) { grup = b; return s; }
            }
            return null;
        }
        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            // A drag starts only after the left button has moved more than 5 px in either axis
            // from the press point.
            if (surSatir != null && (e.Button & MouseButtons.Left) != 0) {
                if (!surukluyor && (Math.Abs(e.X - basNokta.X) > 5 || Math.Abs(e.Y - basNokta.Y) > 5)) surukluyor = true;
                if (surukluyor) { HedefBul(e.Location); Cursor = Cursors.SizeAll; Invalidate(); return; }
            }
            KatmanGrubu grup; var s = SatirBul(e.Location, out grup);
            var baslik = s == null ? grup : null;
            bool goz = s != null && s.Goz.Contains(e.Location);
            bool yeni = yeniR.Contains(e.Location);
            // The hand cursor shows over rows and over headers whose Sayfa is not negative.
            Cursor = s != null || (baslik != null && baslik.Sayfa >= 0) ? Cursors.Hand : Cursors.Default;
            // When nothing hovered has changed, the tooltip update and repaint are skipped.
            if (ReferenceEquals(s, ustSatir) && ReferenceEquals(baslik, ustBaslik) && goz == ustGoz && yeni == ustYeni) return;
            ustSatir = s; ustBaslik = baslik != null && baslik.Sayfa >= 0 ? baslik : null; ustGoz = goz; ustYeni = yeni;
            // The eye tooltip depends on the row's Simge and Disari state; the header tooltip
            // appears only on headers with a page.
            string ipucu = goz ? s.Simge == "x" ? "Seçimi sil (Delete)" : s.Disari ? "Baskıya geri al" : "Baskıdan çıkar (silinmez)"
                : baslik != null && baslik.Sayfa >= 0 ? "Sayfayı açar, bütün belgelerini seçer · satırı buraya bırakın: bu sayfaya taşınır" : null;
            this.ipucu.SetToolTip(this, ipucu);
            Invalidate();
        }
        /// <summary>
        /// Headers of groups with negative Sayfa, Disari and Eksik rows, and the dragged row itself
        /// are never drop targets.
        /// </summary>
        void HedefBul(Point p) {
            hedefSatir = null; hedefGrup = null; hedefYeni = false;
            if (yeniR.Contains(p)) { hedefYeni = true; return; }
            KatmanGrubu grup;
            var s = SatirBul(p, out grup);
            if (grup == null || grup.Sayfa < 0) return;
            if (s == null) { hedefGrup = grup; return; }
            if (s.Disari || s.Eksik || ReferenceEquals(s, surSatir)) return;
            hedefSatir = s; hedefGrup = grup;
        }
        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            // Hover state is kept during a drag, since Capture keeps the mouse events coming.
            if (surukluyor) return;
            ustSatir = null; ustBaslik = null; ustGoz = false; ustYeni = false; Invalidate();
        }
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            KatmanGrubu g; var s = SatirBul(e.Location, out g);
            // Only rows that are neither Disari nor Eksik can be dragged, and a press on the eye
            // button never starts a drag.
            surSatir = s != null && !s.Disari && !s.Eksik && !s.Goz.Contains(e.Location) ? s : null;
            basNokta = e.Location; surukluyor = false;
            // Capturing the mouse keeps move and up events arriving even outside the control.
            if (surSatir != null) Capture = true;
        }
        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            // The drag state is copied and cleared before any event is raised, so the panel is
            // idle whatever the handler does.
            var surulen = surSatir; bool sur = surukluyor;
            surSatir = null; surukluyor = false; Capture = false; Cursor = Cursors.Default;
            if (sur) {
                var hs = hedefSatir; var hg = hedefGrup; bool yeni = hedefYeni;
                hedefSatir = null; hedefGrup = null; hedefYeni = false; Invalidate();
                if (Birakildi == null || surulen == null) return;
                // Dropping on the new-page strip reports page -1 and no row.
                if (yeni) { Birakildi(surulen, -1, null); return; }
                if (hs != null) Birakildi(surulen, hg.Sayfa, hs);
                else if (hg != null) Birakildi(surulen, hg.Sayfa, null);
                return;
            }
            // Without a drag, the click goes to the header, then the eye button, then a tile, then
            // the row.
            KatmanGrubu gk;
            var s = SatirBul(e.Location, out gk);
            if (s == null) { if (gk != null && gk.Sayfa >= 0 && BaslikTik != null) BaslikTik(gk); return; }
            if (s.Goz.Contains(e.Location)) { if (GozTik != null) GozTik(s); return; }
            // With Shift or Ctrl held, a click on a tile counts as a row click with the modifier
            // flag set.
            if ((System.Windows.Forms.Control.ModifierKeys & (System.Windows.Forms.Keys.Shift | System.Windows.Forms.Keys.Control)) == 0)
                foreach (KatmanYuzu p in s.Yuzler) if (p.R.Contains(e.Location)) { if (YuzTik != null) YuzTik(s, p); return; }
            if (SatirTik != null) SatirTik(s, (System.Windows.Forms.Control.ModifierKeys & (System.Windows.Forms.Keys.Shift | System.Windows.Forms.Keys.Control)) != 0);
        }
        protected override void OnMouseDoubleClick(MouseEventArgs e) {
            base.OnMouseDoubleClick(e);
            // Double clicks with Shift or Ctrl, and double clicks on the eye button, raise
            // nothing.
            if (e.Button != MouseButtons.Left || (System.Windows.Forms.Control.ModifierKeys & (System.Windows.Forms.Keys.Shift | System.Windows.Forms.Keys.Control)) != 0) return;
            KatmanGrubu g; var s = SatirBul(e.Location, out g);
            if (s != null && CiftTik != null && !s.Goz.Contains(e.Location)) CiftTik(s);
        }
        /// <summary>
        /// This tooltip object is separate from the Ipucu text drawn below the list, and it is
        /// disposed with the control.
        /// </summary>
        readonly System.Windows.Forms.ToolTip ipucu = new System.Windows.Forms.ToolTip();
        protected override void Dispose(bool disposing) { if (disposing) ipucu.Dispose(); base.Dispose(disposing); }
    }
}
