/*
 * Draws a strip of document tabs and turns mouse input into tab actions, with the tab order and
 * the active tab held by the shared SekmeHesap object. Each paint and each hit test recomputes the
 * tab rectangles from that model, so the drawn tabs and the clickable areas always agree. A left
 * press selects a tab and may start a drag that reorders tabs within their pinned or unpinned
 * band. A middle click, or a press and release on the close glyph, closes a tab, and right and
 * double clicks are passed to the host through events. SeritKabi is a rounded container that lays
 * out its child controls in a row, and TemaDugmesi is a round button that shows a sun or moon icon
 * depending on Tasarim.Acik.
 */
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace SeldeTor
{
    /// <summary>
    /// Owner-drawn tab strip. It keeps no tab list of its own: it reads hesap for order, the pinned
    /// flag, the unseen flag and the active tab, and calls hesap to close or move tabs.
    /// </summary>
    internal sealed class TaramaSekmeleri : Control
    {
        /// <summary>
        /// Shared tab model. The strip never stores tab indexes, only Kimlik strings, and maps them
        /// back through hesap.Yer each time they are needed.
        /// </summary>
        private readonly SekmeHesap hesap;
        private readonly ToolTip ipucu = new ToolTip();
        private readonly Font fAd = Tasarim.Metin(9.25f, false);
        private readonly Font fKucuk = Tasarim.Metin(8.5f, false);
        /// <summary>
        /// Hover state: the Kimlik under the cursor, with xUzerinde set when the cursor is over
        /// that tab's close box. OnMouseMove repaints only when one of these changes.
        /// </summary>
        private string uzerinde;
        private bool xUzerinde;
        private string ipucuMetni;
        /// <summary>
        /// Left-press state: the pressed tab, and whether the press began on its close box. Both
        /// are cleared only through SuruklemeBitir.
        /// </summary>
        private string basilan;
        private bool xBasildi;
        /// <summary>
        /// basX is the press position, used for the 5-pixel drag threshold. tutX is the cursor's
        /// offset inside the pressed tab, and surukX is the left edge at which the dragged tab is
        /// drawn.
        /// </summary>
        private int basX, tutX, surukX;
        private bool surukluyor;
        /// <summary>
        /// The tab under a middle press. The tab closes only if the middle release lands on the
        /// same tab.
        /// </summary>
        private string ortaBasilan;
        private string birakmaHedefi;

        /// <summary>Şeridin yüksekliği.</summary>
        internal const int SeritBoy = 38;
        private const int SekmeBoy = 32;
        /// <summary>
        /// Unpinned tabs are at most EnGenis wide; every pinned tab takes exactly SabitGenis.
        /// </summary>
        private const int EnGenis = 210, SabitGenis = 46;
        /// <summary>
        /// Bas is the left margin before the first tab and Son the reserved right margin. Kavis is
        /// the corner radius, whose doubled value is the arc diameter in the tab paths.
        /// </summary>
        private const int Kavis = 9, Bas = 11, Son = 19;
        private const int XBoy = 20;
        private const string SinirMetni = "10 sekmeye kadar";
        private const string BosMetin = "Listeden bir kayıt seçin: sekmede açılır.";
        private const string XIpucu = "Kapat (Ctrl+W)";
        private const TextFormatFlags Duz =
            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;

        /// <summary>İnce cetveller: sekme dikişleri, alt çizgi.</summary>
        internal static Color Cizgi { get { return Tasarim.CIZGI; } }
        private static Color Uzer { get { return Tasarim.UZER; } }
        /// <summary>
        /// Background of the close box while the cursor is over it, chosen by the current theme.
        /// </summary>
        private static Color XUzer
        {
            get { return Tasarim.Acik ? Color.FromArgb(221, 225, 234) : Color.FromArgb(44, 50, 66); }
        }

        /// <summary>Bir sekmeye geçiş istendi.</summary>
        public event Action<string> Secildi;
        /// <summary>Bir sekme üzerinde sağ tık: kayıt kimliği ve denetimdeki yeri.</summary>
        public event Action<string, Point> SagTik;
        /// <summary>Bir sekmeye çift tık.</summary>
        public event Action<string> CiftTik;
        /// <summary>Sekmenin kaydını bulur; bulunamazsa null döner.</summary>
        public Func<string, TaramaKaydi> KayitBul;

        public TaramaSekmeleri(SekmeHesap hesap)
        {
            this.hesap = hesap;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Non-selectable, so clicking a tab never moves keyboard focus into the strip.
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            BackColor = Tasarim.MENU;
            Height = SeritBoy;
            AccessibleName = "Açık kayıtlar";
            AccessibleRole = AccessibleRole.PageTabList;
        }

        /// <summary>Sekme listesi değiştiğinde çağrılır; artık olmayan sekmelere bağlı durumu bırakır.</summary>
        public void Tazele()
        {
            // Ends any press or drag whose tab has left the list, so that Surukle never looks up a
            // missing tab.
            if (basilan != null && hesap.Yer(basilan) < 0) SuruklemeBitir();
            if (uzerinde != null && hesap.Yer(uzerinde) < 0)
            {
                uzerinde = null;
                xUzerinde = false;
            }
            Invalidate();
        }

        /// <summary>Sekmede okunacak ad: önce verilen ad, sonra kaydın kendi adı, yoksa liste adı ve saat.</summary>
        internal static string SekmeAdi(TaramaKaydi k)
        {
            // A null record still gets a label, which lets callers pass KayitBul's result straight
            // in.
            if (k == null) return "Kayıt bulunamadı";
            if (!string.IsNullOrEmpty(k.VerilenAd)) return k.VerilenAd;
            string listede = TaramalarPenceresi.KayitAdi(k);
            // The record's own name wins only if it differs from both the list name and the listed
            // display name. Otherwise the fallback adds the local time, as in "name 14:05", to
            // tell same-named tabs apart.
            if (!string.IsNullOrEmpty(k.Ad) && k.Ad != k.ListeAdi && k.Ad != listede) return k.Ad;
            return listede + " " + k.Zaman.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        private static string TurSimgesi(string tur)
        {
            // Maps a record type to an icon name. "dosya" and "coklu" share one icon, and a null
            // or unknown type falls back to "belge".
            switch (tur)
            {
                case "kimlik": return "kimlik";
                case "kart": return "kart";
                case "dosya":
                case "coklu": return "dosya";
                default: return "belge";
            }
        }

        private int SinirGenisligi()
        {
            // Width of the tab-limit notice. It is measured the same way here as when it is drawn,
            // so the space reserved in Yerler fits the text.
            return TextRenderer.MeasureText(SinirMetni, fKucuk, Size.Empty,
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
        }

        private Rectangle[] Yerler()
        {
            ReadOnlyCollection<Sekme> liste = hesap.Liste;
            int sayi = liste.Count;
            Rectangle[] dikdortgenler = new Rectangle[sayi];
            if (sayi == 0) return dikdortgenler;

            // Once the tab count reaches SekmeHesap.Sinir, the limit notice's width plus 4 pixels
            // is also kept free on the right.
            int serbest = ClientSize.Width - Son - (sayi >= SekmeHesap.Sinir ? SinirGenisligi() + 4 : 0);
            int sabit = 0;
            foreach (Sekme s in liste) if (s.Sabit) sabit++;
            int serbestSayi = sayi - sabit;
            // Space left after the pinned tabs is shared equally by the unpinned ones, clamped to
            // 24..EnGenis. Example: an 800-pixel strip below the limit gives serbest 781. Six tabs
            // with one pinned give (781 - 11 - 46) / 5 = 144 each. With three unpinned tabs, 770 /
            // 3 = 256 is clamped to 210.
            int genislik = serbestSayi > 0
                ? Math.Max(24, Math.Min(EnGenis, (serbest - Bas - sabit * SabitGenis) / serbestSayi))
                : 0;

            int x = Bas;
            // Tabs sit on the bottom of the control, so any extra height above SekmeBoy stays as
            // top margin.
            int y = ClientSize.Height - SekmeBoy;
            for (int i = 0; i < sayi; i++)
            {
                int g = liste[i].Sabit ? SabitGenis : genislik;
                dikdortgenler[i] = new Rectangle(x, y, g, SekmeBoy);
                x += g;
            }
            return dikdortgenler;
        }

        /// <summary>Etkin sekmede veya üzerindeyken görünür; çok dar sekmede yalnız etkinse. Sabitliler kapatılmaz.</summary>
        private static Rectangle XAlani(Sekme s, Rectangle r, bool etkin, bool uzer)
        {
            // The close box is never shown on a pinned tab. An inactive tab shows it only while
            // hovered and wider than 78 pixels. Example: on a 100-pixel tab, the box is 20x20 at
            // Right - 26, 6 pixels below the top.
            if (s.Sabit || (!etkin && (!uzer || r.Width <= 78))) return Rectangle.Empty;
            return new Rectangle(r.Right - (r.Width <= 78 ? 5 : 6) - XBoy, r.Y + 6, XBoy, XBoy);
        }

        public string BirakmaHedefi
        {
            get { return birakmaHedefi; }
            set
            {
                // Repaints only when the drop target actually changes, which matters because a
                // host may set it on every drag-over event.
                if (value == birakmaHedefi) return;
                birakmaHedefi = value;
                Invalidate();
            }
        }

        /// <summary>İmlecin altındaki sekmenin kimliği.</summary>
        public string NoktadakiKimlik(Point p)
        {
            bool x;
            int i = Isabet(p, out x);
            // Returns null for points outside every tab.
            return i < 0 || i >= hesap.Liste.Count ? null : hesap.Liste[i].Kimlik;
        }

        private int Isabet(Point p, out bool x)
        {
            x = false;
            Rectangle[] yerler = Yerler();
            for (int i = 0; i < yerler.Length; i++)
            {
                if (!yerler[i].Contains(p)) continue;
                Sekme s = hesap.Liste[i];
                // Tests the close box as if the tab were hovered, which matches how a tab under
                // the cursor is drawn. For an inactive tab of 78 pixels or less, a hit there still
                // counts as the tab body.
                Rectangle xr = XAlani(s, yerler[i], s.Kimlik == hesap.Etkin, true);
                x = !xr.IsEmpty && xr.Contains(p);
                return i;
            }
            return -1;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Draws in layers: the base line, separators, inactive tabs, the active tab, the drop
            // ring, the dragged tab and then the limit notice. Later layers cover earlier ones.
            g.Clear(BackColor);

            int en = ClientSize.Width, boy = ClientSize.Height;
            using (Pen kalem = new Pen(Cizgi))
                g.DrawLine(kalem, 0, boy - 1, en, boy - 1);

            ReadOnlyCollection<Sekme> liste = hesap.Liste;
            int sayi = liste.Count;

            if (sayi == 0)
            {
                TextRenderer.DrawText(g, BosMetin, fKucuk, new Rectangle(Bas + 2, 0, Math.Max(0, en - Bas - Son), boy),
                    Tasarim.MU, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                                | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                return;
            }

            Rectangle[] yerler = Yerler();
            int etkinNo = hesap.Yer(hesap.Etkin);
            int uzerindekiNo = hesap.Yer(uzerinde);
            // The dragged tab is left out of the normal passes and drawn last at surukX, so it
            // floats above its neighbours.
            int surukNo = surukluyor ? hesap.Yer(basilan) : -1;

            // Ayraçlar etkin, üzerindeki ve sürüklenen sekmenin yanında çizilmez.
            using (SolidBrush fir = new SolidBrush(Cizgi))
                for (int i = 0; i < sayi - 1; i++)
                    if (i != etkinNo && i + 1 != etkinNo && i != uzerindekiNo && i + 1 != uzerindekiNo && i != surukNo && i + 1 != surukNo)
                        g.FillRectangle(fir, yerler[i].Right - 1, yerler[i].Y + 9, 1, 16);

            // Inactive tabs go first so the active tab, drawn after them, can cover their edges
            // with its flared bottom corners.
            for (int i = 0; i < sayi; i++)
                if (i != etkinNo && i != surukNo) SekmeCiz(g, liste[i], yerler[i], false, i == uzerindekiNo);
            if (etkinNo >= 0 && etkinNo != surukNo)
                SekmeCiz(g, liste[etkinNo], yerler[etkinNo], true, etkinNo == uzerindekiNo);

            // Bırakma hedefi olan sekmenin çerçevesi.
            int iz = birakmaHedefi != null ? hesap.Yer(birakmaHedefi) : -1;
            // The drop ring is inset by 1 pixel and shrunk by 3, so the 2-pixel pen stays inside
            // the tab rectangle.
            if (iz >= 0 && iz < yerler.Length)
                using (Pen halka = new Pen(Tasarim.PR, 2f))
                    g.DrawRectangle(halka, yerler[iz].X + 1, yerler[iz].Y + 1,
                        yerler[iz].Width - 3, yerler[iz].Height - 3);

            if (surukNo >= 0)
            {
                Rectangle r = yerler[surukNo];
                r.X = surukX;
                SekmeCiz(g, liste[surukNo], r, surukNo == etkinNo, true);
            }

            // The same condition as in Yerler, so the notice appears exactly when its space was
            // reserved.
            if (sayi >= SekmeHesap.Sinir)
            {
                int sGen = SinirGenisligi();
                TextRenderer.DrawText(g, SinirMetni, fKucuk,
                    new Rectangle(en - 10 - sGen, 0, sGen, boy), Tasarim.MU,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
                    | TextFormatFlags.NoPadding);
            }
        }

        private void SekmeCiz(Graphics g, Sekme s, Rectangle r, bool etkin, bool uzer)
        {
            // Only active and hovered tabs get a filled shape. Other tabs show the strip
            // background, and zemin is still passed to Nokta for its cut-out ring.
            Color zemin = etkin ? Tasarim.SERIT : uzer ? Uzer : BackColor;
            SmoothingMode onceki = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Antialiasing is switched on just for the curved fill and restored at once, so text
            // and 1-pixel lines stay crisp.
            if (etkin || uzer)
            {
                using (GraphicsPath yol = etkin
                    ? EtkinYolu(r)
                    : UstYuvarlak(new Rectangle(r.X, r.Y, r.Width, r.Height - 1)))
                using (SolidBrush fir = new SolidBrush(zemin))
                    g.FillPath(fir, yol);
            }
            g.SmoothingMode = onceki;

            // The 2-pixel accent bar is inset by Kavis on each side so it does not run over the
            // rounded corners.
            if (etkin)
                using (SolidBrush fir = new SolidBrush(Tasarim.PR))
                    g.FillRectangle(fir, r.X + Kavis, r.Y, r.Width - Kavis * 2, 2);

            Color renk = etkin ? Tasarim.TX : uzer ? Tasarim.TX2 : Tasarim.MU;
            TaramaKaydi k = KayitBul != null ? KayitBul(s.Kimlik) : null;
            string simge = TurSimgesi(k != null ? k.Tur : null);
            int sy = r.Y + (SekmeBoy - 16) / 2;

            // Sabit sekme: simge ve iğne, çarpan yok.
            if (s.Sabit)
            {
                // The 31-pixel group is a 16-pixel icon, a 3-pixel gap and the 12-pixel pin at x +
                // 19, centred within SabitGenis.
                int x = r.X + (r.Width - 31) / 2;
                SimgeCiz(g, simge, x, sy, 16, renk, 1.8f);
                Nokta(g, s, x, sy, zemin);
                SimgeCiz(g, "pin", x + 19, sy + 2, 12, Tasarim.MU, 2f);
                return;
            }

            // ── Sekme metni — "ad · N sf" ──
            bool dar = r.Width <= 120;
            bool cokDar = r.Width <= 78;
            Rectangle xr = XAlani(s, r, etkin, uzer);
            // While dragging, the close box is drawn in its plain state even if the cursor was
            // last over it.
            bool xUst = xUzerinde && s.Kimlik == uzerinde && !surukluyor;

            // Çok dar sekmede yalnız simge ve çarpan.
            if (cokDar)
            {
                // A very narrow tab shows only its icon: centred when there is no close box, or
                // pushed left to make room for one.
                int simgeX = xr.IsEmpty ? r.X + (r.Width - 16) / 2 : r.X + 5;
                SimgeCiz(g, simge, simgeX, sy, 16, renk, 1.8f);
                Nokta(g, s, simgeX, sy, zemin);
                XCiz(g, xr, xUst);
                return;
            }

            int bosluk = dar ? 6 : 7;
            int x2 = r.X + Bas;
            SimgeCiz(g, simge, x2, sy, 16, renk, 1.8f);
            Nokta(g, s, x2, sy, zemin);
            x2 += 16 + bosluk;
            // A wide tab keeps room for the close box even when the box is hidden, so its text
            // does not reflow when hover reveals the box. A tab of 120 pixels or less reclaims
            // that room when no box is shown.
            int sagx = !dar || !xr.IsEmpty ? r.Right - 6 - XBoy - bosluk : r.Right - 6;

            // The page-count suffix is left out on narrow tabs and when the record is missing.
            string sayfa = dar || k == null
                ? null
                : "· " + k.SayfaSayisi.ToString(CultureInfo.InvariantCulture) + " sf";
            int sGen = sayfa != null
                ? TextRenderer.MeasureText(g, sayfa, fKucuk, Size.Empty,
                    TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width
                : 0;
            string ad = SekmeAdi(k);
            int tam = TextRenderer.MeasureText(g, ad, fAd, Size.Empty,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            // The name gets what is left after the suffix and its gap. Example: a 210-pixel wide
            // tab has x2 = X + 34 and sagx = Right - 33, which leaves 143 pixels before the
            // suffix.
            int musait = Math.Max(0, sagx - x2 - (sayfa != null ? sGen + bosluk : 0));
            int adGen = Math.Min(tam, musait);
            if (adGen > 0)
                TextRenderer.DrawText(g, ad, fAd, new Rectangle(x2, r.Y, adGen, r.Height), renk,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // The suffix follows the possibly shortened name and is drawn only if it still fits
            // before sagx.
            if (sayfa != null && x2 + adGen + bosluk + sGen <= sagx)
                TextRenderer.DrawText(g, sayfa, fKucuk,
                    new Rectangle(x2 + adGen + bosluk, r.Y, sGen + 2, r.Height), Tasarim.MU,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
                    | TextFormatFlags.NoPadding);

            XCiz(g, xr, xUst);
        }

        private static void XCiz(Graphics g, Rectangle xr, bool ust)
        {
            // Empty means no close box for this tab, matching the rule in XAlani.
            if (xr.IsEmpty) return;
            if (ust)
            {
                SmoothingMode onceki = g.SmoothingMode;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Tasarim.YuvarlakDoldur(g, xr, 5, XUzer);
                g.SmoothingMode = onceki;
            }
            // The 12-pixel glyph inset by 4 sits centred in the 20-pixel box.
            SimgeCiz(g, "x", xr.X + 4, xr.Y + 4, 12, ust ? Tasarim.TX : Tasarim.MU, 2.2f);
        }

        /// <summary>Görülmemiş sekmenin simgesine yeşil nokta.</summary>
        private static void Nokta(Graphics g, Sekme s, int ix, int iy, Color zem)
        {
            if (!s.Gorulmedi) return;
            SmoothingMode onceki = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // A 12-pixel disc in the tab background is painted first, then the 8-pixel dot on top.
            // This leaves a ring that separates the dot from the icon's top-right corner.
            using (SolidBrush fir = new SolidBrush(zem))
                g.FillEllipse(fir, ix + 9, iy - 5, 12, 12);
            using (SolidBrush fir = new SolidBrush(Tasarim.OK))
                g.FillEllipse(fir, ix + 11, iy - 3, 8, 8);
            g.SmoothingMode = onceki;
        }

        private static void SimgeCiz(Graphics g, string ad, int x, int y, int boy, Color renk, float kalinlik)
        {
            Simge.Ciz(g, ad, new RectangleF(x, y, boy, boy), renk, kalinlik, 24f);
        }

        /// <summary>Etkin sekme şerit çizgisine iner; etekteki kavisler ince boynuz.</summary>
        private static GraphicsPath EtkinYolu(Rectangle r)
        {
            // The outer arcs start Kavis * 2 pixels outside both sides of r and curve up into the
            // tab. The active shape therefore flares into the base line beyond the tab's own
            // width.
            int cap = Kavis * 2;
            GraphicsPath yol = new GraphicsPath();
            yol.AddArc(r.X - cap, r.Bottom - cap, cap, cap, 90, -90);
            yol.AddArc(r.X, r.Y, cap, cap, 180, 90);
            yol.AddArc(r.Right - cap, r.Y, cap, cap, 270, 90);
            yol.AddArc(r.Right, r.Bottom - cap, cap, cap, 180, -90);
            yol.CloseFigure();
            return yol;
        }

        private static GraphicsPath UstYuvarlak(Rectangle r)
        {
            int cap = Kavis * 2;
            GraphicsPath yol = new GraphicsPath();
            // Only the top corners are rounded, and the bottom edge is straight. The caller passes
            // a rectangle 1 pixel shorter so the hover fill stops above the base line.
            yol.AddArc(r.X, r.Y, cap, cap, 180, 90);
            yol.AddArc(r.Right - cap, r.Y, cap, cap, 270, 90);
            yol.AddLine(r.Right, r.Bottom, r.X, r.Bottom);
            yol.CloseFigure();
            return yol;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            bool x;
            int i = Isabet(e.Location, out x);
            if (i < 0) return;
            string kimlik = hesap.Liste[i].Kimlik;

            // A middle press only records the tab. Closing waits for the release in OnMouseUp.
            if (e.Button == MouseButtons.Middle)
            {
                // Orta tık: bırakınca aynı sekmedeyse kapatılır.
                ortaBasilan = kimlik;
                return;
            }
            if (e.Button != MouseButtons.Left) return;

            basilan = kimlik;
            xBasildi = x;
            surukluyor = false;
            // A press on the close box neither selects the tab nor captures the mouse. OnMouseUp
            // decides whether to close.
            if (x) return;   // çarpan için sürükleme yok — basılma yetiyor
            basX = e.X;
            // The offset within the tab keeps the grab point under the cursor while dragging, and
            // Surukle subtracts it from the cursor X.
            tutX = e.X - Yerler()[i].X;
            Capture = true;
            // Selection happens on press, not release, so dragging a tab also makes it the active
            // one.
            if (Secildi != null) Secildi(kimlik);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            if (basilan != null && !xBasildi && (e.Button & MouseButtons.Left) == MouseButtons.Left)
            {
                // A drag starts only after 5 pixels of horizontal movement. Once started, it
                // continues without further threshold checks until SuruklemeBitir.
                if (!surukluyor && Math.Abs(e.X - basX) < 5) return;
                surukluyor = true;
                Surukle(e.X);
                return;
            }

            // Hover tracking runs when no drag applies, including while the left button is held
            // after a press on the close box.
            bool x;
            int i = Isabet(e.Location, out x);
            string kimlik = i >= 0 ? hesap.Liste[i].Kimlik : null;
            if (kimlik == uzerinde && x == xUzerinde) return;
            uzerinde = kimlik;
            xUzerinde = x;
            Invalidate();
            IpucuGuncelle(i);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            bool x;
            int i = Isabet(e.Location, out x);
            string kimlik = i >= 0 ? hesap.Liste[i].Kimlik : null;

            if (e.Button == MouseButtons.Middle)
            {
                // The recorded tab is cleared before the comparison, so a release elsewhere
                // cancels the middle-click close.
                string basladigi = ortaBasilan;
                ortaBasilan = null;
                if (basladigi != null && basladigi == kimlik) hesap.Kapat(kimlik);
                return;
            }

            if (e.Button == MouseButtons.Right)
            {
                // The right-click event fires on release, with the point in this control's
                // coordinates.
                if (kimlik != null && SagTik != null) SagTik(kimlik, e.Location);
                return;
            }

            if (e.Button != MouseButtons.Left) return;
            // The press state is copied first because SuruklemeBitir clears it. The tab closes
            // only when the press and the release were both on the same tab's close box.
            string basladigim = basilan;
            bool xBasildimi = xBasildi;
            SuruklemeBitir();
            if (xBasildimi && basladigim == kimlik && x)
                hesap.Kapat(kimlik);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (e.Button != MouseButtons.Left || CiftTik == null) return;
            bool x;
            int i = Isabet(e.Location, out x);
            // Double clicks on the close box are ignored and never raise CiftTik.
            if (i >= 0 && !x) CiftTik(hesap.Liste[i].Kimlik);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // During a drag the captured mouse can leave the control, and the hover state is kept
            // so the dragged tab stays highlighted.
            if (surukluyor || (uzerinde == null && !xUzerinde)) return;
            uzerinde = null;
            xUzerinde = false;
            Invalidate();
            IpucuGuncelle(-1);
        }

        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            // If capture is taken away mid-drag, the drag state is reset instead of waiting for a
            // mouse-up that may never arrive here.
            if (!Capture && surukluyor) SuruklemeBitir();
        }

        private void Surukle(int mx)
        {
            // The dragged tab is looked up by Kimlik again on every move, because each swap
            // changes its index.
            int i = hesap.Yer(basilan);
            if (i < 0)
            {
                SuruklemeBitir();
                return;
            }

            Rectangle[] yerler = Yerler();
            ReadOnlyCollection<Sekme> liste = hesap.Liste;
            // ilk and son bound the run of tabs sharing the dragged tab's pinned flag. The drag is
            // clamped to that range, so a tab never crosses into the other band.
            bool sabit = liste[i].Sabit;   // sabit ve serbest sekmeler kendi kuşaklarında kalır
            int ilk = -1, son = -1;
            for (int j = 0; j < liste.Count; j++)
                if (liste[j].Sabit == sabit) { if (ilk < 0) ilk = j; son = j; }
            int genis = yerler[i].Width;
            int solSinir = yerler[ilk].X, sagSinir = yerler[son].Right - genis;
            int x = Math.Max(solSinir, Math.Min(sagSinir, mx - tutX));
            // Swaps happen when this centre passes a neighbour's centre. Example: with 150-pixel
            // tabs at 11 and 161, the neighbour's centre is 236, so dragging the first tab to x >=
            // 161 moves it right.
            int merkez = x + genis / 2;
            surukX = x;

            // Sürüklenen sekmenin merkezi komşunun merkezini geçince yer değiştirilir.
            if (i - 1 >= ilk && merkez <= yerler[i - 1].X + yerler[i - 1].Width / 2)
                hesap.Tasi(i, i - 1);
            else if (i + 1 <= son && merkez >= yerler[i + 1].X + yerler[i + 1].Width / 2)
                hesap.Tasi(i, i + 1);
            // Repaints even without a swap, since surukX has changed.
            Invalidate();
        }

        private void SuruklemeBitir()
        {
            // The pressed tab and the close-box flag are cleared every time, but the repaint
            // happens only when a drag was visible.
            basilan = null;
            xBasildi = false;
            if (surukluyor)
            {
                surukluyor = false;
                Invalidate();
            }
            // surukluyor is already false here, so the capture change this raises does not
            // re-enter through OnMouseCaptureChanged.
            if (Capture) Capture = false;
        }

        private void IpucuGuncelle(int i)
        {
            string metin = null;
            // The range check guards against a stale index after the list shrank. Over the close
            // box the tip is only the shortcut hint.
            if (i >= 0 && i < hesap.Sayi)
            {
                if (xUzerinde) metin = XIpucu;
                else
                {
                    Sekme s = hesap.Liste[i];
                    TaramaKaydi k = KayitBul != null ? KayitBul(s.Kimlik) : null;
                    metin = SekmeHesap.Ipucu(SekmeAdi(k), k != null ? TaramalarPenceresi.TurAdi(k.Tur) : "",
                        k != null ? k.SayfaSayisi : 0, s.Gorulmedi, s.Sabit, SekmeHesap.Kisayol(i, hesap.Sayi));
                }
            }
            // The tooltip is set only when its text changes, so moving within the same tab leaves
            // it alone.
            if (metin == ipucuMetni) return;
            ipucuMetni = metin;
            ipucu.SetToolTip(this, metin);
        }

        protected override void Dispose(bool disposing)
        {
            // The tooltip is a component created by this control, so it is disposed here.
            if (disposing) ipucu.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Sekmelerle tema düğmesinin üstüne oturan tek halka.
    /// </summary>
    internal sealed class SeritKabi : Panel
    {
        public SeritKabi()
        {
            DoubleBuffered = true;     // Panel varsayılanı false
            SetStyle(ControlStyles.ResizeRedraw, true);
            BackColor = Tasarim.HALKA;
        }

        /// <summary>Görünen denetimleri yan yana dizer ve kabın boyunu onlara göre ayarlar.</summary>
        public void Yerlestir()
        {
            // Children are placed 3 pixels from the left and top with 2-pixel gaps. The container
            // is at least 26 + 6 pixels tall and at least 8 pixels wide.
            int x = 3;
            int yukseklik = 26;
            foreach (Control c in Controls)
            {
                // Control.Visible reads false for every child while the container itself is
                // hidden. In that case no child is skipped, so the layout can still be computed
                // before the container is shown.
                if (!c.Visible && Visible) continue;
                c.Location = new Point(x, 3);
                x += c.Width + 2;
                yukseklik = Math.Max(yukseklik, c.Height);
            }
            // x already includes the 2-pixel gap after the last child, so +1 gives a 3-pixel right
            // margin that matches the left one.
            Size = new Size(Math.Max(8, x + 1), yukseklik + 6);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Tasarim.ArkaRenk(this) : Tasarim.BG);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel inset lines the 1-pixel border up with pixel centres, so it draws
            // sharp and stays fully inside the control.
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            Tasarim.YuvarlakDoldur(g, r, 9, Tasarim.HALKA);
            Tasarim.YuvarlakCiz(g, r, 9, Tasarim.KENAR, 1f);
        }
    }

    internal sealed class TemaDugmesi : Control
    {
        /// <summary>
        /// True while the cursor is over the button; it switches the outline colour.
        /// </summary>
        private bool ustte;

        public TemaDugmesi()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            Size = new Size(30, 30);
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.PushButton;
            AccessibleName = "Tema";
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            ustte = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            ustte = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // The corners outside the circle are cleared to the background colour before the disc
            // and outline are drawn.
            g.Clear(Tasarim.ArkaRenk(this));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            using (SolidBrush fir = new SolidBrush(Tasarim.HALKA))
                g.FillEllipse(fir, r);
            using (Pen kalem = new Pen(ustte ? Tasarim.PR : Tasarim.KENAR, 1f))
                g.DrawEllipse(kalem, r);
            // The icon is a 16-pixel square centred in the button, chosen from the current theme.
            Simge.Ciz(g, Tasarim.Acik ? "gunes" : "ay",
                new RectangleF((Width - 16) / 2f, (Height - 16) / 2f, 16, 16), Tasarim.WA, 1.8f, 24f);
        }
    }
}
