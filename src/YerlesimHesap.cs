/*
 * Edits where document faces sit on A4 pages, in millimetres. Each YerlesimKutusu keeps an
 * unrotated top-left corner, a real size and a scale, and turns about its centre. Because of that,
 * most geometry goes through Sinir, which gives an axis-aligned bounding rectangle. Interactive
 * edits change a box in place: snapping, corner dragging, rotating, keeping it inside the page and
 * finding a free spot. Page operations renumber the Sayfa field of every box in a shared list.
 * Kutular and Sonuc convert between SigdirSonuc placements and boxes, while the Sablon methods
 * turn boxes into template slots and faces with rounded, clamped values, or apply a template
 * through Sigdir.Yerlestir and Sablon.Uygula.
 */
using System;
using System.Collections.Generic;

namespace SeldeTor
{
    // Bir yerleşim kutusu: belgenin bir yüzünün sayfadaki konumu, gerçek
    // boyutu, çizim ölçeği ve açısı (mm, derece).
    internal sealed class YerlesimKutusu
    {
        public SigdirOge Oge;       // orijinal öge
        public string Yuz;          // "on" / "arka"
        public int Sayfa;           // sayfa numarası
        /// <summary>
        /// X and Y place the unrotated, scaled box. Rotation by Aci happens around OrtaX/OrtaY, so
        /// the drawn extent comes from Sinir, not from X and Y.
        /// </summary>
        public double X, Y;         // mm, belgenin sol üstüne göre
        /// <summary>
        /// G and H multiply this real size by Olcek, so 100 mm at Olcek 0.5 gives G = 50.
        /// </summary>
        public double GercekG, GercekY; // mm, gerçek boyut
        public double Aci;          // derece
        public double G { get { return GercekG * Olcek; } }  // ölçülü boyut
        public double H { get { return GercekY * Olcek; } }
        public double OrtaX { get { return X + G / 2.0; } }
        public double OrtaY { get { return Y + H / 2.0; } }
        public double Olcek = 1.0;  // çizim ölçeği; 1 = gerçek
    }

    // A4 sayfada kutu yerleşimi hesapları: yapışma, sayfaya sığdırma,
    // boyutlandırma, döndürme, sayfa işlemleri ve şablon dönüşümleri.
    internal static class YerlesimHesap
    {
        /// <summary>
        /// A4 page in mm with an 8 mm margin. Esik is the snap distance in mm and AciEsik the snap
        /// angle in degrees.
        /// </summary>
        public const double SayfaG = 210, SayfaY = 297, Kenar = 8, Esik = 3, AciEsik = 5;
        /// <summary>
        /// BosAdim is the grid step of the free-spot scan, and BosPay the tolerance used in the
        /// page-fit and overlap tests.
        /// </summary>
        private const double BosAdim = 2, BosPay = 1e-6;
        public const double CiftAra = 4; // çiftte ön ve arka yüz arasındaki boşluk (mm)

        /// <summary>
        /// Brings any angle into [0, 360), and NaN or infinity becomes 0. The last check catches
        /// rounding: -1e-14 % 360 + 360 evaluates to exactly 360, which is returned as 0.
        /// </summary>
        public static double Normal(double aci)
        {
            if (double.IsNaN(aci) || double.IsInfinity(aci)) return 0;
            double a = aci % 360; if (a < 0) a += 360;
            return a == 360 ? 0 : a;
        }

        /// <summary>
        /// Quarter turns return exact values, so 90°, 180° and 270° bounds are not skewed by
        /// results like Math.Cos(π/2) ≈ 6e-17. For example, 450 normalizes to 90 and gives cos 0,
        /// sin 1.
        /// </summary>
        public static void Donus(double aci, out double cos, out double sin)
        {
            double a = Normal(aci);
            if (a == 0) { cos = 1; sin = 0; return; }
            if (a == 90) { cos = 0; sin = 1; return; }
            if (a == 180) { cos = -1; sin = 0; return; }
            if (a == 270) { cos = 0; sin = -1; return; }
            double r = a * Math.PI / 180.0;
            cos = Math.Cos(r); sin = Math.Sin(r);
        }

        // g×h boyutlu dikdörtgenin verilen açıda kapladığı yarım genişlik ve
        // yarım yükseklik.
        static void Yarim(double g, double h, double aci, out double yg, out double yy)
        {
            double cos, sin; Donus(aci, out cos, out sin);
            // Absolute values give the half extents of the axis-aligned rectangle around the
            // rotated one. For example, 100×50 at 90° yields yg = 25 and yy = 50.
            cos = Math.Abs(cos); sin = Math.Abs(sin);
            yg = (g * cos + h * sin) / 2.0;
            yy = (g * sin + h * cos) / 2.0;
        }

        /// <summary>
        /// Axis-aligned bounds of the scaled, rotated box, centred on OrtaX/OrtaY. The snap, page
        /// and overlap tests all use these rather than X and Y.
        /// </summary>
        public static void Sinir(YerlesimKutusu k, out double sol, out double ust, out double sag, out double alt)
        {
            double yg, yy; Yarim(k.G, k.H, k.Aci, out yg, out yy);
            sol = k.OrtaX - yg; sag = k.OrtaX + yg;
            ust = k.OrtaY - yy; alt = k.OrtaY + yy;
        }

        // Sayfa kenar paylarına ve aynı sayfadaki diğer kutuların kenarlarına
        // yapıştırır; alt basılıyken yapışma yok.
        public static void Yapistir(YerlesimKutusu k, IList<YerlesimKutusu> kutular, bool alt,
            out double kilavuzX, out double kilavuzY)
        {
            // Guides stay NaN when alt is true, k is null, or no candidate lies within Esik.
            kilavuzX = double.NaN; kilavuzY = double.NaN;
            if (alt || k == null) return;
            double k0, ö0, s0, a0; Sinir(k, out k0, out ö0, out s0, out a0);
            // Candidates are the two margin lines plus both edges of every other box on the same
            // page. The bounds of k are taken once, before either shift.
            var xs = new List<double>(new double[] { Kenar, SayfaG - Kenar });
            var ys = new List<double>(new double[] { Kenar, SayfaY - Kenar });
            if (kutular != null)
                foreach (YerlesimKutusu d in kutular)
                {
                    if (d == null || d == k || d.Sayfa != k.Sayfa) continue;
                    double dk, dü, ds, da; Sinir(d, out dk, out dü, out ds, out da);
                    xs.Add(dk); xs.Add(ds);
                    ys.Add(dü); ys.Add(da);
                }
            // Each axis snaps on its own. A left edge at 9.5 mm is 1.5 mm from the 8 mm margin, so
            // X shifts by -1.5 and the guide is 8.
            k.X += EnYakin(k0, s0, xs, out kilavuzX);
            k.Y += EnYakin(ö0, a0, ys, out kilavuzY);
        }

        static double EnYakin(double a, double b, List<double> adaylar, out double kilavuz)
        {
            // Starting just above Esik lets a gap of exactly 3 mm snap. The strict < keeps the
            // first candidate on ties, and edge a is tried before edge b. With no candidate close
            // enough the shift is 0.
            double best = Esik + 1e-9, kay = 0; kilavuz = double.NaN;
            foreach (double h in adaylar)
            {
                if (Math.Abs(h - a) < best) { best = Math.Abs(h - a); kay = h - a; kilavuz = h; }
                if (Math.Abs(h - b) < best) { best = Math.Abs(h - b); kay = (h - b); kilavuz = h; }
            }
            return kay;
        }

        // Kutuyu sayfanın içine kaydırır.
        public static void Kistir(YerlesimKutusu k)
        {
            double k0, ö0, s0, a0; Sinir(k, out k0, out ö0, out s0, out a0);
            k.X += Iter(k0, s0, SayfaG); k.Y += Iter(ö0, a0, SayfaY);
        }

        /// <summary>
        /// Returns the shift that brings span [a, b] inside [0, boy]. A span at least as long as
        /// boy is centred: a = -5, b = 295, boy 210 gives -40, i.e. [-45, 255]. Otherwise the
        /// overhanging side is pushed to the page edge, not to the margin.
        /// </summary>
        static double Iter(double a, double b, double boy)
        {
            if (b - a >= boy) return (boy - (a + b)) / 2.0;
            if (a < 0) return -a;
            if (b > boy) return boy - b;
            return 0;
        }

        // Bu açıda sayfaya sığan en büyük çizim ölçeği (en az 0.2, en çok 3).
        public static double EnBuyukOlcek(YerlesimKutusu k)
        {
            // Uses the real size, so the answer does not depend on the current scale. A 210×297
            // box gives 1 at 0°; at 90° the half extents are 148.5 and 105, giving min(3, 0.707,
            // 1.414) = 0.707. The 0.2 floor holds even when that scale would not fit.
            double yg, yy; Yarim(k.GercekG, k.GercekY, k.Aci, out yg, out yy);
            double acik = 3.0;
            if (yg > 0) acik = Math.Min(acik, SayfaG / (2 * yg));
            if (yy > 0) acik = Math.Min(acik, SayfaY / (2 * yy));
            return Math.Max(0.2, acik);
        }

        public static void OlcekAyarla(YerlesimKutusu k, double olcek)
        {
            // The centre is saved first and X, Y are rebuilt from it, so the box grows or shrinks
            // about its centre.
            double mx = k.OrtaX, my = k.OrtaY;
            k.Olcek = Math.Max(0.2, Math.Min(EnBuyukOlcek(k), olcek));
            k.X = mx - k.G / 2.0; k.Y = my - k.H / 2.0;
        }

        // Köşe tutamağıyla boyutlandırma: karşı köşe sabit kalır.
        public static void Boyutla(YerlesimKutusu k, int kose, double fx, double fy)
        {
            // kose picks the dragged corner by x and y signs: 0 = (-,-), 1 = (+,-), 2 = (+,+), 3 =
            // (-,+). The fixed corner is the opposite one, rotated about the centre.
            double sx = (kose == 1 || kose == 2) ? 1 : -1;
            double sy = (kose >= 2) ? 1 : -1;
            double cos, sin; Donus(k.Aci, out cos, out sin);
            double snx = -sx * k.G / 2, sny = -sy * k.H / 2;
            double sabitX = k.OrtaX + snx * cos - sny * sin;
            double sabitY = k.OrtaY + snx * sin + sny * cos;
            // Takes the unit vector along the real-size diagonal, from the fixed corner to the
            // dragged one. A zero-size box has no diagonal and is left unchanged.
            double ux = sx * k.GercekG, uy = sy * k.GercekY, uzun = Math.Sqrt(ux * ux + uy * uy);
            if (uzun <= 0) return;
            double bx0 = (ux * cos - uy * sin) / uzun, by0 = (ux * sin + uy * cos) / uzun;
            // Scale is the mouse offset projected on that diagonal, divided by the real diagonal
            // length. At 0°, take real size 100×50 with corner 0 fixed at (0,0) and the mouse at
            // (200,100): 223.6 / 111.8 = 2, under the 2.1 limit. The centre becomes (100,50) and
            // X, Y stay 0. A drag past the fixed corner gives a negative value, which is clamped
            // to 0.2.
            double olcek = ((fx - sabitX) * bx0 + (fy - sabitY) * by0) / uzun;
            k.Olcek = Math.Max(0.2, Math.Min(EnBuyukOlcek(k), olcek));
            double l = uzun * k.Olcek;
            double merkezX = sabitX + bx0 * l / 2.0, merkezY = sabitY + by0 * l / 2.0;
            k.X = merkezX - k.G / 2.0; k.Y = merkezY - k.H / 2.0;
        }

        // Kutu ortasından fareye doğru açı (yukarı = 0°).
        public static double FareAcisi(double cx, double cy, double fx, double fy)
        {
            // Atan2(dx, -dy) measures clockwise from straight up in y-down coordinates. A point
            // right of the centre gives 90, and one directly below gives 180.
            return Normal(Math.Atan2(fx - cx, -(fy - cy)) * 180.0 / Math.PI);
        }
        // AciEsik içinde 90'ın katına yapıştırır; alt basılıyken yapışma yok.
        public static double AciYapistir(double aci, bool alt)
        {
            double n = Normal(aci);
            if (!alt)
                for (int e = 0; e <= 360; e += 90)
                    if (Math.Abs(n - e) <= AciEsik) return e % 360;
            return n;
        }

        // 90° döndürür.
        public static void Dondur90(YerlesimKutusu k)
        {
            // The angle is rounded to whole degrees before turning. The scale is then clamped
            // again for the new orientation, and the box is pushed back onto the page.
            k.Aci = Normal(Math.Round(k.Aci) + 90);
            OlcekAyarla(k, k.Olcek);
            Kistir(k);
        }

        public static void GercekBoyut(YerlesimKutusu k)
        {
            // Scale 1 is still lowered by EnBuyukOlcek when the real size does not fit the page.
            OlcekAyarla(k, 1.0);
            Kistir(k);
        }

        public static int SayfaSayisi(IList<YerlesimKutusu> k, int enAz)
        {
            int n = 0;
            // Highest used page index plus one, never below enAz; null boxes are ignored.
            if (k != null) foreach (YerlesimKutusu y in k) if (y != null) n = Math.Max(n, y.Sayfa + 1);
            return Math.Max(n, enAz);
        }

        public static void SayfayaTasi(YerlesimKutusu k, int hedefSayfa, double x, double y)
        {
            if (k == null) return;
            // A negative page becomes 0; the page is not limited from above here.
            k.Sayfa = Math.Max(0, hedefSayfa); k.X = x; k.Y = y; Kistir(k);
        }

        public static bool BosYerBul(IList<YerlesimKutusu> kutular, YerlesimKutusu k, int hedefSayfa,
            out double x, out double y)
        {
            // On failure, x and y keep the box's current X and Y.
            x = k != null ? k.X : 0; y = k != null ? k.Y : 0;
            if (k == null) return false;
            double sol, ust, sag, alt; Sinir(k, out sol, out ust, out sag, out alt);
            // refX and refY are the offsets from X, Y to the bounds' top-left corner, nonzero for
            // rotated boxes. They turn a found bounds position back into X, Y. For example, 100×50
            // at 90° has bounds 50 wide starting at X + 25.
            double w = sag - sol, h = alt - ust, refX = sol - k.X, refY = ust - k.Y;
            var engel = new List<double[]>();
            if (kutular != null)
                foreach (YerlesimKutusu d in kutular)
                {
                    if (d == null || d == k || d.Sayfa != hedefSayfa) continue;
                    double dk, dü, ds, da; Sinir(d, out dk, out dü, out ds, out da);
                    engel.Add(new double[] { dk, dü, ds, da });
                }
            // The current position is kept if its bounds lie on the page (margins not required)
            // and touch no box on the target page.
            if (sol >= -BosPay && ust >= -BosPay && sag <= SayfaG + BosPay && alt <= SayfaY + BosPay && !Degiyor(sol, ust, w, h, engel)) return true;
            // Otherwise scans a 2 mm grid inside the margins, row by row from the top left, and
            // takes the first spot clear of all obstacles.
            for (int satir = 0; Kenar + satir * BosAdim + h <= SayfaY - Kenar + BosPay; satir++)
                for (int sutun = 0; Kenar + sutun * BosAdim + w <= SayfaG - Kenar + BosPay; sutun++)
                {
                    double aday = Kenar + sutun * BosAdim, dikey = Kenar + satir * BosAdim;
                    if (!Degiyor(aday, dikey, w, h, engel)) { x = aday - refX; y = dikey - refY; return true; }
                }
            return false;
        }

        // Ön ve arka yüzü, aralarında CiftAra boşlukla yan yana tek blok olarak
        // hedef sayfada boş bir yere yerleştirir.
        public static bool CiftYerBul(IList<YerlesimKutusu> kutular, YerlesimKutusu on, YerlesimKutusu arka,
            int hedefSayfa)
        {
            // Only unrotated pairs are handled. The pair is treated as one top-aligned block: on,
            // then CiftAra mm, then arka.
            if (on == null || arka == null || on.Aci != 0 || arka.Aci != 0) return false;
            // The scaled widths become the block's real size at scale 1. Its start comes from on,
            // so on's current spot is tried first.
            var blok = new YerlesimKutusu { Sayfa = hedefSayfa, X = on.X, Y = on.Y, GercekG = on.G + CiftAra + arka.G, GercekY = Math.Max(on.H, arka.H) };
            var digerleri = new List<YerlesimKutusu>();
            if (kutular != null)
                foreach (YerlesimKutusu d in kutular)
                    if (d != on && d != arka) digerleri.Add(d);
            double x, y;
            if (!BosYerBul(digerleri, blok, hedefSayfa, out x, out y)) return false;
            on.Sayfa = arka.Sayfa = hedefSayfa;
            on.X = x; on.Y = y;
            // arka starts right after on's scaled width plus the gap.
            arka.X = x + on.G + CiftAra; arka.Y = y;
            return true;
        }

        static bool Degiyor(double sol, double ust, double w, double h, List<double[]> engel)
        {
            // Closed-interval test widened by BosPay, so boxes whose edges just touch count as
            // overlapping.
            foreach (double[] d in engel)
                if (sol <= d[2] + BosPay && d[0] <= sol + w + BosPay && ust <= d[3] + BosPay && d[1] <= ust + h + BosPay) return true;
            return false;
        }

        public static int HedefSayfa(double yMm, int kaynakSayfa, int sayfaSayisi)
        {
            int sayfa = kaynakSayfa;
            // Moves at most one page per call: below the page goes to the next, above it to the
            // previous. The result is clamped to existing pages, and 0 pages give 0.
            if (yMm > SayfaY) sayfa++; else if (yMm < 0) sayfa--;
            return Math.Max(0, Math.Min(sayfaSayisi - 1, sayfa));
        }

        public static List<int> BosSayfalar(IList<YerlesimKutusu> k, int sayfaSayisi)
        {
            bool[] dolu = new bool[Math.Max(0, sayfaSayisi)];
            // Pages outside 0..sayfaSayisi-1 are ignored. Free pages are listed in ascending
            // order.
            if (k != null) foreach (YerlesimKutusu d in k) if (d != null && d.Sayfa >= 0 && d.Sayfa < dolu.Length) dolu[d.Sayfa] = true;
            var bos = new List<int>();
            for (int i = 0; i < dolu.Length; i++) if (!dolu[i]) bos.Add(i);
            return bos;
        }

        public static bool SayfaSil(IList<YerlesimKutusu> k, ref int sayfaSayisi, int sayfa)
        {
            // Refuses to remove the only page, an out-of-range index, or a page that still holds a
            // box. Boxes on later pages then move down one.
            if (sayfaSayisi <= 1 || sayfa < 0 || sayfa >= sayfaSayisi) return false;
            if (k != null)
            {
                foreach (YerlesimKutusu d in k) if (d != null && d.Sayfa == sayfa) return false;
                foreach (YerlesimKutusu d in k) if (d != null && d.Sayfa > sayfa) d.Sayfa--;
            }
            sayfaSayisi--; return true;
        }

        public static bool SayfaSilinir(IList<YerlesimKutusu> k, int sayfaSayisi, int sayfa)
        {
            // Checks only the index range, plus, when there is a single page, that BosSayfalar
            // reports no empty page.
            if (sayfa < 0 || sayfa >= sayfaSayisi) return false;
            return sayfaSayisi > 1 || BosSayfalar(k, sayfaSayisi).Count == 0;
        }

        public static bool SayfaEkle(ref int sayfaSayisi)
        {
            // Fails once Sablon.EnCokSayfa is reached, and treats a negative count as 0 before
            // adding one.
            if (sayfaSayisi >= Sablon.EnCokSayfa) return false;
            sayfaSayisi = Math.Max(0, sayfaSayisi) + 1; return true;
        }

        /// <summary>
        /// Closes gaps while keeping page order: boxes on pages {0, 3, 5} move to {0, 1, 2}, and 3
        /// is returned. A null list or an empty list returns 1.
        /// </summary>
        public static int Sikistir(IList<YerlesimKutusu> k)
        {
            if (k == null) return 1;
            var kullanilan = new List<int>();
            foreach (YerlesimKutusu d in k) if (d != null && !kullanilan.Contains(d.Sayfa)) kullanilan.Add(d.Sayfa);
            kullanilan.Sort();
            foreach (YerlesimKutusu d in k) if (d != null) d.Sayfa = kullanilan.IndexOf(d.Sayfa);
            return Math.Max(1, kullanilan.Count);
        }

        public static void SayfalariAc(IList<YerlesimKutusu> k, ref int sayfaSayisi, int konum, int adet)
        {
            if (adet <= 0) return;
            if (konum < 0) konum = 0;
            // Opens adet empty pages at konum by moving every box on that page or a later one
            // forward by adet.
            if (k != null) foreach (YerlesimKutusu d in k) if (d != null && d.Sayfa >= konum) d.Sayfa += adet;
            sayfaSayisi = Math.Max(0, sayfaSayisi) + adet;
        }

        public static void SayfalariTasi(IList<YerlesimKutusu> k, int sayfaSayisi, IList<int> secili, int yer)
        {
            if (k == null) return;
            // eski[n] is the old page shown at new position n. yeni inverts this so each box maps
            // from its old page to its new one.
            int[] eski = YeniSira(sayfaSayisi, secili, yer);
            int[] yeni = new int[eski.Length];
            for (int i = 0; i < eski.Length; i++) yeni[eski[i]] = i;
            foreach (YerlesimKutusu d in k) if (d != null && d.Sayfa >= 0 && d.Sayfa < yeni.Length) d.Sayfa = yeni[d.Sayfa];
        }

        /// <summary>
        /// Selected pages keep their order and go before the first unselected page whose index is
        /// at least yer. For n = 4, secili {3}, yer 1: kalan is [0,1,2], p = 1, and the result is
        /// [0,3,1,2]. Out-of-range and repeated selections have no extra effect.
        /// </summary>
        public static int[] YeniSira(int n, IList<int> secili, int yer)
        {
            if (n < 0) n = 0;
            bool[] mi = new bool[n];
            if (secili != null) foreach (int i in secili) if (i >= 0 && i < n) mi[i] = true;
            var kalan = new List<int>(); var tasinan = new List<int>();
            for (int i = 0; i < n; i++) { if (mi[i]) tasinan.Add(i); else kalan.Add(i); }
            int p = 0; while (p < kalan.Count && kalan[p] < yer) p++;
            int[] y = new int[n]; int j = 0;
            for (int i = 0; i < p; i++) y[j++] = kalan[i];
            foreach (int i in tasinan) y[j++] = i;
            for (int i = p; i < kalan.Count; i++) y[j++] = kalan[i];
            return y;
        }

        public static List<YerlesimKutusu> SayfaKutulari(IList<YerlesimKutusu> k, IList<int> sayfalar)
        {
            // Copies the boxes of the listed pages, renumbering each to its position in sayfalar,
            // and drops boxes on other pages. The copies share the same Oge.
            var yeni = new List<YerlesimKutusu>();
            if (k == null || sayfalar == null) return yeni;
            foreach (YerlesimKutusu d in k)
            {
                if (d == null) continue;
                int yeniSayfa = sayfalar.IndexOf(d.Sayfa);
                if (yeniSayfa < 0) continue;
                yeni.Add(new YerlesimKutusu { Oge = d.Oge, Yuz = d.Yuz, Sayfa = yeniSayfa, X = d.X, Y = d.Y, GercekG = d.GercekG, GercekY = d.GercekY, Olcek = d.Olcek, Aci = d.Aci });
            }
            return yeni;
        }

        // Sigdir sonucundaki yerleşimleri kutulara çevirir.
        public static List<YerlesimKutusu> Kutular(SigdirSonuc s)
        {
            var liste = new List<YerlesimKutusu>();
            if (s == null) return liste;
            // A page number is the face's index in Yuzler. Placement sizes are already scaled, so
            // real size is size / scale: 50 mm at Olcek 0.5 gives GercekG 100. A scale of zero or
            // less is read as 1.
            for (int p = 0; p < s.Yuzler.Count; p++)
                foreach (SigdirYerlesim y in s.Yuzler[p].Yerlesimler)
                {
                    YerlesimKutusu k = new YerlesimKutusu();
                    double olcek = y.Olcek > 0 ? y.Olcek : 1;
                    k.Oge = y.Oge; k.Yuz = y.Yuz; k.Sayfa = p;
                    k.X = y.XMm; k.Y = y.YMm;
                    k.GercekG = y.GenislikMm / olcek; k.GercekY = y.YukseklikMm / olcek;
                    k.Olcek = olcek;
                    k.Aci = Normal(y.Aci);
                    liste.Add(k);
                }
            return liste;
        }

        // Kutuları yeniden Sigdir sonucuna çevirir.
        public static SigdirSonuc Sonuc(IList<YerlesimKutusu> kutular)
        {
            var sonuc = new SigdirSonuc();
            int sayfaSayisi = 0;
            // Needs a non-null list of non-null boxes with Sayfa ≥ 0. Pages between used ones stay
            // as empty faces.
            foreach (YerlesimKutusu k in kutular) sayfaSayisi = Math.Max(sayfaSayisi, k.Sayfa + 1);
            for (int i = 0; i < sayfaSayisi; i++) sonuc.Yuzler.Add(new SigdirYuz());
            foreach (YerlesimKutusu k in kutular)
            {
                sonuc.Yuzler[k.Sayfa].Yerlesimler.Add(new SigdirYerlesim
                {
                    Oge = k.Oge, Yuz = k.Yuz, XMm = k.X, YMm = k.Y,
                    GenislikMm = k.G, YukseklikMm = k.H, Olcek = k.Olcek, Aci = Normal(k.Aci)
                });
            }
            // Sayfa counts only faces that hold placements, while Kagit is half the face count
            // rounded up, so 3 faces give 2.
            foreach (SigdirYuz y in sonuc.Yuzler) if (y.Yerlesimler.Count > 0) sonuc.Sayfa++;
            sonuc.Kagit = (sonuc.Yuzler.Count + 1) / 2;
            return sonuc;
        }

        public static Sablon SablonaCevir(IList<YerlesimKutusu> kutular, string yerlesim, IList<SablonYuvasi> yuvalar)
        {
            // Faces take their slot numbers from each Oge.SablonOge. Faces that point past the
            // copied slots are then removed.
            Sablon s = Cevir(kutular, yerlesim, null);
            if (yuvalar != null)
                foreach (SablonYuvasi y in yuvalar) s.Yuvalar.Add(YuvaKopya(y));
            s.Yuzler.RemoveAll(z => z.Oge >= s.Yuvalar.Count);
            return s;
        }

        // Kayıttaki tarama ögelerinden yuvaları, kutulardan yüzleri çıkarır.
        public static Sablon KayittanSablon(IList<YerlesimKutusu> sirali, IList<TaramaOgesi> kayitOgeleri, string yerlesim)
        {
            var s = new Sablon();
            // Any value other than "ayri" becomes "alt".
            s.Yerlesim = yerlesim == "ayri" ? "ayri" : "alt";
            if (sirali == null || kayitOgeleri == null) return s;
            var sira = new List<int>();
            var arkaVar = new Dictionary<int, bool>();
            // First pass: collect valid KayitOgesi indexes and record whether any box or item for
            // each has a back face.
            foreach (YerlesimKutusu k in sirali)
            {
                if (k == null || k.Oge == null || k.Oge.KayitOgesi < 0 || k.Oge.KayitOgesi >= kayitOgeleri.Count) continue;
                int i = k.Oge.KayitOgesi;
                if (!sira.Contains(i)) sira.Add(i);
                bool onceki; arkaVar.TryGetValue(i, out onceki);
                arkaVar[i] = onceki || k.Oge.ArkaVar || k.Yuz == "arka";
            }
            // Sorting makes slot numbers follow KayitOgesi order, not box order.
            sira.Sort();
            var yuvaNo = new Dictionary<int, int>();
            foreach (int i in sira)
            {
                TaramaOgesi t = kayitOgeleri[i];
                var yuva = new SablonYuvasi();
                // Unknown types become "belge", and a "kimlik" slot always has a back.
                yuva.Tur = t.Tur == "kimlik" || t.Tur == "kart" ? t.Tur : "belge";
                if (yuva.Tur == "kimlik") yuva.Arka = true;
                else if (yuva.Tur == "kart")
                {
                    yuva.Arka = arkaVar[i];
                    bool boyutVar = t.KartBoyut != null && t.KartBoyut.Length == 2;
                    // Card size defaults to 148×105 unless given as exactly two numbers. It is
                    // then rounded to 0.1 mm and clamped to 20–300 mm.
                    double g = boyutVar ? t.KartBoyut[0] : 148, h = boyutVar ? t.KartBoyut[1] : 105;
                    yuva.KartBoyut = new double[] { Kis(Math.Round(g, 1), 20, 300), Kis(Math.Round(h, 1), 20, 300) };
                }
                else yuva.BelgeBoyut = t.BelgeBoyut == "yarim" || t.BelgeBoyut == "ceyrek" ? t.BelgeBoyut : "tam";
                yuvaNo[i] = s.Yuvalar.Count;
                s.Yuvalar.Add(yuva);
            }
            foreach (YerlesimKutusu k in sirali)
            {
                int n;
                if (k == null || k.Oge == null || !yuvaNo.TryGetValue(k.Oge.KayitOgesi, out n) || k.Sayfa < 0 || k.Sayfa >= Sablon.EnCokSayfa) continue;
                SablonYuvasi yuva = s.Yuvalar[n];
                // "belge" faces are stored as "sayfa". A belge slot takes only sayfa faces; other
                // slots take "on", and take "arka" only when the slot has a back.
                string yuz = k.Yuz == "belge" ? "sayfa" : k.Yuz;
                bool uygun = yuva.Tur == "belge" ? yuz == "sayfa" : yuz == "on" || (yuz == "arka" && yuva.Arka);
                if (!uygun) continue;
                var z = new SablonYuzu();
                z.Oge = n;
                z.Yuz = yuz;
                z.Sayfa = k.Sayfa;
                // Position is rounded to 0.001 mm and clamped to -50..260 by -50..350, and scale
                // to 0.2..3, the same limits Cevir uses.
                z.X = Kis(Math.Round(k.X, 3), -50, 260);
                z.Y = Kis(Math.Round(k.Y, 3), -50, 350);
                z.Olcek = Kis(Math.Round(k.Olcek, 3), 0.2, 3);
                z.Aci = Normal(Math.Round(k.Aci, 3));
                s.Yuzler.Add(z);
            }
            return s;
        }

        static SablonYuvasi YuvaKopya(SablonYuvasi y)
        {
            return new SablonYuvasi
            {
                Tur = y.Tur, Arka = y.Arka, BelgeBoyut = y.BelgeBoyut,
                KartBoyut = y.KartBoyut != null ? (double[])y.KartBoyut.Clone() : null
            };
        }

        public static Sablon SirayaCevir(IList<YerlesimKutusu> kutular, IList<SigdirOge> ogeler, string yerlesim)
        {
            return Cevir(kutular, yerlesim, ogeler);
        }

        // ogeler verilmişse öge sırası, verilmemişse ögenin şablon numarası kullanılır.
        static Sablon Cevir(IList<YerlesimKutusu> kutular, string yerlesim, IList<SigdirOge> ogeler)
        {
            var s = new Sablon();
            s.Yerlesim = yerlesim == "ayri" ? "ayri" : "alt";
            foreach (YerlesimKutusu k in kutular)
            {
                // Boxes on pages outside 0..EnCokSayfa-1 are dropped.
                if (k == null || k.Oge == null || k.Sayfa < 0 || k.Sayfa >= Sablon.EnCokSayfa) continue;
                // With ogeler the slot number is the box's index in that list; without it,
                // Oge.SablonOge is used. Boxes that get a negative number are skipped.
                int oge = ogeler != null ? ogeler.IndexOf(k.Oge) : k.Oge.SablonOge;
                if (oge < 0) continue;
                var z = new SablonYuzu();
                z.Oge = oge;
                z.Yuz = k.Yuz == "belge" ? "sayfa" : k.Yuz;
                z.Sayfa = k.Sayfa;
                z.X = Kis(Math.Round(k.X, 3), -50, 260);
                z.Y = Kis(Math.Round(k.Y, 3), -50, 350);
                z.Olcek = Kis(Math.Round(k.Olcek, 3), 0.2, 3);
                z.Aci = Normal(Math.Round(k.Aci, 3));
                s.Yuzler.Add(z);
            }
            return s;
        }

        static double Kis(double v, double enAz, double enCok)
        {
            return Math.Max(enAz, Math.Min(enCok, v));
        }

        // Şablonu verilen ögelere sırayla uygular; ögelerin şablon numaraları
        // sonra eski hâline döner.
        public static SigdirSonuc SirayaUygula(IList<SigdirOge> ogeler, Sablon s)
        {
            // Saves each SablonOge and sets it to the item's list index. Sigdir.Yerlestir and
            // Sablon.Uygula then see list positions, the numbering SirayaCevir writes. The finally
            // block restores the saved values even if either call throws.
            int[] eski = new int[ogeler.Count];
            for (int i = 0; i < ogeler.Count; i++)
            {
                eski[i] = ogeler[i].SablonOge;
                ogeler[i].SablonOge = i;
            }
            try
            {
                return Sablon.Uygula(Sigdir.Yerlestir(ogeler, s.Duzen), ogeler, s);
            }
            finally
            {
                for (int i = 0; i < ogeler.Count; i++) ogeler[i].SablonOge = eski[i];
            }
        }

        public static List<SigdirOge> YuvaOgeleri(Sablon s)
        {
            IList<SablonYuvasi> yuvalar = s != null ? s.Yuvalar : null;
            return YuvaOgeleri(yuvalar);
        }

        public static List<SigdirOge> YuvaOgeleri(IList<SablonYuvasi> yuvalar)
        {
            var ogeler = new List<SigdirOge>();
            if (yuvalar == null) return ogeler;
            var sayac = new Dictionary<string, int>();
            // Builds one item per slot with SablonOge set to the slot index, so skipped null slots
            // leave gaps. Names count per type: slots kart, belge, kart give "Kart 1", "Belge 1",
            // "Kart 2".
            for (int i = 0; i < yuvalar.Count; i++)
            {
                SablonYuvasi y = yuvalar[i];
                if (y == null) continue;
                string tur = y.Tur ?? "";
                int no; sayac.TryGetValue(tur, out no);
                sayac[tur] = ++no;
                var oge = new SigdirOge();
                oge.SablonOge = i;
                if (y.Tur == "kimlik")
                {
                    oge.Tur = "kimlik";
                    oge.Ad = "Kimlik " + no;
                }
                else if (y.Tur == "kart")
                {
                    oge.Tur = "kart";
                    oge.ArkaVar = y.Arka;
                    oge.Ad = "Kart " + no;
                    // Card size is taken only from an array of at least two values; otherwise the
                    // item keeps its own defaults.
                    if (y.KartBoyut != null && y.KartBoyut.Length >= 2)
                    {
                        oge.GenislikMm = y.KartBoyut[0];
                        oge.YukseklikMm = y.KartBoyut[1];
                    }
                }
                else
                {
                    oge.Tur = "belge";
                    oge.Boy = string.IsNullOrEmpty(y.BelgeBoyut) ? "tam" : y.BelgeBoyut;
                    oge.Ad = "Belge " + no;
                }
                ogeler.Add(oge);
            }
            return ogeler;
        }

        public static SigdirSonuc SablonYerlesimi(Sablon s, IList<SigdirOge> ogeler)
        {
            // Without a template, the Otomatik layout is returned as is.
            SigdirSonuc sonuc = Sigdir.Yerlestir(ogeler, s != null ? s.Duzen : SigdirDuzen.Otomatik);
            if (s == null) return sonuc;
            return Sablon.Uygula(sonuc, ogeler, s);
        }
    }
}
