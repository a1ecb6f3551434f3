using System.Drawing;

namespace SeldeTor
{
    internal sealed class AlanSecOgesi
    {
        public AlanSecSayfasi S;
        public int Foto, No, Dondur;
        public string Ad;
        public PointF[] Koseler;
        public bool Tamam, Bulunamadi, Degisti, Eklenen;
        public TaramaSayfasi Kaynak;
        public Bitmap Kucuk;
    }
}
