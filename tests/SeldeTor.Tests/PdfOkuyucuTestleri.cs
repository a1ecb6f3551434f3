using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Xunit;

namespace SeldeTor.Tests
{
    public class PdfOkuyucuTestleri
    {
        private static PdfSayfa Sayfa(Color renk, double xMm, double yMm)
        {
            using (var resim = new Bitmap(200, 100))
            {
                using (Graphics g = Graphics.FromImage(resim)) g.Clear(renk);
                var sayfa = new PdfSayfa();
                sayfa.Gorseller.Add(new PdfGorsel
                {
                    Jpeg = PdfCozunurluk.Kodla(resim), XMm = xMm, YMm = yMm, GenislikMm = 100, YukseklikMm = 50
                });
                return sayfa;
            }
        }

        [Fact]
        public void PdfYazininSayfalariniGeriOkur()
        {
            byte[] pdf = PdfYazici.Yaz(new List<PdfSayfa> { Sayfa(Color.Red, 10, 10), Sayfa(Color.Gray, 100, 200) }, "Deneme belgesi");

            string hata;
            List<byte[]> sayfalar = PdfOkuyucu.SayfalariJpeg(pdf, 50, 1188, out hata);

            Assert.Null(hata);
            Assert.Equal(2, sayfalar.Count);
            using (var ilk = new Bitmap(new MemoryStream(sayfalar[0])))
            using (var ikinci = new Bitmap(new MemoryStream(sayfalar[1])))
            {
                Assert.Equal(new Size(840, 1188), ilk.Size);
                Color kirmizi = ilk.GetPixel(240, 100), beyaz = ilk.GetPixel(600, 600), gri = ikinci.GetPixel(700, 900);
                Assert.True(kirmizi.R > 200 && kirmizi.G < 60, kirmizi.ToString());
                Assert.True(beyaz.R > 240 && beyaz.B > 240, beyaz.ToString());
                Assert.InRange(gri.R, 110, 145);
            }
        }

        [Fact]
        public void BozukPdfAcilamaz()
        {
            string hata;
            List<byte[]> sayfalar = PdfOkuyucu.SayfalariJpeg(System.Text.Encoding.ASCII.GetBytes("%PDF-1.4 bozuk dosya"), 50, out hata);

            Assert.Null(sayfalar);
            Assert.Equal(PdfOkuyucu.Acilamadi, hata);
        }
    }
}
