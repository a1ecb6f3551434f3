using System;
using System.Collections.Generic;
using System.Drawing;

namespace SeldeTor
{
    internal sealed class MetinSayfasi
    {
        public int Oge;
        public int Sira;
        public int No;
        public string Ad;
        public bool Kimlik;
        public bool Arka;
        public TaramaSayfasi Bilgi;
        public int Donus;
        public double Mm;
    }

    internal sealed class MetinBolgesi
    {
        public readonly string Kimlik = Guid.NewGuid().ToString("N");
        public int Sayfa;
        public RectangleF Kutu;
        public string Yon = "oto";
        public string Sira = "oto";
        public int Surum;
        public bool Okundu;
        public string Hata;
        public string Metin = "";
        public List<OcrParagrafi> Paragraflar;
    }
}
