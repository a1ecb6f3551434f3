/*
 * Produces a working copy of an RGBA image whose longer side is at most 1600 pixels. Images
 * already within that limit share the source pixel array. Larger ones are redrawn by GDI+ into a
 * smaller bitmap and read back. Olcek keeps the ratio of source width to working width. Yap sets
 * only size, scale and pixels; Anahtar starts at -1.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace SeldeTor {

    internal sealed class OlcumFotografi {
        public const int UzunKenar = 1600;
        public int En;
        public int Boy;
        public double Olcek;   // Asil / olcum
        public byte[] Rgba;
        internal float[] YL;
        internal float[] Yr;
        internal float[] Yg;
        internal int YW;
        internal int YH;
        internal byte[] Sinif;
        internal int Damga;
        internal int[] Etiket;
        internal int[] Kuyruk;
        internal double KrP;
        internal double KgP;
        internal double Ktc;
        internal double KLmin;
        internal double KLmax;
        internal int Anahtar = -1;
        public static OlcumFotografi Yap(RgbaGoruntu asil) {
            if (asil == null || asil.Veri == null)
                throw new ArgumentNullException("asil");
            OlcumFotografi o = new OlcumFotografi();
            int n = Math.Max(asil.Genislik, asil.Yukseklik);
            if (n <= UzunKenar) { // veri kopyasi yok
                // Arrays are references, so writes through Rgba also change the source image.
                o.En = asil.Genislik; o.Boy = asil.Yukseklik; o.Olcek = 1.0; o.Rgba = asil.Veri;
                return o;
            }
            // For example, 4000x3000 gives u = 0.4 and a 1600x1200 result.
            double u = (double)UzunKenar / n;
            // Very thin images cannot collapse to zero: 10000x1 scales the 1 to 0.16, which rounds
            // to 0 and becomes 1.
            int en = Math.Max(1, (int)Math.Round(asil.Genislik * u));
            int boy = Math.Max(1, (int)Math.Round(asil.Yukseklik * u));
            using (Bitmap b0 = Goruntu.BitmapYap(asil))
            using (Bitmap b = new Bitmap(en, boy, PixelFormat.Format32bppArgb)) {
                using (Graphics g = Graphics.FromImage(b))
                using (ImageAttributes ia = new ImageAttributes()) {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    // SourceCopy writes pixels, alpha included, without blending them onto the
                    // blank target.
                    g.CompositingMode = CompositingMode.SourceCopy;
                    // Mirroring at the edges keeps bicubic sampling near the borders from pulling
                    // in outside pixels.
                    ia.SetWrapMode(WrapMode.TileFlipXY);
                    g.DrawImage(b0, new Rectangle(0, 0, en, boy), 0, 0, b0.Width, b0.Height, GraphicsUnit.Pixel, ia);
                }
                RgbaGoruntu k = Goruntu.BitmapOku(b);
                o.En = k.Genislik; o.Boy = k.Yukseklik; o.Rgba = k.Veri;
            }
            // Computed from the rounded width, so for 4000 to 1600 this is 2.5.
            o.Olcek = (double)asil.Genislik / o.En;
            return o;
        }
    }

    internal sealed class KartOlcumu {
        public PointF Merkez;
        public double En;
        public double Boy;
        public double Aci;
    }
}
