using System;
using System.Collections.Generic;
using Xunit;

namespace SeldeTor.Tests
{
    public class TaramaAramaTestleri
    {
        private static TaramaKaydi Kayit(string ad, string tur, DateTime zamanUtc)
        {
            return new TaramaKaydi { Ad = ad, Tur = tur, ListeAdi = "Öğrenciler", Zaman = zamanUtc };
        }

        [Fact]
        public void KayitlardaTurkceHarfGozetmedenArar()
        {
            DateTime simdi = DateTime.UtcNow;
            var kayitlar = new List<TaramaKaydi>
            {
                Kayit("ŞÜKRÜ IŞIK kimlik", "kimlik", simdi),
                Kayit("Kira sözleşmesi", "metin", simdi),
                Kayit("Fatura", "belge", simdi)
            };

            Assert.Equal(new[] { kayitlar[0] }, TaramaArama.Suz(kayitlar, "sukru isik", false, DateTime.Now));
            Assert.Equal(new[] { kayitlar[1] }, TaramaArama.Suz(kayitlar, "ocr", false, DateTime.Now));
            Assert.Equal(3, TaramaArama.Suz(kayitlar, "ogrenci", false, DateTime.Now).Count);
            Assert.Empty(TaramaArama.Suz(kayitlar, "dilekçe", false, DateTime.Now));
        }

        [Fact]
        public void BugunSuzgeciYalnizBugunuTutar()
        {
            var bugun = Kayit("Bugünkü", "belge", DateTime.UtcNow);
            var dun = Kayit("Dünkü", "belge", DateTime.UtcNow.AddDays(-1));

            Assert.Equal(new[] { bugun }, TaramaArama.Suz(new[] { bugun, dun }, "", true, DateTime.Now));
        }
    }
}
