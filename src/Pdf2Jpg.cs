using System;
using System.Collections.Generic;
using System.IO;
using Windows.Data.Pdf;
using Windows.Storage.Streams;

namespace SeldeTor
{
    internal sealed class PdfParolaliHatasi : Exception
    {
        public PdfParolaliHatasi() : base("PDF parolalı.")
        {
        }
    }

    internal sealed class PdfCozumu
    {
        public int Sayfalar;
    }

    internal static class Pdf2Jpg
    {
        public static PdfCozumu Cozumle(byte[] veri)
        {
            if (veri == null || veri.Length < 8)
                throw new InvalidDataException("PDF boş.");
            if (Parolali(veri))
                throw new PdfParolaliHatasi();
            PdfCozumu c = new PdfCozumu();
            using (InMemoryRandomAccessStream akim = new InMemoryRandomAccessStream())
            {
                PdfOkuyucu.AkisaYaz(akim, veri);
                c.Sayfalar = (int)PdfOkuyucu.Bekle(PdfDocument.LoadFromStreamAsync(akim)).PageCount;
            }
            return c;
        }

        public static List<byte[]> DizeCoz(byte[] veri, int dpi, Func<bool> iptal, object ilerleme)
        {
            Action<string, int, int> bildir = ilerleme as Action<string, int, int>;
            string hata;
            List<byte[]> sayfalar = PdfOkuyucu.SayfalariJpeg(veri, PdfOkuyucu.EnCokSayfa, PdfCozunurluk.HedefPiksel(297, PdfCozunurluk.Etkin(dpi)),
                delegate(int okunan, int toplam) { if (bildir != null) bildir(null, okunan, toplam); }, iptal, out hata);
            if (sayfalar == null)
                throw new InvalidDataException(hata);
            return sayfalar;
        }

        static bool Parolali(byte[] veri)
        {
            string metin = System.Text.Encoding.ASCII.GetString(veri, Math.Max(0, veri.Length - 65536), Math.Min(veri.Length, 65536));
            return metin.Contains("/Encrypt");
        }
    }
}
