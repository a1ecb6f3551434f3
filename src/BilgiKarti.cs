/*
 * Draws a card with an optional server and phone status band across the top, an optional "Son
 * okumalar" header with a "Tümü" link button, up to SatirSayisi reading rows, and a lock note at
 * the bottom. Durum and Okumalar take new data and return early when nothing has changed;
 * otherwise they store it and invalidate, so OnPaint draws only from stored fields. The vertical
 * layout is a fixed stack of pixel bands, and Yukseklik repeats the same sums so a caller can size
 * the control to match what OnPaint and OnLayout place.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Windows.Forms;

namespace SeldeTor
{
    /// <summary>
    /// Bağlantı ve son okumalar kartı. Üstte sunucu ve telefon durumu iki sütunda, altında son okumalar
    /// listesi ve içeriğin saklanmadığını belirten bir not çizilir.
    /// </summary>
    sealed class BilgiKarti : Control
    {
        /// <summary>
        /// Turns the 50-pixel status band on or off; OkumalarUst, OnPaint and Yukseklik all shift
        /// the reading list by it, so Yukseklik must be called with the same value to get a
        /// matching height.
        /// </summary>
        public Boolean DurumBolumu = true;
        /// <summary>Son okumalar başlığındaki "Tümü" düğmesi; yalnızca başlık gösterilirken görünür.</summary>
        public readonly SkButon Tumu;

        public Boolean Baslikli = true;

        /// <summary>
        /// Caps how many rows are drawn and also sets how many 25-pixel rows of space are reserved,
        /// even when fewer readings exist.
        /// </summary>
        public Int32 SatirSayisi = 3;
        /// <summary>
        /// telAd stays null when no phone name is given, which makes DurumSutunu draw only the
        /// status text for the phone column.
        /// </summary>
        String sunucu = "", telAd;
        String telDurum = "";
        Color sunucuRenk = Tasarim.OK, telRenk = Tasarim.MU;
        List<OkumaSatirVerisi> satirlar = new List<OkumaSatirVerisi>();
        /// <summary>
        /// Text key of the last list passed to Okumalar, compared on each call to skip repaints
        /// when the rows are unchanged.
        /// </summary>
        String anahtar = "";

        public BilgiKarti()
        {
            // The control paints itself fully with double buffering and is kept out of focus and
            // tab order, since it only displays data.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            BackColor = Tasarim.CARD;

            Tumu = new SkButon();
            Tumu.Bicim = DugmeBicimi.Baglanti;
            Tumu.Text = "Tümü";
            Tumu.SagSimge = "chev";
            Tumu.ForeColor = Tasarim.AC;
            Tumu.Font = Tasarim.Metin(9f, true);
            Tumu.Height = 19;
            Tumu.Sigdir();
            Tumu.AccessibleName = "Tüm son okumalar";
            Controls.Add(Tumu);

            AccessibleRole = AccessibleRole.Grouping;
            AccessibleName = "Bağlantı ve son okumalar";
        }

        /// <summary>Verilen bölümlere ve satır sayısına göre kartın yüksekliği.</summary>
        public static Int32 Yukseklik(Boolean durum, Boolean baslikli, Int32 n)
        {
            // Example with status band, header and n = 3: 1 + 50 + 7 + 19 + 75 + 2 + 16 + 7 + 1 =
            // 178 pixels; an n of 0 or less still reserves one 25-pixel row, matching the Math.Max
            // in OnPaint and the empty-list message.
            return 1 + (durum ? 50 : 0) + 7 + (baslikli ? 19 : 0) + 25 * Math.Max(1, n) + 2 + 16 + 7 + 1;
        }

        Int32 OkumalarUst { get { return 1 + (DurumBolumu ? 50 : 0); } }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            Tumu.Visible = Baslikli;
            // Right-aligned 14 pixels from the edge and one pixel above the header text, which
            // OnPaint draws at OkumalarUst + 7.
            Tumu.Location = new Point(Width - 14 - Tumu.Width, OkumalarUst + 6);
        }

        public void Durum(String sunucu, Color sunucuRenk, String telAd, String telDurum, Color telRenk)
        {
            // Incoming values are compared to the stored ones so repeated calls with the same
            // state cause no repaint; a null sunucu or telDurum is stored as an empty string,
            // while telAd keeps null.
            if (sunucu == this.sunucu && sunucuRenk == this.sunucuRenk && telAd == this.telAd &&
                telDurum == this.telDurum && telRenk == this.telRenk)
                return;
            this.sunucu = sunucu ?? ""; this.sunucuRenk = sunucuRenk;
            this.telAd = telAd; this.telDurum = telDurum ?? ""; this.telRenk = telRenk;
            // For example sunucu "A", a null telAd and telDurum "B" give "Sunucu: A. Telefon: B.";
            // a non-null telAd is inserted before the status with " · ".
            this.AccessibleDescription = "Sunucu: " + this.sunucu + ". Telefon: " + (telAd != null ? telAd + " · " : "") + this.telDurum + ".";
            Invalidate();
        }

        public void Okumalar(List<OkumaSatirVerisi> l)
        {
            // The key joins Ad, Bicim, Saat and Sonuc of each row with separators, so only changes
            // in these four fields cause a repaint; Renk is not part of it.
            StringBuilder b = new StringBuilder();
            foreach (OkumaSatirVerisi o in l)
                b.Append(o.Ad).Append('|').Append(o.Bicim).Append('|').Append(o.Saat).Append('|').Append(o.Sonuc).Append(';');
            String a = b.ToString();
            if (a == anahtar) return;
            anahtar = a;
            // The list is kept by reference, not copied, and OnPaint reads it at paint time.
            satirlar = l;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Tasarim.KartZemini(g, this, 12, Tasarim.Kar(Tasarim.KONTRAST, Tasarim.ArkaRenk(this), .08f));
            Color cizgi = Tasarim.Kar(Tasarim.KONTRAST, BackColor, .08f);
            Int32 gn = Width;

            if (DurumBolumu)
            {
                // The server column spans x 14 to 110, a vertical divider sits at x 118, and the
                // phone column runs from x 132 to 14 pixels short of the right edge; the
                // horizontal line at y 50 closes the band.
                DurumSutunu(g, 14, 96, "Sunucu", sunucuRenk, null, sunucu, sunucuRenk);
                using (Pen kalemC = new Pen(cizgi)) g.DrawLine(kalemC, 118, 9, 118, 50 - 6);
                DurumSutunu(g, 132, gn - 14 - 132, "Telefon", telRenk, telAd, telDurum, telRenk);
                using (Pen kalem = new Pen(cizgi)) g.DrawLine(kalem, 1, 50, gn - 2, 50);
            }

            Int32 yuk = OkumalarUst + 7;
            if (Baslikli)
            {
                TextRenderer.DrawText(g, "Son okumalar", Tasarim.Metin(9.5F, true), new Rectangle(14, yuk, 200, 17), Tasarim.TX,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                yuk += 19;
            }
            Color satirCizgi = Tasarim.Kar(Tasarim.KONTRAST, BackColor, .05f);
            // Width left for name and format after the two 14-pixel margins, the 66-pixel time
            // column and the 92-pixel result column; at a width of 400 it is 214, putting time at
            // x 228 and the result at x 294 to 386.
            Int32 ad = gn - 28 - 66 - 92;
            Font fAd = Tasarim.Metin(9.75F, true), fBicim = Tasarim.Metin(9.75F, false), fSaat = Tasarim.Saat(9.5F), fSon = Tasarim.Metin(9.5F, true);
            // With no readings a placeholder is drawn in the first row slot and the loop below
            // draws nothing.
            if (satirlar.Count == 0)
                TextRenderer.DrawText(g, "Henüz okuma yok.", fBicim, new Rectangle(14, yuk, gn - 28, 25), Tasarim.MU,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            for (Int32 i = 0; i < satirlar.Count && i < SatirSayisi; i++)
            {
                OkumaSatirVerisi o = satirlar[i];
                Int32 oy = yuk + i * 25;
                // Separators go only between rows, so the first row has no line above it.
                if (i > 0) using (Pen kalem = new Pen(satirCizgi)) g.DrawLine(kalem, 14, oy, gn - 14, oy);
                Int32 agen = Tasarim.Olc(o.Ad, fAd) + 1;
                // A name that fills the column is ellipsized across all of it and the format is
                // dropped; a shorter name is drawn at its measured width plus one pixel, and " · "
                // with the format fills the rest of the column, ellipsized if needed.
                if (agen >= ad)
                    TextRenderer.DrawText(g, o.Ad, fAd, new Rectangle(14, oy, ad, 25), Tasarim.TX,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                else
                {
                    TextRenderer.DrawText(g, o.Ad, fAd, new Rectangle(14, oy, agen, 25), Tasarim.TX,
                        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    if (!String.IsNullOrEmpty(o.Bicim))
                        TextRenderer.DrawText(g, " · " + o.Bicim, fBicim, new Rectangle(14 + agen, oy, ad - agen, 25), Tasarim.MU,
                            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
                TextRenderer.DrawText(g, o.Saat, fSaat, new Rectangle(14 + ad, oy, 66, 25), Tasarim.MU,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, o.Sonuc, fSon, new Rectangle(14 + ad + 66, oy, 92, 25), o.Renk,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            // The note is placed after the reserved rows rather than the drawn ones, so it stays
            // at the same height whatever the number of readings, in line with Yukseklik.
            yuk += 25 * Math.Max(1, SatirSayisi) + 2;
            Simge.Ciz(g, "lock", new RectangleF(14, yuk + 1.5F, 13, 13), Tasarim.MU, 1.75F, 24);
            TextRenderer.DrawText(g, "İçerik gösterilmez, hiçbir yerde saklanmaz.", Tasarim.Metin(9.5F, false), new Rectangle(33, yuk, gn - 47, 16), Tasarim.MU,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// Draws one status column: a dot with a translucent halo, the label to its right at y 8,
        /// and the value row at y 25.
        /// </summary>
        static void DurumSutunu(Graphics g, Int32 x, Int32 w, String etiket, Color nokta, String ad, String deger, Color renk)
        {
            float nc = 15.5F;
            // The 14-pixel halo starts 3 pixels left of and above the 8-pixel dot, so both share
            // the centre (x + 4, 15.5).
            using (SolidBrush f = new SolidBrush(Tasarim.A(nokta, .22F))) g.FillEllipse(f, x - 3, nc - 7, 14, 14);
            using (SolidBrush f = new SolidBrush(nokta)) g.FillEllipse(f, x, nc - 4, 8, 8);
            TextRenderer.DrawText(g, etiket, Tasarim.Metin(9.5F, true), new Rectangle(x + 15, 8, Math.Max(0, w - 15), 15), Tasarim.MU,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            Font f1 = Tasarim.Metin(10.5F, true);
            // Without a name only the value is drawn, in its color, ellipsized to the column
            // width.
            if (ad == null)
            {
                TextRenderer.DrawText(g, deger, f1, new Rectangle(x, 25, w, 19), renk,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                return;
            }
            Font f2 = Tasarim.Metin(10.5F, false);
            Int32 ayrac = Tasarim.Olc(" · ", f2), agen = Tasarim.Olc(deger, f1) + 1;
            // The name is shrunk first: it gets its measured width, but no more than what remains
            // after the separator and the full value, and never less than 24 pixels; for example w
            // 200, separator 10 and value 80 cap the name at 110, and the value then takes
            // whatever remains.
            Int32 a = Math.Min(Tasarim.Olc(ad, f1) + 1, Math.Max(24, w - ayrac - agen));
            TextRenderer.DrawText(g, ad, f1, new Rectangle(x, 25, a, 19), Tasarim.TX,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, " · ", f2, new Rectangle(x + a, 25, ayrac, 19), Tasarim.AYRAC,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, deger, f1, new Rectangle(x + a + ayrac, 25, Math.Max(0, w - a - ayrac), 19), renk,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }
}
