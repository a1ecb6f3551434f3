/*
 * Estimates how far the text on a page image is rotated and can straighten the image by resampling
 * it. Olc makes a small gray copy and marks pixels darker than their neighbourhood. It keeps a
 * bounded sample of those pixels and scores rotation angles through Puan and Fark, first on a
 * coarse grid and then on a fine one with parabolic refinement. It returns an EgimOlcumu that
 * carries the angle, a confidence and a reason whenever no correction is advised. Bul(byte[], …)
 * adds a static cache shared by all callers and guarded by a lock. Duzlestir builds rotated
 * corners with Dortgen and resamples through Ornekle, using the median border colour as fill.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace SeldeTor
{
    // Yazı eğimi algılama ve düzeltme. Satırlar yana ne kadar kayıksa dikey konumlarının
    // saçılımı diye bakılır; doğru açıda yazı satırları üst üste biner, tepe de odur.
    // ±8 derece aralığında 0,5 adımla kabaca, sonra tepenin ±0,5 derecesinde 0,05 adımla
    // ince arama yapılır. Açı 0,3 derecenin altındaysa eğim yok sayılır.
    internal static class YaziEgimi
    {
        /// <summary>
        /// The coarse pass covers -8 to +8 degrees, so with KabaAdim it evaluates round(16 / 0.5) +
        /// 1 = 33 angles; a peak at either end is reported, not corrected.
        /// </summary>
        internal const double AramaDerece = 8.0;    // ±
        internal const double KabaAdim = 0.5;
        internal const double InceAdim = 0.05;
        internal const double EnAzDerece = 0.3;
        internal const double GuvenEsigi = 4.0;     // tepe, ortancanın en az bu katı
        /// <summary>
        /// Olc divides the long side by this and rounds, with a minimum of 1, to get the shrink
        /// factor: a 3000×2000 image gives k = 3 and a 1000×666 working copy.
        /// </summary>
        internal const int OlcuUzunKenar = 1000;    // küçültülmüş kopyanın uzun kenarı
        /// <summary>
        /// A pixel is dark when it lies below its local mean by more than the larger of KoyuFark
        /// and KoyuOran times that mean; with a mean of 200 the margin is max(10, 24) = 24, so the
        /// cut-off is 176.
        /// </summary>
        internal const double KoyuOran = 0.12;
        internal const int KoyuFark = 10;
        /// <summary>
        /// Olc also requires at least 0.2% of the working pixels to be dark; failing either bound
        /// ends with a reason and Duzelt left false.
        /// </summary>
        internal const int EnAzKoyu = 300;
        private const int EnCokKoyu = 150000;      // aşılınca örnek seyreltilir
        // Aynı dosya için ölçüm yeniden yapılmasın diye içeriğin özetine göre tutulur.
        private static readonly Dictionary<string, double> onbellek = new Dictionary<string, double>();
        /// <summary>
        /// Reaching this count clears the whole cache before the insert, so it never holds more
        /// than 512 entries.
        /// </summary>
        private const int OnbellekEnCok = 512;

        /// <summary>
        /// Returns the measured angle only when Olc set Duzelt; every rejected measurement,
        /// including a too-small image, yields 0.
        /// </summary>
        public static double Bul(RgbaGoruntu g)
        {
            EgimOlcumu er = Olc(g);
            return er.Duzelt ? er.Aci : 0.0;
        }

        // g boşsa görüntü dosyadan okunur; dosya da okunamıyorsa 0.
        public static double Bul(byte[] dosya, RgbaGoruntu g)
        {
            // Without file bytes there is no cache key, so the image is measured directly and
            // nothing is stored.
            if (dosya == null) return g == null ? 0.0 : Bul(g);
            string anahtar;
            // The key is the Base64 SHA-1 of the raw bytes, so identical content shares one entry
            // whatever its file name.
            using (SHA1 s = SHA1.Create())
                anahtar = Convert.ToBase64String(s.ComputeHash(dosya));
            // The lock covers only the lookup and the store, and measuring runs outside it, so
            // concurrent calls for the same bytes may each measure before one of them stores.
            lock (onbellek)
            {
                double onceki;
                if (onbellek.TryGetValue(anahtar, out onceki)) return onceki;
            }
            // With no decoded image supplied the bytes are decoded through System.Drawing; a
            // decode failure returns 0 before anything is cached, so the same bytes are tried
            // again on the next call.
            if (g == null)
            {
                try
                {
                    using (MemoryStream ms = new MemoryStream(dosya))
                    using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(ms))
                        g = Goruntu.BitmapOku(bmp);
                }
                catch (ArgumentException) { return 0.0; }
            }
            // The cached value is the final result of Bul, so a rejected measurement is cached as
            // 0 too.
            double aci = Bul(g);
            lock (onbellek)
            {
                if (onbellek.Count >= OnbellekEnCok) onbellek.Clear();
                onbellek[anahtar] = aci;
            }
            return aci;
        }

        public static EgimOlcumu Olc(RgbaGoruntu g)
        {
            EgimOlcumu er = new EgimOlcumu();
            // Images under 32 pixels on a side, or whose buffer is shorter than width × height × 4
            // RGBA bytes, are rejected.
            if (g == null || g.Veri == null || g.Genislik < 32 || g.Yukseklik < 32
                || g.Veri.Length < g.Genislik * g.Yukseklik * 4)
            { er.Neden = "görüntü küçük"; return er; }

            int k = Math.Max(1, (int)Math.Round(Math.Max(g.Genislik, g.Yukseklik) / (double)OlcuUzunKenar));
            int w = g.Genislik / k, h = g.Yukseklik / k;
            // The local mean uses a window radius of a fiftieth of the shorter side, never under
            // 4: 13 for a 1000×666 copy.
            byte[] gri = KucukGri(g, k, w, h);
            float[] ort = KutuOrtalama(gri, w, h, Math.Max(4, Math.Min(w, h) / 50));
            bool[] koyu = new bool[w * h];
            int sayi = 0;
            for (int i = 0; i < w * h; i++)
            {
                double yerel = ort[i];
                if (gri[i] < yerel - Math.Max(KoyuFark, KoyuOran * yerel))
                { koyu[i] = true; sayi++; }
            }
            er.Koyu = sayi;
            // Both a fixed floor and a share of the area must be met; for 1000×666 the share is
            // 0.002 × 666000 = 1332 dark pixels.
            if (sayi < EnAzKoyu || sayi < 0.002 * w * h)
            { er.Neden = "koyu piksel az (" + sayi + ")"; return er; }

            // Every adim-th dark pixel in row-major order is kept so that at most EnCokKoyu points
            // are scored: 400000 dark pixels give adim = 3 and tasima = 133334 slots.
            int adim = (sayi + EnCokKoyu - 1) / EnCokKoyu;
            int tasima = (sayi + adim - 1) / adim;
            int n = 0, say = 0;
            float[] xs = new float[tasima], ys = new float[tasima];
            // Coordinates are taken relative to the centre so that Puan rotates the points about
            // the middle of the image.
            int ox = w / 2, oy = h / 2;
            for (int yy = 0; yy < h; yy++)
                for (int xx = 0; xx < w; xx++)
                    if (koyu[yy * w + xx] && (say++ % adim == 0 && n < tasima))
                    { xs[n] = xx - ox; ys[n] = yy - oy; n++; }

            // Every centred coordinate stays within half the diagonal after rotation, so adding D
            // in Puan keeps bin indices non-negative. The extra bins leave room for the b + 1
            // neighbour at the far end.
            double D = Math.Ceiling(Math.Sqrt((double)w * w + (double)h * h) / 2.0) + 2.0;
            int kovaSayisi = (int)Math.Ceiling(2.0 * D) + 3;
            double[] satirKovalari = new double[kovaSayisi], sutunKovalari = new double[kovaSayisi];
            // Each angle fills the row and column profiles in the same pass, giving two score
            // curves over the 33 angles.
            int kademe = (int)Math.Round(2 * AramaDerece / KabaAdim) + 1;
            double[] kabaP1 = new double[kademe], kabaP2 = new double[kademe];
            for (int a = 0; a < kademe; a++)
            {
                double s1, s2;
                Puan(xs, ys, n, -AramaDerece + a * KabaAdim, satirKovalari, sutunKovalari, D, out s1, out s2);
                kabaP1[a] = s1; kabaP2[a] = s2;
            }
            int e1, e2;
            // The profile whose peak stands higher above its own median decides the orientation; a
            // tie keeps the row profile.
            double guv1 = Keskinlik(kabaP1, out e1), guv2 = Keskinlik(kabaP2, out e2);
            bool dikey = guv2 > guv1;
            double[] kaba = dikey ? kabaP2 : kabaP1;
            int en = dikey ? e2 : e1;
            // The coarse median is kept as the reference for the final confidence.
            double ort2 = Ortanca(kaba);
            er.Dikey = dikey;

            // The fine pass spans baz ± KabaAdim in InceAdim steps, round(1 / 0.05) + 1 = 21
            // angles; a coarse peak at index 18 gives baz = 1.0 and fine angles from 0.5 to 1.5.
            double baz = -AramaDerece + en * KabaAdim;
            int adet = (int)Math.Round(2 * KabaAdim / InceAdim) + 1;
            double[] ince = new double[adet];
            int enIyi = 0;
            for (int a = 0; a < adet; a++)
            {
                double s1, s2;
                Puan(xs, ys, n, baz - KabaAdim + a * InceAdim, satirKovalari, sutunKovalari, D, out s1, out s2);
                ince[a] = dikey ? s2 : s1;
                // The strict comparison keeps the first of several equal scores.
                if (ince[a] > ince[enIyi]) enIyi = a;
            }
            double aci = baz - KabaAdim + enIyi * InceAdim;
            // Interpolation needs a neighbour on each side, so a fine peak at either end keeps its
            // grid angle.
            if (enIyi > 0 && enIyi < adet - 1)
            {
                // Parabole tepeye oturt, pay ±adımın yarısı kadar.
                double f1 = ince[enIyi - 1], f2 = ince[enIyi], f3 = ince[enIyi + 1];
                double payda = f1 - 2 * f2 + f3;
                // A negative second difference means the scores bend downward, so the parabola has
                // a maximum. For example, scores 8, 10, 9 give payda = -3 and p = 0.5 × (-1) / -3
                // ≈ 0.167, adding about 0.008 degrees.
                if (payda < 0)
                {
                    double p = 0.5 * (f1 - f3) / payda;
                    if (p > 0.5) p = 0.5; else if (p < -0.5) p = -0.5;
                    aci += p * InceAdim;
                }
            }
            er.Aci = Math.Round(aci, 3);
            // Confidence is the fine peak divided by the coarse median; a zero median with a
            // positive peak counts as unbounded.
            er.Guven = ort2 > 0 ? ince[enIyi] / ort2 : (ince[enIyi] > 0 ? double.MaxValue : 0);

            // The checks run in this order, so an edge peak is reported even at high confidence,
            // and Duzelt is set only when all three pass.
            if (en == 0 || en == kademe - 1) er.Neden = "tepe aralığın ucunda";
            else if (er.Guven < GuvenEsigi) er.Neden = "yazı satırı yok (güven " + er.Guven.ToString("0.00", CultureInfo.InvariantCulture) + ")";
            else if (Math.Abs(er.Aci) < EnAzDerece) er.Neden = "eğim küçük";
            else er.Duzelt = true;
            return er;
        }

        // Tepenin ortancanın kaç katı olduğu.
        private static double Keskinlik(double[] p, out int enIyi)
        {
            // enIyi receives the index of the first maximum; a median of zero or less gives a
            // sharpness of 0.
            enIyi = 0;
            for (int i = 1; i < p.Length; i++) if (p[i] > p[enIyi]) enIyi = i;
            double ort = Ortanca(p);
            return ort > 0 ? p[enIyi] / ort : 0.0;
        }

        private static double Ortanca(double[] p)
        {
            // Sorting a copy keeps the score array in angle order; for an even length the upper of
            // the two middle values is returned.
            double[] kopya = (double[])p.Clone();
            Array.Sort(kopya);
            return kopya[kopya.Length / 2];
        }

        // Noktalar döndürülüp satır ve sütun kovalarına doğrusal paylaştırılır; puan,
        // komşu kovaların farklarının kareleri toplamıdır.
        private static void Puan(float[] xs, float[] ys, int n, double derece, double[] p1, double[] p2, double D, out double s1, out double s2)
        {
            double r = derece * Math.PI / 180.0;
            double ca = Math.Cos(r), si = Math.Sin(r);
            // Both buffers are reused for every angle, so they must be cleared before each fill.
            Array.Clear(p1, 0, p1.Length); Array.Clear(p2, 0, p2.Length);
            for (int i = 0; i < n; i++)
            {
                double fx = xs[i], fy = ys[i];
                double t1 = fy * ca - fx * si + D;   // satır sayacı
                double t2 = fx * ca + fy * si + D;   // sütun sayacı
                // Each point splits its weight between two neighbouring bins: t1 = 10.3 adds 0.7
                // to bin 10 and 0.3 to bin 11, so every point contributes exactly 1.
                int b1 = (int)t1, b2 = (int)t2;
                double d1 = t1 - b1, d2 = t2 - b2;
                p1[b1] += 1 - d1; p1[b1 + 1] += d1;
                p2[b2] += 1 - d2; p2[b2 + 1] += d2;
            }
            s1 = Fark(p1); s2 = Fark(p2);
        }

        /// <summary>
        /// Sums the squared differences between neighbouring bins; for the same total weight,
        /// narrow tall peaks with empty gaps between them score higher than an even spread.
        /// </summary>
        private static double Fark(double[] p)
        {
            double z = 0;
            for (int i = 1; i < p.Length; i++) { double d = p[i] - p[i - 1]; z += d * d; }
            return z;
        }

        /// <summary>
        /// Averages each k×k block into one gray byte using weights 299, 587 and 114, which sum to
        /// 1000. The block sum is divided by k², then by 1000 with +500 for rounding, so the result
        /// stays in 0..255. Pixels beyond w × k columns or h × k rows are ignored.
        /// </summary>
        private static byte[] KucukGri(RgbaGoruntu g, int k, int w, int h)
        {
            int gen = g.Genislik;
            int kare = k * k;
            byte[] p = g.Veri;
            byte[] cikis = new byte[w * h];
            int[] satir = new int[w];
            for (int j = 0; j < h; j++)
            {
                Array.Clear(satir, 0, w);
                for (int satirAlti = 0; satirAlti < k; satirAlti++)
                {
                    // i starts at the first byte of the source row and moves 4 bytes per pixel
                    // through all w blocks of k pixels.
                    int i = (j * k + satirAlti) * gen * 4;
                    for (int x = 0; x < w; x++)
                    {
                        int toplam = 0;
                        for (int s = 0; s < k; s++, i += 4)
                            toplam += 299 * p[i] + 587 * p[i + 1] + 114 * p[i + 2];
                        satir[x] += toplam;
                    }
                }
                for (int x = 0; x < w; x++)
                    cikis[j * w + x] = (byte)((satir[x] / kare + 500) / 1000);
            }
            return cikis;
        }

        private static float[] KutuOrtalama(byte[] gri, int w, int h, int r)
        {
            // Önce tümlev tablosu, sonra her kutunun ortalaması dört okumayla.
            int a = w + 1;
            // The extra zero row and column let the four-corner lookup skip any edge tests.
            int[] tablo = new int[a * (h + 1)];
            for (int j = 0; j < h; j++)
            {
                int satir = 0;
                for (int i = 0; i < w; i++)
                {
                    satir += gri[j * w + i];
                    // Each entry is the sum of every pixel above and to the left of it: the
                    // running row sum plus the entry directly above.
                    tablo[(j + 1) * a + i + 1] = tablo[j * a + i + 1] + satir;
                }
            }
            float[] cikis = new float[w * h];
            for (int j = 0; j < h; j++)
            {
                // Windows are clipped to the image and divided by the clipped area, so with r = 4
                // a corner pixel averages a 5×5 block instead of 9×9.
                int ustS = j - r < 0 ? 0 : j - r, altS = j + r + 1 > h ? h : j + r + 1;
                for (int i = 0; i < w; i++)
                {
                    int solS = i - r < 0 ? 0 : i - r, sagS = i + r + 1 > w ? w : i + r + 1;
                    int s = tablo[altS * a + sagS] - tablo[altS * a + solS]
                          - tablo[ustS * a + sagS] + tablo[ustS * a + solS];
                    cikis[j * w + i] = (float)s / ((sagS - solS) * (altS - ustS));
                }
            }
            return cikis;
        }

        // Görüntünün merkezi çevresinde döndürülmüş dört köşesi
        // (sol üst, sağ üst, sağ alt, sol alt).
        public static double[] Dortgen(double w, double h, double derece)
        {
            // Each corner's offset from the centre (hw, hh) is rotated and shifted back; at 0
            // degrees the result is (0,0), (w,0), (w,h), (0,h) as x, y pairs.
            double r = derece * Math.PI / 180.0;
            double ca = Math.Cos(r), si = Math.Sin(r);
            double hw = w / 2, hh = h / 2;
            double[] ham = { -hw, -hh, hw, -hh, hw, hh, -hw, hh };
            double[] cikis = new double[8];
            for (int i = 0; i < 8; i += 2)
            {
                cikis[i] = hw + ham[i] * ca - ham[i + 1] * si;
                cikis[i + 1] = hh + ham[i] * si + ham[i + 1] * ca;
            }
            return cikis;
        }

        // Görüntüyü açı kadar döndürerek aynı boyutta yeniden örnekler; dışta kalan yer kenar rengiyle dolar.
        public static RgbaGoruntu Duzlestir(RgbaGoruntu g, double aci)
        {
            // A zero angle or a null image returns the same instance, not a copy.
            if (aci == 0 || g == null) return g;
            // The rotated rectangle is resampled at the original size, so areas that fall outside
            // the source take the border colour.
            return Ornekle(g, Dortgen(g.Genislik, g.Yukseklik, aci),
                g.Genislik, g.Yukseklik, KenarRengi(g));
        }

        // Kenar şeridindeki piksellerin kanal kanal ortanca rengi.
        public static byte[] KenarRengi(RgbaGoruntu g)
        {
            int w = g.Genislik, h = g.Yukseklik;
            // The band is 1% of the shorter side, at least 1 pixel wide.
            int b = Math.Max(1, Math.Min(w, h) / 100);
            int[] kr = new int[256];
            int[] ye = new int[256];
            int[] mv = new int[256];
            int n = 0;
            byte[] p = g.Veri;
            for (int j = 0; j < h; j++)
            {
                bool ust = j < b || j >= h - b;
                for (int i = 0; i < w; i++)
                {
                    // In middle rows the loop jumps from column b straight to w - b, reading only
                    // the left and right bands; when the bands would meet, the whole row is read.
                    if (!ust && i == b && w - b > b) i = w - b;
                    int o = (j * w + i) * 4;
                    kr[p[o]]++; ye[p[o + 1]]++; mv[p[o + 2]]++;
                    n++;
                }
            }
            return new byte[] { OrtancaDeger(kr, n), OrtancaDeger(ye, n), OrtancaDeger(mv, n) };
        }

        private static byte OrtancaDeger(int[] h, int n)
        {
            // Returns the smallest value whose cumulative count reaches (n + 1) / 2; for n = 5
            // that is the third value in sorted order.
            int t = 0, orta = (n + 1) / 2;
            for (int v = 0; v < 256; v++) { t += h[v]; if (t >= orta) return (byte)v; }
            return 255;
        }

        // Dört köşesi verilen bölgeyi w×h boyutuna bikübik örnekler. Adım birkaç pikseli
        // aşıyorsa kaynak önce kutu ortalamasıyla küçültülür; dışarısı dolgu rengini alır.
        public static RgbaGoruntu Ornekle(RgbaGoruntu g, double[] k, int w, int h, byte[] dolgu)
        {
            if (g == null || g.Veri == null || g.Genislik < 1 || g.Yukseklik < 1
                || g.Veri.Length < g.Genislik * g.Yukseklik * 4)
                throw new ArgumentException("YaziEgimi: geçersiz görüntü");
            if (k == null || k.Length != 8) throw new ArgumentException("YaziEgimi: dört köşe gerekli");
            if (w < 1 || h < 1) throw new ArgumentException("YaziEgimi: boyut pozitif olmalı");

            // These are the source steps per output column along the top edge and per output row
            // along the left edge. Only the first, second and fourth corners are read, so the
            // mapping is affine.
            double tu = (k[2] - k[0]) / w, tv = (k[3] - k[1]) / w;
            double cu = (k[6] - k[0]) / h, cv = (k[7] - k[1]) / h;

            // When the smaller step is 2 or more, the source is box-shrunk by its floor first,
            // e.g. a step of 3.4 shrinks by 3. The start point and steps are then divided by that
            // factor. Shrinking is skipped if the result would be under 4 pixels on a side.
            double minor = Math.Min(Math.Sqrt(tu * tu + tv * tv), Math.Sqrt(cu * cu + cv * cv));
            int k2 = minor >= 2.0 ? (int)Math.Floor(minor) : 1;
            RgbaGoruntu kaynak = g;
            if (k2 > 1 && g.Genislik / k2 >= 4 && g.Yukseklik / k2 >= 4)
                kaynak = KutuKucult(g, k2); // k2 ile ön küçültme
            else k2 = 1;
            double x0 = k[0] / k2;
            double y0 = k[1] / k2;
            tu /= k2; tv /= k2; cu /= k2; cv /= k2;

            int kW = kaynak.Genislik, kH = kaynak.Yukseklik, kW4 = kW * 4;
            byte[] p = kaynak.Veri;
            byte dr = 255, dg = 255, db = 255;
            if (dolgu != null && dolgu.Length >= 3) { dr = dolgu[0]; dg = dolgu[1]; db = dolgu[2]; }
            RgbaGoruntu c = new RgbaGoruntu(w, h);
            byte[] ds = c.Veri;
            for (int j = 0; j < h; j++)
            {
                // Maps output pixel centres into source space, then subtracts 0.5 so that integer
                // coordinates land on source pixel centres.
                double baslaU = x0 + (j + 0.5) * cu + 0.5 * tu - 0.5; // piksel merkezi
                double baslaV = y0 + (j + 0.5) * cv + 0.5 * tv - 0.5;
                int d = j * w * 4;
                for (int i = 0; i < w; i++)
                {
                    double u = baslaU + i * tu, v = baslaV + i * tv;
                    ds[d + 3] = 255;
                    double tabanU = Math.Floor(u), tabanV = Math.Floor(v);
                    // The taps cover floor - 1 to floor + 2, so below -2 or above the source size
                    // every tap lies outside and the fill colour is written directly.
                    if (tabanU < -2 || tabanV < -2 || tabanU > kW || tabanV > kH)
                    { ds[d] = dr; ds[d + 1] = dg; ds[d + 2] = db; }
                    else
                    {
                        int tu0 = (int)tabanU, tv0 = (int)tabanV;
                        double fu = u - tabanU, fv = v - tabanV;
                        // Catmull-Rom bikübik katsayıları; sınır dışı okumalar dolgu
                        // rengini alıyor.
                        double fu2 = fu * fu, fu3 = fu2 * fu, fv2 = fv * fv, fv3 = fv2 * fv;
                        // Each axis's four weights sum to 1 for any fraction, and at fraction 0
                        // only the second weight is 1, so a sample on a pixel centre reproduces
                        // that pixel.
                        double wu0 = -0.5 * fu3 + fu2 - 0.5 * fu, wu1 = 1.5 * fu3 - 2.5 * fu2 + 1, wu2 = -1.5 * fu3 + 2 * fu2 + 0.5 * fu, wu3 = 0.5 * fu3 - 0.5 * fu2;
                        double wv0 = -0.5 * fv3 + fv2 - 0.5 * fv, wv1 = 1.5 * fv3 - 2.5 * fv2 + 1, wv2 = -1.5 * fv3 + 2 * fv2 + 0.5 * fv, wv3 = 0.5 * fv3 - 0.5 * fv2;
                        double sr = 0, sgv = 0, sbv = 0;
                        // Fast path, used only when all 16 taps lie inside: it reads a 4×4 block
                        // and advances one source row per step.
                        if (tu0 >= 1 && tv0 >= 1 && tu0 + 2 < kW && tv0 + 2 < kH)
                        {
                            int satir = ((tv0 - 1) * kW + tu0 - 1) * 4;
                            for (int s = 0; s < 4; s++)
                            {
                                double wv = s == 0 ? wv0 : s == 1 ? wv1 : s == 2 ? wv2 : wv3;
                                sr += wv * (wu0 * p[satir] + wu1 * p[satir + 4] + wu2 * p[satir + 8] + wu3 * p[satir + 12]);
                                sgv += wv * (wu0 * p[satir + 1] + wu1 * p[satir + 5] + wu2 * p[satir + 9] + wu3 * p[satir + 13]);
                                sbv += wv * (wu0 * p[satir + 2] + wu1 * p[satir + 6] + wu2 * p[satir + 10] + wu3 * p[satir + 14]);
                                satir += kW4;
                            }
                        }
                        else for (int s = 0; s < 4; s++)
                        {
                            double wv = s == 0 ? wv0 : s == 1 ? wv1 : s == 2 ? wv2 : wv3;
                            // The edge path tests every tap, and outside taps add the fill colour,
                            // so borders blend toward it.
                            int ky = tv0 - 1 + s;
                            bool dikeyIc = ky >= 0 && ky < kH;
                            for (int t = 0; t < 4; t++)
                            {
                                int kx = tu0 - 1 + t;
                                double w0 = wv * (t == 0 ? wu0 : t == 1 ? wu1 : t == 2 ? wu2 : wu3);
                                if (dikeyIc && kx >= 0 && kx < kW)
                                {
                                    int ks = (ky * kW + kx) * 4;
                                    sr += w0 * p[ks]; sgv += w0 * p[ks + 1]; sbv += w0 * p[ks + 2];
                                }
                                else { sr += w0 * dr; sgv += w0 * dg; sbv += w0 * db; } // sınır dışı = dolgu rengi
                            }
                        }
                        // Catmull-Rom weights can overshoot past 0..255, so each channel goes
                        // through Bayt; alpha was already set to 255.
                        ds[d] = Bayt(sr); ds[d + 1] = Bayt(sgv); ds[d + 2] = Bayt(sbv);
                    }
                    d += 4;
                }
            }
            return c;
        }

        /// <summary>
        /// Rounds half up and clamps to 0..255; NaN fails v &gt; 0 and becomes 0.
        /// </summary>
        private static byte Bayt(double v) { return !(v > 0) ? (byte)0 : (v >= 255 ? (byte)255 : (byte)(v + 0.5)); }

        // k×k kutu ortalamasıyla küçültme.
        private static RgbaGoruntu KutuKucult(RgbaGoruntu g, int k)
        {
            // Any remainder rows and columns are dropped; sinir, half the block area, is added
            // before dividing so each channel average is rounded rather than truncated.
            int gw = g.Genislik, hw = gw / k, h2 = g.Yukseklik / k, n = k * k, sinir = n / 2;
            RgbaGoruntu c = new RgbaGoruntu(hw, h2);
            byte[] p = g.Veri, d = c.Veri;
            // One accumulator per output column and channel, reset for each output row; alpha is
            // not summed and is written as 255.
            int[] toplam = new int[hw * 3];
            for (int j = 0; j < h2; j++)
            {
                Array.Clear(toplam, 0, toplam.Length);
                for (int sy = 0; sy < k; sy++)
                {
                    int satir = (j * k + sy) * gw * 4;
                    for (int i = 0; i < hw; i++)
                    {
                        int si = i * 3;
                        for (int sx = 0; sx < k; sx++)
                        {
                            toplam[si] += p[satir]; toplam[si + 1] += p[satir + 1]; toplam[si + 2] += p[satir + 2];
                            satir += 4;
                        }
                    }
                }
                int dj = j * hw * 4;
                for (int i = 0; i < hw; i++, dj += 4)
                {
                    int si = i * 3;
                    d[dj] = (byte)((toplam[si] + sinir) / n);
                    d[dj + 1] = (byte)((toplam[si + 1] + sinir) / n);
                    d[dj + 2] = (byte)((toplam[si + 2] + sinir) / n);
                    d[dj + 3] = 255;
                }
            }
            return c;
        }
    }
}
