/*
 * A fixed-width card control that shows a title, an info line, a step line and a progress bar,
 * with an optional cancel button below them. Callers fill it through Ayarla, or through the
 * lighter AdimAyarla and BilgiAyarla. Each of these refreshes the accessibility text, and the
 * first two may resize the card and start or stop the animation timer. A negative ratio means
 * indeterminate progress: the timer advances an offset every 30 ms and repaints only the bar
 * strip, where a clipped segment slides across. The card is clipped to a rounded region that is
 * rebuilt on every size change, and three plain field-holder classes follow it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SeldeTor
{
    internal sealed class IsKarti : Control
    {
        /// <summary>
        /// Card width; Boyla resets Size to this every time, so all layout below treats the width
        /// as constant.
        /// </summary>
        const int En = 460;
        /// <summary>
        /// Shared inset used for the icon position, the step line's left edge, the bar margins and
        /// the gap under the button.
        /// </summary>
        const int Pay = 22;
        const int Kose = 12;
        const int SimgeEn = 34;
        const int SimgeBoy = 42;
        const int CubukBoy = 6;
        const int DugmeBoy = 32;
        /// <summary>
        /// One ellipsis-truncated, vertically centred line with no '&amp;' mnemonic handling,
        /// shared by all three text lines.
        /// </summary>
        const TextFormatFlags Tek = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix |
                                    TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter |
                                    TextFormatFlags.NoPadding;

        bool vazgecilir;
        /// <summary>
        /// Tick counter for the indeterminate animation; Cubuk moves the segment 9 px per tick, and
        /// Ayarla resets it to 0.
        /// </summary>
        int kayma;
        readonly SkButon vazgec;
        readonly Timer kaymaZaman;
        string baslik = "";
        string bilgi = "";
        string adim = "";
        /// <summary>
        /// Fraction done; any negative value, including the default, means indeterminate, and
        /// values above 1 are drawn as a full bar.
        /// </summary>
        double oran = -1;

        public IsKarti()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            AccessibleRole = AccessibleRole.ProgressBar;
            vazgec = new SkButon();
            vazgec.Text = "Vazgeç";
            vazgec.Bicim = DugmeBicimi.Ikincil;
            vazgec.Height = DugmeBoy;
            vazgec.TabStop = false;
            // The width is floored at 110 after Sigdir, so a short label still gets a button at
            // least 110 px wide.
            vazgec.Sigdir();
            vazgec.Width = Math.Max(vazgec.Width, 110);
            Controls.Add(vazgec);
            kaymaZaman = new Timer();
            kaymaZaman.Interval = 30;
            // Only the bar rectangle is invalidated on each tick, so the icon and text are not
            // repainted about 33 times a second.
            kaymaZaman.Tick += delegate { kayma++; Invalidate(CubukAlani()); };
            // Since vazgecilir starts false, the card begins at 460×138 with the button hidden.
            Boyla();
        }

        public SkButon VazgecDugmesi
        {
            get { return vazgec; }
        }

        public bool Vazgecilir
        {
            get { return vazgecilir; }
        }

        /// <summary>
        /// Full reset: null strings become empty, the animation restarts from offset 0 and the
        /// layout is always recomputed.
        /// </summary>
        public void Ayarla(string yeniBaslik, string yeniBilgi, string yeniAdim,
                           double yeniOran, bool yeniVazgecilir)
        {
            baslik = yeniBaslik ?? "";
            bilgi = yeniBilgi ?? "";
            adim = yeniAdim ?? "";
            oran = yeniOran;
            vazgecilir = yeniVazgecilir;
            kayma = 0;
            Boyla();
            Erisim();
            KaymaDurumu();
            Invalidate();
        }

        public void AdimAyarla(string yeniAdim, double yeniOran)
        {
            AdimAyarla(yeniAdim, yeniOran, vazgecilir);
        }

        // Vazgeçli ⇄ vazgeçsiz geçişi yüksekliği ve düğmeyi de değiştirir
        public void AdimAyarla(string yeniAdim, double yeniOran, bool yeniVazgecilir)
        {
            adim = yeniAdim ?? "";
            oran = yeniOran;
            // Unlike Ayarla, this does not reset kayma, so a running indeterminate animation
            // continues smoothly across step updates.
            if (yeniVazgecilir != vazgecilir)
            {
                vazgecilir = yeniVazgecilir;
                Boyla();
            }
            Erisim();
            KaymaDurumu();
            Invalidate();
        }

        // Değer değişmediyse yeniden boyanmaz
        public void BilgiAyarla(string yeniBilgi)
        {
            yeniBilgi = yeniBilgi ?? "";
            if (yeniBilgi == bilgi) return;
            bilgi = yeniBilgi;
            Erisim();
            Invalidate();
        }

        void Erisim()
        {
            AccessibleName = baslik;
            // For example, bilgi "3/10" and adim "Sayfa" give "3/10 · Sayfa"; an empty bilgi
            // leaves just the step text.
            AccessibleDescription = (bilgi.Length > 0 ? bilgi + " · " : "") + adim;
        }

        void Boyla()
        {
            // 138 ends the card 22 px below the bar bottom (110+6=116); with cancel, 186 puts the
            // button top at 186-22-32=132, 16 px below the bar.
            int boy = 138;
            if (vazgecilir) boy += 48;
            vazgec.Visible = vazgecilir;
            // Centred horizontally: a 110 px button sits at x=(460-110)/2=175.
            vazgec.Location = new Point((En - vazgec.Width) / 2, boy - Pay - DugmeBoy);
            Size = new Size(En, boy);
        }

        Rectangle CubukAlani()
        {
            // The bar spans x 22 to 438 (416 px wide) and y 110 to 116.
            return new Rectangle(Pay, 110, En - 2 * Pay, CubukBoy);
        }

        void KaymaDurumu()
        {
            // The timer runs only while the card is visible and indeterminate; OnVisibleChanged
            // calls this too, so hiding the card stops the ticks.
            bool calissin = Visible && oran < 0;
            if (calissin != kaymaZaman.Enabled)
                kaymaZaman.Enabled = calissin;
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            KaymaDurumu();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel inset puts the 1 px border on pixel centres, inside the clipping
            // region set in OnSizeChanged.
            using (GraphicsPath yol = Tasarim.Yuvarlak(new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f), Kose))
            using (SolidBrush zemin = new SolidBrush(Tasarim.CARD))
            using (Pen kenar = new Pen(Tasarim.KENAR))
            {
                g.FillPath(zemin, yol);
                g.DrawPath(kenar, yol);
            }

            Simge(g, new Rectangle(Pay, Pay, SimgeEn, SimgeBoy));

            // The text column starts right of the icon, which ends at 22+34=56.
            int metinX = 70;
            int metinEn = Width - metinX - Pay;
            TextRenderer.DrawText(g, baslik, Tasarim.Metin(11f, true),
                new Rectangle(metinX, Pay, metinEn, 24), Tasarim.TX, Tek);
            TextRenderer.DrawText(g, bilgi, Tasarim.Metin(9.5f, false),
                new Rectangle(metinX, 46, metinEn, 18), Tasarim.MU, Tek);
            TextRenderer.DrawText(g, adim, Tasarim.Metin(9.75f, false),
                new Rectangle(Pay, 80, Width - 2 * Pay, 20), Tasarim.TX2, Tek);
            Cubuk(g, CubukAlani());
        }

        void Cubuk(Graphics g, Rectangle r)
        {
            // Using half the height as the corner radius makes the track pill-shaped.
            float yari = r.Height / 2f;
            using (GraphicsPath iz = Tasarim.Yuvarlak(r, yari))
            using (SolidBrush izFirca = new SolidBrush(Tasarim.CIZGI))
            {
                g.FillPath(izFirca, iz);
            }

            RectangleF dolu;
            if (oran >= 0)
            {
                float en = (float)(r.Width * Math.Min(1d, oran));
                // A fill under 1 px is skipped, leaving the track alone; otherwise the width is
                // raised to the bar height, so 0.005×416≈2 px becomes 6 px.
                if (en < 1f) return;
                dolu = new RectangleF(r.X, r.Y, Math.Max(en, r.Height), r.Height);
            }
            else
            {
                // The segment is 30% of the width (124.8 px) and loops over width+segment (540.8
                // px), starting fully left of the track. At kayma 10, bas=22-124.8+90=-12.8, which
                // clips to a 90 px fill from 22 to 112.
                float parca = r.Width * 0.3f;
                float tur = r.Width + parca;
                float bas = r.X - parca + kayma * 9f % tur;
                float sol = Math.Max(r.X, bas);
                float sag = Math.Min(r.Right, bas + parca);
                if (sag - sol < 1f) return;
                dolu = new RectangleF(sol, r.Y, sag - sol, r.Height);
            }

            // The radius is capped at half the width, so narrow clipped segments still get a valid
            // rounded path.
            using (GraphicsPath yol = Tasarim.Yuvarlak(dolu, Math.Min(yari, dolu.Width / 2f)))
            using (SolidBrush firca = new SolidBrush(Tasarim.PR))
            {
                g.FillPath(firca, yol);
            }
        }

        void Simge(Graphics g, Rectangle r)
        {
            // Size of the folded corner; the outline runs down the left, across the bottom, up the
            // right and cuts diagonally to the top edge.
            float kivrim = 10f;
            using (GraphicsPath sayfa = new GraphicsPath())
            {
                sayfa.AddLine(r.X, r.Y + 3f, r.X, r.Bottom - 3f);
                sayfa.AddArc(r.X, r.Bottom - 6f, 6f, 6f, 180f, -90f);
                sayfa.AddLine(r.X + 3f, r.Bottom, r.Right - 3f, r.Bottom);
                sayfa.AddArc(r.Right - 6f, r.Bottom - 6f, 6f, 6f, 90f, -90f);
                sayfa.AddLine(r.Right, r.Bottom - 3f, r.Right, r.Y + kivrim);
                sayfa.AddLine(r.Right, r.Y + kivrim, r.Right - kivrim, r.Y);
                sayfa.AddLine(r.Right - kivrim, r.Y, r.X + 3f, r.Y);
                sayfa.AddArc(r.X, r.Y, 6f, 6f, 270f, -90f);
                sayfa.CloseFigure();
                using (SolidBrush zemin = new SolidBrush(Tasarim.ORTA))
                {
                    g.FillPath(zemin, sayfa);
                }
                using (Pen kenar = new Pen(Tasarim.TX2, 1.6f))
                {
                    g.DrawPath(kenar, sayfa);
                }
            }

            // These two lines draw the fold's inner edges, forming the dog-ear inside the cut
            // corner.
            using (Pen kose = new Pen(Tasarim.TX2, 1.6f))
            {
                g.DrawLine(kose, r.Right - kivrim, r.Y, r.Right - kivrim, r.Y + kivrim);
                g.DrawLine(kose, r.Right - kivrim, r.Y + kivrim, r.Right, r.Y + kivrim);
            }

            using (Pen satir = new Pen(Tasarim.MU, 1.6f))
            {
                // Three lines at y offsets 16, 22 and 28; the last is 8 px shorter.
                for (int i = 0; i < 3; i++)
                {
                    float y = r.Y + 16f + i * 6f;
                    g.DrawLine(satir, r.X + 7f, y, r.Right - 7f - (i == 2 ? 8f : 0f), y);
                }
            }

            // An accent strip near the icon's bottom, in the same colour as the progress fill.
            RectangleF serit = new RectangleF(r.X + 4f, r.Bottom - 12f, r.Width - 8f, 8f);
            using (GraphicsPath yol = Tasarim.Yuvarlak(serit, 4f))
            using (SolidBrush firca = new SolidBrush(Tasarim.PR))
            {
                g.FillPath(firca, yol);
            }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // The region is rebuilt from the current size on each resize; the previous one is
            // disposed only after the new one replaces it.
            Region eski = Region;
            using (GraphicsPath yol = Tasarim.Yuvarlak(new RectangleF(0, 0, Width, Height), Kose))
            {
                Region = new Region(yol);
            }
            if (eski != null) eski.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) kaymaZaman.Dispose();
            // The region is captured before base.Dispose and freed after it, and only on an
            // explicit dispose.
            Region eski = disposing ? Region : null;
            base.Dispose(disposing);
            if (eski != null) eski.Dispose();
        }
    }

    /// <summary>
    /// Field holder with a label, bitmap, selection flag, key object and rectangle; it has no
    /// behaviour.
    /// </summary>
    internal sealed class KatmanYuzu
    {
        public string Etiket;
        public Bitmap Resim;
        public bool Secili;
        public object Anahtar;
        public Rectangle R;
    }

    internal sealed class KatmanSatiri
    {
        public int No, Sayfa;
        public string Ad, Tur, Alt;
        public bool Secili, Disari, Eksik, ArkaYok;
        public string Simge;
        public object Anahtar;
        public double SiraX;
        public double SiraY;
        public Rectangle R;
        public Rectangle Goz;
        /// <summary>
        /// Readonly and created empty, so every row always owns its own non-null list of
        /// KatmanYuzu.
        /// </summary>
        public readonly List<KatmanYuzu> Yuzler = new List<KatmanYuzu>();
    }

    internal sealed class KatmanGrubu
    {
        public string Baslik;
        public string Ek;
        public int Sayfa;
        public bool Etkin;
        public Rectangle R;
        /// <summary>
        /// Created empty with the group and never replaced, so callers can add rows to it directly.
        /// </summary>
        public readonly List<KatmanSatiri> Satirlar = new List<KatmanSatiri>();
    }
}
