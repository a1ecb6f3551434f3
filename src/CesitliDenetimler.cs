/*
 * Provides several WinForms helpers: a wrapping strip of pill-shaped filter chips, a label that
 * lets mouse hits fall through to what lies beneath it, a panel that auto-scrolls only to focused
 * text boxes, a dialog for the copy printer settings, a builder that stamps a page badge onto the
 * application icon's frames and writes them as an .ico file, and a menu renderer. The chip strip
 * is filled with records and a previous selection, lays itself out, and raises Degisti when the
 * user picks a different chip. The printer dialog writes its choices into the shared Ayarlar
 * object and closes with OK only after Ayarlar.Kaydet succeeds. The icon builder parses ICO bytes,
 * decodes and badges the chosen frames, then re-encodes them and writes the file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SeldeTor
{
    /// <summary>
    /// Chip strip: Doldur rebuilds the chip list, Diz places chips left to right with wrapping and
    /// sets the control's height to fit, OnPaint draws them, and a click on another enabled chip
    /// changes Secili and raises Degisti.
    /// </summary>
    internal sealed class SuzgecListesi : Control
    {
        /// <summary>
        /// Pixel sizes: chip height, gap between chips, left margin, top margin and bottom margin.
        /// </summary>
        private const int CipBoy = 26;
        private const int Ara = 6;
        private const int KenarX = 10;
        private const int KenarUst = 10;
        private const int KenarAlt = 6;

        /// <summary>
        /// Order is always "Tümü", then "Bugün", then one chip per type in TurSirasi order that has
        /// at least one record.
        /// </summary>
        private readonly List<Oge> ogeler = new List<Oge>();
        /// <summary>
        /// Null means the "Tümü" chip is selected, because that chip's Kod is null.
        /// </summary>
        private string secili;
        /// <summary>
        /// Index of the hovered chip, or -1; only selectable chips are ever stored here.
        /// </summary>
        private int ustunde = -1;

        public event EventHandler Degisti;

        private static Color Kenar { get { return Tasarim.KENAR; } }

        public SuzgecListesi()
        {
            // Double buffering stops flicker on repaint, and turning Selectable off keeps clicks
            // on chips from taking focus.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            BackColor = Tasarim.BG;
            // Starting height only; Diz replaces it once chips exist.
            Height = 42;
        }

        public string Secili { get { return secili; } }

        /// <summary>
        /// Rebuilds every chip from the given records; sec is the code to keep selected if a chip
        /// with that code still exists.
        /// </summary>
        public void Doldur(List<TaramaKaydi> tum, string sec)
        {
            ogeler.Clear();
            Oge hepsi = new Oge();
            hepsi.Kod = null;
            hepsi.Ad = "Tümü";
            hepsi.Sayi = tum.Count;
            ogeler.Add(hepsi);

            Oge bugun = new Oge();
            bugun.Kod = "@bugun";
            bugun.Ad = "Bugün";
            // The "Bugün" chip is added even when its count is zero; it is then drawn dimmed and
            // cannot be clicked.
            ogeler.Add(bugun);
            foreach (TaramaKaydi kayit in tum)
            {
                if (TaramalarPenceresi.SuzgecteMi(kayit, bugun.Kod)) bugun.Sayi++;
            }

            foreach (string tur in TaramalarPenceresi.TurSirasi)
            {
                int sayi = 0;
                foreach (TaramaKaydi kayit in tum)
                {
                    if (kayit.Tur == tur) sayi++;
                }
                // Types without records get no chip, so type chips always have a count above zero.
                if (sayi != 0)
                {
                    Oge oge = new Oge();
                    oge.Kod = tur;
                    oge.Ad = TaramalarPenceresi.TurAdi(tur);
                    oge.Sayi = sayi;
                    ogeler.Add(oge);
                }
            }

            // Selection survives only when a chip with that code is still present; for example, if
            // every record of the selected type is gone, the selection falls back to null
            // ("Tümü").
            secili = null;
            foreach (Oge oge in ogeler)
            {
                if (oge.Kod == sec) secili = sec;
            }
            ustunde = -1;
            // Layout must run before repainting so each Alan rectangle and the height match the
            // new chips.
            Diz();
            Invalidate();
        }

        /// <summary>
        /// Chip width is 10 + bold name width + 5 + count width + 10. With a client width of 300
        /// the limit is 290: a 120 px chip at x=10 moves x to 136, and a following 160 px chip
        /// (136+160=296) wraps to y=10+26+6=42. A chip that starts a row is never wrapped, even if
        /// it is wider than the limit.
        /// </summary>
        private void Diz()
        {
            Font kalin = Tasarim.Metin(9f, true);
            Font ince = Tasarim.Metin(9f, false);
            int x = KenarX;
            int y = KenarUst;
            // The floor of 70 keeps a limit in place even when the control is very narrow.
            int sinir = Math.Max(70, ClientSize.Width - KenarX);
            foreach (Oge oge in ogeler)
            {
                int gen = 10 + Olc(oge.Ad, kalin) + 5 + Olc(Sayi(oge), ince) + 10;
                if (x > KenarX && x + gen > sinir)
                {
                    x = KenarX;
                    y += CipBoy + Ara;
                }
                oge.Alan = new Rectangle(x, y, gen, CipBoy);
                x += gen + Ara;
            }
            int yuk = y + CipBoy + KenarAlt;
            // Changing Height raises OnResize, which calls Diz again; with the same width that
            // pass gives the same height, so it does not loop.
            if (Height != yuk) Height = yuk;
        }

        /// <summary>
        /// Uses the same NoPrefix and NoPadding flags as OnPaint, so measured widths match the
        /// drawn text and '&amp;' is shown literally.
        /// </summary>
        private static int Olc(string s, Font f)
        {
            return TextRenderer.MeasureText(s, f, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
        }

        private static string Sayi(Oge o)
        {
            return o.Sayi.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// "Tümü" can always be picked; any other chip only when it counts at least one record.
        /// </summary>
        private static bool Secilebilir(Oge o)
        {
            return o.Kod == null || o.Sayi > 0;
        }

        /// <summary>
        /// Returns the first chip whose rectangle contains the point, or -1 for the gaps between
        /// chips.
        /// </summary>
        private int Bul(Point p)
        {
            for (int i = 0; i < ogeler.Count; i++)
            {
                if (ogeler[i].Alan.Contains(p)) return i;
            }
            return -1;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Diz();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            int i = Bul(e.Location);
            // Ignores clicks on gaps, on the chip already selected and on dimmed chips, so Degisti
            // fires only when the selection really changes.
            if (i < 0 || ogeler[i].Kod == secili || !Secilebilir(ogeler[i])) return;
            secili = ogeler[i].Kod;
            Invalidate();
            // Copying the delegate first means the null check and the call use the same handler
            // list.
            EventHandler olay = Degisti;
            if (olay != null) olay(this, EventArgs.Empty);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int i = Bul(e.Location);
            // Dimmed chips get neither a hover highlight nor a hand cursor.
            if (i >= 0 && !Secilebilir(ogeler[i])) i = -1;
            Cursor = i >= 0 ? Cursors.Hand : Cursors.Default;
            // Repaints only when the hovered chip changes, not on every mouse move.
            if (i == ustunde) return;
            ustunde = i;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (ustunde < 0) return;
            ustunde = -1;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Font kalin = Tasarim.Metin(9f, true);
            Font ince = Tasarim.Metin(9f, false);
            TextFormatFlags bayrak = TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            for (int i = 0; i < ogeler.Count; i++)
            {
                Oge oge = ogeler[i];
                // For "Tümü" both sides are null, so it is marked selected when secili is null.
                bool secik = oge.Kod == secili;
                bool sonuk = !Secilebilir(oge);
                // The half-pixel inset places the 1 px outline on whole pixels inside the chip's
                // rectangle.
                RectangleF alan = new RectangleF(oge.Alan.X + 0.5f, oge.Alan.Y + 0.5f, oge.Alan.Width - 1f, oge.Alan.Height - 1f);
                Color zemin = secik ? Tasarim.Kar(Tasarim.PR, BackColor, 0.22f)
                    : i == ustunde ? Tasarim.Kar(Tasarim.TX, BackColor, 0.06f)
                    : BackColor;
                using (GraphicsPath yol = Hap(alan))
                {
                    using (SolidBrush firca = new SolidBrush(zemin))
                        g.FillPath(firca, yol);
                    using (Pen kalem = new Pen(secik ? Tasarim.PR : Kenar))
                        g.DrawPath(kalem, yol);
                }
                // The name starts 10 px into the chip, and the count starts 3 px after a name box
                // 2 px wider than the text, which adds up to the 5 px gap Diz uses.
                Rectangle adAlani = new Rectangle(oge.Alan.X + 10, oge.Alan.Y, Olc(oge.Ad, kalin) + 2, CipBoy);
                TextRenderer.DrawText(g, oge.Ad, kalin, adAlani, secik ? Tasarim.TX : sonuk ? Tasarim.MU : Tasarim.TX2, bayrak);
                // Math.Max keeps the count rectangle at least 1 px wide.
                TextRenderer.DrawText(g, Sayi(oge), ince, new Rectangle(adAlani.Right + 3, oge.Alan.Y, Math.Max(1, oge.Alan.Right - adAlani.Right - 3), CipBoy), Tasarim.MU, bayrak);
            }
        }

        /// <summary>
        /// Builds a pill shape: a left half-circle from 90 to 270 degrees and a right half-circle
        /// from 270 to 450, each with a diameter equal to the height. The path links the arcs along
        /// the top, and CloseFigure adds the bottom edge.
        /// </summary>
        private static GraphicsPath Hap(RectangleF r)
        {
            GraphicsPath yol = new GraphicsPath();
            float cap = r.Height;
            yol.AddArc(r.X, r.Y, cap, cap, 90f, 180f);
            yol.AddArc(r.Right - cap, r.Y, cap, cap, 270f, 180f);
            yol.CloseFigure();
            return yol;
        }

        private sealed class Oge
        {
            public string Kod;
            public string Ad;
            public int Sayi;
            public Rectangle Alan;
        }
    }

    /// <summary>
    /// Answering WM_NCHITTEST with HTTRANSPARENT makes Windows pass the mouse to the window
    /// beneath, so the label does not block clicks or hovering on what lies under it.
    /// </summary>
    internal sealed class GecirgenEtiket : Label
    {
        private const int WM_NCHITTEST = 0x84;
        private const int HTTRANSPARENT = -1;

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_NCHITTEST)
            {
                m.Result = new IntPtr(HTTRANSPARENT);
                return;
            }
            base.WndProc(ref m);
        }
    }

    internal sealed class OdaklaKaymayanPanel : Panel
    {
        /// <summary>
        /// Called when a child gains focus; for anything but a text box the current scroll position
        /// is returned, so the panel stays where it is.
        /// </summary>
        protected override Point ScrollToControl(Control activeControl)
        {
            if (!(activeControl is TextBoxBase)) return AutoScrollPosition;
            return base.ScrollToControl(activeControl);
        }
    }

    /// <summary>
    /// Modal dialog that edits KopyaYazici and KopyaSessiz in the given Ayarlar and opens a second
    /// dialog for the incoming-document setting.
    /// </summary>
    internal sealed class YaziciAyarPenceresi : Form
    {
        private readonly Ayarlar ayarlar;
        private readonly ComboBox kutu;
        private readonly CheckBox sessiz;
        private readonly SkButon gelen;
        private readonly Label not;
        /// <summary>
        /// Runs alongside kutu.Items: index 0 is null for the default-printer entry, and later
        /// indexes hold the installed printer names.
        /// </summary>
        private readonly List<string> adlar = new List<string>();

        public YaziciAyarPenceresi(Ayarlar ayarlar)
        {
            this.ayarlar = ayarlar;
            Text = "Yazıcı";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ShowIcon = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Tasarim.BG;
            ForeColor = Tasarim.TX;
            Font = Tasarim.Metin(9.75f, false);

            Label baslik = new Label();
            baslik.AutoSize = true;
            baslik.Text = "Yazıcı";
            baslik.ForeColor = Tasarim.MU;
            baslik.Font = Tasarim.Metin(9f, true);
            baslik.Location = new Point(20, 18);
            Controls.Add(baslik);

            kutu = new ComboBox();
            kutu.DropDownStyle = ComboBoxStyle.DropDownList;
            kutu.FlatStyle = FlatStyle.Flat;
            kutu.BackColor = Tasarim.HALKA;
            kutu.ForeColor = Tasarim.TX;
            kutu.Bounds = new Rectangle(20, 40, 400, 28);

            string varsayilan = TaramalarPenceresi.VarsayilanYazici();
            adlar.Add(null);
            // When the default printer name is empty, the entry is shown without a name in
            // brackets.
            kutu.Items.Add(varsayilan.Length > 0 ? "Varsayılan yazıcı (" + varsayilan + ")" : "Varsayılan yazıcı");
            // If listing the installed printers throws, the list keeps only the default entry.
            try
            {
                foreach (string ad in PrinterSettings.InstalledPrinters)
                {
                    adlar.Add(ad);
                    kutu.Items.Add(ad);
                }
            }
            catch (Exception) { }

            // A saved printer that is no longer installed is not found, so the default entry
            // (index 0) is selected.
            int secim = 0;
            if (!string.IsNullOrEmpty(ayarlar.KopyaYazici))
            {
                // Starts at 1 because index 0 holds null.
                for (int i = 1; i < adlar.Count; i++)
                {
                    if (adlar[i] == ayarlar.KopyaYazici)
                    {
                        secim = i;
                        break;
                    }
                }
            }
            kutu.SelectedIndex = secim;
            Controls.Add(kutu);

            not = new Label();
            not.AutoSize = false;
            not.Bounds = new Rectangle(20, 72, 400, 20);
            not.ForeColor = Tasarim.WA;
            not.Font = Tasarim.Metin(9f, false);
            not.UseMnemonic = false;
            Controls.Add(not);

            // Kutucuk adds the checkbox to Controls itself.
            sessiz = Kutucuk("Yazdırma penceresi açılmadan yazdır", ayarlar.KopyaSessiz, new Point(20, 100));

            gelen = new SkButon();
            gelen.Bicim = DugmeBicimi.Baglanti;
            gelen.SagSimge = "chev";
            gelen.Font = Tasarim.Metin(9.75f, false);
            gelen.Location = new Point(20, 128);
            gelen.Height = 24;
            GelenMetni();
            // The label is refreshed after the sub-dialog closes, because that dialog receives the
            // same Ayarlar and may change GelenBelge.
            gelen.Click += (s, e) =>
            {
                using (GelenBelgeAyarPenceresi pencere = new GelenBelgeAyarPenceresi(ayarlar))
                    pencere.ShowDialog(this);
                GelenMetni();
            };
            Controls.Add(gelen);

            SkButon kaydet = new SkButon();
            kaydet.Text = "Kaydet";
            kaydet.Bicim = DugmeBicimi.Birincil;
            kaydet.Height = 32;
            kaydet.Sigdir();
            // At least 110 px wide and right-aligned at x=420, which lines it up with the combo
            // box's right edge (20+400).
            kaydet.Width = Math.Max(110, kaydet.Width);
            kaydet.Location = new Point(420 - kaydet.Width, 168);

            SkButon vazgec = new SkButon();
            vazgec.Text = "Vazgeç";
            vazgec.Bicim = DugmeBicimi.Ikincil;
            vazgec.Size = new Size(110, 32);
            vazgec.DialogResult = DialogResult.Cancel;
            // Vazgeç sits 8 px to the left of Kaydet at the same height.
            vazgec.Location = new Point(kaydet.Left - 8 - vazgec.Width, 168);

            Controls.Add(vazgec);
            Controls.Add(kaydet);
            kaydet.Click += (s, e) => Kaydet();
            // Enter runs Kaydet; Esc uses Vazgeç, whose Cancel result closes the dialog.
            AcceptButton = kaydet;
            CancelButton = vazgec;

            kutu.SelectedIndexChanged += (s, e) => NotGuncelle();
            // Called once here so the note matches the starting selection.
            NotGuncelle();
            ClientSize = new Size(440, 218);
            ActiveControl = kutu;
        }

        private void GelenMetni()
        {
            gelen.Text = "Gelen belge: " + GelenBelgeMetni.Ad(ayarlar.GelenBelge);
            gelen.Sigdir();
        }

        private CheckBox Kutucuk(string metin, bool acik, Point yer)
        {
            CheckBox kutucuk = new CheckBox();
            kutucuk.Text = metin;
            kutucuk.Checked = acik;
            kutucuk.AutoSize = true;
            kutucuk.Location = yer;
            kutucuk.ForeColor = Tasarim.TX;
            kutucuk.Font = Tasarim.Metin(9.75f, false);
            kutucuk.UseMnemonic = false;
            Controls.Add(kutucuk);
            return kutucuk;
        }

        /// <summary>
        /// Turns the default entry into the actual default printer's name, so the note below also
        /// appears when the default printer is the PDF printer.
        /// </summary>
        private string SeciliAd()
        {
            int i = kutu.SelectedIndex;
            if (i <= 0 || i >= adlar.Count) return TaramalarPenceresi.VarsayilanYazici();
            return adlar[i];
        }

        private void NotGuncelle()
        {
            not.ForeColor = Tasarim.WA;
            // Printer names are compared without regard to case.
            not.Text = string.Equals(SeciliAd(), "Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase)
                ? "Bu yazıcı her seferinde dosya adı sorar."
                : "";
        }

        private void Kaydet()
        {
            int i = kutu.SelectedIndex;
            // The default entry is stored as null, not as the name of the current default printer.
            ayarlar.KopyaYazici = i <= 0 || i >= adlar.Count ? null : adlar[i];
            ayarlar.KopyaSessiz = sessiz.Checked;
            try
            {
                ayarlar.Kaydet();
            }
            catch (Exception)
            {
                not.ForeColor = Tasarim.ER;
                not.Text = "Ayarlar kaydedilemedi.";
                return;
            }
            // Setting DialogResult on a modal form closes it.
            DialogResult = DialogResult.OK;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Tasarim.KoyuBaslik(this);
        }
    }

    /// <summary>
    /// Builds taramalar.ico from the application's ICO bytes by badging each frame whose size is
    /// listed in Boylar, and returns the written path or null.
    /// </summary>
    internal static class TaramalarSimgesi
    {
        public const string DosyaAdi = "taramalar.ico";

        /// <summary>
        /// Output frames follow this order; sizes the source does not contain are left out.
        /// </summary>
        private static readonly int[] Boylar = new int[] { 16, 20, 24, 32, 40, 48, 64, 96, 128, 256 };

        internal static string Yol(string veriKlasoru)
        {
            return Path.Combine(veriKlasoru, DosyaAdi);
        }

        /// <summary>
        /// Returns null when no frame could be built or when any step throws; the finally block
        /// disposes every frame, even on the early return.
        /// </summary>
        internal static string Yaz(string veriKlasoru, byte[] uygulamaSimgesi)
        {
            try
            {
                List<Bitmap> kareler = Kareler(uygulamaSimgesi);
                try
                {
                    if (kareler.Count == 0) return null;
                    byte[] baytlar = IcoBaytlari(kareler);
                    Directory.CreateDirectory(veriKlasoru);
                    string yol = Yol(veriKlasoru);
                    File.WriteAllBytes(yol, baytlar);
                    return yol;
                }
                finally
                {
                    foreach (Bitmap kare in kareler) kare.Dispose();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the ICO header: the image count is a 16-bit value at offset 4, and 16-byte
        /// directory entries start at offset 6. Entry 2, for example, starts at 38, with its data
        /// length at 46 and its data offset at 50. A width byte of 0 means 256.
        /// </summary>
        private static List<Bitmap> Kareler(byte[] ico)
        {
            List<Bitmap> kareler = new List<Bitmap>();
            if (ico == null || ico.Length < 6) return kareler;
            int adet = BitConverter.ToUInt16(ico, 4);
            foreach (int boy in Boylar)
            {
                for (int i = 0; i < adet; i++)
                {
                    int giris = 6 + 16 * i;
                    if (giris + 16 > ico.Length) break;
                    int genislik = ico[giris] != 0 ? ico[giris] : 256;
                    if (genislik != boy) continue;
                    int uzunluk = BitConverter.ToInt32(ico, giris + 8);
                    int yer = BitConverter.ToInt32(ico, giris + 12);
                    // Any break ends the search for the current size only: after a good frame,
                    // after bad bounds, or after a failed decode. Later entries of that size are
                    // not tried.
                    if (yer < 0 || uzunluk <= 0 || yer + uzunluk > ico.Length) break;
                    Bitmap kare = KareAc(ico, yer, uzunluk, boy);
                    if (kare == null) break;
                    // The decoded frame is disposed once Rozetli has drawn it into a new bitmap.
                    using (kare)
                        kareler.Add(Rozetli(kare, boy));
                    break;
                }
            }
            return kareler;
        }

        private static Bitmap KareAc(byte[] ico, int yer, int uzunluk, int boy)
        {
            try
            {
                // Frames that start with the PNG signature are decoded from their own byte range.
                bool png = uzunluk > 8 && ico[yer] == 0x89 && ico[yer + 1] == 0x50 && ico[yer + 2] == 0x4E && ico[yer + 3] == 0x47;
                if (png)
                {
                    using (MemoryStream akis = new MemoryStream(ico, yer, uzunluk))
                    using (Image resim = Image.FromStream(akis))
                        return new Bitmap(resim);
                }
                // Other frames are read by giving the whole ICO to Icon with the wanted size,
                // which chooses the closest matching image.
                using (MemoryStream akis = new MemoryStream(ico))
                using (Icon simge = new Icon(akis, new Size(boy, boy)))
                    return simge.ToBitmap();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Scales the frame to boy×boy and draws a white page with a folded corner in the
        /// bottom-right. For boy=32: rozet≈17.92, gen≈13.98, kalinlik≈1.33, x≈17.35, y≈14.75,
        /// fold≈4.47; the right and bottom edges land at about 31.33, so the outline ends near
        /// pixel 32.
        /// </summary>
        private static Bitmap Rozetli(Bitmap kaynak, int boy)
        {
            Bitmap sonuc = new Bitmap(boy, boy, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(sonuc))
            {
                g.Clear(Color.Transparent);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(kaynak, new Rectangle(0, 0, boy, boy));
                g.SmoothingMode = SmoothingMode.AntiAlias;

                float rozet = boy * 0.56f;
                float gen = rozet * 0.78f;
                float yuk = rozet;
                float kalinlik = Math.Max(1f, boy / 24f);
                float x = boy - gen - kalinlik / 2f;
                float y = boy - yuk + kalinlik / 2f;
                float kivrim = gen * 0.32f;

                using (GraphicsPath yol = new GraphicsPath())
                {
                    // Traces the top edge up to the fold, the diagonal fold, the right edge and
                    // the bottom edge; CloseFigure adds the left edge.
                    yol.AddLine(x, y, x + gen - kivrim, y);
                    yol.AddLine(x + gen - kivrim, y, x + gen, y + kivrim);
                    yol.AddLine(x + gen, y + kivrim, x + gen, y + yuk - kalinlik);
                    yol.AddLine(x + gen, y + yuk - kalinlik, x, y + yuk - kalinlik);
                    yol.CloseFigure();

                    Color mor = Color.FromArgb(108, 92, 231);
                    using (SolidBrush beyaz = new SolidBrush(Color.White))
                        g.FillPath(beyaz, yol);
                    using (Pen kalem = new Pen(mor, kalinlik))
                        g.DrawPath(kalem, yol);
                    // Draws the two crease lines of the folded corner.
                    using (Pen kalem = new Pen(mor, kalinlik))
                    {
                        g.DrawLine(kalem, x + gen - kivrim, y, x + gen - kivrim, y + kivrim);
                        g.DrawLine(kalem, x + gen - kivrim, y + kivrim, x + gen, y + kivrim);
                    }

                    // Text lines appear only from 24 px up; they sit at 45%, 61% and 77% of the
                    // badge height, and the third is 60% as long.
                    if (boy >= 24)
                    {
                        using (Pen cizgi = new Pen(Color.FromArgb(0, 206, 201), Math.Max(1f, boy / 20f)))
                        {
                            float sol = x + gen * 0.2f;
                            float sag = x + gen * 0.8f;
                            for (int i = 0; i < 3; i++)
                            {
                                float cy = y + yuk * (0.45f + 0.16f * i);
                                g.DrawLine(cizgi, sol, cy, i == 2 ? sol + (sag - sol) * 0.6f : sag, cy);
                            }
                        }
                    }
                }
            }
            return sonuc;
        }

        /// <summary>
        /// Writes an ICO: a 6-byte header (reserved 0, type 1, count), one 16-byte entry per frame,
        /// and then the image data. Frames narrower than 256 are stored as DIB, the rest as PNG.
        /// Data starts at 6+16n, for example 166 for 10 frames.
        /// </summary>
        internal static byte[] IcoBaytlari(IList<Bitmap> kareler)
        {
            List<byte[]> veriler = new List<byte[]>();
            foreach (Bitmap kare in kareler)
            {
                if (kare.Width < 256)
                {
                    veriler.Add(DibBaytlari(kare));
                }
                else
                {
                    using (MemoryStream akis = new MemoryStream())
                    {
                        kare.Save(akis, ImageFormat.Png);
                        veriler.Add(akis.ToArray());
                    }
                }
            }

            using (MemoryStream akis = new MemoryStream())
            using (BinaryWriter yazici = new BinaryWriter(akis))
            {
                yazici.Write((ushort)0);
                yazici.Write((ushort)1);
                yazici.Write((ushort)kareler.Count);
                int konum = 6 + 16 * kareler.Count;
                for (int i = 0; i < kareler.Count; i++)
                {
                    int gen = kareler[i].Width;
                    // A dimension of 256 is stored as 0 because each field is a single byte.
                    yazici.Write((byte)(gen >= 256 ? 0 : gen));
                    yazici.Write((byte)(kareler[i].Height >= 256 ? 0 : kareler[i].Height));
                    yazici.Write((byte)0);
                    yazici.Write((byte)0);
                    yazici.Write((ushort)1);
                    yazici.Write((ushort)32);
                    yazici.Write(veriler[i].Length);
                    yazici.Write(konum);
                    konum += veriler[i].Length;
                }
                foreach (byte[] veri in veriler) yazici.Write(veri);
                yazici.Flush();
                return akis.ToArray();
            }
        }

        /// <summary>
        /// Builds an ICO DIB: a 40-byte header, 32-bit pixel rows from the bottom up, then a 1-bit
        /// AND mask whose rows are padded to 4 bytes. For a width of 48 the mask row is
        /// (48+31)/32*4 = 8 bytes.
        /// </summary>
        private static byte[] DibBaytlari(Bitmap kaynak)
        {
            int gen = kaynak.Width;
            int yuk = kaynak.Height;
            int maskeSatiri = (gen + 31) / 32 * 4;
            byte[] pikseller = new byte[gen * yuk * 4];
            // Cloning to 32bppArgb gives a known 4-byte pixel layout; rows are copied one at a
            // time because Stride may differ from gen*4.
            using (Bitmap kopya = kaynak.Clone(new Rectangle(0, 0, gen, yuk), PixelFormat.Format32bppArgb))
            {
                BitmapData veri = kopya.LockBits(new Rectangle(0, 0, gen, yuk), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    for (int y = 0; y < yuk; y++)
                        Marshal.Copy(new IntPtr(veri.Scan0.ToInt64() + (long)y * veri.Stride), pikseller, y * gen * 4, gen * 4);
                }
                finally
                {
                    kopya.UnlockBits(veri);
                }
            }

            using (MemoryStream akis = new MemoryStream())
            using (BinaryWriter yazici = new BinaryWriter(akis))
            {
                yazici.Write(40);
                yazici.Write(gen);
                // ICO DIB headers give double the height, covering both the color image and the
                // mask.
                yazici.Write(yuk * 2);
                yazici.Write((ushort)1);
                yazici.Write((ushort)32);
                // Compression 0, then the total size of the pixel and mask data, then four zero
                // fields for resolution and palette counts.
                yazici.Write(0);
                yazici.Write(gen * yuk * 4 + maskeSatiri * yuk);
                yazici.Write(0);
                yazici.Write(0);
                yazici.Write(0);
                yazici.Write(0);
                for (int y = yuk - 1; y >= 0; y--)
                    yazici.Write(pikseller, y * gen * 4, gen * 4);
                for (int y = yuk - 1; y >= 0; y--)
                {
                    byte[] maske = new byte[maskeSatiri];
                    for (int x = 0; x < gen; x++)
                    {
                        // Byte 3 of each pixel is alpha; fully transparent pixels get their mask
                        // bit set.
                        if (pikseller[(y * gen + x) * 4 + 3] == 0)
                            maske[x >> 3] |= (byte)(0x80 >> (x & 7));
                    }
                    yazici.Write(maske);
                }
                yazici.Flush();
                return akis.ToArray();
            }
        }
    }

    /// <summary>
    /// Menu renderer with its own color table that draws item text, arrows and check marks itself.
    /// </summary>
    internal sealed class MenuCubuguCizici : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// Color used for disabled items' text, arrows and check marks.
        /// </summary>
        private static Color Soluk { get { return Tasarim.Kar(Tasarim.TX, Tasarim.CARD, 0.55f); } }

        public MenuCubuguCizici() : base(new MenuCubuguRenkleri())
        {
            RoundedEdges = false;
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            ToolStripItem oge = e.Item;
            Color renk = oge == null ? Tasarim.Guncel(e.TextColor)
                : oge.Enabled ? Tasarim.Guncel(oge.ForeColor)
                : Soluk;
            // Menu-item text that differs from the item's Text, such as the shortcut text, is
            // drawn in the muted color.
            if (oge != null && oge.Enabled && oge is ToolStripMenuItem && e.Text != oge.Text)
                renk = Tasarim.MU;
            TextRenderer.DrawText(e.Graphics, e.Text, e.TextFont, e.TextRectangle, renk, e.TextFormat);
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            Rectangle alan = e.ArrowRectangle;
            int cx = alan.Left + alan.Width / 2;
            int cy = alan.Top + alan.Height / 2;
            // A downward arrow is 8 px wide and 4 px tall around the center; every other direction
            // is drawn as a right-pointing triangle.
            Point[] ucgen = e.Direction == ArrowDirection.Down
                ? new Point[] { new Point(cx - 4, cy - 2), new Point(cx + 4, cy - 2), new Point(cx, cy + 2) }
                : new Point[] { new Point(cx - 2, cy - 4), new Point(cx - 2, cy + 4), new Point(cx + 2, cy) };
            using (SolidBrush firca = new SolidBrush(e.Item == null || e.Item.Enabled ? Tasarim.TX2 : Soluk))
                e.Graphics.FillPolygon(firca, ucgen);
        }

        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            Rectangle alan = e.ImageRectangle;
            // Empty check rectangles are skipped.
            if (alan.Width <= 0 || alan.Height <= 0) return;
            Graphics g = e.Graphics;
            // The old smoothing mode is restored at the end, because the same Graphics goes on to
            // draw the rest of the menu.
            SmoothingMode eski = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen kalem = new Pen(e.Item == null || e.Item.Enabled ? Tasarim.TX : Soluk, 1.8f))
            {
                // Draws the check mark as two strokes placed in proportion to the image rectangle.
                g.DrawLines(kalem, new PointF[]
                {
                    new PointF(alan.Left + alan.Width * 0.22f, alan.Top + alan.Height * 0.52f),
                    new PointF(alan.Left + alan.Width * 0.42f, alan.Top + alan.Height * 0.72f),
                    new PointF(alan.Left + alan.Width * 0.8f, alan.Top + alan.Height * 0.3f)
                });
            }
            g.SmoothingMode = eski;
        }
    }
}
