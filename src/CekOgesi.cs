using System;

namespace SeldeTor
{
    internal sealed class CekOgesi
    {
        public string Ad;
        public string Tur;
        public bool Arka;
        public object Boyut;

        public static CekOgesi Kimlik(string ad)
        {
            return new CekOgesi { Ad = ad, Tur = "kimlik", Arka = true, Boyut = null };
        }

        public static CekOgesi Kart(string ad, double genislikMm, double yukseklikMm, bool arka)
        {
            return new CekOgesi { Ad = ad, Tur = "kart", Arka = arka, Boyut = new double[] { genislikMm, yukseklikMm } };
        }

        public static CekOgesi Belge(string ad, string boyut)
        {
            return new CekOgesi { Ad = ad, Tur = "belge", Arka = false, Boyut = boyut };
        }
    }

    internal sealed class AcikIstek
    {
        public string Istek;
        public string KayitKlasoru;
        public CekOgesi Oge;
        public string YukJson;
        public long EklenmeMs;
        public bool Acildi;
        public bool Bildirildi;

        public AcikIstek Kopya()
        {
            return (AcikIstek)MemberwiseClone();
        }
    }
}
