using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace SeldeTor
{
    internal static class KatmanliPdf
    {
        const long ZeminKalitesi = 50;

        public static byte[] Kodla(Image kaynak, int dpi, long jpegBoyu)
        {
            return Kodla(kaynak, dpi, jpegBoyu, 0, 0);
        }

        public static byte[] Kodla(Image kaynak, int dpi, long jpegBoyu, int g, int h)
        {
            RgbaGoruntu r;
            using (Bitmap bmp = g > 0 && h > 0 ? PdfCozunurluk.Olcekle(kaynak, g, h) : PdfCozunurluk.Kopya(kaynak))
                r = Goruntu.BitmapOku(bmp);
            int w = r.Genislik, y = r.Yukseklik, n = w * y;
            if (w < 16 || y < 16)
                return null;
            byte[] L = new byte[n];
            for (int i = 0, o = 0; i < n; i++, o += 4)
                L[i] = (byte)((299 * r.Veri[o] + 587 * r.Veri[o + 1] + 114 * r.Veri[o + 2] + 500) / 1000);
            bool[] yazi = Goruntu.Koyular(L, w, y, Math.Max(7, PdfCozunurluk.Etkin(dpi) / 12), 16, 160);
            int koyu = 0;
            foreach (bool b in yazi)
                if (b)
                    koyu++;
            if (koyu < n / 1000 || koyu > n * 3 / 10)
                return null;
            byte[] gri = new byte[n];
            for (int i = 0; i < n; i++)
                gri[i] = yazi[i] ? (byte)0 : (byte)255;
            byte[] maske = PdfCozunurluk.Ccitt4(gri, w, y) ?? PdfCozunurluk.Png(gri, w, y, 1);
            byte[] zemin = Zemin(r, yazi, 3);
            long boy = 16 + 2 * 21 + zemin.Length + maske.Length;
            if (boy >= jpegBoyu)
                return null;
            using (MemoryStream m = new MemoryStream())
            {
                m.Write(new byte[] { (byte)'S', (byte)'K', (byte)'T', (byte)'M' }, 0, 4);
                Tam(m, w);
                Tam(m, y);
                Tam(m, 2);
                Parca(m, 0, w, y, zemin);
                Parca(m, 1, w, y, maske);
                return m.ToArray();
            }
        }

        static void Parca(MemoryStream m, byte tur, int w, int h, byte[] veri)
        {
            m.WriteByte(tur);
            Tam(m, 0);
            Tam(m, 0);
            Tam(m, w);
            Tam(m, h);
            Tam(m, veri.Length);
            m.Write(veri, 0, veri.Length);
        }

        static void Tam(MemoryStream m, int v)
        {
            m.WriteByte((byte)(v >> 24));
            m.WriteByte((byte)(v >> 16));
            m.WriteByte((byte)(v >> 8));
            m.WriteByte((byte)v);
        }

        static byte[] Zemin(RgbaGoruntu r, bool[] yazi, int k)
        {
            int w = r.Genislik, h = r.Yukseklik;
            int zw = (w + k - 1) / k, zh = (h + k - 1) / k;
            RgbaGoruntu z = new RgbaGoruntu(zw, zh);
            byte[] onceki = { 255, 255, 255 };
            for (int j = 0; j < zh; j++)
            {
                for (int i = 0; i < zw; i++)
                {
                    int sr = 0, sg = 0, sb = 0, say = 0;
                    for (int y = j * k; y < Math.Min(h, j * k + k); y++)
                        for (int x = i * k; x < Math.Min(w, i * k + k); x++)
                        {
                            if (yazi[y * w + x])
                                continue;
                            int o = (y * w + x) * 4;
                            sr += r.Veri[o];
                            sg += r.Veri[o + 1];
                            sb += r.Veri[o + 2];
                            say++;
                        }
                    if (say > 0)
                    {
                        onceki = new byte[] { (byte)(sr / say), (byte)(sg / say), (byte)(sb / say) };
                    }
                    int d = (j * zw + i) * 4;
                    z.Veri[d] = onceki[0];
                    z.Veri[d + 1] = onceki[1];
                    z.Veri[d + 2] = onceki[2];
                    z.Veri[d + 3] = 255;
                }
            }
            using (Bitmap b = Goruntu.BitmapYap(z))
            using (EncoderParameters ep = new EncoderParameters(1))
            using (MemoryStream ms = new MemoryStream())
            {
                ImageCodecInfo kod = null;
                foreach (ImageCodecInfo c in ImageCodecInfo.GetImageEncoders())
                    if (c.FormatID == ImageFormat.Jpeg.Guid)
                        kod = c;
                ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, ZeminKalitesi);
                b.Save(ms, kod, ep);
                return ms.ToArray();
            }
        }
    }
}
