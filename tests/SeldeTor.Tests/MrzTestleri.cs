using Xunit;

namespace SeldeTor.Tests
{
    public class MrzTestleri
    {
        private const string Satir1 = "I<TURA12B34567510000000146<<<<";
        private const string Satir2 = "9001011M3001019TUR<<<<<<<<<<<4";
        private const string Satir3 = "YILMAZ<<AYSE<GUL<<<<<<<<<<<<<<";

        [Fact]
        public void KimlikKartiMrzsiniAyristirir()
        {
            MrzSonucu r = Mrz.Ayristir(Satir1, Satir2, Satir3);

            Assert.True(r.Gecerli, string.Join(" ", r.Uyarilar));
            Assert.Equal("A12B34567", r.BelgeNo);
            Assert.Equal("10000000146", r.TcKimlikNo);
            Assert.Equal("01.01.1990", r.DogumTarihi);
            Assert.Equal("01.01.2030", r.SonGecerlilik);
            Assert.Equal("E", r.Cinsiyet);
            Assert.Equal("YILMAZ", r.Soyad);
            Assert.Equal("AYSE GUL", r.Ad);
        }

        [Fact]
        public void YanlisKontrolHanesiniBildirir()
        {
            MrzSonucu r = Mrz.Ayristir(Satir1, "9001012M3001019TUR<<<<<<<<<<<4", Satir3);

            Assert.False(r.Gecerli);
            Assert.Contains("Doğum tarihi kontrol hanesi tutmuyor.", r.Uyarilar);
        }
    }
}
