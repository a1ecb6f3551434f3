/*
 * Provides four custom-drawn WinForms controls and a dialog for working with templates.
 * SablonListesi draws a scrolling list of KitaplikSablonu rows, each 76 pixels tall, and raises
 * SecimDegisti when a click or arrow key picks a row. It has nothing to show until Doldur supplies
 * the items and the two formatting callbacks. CipKutusu wraps strings into rounded chips, and its
 * Yukseklik method lets a container size it using the same wrapping rule that OnPaint uses.
 * SablonOnizleme runs a Sablon through YerlesimHesap and draws the resulting boxes on a 210 by 297
 * page scaled to fit, and SablonAdiPenceresi asks for a template name, checking it on every
 * keystroke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SeldeTor
{
    /// <summary>
    /// The selection is stored as a template Id rather than a row index, so it still holds after
    /// Doldur replaces the list; if the new list lacks that Id, no row is highlighted and Sira
    /// returns -1.
    /// </summary>
    internal sealed class SablonListesi : Control
    {
        public event EventHandler SecimDegisti;

        private List<KitaplikSablonu> ogeler = new List<KitaplikSablonu>();
        private Func<int, string> kullanim;
        private Func<DateTime, string> tarih;
        /// <summary>
        /// -1 means nothing is selected.
        /// </summary>
        private long secili = -1;
        /// <summary>
        /// kaydirma is the scroll offset in pixels from the top of the first row; ustteki is the
        /// row under the mouse, or -1.
        /// </summary>
        private int kaydirma, ustteki = -1;
        private const int SatirY = 76;

        public SablonListesi()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true;
            AccessibleRole = AccessibleRole.List;
            AccessibleName = "Şablonlar";
        }

        /// <summary>
        /// Setting this scrolls the row into view but, unlike Sec, does not raise SecimDegisti.
        /// </summary>
        public long SeciliId
        {
            get { return secili; }
            set
            {
                secili = value;
                Gorunur();
                Invalidate();
            }
        }

        public void Doldur(List<KitaplikSablonu> l, Func<int, string> kullanim, Func<DateTime, string> tarih)
        {
            ogeler = l ?? new List<KitaplikSablonu>();
            this.kullanim = kullanim;
            this.tarih = tarih;
            // Clamps the old scroll offset to the new maximum. With 10 items and Height 300 the
            // maximum is 760-300=460, so 500 becomes 460; a list that fits has a maximum of 0.
            kaydirma = Math.Max(0, Math.Min(kaydirma, Math.Max(0, ogeler.Count * SatirY - Height)));
            Invalidate();
        }

        private int Sira(long id)
        {
            // Linear search that returns the first match, so duplicate Ids resolve to the earliest
            // row.
            for (int i = 0; i < ogeler.Count; i++) if (ogeler[i].Id == id) return i;
            return -1;
        }

        private void Sec(int i)
        {
            // A click below the last row gives an index past the end, which is ignored, so the
            // current selection stays.
            if (i < 0 || i >= ogeler.Count) return;
            secili = ogeler[i].Id;
            Gorunur();
            Invalidate();
            // The handler is copied to a local before the null check so that the check and the
            // call use the same delegate.
            EventHandler h = SecimDegisti;
            if (h != null) h(this, EventArgs.Empty);
        }

        private void Gorunur()
        {
            // Scrolls by the least amount that shows the whole row. For row 5 with Height 200 and
            // offset 0, the bottom edge at 456 exceeds 200, so the offset becomes 256; for row 1
            // with offset 256, the top edge at 76 is above it, so the offset becomes 76.
            int i = Sira(secili);
            if (i < 0) return;
            if (i * SatirY < kaydirma) kaydirma = i * SatirY;
            else if ((i + 1) * SatirY > kaydirma + Height) kaydirma = (i + 1) * SatirY - Height;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            // Maps the pixel to a row by integer division: e.Y 100 with offset 76 gives 176/76,
            // which is row 2.
            Sec((e.Y + kaydirma) / SatirY);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int s = (e.Y + kaydirma) / SatirY;
            // Past the last row the hover is cleared, so empty space is never highlighted.
            if (s >= ogeler.Count) s = -1;
            if (s != ustteki) { ustteki = s; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            ustteki = -1;
            Invalidate();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Each wheel event scrolls exactly one row in the direction of Delta's sign, whatever
            // its size; +120 lowers the offset by 76. The result is clamped the same way as in
            // Doldur.
            kaydirma = Math.Max(0, Math.Min(kaydirma - Math.Sign(e.Delta) * SatirY, Math.Max(0, ogeler.Count * SatirY - Height)));
            Invalidate();
        }

        protected override bool IsInputKey(Keys k)
        {
            // Marking the arrow keys as input keys sends them to OnKeyDown instead of letting them
            // move focus.
            if (k == Keys.Up || k == Keys.Down) return true;
            return base.IsInputKey(k);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // With no selection, i is -1, so both Up and Down select row 0. On an empty list the
            // index is out of range and Sec ignores it. Up on the first row selects row 0 again
            // and raises SecimDegisti again.
            int i = Sira(secili);
            if (e.KeyCode == Keys.Up) { Sec(Math.Max(0, i - 1)); e.Handled = true; }
            else if (e.KeyCode == Keys.Down) { Sec(Math.Min(ogeler.Count - 1, i + 1)); e.Handled = true; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Tasarim.ArkaRenk(this));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Font bas = Tasarim.Metin(10f, true), kck = Tasarim.Metin(8.75f, false);
            for (int i = 0; i < ogeler.Count; i++)
            {
                int y = i * SatirY - kaydirma;
                // Rows lying wholly above or below the visible area are skipped.
                if (y + SatirY < 0 || y > Height) continue;
                KitaplikSablonu s = ogeler[i];
                // The half-pixel offsets place the 1-pixel outline on pixel centres; the card is
                // inset 3.5 pixels at the top and bottom of its 76-pixel row.
                RectangleF r = new RectangleF(0.5f, y + 3.5f, Width - 1, SatirY - 7);
                bool buSecili = s.Id == secili;
                // A selected row takes precedence over a hovered row, and a hovered row over a
                // plain one.
                Color zemin = buSecili ? Tasarim.Kar(Tasarim.PR, Tasarim.CARD, 0.16f) : (i == ustteki ? Tasarim.Kar(Tasarim.KONTRAST, Tasarim.CARD, 0.04f) : Tasarim.CARD);
                Tasarim.YuvarlakDoldur(g, r, 9, zemin);
                if (buSecili) Tasarim.YuvarlakCiz(g, r, 9, Tasarim.PR, 1f);
                int sol = 14, gen = Width - 28;
                int ad = gen;
                // The badge appears when either flag is set. It is right-aligned inside the
                // 14-pixel side padding, and the name then ends 8 pixels before the badge, never
                // narrower than 20 pixels.
                if (s.Hazir || s.HerkeseAcik)
                {
                    Size ds = TextRenderer.MeasureText(g, "Hazır", kck, new Size(200, 20), TextFormatFlags.NoPadding);
                    // With Width 300, gen is 272; if the text is 40 wide, the badge is 54 wide at
                    // X 232, and the name gets 232-14-8=210 pixels.
                    RectangleF dr = new RectangleF(sol + gen - ds.Width - 14, y + 12, ds.Width + 14, 19);
                    Tasarim.YuvarlakDoldur(g, dr, 9, Tasarim.Kar(Tasarim.AC, Tasarim.CARD, 0.18f));
                    TextRenderer.DrawText(g, "Hazır", kck, Rectangle.Round(dr), Tasarim.AC, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    ad = Math.Max(20, (int)dr.X - sol - 8);
                }
                TextRenderer.DrawText(g, s.Ad, bas, new Rectangle(sol, y + 10, ad, 22), Tasarim.TX, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                // A null Listeler counts as zero; the count is passed to the usage callback and
                // sets the colour of that line.
                int sayi = s.Listeler == null ? 0 : s.Listeler.Count;
                // Before Doldur runs, the callbacks are null and empty text is drawn.
                TextRenderer.DrawText(g, kullanim == null ? "" : kullanim(sayi), kck, new Rectangle(sol, y + 32, gen, 18), sayi > 0 ? Tasarim.AC : Tasarim.MU, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, "Son değişiklik " + (tarih == null ? "" : tarih(s.Guncelleme)), kck, new Rectangle(sol, y + 50, gen, 18), Tasarim.MU, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            if (ogeler.Count == 0) TextRenderer.DrawText(g, "Şablon bulunamadı.", kck, new Rectangle(4, 8, Width - 8, 20), Tasarim.MU, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // The focus border is drawn only when the control has focus and Windows is showing
            // focus cues.
            if (Focused && ShowFocusCues) using (Pen p = new Pen(Tasarim.ODAK, 1f)) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }
    }

    internal sealed class CipKutusu : Control
    {
        private List<string> cipler = new List<string>();
        /// <summary>
        /// noktali draws a dot before each chip's text and makes each chip 8 pixels wider (26
        /// instead of 18 of padding).
        /// </summary>
        private bool noktali;

        public CipKutusu()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // The control cannot take focus; it only displays.
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
        }

        public void Ayarla(List<string> l, bool noktali)
        {
            cipler = l ?? new List<string>();
            this.noktali = noktali;
            // The chip texts joined with commas become the accessible name, so a screen reader
            // reads every chip.
            AccessibleName = string.Join(", ", cipler.ToArray());
            Invalidate();
        }

        /// <summary>
        /// Predicts the height needed at width w. With w 200 and three chips 90 wide: the first
        /// leaves x at 96, the second fits (186≤200) and leaves x at 192, the third wraps to a
        /// second row, so the result is 60. An empty list gives 24.
        /// </summary>
        public int Yukseklik(int w)
        {
            int x = 0, satir = cipler.Count > 0 ? 1 : 0;
            if (cipler.Count == 0) return 24;
            int i, x2;
            i = 0;
            while (i < cipler.Count)
            {
                string metin = cipler[i];
                // Each chip is capped at the full width, so an overlong chip fills a row on its
                // own and wraps its followers.
                x2 = Math.Min(w, Genislik(metin));
                if (x > 0 && x + x2 > w) { satir++; x = 0; }
                // The 6-pixel gap after each chip counts in the next fit test.
                x += x2 + 6;
                i++;
            }
            return Math.Max(24, satir * 30);
        }

        /// <summary>
        /// Measuring and drawing use the same font, so the computed widths match what is painted.
        /// </summary>
        private Font Yazi { get { return Tasarim.Metin(8.75f, true); } }
        private int Genislik(string c) { return Tasarim.Olc(c, Yazi) + (noktali ? 26 : 18); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Tasarim.ArkaRenk(this));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int x = 0, y = 0;
            foreach (string c in cipler)
            {
                    // Uses the same cap, gap and wrap test as Yukseklik; if the control is shorter
                    // than Yukseklik(Width), the lower rows are cut off.
                    int gen = Math.Min(Width, Genislik(c));
                    if (x > 0 && x + gen > Width) { y += 30; x = 0; }
                    RectangleF r = new RectangleF(x + 0.5f, y + 0.5f, gen - 1, 23);
                    Tasarim.YuvarlakDoldur(g, r, 11.5f, Tasarim.CARD);
                    Tasarim.YuvarlakCiz(g, r, 11.5f, Tasarim.KENAR, 1f);
                    int sx = x + 9;
                    if (noktali)
                    {
                        // The 6-pixel dot at y+9 is centred vertically in the 24-pixel chip.
                        using (SolidBrush fb = new SolidBrush(Tasarim.PR)) g.FillEllipse(fb, sx, y + 9, 6, 6);
                        sx += 11;
                    }
                    // The text width is clamped at zero so a very narrow chip does not produce a
                    // negative rectangle.
                    TextRenderer.DrawText(g, c, Yazi, new Rectangle(sx, y, Math.Max(0, x + gen - sx - 8), 24), Tasarim.TX2, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                x += gen + 6;
            }
        }
    }

    internal sealed class SablonOnizleme : Control
    {
        /// <summary>
        /// In Kucuk mode the control shows page 0 only, as type-coloured outlines, with no page
        /// buttons. It lets mouse input pass through, and it expands extra document copies through
        /// SayfaYerleri.
        /// </summary>
        public bool Kucuk;
        public List<YerlesimKutusu> Kutular = new List<YerlesimKutusu>();
        private int sayfaSayisi = 1, sayfa;
        /// <summary>
        /// Rebuilt on every paint; OnMouseDown tests clicks against the rectangles from the last
        /// paint.
        /// </summary>
        private readonly List<Rectangle> sayfaDugmeleri = new List<Rectangle>();

        public SablonOnizleme()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            AccessibleRole = AccessibleRole.Graphic;
            AccessibleName = "Şablon önizlemesi";
        }

        public void Kur(Sablon s)
        {
            List<SigdirOge> ogeler;
            // Any exception during layout leaves the box list empty, so a blank page is drawn
            // instead of the error propagating.
            try
            {
                ogeler = YerlesimHesap.YuvaOgeleri(s);
                // Copies are added before layout so that they are placed like the other items.
                if (Kucuk) SayfaYerleri(s, ogeler);
                Kutular = YerlesimHesap.Kutular(YerlesimHesap.SablonYerlesimi(s, ogeler));
            }
            catch (Exception)
            {
                Kutular = new List<YerlesimKutusu>();
            }
            sayfaSayisi = 1;
            // The page count is the highest Sayfa plus one, at least 1; boxes on pages 0 and 2
            // give 3 pages.
            foreach (YerlesimKutusu k in Kutular) sayfaSayisi = Math.Max(sayfaSayisi, k.Sayfa + 1);
            // Goes back to the first page if the shown page no longer exists.
            if (sayfa >= sayfaSayisi) sayfa = 0;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            for (int i = 0; i < sayfaDugmeleri.Count; i++)
                if (sayfaDugmeleri[i].Contains(e.Location)) { sayfa = i; Invalidate(); return; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Tasarim.ArkaRenk(this));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int dugmeAlani = sayfaSayisi > 1 && !Kucuk ? 28 : 0;
            // One scale fits the 210 by 297 page inside the space, minus the button strip. With
            // Width 212 and Height 400 and no buttons, s is min(1, 1.34)=1; the page is centred
            // horizontally with its top at y 1.
            float s = Math.Min((Width - 2) / 210f, (Height - 2 - dugmeAlani) / 297f);
            float ox = (Width - 210f * s) / 2f, oy = 1;
            g.FillRectangle(Brushes.White, ox, oy, 210f * s, 297f * s);
            using (Pen kl = new Pen(Tasarim.KENAR)) g.DrawRectangle(kl, ox, oy, 210f * s, 297f * s);
            Font kck = Tasarim.Metin(7.5f, false);
            foreach (YerlesimKutusu k in Kutular)
            {
                // Thumbnail mode draws only page-0 boxes, in its own style.
                if (Kucuk) { if (k.Sayfa == 0) TurluKutuCiz(g, k, s, ox, oy); continue; }
                if (k.Sayfa != sayfa) continue;
                YerlesimDuzenleyici.KutuCiz(g, k, s, ox, oy, null, kck);
            }
            sayfaDugmeleri.Clear();
            if (sayfaSayisi > 1 && !Kucuk)
            {
                Font db = Tasarim.Metin(8.5f, true);
                const int en = 26, bosluk = 4;
                // Centres the button row: for 3 pages the total is 3*26+2*4=86 pixels.
                int toplam = sayfaSayisi * en + (sayfaSayisi - 1) * bosluk;
                int bas = (Width - toplam) / 2, y = Height - 24;
                for (int i = 0; i < sayfaSayisi; i++)
                {
                    Rectangle r = new Rectangle(bas + i * (en + bosluk), y, en, 22);
                    sayfaDugmeleri.Add(r);
                    Tasarim.YuvarlakDoldur(g, r, 6, i == sayfa ? Tasarim.PR : Tasarim.CARD);
                    TextRenderer.DrawText(g, (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), db, r, i == sayfa ? Color.White : Tasarim.TX2, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
                }
            }
        }

        // Küçük önizleme fare için saydamdır; tıklamalar alttaki denetime geçer.
        protected override void WndProc(ref Message m)
        {
            const int WM_NCHITTEST = 0x0084;
            // Answering WM_NCHITTEST with -1 (HTTRANSPARENT) makes Windows deliver the mouse
            // message to the window underneath in the same thread.
            if (Kucuk && m.Msg == WM_NCHITTEST) { m.Result = new IntPtr(-1); return; }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Counts the faces whose Yuz is "sayfa" for each Oge, then adds count-1 copies of each
        /// matching "belge" item, so an item with three such faces appears three times. Copies
        /// carry only SablonOge, Tur, Boy and Ad.
        /// </summary>
        private static void SayfaYerleri(Sablon s, List<SigdirOge> ogeler)
        {
            if (s == null || s.Yuzler == null) return;
            Dictionary<int, int> sayfalar = new Dictionary<int, int>();
            foreach (SablonYuzu y in s.Yuzler)
            {
                if (y == null || y.Yuz != "sayfa") continue;
                int var;
                // TryGetValue leaves var at 0 for a new key, so the first face stores 1.
                sayfalar.TryGetValue(y.Oge, out var);
                sayfalar[y.Oge] = var + 1;
            }
            // n is read before the loop so that the copies appended to ogeler are not themselves
            // expanded.
            int i, n = ogeler.Count;
            for (i = 0; i < n; i++)
            {
                SigdirOge o = ogeler[i];
                int say;
                if (o.Tur != "belge" || !sayfalar.TryGetValue(o.SablonOge, out say)) continue;
                int k;
                for (k = 1; k < say; k++)
                    ogeler.Add(new SigdirOge { SablonOge = o.SablonOge, Tur = "belge", Boy = o.Boy, Ad = o.Ad });
            }
        }

        /// <summary>
        /// Each type has two tones; the first is chosen only when zeminde is true and Tasarim.Acik
        /// is false. Any type other than "kimlik" or "kart", null included, gets the third pair.
        /// </summary>
        internal static Color TurRengi(string tur, bool zeminde)
        {
            bool zemin = zeminde && !Tasarim.Acik;
            return tur == "kimlik" ? (zemin ? Color.FromArgb(96, 165, 250) : Color.FromArgb(59, 130, 246)) :
                   tur == "kart"   ? (zemin ? Color.FromArgb(251, 191, 36) : Color.FromArgb(245, 158, 11)) :
                                     (zemin ? Color.FromArgb(52, 211, 153) : Color.FromArgb(16, 185, 129));
        }

        /// <summary>
        /// Fill colours per type, using the same fallback as TurRengi.
        /// </summary>
        private static Color TurZemini(string tur)
        {
            return tur == "kimlik" ? Color.FromArgb(219, 234, 254) :
                   tur == "kart"   ? Color.FromArgb(254, 243, 199) :
                                     Color.FromArgb(209, 250, 229);
        }

        private static void TurluKutuCiz(Graphics g, YerlesimKutusu k, float s, float ox, float oy)
        {
            // A box with no Oge is drawn as "belge".
            string tur = k.Oge == null ? "belge" : k.Oge.Tur;
            // Saving and restoring the state keeps the translate and rotate from affecting the
            // boxes drawn after this one.
            GraphicsState eski = g.Save();
            try
            {
                // Moves the origin to the box centre and rotates by Aci degrees, so the rectangle
                // is drawn centred on the origin. The 2-pixel minimum keeps tiny boxes visible.
                g.TranslateTransform(ox + (float)k.OrtaX * s, oy + (float)k.OrtaY * s);
                g.RotateTransform((float)k.Aci);
                float gen = Math.Max(2f, (float)k.G * s), yuk = Math.Max(2f, (float)k.H * s);
                using (SolidBrush sb = new SolidBrush(TurZemini(tur))) g.FillRectangle(sb, -gen / 2, -yuk / 2, gen, yuk);
                using (Pen p = new Pen(TurRengi(tur, false), 1f)) g.DrawRectangle(p, -gen / 2, -yuk / 2, gen, yuk);
            }
            finally { g.Restore(eski); }
        }
    }

    internal sealed class SablonAdiPenceresi : Form
    {
        /// <summary>
        /// Ad and ListeyeAta are set only when Kaydet succeeds, along with DialogResult.OK.
        /// </summary>
        public string Ad;
        public bool ListeyeAta;
        public const string AdYok = "Şablon adı yazın.";
        private readonly TextBox tAd;
        private readonly CheckBox cAta;
        private readonly Label lUyari;
        private readonly SkButon bKaydet;
        /// <summary>
        /// Passed with the trimmed name to HazirListeler.SablonAdiVar on every check.
        /// </summary>
        private readonly long haric;

        public SablonAdiPenceresi(string baslik, string varsayilan, long haric, string listeAdi)
        {
            this.haric = haric;
            Text = baslik;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            // The dialog is 36 pixels taller when the list checkbox is shown.
            ClientSize = new Size(440, listeAdi == null ? 186 : 222);
            BackColor = Tasarim.BG;
            ForeColor = Tasarim.TX;
            Font = Tasarim.Metin(9.75f, false);
            KeyPreview = true;
            Label bas = SablonlarPenceresi.Etiket(baslik, 0, Tasarim.TX, true);
            bas.Font = Tasarim.Baslik(13f, true);
            bas.Bounds = new Rectangle(20, 14, 400, 28);
            Label tl = SablonlarPenceresi.Etiket("Şablon adı", 9, Tasarim.TX2, true);
            tl.Bounds = new Rectangle(20, 52, 400, 18);
            tAd = new TextBox();
            tAd.BorderStyle = BorderStyle.FixedSingle;
            tAd.BackColor = Tasarim.HALKA;
            tAd.ForeColor = Tasarim.TX;
            tAd.Font = Tasarim.Metin(10.5f, false);
            tAd.MaxLength = 60;
            tAd.Bounds = new Rectangle(20, 74, 400, 26);
            tAd.Text = varsayilan ?? "";
            tAd.AccessibleName = "Şablon adı";
            lUyari = SablonlarPenceresi.Etiket("", 9, Tasarim.WA, false);
            lUyari.Bounds = new Rectangle(20, 104, 400, 20);
            int alt = 128;
            // The checkbox is always created so that Kaydet can read it; when listeAdi is null it
            // stays hidden and ListeyeAta ends up false.
            cAta = new CheckBox { Visible = listeAdi != null };
            if (listeAdi != null)
            {
                cAta.Text = "Bu listeye ata: " + listeAdi;
                cAta.Checked = true;
                cAta.AutoSize = false;
                cAta.UseMnemonic = false;
                cAta.ForeColor = Tasarim.TX;
                cAta.BackColor = Tasarim.BG;
                cAta.Font = Tasarim.Metin(9.25f, false);
                cAta.Bounds = new Rectangle(20, alt, 400, 24);
                alt += 34;
            }
            SkButon bIptal = SablonlarPenceresi.Dugme("Vazgeç", DugmeBicimi.Ikincil);
            bIptal.DialogResult = DialogResult.Cancel;
            bKaydet = SablonlarPenceresi.Dugme("Kaydet", DugmeBicimi.Birincil);
            // Places the buttons at the bottom right, centred vertically in the AltYukseklik band.
            bKaydet.Location = new Point(420 - bKaydet.Width, ClientSize.Height - SablonlarPenceresi.AltYukseklik / 2 - bKaydet.Height / 2);
            bIptal.Location = new Point(bKaydet.Left - 8 - bIptal.Width, bKaydet.Top);
            bKaydet.Click += delegate { Kaydet(); };
            Controls.AddRange(new Control[] { bas, tl, tAd, lUyari, cAta, bIptal, bKaydet });
            CancelButton = bIptal;
            tAd.TextChanged += delegate { Denetle(); };
            // The initial check disables Kaydet when the default name is empty or already taken.
            Denetle();
            // Focus and the text selection are applied once the form is shown.
            Shown += delegate { tAd.Focus(); tAd.SelectAll(); };
        }

        private bool Denetle()
        {
            // The text is trimmed, so a name of only spaces counts as empty.
            string a = (tAd.Text == null ? "" : tAd.Text).Trim();
            string uyari = a.Length == 0 ? AdYok : (HazirListeler.SablonAdiVar(a, haric) ? "Bu adda bir şablon var. Başka bir ad yazın." : "");
            lUyari.Text = uyari;
            bKaydet.Enabled = uyari.Length == 0;
            return uyari.Length == 0;
        }

        private void Kaydet()
        {
            if (!Denetle()) return;
            Ad = tAd.Text.Trim();
            ListeyeAta = cAta.Visible && cAta.Checked;
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Enter saves from any control, even while the Kaydet button is disabled, because
            // Kaydet runs Denetle again and stops on failure.
            if (keyData == Keys.Return) { Kaydet(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Called after the base handler, once the window handle exists.
            Tasarim.KoyuBaslik(this);
        }
    }
}
