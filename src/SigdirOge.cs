using System.Collections.Generic;

namespace SeldeTor
{
    internal sealed class SigdirOge
    {
        public string Ad;
        public string Tur;
        public string Boy;
        public double GenislikMm;
        public double YukseklikMm;
        public bool ArkaVar;
        public double Oran;
        public int? Taraf;
        public int SablonOge = -1;
        public int KayitOgesi = -1;
        public int KayitSayfasi = -1;
    }

    internal sealed class SigdirYerlesim
    {
        public SigdirOge Oge;
        public string Yuz;
        public double XMm;
        public double YMm;
        public double GenislikMm;
        public double YukseklikMm;
        public double Olcek = 1.0;
        public double Aci;
    }

    internal sealed class SigdirYuz
    {
        public List<SigdirYerlesim> Yerlesimler = new List<SigdirYerlesim>();
    }

    internal sealed class SigdirSonuc
    {
        public List<SigdirYuz> Yuzler = new List<SigdirYuz>();
        public int Sayfa;
        public int Kagit;
    }
}
