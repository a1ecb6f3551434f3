/*
 * Plain data types for a scan's content: items and their pages with corner quads, plus related
 * carrier types and an exception. DuzCekim replaces the corner quad of a page shot nearly straight
 * with a true rectangle. Corners are eight numbers, four x/y points in order. DuzMu decides from
 * CekimEgimi whether to straighten, and Dikdortgen averages the lengths of opposite edges and the
 * four edge directions around the quad's centre.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace SeldeTor
{
    internal sealed class IcerikHatasi : Exception
    {
        public IcerikHatasi(string ileti)
            : base(ileti)
        {
        }
    }

    internal sealed class TaramaIcerigi
    {
        public string BaslikJson;
        public string Tur;
        public string Ad;
        public string Filtre;
        public long ZamanMs;
        public List<TaramaOgesi> Ogeler;
        public List<byte[]> Dosyalar;
        public string ListeAdi;
        public long ListeId;
        public string EkIstek;
        public bool IsaretlenecekVar;
        public bool Toplu;
    }

    internal sealed class TaramaOgesi
    {
        public string Ad;
        public string Tur;
        public double[] KartBoyut;
        public string BelgeBoyut;
        public List<TaramaSayfasi> Sayfalar;
    }

    internal sealed class TaramaSayfasi
    {
        public int Dosya;
        public string Rol;
        public double[] Koseler;
        public int Dondur;
        public bool Isaretli;
        /// <summary>
        /// NaN marks an unknown tilt. Every comparison with NaN is false, so such a page is never
        /// treated as straight.
        /// </summary>
        public double CekimEgimi = double.NaN;
    }

    /// <summary>Düz (eğimsiz) çekilmiş sayfaların köşe dörtgenini, ortalama
    /// kenar boyları ve açısıyla bir dikdörtgene oturtur.</summary>
    internal static class DuzCekim
    {
        /// <summary>Düz sayılan en büyük çekim eğimi.</summary>
        internal const double DuzEsik = 0.5;

        internal static bool DuzMu(TaramaSayfasi sy)
        {
            return sy != null && sy.CekimEgimi >= 0.0 && sy.CekimEgimi <= DuzEsik;
        }

        internal static double[] Koseler(TaramaSayfasi sy)
        {
            return sy == null ? null : Duzle(sy, sy.Koseler);
        }

        internal static double[] Duzle(TaramaSayfasi sy, double[] k)
        {
            // Straightens only eight-value corner arrays of straight pages; if Dikdortgen rejects
            // the quad, the original corners are returned.
            return k != null && k.Length == 8 && DuzMu(sy) ? (Dikdortgen(k) ?? k) : k;
        }

        internal static double[] Dikdortgen(double[] k)
        {
            if (k == null || k.Length != 8)
            {
                return null;
            }
            for (int i = 0; i < 8; i++)
            {
                if (double.IsNaN(k[i]) || double.IsInfinity(k[i]))
                {
                    return null;
                }
            }
            // With points p0..p3 taken from k, e1 = p1 − p0 and e2 = p2 − p3 are the two edges
            // running the same way, and d = p3 − p0 and f = p2 − p1 are the two sides.
            double e1x = k[2] - k[0], e1y = k[3] - k[1];
            double e2x = k[4] - k[6], e2y = k[5] - k[7];
            double dx = k[6] - k[0], dy = k[7] - k[1];
            double fx = k[4] - k[2], fy = k[5] - k[3];
            double l1 = Math.Sqrt(e1x * e1x + e1y * e1y);
            double l2 = Math.Sqrt(e2x * e2x + e2y * e2y);
            double l3 = Math.Sqrt(dx * dx + dy * dy);
            double l4 = Math.Sqrt(fx * fx + fy * fy);
            // Any edge shorter than 1 unit rejects the quad, and the negated test also rejects NaN
            // lengths.
            if (!(l1 >= 1) || !(l2 >= 1) || !(l3 >= 1) || !(l4 >= 1))
            {
                return null;
            }
            double theta1 = Math.Atan2(e1y, e1x);
            // The sides point along e1 turned by +π/2, so π/2 is taken off their angles. Their
            // three wrapped differences from θ1, plus zero for e1 itself, are averaged to give th.
            double d = AciFarki(Math.Atan2(e2y, e2x), theta1)
                + AciFarki(Math.Atan2(dy, dx) - Math.PI / 2, theta1)
                + AciFarki(Math.Atan2(fy, fx) - Math.PI / 2, theta1);
            double th = theta1 + d / 4;
            double w = (l1 + l2) / 2, h = (l3 + l4) / 2;
            double cx = (k[0] + k[2] + k[4] + k[6]) / 4, cy = (k[1] + k[3] + k[5] + k[7]) / 4;
            double cs = Math.Cos(th), sn = Math.Sin(th);
            double hw = cs * w / 2, hwy = sn * w / 2, hhx = -sn * h / 2, hhy = cs * h / 2;
            // Example: (0,0),(10,0),(10,10),(0,10) gives th = 0, w = h = 10 and centre (5,5), and
            // returns the same four points in the same order.
            return new double[]
            {
                cx - hw - hhx, cy - hwy - hhy,
                cx + hw - hhx, cy + hwy - hhy,
                cx + hw + hhx, cy + hwy + hhy,
                cx - hw + hhx, cy - hwy + hhy,
            };
        }

        /// <summary>İki açının (-π, π] aralığına indirilmiş farkı.</summary>
        private static double AciFarki(double a, double b)
        {
            // Example: a = 3 and b = −3 give 6, which is reduced once to 6 − 2π ≈ −0.28.
            double d = a - b;
            while (d > Math.PI)
            {
                d -= 2 * Math.PI;
            }
            while (d <= -Math.PI)
            {
                d += 2 * Math.PI;
            }
            return d;
        }
    }

    internal sealed class KoseGuncellemesi
    {
        public int OgeNo;
        public int SayfaNo;
        public double[] Koseler;
        public bool Isaretli;
    }

    internal sealed class OgeParcasi
    {
        public int KayitOgesi;
        public List<int> Sayfalar;
    }

    internal sealed class PanoOgeleri
    {
        public List<TaramaOgesi> Ogeler;
        public List<byte[]> Dosyalar;
    }
}
