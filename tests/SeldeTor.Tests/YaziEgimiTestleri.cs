using System.Drawing;
using Xunit;

namespace SeldeTor.Tests
{
    public class YaziEgimiTestleri
    {
        [Fact]
        public void EgikYaziyiBulupDuzeltir()
        {
            RgbaGoruntu g;
            using (var resim = new Bitmap(900, 700))
            {
                using (Graphics c = Graphics.FromImage(resim))
                using (var yazi = new Font(FontFamily.GenericSansSerif, 22f, GraphicsUnit.Pixel))
                {
                    c.Clear(Color.White);
                    c.TranslateTransform(450, 350);
                    c.RotateTransform(3f);
                    for (int i = 0; i < 12; i++)
                        c.DrawString("Sayın ilgili, başvurunuz incelenmiş ve uygun görülmüştür.", yazi, Brushes.Black, -380, -280 + 45 * i);
                }
                g = Goruntu.BitmapOku(resim);
            }

            double aci = YaziEgimi.Bul(g);

            Assert.InRange(aci, 2.9, 3.1);
            Assert.Equal(0.0, YaziEgimi.Bul(YaziEgimi.Duzlestir(g, aci)));
        }
    }
}
