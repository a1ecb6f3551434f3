using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using Xunit;

namespace SeldeTor.Tests
{
    public class DepoTestleri : IDisposable
    {
        private readonly string kok = Path.Combine(Path.GetTempPath(), "depo-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(kok))
            {
                Directory.Delete(kok, true);
            }
        }

        internal static byte[] Jpeg(Color renk)
        {
            using (var bmp = new Bitmap(40, 25))
            using (var ms = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(renk);
                }
                bmp.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }

        private static byte[] Paket(string json, params byte[][] dosyalar)
        {
            byte[] j = Encoding.UTF8.GetBytes(json);
            var ms = new MemoryStream();
            ms.Write(new[] { (byte)(j.Length >> 24), (byte)(j.Length >> 16), (byte)(j.Length >> 8), (byte)j.Length }, 0, 4);
            ms.Write(j, 0, j.Length);
            foreach (byte[] d in dosyalar)
            {
                ms.Write(d, 0, d.Length);
            }
            return ms.ToArray();
        }

        private static byte[] KimlikPaketi(byte[] on, byte[] arka)
        {
            return Paket("{\"tur\":\"kimlik\",\"ad\":\"Ayşe\",\"liste\":{\"id\":7,\"ad\":\"Kayıt\"},\"ogeler\":[{\"ad\":\"Kimlik\",\"tur\":\"kimlik\",\"sayfalar\":["
                + "{\"dosya\":0,\"rol\":\"on\",\"koseler\":[1,1,39,1,39,24,1,24]},{\"dosya\":1,\"rol\":\"arka\",\"koseler\":[2,2,38,2,38,23,2,23]}]}],"
                + "\"dosyalar\":[" + on.Length + "," + arka.Length + "]}", on, arka);
        }

        private TaramaKaydi Kaydet(long zamanMs)
        {
            var gonderi = Guid.NewGuid().ToByteArray();
            return TaramaDeposu.Kaydet(kok, TaramaDeposu.Coz(KimlikPaketi(Jpeg(Color.Red), Jpeg(Color.Blue)), zamanMs), gonderi);
        }

        [Fact]
        public void TelefonPaketiKayitOlurVeListelenir()
        {
            byte[] on = Jpeg(Color.Red), arka = Jpeg(Color.Blue);
            byte[] gonderi = Guid.NewGuid().ToByteArray();
            TaramaIcerigi coz = TaramaDeposu.Coz(KimlikPaketi(on, arka), 1700000000000L);
            TaramaKaydi yeni = TaramaDeposu.Kaydet(kok, coz, gonderi);
            TaramaDeposu.Kaydet(kok, coz, gonderi);

            List<TaramaKaydi> liste = TaramaDeposu.Liste(kok);
            Assert.Single(liste);
            Assert.Equal(yeni.Kimlik, liste[0].Kimlik);
            Assert.Equal("Ayşe", liste[0].Ad);
            Assert.Equal("Kayıt", liste[0].ListeAdi);
            Assert.Equal(2, liste[0].SayfaSayisi);
            Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc), liste[0].Zaman);

            TaramaIcerigi okunan = KopyaCikti.Oku(liste[0].Klasor);
            Assert.Equal(1700000000000L, okunan.ZamanMs);
            Assert.Equal(7L, okunan.ListeId);
            Assert.Equal(on, okunan.Dosyalar[0]);
            Assert.Equal(arka, okunan.Dosyalar[1]);
            Assert.Equal(new double[] { 2, 2, 38, 2, 38, 23, 2, 23 }, okunan.Ogeler[0].Sayfalar[1].Koseler);
            Assert.True(okunan.Ogeler[0].Sayfalar[1].Isaretli);
        }

        [Fact]
        public void CopeTasinanGeriAlinirBosalaninGeriAlinamaz()
        {
            TaramaKaydi a = Kaydet(1700000000000L);
            TaramaKaydi b = Kaydet(1700000001000L);
            var ikisi = new List<string> { a.Kimlik, b.Kimlik };

            Assert.Equal(ikisi, TaramaDeposu.CopeTasi(kok, ikisi));
            Assert.Empty(TaramaDeposu.Liste(kok));
            Assert.Equal(ikisi, TaramaDeposu.CoptenGeriAl(kok, ikisi));
            Assert.Equal(2, TaramaDeposu.Liste(kok).Count);

            TaramaDeposu.CopeTasi(kok, new List<string> { a.Kimlik });
            TaramaDeposu.CopuBosalt(kok);
            Assert.Empty(TaramaDeposu.CoptenGeriAl(kok, new List<string> { a.Kimlik }));
            Assert.Equal(b.Kimlik, Assert.Single(TaramaDeposu.Liste(kok)).Kimlik);
        }

        [Fact]
        public void TemizleYalnizSuresiGecenleriSiler()
        {
            DateTime simdi = new DateTime(2024, 3, 1, 12, 0, 0, DateTimeKind.Utc);
            long ms = (long)(simdi - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            Kaydet(ms - 31L * 86400000L);
            TaramaKaydi kalan = Kaydet(ms - 29L * 86400000L);

            Assert.Equal(1, TaramaDeposu.Temizle(kok, 30, simdi));
            Assert.Equal(kalan.Kimlik, Assert.Single(TaramaDeposu.Liste(kok)).Kimlik);
        }

        [Fact]
        public void EklenenOgeYeniDosyalaraYazilirVeGeriAlinir()
        {
            TaramaKaydi k = Kaydet(1700000000000L);
            TaramaIcerigi once = TaramaDeposu.BaslikOku(k.Klasor);
            byte[] sayfa = Jpeg(Color.Green);

            TaramaDeposu.OgeEkle(k.Klasor, "Fatura", "belge", "tam", new List<byte[]> { sayfa }, false, new HashSet<byte[]> { sayfa });
            TaramaIcerigi sonra = KopyaCikti.Oku(k.Klasor);
            Assert.Equal("dosya", sonra.Tur);
            Assert.Equal(2, sonra.Ogeler[1].Sayfalar[0].Dosya);
            Assert.Equal(sayfa, sonra.Dosyalar[2]);

            TaramaDeposu.IcerikGeriYaz(k.Klasor, once.Ogeler, once.Tur);
            TaramaKaydi geri = Assert.Single(TaramaDeposu.Liste(kok));
            Assert.Equal("kimlik", geri.Tur);
            Assert.Equal(1, geri.OgeSayisi);
        }

        [Fact]
        public void EksikYaDaBozukPaketReddedilir()
        {
            byte[] on = Jpeg(Color.Red), arka = Jpeg(Color.Blue);
            byte[] tam = KimlikPaketi(on, arka);
            byte[] kesik = new byte[tam.Length - 10];
            Array.Copy(tam, kesik, kesik.Length);
            var bozuklar = new List<byte[]>
            {
                kesik,
                new byte[] { 0, 0 },
                new byte[] { 0, 0, 1, 0, (byte)'{' },
                Paket("{\"tur\":\"kimlik\",", on),
                Paket("{\"tur\":\"kimlik\",\"ogeler\":[{\"tur\":\"kimlik\",\"sayfalar\":[{\"dosya\":1}]}],\"dosyalar\":[" + on.Length + "]}", on),
                Paket("{\"tur\":\"belge\",\"ogeler\":[],\"dosyalar\":[3]}", new byte[] { 1, 2, 3 }),
            };
            foreach (byte[] b in bozuklar)
            {
                Assert.Throws<IcerikHatasi>(() => TaramaDeposu.Coz(b, 1L));
            }
        }
    }
}
