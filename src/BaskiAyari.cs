using System.Collections.Generic;

namespace SeldeTor
{
    internal sealed class BaskiAyari
    {
        public int Nusha = 1;
        public string DosyaAdi = "{ad soyad} — {liste} — {tarih}";
        public BaskiFiligran Filigran = new BaskiFiligran();
        public List<BaskiYazisi> Yazilar = new List<BaskiYazisi>();
    }

    internal sealed class BaskiFiligran
    {
        public bool Acik;
        public string Yazi = "";
        public int Saydam = 70;
        public int Aci = 45;
        public string Boyut = "orta";
    }

    internal sealed class BaskiYazisi
    {
        public string Metin;
        public bool Damga;
        public double X;
        public double Y;
    }

    internal sealed class HazirYazi
    {
        public string Metin;
        public bool Damga;
    }
}
