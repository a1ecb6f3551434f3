/*
 * WinForms controls for choosing fields on a scanned page, plus the plain data classes that
 * describe the plan. AlanSecListesi.Doldur builds or reuses one AlanSecSatiri per AlanSecOgesi.
 * Each row forwards its click, redraw and delete events upward as Secildi, YenidenCiz and Sil,
 * carrying the row's current item. AlanSecSatiri.Ayarla stores the item and state, sizes the row,
 * places its buttons and repaints. AlanSecCagrisi is a separate placeholder panel with a dashed
 * page outline, the main button and three crop-mode buttons that raise KirpIstendi with a key.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SeldeTor
{
    /// <summary>
    /// A bare owner-drawn surface: it only sets painting styles and the background colour, and does
    /// no drawing of its own here.
    /// </summary>
    internal sealed class AlanSecTuvali : Control
    {
        public AlanSecTuvali()
        {
            // UserPaint with AllPaintingInWmPaint does all painting in one pass,
            // OptimizedDoubleBuffer draws off-screen to avoid flicker, and ResizeRedraw repaints
            // the whole control on every size change.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Not selectable, so clicking it does not take keyboard focus.
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            BackColor = Tasarim.BG;
        }
    }

    /// <summary>
    /// Vertical, scrolling list of field rows. Rows are pooled and only ever hidden, never removed,
    /// and the add-card button is kept as the last child.
    /// </summary>
    internal sealed class AlanSecListesi : FlowLayoutPanel
    {
        public event Action<AlanSecOgesi> Secildi;
        public event Action<AlanSecOgesi> YenidenCiz;
        public event Action<AlanSecOgesi> Sil;
        public event EventHandler KartEkle;

        /// <summary>
        /// Row pool; after Doldur, row i shows alanlar[i], and rows past the list length are
        /// hidden.
        /// </summary>
        private readonly List<AlanSecSatiri> satirlar = new List<AlanSecSatiri>();
        private readonly SkButon bKart;

        public AlanSecListesi()
        {
            FlowDirection = FlowDirection.TopDown;
            WrapContents = false;
            AutoScroll = true;
            BackColor = Tasarim.BG;
            DoubleBuffered = true;
            Padding = new Padding(0, 0, 0, 12);

            bKart = new SkButon();
            bKart.Text = "+ Kart ekle";
            bKart.Bicim = DugmeBicimi.Ikincil;
            bKart.TabStop = false;
            bKart.Font = Tasarim.Metin(9.75f, true);
            bKart.Height = 34;
            bKart.Sigdir();
            // Width is the fitted width plus 16, but at least 140; for example, a fitted width of
            // 110 gives 126, which is raised to 140.
            bKart.Width = Math.Max(bKart.Width + 16, 140);
            bKart.Margin = new Padding(0, 0, 0, 8);
            bKart.Visible = false;
            // Raised with the list itself as sender, not the button.
            bKart.Click += delegate { if (KartEkle != null) KartEkle(this, EventArgs.Empty); };
            Controls.Add(bKart);
        }

        /// <summary>
        /// Rows whose item's Foto differs from foto are drawn faded. The row whose item is the same
        /// reference as aktif is highlighted and scrolled into view.
        /// </summary>
        public void Doldur(List<AlanSecOgesi> alanlar, int foto, AlanSecOgesi aktif, bool kartEklenebilir)
        {
            SuspendLayout();
            // Only grows the pool. The handlers read s.Alan at event time rather than capturing an
            // item, so a reused row always reports the item it currently shows.
            while (satirlar.Count < alanlar.Count)
            {
                AlanSecSatiri s = new AlanSecSatiri();
                s.Tiklandi += delegate { if (Secildi != null && s.Alan != null) Secildi(s.Alan); };
                s.YenidenCizildi += delegate { if (YenidenCiz != null && s.Alan != null) YenidenCiz(s.Alan); };
                s.Silindi += delegate { if (Sil != null && s.Alan != null) Sil(s.Alan); };
                satirlar.Add(s);
                Controls.Add(s);
            }
            // New rows are appended after bKart, so it is moved back to the last index to stay at
            // the bottom of the top-down flow.
            Controls.SetChildIndex(bKart, Controls.Count - 1);
            bKart.Visible = kartEklenebilir;
            int genislik = SatirGenisligi();
            AlanSecSatiri gorunen = null;
            for (int i = 0; i < satirlar.Count; i++)
            {
                AlanSecSatiri s = satirlar[i];
                // Surplus rows keep their old Alan but are hidden, so they raise no clicks.
                if (i >= alanlar.Count) { s.Visible = false; continue; }
                s.Ayarla(alanlar[i], alanlar[i].Foto != foto, alanlar[i] == aktif, genislik);
                if (alanlar[i] == aktif) gorunen = s;
            }
            ResumeLayout(true);
            // Runs after ResumeLayout so the row's final position is used for scrolling.
            if (gorunen != null) ScrollControlIntoView(gorunen);
        }

        /// <summary>
        /// Client width minus 16, with a floor of 160; for example, 300 gives 284 and 120 gives
        /// 160.
        /// </summary>
        private int SatirGenisligi() { return Math.Max(160, ClientSize.Width - 16); }

        /// <summary>
        /// Keeps every pooled row, hidden ones included, at the current width; each row's own
        /// OnResize then re-places its buttons.
        /// </summary>
        protected override void OnClientSizeChanged(EventArgs e)
        {
            base.OnClientSizeChanged(e);
            int genislik = SatirGenisligi();
            foreach (AlanSecSatiri s in satirlar)
                if (s.Width != genislik) s.Width = genislik;
        }
    }

    /// <summary>
    /// One card in the list: a number badge, the name, a status line or check mark, an optional
    /// thumbnail, and redraw/delete buttons.
    /// </summary>
    internal sealed class AlanSecSatiri : Control
    {
        public event EventHandler Tiklandi;
        public event EventHandler YenidenCizildi;
        public event EventHandler Silindi;

        /// <summary>
        /// Set by Ayarla and read by the list's handlers and by painting. It stays null until the
        /// first Ayarla call.
        /// </summary>
        public AlanSecOgesi Alan;
        private bool soluk, aktif;
        private readonly SkButon bYeniden, bSil;

        public AlanSecSatiri()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            BackColor = Tasarim.CARD;
            Margin = new Padding(0, 0, 0, 8);

            bYeniden = new SkButon();
            bYeniden.Text = "Yeniden çiz";
            bYeniden.Bicim = DugmeBicimi.Ikincil;
            bYeniden.TabStop = false;
            bYeniden.Font = Tasarim.Metin(9f, true);
            bYeniden.Height = 30;
            bYeniden.Sigdir();
            bYeniden.Visible = false;
            bYeniden.Click += delegate { if (YenidenCizildi != null) YenidenCizildi(this, EventArgs.Empty); };
            Controls.Add(bYeniden);

            bSil = new SkButon();
            bSil.Text = "Sil";
            bSil.Bicim = DugmeBicimi.Ikincil;
            bSil.TabStop = false;
            bSil.Font = Tasarim.Metin(9f, true);
            bSil.Height = 30;
            bSil.Sigdir();
            bSil.Visible = false;
            bSil.Click += delegate { if (Silindi != null) Silindi(this, EventArgs.Empty); };
            Controls.Add(bSil);
        }

        /// <summary>
        /// Alan is assigned first because Yukseklik and Yerlestir both read it. Size is set before
        /// Yerlestir so the buttons are placed against the new width.
        /// </summary>
        public void Ayarla(AlanSecOgesi a, bool soluk, bool aktif, int genislik)
        {
            Alan = a;
            this.soluk = soluk;
            this.aktif = aktif;
            Size = new Size(genislik, Yukseklik());
            Visible = true;
            // Redraw is offered only for completed items, and delete only for items flagged
            // Eklenen.
            bYeniden.Visible = a.Tamam;
            bSil.Visible = a.Eklenen;
            Cursor = soluk ? Cursors.Hand : Cursors.Default;
            AccessibleName = a.No.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + a.Ad + (a.Tamam ? " ✓" : " · çizilecek");
            Yerlestir();
            Invalidate();
        }

        /// <summary>
        /// 62 px for an unfinished item, 98 px for a finished one with a thumbnail, and 118 px when
        /// Bulunamadi adds a warning line.
        /// </summary>
        private int Yukseklik()
        {
            if (Alan == null || !Alan.Tamam) return 62;
            return Alan.Bulunamadi ? 118 : 98;
        }

        /// <summary>
        /// The thumbnail band starts at 40, or at 60 when the warning line takes the row below the
        /// name.
        /// </summary>
        private int KucukUst() { return Alan == null || !Alan.Bulunamadi ? 40 : 60; }

        /// <summary>
        /// Returns early until both buttons exist.
        /// </summary>
        private void Yerlestir()
        {
            if (bYeniden == null || bSil == null) return;
            // Centres the 46 px-tall thumbnail band's buttons vertically; for example, with
            // KucukUst 40 and a button height of 30, ust is 40 + 8 = 48.
            int ust = KucukUst() + (46 - bYeniden.Height) / 2;
            bYeniden.Location = new Point(Width - 12 - bYeniden.Width, ust);
            // On a finished item, delete sits 8 px left of redraw on the same line. Otherwise
            // delete is alone at the right edge, centred in the row's height.
            if (Alan != null && Alan.Tamam) bSil.Location = new Point(bYeniden.Left - 8 - bSil.Width, ust);
            else bSil.Location = new Point(Width - 12 - bSil.Width, (Height - bSil.Height) / 2);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Yerlestir();
        }

        /// <summary>
        /// Only left clicks select; clicks on the child buttons go to those buttons, not here.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button == MouseButtons.Left && Tiklandi != null) Tiklandi(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Tasarim.ArkaRenk(this));
            if (Alan == null) return;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel inset keeps the outline stroke inside the control bounds.
            RectangleF kart = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            Tasarim.YuvarlakDoldur(g, kart, 10f, Tasarim.CARD);
            if (aktif) Tasarim.YuvarlakCiz(g, kart, 10f, Tasarim.PR, 1.5f);

            // Badge colour: warning for finished but not found, accent for finished, primary for
            // the active unfinished row, and the divider colour otherwise.
            Color rozet = Alan.Tamam ? (Alan.Bulunamadi ? Tasarim.WA : Tasarim.AC) : (aktif ? Tasarim.PR : Tasarim.AYRAC);
            Color rozetAd = Alan.Tamam ? Tasarim.BG : (aktif ? Color.White : Tasarim.TX);
            // Faded rows blend both badge colours toward the card colour instead of using
            // transparency.
            if (soluk)
            {
                rozet = Tasarim.Kar(rozet, Tasarim.CARD, 0.45f);
                rozetAd = Tasarim.Kar(rozetAd, rozet, 0.6f);
            }
            RectangleF noRozet = new RectangleF(12, 12, 24, 24);
            using (SolidBrush r = new SolidBrush(rozet)) g.FillEllipse(r, noRozet);
            TextRenderer.DrawText(g, Alan.No.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Tasarim.Metin(9f, true), Rectangle.Round(noRozet), rozetAd,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);

            int sol = 46, sag = Width - 12;
            // While delete is shown on an unfinished item, the name stops 8 px before it.
            // Otherwise 24 px is reserved on the right for the check mark.
            int sagSinir = Alan.Eklenen && !Alan.Tamam ? bSil.Left - 8 : sag - 24;
            TextRenderer.DrawText(g, Alan.Ad, Tasarim.Metin(9.75f, true), new Rectangle(sol, 12, sagSinir - sol, 24),
                soluk ? Tasarim.MU : Tasarim.TX, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            if (!Alan.Tamam)
            {
                TextRenderer.DrawText(g, "çizilecek", Tasarim.Metin(9f, false), new Rectangle(sol, 36, sagSinir - sol, 18),
                    aktif ? Tasarim.AC : Tasarim.MU, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
                return;
            }
            TextRenderer.DrawText(g, "✓", Tasarim.Metin(11, true), new Rectangle(sag - 22, 12, 22, 24),
                soluk ? Tasarim.Kar(Tasarim.OK, Tasarim.CARD, 0.5f) : Tasarim.OK, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            if (Alan.Bulunamadi)
                TextRenderer.DrawText(g, "Kenar bulunamadı · kutu olduğu gibi alındı", Tasarim.Metin(8.5f, false),
                    new Rectangle(sol, 36, sag - sol, 18), soluk ? Tasarim.Kar(Tasarim.WA, Tasarim.CARD, 0.5f) : Tasarim.WA,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            if (Alan.Kucuk == null) return;
            // The image is scaled to fit a 72×46 box while keeping its aspect ratio, left-aligned
            // and vertically centred. For example, 144×72 gives oran = min(0.5, 0.639) = 0.5, so
            // it draws 72×36 offset 5 px down.
            Rectangle kutu = new Rectangle(sol, KucukUst(), 72, 46);
            float oran = Math.Min((float)kutu.Width / Alan.Kucuk.Width, (float)kutu.Height / Alan.Kucuk.Height);
            float w = Alan.Kucuk.Width * oran, h = Alan.Kucuk.Height * oran;
            RectangleF cizim = new RectangleF(kutu.X, kutu.Y + (kutu.Height - h) / 2f, w, h);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.DrawImage(Alan.Kucuk, cizim);
            // Reset before the outline so only the image uses the high-quality pixel offset.
            g.PixelOffsetMode = PixelOffsetMode.Default;
            using (Pen c = new Pen(Tasarim.AYRAC)) g.DrawRectangle(c, cizim.X, cizim.Y, cizim.Width, cizim.Height);
            // Faded rows get a translucent card-coloured wash over the thumbnail.
            if (soluk) using (SolidBrush b = new SolidBrush(Tasarim.A(Tasarim.CARD, 0.55f))) g.FillRectangle(b, cizim);
        }
    }

    /// <summary>
    /// Placeholder shown before any fields exist. Dugme is public so the owner can handle its
    /// click, and the crop buttons report their mode through KirpIstendi.
    /// </summary>
    internal sealed class AlanSecCagrisi : Control
    {
        public const string KirpCagrisi = "Ya da fotoğrafı kendiniz kırpın:";

        public readonly SkButon Dugme;
        public event Action<string> KirpIstendi;
        private readonly SkButon[] kirp = new SkButon[3];
        private readonly ToolTip ipucu = new ToolTip();

        public AlanSecCagrisi()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            BackColor = Tasarim.BG;

            Dugme = new SkButon();
            Dugme.Text = "Alan seç";
            Dugme.Bicim = DugmeBicimi.Birincil;
            Dugme.TabStop = false;
            Dugme.Font = Tasarim.Metin(11.5f, true);
            Dugme.Height = 46;
            Dugme.Sigdir();
            Dugme.Width = Math.Max(Dugme.Width + 24, 180);
            Controls.Add(Dugme);

            // Parallel arrays indexed by i, so all four must keep the same order and length of
            // three to match kirp.
            string[] adlar = { "Kimlik çerçevesi", "Serbest kırp", "Köşeden düzelt" };
            string[] simgeler = { "kimlik", "kirp", "egik" };
            string[] anahtarlar = { "kimlik", "serbest", "egik" };
            string[] ipuclari = { "Kimlik çerçevesi (K): kartın üstüne gelin; çerçeve kartın boyuna, yerine ve eğimine oturur. Tıklayınca kesilir.",
                "Serbest kırp (S): nesnenin üstüne gelin ve tıklayın. Bir bölüm için sürükleyip çizin.",
                "Köşeden düzelt (E): nesnenin üstüne gelin ve tıklayın. Dört köşe oturur, eğiklik düzelir." };
            for (int i = 0; i < 3; i++)
            {
                SkButon d = new SkButon();
                d.Text = adlar[i];
                d.SimgeAdi = simgeler[i];
                d.Bicim = DugmeBicimi.Ikincil;
                d.TabStop = false;
                d.Yaricap = 7f;
                d.Height = 32;
                d.Sigdir();
                // Reassigned after Sigdir so each crop button ends up 32 px tall.
                d.Height = 32;
                // A per-iteration copy, so each delegate keeps its own key instead of sharing the
                // loop variable.
                string anahtar = anahtarlar[i];
                // Copying the event to a local means the null check and the call use the same
                // delegate.
                d.Click += delegate { Action<string> istek = KirpIstendi; if (istek != null) istek(anahtar); };
                ipucu.SetToolTip(d, ipuclari[i]);
                kirp[i] = d;
                Controls.Add(d);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The ToolTip is not a child control, so it is disposed explicitly here.
            if (disposing) ipucu.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Largest rectangle with width/height ratio 0.7070707 that fits inside a 4 px margin,
        /// centred. For example, with a 400×300 client, 392/0.707 ≈ 554 exceeds 292, so the height
        /// is 292 and the width ≈ 206.5.
        /// </summary>
        private RectangleF Sayfa()
        {
            float w = Math.Max(10, ClientSize.Width - 8), h = Math.Max(10, ClientSize.Height - 8);
            const float oran = 0.7070707f;
            float genislik = w, yukseklik = w / oran;
            if (yukseklik > h) { yukseklik = h; genislik = h * oran; }
            return new RectangleF((ClientSize.Width - genislik) / 2f, (ClientSize.Height - yukseklik) / 2f, genislik, yukseklik);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (Dugme != null) Dugme.Location = new Point((ClientSize.Width - Dugme.Width) / 2, ClientSize.Height / 2 + 4);
            // OnResize can run before the crop buttons are created.
            if (kirp[0] == null) return;
            int genislik = 0;
            foreach (SkButon d in kirp) genislik += d.Width;
            // Adds the two 8 px gaps between the three buttons.
            genislik += 16;
            // Below Dugme's 46 px and the caption that starts 18 px under it: the caption spans
            // +68 to +94 from centre and the buttons start at +102.
            int x = (ClientSize.Width - genislik) / 2, y = ClientSize.Height / 2 + 4 + 46 + 52;
            foreach (SkButon d in kirp) { d.Location = new Point(x, y); x += d.Width + 8; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Tasarim.BG);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath cerve = Tasarim.Yuvarlak(Sayfa(), 10f))
            using (Pen p = new Pen(Tasarim.AYRAC, 1.5f)) { p.DashStyle = DashStyle.Dash; g.DrawPath(p, cerve); }
            // Heading sits just above the centre line, over Dugme.
            TextRenderer.DrawText(g, "Önce alanları seçin", Tasarim.Metin(11f, true), new Rectangle(0, ClientSize.Height / 2 - 38, ClientSize.Width, 30),
                Tasarim.TX2, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, KirpCagrisi, Tasarim.Metin(9.5f, false), new Rectangle(0, ClientSize.Height / 2 + 4 + 46 + 18, ClientSize.Width, 26),
                Tasarim.MU, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
        }
    }

    /// <summary>
    /// Plain data with no behaviour; fields stay at their defaults until assigned.
    /// </summary>
    internal sealed class AlanSecSayfasi { public int OgeNo, SayfaNo; public string OgeAd, Rol, Tur; public PointF[] Koseler; public bool Isaretli; }

    internal sealed class AlanSecFotografi
    {
        public int Dosya;
        public string Baslik;
        public List<AlanSecSayfasi> Sayfalar = new List<AlanSecSayfasi>();
    }

    /// <summary>
    /// Nests as plan, photos, then pages; both lists start empty rather than null.
    /// </summary>
    internal sealed class AlanSecPlani
    {
        public List<AlanSecFotografi> Fotograflar = new List<AlanSecFotografi>();
    }

    /// <summary>
    /// Holds fields only: Ic stays null until assigned, and Sablonlar starts as an empty list.
    /// </summary>
    internal sealed class AlanSecCalisma
    {
        public TaramaIcerigi Ic;
        public int IlkOgeSayisi;
        public List<int> Sablonlar = new List<int>();
    }
}
