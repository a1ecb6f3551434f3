using System;
using System.Collections.Generic;
using System.Drawing;

namespace SeldeTor
{
    internal static class KirpmaOlcum
    {
        private const int IzgaraEnCok = 400;
        private const double FarkEnAz = 30.0;

        public static double[] Benzerlik(PointF[] a, PointF[] b)
        {
            int n = Math.Min(a.Length, b.Length);
            double ax = 0, ay = 0, bx = 0, by = 0;
            for (int i = 0; i < n; i++)
            {
                ax += a[i].X; ay += a[i].Y; bx += b[i].X; by += b[i].Y;
            }
            ax /= n; ay /= n; bx /= n; by /= n;
            double pay = 0, c = 0, s = 0;
            for (int i = 0; i < n; i++)
            {
                double px = a[i].X - ax, py = a[i].Y - ay, qx = b[i].X - bx, qy = b[i].Y - by;
                pay += px * px + py * py;
                c += px * qx + py * qy;
                s += px * qy - py * qx;
            }
            if (pay <= 0)
                return new double[] { 1, 0, 0, 1, bx - ax, by - ay };
            c /= pay;
            s /= pay;
            return new double[] { c, s, -s, c, bx - (c * ax - s * ay), by - (s * ax + c * ay) };
        }

        public static bool Disbukey(PointF[] q)
        {
            if (q == null || q.Length < 3)
                return false;
            int isaret = 0;
            for (int i = 0; i < q.Length; i++)
            {
                PointF p0 = q[i], p1 = q[(i + 1) % q.Length], p2 = q[(i + 2) % q.Length];
                double v = (double)(p1.X - p0.X) * (p2.Y - p1.Y) - (double)(p1.Y - p0.Y) * (p2.X - p1.X);
                if (Math.Abs(v) < 1e-6)
                    return false;
                int s = v > 0 ? 1 : -1;
                if (isaret != 0 && s != isaret)
                    return false;
                isaret = s;
            }
            return true;
        }

        public static PointF[] Nesne(OlcumFotografi fo, PointF nokta, bool dikdortgen)
        {
            if (fo == null || fo.Rgba == null || fo.En < 8 || fo.Boy < 8)
                return null;
            int adim = Math.Max(1, (Math.Max(fo.En, fo.Boy) + IzgaraEnCok - 1) / IzgaraEnCok);
            int w = fo.En / adim, h = fo.Boy / adim;
            double[] r = new double[w * h], g = new double[w * h], b = new double[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int k = ((y * adim) * fo.En + x * adim) * 4;
                    r[y * w + x] = fo.Rgba[k];
                    g[y * w + x] = fo.Rgba[k + 1];
                    b[y * w + x] = fo.Rgba[k + 2];
                }
            List<int> kenar = new List<int>();
            for (int x = 0; x < w; x++)
            {
                kenar.Add(x);
                kenar.Add((h - 1) * w + x);
            }
            for (int y = 1; y < h - 1; y++)
            {
                kenar.Add(y * w);
                kenar.Add(y * w + w - 1);
            }
            double zr = 0, zg = 0, zb = 0;
            foreach (int k in kenar)
            {
                zr += r[k]; zg += g[k]; zb += b[k];
            }
            zr /= kenar.Count; zg /= kenar.Count; zb /= kenar.Count;
            double ort = 0, kare = 0;
            foreach (int k in kenar)
            {
                double f = Fark(r[k], g[k], b[k], zr, zg, zb);
                ort += f;
                kare += f * f;
            }
            ort /= kenar.Count;
            double esik = Math.Max(FarkEnAz, ort + 2 * Math.Sqrt(Math.Max(0, kare / kenar.Count - ort * ort)));
            bool[] on = new bool[w * h];
            for (int i = 0; i < on.Length; i++)
                on[i] = Fark(r[i], g[i], b[i], zr, zg, zb) > esik;
            double olcek = fo.Olcek > 0 ? fo.Olcek : 1.0;
            int sx = (int)(nokta.X / olcek / adim), sy = (int)(nokta.Y / olcek / adim);
            if (sx < 0 || sy < 0 || sx >= w || sy >= h)
                return null;
            int tohum = EnYakin(on, w, h, sx, sy);
            if (tohum < 0)
                return null;
            bool[] bolge = new bool[w * h];
            Queue<int> kuyruk = new Queue<int>();
            List<PointF> noktalar = new List<PointF>();
            bolge[tohum] = true;
            kuyruk.Enqueue(tohum);
            while (kuyruk.Count > 0)
            {
                int i = kuyruk.Dequeue();
                int x = i % w, y = i / w;
                noktalar.Add(new PointF(x, y));
                for (int d = 0; d < 4; d++)
                {
                    int nx = x + (d == 0 ? 1 : d == 1 ? -1 : 0), ny = y + (d == 2 ? 1 : d == 3 ? -1 : 0);
                    if (nx < 0 || ny < 0 || nx >= w || ny >= h)
                        continue;
                    int j = ny * w + nx;
                    if (!on[j] || bolge[j])
                        continue;
                    bolge[j] = true;
                    kuyruk.Enqueue(j);
                }
            }
            if (noktalar.Count < w * h / 50)
                return null;
            List<PointF> zarf = Zarf(noktalar);
            if (zarf.Count < 3)
                return null;
            PointF[] q = dikdortgen ? EnKucukDikdortgen(zarf) : UcNoktalar(zarf);
            if (Math.Abs(Alan(q)) < noktalar.Count * 0.5)
                return null;
            q = Sirala(q);
            for (int i = 0; i < 4; i++)
                q[i] = new PointF((float)((q[i].X + 0.5) * adim * olcek), (float)((q[i].Y + 0.5) * adim * olcek));
            return q;
        }

        private static double Fark(double r, double g, double b, double zr, double zg, double zb)
        {
            return Math.Sqrt((r - zr) * (r - zr) + (g - zg) * (g - zg) + (b - zb) * (b - zb));
        }

        private static int EnYakin(bool[] on, int w, int h, int sx, int sy)
        {
            int enCok = Math.Max(w, h) / 8;
            for (int d = 0; d <= enCok; d++)
                for (int y = Math.Max(0, sy - d); y <= Math.Min(h - 1, sy + d); y++)
                    for (int x = Math.Max(0, sx - d); x <= Math.Min(w - 1, sx + d); x++)
                        if (on[y * w + x])
                            return y * w + x;
            return -1;
        }

        private static List<PointF> Zarf(List<PointF> p)
        {
            p.Sort((a, b) => a.X != b.X ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y));
            PointF[] z = new PointF[2 * p.Count];
            int k = 0;
            for (int i = 0; i < p.Count; i++)
            {
                while (k >= 2 && Capraz(z[k - 2], z[k - 1], p[i]) <= 0)
                    k--;
                z[k++] = p[i];
            }
            for (int i = p.Count - 2, t = k + 1; i >= 0; i--)
            {
                while (k >= t && Capraz(z[k - 2], z[k - 1], p[i]) <= 0)
                    k--;
                z[k++] = p[i];
            }
            List<PointF> l = new List<PointF>();
            for (int i = 0; i < k - 1; i++)
                l.Add(z[i]);
            return l;
        }

        private static double Capraz(PointF o, PointF a, PointF b)
        {
            return (double)(a.X - o.X) * (b.Y - o.Y) - (double)(a.Y - o.Y) * (b.X - o.X);
        }

        private static PointF[] EnKucukDikdortgen(List<PointF> z)
        {
            PointF[] en = null;
            double enAlan = double.MaxValue;
            for (int i = 0; i < z.Count; i++)
            {
                PointF a = z[i], b = z[(i + 1) % z.Count];
                double ux = b.X - a.X, uy = b.Y - a.Y, u = Math.Sqrt(ux * ux + uy * uy);
                if (u < 1e-9)
                    continue;
                ux /= u; uy /= u;
                double s0 = double.MaxValue, s1 = double.MinValue, t0 = double.MaxValue, t1 = double.MinValue;
                foreach (PointF p in z)
                {
                    double s = p.X * ux + p.Y * uy, t = -p.X * uy + p.Y * ux;
                    s0 = Math.Min(s0, s); s1 = Math.Max(s1, s); t0 = Math.Min(t0, t); t1 = Math.Max(t1, t);
                }
                double alan = (s1 - s0) * (t1 - t0);
                if (alan >= enAlan)
                    continue;
                enAlan = alan;
                en = new PointF[]
                {
                    Nokta(s0, t0, ux, uy), Nokta(s1, t0, ux, uy), Nokta(s1, t1, ux, uy), Nokta(s0, t1, ux, uy)
                };
            }
            return en;
        }

        private static PointF Nokta(double s, double t, double ux, double uy)
        {
            return new PointF((float)(s * ux - t * uy), (float)(s * uy + t * ux));
        }

        private static PointF[] UcNoktalar(List<PointF> z)
        {
            PointF[] q = new PointF[] { z[0], z[0], z[0], z[0] };
            foreach (PointF p in z)
            {
                if (p.X + p.Y < q[0].X + q[0].Y) q[0] = p;
                if (p.X - p.Y > q[1].X - q[1].Y) q[1] = p;
                if (p.X + p.Y > q[2].X + q[2].Y) q[2] = p;
                if (p.Y - p.X > q[3].Y - q[3].X) q[3] = p;
            }
            return q;
        }

        private static double Alan(PointF[] q)
        {
            double a = 0;
            for (int i = 0; i < q.Length; i++)
                a += (double)q[i].X * q[(i + 1) % q.Length].Y - (double)q[(i + 1) % q.Length].X * q[i].Y;
            return a / 2;
        }

        private static PointF[] Sirala(PointF[] q)
        {
            if (Alan(q) < 0)
                Array.Reverse(q);
            int ilk = 0;
            for (int i = 1; i < 4; i++)
                if (q[i].X + q[i].Y < q[ilk].X + q[ilk].Y)
                    ilk = i;
            PointF[] s = new PointF[4];
            for (int i = 0; i < 4; i++)
                s[i] = q[(ilk + i) % 4];
            return s;
        }
    }
}
