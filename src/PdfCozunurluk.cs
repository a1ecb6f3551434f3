/*
 * Prepares images for PDF output: it picks an output resolution, shrinks images to the pixel size
 * that a millimetre placement needs at that resolution, and encodes each one as JPEG, CCITT G4
 * TIFF or grayscale PNG, keeping whichever is smaller. Kodla reads a 32-bit copy of the bitmap in
 * two passes. The first pass sorts the image into colour, halftone or black-and-white, and the
 * second collects one gray byte per pixel for Ccitt4 or Png to pack. Png builds the zlib stream
 * and the chunk CRCs itself. The JPEG and TIFF encoders are looked up once and kept in static
 * fields. Helpers at the end build the label texts and file-size strings for the resolution
 * settings list.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

namespace SeldeTor
{
    /// <summary>
    /// Holds an image with its pixel dimensions, a position and size in millimetres, and an angle.
    /// </summary>
    internal sealed class PdfYer
    {
        public Image Gorsel;
        public int PikselGenislik;
        public int PikselYukseklik;
        public double XMm;
        public double YMm;
        public double GenislikMm;
        public double YukseklikMm;
        public double Aci;
    }

    internal sealed class GorselKaynagi
    {
        public TaramaSayfasi Sayfa;
        public double GenislikMm;
        public double YukseklikMm;
        public bool Olcekle;
        public bool ArkaPlaniTemizle = true;
        /// <summary>
        /// Starts as NaN rather than 0, so any comparison against it is false until a value is
        /// assigned.
        /// </summary>
        public double Egim = double.NaN;
        public string Filtre;
        public int Parlaklik;
        public int FotoGenislik;
        public int FotoYukseklik;
        public bool Belge;
        public double PayMm;
        /// <summary>
        /// The image area adds the margin on both sides, for example GenislikMm 210 with PayMm 5
        /// gives 220.
        /// </summary>
        public double GorselGenislikMm { get { return GenislikMm + 2 * PayMm; } }
        public double GorselYukseklikMm { get { return YukseklikMm + 2 * PayMm; } }
    }

    internal static class PdfCozunurluk
    {
        // 0 = varsayılan çıktı (200 dpi).
        public const int Varsayilan = 0;
        /// <summary>
        /// Allowed settings, with 0 standing for the default resolution; Duzelt maps any stored
        /// value onto one of these.
        /// </summary>
        public static readonly int[] Secenekler = { 1200, 600, 400, 300, 0, 150, 100 };

        /// <summary>
        /// Normalises a stored dpi: 200 becomes 0, a value in the list is kept, and anything else
        /// (for example 250 or a negative number) also falls back to 0.
        /// </summary>
        public static int Duzelt(int dpi)
        {
            if (dpi == 200) return Varsayilan; // eski ayar kaydı eski çıktıyı üretir
            foreach (int d in Secenekler) if (d == dpi) return dpi;
            return Varsayilan;
        }

        /// <summary>
        /// Any non-positive value resolves to KopyaCikti.Dpi; Yuksek is true only for settings
        /// above that default.
        /// </summary>
        public static int Etkin(int dpi) { return dpi > 0 ? dpi : KopyaCikti.Dpi; }
        public static bool Yuksek(int dpi) { return dpi > KopyaCikti.Dpi; }

        public static int HedefPiksel(double mm, int dpi)
        {
            // Converts millimetres to inches and then to pixels, rounding halves away from zero
            // with a floor of 1; 210 mm at 300 dpi gives 8.2677 × 300 = 2480.3, so 2480.
            return Math.Max(1, (int)Math.Round(mm / 25.4 * dpi, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// Returns true only when both target sides come out at least two pixels smaller than the
        /// source; otherwise the out values stay at the source size.
        /// </summary>
        public static bool Kucult(int genislik, int yukseklik, double genislikMm,
            double yukseklikMm, int dpi, out int hedefGenislik, out int hedefYukseklik)
        {
            hedefGenislik = genislik;
            hedefYukseklik = yukseklik;
            // A dpi of 0 (the default setting) never downsamples here; the negated comparisons
            // also reject NaN millimetres, because NaN > 0 is false.
            if (dpi <= 0 || genislik <= 0 || yukseklik <= 0 || !(genislikMm > 0)
                || !(yukseklikMm > 0) || double.IsInfinity(genislikMm)
                || double.IsInfinity(yukseklikMm)) return false;
            int g = HedefPiksel(genislikMm, dpi);
            int y = HedefPiksel(yukseklikMm, dpi);
            // Example: a 3000×4000 source placed at 210×297 mm at 150 dpi targets 1240×1754, so it
            // shrinks; at 400 dpi it would target 3307 wide and keep the source.
            if (g >= genislik - 1 || y >= yukseklik - 1) return false;
            hedefGenislik = g;
            hedefYukseklik = y;
            return true;
        }

        public static byte[] KucukJpeg(Image kaynak, double yerGenislikMm,
            double yerYukseklikMm, int dpi, out double olcek)
        {
            if (kaynak == null) throw new ArgumentNullException("kaynak");
            int g, y;
            if (!Kucult(kaynak.Width, kaynak.Height, yerGenislikMm, yerYukseklikMm,
                    dpi, out g, out y))
            {
                olcek = 1.0;
                return Jpeg(kaynak);
            }
            // The scale factor comes from the width alone; the height is rounded separately from
            // its own millimetre size.
            olcek = g / (double)kaynak.Width;
            // Only the temporary scaled bitmap is disposed; the source stays with the caller.
            using (Bitmap kucuk = Olcekle(kaynak, g, y)) return Jpeg(kucuk);
        }

        public const long Kalite = 85;
        public const long PikselSiniri = 60000000L;
        /// <summary>
        /// Filled on first use by the lookup in Jpeg and reused after that.
        /// </summary>
        private static ImageCodecInfo kodlayici;

        public static byte[] Jpeg(Image img)
        {
            if (img == null) throw new ArgumentNullException("img");
            if (kodlayici == null)
            {
                foreach (ImageCodecInfo k in ImageCodecInfo.GetImageEncoders())
                    if (k.FormatID == ImageFormat.Jpeg.Guid) { kodlayici = k; break; }
            }
            using (EncoderParameters ep = new EncoderParameters(1))
            using (MemoryStream ms = new MemoryStream())
            {
                ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, Kalite);
                img.Save(ms, kodlayici, ep);
                return ms.ToArray();
            }
        }

        // Görseli PDF için kodlar: siyah-beyaz → CCITT G4 ya da 1 bit PNG,
        // gri → 8 bit PNG, renkli → JPEG; JPEG'ten küçük olan seçilir.
        public static byte[] Kodla(Image img)
        {
            if (img == null) throw new ArgumentNullException("img");
            // The JPEG is always produced first, both as the fallback and as the size to beat.
            byte[] jpeg = Jpeg(img);
            Bitmap bmp = img as Bitmap;
            // Images that are not bitmaps go straight out as JPEG.
            if (bmp == null) return jpeg;
            int genislik = bmp.Width, yukseklik = bmp.Height;
            byte[] gri = null;
            long koyu = 0;
            bool ikiRenk = true;
            // Locking as 32bppArgb gives every source format the same B, G, R, A byte order, which
            // the offsets below rely on.
            BitmapData veri = bmp.LockBits(
                new Rectangle(0, 0, genislik, yukseklik),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            byte[] satir;
            try
            {
                satir = new byte[genislik * 4];
                // Pass 0 only classifies the pixels, so colour images return before the full gray
                // buffer is allocated; pass 1 fills that buffer.
                for (int geciş = 0; geciş < 2; geciş++)
                {
                    for (int y = 0; y < yukseklik; y++)
                    {
                        // Rows are copied one at a time because Stride can include padding beyond
                        // width × 4 bytes.
                        Marshal.Copy(new IntPtr(veri.Scan0.ToInt64() + (long)y * veri.Stride),
                            satir, 0, satir.Length);
                        long kaynak = (long)y * genislik;
                        for (int x = 0, o = 0; x < genislik; x++, o += 4)
                        {
                            // The red byte becomes the gray value; in pass 0 any pixel that is not
                            // fully opaque or whose R, G and B differ ends the scan. The return
                            // inside the try still runs the finally and unlocks the bits.
                            byte g = satir[o + 2];
                            if (geciş == 1) gri[kaynak + x] = g;
                            else if (satir[o + 3] != 255 || g != satir[o + 1] || g != satir[o])
                                return jpeg; // gerçek renk
                            else if (g == 0 || g == 255) koyu++;
                            else ikiRenk = false;
                        }
                    }
                    if (geciş == 0)
                    {
                        // Example: in a 100-pixel image with some mid grays, 40 pure pixels give
                        // 80 < 100, so the result is JPEG; 60 pure pixels make it an 8-bit PNG
                        // candidate instead.
                        if (!ikiRenk && koyu * 2 < (long)genislik * yukseklik)
                            return jpeg; // yarı ton
                        gri = new byte[(long)genislik * yukseklik];
                    }
                }
            }
            finally { bmp.UnlockBits(veri); }
            // For pure black and white, CCITT G4 is tried first and 1-bit PNG is used when it
            // returns null; everything else becomes 8-bit gray PNG.
            byte[] png = ikiRenk ? (Ccitt4(gri, genislik, yukseklik) ?? Png(gri, genislik, yukseklik, 1))
                                 : Png(gri, genislik, yukseklik, 8);
            // If the sizes are equal, JPEG wins.
            return (png.Length < jpeg.Length) ? png : jpeg;
        }

        // Siyah-beyaz görseli CCITT G4 sıkıştırmalı TIFF olarak kodlar;
        // kodlayıcı yoksa ya da boyut tutmazsa null döner.
        internal static byte[] Ccitt4(byte[] gri, int w, int h)
        {
            // Only a found encoder is cached, so a missing TIFF encoder is searched for again on
            // the next call.
            ImageCodecInfo kod = tiffKodlayici;
            if (kod == null)
            {
                foreach (ImageCodecInfo k in ImageCodecInfo.GetImageEncoders())
                    if (k.FormatID == ImageFormat.Tiff.Guid) { kod = k; break; }
                if (kod == null) return null;
                tiffKodlayici = kod;
            }
            try
            {
                using (Bitmap iki = new Bitmap(w, h, PixelFormat.Format1bppIndexed))
                {
                    // Index 0 is black and index 1 is white, so a set bit means white, matching
                    // the nonzero gray bytes.
                    ColorPalette pal = iki.Palette;
                    pal.Entries[0] = Color.Black;
                    pal.Entries[1] = Color.White;
                    iki.Palette = pal; // 0 = siyah
                    BitmapData kilit = iki.LockBits(new Rectangle(0, 0, w, h),
                        ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);
                    try
                    {
                        // Pixels are packed most significant bit first; for w = 10 each row is 2
                        // bytes, and x = 9 sets bit 0x40 of the second byte.
                        byte[] satir = new byte[(w + 7) / 8];
                        for (int y = 0; y < h; y++)
                        {
                            // The row buffer is reused and filled with OR, so it has to be cleared
                            // for each row.
                            Array.Clear(satir, 0, satir.Length);
                            long k = (long)y * w;
                            for (int x = 0; x < w; x++)
                                if (gri[k + x] != 0) satir[x >> 3] |= (byte)(0x80 >> (x & 7));
                            Marshal.Copy(satir, 0, new IntPtr(kilit.Scan0.ToInt64() + (long)y * kilit.Stride), satir.Length);
                        }
                    }
                    finally { iki.UnlockBits(kilit); }
                    using (EncoderParameters ep = new EncoderParameters(1))
                    using (MemoryStream akim = new MemoryStream())
                    {
                        // The value 4 is EncoderValue.CompressionCCITT4.
                        ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Compression, 4L);
                        iki.Save(akim, kod, ep);
                        byte[] tiff = akim.ToArray();
                        // The encoded TIFF is parsed back, and a size mismatch returns null so
                        // that Kodla falls back to 1-bit PNG.
                        JpegBilgisi b = PdfYazici.TiffOku(tiff);
                        return (b.Genislik == w && b.Yukseklik == h) ? tiff : null;
                    }
                }
            }
            catch (ArgumentException) { return null; }
            catch (ExternalException) { return null; }
            catch (NotImplementedException) { return null; }
        }

        private static ImageCodecInfo tiffKodlayici;

        // Gri verisini 1 ya da 8 bitlik gri PNG olarak kodlar (zlib/Deflate).
        internal static byte[] Png(byte[] gri, int w, int h, int bit)
        {
            if (bit != 1 && bit != 8) throw new ArgumentException("PNG: bit 1 ya da 8 olmalı.");
            // Each row also gets a leading filter byte; for w = 10 at 1 bit, every row takes 2 + 1
            // = 3 bytes.
            int bytesPerRow = bit == 1 ? (w + 7) / 8 : w;
            // The array starts zeroed, so every filter byte is 0 and the 1-bit rows only need OR.
            byte[] raw = new byte[(long)(bytesPerRow + 1) * h];
            for (int y = 0; y < h; y++)
            {
                long satirBaslangic = (long)y * w;
                // The offset skips the filter byte at the start of the row.
                long satirYeri = (long)y * (bytesPerRow + 1) + 1;
                if (bit == 8)
                {
                    Array.Copy(gri, satirBaslangic, raw, satirYeri, w); // filtre baytı 0 (None)
                }
                else
                {
                    for (int x = 0; x < w; x++)
                        if (gri[satirBaslangic + x] != 0) raw[satirYeri + (x >> 3)] |= (byte)(0x80 >> (x & 7));
                }
            }
            byte[] veri;
            using (MemoryStream ms = new MemoryStream())
            {
                // DeflateStream writes raw deflate, while IDAT needs a zlib stream, so the
                // two-byte zlib header is written by hand.
                ms.WriteByte(0x78); ms.WriteByte(0xDA);
                // leaveOpen keeps ms usable, and disposing the deflater flushes the final block
                // before the checksum follows it.
                using (DeflateStream def = new DeflateStream(ms, CompressionLevel.Optimal, true))
                    def.Write(raw, 0, raw.Length);
                // The Adler-32 of the uncompressed data is appended big-endian as the zlib
                // trailer.
                uint a = Adler32(raw);
                ms.WriteByte((byte)(a >> 24)); ms.WriteByte((byte)(a >> 16));
                ms.WriteByte((byte)(a >> 8)); ms.WriteByte((byte)a);
                veri = ms.ToArray();
            }
            byte[] ihdr = new byte[13];
            BuyukSonlu(ihdr, 0, (uint)w); BuyukSonlu(ihdr, 4, (uint)h);
            // Colour type, compression, filter and interlace bytes stay 0, meaning grayscale,
            // deflate, the standard filter set and no interlacing.
            ihdr[8] = (byte)bit; // bit derinliği (renk türü 0 = gri)
            using (MemoryStream ms = new MemoryStream())
            {
                ms.Write(PngImza, 0, PngImza.Length);
                PngParcasi(ms, "IHDR", ihdr);
                PngParcasi(ms, "IDAT", veri);
                PngParcasi(ms, "IEND", new byte[0]);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// The eight-byte signature that every PNG file starts with.
        /// </summary>
        private static readonly byte[] PngImza = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>
        /// Writes one chunk as length, 4-character type, data and CRC. The length counts the data
        /// only, and tur must have at least four characters.
        /// </summary>
        private static void PngParcasi(Stream s, string tur, byte[] veri)
        {
            byte[] kutu = new byte[8 + veri.Length + 4];
            BuyukSonlu(kutu, 0, (uint)veri.Length);
            for (int i = 0; i < 4; i++) kutu[4 + i] = (byte)tur[i];
            Buffer.BlockCopy(veri, 0, kutu, 8, veri.Length);
            uint c = 0xFFFFFFFFu;
            // The CRC covers the type and data, starting at index 4, but not the length field.
            for (int i = 4; i < 8 + veri.Length; i++)
                c = CrcTablosu[(c ^ kutu[i]) & 0xFF] ^ (c >> 8);
            BuyukSonlu(kutu, 8 + veri.Length, c ^ 0xFFFFFFFFu);
            s.Write(kutu, 0, kutu.Length);
        }

        private static readonly uint[] CrcTablosu = CrcTablosuYap();

        /// <summary>
        /// Builds the standard reflected CRC-32 table for polynomial 0xEDB88320, once, at type
        /// initialisation.
        /// </summary>
        private static uint[] CrcTablosuYap()
        {
            uint[] t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            return t;
        }

        private static uint Adler32(byte[] d)
        {
            const uint MOD = 65521;
            uint a = 1, b = 0;
            const int BLOK = 5552; // taşmadan önce en çok bu kadar toplanır
            for (long i = 0; i < d.LongLength; )
            {
                long son = Math.Min(d.LongLength, i + BLOK);
                for (; i < son; i++) { a += d[i]; b += a; }
                // Reducing after every block of at most 5552 bytes keeps the uint sums from
                // overflowing.
                a %= MOD; b %= MOD;
            }
            return (b << 16) | a;
        }

        /// <summary>
        /// Writes v big-endian at offset i, as the PNG and zlib fields require.
        /// </summary>
        private static void BuyukSonlu(byte[] b, int i, uint v)
        {
            b[i] = (byte)(v >> 24); b[i + 1] = (byte)(v >> 16);
            b[i + 2] = (byte)(v >> 8); b[i + 3] = (byte)v;
        }

        internal static Bitmap Olcekle(Image kaynak, int genislik, int yukseklik)
        {
            // A 24-bit target drops any alpha in the source.
            Bitmap sonuc = new Bitmap(genislik, yukseklik, PixelFormat.Format24bppRgb);
            try
            {
                using (Graphics g = Graphics.FromImage(sonuc))
                using (ImageAttributes ozellikler = new ImageAttributes())
                {
                    g.CompositingMode = CompositingMode.SourceCopy;
                    g.CompositingQuality = CompositingQuality.HighQuality;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.SmoothingMode = SmoothingMode.None;
                    // Mirroring the edge pixels gives bicubic sampling beyond the border real
                    // image data, so the edges do not blend with empty space.
                    ozellikler.SetWrapMode(WrapMode.TileFlipXY);
                    g.DrawImage(kaynak, new Rectangle(0, 0, genislik, yukseklik),
                        0, 0, kaynak.Width, kaynak.Height, GraphicsUnit.Pixel, ozellikler);
                }
                return sonuc;
            }
            catch { sonuc.Dispose(); throw; }
        }

        public static Bitmap Kopya(Image img)
        {
            if (img == null) return null;
            Bitmap src = img as Bitmap;
            Bitmap kopya = null;
            // Clone is tried only for non-indexed bitmaps; indexed formats, non-bitmaps and failed
            // clones are redrawn with new Bitmap.
            if (src != null && (src.PixelFormat & PixelFormat.Indexed) == 0)
            {
                try { kopya = src.Clone(new Rectangle(0, 0, src.Width, src.Height), src.PixelFormat); }
                catch (Exception) { kopya = null; }
            }
            if (kopya == null) kopya = new Bitmap(img);
            // The source dpi is copied onto the copy, and a failure to set it is ignored.
            try { kopya.SetResolution(img.HorizontalResolution, img.VerticalResolution); }
            catch (Exception) { }
            return kopya;
        }

        // Ayar listesinde gösterilen kısa ad ve açıklama metinleri.
        public static string Ad(int dpi)
        {
            // Etkin puts the real default number into the label, so Ad(0) shows the default dpi
            // followed by "standart", and Ad(300) gives "300 dpi · arşiv".
            string d = Etkin(dpi).ToString(CultureInfo.InvariantCulture) + " dpi";
            if (dpi <= 0) return d + " · standart";
            if (dpi == 300) return d + " · arşiv";
            if (dpi == 100) return d + " · e-posta";
            return d;
        }
        public static string SecenekMetni(int dpi, long bayt)
        {
            return SecenekMetni(dpi, bayt, 0);
        }

        public static string SecenekMetni(int dpi, long bayt, int fotoDpi)
        {
            // A negative byte count leaves the size out, 0 shows a placeholder, and a positive
            // count shows the estimate.
            string d = bayt < 0 ? Ad(dpi) : Ad(dpi) + " · " + (bayt == 0 ? "≈ …" : Tahmini(bayt));
            if (fotoDpi > 0 && Etkin(dpi) > fotoDpi)
                d += " · fotoğraf ≈ " + fotoDpi.ToString(CultureInfo.InvariantCulture) + " dpi";
            return d;
        }

        public static string FotoNotu(int dpi, int fotoDpi)
        {
            // The note appears only when the chosen resolution is above the photo's own
            // resolution.
            if (fotoDpi <= 0 || Etkin(dpi) <= fotoDpi) return "";
            return "Fotoğrafın kendi çözünürlüğü ≈ "
                + fotoDpi.ToString(CultureInfo.InvariantCulture)
                + " dpi; daha yükseği dosyayı büyütür, ayrıntı eklemez.";
        }

        public static string SinirNotu(int dpi, int enDusuk)
        {
            // Adds a note only when some pages stay below the chosen effective resolution.
            if (enDusuk <= 0 || enDusuk >= Etkin(dpi)) return "";
            return " · bazı sayfalar " + enDusuk.ToString(CultureInfo.InvariantCulture) + " dpi";
        }
        public static string Tahmini(long bayt) { return "≈ " + Boyut(bayt); }

        public static string Boyut(long bayt)
        {
            // The tr-TR culture gives a decimal comma.
            CultureInfo k = CultureInfo.GetCultureInfo("tr-TR");
            double kb = Math.Max(0L, bayt) / 1024.0;
            // Negative sizes are clamped to 0 and shown as 1 KB. The 999.5 threshold avoids "1000
            // KB": 512000 bytes gives 500 KB, while 1023500 bytes gives 0.976 MB, shown as "1,0
            // MB".
            if (kb < 999.5) return Math.Max(1L, (long)Math.Round(kb,
                MidpointRounding.AwayFromZero)).ToString(k) + " KB";
            double mb = kb / 1024.0;
            // Below 9.95 MB one decimal is kept; above it whole megabytes are shown.
            return mb.ToString(mb < 9.95 ? "0.0" : "0", k) + " MB";
        }
    }
}
