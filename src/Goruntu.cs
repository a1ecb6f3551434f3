using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace SeldeTor
{
    internal static class Goruntu
    {
        public static readonly string[] Filtreler = { "otomatik", "gri", "siyah-beyaz", "fotokopi" };

        public static RgbaGoruntu BitmapOku(Bitmap bmp)
        {
            int w = bmp.Width, h = bmp.Height;
            RgbaGoruntu g = new RgbaGoruntu(w, h);
            BitmapData veri = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                byte[] satir = new byte[w * 4];
                for (int y = 0; y < h; y++)
                {
                    Marshal.Copy(new IntPtr(veri.Scan0.ToInt64() + (long)y * veri.Stride), satir, 0, satir.Length);
                    int d = y * w * 4;
                    for (int o = 0; o < satir.Length; o += 4, d += 4)
                    {
                        g.Veri[d] = satir[o + 2];
                        g.Veri[d + 1] = satir[o + 1];
                        g.Veri[d + 2] = satir[o];
                        g.Veri[d + 3] = satir[o + 3];
                    }
                }
            }
            finally
            {
                bmp.UnlockBits(veri);
            }
            return g;
        }

        public static Bitmap BitmapYap(RgbaGoruntu g)
        {
            int w = g.Genislik, h = g.Yukseklik;
            Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            BitmapData veri = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                byte[] satir = new byte[w * 4];
                for (int y = 0; y < h; y++)
                {
                    int d = y * w * 4;
                    for (int o = 0; o < satir.Length; o += 4, d += 4)
                    {
                        satir[o] = g.Veri[d + 2];
                        satir[o + 1] = g.Veri[d + 1];
                        satir[o + 2] = g.Veri[d];
                        satir[o + 3] = g.Veri[d + 3];
                    }
                    Marshal.Copy(satir, 0, new IntPtr(veri.Scan0.ToInt64() + (long)y * veri.Stride), satir.Length);
                }
            }
            finally
            {
                bmp.UnlockBits(veri);
            }
            return bmp;
        }

        public static double[] Homografi(double[] kaynak, double[] hedef)
        {
            if (kaynak == null || hedef == null || kaynak.Length != 8 || hedef.Length != 8)
                return null;
            double[,] a = new double[8, 9];
            for (int i = 0; i < 4; i++)
            {
                double x = kaynak[i * 2], y = kaynak[i * 2 + 1], u = hedef[i * 2], v = hedef[i * 2 + 1];
                int r = i * 2;
                a[r, 0] = x; a[r, 1] = y; a[r, 2] = 1; a[r, 6] = -u * x; a[r, 7] = -u * y; a[r, 8] = u;
                a[r + 1, 3] = x; a[r + 1, 4] = y; a[r + 1, 5] = 1; a[r + 1, 6] = -v * x; a[r + 1, 7] = -v * y; a[r + 1, 8] = v;
            }
            for (int s = 0; s < 8; s++)
            {
                int p = s;
                for (int r = s + 1; r < 8; r++)
                    if (Math.Abs(a[r, s]) > Math.Abs(a[p, s]))
                        p = r;
                if (Math.Abs(a[p, s]) < 1e-12)
                    return null;
                for (int c = 0; c < 9; c++)
                {
                    double t = a[s, c];
                    a[s, c] = a[p, c];
                    a[p, c] = t;
                }
                for (int r = 0; r < 8; r++)
                {
                    if (r == s)
                        continue;
                    double k = a[r, s] / a[s, s];
                    if (k == 0)
                        continue;
                    for (int c = s; c < 9; c++)
                        a[r, c] -= k * a[s, c];
                }
            }
            double[] h = new double[9];
            for (int i = 0; i < 8; i++)
                h[i] = a[i, 8] / a[i, i];
            h[8] = 1;
            foreach (double d in h)
                if (double.IsNaN(d) || double.IsInfinity(d))
                    return null;
            return h;
        }

        public static RgbaGoruntu Duzelt(RgbaGoruntu g, double[] kose, int w, int h, bool yumusak)
        {
            double[] h0 = Homografi(new double[] { 0, 0, w, 0, w, h, 0, h }, kose);
            if (h0 == null)
                throw new ArgumentException("Köşeler geçersiz.");
            RgbaGoruntu c = new RgbaGoruntu(w, h);
            int gw = g.Genislik, gh = g.Yukseklik;
            byte[] p = g.Veri, d = c.Veri;
            int o = 0;
            for (int j = 0; j < h; j++)
            {
                for (int i = 0; i < w; i++, o += 4)
                {
                    double x = i + 0.5, y = j + 0.5;
                    double pay = h0[6] * x + h0[7] * y + h0[8];
                    double u = (h0[0] * x + h0[1] * y + h0[2]) / pay - 0.5;
                    double v = (h0[3] * x + h0[4] * y + h0[5]) / pay - 0.5;
                    if (!(u > -1 && v > -1 && u < gw && v < gh))
                    {
                        d[o] = d[o + 1] = d[o + 2] = d[o + 3] = 255;
                        continue;
                    }
                    if (!yumusak)
                    {
                        int s = (Sinir((int)Math.Round(v), gh) * gw + Sinir((int)Math.Round(u), gw)) * 4;
                        d[o] = p[s]; d[o + 1] = p[s + 1]; d[o + 2] = p[s + 2]; d[o + 3] = p[s + 3];
                        continue;
                    }
                    int x0 = (int)Math.Floor(u), y0 = (int)Math.Floor(v);
                    double fx = u - x0, fy = v - y0;
                    int xa = Sinir(x0, gw), xb = Sinir(x0 + 1, gw), ya = Sinir(y0, gh), yb = Sinir(y0 + 1, gh);
                    int s00 = (ya * gw + xa) * 4, s10 = (ya * gw + xb) * 4, s01 = (yb * gw + xa) * 4, s11 = (yb * gw + xb) * 4;
                    for (int k = 0; k < 4; k++)
                    {
                        double ust = p[s00 + k] + (p[s10 + k] - p[s00 + k]) * fx;
                        double alt = p[s01 + k] + (p[s11 + k] - p[s01 + k]) * fx;
                        d[o + k] = (byte)(ust + (alt - ust) * fy + 0.5);
                    }
                }
            }
            return c;
        }

        static int Sinir(int v, int n)
        {
            return v < 0 ? 0 : v >= n ? n - 1 : v;
        }

        public static RgbaGoruntu Dondur(RgbaGoruntu g, int derece)
        {
            int a = ((derece % 360) + 360) % 360;
            if (a != 90 && a != 180 && a != 270)
                return g;
            int w = g.Genislik, h = g.Yukseklik;
            RgbaGoruntu c = a == 180 ? new RgbaGoruntu(w, h) : new RgbaGoruntu(h, w);
            int cw = c.Genislik;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int nx, ny;
                    if (a == 90) { nx = h - 1 - y; ny = x; }
                    else if (a == 180) { nx = w - 1 - x; ny = h - 1 - y; }
                    else { nx = y; ny = w - 1 - x; }
                    Buffer.BlockCopy(g.Veri, (y * w + x) * 4, c.Veri, (ny * cw + nx) * 4, 4);
                }
            }
            return c;
        }

        public static RgbaGoruntu FiltreUygula(RgbaGoruntu g, string filtre, int parlaklik, int kontrast, bool belge)
        {
            RgbaGoruntu c = new RgbaGoruntu(g.Genislik, g.Yukseklik);
            Buffer.BlockCopy(g.Veri, 0, c.Veri, 0, g.Veri.Length);
            int n = g.Genislik * g.Yukseklik;
            byte[] v = c.Veri;
            switch (filtre)
            {
                case "gri":
                    Griye(v, n);
                    break;
                case "fotokopi":
                    Griye(v, n);
                    Gerdir(v, n, 0.02, 0.90);
                    break;
                case "siyah-beyaz":
                    Griye(v, n);
                    Esikle(v, g.Genislik, g.Yukseklik);
                    break;
                case "otomatik":
                    Gerdir(v, n, belge ? 0.02 : 0.01, belge ? 0.90 : 0.99);
                    break;
            }
            if (parlaklik != 0 || kontrast != 0)
            {
                double k = 1 + kontrast / 100.0;
                for (int i = 0; i < n * 4; i++)
                {
                    if ((i & 3) == 3)
                        continue;
                    double d = (v[i] - 128) * k + 128 + parlaklik;
                    v[i] = (byte)(d < 0 ? 0 : d > 255 ? 255 : d + 0.5);
                }
            }
            return c;
        }

        static void Griye(byte[] v, int n)
        {
            for (int i = 0, o = 0; i < n; i++, o += 4)
            {
                byte l = (byte)((299 * v[o] + 587 * v[o + 1] + 114 * v[o + 2] + 500) / 1000);
                v[o] = v[o + 1] = v[o + 2] = l;
            }
        }

        static void Gerdir(byte[] v, int n, double alt, double ust)
        {
            for (int k = 0; k < 3; k++)
            {
                int[] say = new int[256];
                for (int i = 0; i < n; i++)
                    say[v[i * 4 + k]]++;
                int lo = Yuzdelik(say, (long)(n * alt)), hi = Yuzdelik(say, (long)(n * ust));
                if (hi - lo < 16)
                    continue;
                for (int i = 0; i < n; i++)
                {
                    int d = (v[i * 4 + k] - lo) * 255 / (hi - lo);
                    v[i * 4 + k] = (byte)(d < 0 ? 0 : d > 255 ? 255 : d);
                }
            }
        }

        static int Yuzdelik(int[] say, long sira)
        {
            long t = 0;
            for (int i = 0; i < 256; i++)
            {
                t += say[i];
                if (t > sira)
                    return i;
            }
            return 255;
        }

        static void Esikle(byte[] v, int w, int h)
        {
            byte[] L = new byte[w * h];
            for (int i = 0; i < L.Length; i++)
                L[i] = v[i * 4];
            bool[] koyu = Koyular(L, w, h, Math.Max(7, Math.Min(w, h) / 40), 10, 256);
            for (int i = 0; i < L.Length; i++)
                v[i * 4] = v[i * 4 + 1] = v[i * 4 + 2] = koyu[i] ? (byte)0 : (byte)255;
        }

        internal static bool[] Koyular(byte[] L, int w, int h, int r, int fark, int enCok)
        {
            bool[] m = new bool[w * h];
            int[] sutun = new int[w];
            int ust = 0, alt = 0;
            for (int y = 0; y < h; y++)
            {
                int y0 = Math.Max(0, y - r), y1 = Math.Min(h, y + r + 1);
                for (; alt < y1; alt++)
                    for (int x = 0; x < w; x++)
                        sutun[x] += L[alt * w + x];
                for (; ust < y0; ust++)
                    for (int x = 0; x < w; x++)
                        sutun[x] -= L[ust * w + x];
                long satir = 0;
                int sol = 0, sag = 0;
                for (int x = 0; x < w; x++)
                {
                    int x0 = Math.Max(0, x - r), x1 = Math.Min(w, x + r + 1);
                    for (; sag < x1; sag++)
                        satir += sutun[sag];
                    for (; sol < x0; sol++)
                        satir -= sutun[sol];
                    double ort = satir / (double)((x1 - x0) * (y1 - y0));
                    int l = L[y * w + x];
                    m[y * w + x] = l < enCok && l < ort - fark;
                }
            }
            return m;
        }
    }
}
