using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using Xunit;

namespace SeldeTor.Tests
{
    public class OcrTestleri
    {
        [Fact]
        public void CizilenTurkceSatiriOkur()
        {
            using (var resim = new Bitmap(700, 90))
            {
                using (Graphics g = Graphics.FromImage(resim))
                using (var yazi = new Font(FontFamily.GenericSansSerif, 26f, GraphicsUnit.Pixel))
                {
                    g.Clear(Color.White);
                    g.DrawString("Çiğdem ışığı gördü, şüphe yok.", yazi, Brushes.Black, 20, 25);
                }

                OcrSonucu sonuc = Ocr.Oku(resim);

                Assert.Equal("Çiğdem ışığı gördü, şüphe yok.", sonuc.Metin);
                Assert.Single(sonuc.Satirlar);
                Assert.InRange(sonuc.Satirlar[0].Kutu.Left, 15f, 30f);
            }
        }

        [Fact]
        public void DilYoksaOkumaHataVerir()
        {
            string bos = Path.Combine(Path.GetTempPath(), "tessdata-bos-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(bos);
            FieldInfo motor = typeof(Ocr).GetField("motor", BindingFlags.NonPublic | BindingFlags.Static);
            string onceki = Environment.GetEnvironmentVariable("TESSDATA_PREFIX");
            try
            {
                Environment.SetEnvironmentVariable("TESSDATA_PREFIX", bos);
                motor.SetValue(null, null);
                using (var resim = new Bitmap(100, 40))
                {
                    Assert.False(Ocr.DilVar());
                    Assert.Throws<OcrDilYokHatasi>(() => Ocr.Oku(resim));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("TESSDATA_PREFIX", onceki);
                motor.SetValue(null, null);
                Directory.Delete(bos);
            }
        }
    }
}
