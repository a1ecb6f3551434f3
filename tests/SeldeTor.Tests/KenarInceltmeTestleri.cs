using System.Drawing;
using Xunit;

namespace SeldeTor.Tests
{
    public class KenarInceltmeTestleri
    {
        [Fact]
        public void FotograftaKagidinKoseleriniBulur()
        {
            PointF[] koseler = { new PointF(120, 90), new PointF(500, 110), new PointF(480, 640), new PointF(100, 620) };
            RgbaGoruntu foto;
            using (var resim = new Bitmap(600, 720))
            {
                using (Graphics c = Graphics.FromImage(resim))
                {
                    c.Clear(Color.FromArgb(70, 60, 50));
                    c.FillPolygon(Brushes.WhiteSmoke, koseler);
                }
                foto = Goruntu.BitmapOku(resim);
            }

            double[] k = KenarInceltme.KagitBul(foto, null);

            Assert.NotNull(k);
            for (int i = 0; i < 4; i++)
            {
                Assert.InRange(k[2 * i], koseler[i].X - 1, koseler[i].X + 1);
                Assert.InRange(k[2 * i + 1], koseler[i].Y - 1, koseler[i].Y + 1);
            }
        }
    }
}
