using System.Drawing;

namespace SeldeTor
{
    internal sealed class KutuSonucu
    {
        public bool Bulundu;
        public PointF[] Koseler;
    }

    internal static class Kenar
    {
        public static KutuSonucu KutuIcinde(RgbaGoruntu foto, RectangleF kutu)
        {
            KutuSonucu s = new KutuSonucu();
            double[] k = KenarInceltme.KagitBul(foto, new double[] { kutu.Left, kutu.Top, kutu.Right, kutu.Top, kutu.Right, kutu.Bottom, kutu.Left, kutu.Bottom });
            if (k == null || k.Length != 8)
                return s;
            s.Koseler = new PointF[4];
            for (int i = 0; i < 4; i++)
                s.Koseler[i] = new PointF((float)k[i * 2], (float)k[i * 2 + 1]);
            s.Bulundu = true;
            return s;
        }
    }
}
