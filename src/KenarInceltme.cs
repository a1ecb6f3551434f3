/*
 * Refines, finds or completes a four-corner document outline in an RGBA photo by looking for the
 * brightness or colour change between page and background along each side. Corners are eight
 * numbers x0,y0..x3,y3, and side i runs from corner i to corner i+1. For every side the code
 * samples KESIT short strips across the middle of the side and builds a profile of values along
 * the outward normal. It picks one transition per strip, fits a line to those points robustly with
 * DogruOtur or CizgiOtur, and turns the fit back into an image line. Neighbouring lines are
 * intersected with Kesisimler, and Uygun or KesikGecerli decide whether the new quad replaces the
 * input. KagitBul and DisKoseliKagit first estimate paper and background tones, walk outward from
 * a central patch, and then pass their result through the same refinement.
 */
using System;
using System.Collections.Generic;

namespace SeldeTor
{
    // Belge kenarları üzerinde ince ayar: verilen dörtgenin her kenarında sayfayla zemin
    // arasındaki geçiş aranır, desteği yeterli bulunan kenar düz bir doğruya oturtulur.
    static class KenarInceltme
    {
        /// <summary>
        /// Number of strips sampled across every side; loops, arrays and the "half of the strips"
        /// votes all depend on it.
        /// </summary>
        const int KESIT = 20;
        /// <summary>
        /// Strips cover the middle 80% of a side, leaving 10% at each end. The same fraction sets
        /// how strong a line candidate must be in CizgiOtur.
        /// </summary>
        const double ORTA = 0.8;
        /// <summary>
        /// Default outward search depth as a fraction of the distance to the opposite side. It is
        /// also one of the patch bands in DisKoseliKagit and the largest overshoot allowed in
        /// KiyiTamamla.
        /// </summary>
        const double BELGE_DIS = 0.12;
        /// <summary>
        /// How far inside the current side a refinement profile starts, as a fraction of the
        /// opposite-side distance, with a minimum of 3 px.
        /// </summary>
        const double BELGE_IC = 0.02;
        /// <summary>
        /// Length of the window that must stay dark after a transition in KenarIncelt, as a
        /// fraction of the opposite-side distance, clamped to 12..48 samples.
        /// </summary>
        const double BELGE_ZEMIN = 0.015;
        /// <summary>
        /// Half-width of the band searched on both sides of an edge by the card and line methods,
        /// as a fraction of the longest side, with a minimum of 4 px.
        /// </summary>
        const double KART_BANT = 0.02;
        /// <summary>
        /// Smallest central brightness difference GucluGecis accepts as an edge.
        /// </summary>
        const double KART_EN_AZ_GECIS = 6;
        /// <summary>
        /// Largest allowed slope of a fitted edge relative to the side it refines, in normal offset
        /// per unit along the side.
        /// </summary>
        const double EN_COK_EGIM = 0.0525; // ≈ 3°
        /// <summary>
        /// Fraction of strips that must agree on a line, so ceil(0.5*20) = 10 strips.
        /// </summary>
        const double EN_AZ_IC_ORAN = 0.5;
        /// <summary>
        /// Needed share of strips for the card and line methods (12 of 20). It is also the share of
        /// the inner-outer contrast that Keskin demands.
        /// </summary>
        const double KART_IC_ORAN = 0.6;
        /// <summary>
        /// Upper bound of the new-area to old-area ratio when a refinement is accepted.
        /// </summary>
        const double EN_COK_ALAN = 1.6;
        /// <summary>
        /// Lower area-ratio bound. It is also the shrink step in GorunenKenar and the bright share
        /// that makes a border-reaching profile count as unresolved.
        /// </summary>
        const double EN_AZ_ALAN = 0.85;
        /// <summary>
        /// Looser slope limit for sides found by walking out from a patch, because the patch sides
        /// need not be parallel to the page.
        /// </summary>
        const double TARAMA_EGIM = 0.364;
        /// <summary>
        /// Length of the dark window in the patch walk, as a fraction of the box's opposite-side
        /// distance, clamped to 16..96.
        /// </summary>
        const double TARAMA_ZEMIN = 0.025;
        /// <summary>
        /// Share of the paper-to-background contrast subtracted from the paper tone to get the
        /// level that marks bright, ink-free paper.
        /// </summary>
        const double YAZI_PAYI = 0.25;
        /// <summary>
        /// Percentile used for the background tone, and the inner bound of the central patch used
        /// for the paper tone.
        /// </summary>
        const double ZEMIN_YUZDE = 0.25;
        const double BAS_ORAN = 0.8;
        /// <summary>
        /// Fraction of the longer image side used as the inset distance and as the line-fit
        /// tolerance; the minimum depends on the caller.
        /// </summary>
        internal const double KAGIT_IC_PAY = 0.0025;
        const double A4_ORAN = 1.4142135623730951; // A4 kağıdın uzun kenarının kısa kenarına oranı
        /// <summary>
        /// How far an outside corner may lie beyond the left or top border, as a fraction of image
        /// size; the far borders use 1.35 directly.
        /// </summary>
        const double DIS_EN_COK = 0.35;
        /// <summary>
        /// Inlier minimum for a walked side in KesikYuru when no strip ran to the search limit.
        /// </summary>
        const int KESIK_EN_AZ = 5;
        const int KISA_EN_AZ = 3;
        /// <summary>
        /// Smallest area of a partially outside page, as a fraction of the image area.
        /// </summary>
        const double GORUNUR_EN_AZ = 0.25;
        /// <summary>
        /// How far above the strip's median colour difference a peak must rise to become a line
        /// candidate.
        /// </summary>
        const double CIZGI_TEPE = 8;
        const int CIZGI_ADAY = 4;           // her dizide en çok bu kadar çizgi değerlendirilir

        /// <summary>
        /// Refines the quad with the default outward depth BELGE_DIS.
        /// </summary>
        public static double[] KagitKenari(RgbaGoruntu foto, double[] kose8)
        {
            return KagitKenari(foto, kose8, BELGE_DIS);
        }

        public static double[] KagitKenari(RgbaGoruntu foto, double[] kose8, double disOran)
        {
            // On invalid image or corners the caller gets a copy of its own input, or null, rather
            // than an error.
            if (!Gecerli(foto, kose8)) return kose8 != null ? (double[])kose8.Clone() : null;
            // Works on an 8-bit luminance plane; each side is refined on its visible part and the
            // result is validated against the input quad.
            return KagitKenariL(Parlaklik(foto), foto.Genislik, foto.Yukseklik, kose8, disOran);
        }

        // Belgenin kendisi aranır: yakalama kutusunun kıyısı zemin sayılır, kağıt bundan
        // açık tonlu kabul edilir.
        public static double[] KagitBul(RgbaGoruntu foto, double[] kutu8)
        {
            // The image is checked here as well as in Gecerli, because a missing box is built from
            // the image size before Gecerli can run.
            if (foto == null || foto.Veri == null || foto.Genislik < 16 || foto.Yukseklik < 16
                || foto.Veri.Length < foto.Genislik * foto.Yukseklik * 4) return null;
            int w = foto.Genislik, h = foto.Yukseklik;
            // The box is cloned so the caller's array is never changed; without a box the whole
            // frame is used, corners clockwise from top-left.
            double[] kutu = kutu8 != null ? (double[])kutu8.Clone()
                : new double[] { 0, 0, w, 0, w, h, 0, h };
            if (!Gecerli(foto, kutu)) return null;
            byte[] L = Parlaklik(foto);
            // Paper tone is the 90th percentile of 1024 luminance samples taken over the central
            // half of the box (u and v from 0.25 to 0.75).
            double kagitTonu = YamaYuzdelik(L, w, h, kutu, ZEMIN_YUZDE, 0.75, 0.9);
            // Background tone is the 25th percentile of samples from the outer 6% band of the box.
            double kiyiZemin = KiyiYuzdeligi(L, w, h, kutu, 0.06, ZEMIN_YUZDE);
            // Without at least 30 grey levels between paper and background there is no reliable
            // edge, so the search gives up.
            if (double.IsNaN(kagitTonu) || double.IsNaN(kiyiZemin) || kagitTonu - kiyiZemin < 30) return null;
            // esik is the midpoint and yazi lies a quarter of the contrast below the paper. For
            // example, paper 200 and background 80 give esik 140 and yazi 170.
            double esik = (kagitTonu + kiyiZemin) / 2, yazi = kagitTonu - YAZI_PAYI * (kagitTonu - kiyiZemin);
            // Yürüyüş önce belgenin ortasındaki bir kareden, olmazsa daha küçük bir kareden başlar.
            double[] sinama = KagitYuru(L, w, h, kutu, Yama(kutu, 0.25, 0.75), esik, yazi, kiyiZemin, kagitTonu);
            if (sinama == null) sinama = KagitYuru(L, w, h, kutu, Yama(kutu, 0.4, KART_IC_ORAN), esik, yazi, kiyiZemin, kagitTonu);
            if (sinama == null) return null;
            // The walked outline is refined once more with a short 3% outward search, so only
            // small corrections are made.
            return KagitKenariL(L, w, h, sinama, 0.03);
        }

        /// <summary>
        /// Walks outward from each side of the start patch to the first lasting bright-to-dark
        /// change. Returns the intersected quad, or null as soon as one side fails.
        /// </summary>
        static double[] KagitYuru(byte[] L, int w, int h, double[] kutu, double[] bas,
                                  double esik, double yazi, double zemin, double kagit)
        {
            double[][] d = new double[4][];
            for (int i = 0; i < 4; i++)
            {
                Kenar_ ke = KenarKur(bas, i), kt = KenarKur(kutu, i);
                // Midpoint of the patch side, the reference from which the distance to the box is
                // measured.
                double mx = ke.Ax + ke.Ux * ke.Uzunluk / 2, my = ke.Ay + ke.Uy * ke.Uzunluk / 2;
                // Signed distance along the patch side's outward normal from that midpoint to box
                // corner i. When the patch side is parallel to the box side, this is the distance
                // to the box side.
                double kv = (kt.Ax - mx) * ke.Nx + (kt.Ay - my) * ke.Ny;
                // The walk ends at whichever comes first: the image border at both strip ends, or
                // the box side plus 2% slack.
                int dMax = (int)Math.Min(Math.Floor(Icerde(ke, w, h)) - 1, Math.Round(kv + 0.02 * kt.Karsi));
                int zB = (int)Math.Max(16, Math.Min(96, Math.Round(TARAMA_ZEMIN * kt.Karsi)));
                // Fewer than 10 samples of room cannot hold a transition plus its confirming
                // window, so the whole walk fails.
                if (dMax < 10) return null;
                double[] s;
                // Two profiles per strip: the median across the strip follows the paper tone, and
                // the 90th percentile shows bright paper between dark ink strokes.
                double[][] p = Profiller(L, w, h, ke, 0, dMax, 0.5, out s);
                double[][] p90 = Profiller(L, w, h, ke, 0, dMax, 0.9, out s);
                var nok = new List<double>();
                var np = new List<double>();
                for (int k = 0; k < KESIT; k++)
                {
                    // Each strip gives the depth of its transition, or NaN if it has none.
                    double dis = DisaYuru(p[k], p90[k], esik, yazi, zemin, kagit, zB);
                    if (double.IsNaN(dis)) continue;
                    nok.Add(s[k]);
                    np.Add(dis);
                }
                // Fit tolerance grows with image size; a 4000 px image gives 10 px, and small
                // images keep 3 px.
                double er = Math.Max(3, KAGIT_IC_PAY * Math.Max(w, h));
                double a, b;
                // At least 10 strips must agree and the slope must stay under TARAMA_EGIM,
                // otherwise the whole walk fails.
                if (!DogruOtur(nok, np, er, (int)Math.Ceiling(EN_AZ_IC_ORAN * KESIT), out a, out b) || Math.Abs(b) > TARAMA_EGIM)
                    return null;
                // The fitted offset and slope become an image line measured from the patch side's
                // own start and direction.
                d[i] = KenarDogrusu(ke, a, b);
            }
            double[] kf = Kesisimler(d);
            // The walked quad must have 15% to 115% of the box's area and the same winding, and
            // must be convex.
            if (kf == null || !Uygun(kf, kutu, w, h, 0.15, 1.15)) return null;
            return kf;
        }

        /// <summary>
        /// Refines every side independently. If no side changed, or the new quad fails validation,
        /// the caller gets a copy of the input.
        /// </summary>
        static double[] KagitKenariL(byte[] L, int w, int h, double[] kose8, double disOran)
        {
            double[][] d = new double[4][];
            bool degisti = false;
            for (int i = 0; i < 4; i++)
            {
                int durum;
                // A side reaching out of the image is first shortened to its visible part so its
                // profiles sample real pixels.
                d[i] = KenarIncelt(L, w, h, GorunenKenar(KenarKur(kose8, i), w, h), disOran, out durum);
                // durum 0 means unchanged, 1 means fitted, and 2 means snapped to the image
                // border.
                if (durum != 0) degisti = true;
            }
            if (!degisti) return (double[])kose8.Clone();
            double[] k = Kesisimler(d);
            // The new quad must keep 85%..160% of the old area, the same winding and convexity,
            // and corners that were inside must stay inside.
            if (k == null || !Uygun(k, kose8, w, h, EN_AZ_ALAN, EN_COK_ALAN)) return (double[])kose8.Clone();
            return k;
        }

        /// <summary>
        /// Finds the paper-to-background step across one side. Profiles run from slightly inside
        /// the side to disOran of the opposite-side distance outside it.
        /// </summary>
        static double[] KenarIncelt(byte[] L, int w, int h, Kenar_ ke, double disOran, out int durum)
        {
            durum = 0;
            // Negative start depth, so profile index 0 lies inside the paper; for example, a 1000
            // px opposite distance gives -20.
            int dMin = -(int)Math.Max(3, Math.Round(BELGE_IC * ke.Karsi));
            int zB = (int)Math.Max(12, Math.Min(48, Math.Round(BELGE_ZEMIN * ke.Karsi)));
            double max = Math.Floor(Icerde(ke, w, h)) - 1;
            // Outward depth is capped by the image border at both strip ends.
            int dMax = (int)Math.Min(Math.Round(disOran * ke.Karsi), max);
            // Too little room to search: the line of the unchanged side is returned with durum 0.
            if (dMax < 10) return KenarDogrusu(ke, 0, 0);
            // tarama görüntünün kıyısına dayanıyorsa kağıt oradan dışarı da sürüyor olabilir
            bool kiyiya = max <= Math.Round(disOran * ke.Karsi);
            double[] s;
            // Mean profiles, so index k corresponds to depth dMin+k.
            double[][] p = Profiller(L, w, h, ke, dMin, dMax, out s);
            var nok = new List<double>();
            var np = new List<double>();
            int belirsiz = 0;
            for (int k = 0; k < KESIT; k++)
            {
                double dis = KagitGecisi(p[k], dMin, zB, kiyiya);
                // Infinity marks a strip whose paper stayed bright up to the image border; such
                // strips are counted, not fitted.
                if (double.IsPositiveInfinity(dis)) { belirsiz++; continue; }
                if (double.IsNaN(dis)) continue;
                nok.Add(s[k]);
                np.Add(dis);
            }
            // When half or more of the strips are unresolved, the side is placed on the image
            // border it faces.
            if (belirsiz * 2 >= KESIT) { durum = 2; return KiyiDogrusu(ke, w, h); }
            double a, b;
            // Tolerance is 0.4% of the side length with a 2 px minimum, so a 1000 px side allows 4
            // px of scatter.
            double er = Math.Max(2, 0.004 * ke.Uzunluk);
            if (DogruOtur(nok, np, er, (int)Math.Ceiling(EN_AZ_IC_ORAN * KESIT), out a, out b) && Math.Abs(b) <= EN_COK_EGIM)
            { durum = 1; return KenarDogrusu(ke, a, b); }
            // Too few agreeing strips or too steep a fit leaves the side where it was.
            return KenarDogrusu(ke, 0, 0);
        }

        // Dörtgen her kenarından biraz içe alınır; görüntünün kıyısına dayanan kenar içlenmez.
        public static double[] IceAl(double[] k8, int w, int h)
        {
            // Wrong input shape is returned as is; later failures return a copy so the caller's
            // array is never changed.
            if (k8 == null || k8.Length != 8) return k8;
            foreach (double v in k8) { if (double.IsNaN(v) || double.IsInfinity(v)) return (double[])k8.Clone(); }
            // Inset distance is 0.25% of the longer image side with a minimum of 4 px.
            double er = Math.Max(4, KAGIT_IC_PAY * Math.Max(w, h));
            var sY = new double[4];
            var sB = new double[4];
            var sE = new double[4];
            var sF = new double[4];
            for (int i = 0; i < 4; i++)
            {
                double ax = k8[2 * i], ay = k8[2 * i + 1];
                double bx = k8[(2 * i + 2) % 8], by = k8[(2 * i + 3) % 8];
                double dx = bx - ax, dy = by - ay;
                double uz = Math.Sqrt(dx * dx + dy * dy);
                if (uz < 1e-6) return (double[])k8.Clone();
                dx /= uz; dy /= uz;
                // A side lying along an image border is not moved, because no background is
                // visible beyond it.
                double pay = KiyidaMi(ax, ay, bx, by, w, h) ? 0 : er;
                // The side is shifted to the left of its direction, along (-dy, dx). For corners
                // ordered top-left, top-right, bottom-right, bottom-left in image coordinates this
                // points inward; for example, side (0,0)->(w,0) moves down by the inset. With the
                // opposite order the quad would grow, and the 1.0 area bound below rejects it.
                sY[i] = ax - dy * pay; sB[i] = ay + dx * pay;
                sE[i] = dx; sF[i] = dy;
            }
            var q = new double[8];
            for (int i = 0; i < 4; i++)
            {
                // Each new corner i is the crossing of the shifted previous side o with the
                // shifted side i.
                int o = (i + 3) % 4;
                // Cross product of the two directions; nearly parallel sides have no stable
                // crossing, so the input copy is returned.
                double den = sE[o] * sF[i] - sF[o] * sE[i];
                if (Math.Abs(den) < 1e-9) return (double[])k8.Clone();
                double dx = sY[i] - sY[o], dy = sB[i] - sB[o];
                // Parameter along side o where it meets side i, found with the standard two-line
                // cross-product formula.
                double t = (dx * sF[i] - dy * sE[i]) / den;
                q[2 * i] = sY[o] + sE[o] * t;
                q[2 * i + 1] = sB[o] + sF[o] * t;
            }
            // The inset quad must keep 50%..100% of the original area, the same winding and
            // convexity; inside corners are also clamped to the image.
            if (!Uygun(q, k8, w, h, 0.5, 1.0)) return (double[])k8.Clone();
            return q;
        }

        static bool KiyidaMi(double ax, double ay, double bx, double by, int w, int h)
        {
            // Both endpoints must lie within 1.5 px of the same image border for a side to count
            // as lying on it.
            const double d = 1.5;
            return ax <= d && bx <= d || ay <= d && by <= d || ax >= w - d && bx >= w - d || ay >= h - d && by >= h - d;
        }

        // Kartın kenarı her dizideki en güçlü parlaklık geçişinden bulunur.
        public static double[] KartKenari(RgbaGoruntu foto, double[] kose8)
        {
            if (!Gecerli(foto, kose8)) return null;
            int w = foto.Genislik, h = foto.Yukseklik;
            byte[] L = Parlaklik(foto);
            double en = 0;
            for (int i = 0; i < 4; i++) en = Math.Max(en, KenarKur(kose8, i).Uzunluk);
            // Band half-width from the longest side; for example, 1000 px gives 20, so each
            // profile holds 41 samples from -20 to +20.
            int yB = (int)Math.Max(4, Math.Round(KART_BANT * en));
            var d = new double[4][];
            for (int i = 0; i < 4; i++)
            {
                Kenar_ ke = KenarKur(kose8, i);
                double[] bB;
                // Mean profiles centred on the current side, so the strongest step may lie inside
                // or outside it.
                double[][] p = Profiller(L, w, h, ke, -yB, yB, out bB);
                var nok = new List<double>();
                var np = new List<double>();
                for (int k = 0; k < KESIT; k++)
                {
                    // Strongest step per strip as a signed depth relative to the side; NaN when
                    // the step is too weak.
                    double dis = GucluGecis(p[k], -yB);
                    if (double.IsNaN(dis)) continue;
                    nok.Add(bB[k]); np.Add(dis);
                }
                double a, b;
                // A tight tolerance of 0.3% of the side length with a 1.5 px minimum, since card
                // edges are expected to be crisp.
                double er = Math.Max(1.5, 0.003 * ke.Uzunluk);
                // Any side with fewer than 12 agreeing strips or too much tilt makes the whole
                // card result null.
                if (!DogruOtur(nok, np, er, (int)Math.Ceiling(KART_IC_ORAN * KESIT), out a, out b) || Math.Abs(b) > EN_COK_EGIM) return null;
                d[i] = KenarDogrusu(ke, a, b);
            }
            double[] kf = Kesisimler(d);
            // The card outline may change its area by at most 10% and must keep the winding;
            // inside corners stay inside.
            if (kf == null || !Uygun(kf, kose8, w, h, 0.9, 1.1)) return null;
            return kf;
        }

        // Çizgili sayfada kenar, renk değişiminin tepe yaptığı çizgi adaylarından kurulur.
        public static double[] CizgiKenari(RgbaGoruntu foto, double[] kose8)
        {
            if (!Gecerli(foto, kose8)) return null;
            int w = foto.Genislik, h = foto.Yukseklik;
            double en = 0;
            for (int i = 0; i < 4; i++) en = Math.Max(en, KenarKur(kose8, i).Uzunluk);
            int yB = (int)Math.Max(4, Math.Round(KART_BANT * en));
            var d = new double[4][];
            for (int i = 0; i < 4; i++)
            {
                Kenar_ ke = KenarKur(kose8, i);
                double[] bB;
                // Per strip up to CIZGI_ADAY pairs of candidate offset and peak strength, taken
                // from the RGB data.
                var p = CizgiAdaylari(foto, ke, yB, out bB);
                double a, b;
                // A fixed 1.5 px tolerance is used because candidate positions are refined to
                // sub-pixel precision.
                if (!CizgiOtur(bB, p, 1.5, (int)Math.Ceiling(KART_IC_ORAN * KESIT), out a, out b) || Math.Abs(b) > EN_COK_EGIM) return null;
                d[i] = KenarDogrusu(ke, a, b);
            }
            double[] k = Kesisimler(d);
            // The line-based outline must stay within 10% of the input area and keep convexity and
            // winding.
            if (k == null || !Uygun(k, kose8, w, h, 0.9, 1.1)) return null;
            return k;
        }

        // Her dizide kenara dik yönde renk farkı tepeleri aranır; tepeye parabolle inilir.
        static List<double>[] CizgiAdaylari(RgbaGoruntu foto, Kenar_ ke, int bant, out double[] sler)
        {
            int w = foto.Genislik, h = foto.Yukseklik;
            byte[] pix = foto.Veri;
            var p = new List<double>[KESIT];
            sler = new double[KESIT];
            double yari = ORTA * ke.Uzunluk / (2 * KESIT);
            // Samples per strip along the side, kept between 5 and 40; a 1000 px side gives
            // half-width 20 and 40 samples.
            int kE = Math.Max(5, Math.Min(40, (int)(2 * yari)));
            // Offsets run from -bant-3 to bant+3 so that every centre offset -bant..bant has a
            // pixel 3 steps away on both sides.
            int n = 2 * bant + 7;
            double[] r = new double[n], g = new double[n], b = new double[n];
            bool[] dolu = new bool[n];
            // Colour-difference curve indexed by centre offset plus bant.
            double[] yayin = new double[2 * bant + 1];
            for (int s = 0; s < KESIT; s++)
            {
                p[s] = new List<double>();
                double ms = ke.Uzunluk * ((1 - ORTA) / 2 + ORTA * (s + 0.5) / KESIT);
                sler[s] = ms;
                for (int k = 0; k < n; k++)
                {
                    int dis = k - bant - 3, say = 0;
                    double tr = 0, tg = 0, tb = 0;
                    for (int j = 0; j < kE; j++)
                    {
                        double a = ms - yari + 2 * yari * (j + 0.5) / kE;
                        // Pixels are read at the floored position without interpolation.
                        int ix = (int)Math.Floor(ke.Ax + ke.Ux * a + ke.Nx * dis), iy = (int)Math.Floor(ke.Ay + ke.Uy * a + ke.Ny * dis);
                        if (ix < 0 || iy < 0 || ix >= w || iy >= h) continue;
                        int ip = (iy * w + ix) * 4;
                        tr += pix[ip]; tg += pix[ip + 1]; tb += pix[ip + 2]; say++;
                    }
                    // A depth counts only when more than half of its samples fell inside the
                    // image.
                    dolu[k] = say * 2 > kE;
                    if (dolu[k]) { r[k] = tr / say; g[k] = tg / say; b[k] = tb / say; }
                }
                bool tam = true;
                for (int k = 0; k < yayin.Length; k++)
                {
                    int t = k, i = k + 6;
                    if (!dolu[t] || !dolu[i]) { tam = false; break; }
                    // L1 RGB distance between the mean colours 3 steps before and 3 steps after
                    // centre offset k-bant, so a thin line or edge gives a peak.
                    yayin[k] = Math.Abs(r[i] - r[t]) + Math.Abs(g[i] - g[t]) + Math.Abs(b[i] - b[t]);
                }
                // A strip with any uncovered depth yields no candidates at all, and it still
                // counts as a strip for CizgiOtur.
                if (!tam) continue;
                // eşik, dizinin kendi ortanca farkına göre alınır
                var yedek = (double[])yayin.Clone();
                Array.Sort(yedek);
                // The median makes the threshold follow each strip's own texture; a median
                // difference of 12 gives a threshold of 20.
                double esik = yedek[yedek.Length / 2] + CIZGI_TEPE;
                var tepe = new List<double[]>();
                for (int k = 0; k < yayin.Length; k++)
                {
                    if (yayin[k] < esik) continue;
                    // platoda en soldaki tepe kalır
                    bool uygun = true;
                    // A peak must be the largest within ±3 positions; among equal values inside
                    // that window only the leftmost one is kept.
                    for (int o = Math.Max(0, k - 3); o <= Math.Min(yayin.Length - 1, k + 3) && uygun; o++)
                        if (o != k && (yayin[o] > yayin[k] || (o < k && yayin[o] == yayin[k]))) uygun = false;
                    if (!uygun) continue;
                    double kd = 0;
                    if (k > 0 && k < yayin.Length - 1)
                    {
                        // Second difference of the three values around the peak; only a
                        // downward-curved triple gives a valid parabola vertex.
                        double payda = yayin[k - 1] - 2 * yayin[k] + yayin[k + 1];
                        // Vertex offset is 0.5*(left-right)/curvature, clamped to ±0.5 sample so
                        // it cannot leave the peak's cell.
                        if (payda < -1e-9) kd = Math.Max(-0.5, Math.Min(0.5, 0.5 * (yayin[k - 1] - yayin[k + 1]) / payda));
                    }
                    // Stored as a signed offset from the side and a strength measured above the
                    // strip median.
                    tepe.Add(new double[] { k - bant + kd, yayin[k] - yedek[yedek.Length / 2] });
                }
                // en güçlü tepeler alınır
                tepe.Sort((x, y) => y[1].CompareTo(x[1]));
                for (int k = 0; k < Math.Min(CIZGI_ADAY, tepe.Count); k++)
                {
                    // Flattened layout: even indices hold offsets and odd indices hold strengths.
                    p[s].Add(tepe[k][0]);
                    p[s].Add(tepe[k][1]);
                }
            }
            return p;
        }

        // Yeterli diziden destek alan doğrulardan güçlü olanlar arasında kenarın ortasında
        // sıfıra en yakın geçen seçilir, sonra destekleyen adaylarla en küçük kareler oturtulur.
        static bool CizgiOtur(double[] s, List<double>[] aday, double tol, int enAz, out double a, out double b)
        {
            // s holds strip positions along the side; aday holds flattened offset/strength lists
            // per strip.
            a = 0; b = 0;
            int n = s.Length;
            // ic is the middle of the sampled range, where each candidate line's distance from the
            // original side is judged.
            double ic = (s[0] + s[n - 1]) / 2, icA = 0, icB = 0, enUzak = 0;
            var cozumler = new List<double[]>();
            for (int i = 0; i < n; i++)
                for (int j = 0; j < aday[i].Count; j += 2)
                    for (int k = i + 1; k < n; k++)
                        for (int l = 0; l < aday[k].Count; l += 2)
                        {
                            double p1 = aday[i][j], p2 = aday[k][l];
                            // Line through two candidates from different strips, given as offset =
                            // ic0 + eg * position.
                            double eg = (p2 - p1) / (s[k] - s[i]);
                            if (Math.Abs(eg) > EN_COK_EGIM) continue;
                            double ic0 = p1 - eg * s[i];
                            int ad = 0; double ort = 0;
                            for (int t = 0; t < n; t++)
                            {
                                // In each strip only the candidate closest to the line within tol
                                // counts, and its strength is added to the line's score.
                                double en = tol, y = 0; bool var = false;
                                for (int c = 0; c < aday[t].Count; c += 2)
                                {
                                    double hata = Math.Abs(aday[t][c] - (ic0 + eg * s[t]));
                                    if (hata <= en) { en = hata; y = aday[t][c + 1]; var = true; }
                                }
                                if (var) { ad++; ort += y; }
                            }
                            // Lines backed by fewer than enAz strips are discarded.
                            if (ad < enAz) continue;
                            cozumler.Add(new double[] { ic0, eg, ort });
                            enUzak = Math.Max(enUzak, ort);
                        }
            // No supported line, so no edge for this side.
            if (cozumler.Count == 0) return false;
            double enIyi = double.MaxValue;
            foreach (double[] q in cozumler)
            {
                // Only lines with at least 80% of the best total strength remain. Among them the
                // one passing closest to the original side at mid-range wins, which prefers the
                // nearest strong line over a stronger one further away.
                if (q[2] < ORTA * enUzak) continue;
                double ke = Math.Abs(q[0] + q[1] * ic);
                if (ke < enIyi) { enIyi = ke; icA = q[0]; icB = q[1]; }
            }
            double sA = 0, sS = 0, sSS = 0, sSA = 0; int sm = 0;
            for (int i = 0; i < n; i++)
            {
                // Each strip contributes its candidate nearest to the chosen line within tol to
                // the least-squares refit.
                double iyi = double.NaN, u = tol;
                for (int j = 0; j < aday[i].Count; j += 2)
                {
                    double hata = Math.Abs(aday[i][j] - (icA + icB * s[i]));
                    if (hata <= u) { u = hata; iyi = aday[i][j]; }
                }
                if (double.IsNaN(iyi)) continue;
                sS += s[i]; sA += iyi; sSS += s[i] * s[i]; sSA += s[i] * iyi; sm++;
            }
            double pay = sm * sSS - sS * sS;
            // Standard least-squares slope and intercept. If fewer than two points remain, or all
            // share one position, the chosen pair line is kept.
            if (sm >= 2 && Math.Abs(pay) > 1e-9) { b = (sm * sSA - sS * sA) / pay; a = (sA - b * sS) / sm; }
            else { a = icA; b = icB; }
            return true;
        }

        // Köşelerinden biri görüntünün dışında kalan bir sayfa aranır.
        public static double[] DisKoseliKagit(RgbaGoruntu foto)
        {
            // Same image checks as KagitBul; here the whole frame is the box.
            if (foto == null || foto.Veri == null || foto.Genislik < 16 || foto.Yukseklik < 16
                || foto.Veri.Length < foto.Genislik * foto.Yukseklik * 4) return null;
            int w = foto.Genislik, h = foto.Yukseklik;
            double[] kutu = new double[] { 0, 0, w, 0, w, h, 0, h };
            byte[] L = Parlaklik(foto);
            double kagitTonu = YamaYuzdelik(L, w, h, kutu, ZEMIN_YUZDE, 0.75, 0.9);
            double kiyiZemin = KiyiYuzdeligi(L, w, h, kutu, 0.06, ZEMIN_YUZDE);
            if (double.IsNaN(kagitTonu) || double.IsNaN(kiyiZemin) || kagitTonu - kiyiZemin < 30) return null;
            double esik = (kagitTonu + kiyiZemin) / 2, yazi = kagitTonu - YAZI_PAYI * (kagitTonu - kiyiZemin);
            // Three start patches are tried in turn: the central half, then [0.12,0.88], then
            // [0.05,0.95]. The first one that succeeds is returned.
            foreach (double bant in new double[] { 0.25, BELGE_DIS, 0.05 })
            {
                double[] sinama = KesikBul(L, w, h, kutu, Yama(kutu, bant, 1 - bant), esik, yazi, kiyiZemin, kagitTonu);
                if (sinama != null) return sinama;
            }
            return null;
        }

        static double[] KesikBul(byte[] L, int w, int h, double[] kutu, double[] bas,
                                 double esik, double yazi, double zemin, double kagit)
        {
            // d holds the per-side lines, destek the supported length per side, and kiyida the
            // index of a side lost beyond the border (-1 if none). kiyiT and kiyiK are the
            // border-side points where a transition was found or the walk hit its limit.
            double[][] d; double[] destek; int kiyida; List<double[]> kiyiT, kiyiK;
            if (!KesikYuru(L, w, h, kutu, bas, esik, yazi, zemin, kagit, out d, out destek, out kiyida, out kiyiT, out kiyiK)) return null;
            // With every side found, the rough quad is intersected directly; otherwise the lost
            // side is rebuilt from the other three.
            double[] k = kiyida < 0 ? Kesisimler(d) : KiyiTamamla(d, kiyida, bas, kiyiT, kiyiK, w, h);
            if (k == null) return null;
            var oz = new double[4][];
            for (int i = 0; i < 4; i++)
            {
                Kenar_ ke = KenarKur(k, i);
                // Start from the rough side itself, so a side that cannot be refined keeps its
                // walked position.
                oz[i] = KenarDogrusu(ke, 0, 0);
                // The rebuilt border side has no visible background and is not refined.
                if (i == kiyida) continue;
                int durum;
                Kenar_ q = GorunenKenar(ke, w, h);
                // Short 3% refinement on the visible part of the side; only a real fit (durum 1)
                // replaces the line.
                double[] s = KenarIncelt(L, w, h, q, 0.03, out durum);
                if (durum != 1) continue;
                oz[i] = s;
                // A successful refinement counts as support covering 80% of the visible length, if
                // that is more than the walk found.
                destek[i] = Math.Max(destek[i], 0.8 * q.Uzunluk);
            }
            var son = kiyida < 0 ? Kesisimler(oz) : KiyiTamamla(oz, kiyida, bas, kiyiT, kiyiK, w, h);
            if (son == null) return null;
            if (kiyida < 0)
            {
                // With all four sides found, exactly one corner must lie outside the image; none
                // or several means this route fails.
                int cS = DisKose(son, w, h);
                if (cS < 0) return null;
                son = KoseTamamla(son, cS, destek, w, h);
            }
            if (son == null || !KesikGecerli(son, w, h)) return null;
            return son;
        }

        /// <summary>
        /// Walks outward from every patch side like KagitYuru, but tolerates one side whose strips
        /// mostly run to the search limit, meaning the page continues beyond the image there.
        /// </summary>
        static bool KesikYuru(byte[] L, int w, int h, double[] kutu, double[] bas, double esik,
            double yazi, double zemin, double kagit, out double[][] dogru, out double[] destek, out int kiyida,
            out List<double[]> kiyiT, out List<double[]> kiyiK)
        {
            dogru = new double[4][];
            destek = new double[4];
            kiyida = -1;
            kiyiT = new List<double[]>();
            kiyiK = new List<double[]>();
            // Same size-based tolerance as KagitYuru: 0.25% of the longer side, at least 3 px.
            double er = Math.Max(3, KAGIT_IC_PAY * Math.Max(w, h));
            for (int i = 0; i < 4; i++)
            {
                Kenar_ ke = KenarKur(bas, i), kt = KenarKur(kutu, i);
                double mx = ke.Ax + ke.Ux * ke.Uzunluk / 2, my = ke.Ay + ke.Uy * ke.Uzunluk / 2;
                double kv = (kt.Ax - mx) * ke.Nx + (kt.Ay - my) * ke.Ny;
                int dMax = (int)Math.Min(Math.Floor(Icerde(ke, w, h)) - 1, Math.Round(kv + 0.02 * kt.Karsi));
                int zB = (int)Math.Max(16, Math.Min(96, Math.Round(TARAMA_ZEMIN * kt.Karsi)));
                if (dMax < 10) return false;
                double[] s;
                double[][] p = Profiller(L, w, h, ke, 0, dMax, 0.5, out s);
                double[][] p90 = Profiller(L, w, h, ke, 0, dMax, 0.9, out s);
                var nok = new List<double>();
                var np = new List<double>();
                var ust = new List<double>();
                for (int k = 0; k < KESIT; k++)
                {
                    double dis = DisaYuru(p[k], p90[k], esik, yazi, zemin, kagit, zB);
                    if (double.IsNaN(dis)) continue;
                    // A transition within 2 samples of the limit means the walk ran out, so the
                    // strip is kept apart as reaching the border.
                    if (dis >= dMax - 2) { ust.Add(s[k]); continue; }
                    nok.Add(s[k]); np.Add(dis);
                }
                double a, b;
                // With border strips present, 3 inliers suffice, otherwise 5; in both cases at
                // least half of the found strips must agree.
                int enAz = Math.Max(ust.Count > 0 ? 3 : KESIK_EN_AZ, (int)Math.Ceiling(EN_AZ_IC_ORAN * nok.Count));
                bool duz = DogruOtur(nok, np, er, enAz, out a, out b) && Math.Abs(b) <= TARAMA_EGIM;
                if (duz)
                    foreach (double dzs in ust)
                        if (a + b * dzs < dMax - 2 - 2 * er) { duz = false; break; }
                // Support is the span along the side between the outermost inlier strips; for
                // example, inliers at 120 and 780 give 660.
                if (duz) { dogru[i] = KenarDogrusu(ke, a, b); double clow = double.MaxValue, chigh = double.MinValue;
                           for (int k = 0; k < nok.Count; k++) if (Math.Abs(np[k] - (a + b * nok[k])) <= er) { clow = Math.Min(clow, nok[k]); chigh = Math.Max(chigh, nok[k]); }
                           destek[i] = chigh > clow ? chigh - clow : 0; continue; }
                // kenar bulunamadıysa sayfa bu yanda görüntünün dışına taşıyor sayılır; bu en çok bir kenarda olabilir
                if (kiyida >= 0 || ust.Count < 3 || ust.Count * 2 < ust.Count + nok.Count) return false;
                kiyida = i;
                // Image positions of the transitions found on the lost side, later used to place
                // the rebuilt side.
                for (int k = 0; k < nok.Count; k++) kiyiT.Add(new double[] { ke.Ax + ke.Ux * nok[k] + ke.Nx * np[k], ke.Ay + ke.Uy * nok[k] + ke.Ny * np[k] });
                // Image positions where paper was still seen at the walk limit; the rebuilt side
                // must lie beyond them.
                foreach (double dzs in ust) kiyiK.Add(new double[] { ke.Ax + ke.Ux * dzs + ke.Nx * dMax, ke.Ay + ke.Uy * dzs + ke.Ny * dMax });
            }
            return true;
        }

        /// <summary>
        /// Index of the single corner more than 2 px outside the image, -1 if none, -2 if more than
        /// one.
        /// </summary>
        public static int DisKose(double[] q, int w, int h)
        {
            if (q == null || q.Length != 8) return -1;
            int dis = -1;
            for (int i = 0; i < 4; i++)
            {
                if (q[2 * i] < -2 || q[2 * i] > w + 2 || q[2 * i + 1] < -2 || q[2 * i + 1] > h + 2)
                {
                    if (dis >= 0) return -2;
                    dis = i;
                }
            }
            return dis;
        }

        // Dışarı taşan köşeler sınırlı olmalı, dörtgen yeterince büyük, dışbükey, köşeleri dike
        // yakın ve kenar oranı kağıda benzer olmalıdır.
        static bool KesikGecerli(double[] q, int w, int h)
        {
            if (q == null || q.Length != 8) return false;
            foreach (double v in q) { if (double.IsNaN(v) || double.IsInfinity(v)) return false; }
            int dis = 0, kucuk = -1, buyuk = -1;
            for (int i = 0; i < 4; i++)
            {
                double x = q[2 * i], y = q[2 * i + 1];
                if (x < -2 || x > w + 2 || y < -2 || y > h + 2)
                {
                    // An outside corner may reach at most 35% of the image size beyond the left or
                    // top border and 35% beyond the right or bottom border.
                    if (x < -DIS_EN_COK * w || x > 1.35 * w || y < -DIS_EN_COK * h || y > 1.35 * h) return false;
                    if (dis == 0) kucuk = i;
                    buyuk = i;
                    dis++;
                }
            }
            // One or two corners must be outside. Two are allowed only when they share a side,
            // since an even index difference means opposite corners.
            if (dis == 0 || dis > 2 || (dis == 2 && (buyuk - kucuk) % 2 == 0)) return false;
            double a = Alan(q);
            if (Math.Abs(a) < GORUNUR_EN_AZ * w * h) return false;
            // Corners must lie within 18° of a right angle, because |cos| may not exceed cos 72° ≈
            // 0.309.
            double cosMax = Math.Cos(72 * Math.PI / 180);
            for (int i = 0; i < 4; i++)
            {
                int j = (i + 1) % 4, m = (i + 2) % 4, o = (i + 3) % 4;
                double cap = (q[2 * j] - q[2 * i]) * (q[2 * m + 1] - q[2 * j + 1]) - (q[2 * j + 1] - q[2 * i + 1]) * (q[2 * m] - q[2 * j]);
                // Every turn must have the same sign as the total area, which makes the quad
                // convex with consistent winding.
                if (Math.Sign(cap) != Math.Sign(a)) return false;
                double cx = q[2 * o] - q[2 * i], cy = q[2 * o + 1] - q[2 * i + 1];
                double cx2 = q[2 * j] - q[2 * i], cy2 = q[2 * j + 1] - q[2 * i + 1];
                double c1 = Math.Sqrt(cx * cx + cy * cy), c2 = Math.Sqrt(cx2 * cx2 + cy2 * cy2);
                // Both sides at each corner must be at least 16 px long, so the angle test is
                // meaningful.
                if (c1 < 16 || c2 < 16) return false;
                if (Math.Abs((cx * cx2 + cy * cy2) / (c1 * c2)) > cosMax) return false;
            }
            // Averages of opposite sides; their ratio must be 1.2..1.8, a range that includes the
            // A4 ratio of about 1.414.
            double a1 = (Uz(q, 0, 1) + Uz(q, 3, 2)) / 2, a2 = (Uz(q, 1, 2) + Uz(q, 0, 3)) / 2;
            double ora = Math.Max(a1, a2) / Math.Min(a1, a2);
            return ora >= 1.2 && ora <= 1.8;
        }

        // Dışarıdaki köşe, ona komşu kenarların desteğine göre yerinde bırakılır ya da A4
        // oranına göre yeniden yerleştirilir.
        static double[] KoseTamamla(double[] q, int dis, double[] destek, int w, int h)
        {
            // b is the corner before the outside one and c the corner after. destek[b] belongs to
            // side b->dis and destek[dis] to side dis->c.
            if (q == null || dis < 0) return null;
            int b = (dis + 3) % 4, c = (dis + 1) % 4;
            // A side is trusted when its support reaches 8% of the longer image side, for example
            // 320 px in a 4000 px image.
            double max = 0.08 * Math.Max(w, h);
            // Visible lengths from each neighbour toward the outside corner; the corner cannot be
            // moved closer than that.
            double gb = Gorunur(q, b, dis, w, h), gc = Gorunur(q, c, dis, w, h);
            bool kb = destek[b] >= max, kc = destek[dis] >= max;
            // Two trusted sides fix the corner as their crossing; two weak sides leave nothing to
            // build on.
            if (kb && kc) return q;
            if (!kb && !kc) return null;
            double[] son = A4Yerlestir(q, dis, kb, gb, gc);
            if (son != null) return son;
            // yerleştirilemezse dörtgen ancak oranı A4'e yakınsa kalır
            double u1 = (Uz(q, 0, 1) + Uz(q, 3, 2)) / 2, u2 = (Uz(q, 1, 2) + Uz(q, 0, 3)) / 2;
            double bU = Math.Max(u1, u2) / Math.Max(1e-9, Math.Min(u1, u2));
            return Math.Abs(Math.Log(bU / A4_ORAN)) <= Math.Log(1.12) ? q : null;
        }

        /// <summary>
        /// Slides the outside corner along the trusted side until the averaged opposite-side ratio
        /// matches A4, keeping the orientation the quad already has.
        /// </summary>
        static double[] A4Yerlestir(double[] q, int dis, bool pGuclu, double gp, double gn)
        {
            int guclu = (dis + 3) % 4, zayif = (dis + 1) % 4, karsi = (dis + 2) % 4;
            // p is the neighbour on the trusted side, and n is the other neighbour, whose side to
            // the outside corner is recomputed.
            int p = pGuclu ? guclu : zayif, n = pGuclu ? zayif : guclu;
            double px = q[2 * p], py = q[2 * p + 1];
            double ux = q[2 * dis] - px, uy = q[2 * dis + 1] - py;
            double uz = Math.Sqrt(ux * ux + uy * uy);
            if (uz < 1) return null;
            ux /= uz; uy /= uz;
            double an = Uz(q, n, karsi), au = Uz(q, karsi, p);
            // The target is √2 when side n->karsi is at least as long as side karsi->p, otherwise
            // 1/√2.
            double oran = an >= au ? A4_ORAN : 1 / A4_ORAN;
            // The search runs from just past the visible length to three times the longer known
            // side.
            double en = (pGuclu ? gp : gn) + 1, en2 = 3 * Math.Max(an, au);
            if (en2 <= en) return null;
            // Bisection needs the ratio below the target at the near end and above it at the far
            // end; otherwise there is no bracketed solution.
            if (TamamOrani(q, n, px, py, ux, uy, en, an, au) >= oran || TamamOrani(q, n, px, py, ux, uy, en2, an, au) <= oran) return null;
            // 60 halvings shrink the bracket far below a pixel.
            for (int i = 0; i < 60; i++)
            {
                double orta = (en + en2) / 2;
                if (TamamOrani(q, n, px, py, ux, uy, orta, an, au) < oran) en = orta; else en2 = orta;
            }
            double x = (en + en2) / 2;
            var son = (double[])q.Clone();
            son[2 * dis] = px + ux * x; son[2 * dis + 1] = py + uy * x;
            // yeni köşe, karşı komşudan bakıldığında eski yerinden 10°'den fazla sapmamalı
            double g1 = q[2 * dis] - q[2 * n], g2 = q[2 * dis + 1] - q[2 * n + 1];
            double v1 = son[2 * dis] - q[2 * n], v2 = son[2 * dis + 1] - q[2 * n + 1];
            double eg = (g1 * v1 + g2 * v2) / Math.Max(1e-9, Math.Sqrt((g1 * g1 + g2 * g2) * (v1 * v1 + v2 * v2)));
            // The moved corner is rejected when the direction from n to it turns more than 10°
            // away from the direction to the old corner.
            return eg < Math.Cos(10 * Math.PI / 180) ? null : son;
        }

        static double TamamOrani(double[] q, int t, double sx, double sy, double ux, double uy, double x, double to, double os)
        {
            // Candidate corner at distance x from (sx,sy) along (ux,uy), measured from neighbour
            // t.
            double dx = sx + ux * x - q[2 * t], dy = sy + uy * x - q[2 * t + 1];
            // (x + to) / (|candidate - t| + os), the ratio of the averaged opposite-side pairs
            // once the candidate corner is in place.
            return (x + to) / (Math.Sqrt(dx * dx + dy * dy) + os);
        }

        // Görüntünün dışına taşan kenar, karşı kenarla iki yan kenardan ve kıyıdaki dayanma
        // noktalarından yeniden kurulur.
        static double[] KiyiTamamla(double[][] d, int u, double[] bas, List<double[]> tNok, List<double[]> kNok, int w, int h)
        {
            // u is the lost side. b and c are the corners at the ends of the side opposite it, k
            // is the corner between them, and side b->k, side k->c and side c->u are known.
            int b = (u + 1) % 4, k = (u + 2) % 4, c = (u + 3) % 4;
            if (d[b] == null || d[k] == null || d[c] == null) return null;
            // Corners k and c follow from crossing the known lines; they are named by the sides
            // that meet there.
            double[] koseBK = Kesisim(d[b], d[k]), koseKC = Kesisim(d[k], d[c]);
            if (koseBK == null || koseKC == null) return null;
            Kenar_ U = KenarKur(bas, u), B = KenarKur(bas, k);
            // Vector from the start patch's opposite-side midpoint to its lost-side midpoint, used
            // to point side directions and the normal toward the lost side.
            double sdx = U.Ax + U.Ux * U.Uzunluk / 2 - (B.Ax + B.Ux * B.Uzunluk / 2);
            double sdy = U.Ay + U.Uy * U.Uzunluk / 2 - (B.Ay + B.Uy * B.Uzunluk / 2);
            double[] Uy1 = Yon(d[b], sdx, sdy), Uy2 = Yon(d[c], sdx, sdy);
            if (Uy1 == null || Uy2 == null) return null;
            double neX = koseKC[0] - koseBK[0], neY = koseKC[1] - koseBK[1];
            double em = Math.Sqrt(neX * neX + neY * neY);
            if (em < 16) return null;
            neX /= em; neY /= em;
            // Unit normal of the opposite side, flipped to face the lost side; offsets of the
            // rebuilt side are measured along it.
            double iX = -neY, iY = neX;
            if (iX * sdx + iY * sdy < 0) { iX = -iX; iY = -iY; }
            // Distances along the side lines from the known corners to where they leave the image.
            double cikisB = Cikis(koseBK[0], koseBK[1], Uy1[0], Uy1[1], w, h);
            double cikisC = Cikis(koseKC[0], koseKC[1], Uy2[0], Uy2[1], w, h);
            double pay = 0.02 * Math.Max(w, h);
            // The rebuilt side may lie at most 12% of the longer image side beyond the border.
            double tav = BELGE_DIS * Math.Max(w, h);
            double k1 = double.NaN, skor = double.MaxValue;
            double[] r;
            // Both A4 orientations are tried, and the one whose corners leave the image by the
            // smallest margin above 2 px gives a fallback offset k1.
            foreach (double oran in new double[] { A4_ORAN, 1 / A4_ORAN })
            {
                double alt = 0.2 * em, ust = 4 * em;
                double fAlt = KiyiOrani(koseBK, koseKC, Uy1, Uy2, neX, neY, em, alt, out r);
                double fUst = KiyiOrani(koseBK, koseKC, Uy1, Uy2, neX, neY, em, ust, out r);
                // The ratio must move from below to above the target across the range 0.2..4 times
                // the opposite-side length, or this orientation is skipped.
                if (!(fAlt < oran && fUst > oran)) continue;
                for (int i = 0; i < 60; i++)
                {
                    double orta = (alt + ust) / 2;
                    double f = KiyiOrani(koseBK, koseKC, Uy1, Uy2, neX, neY, em, orta, out r);
                    if (double.IsNaN(f)) break;
                    if (f < oran) alt = orta; else ust = orta;
                }
                double t = (alt + ust) / 2;
                if (double.IsNaN(KiyiOrani(koseBK, koseKC, Uy1, Uy2, neX, neY, em, t, out r)) || r == null) continue;
                double tasma = Math.Max(t - cikisB, r[1] - cikisC);
                // k1 is the offset of the solved corner on side b from corner k, measured along
                // the normal toward the lost side.
                if (tasma > 2 && tasma < skor) { skor = tasma; k1 = (r[4] - koseBK[0]) * iX + (r[5] - koseBK[1]) * iY; }
            }
            double kiyiT = double.NaN;
            double kiyiEn = double.NegativeInfinity;
            if (tNok != null && tNok.Count > 0)
            {
                kiyiT = 0;
                // Mean offset of the transitions actually seen on the lost side, the first choice
                // for placing it.
                foreach (double[] dk in tNok) kiyiT += (dk[0] - koseBK[0]) * iX + (dk[1] - koseBK[1]) * iY;
                kiyiT /= tNok.Count;
            }
            if (kNok != null)
                foreach (double[] dk in kNok) kiyiEn = Math.Max(kiyiEn, (dk[0] - koseBK[0]) * iX + (dk[1] - koseBK[1]) * iY - 2);
            // Priority: seen transitions, then the A4 estimate, then the bright-limit bound;
            // afterwards it is raised to that bound.
            double kc = !double.IsNaN(kiyiT) ? kiyiT : k1;
            if (double.IsNaN(kc)) kc = kiyiEn;
            if (double.IsNaN(kc) || double.IsInfinity(kc)) return null;
            kc = Math.Max(kc, kiyiEn);
            // New line through corner k shifted by kc along the normal, running parallel to the
            // opposite side.
            double[] yeni = new double[] { koseBK[0] + iX * kc, koseBK[1] + iY * kc, neX, neY };
            double[] P1 = Kesisim(yeni, new double[] { koseBK[0], koseBK[1], Uy1[0], Uy1[1] });
            double[] P2 = Kesisim(yeni, new double[] { koseKC[0], koseKC[1], Uy2[0], Uy2[1] });
            if (P1 == null || P2 == null) return null;
            double yB = (P1[0] - koseBK[0]) * Uy1[0] + (P1[1] - koseBK[1]) * Uy1[1];
            double yC = (P2[0] - koseKC[0]) * Uy2[0] + (P2[1] - koseKC[1]) * Uy2[1];
            double tB = yB - cikisB, tC = yC - cikisC;
            double tas = Math.Max(tB, tC);
            // Both new corners must lie ahead of the known corners, neither more than 2% of the
            // longer side inside the image. At least one must be between 2 px and 12% of the
            // longer side beyond the border.
            if (!(yB > 0) || !(yC > 0) || tB < -pay || tC < -pay || tas <= 2 || tas > tav) return null;
            var q = new double[8];
            q[2 * k] = koseBK[0]; q[2 * k + 1] = koseBK[1];
            q[2 * c] = koseKC[0]; q[2 * c + 1] = koseKC[1];
            q[2 * b] = P1[0]; q[2 * b + 1] = P1[1];
            q[2 * u] = P2[0]; q[2 * u + 1] = P2[1];
            return q;
        }

        /// <summary>
        /// Puts a point on side line v1 at distance t1 from c2, draws a line parallel to the
        /// opposite side through it, and meets side line v3 from c3. Returns (t1 + uk) / (uc + K),
        /// side lengths over opposite-side lengths, with r holding t1, uk, the meeting point and
        /// the point on v1.
        /// </summary>
        static double KiyiOrani(double[] c2, double[] c3, double[] v1, double[] v3, double ex, double ey, double uc, double t1, out double[] r)
        {
            r = null;
            double x = c2[0] + v1[0] * t1, y = c2[1] + v1[1] * t1;
            double den = ex * v3[1] - ey * v3[0];
            // The parallel line and side v3 are parallel, so they have no crossing.
            if (Math.Abs(den) < 1e-9) return double.NaN;
            double dx = x - c3[0], dy = y - c3[1];
            double it = -(dx * v3[1] - dy * v3[0]) / den;
            double uk = (dx + it * ex) * v3[0] + (dy + it * ey) * v3[1];
            // The crossing must lie ahead of c3 along v3; otherwise the shape folds.
            if (!(uk > 0)) return double.NaN;
            double sx = c3[0] + v3[0] * uk, sy = c3[1] + v3[1] * uk;
            double K = Math.Sqrt((x - sx) * (x - sx) + (y - sy) * (y - sy));
            r = new double[] { t1, uk, sx, sy, x, y };
            return (t1 + uk) / (uc + K);
        }

        static double[] Kesisim(double[] sol, double[] sag)
        {
            // Lines are stored as point plus direction [x, y, dx, dy]; directions need not be unit
            // length.
            double den = sol[2] * sag[3] - sol[3] * sag[2];
            if (Math.Abs(den) < 1e-9) return null;
            // Parameter along the left line where it meets the right line.
            double t = ((sag[0] - sol[0]) * sag[3] - (sag[1] - sol[1]) * sag[2]) / den;
            double x = sol[0] + sol[2] * t, y = sol[1] + sol[3] * t;
            if (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(y) || double.IsInfinity(y)) return null;
            return new double[] { x, y };
        }

        static double[] Yon(double[] d, double yx, double yy)
        {
            double uz = Math.Sqrt(d[2] * d[2] + d[3] * d[3]);
            // Written as !(uz > 1e-12) so that a NaN length is also rejected.
            if (!(uz > 1e-12)) return null;
            double x = d[2] / uz, y = d[3] / uz;
            // The direction is flipped when it points away from the reference vector, so both side
            // lines face the lost side.
            if (!(x * yx + y * yy >= 0)) return new double[] { -x, -y };
            return new double[] { x, y };
        }

        /// <summary>
        /// Distance along (ux,uy) from a point to the first image border it reaches. For example,
        /// from (100,50) moving (1,0) in a 400 px wide image the result is 300. A zero direction
        /// gives double.MaxValue.
        /// </summary>
        static double Cikis(double x, double y, double ux, double uy, int w, int h)
        {
            double min = double.MaxValue;
            if (ux > 1e-12) min = Math.Min(min, (w - x) / ux);
            else if (ux < -1e-12) min = Math.Min(min, -x / ux);
            if (uy > 1e-12) min = Math.Min(min, (h - y) / uy);
            else if (uy < -1e-12) min = Math.Min(min, -y / uy);
            return min;
        }

        static double Uz(double[] q, int a, int b)
        {
            double x = q[2 * a] - q[2 * b], y = q[2 * a + 1] - q[2 * b + 1];
            return Math.Sqrt(x * x + y * y);
        }

        /// <summary>
        /// Visible length from corner a toward corner b: zero if a is outside the image, otherwise
        /// capped at the distance to the image border.
        /// </summary>
        static double Gorunur(double[] q, int a, int b, int w, int h)
        {
            double x = q[2 * a], y = q[2 * a + 1];
            if (x < -2 || x > w + 2 || y < -2 || y > h + 2) return 0;
            double uz = Uz(q, a, b);
            if (uz < 1e-9) return 0;
            return Math.Max(0, Math.Min(uz, Cikis(x, y, (q[2 * b] - x) / uz, (q[2 * b + 1] - y) / uz, w, h)));
        }

        // Bir ucu görüntünün dışında kalan kenar, içeride kalan ucundan görünen kısmına kısaltılır.
        static Kenar_ GorunenKenar(Kenar_ ke, int w, int h)
        {
            // Far endpoint of the side.
            double bx = ke.Ax + ke.Ux * ke.Uzunluk, by = ke.Ay + ke.Uy * ke.Uzunluk;
            bool a = ke.Ax >= -2 && ke.Ax <= w + 2 && ke.Ay >= -2 && ke.Ay <= h + 2;
            bool b = bx >= -2 && bx <= w + 2 && by >= -2 && by <= h + 2;
            // Sides fully inside or fully outside are left unchanged; only sides with exactly one
            // endpoint inside are cut.
            if (a == b) return ke;
            // Margin kept from the border: 3% of the side length, at least 8 px.
            double bosluk = Math.Max(8, 0.03 * ke.Uzunluk);
            double sonUzun = (a ? Cikis(ke.Ax, ke.Ay, ke.Ux, ke.Uy, w, h) : Cikis(bx, by, -ke.Ux, -ke.Uy, w, h)) - bosluk;
            sonUzun = Math.Min(ke.Uzunluk, sonUzun);
            // The side shrinks by 15% per step until at least 14 px of outward room remain at both
            // strip ends, giving up below 16 px. The cut side keeps the original Karsi, so depth
            // fractions do not change.
            for (double d = sonUzun; d >= 16; d *= EN_AZ_ALAN)
            {
                var q = new Kenar_ { Ux = ke.Ux, Uy = ke.Uy, Nx = ke.Nx, Ny = ke.Ny, Karsi = ke.Karsi, Uzunluk = d };
                if (a) { q.Ax = ke.Ax; q.Ay = ke.Ay; }
                else { q.Ax = bx - ke.Ux * d; q.Ay = by - ke.Uy * d; }
                if (Icerde(q, w, h) >= 14) return q;
            }
            return ke;
        }

        static bool Gecerli(RgbaGoruntu g, double[] k)
        {
            if (g == null || g.Veri == null || g.Genislik < 16 || g.Yukseklik < 16 || g.Veri.Length < g.Genislik * g.Yukseklik * 4) return false;
            if (k == null || k.Length != 8) return false;
            foreach (double q in k) { if (double.IsNaN(q) || double.IsInfinity(q)) return false; }
            for (int i = 0; i < 4; i++)
            {
                Kenar_ ke = KenarKur(k, i);
                // Sides shorter than 16 px, or closer than 16 px to their opposite side, cannot
                // hold meaningful strips.
                if (ke.Uzunluk < 16 || ke.Karsi < 16) return false;
            }
            // Together the two tests mean the area is exactly zero, so a collapsed quad is
            // rejected.
            if (Alan(k) <= 0 && Alan(k) >= 0) return false;
            return true;
        }

        sealed class Kenar_
        {
            /// <summary>
            /// A is the side's first corner, U the unit direction, N the unit outward normal,
            /// Uzunluk the side length, and Karsi the distance between the side midpoint and the
            /// opposite side midpoint.
            /// </summary>
            public double Ax, Ay, Ux, Uy, Nx, Ny, Uzunluk, Karsi;
        }

        static Kenar_ KenarKur(double[] k, int i)
        {
            int b = (i + 1) % 4, c = (i + 2) % 4, d = (i + 3) % 4;
            var ke = new Kenar_();
            ke.Ax = k[2 * i]; ke.Ay = k[2 * i + 1];
            double dx = k[2 * b] - ke.Ax, dy = k[2 * b + 1] - ke.Ay;
            ke.Uzunluk = Math.Sqrt(dx * dx + dy * dy);
            // A zero-length side leaves U, and therefore N, as zero vectors.
            if (ke.Uzunluk > 0) { ke.Ux = dx / ke.Uzunluk; ke.Uy = dy / ke.Uzunluk; }
            double bx = (ke.Ax + k[2 * b]) / 2, by = (ke.Ay + k[2 * b + 1]) / 2;
            double cx = (k[2 * c] + k[2 * d]) / 2, cy = (k[2 * c + 1] + k[2 * d + 1]) / 2;
            ke.Karsi = Math.Sqrt((bx - cx) * (bx - cx) + (by - cy) * (by - cy));
            // normal, köşelerin ağırlık merkezinden dışarı doğru bakar
            double mx = (k[0] + k[2] + k[4] + k[6]) / 4, my = (k[1] + k[3] + k[5] + k[7]) / 4;
            ke.Nx = ke.Uy; ke.Ny = -ke.Ux;
            if (ke.Nx * (bx - mx) + ke.Ny * (by - my) < 0) { ke.Nx = -ke.Nx; ke.Ny = -ke.Ny; }
            return ke;
        }

        // ITU-R BT.601 parlaklığı
        static byte[] Parlaklik(RgbaGoruntu g)
        {
            int n = g.Genislik * g.Yukseklik;
            byte[] x = g.Veri;
            var L = new byte[n];
            for (int i = 0, p = 0; i < n; i++, p += 4)
                L[i] = (byte)((299 * x[p] + 587 * x[p + 1] + 114 * x[p + 2] + 500) / 1000);
            return L;
        }

        static double Ornek(byte[] L, int w, int h, double x, double y)
        {
            // Pixel centres lie at +0.5, so x = 10.5 reads pixel 10 exactly. Positions are clamped
            // to the image, so no read goes out of range.
            double fx = x - 0.5, fy = y - 0.5;
            if (fx < 0) fx = 0; else if (fx > w - 1) fx = w - 1;
            if (fy < 0) fy = 0; else if (fy > h - 1) fy = h - 1;
            int x0 = (int)fx, y0 = (int)fy;
            int x1 = x0 + 1 < w ? x0 + 1 : x0, y1 = y0 + 1 < h ? y0 + 1 : y0;
            double tx = fx - x0, ty = fy - y0;
            double ust = L[y0 * w + x0] + (L[y0 * w + x1] - L[y0 * w + x0]) * tx;
            double alt = L[y1 * w + x0] + (L[y1 * w + x1] - L[y1 * w + x0]) * tx;
            return ust + (alt - ust) * ty;
        }

        static double[] Yama(double[] k, double u0, double u1)
        {
            // Unit-square corners (u0,u0), (u1,u0), (u1,u1), (u0,u1), mapped through the quad in
            // corner order 0, 1, 2, 3.
            double[] yerl = new double[] { u0, u0, u1, u0, u1, u1, u0, u1 };
            var q = new double[8];
            for (int i = 0; i < 4; i++)
            {
                double u = yerl[2 * i], v = yerl[2 * i + 1];
                // Bilinear interpolation of quad corners 0, 1, 2 and 3, with corner 3 paired with
                // corner 0 and corner 2 paired with corner 1 at v = 1.
                q[2 * i] = (1 - v) * ((1 - u) * k[0] + u * k[2]) + v * ((1 - u) * k[6] + u * k[4]);
                q[2 * i + 1] = (1 - v) * ((1 - u) * k[1] + u * k[3]) + v * ((1 - u) * k[7] + u * k[5]);
            }
            return q;
        }

        static double YamaYuzdelik(byte[] L, int w, int h, double[] k, double u0, double u1, double oran)
        {
            var deger = new double[1024];
            int adet = 0;
            for (int a = 0; a < 32; a++)
                for (int c = 0; c < 32; c++)
                {
                    // 32x32 evenly spaced sample centres inside the patch [u0,u1]^2 of the quad.
                    double u = u0 + (u1 - u0) * (c + 0.5) / 32, v = u0 + (u1 - u0) * (a + 0.5) / 32;
                    double xu = (1 - v) * ((1 - u) * k[0] + u * k[2]) + v * ((1 - u) * k[6] + u * k[4]);
                    double xv = (1 - v) * ((1 - u) * k[1] + u * k[3]) + v * ((1 - u) * k[7] + u * k[5]);
                    if (xu < 0 || xv < 0 || xu > w || xv > h) continue;
                    deger[adet++] = Ornek(L, w, h, xu, xv);
                }
            if (adet == 0) return double.NaN;
            Array.Sort(deger, 0, adet);
            // Index floor(oran*count), capped at the last element; for example, 1024 samples at
            // 0.9 take index 921. NaN is returned when every sample fell outside the image.
            return deger[Math.Min(adet - 1, (int)(oran * adet))];
        }

        static double KiyiYuzdeligi(byte[] L, int w, int h, double[] k, double bant, double oran)
        {
            var deger = new List<double>();
            const int TS = 48;
            for (int a = 0; a < TS; a++)
                for (int c = 0; c < TS; c++)
                {
                    double u = (c + 0.5) / TS, v = (a + 0.5) / TS;
                    // yalnız kıyı bandındaki örnekler okunur
                    if (u > bant && u < 1 - bant && v > bant && v < 1 - bant) continue;
                    double xu = (1 - v) * ((1 - u) * k[0] + u * k[2]) + v * ((1 - u) * k[6] + u * k[4]);
                    double xv = (1 - v) * ((1 - u) * k[1] + u * k[3]) + v * ((1 - u) * k[7] + u * k[5]);
                    if (xu < 0 || xv < 0 || xu > w || xv > h) continue;
                    deger.Add(Ornek(L, w, h, xu, xv));
                }
            if (deger.Count == 0) return double.NaN;
            deger.Sort();
            return deger[Math.Min(deger.Count - 1, (int)(oran * deger.Count))];
        }

        // Kağıdın içinden dışarı doğru yürünür; açıktan koyuya kalıcı ve keskin ilk geçiş aranır.
        static double DisaYuru(double[] p, double[] p90, double esik, double yazi, double zemin, double kagit, int m)
        {
            // p and p90 share indexing: index k is k px outward from the start side.
            int n = p.Length;
            int bas = -1;
            // Secondary paper test: 80% of the paper tone, or 20% of the way from background to
            // paper, whichever is higher.
            double zIk = Math.Max(zemin + 0.2 * (kagit - zemin), 0.8 * kagit);
            // The walk starts at the first of the first 50 samples that looks like paper; without
            // one the strip has no result.
            for (int k = 0; k < Math.Min(n, 50); k++)
                if (!double.IsNaN(p[k]) && (p[k] >= esik || (p90 != null && !double.IsNaN(p90[k]) && (p90[k] >= yazi || p90[k] >= zIk)))) { bas = k; break; }
            if (n < 2 || bas < 0) return double.NaN;
            // The recent-maximum window is at least 60 samples, or twice the dark window length.
            int yM = Math.Max(60, 2 * m);
            for (int i = bas; i < n - 1; i++)
            {
                // The next sample is off the image, so the page is taken to reach the last
                // readable depth.
                if (double.IsNaN(p[i + 1])) return i; // tarama bandı sonuna geldi
                double e = esik, yE = yazi;
                if (p90 != null)
                {
                    double zm = double.NaN;
                    for (int k = Math.Max(bas, i - yM); k <= i; k++)
                        if (!double.IsNaN(p90[k]) && (double.IsNaN(zm) || p90[k] > zm)) zm = p90[k];
                    // When the paper near this depth is darker than the global paper tone, for
                    // example in shadow, both thresholds drop toward the midpoint between the
                    // local bright level and the background.
                    if (!double.IsNaN(zm) && zm > zemin) { e = Math.Min(esik, (zm + zemin) / 2); yE = Math.Min(yazi, zm - YAZI_PAYI * (zm - zemin)); }
                }
                // Only a step from at-or-above the threshold to below it is a candidate.
                if (p[i] < e || !(p[i + 1] < e)) continue;
                int acik = 0, say = 0, yazd = 0;
                for (int k = i + 1; k < Math.Min(n, i + 1 + m); k++)
                {
                    if (double.IsNaN(p[k])) continue;
                    say++;
                    if (p[k] < e) acik++;
                    if (p90 != null && !double.IsNaN(p90[k]) && p90[k] >= yE) yazd++;
                }
                // The following window must be at least half covered, at least 80% dark, and less
                // than half bright enough to be paper; otherwise the drop is ink or a gap.
                if (say * 2 < Math.Min(m, n - i - 1) || acik < 0.8 * say || yazd * 2 >= say) continue;
                var sonra = new List<double>();
                var once = new List<double>();
                for (int k = i + 1; k < Math.Min(n, i + 1 + m); k++) if (!double.IsNaN(p[k])) sonra.Add(p[k]);
                for (int k = Math.Max(bas, i - m + 1); k <= i; k++) once.Add(p[k]);
                sonra.Sort(); once.Sort();
                // Medians before and after the step feed the sharpness test, so a slow shading
                // gradient is not taken for the edge.
                if (!Keskin(p, i, bas, once[once.Count / 2], sonra[sonra.Count / 2])) continue;
                // For example, p[i]=150, p[i+1]=110 and e=140 give i + 10/40 = i + 0.25.
                return i + (p[i] - e) / (p[i] - p[i + 1]); // eşiğin kesildiği konum
            }
            // No qualifying drop: the walk reached the end, which the caller compares with its
            // limit.
            return n - 1;
        }

        /// <summary>
        /// Outward room at the two strip extremes, 10% and 90% along the side, before the normal
        /// leaves the image; the smaller one is returned. A zero normal gives double.MaxValue.
        /// </summary>
        static double Icerde(Kenar_ ke, int w, int h)
        {
            double max = double.MaxValue;
            for (int t = 0; t < 2; t++)
            {
                double d = ke.Uzunluk * (t == 0 ? (1 - ORTA) / 2 : (1 + ORTA) / 2);
                double x = ke.Ax + ke.Ux * d, y = ke.Ay + ke.Uy * d;
                if (ke.Nx < -1e-9) max = Math.Min(max, x / -ke.Nx); else if (ke.Nx > 1e-9) max = Math.Min(max, (w - x) / ke.Nx);
                if (ke.Ny < -1e-9) max = Math.Min(max, y / -ke.Ny); else if (ke.Ny > 1e-9) max = Math.Min(max, (h - y) / ke.Ny);
            }
            return max;
        }

        static double[][] Profiller(byte[] L, int w, int h, Kenar_ ke, int dMin, int dMax, out double[] sler)
        {
            return Profiller(L, w, h, ke, dMin, dMax, -1, out sler);
        }

        // yuzde negatifse ortalama, değilse o yüzdelikteki değer okunur
        static double[][] Profiller(byte[] L, int w, int h, Kenar_ ke, int dMin, int dMax, double yuzde, out double[] sler)
        {
            // Index k of each profile holds depth dMin+k along the outward normal.
            int n = dMax - dMin + 1;
            var p = new double[KESIT][];
            sler = new double[KESIT];
            // Each strip spans 1/20 of the middle 80%; for example, a 1000 px side gives
            // half-width 20.
            double yari = ORTA * ke.Uzunluk / (2 * KESIT);
            int kE = Math.Max(5, Math.Min(40, (int)(2 * yari)));
            for (int s = 0; s < KESIT; s++)
            {
                // Strip centres are spaced evenly over the middle 80% of the side; strip 0 of a
                // 1000 px side is centred at 120.
                double ms = ke.Uzunluk * ((1 - ORTA) / 2 + ORTA * (s + 0.5) / KESIT);
                sler[s] = ms;
                var eh = new double[n];
                var oson = new double[kE];
                for (int k = 0; k < n; k++)
                {
                    int d = dMin + k;
                    double t = 0; int say = 0;
                    for (int j = 0; j < kE; j++)
                    {
                        double a = ms - yari + 2 * yari * (j + 0.5) / kE;
                        double xm = ke.Ax + ke.Ux * a + ke.Nx * d, y = ke.Ay + ke.Uy * a + ke.Ny * d;
                        if (xm < 0 || y < 0 || xm > w || y > h) continue;
                        double v = Ornek(L, w, h, xm, y);
                        t += v; oson[say++] = v;
                    }
                    // Depths where at most half of the strip's samples are in the image become
                    // NaN, which callers treat as the end of the data.
                    if (say * 2 <= kE) eh[k] = double.NaN; // taramanın çoğu görüntünün dışına düşmüş
                    else if (yuzde < 0) eh[k] = t / say;
                    else { Array.Sort(oson, 0, say); eh[k] = oson[Math.Min(say - 1, (int)(yuzde * say))]; }
                }
                // A 5-sample moving average reduces noise before transitions are searched.
                p[s] = Yumusat(eh, 2);
            }
            return p;
        }

        static double[] Yumusat(double[] p, int r)
        {
            int n = p.Length;
            var c = new double[n];
            for (int I = 0; I < n; I++)
            {
                // NaN stays NaN so that image-border gaps are not filled in.
                if (double.IsNaN(p[I])) { c[I] = double.NaN; continue; }
                double t = 0; int say = 0;
                for (int k = Math.Max(0, I - r); k <= Math.Min(n - 1, I + r); k++)
                    if (!double.IsNaN(p[k])) { t += p[k]; say++; }
                c[I] = t / say;
            }
            return c;
        }

        // Kağıdın açık tonundan dış zemine keskin ve kalıcı geçiş aranır; kıyıya dayanan ve
        // sonuna kadar açık kalan tarama belirsiz (sonsuz) döner.
        static double KagitGecisi(double[] p, int dMin, int m, bool kiyi)
        {
            // p starts at depth dMin; indices up to gd are at or inside the side, and gz is depth
            // 8.
            int n = p.Length;
            int gd = Math.Min(n - 1, -dMin); // kağıdın içinde kalan okumalar
            int gz = 8 - dMin;
            double d = double.NaN;
            // The brightest inside sample is the paper reference.
            for (int k = 0; k <= gd; k++) if (!double.IsNaN(p[k]) && (double.IsNaN(d) || p[k] > d)) d = p[k];
            if (double.IsNaN(d)) return double.NaN;
            // Bright means within max(20, 15%) of that reference; for example, a reference of 200
            // gives a threshold of 170.
            double esik = d - Math.Max(20, 0.15 * d);
            int bas = -1;
            for (int k = 0; k <= gd; k++) if (!double.IsNaN(p[k]) && p[k] >= esik) { bas = k; break; }
            if (bas < 0) return double.NaN;
            int acikSay = 0;
            for (int k = bas; k < n - 1; k++)
            {
                // A gap inside the data makes the strip unusable.
                if (double.IsNaN(p[k])) return double.NaN;
                bool acik = p[k] >= esik;
                // Bright samples from depth 8 outward are counted, so white areas beyond the side
                // can be judged.
                if (acik && k >= gz) acikSay++;
                if (!acik || double.IsNaN(p[k + 1]) || p[k + 1] >= esik) continue;
                int son = k + 1 + m;
                // A drop too close to the profile end cannot be confirmed.
                if (son > n) return double.NaN;
                var sonraK = new List<double>(m);
                int koyu = 0;
                for (int i = k + 1; i < son; i++)
                    if (!double.IsNaN(p[i])) { sonraK.Add(p[i]); if (p[i] < esik) koyu++; }
                // The window after the drop must be at least half covered and at least 80% dark.
                if (sonraK.Count * 2 < m || koyu < 0.8 * sonraK.Count) continue;
                sonraK.Sort();
                double disZemin = sonraK[sonraK.Count / 2];
                // The outside median must lie at least 5 levels below the threshold, so barely
                // dark shading does not count.
                if (disZemin > esik - 5) continue;
                var onceK = new List<double>(m);
                for (int i = Math.Max(bas, k - m + 1); i <= k; i++) onceK.Add(p[i]);
                onceK.Sort();
                double icZemin = onceK[onceK.Count / 2];
                if (!Keskin(p, k, bas, icZemin, disZemin)) continue;
                // A drop beyond depth 8 after a stretch that was less than 80% bright suggests the
                // page side was already passed, so the strip gives no answer.
                if (k >= gz && acikSay < 0.8 * (k - gz + 1)) return double.NaN;
                double orta = (icZemin + disZemin) / 2;
                // Sub-pixel depth where the profile crosses the midpoint between the inside and
                // outside medians, searched within ±4 samples of the drop.
                for (int i = Math.Max(bas, k - 4); i <= Math.Min(n - 2, k + 4); i++)
                    if (p[i] >= orta && p[i + 1] < orta) return dMin + i + (p[i] - orta) / (p[i] - p[i + 1]);
                return dMin + k + 0.5;
            }
            // No confirmed drop. If the profile was cut off by the image border and at least 85%
            // of it from depth 8 on stayed bright, the page is taken to run off the image.
            if (kiyi && n - 1 > gz)
            {
                int bUst = acikSay + (p[n - 1] >= esik && n - 1 >= gz ? 1 : 0);
                if (bUst >= EN_AZ_ALAN * (n - gz)) return double.PositiveInfinity;
            }
            return double.NaN;
        }

        static bool Keskin(double[] p, int i, int bas, double ic, double dis)
        {
            // Compares values 8 samples before, not earlier than the walk start, with values 9
            // samples after.
            int T = Math.Max(bas, i - 8), I = Math.Min(p.Length - 1, i + 9);
            // A gap at either end cannot be judged, so the step is accepted.
            if (double.IsNaN(p[T]) || double.IsNaN(p[I])) return true;
            // The local drop must reach 60% of the inside-outside contrast; for example, medians
            // 200 and 80 require a drop of at least 72.
            return p[T] - p[I] >= KART_IC_ORAN * (ic - dis);
        }

        static double[] KiyiDogrusu(Kenar_ ke, int w, int h)
        {
            // The border the normal points at most strongly; for example, Nx=-0.9 gives the
            // vertical line x = 0.
            if (Math.Abs(ke.Nx) >= Math.Abs(ke.Ny)) return ke.Nx < 0 ? new double[] { 0, 0, 0, 1 } : new double[] { w, 0, 0, 1 };
            return ke.Ny < 0 ? new double[] { 0, 0, 1, 0 } : new double[] { 0, h, 1, 0 };
        }

        static double GucluGecis(double[] p, int dMin)
        {
            int n = p.Length;
            int ind = -1;
            double max = 0;
            for (int k = 1; k < n - 1; k++)
            {
                if (double.IsNaN(p[k - 1]) || double.IsNaN(p[k + 1])) continue;
                // Central difference, so a step between k-1 and k+1 peaks at k.
                double d = Math.Abs(p[k + 1] - p[k - 1]);
                if (d > max) { max = d; ind = k; }
            }
            if (ind < 0 || max < KART_EN_AZ_GECIS) return double.NaN;
            double ince = 0;
            if (ind >= 2 && ind <= n - 3 && !double.IsNaN(p[ind - 2]) && !double.IsNaN(p[ind + 2]))
            {
                // a and b are the central differences one sample before and after the peak, and
                // the parabola through them and max refines the position.
                double a = Math.Abs(p[ind] - p[ind - 2]), b = Math.Abs(p[ind + 2] - p[ind]);
                double payda = a - 2 * max + b;
                if (payda < -1e-9) ince = 0.5 * (a - b) / payda;
                if (ince < -0.5) ince = -0.5; else if (ince > 0.5) ince = 0.5;
            }
            // Depth relative to the side, since index 0 lies at dMin.
            return dMin + ind + ince;
        }

        // Nokta çiftlerinden en çok noktayı tolerans içinde toplayan doğru seçilir, eşitlikte
        // toplam sapması küçük olan; sonra destekleyen noktalarla en küçük kareler oturtulur.
        static bool DogruOtur(List<double> s, List<double> e, double tol, int enAz, out double a, out double b)
        {
            a = 0; b = 0;
            int n = s.Count;
            // Fewer than two points, or fewer than the required inliers, cannot define a line.
            if (n < 2 || n < enAz) return false;
            int en = -1;
            double at = double.MaxValue;
            double sa = 0, sb = 0;
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                {
                    double fark = s[j] - s[i];
                    if (Math.Abs(fark) < 1e-9) continue;
                    // Model: offset = ic + eg * position, fixed by points i and j.
                    double eg = (e[j] - e[i]) / fark, ic = e[i] - eg * s[i];
                    int ad = 0;
                    double ort = 0;
                    for (int k = 0; k < n; k++)
                    {
                        double u = Math.Abs(e[k] - (ic + eg * s[k]));
                        if (u > tol) continue;
                        ad++; ort += u;
                    }
                    // A pair wins with more inliers, or with equal inliers and a smaller total
                    // residual.
                    if (ad <= en && !(ad == en && ort < at)) continue;
                    en = ad; at = ort; sa = ic; sb = eg;
                }
            // Even the best pair does not reach the required support.
            if (en < enAz) return false;
            double sS = 0, sT = 0, sSS = 0, sST = 0;
            int sm = 0;
            for (int i = 0; i < n; i++)
            {
                // The refit uses only points within tol of the winning pair's line.
                double u = e[i] - (sa + sb * s[i]);
                if (Math.Abs(u) > tol) continue;
                sS += s[i]; sT += e[i]; sSS += s[i] * s[i]; sST += s[i] * e[i]; sm++;
            }
            double pay = sm * sSS - sS * sS;
            if (sm >= 2 && Math.Abs(pay) > 1e-9) { b = (sm * sST - sS * sT) / pay; a = (sT - b * sS) / sm; }
            else { a = sa; b = sb; }
            return true;
        }

        static double[] KenarDogrusu(Kenar_ ke, double a, double b)
        {
            // Point A + N*a, direction U + N*b. For example, a=5 and b=0.01 shift the side 5 px
            // outward and tilt it by 0.01 px per pixel along it.
            return new double[] { ke.Ax + ke.Nx * a, ke.Ay + ke.Ny * a, ke.Ux + ke.Nx * b, ke.Uy + ke.Ny * b };
        }

        static double[] Kesisimler(double[][] d)
        {
            var o = new double[8];
            for (int i = 0; i < 4; i++)
            {
                // Corner i is where the previous line meets line i, matching the corner order of
                // KenarKur.
                double[] p = d[(i + 3) % 4], q = d[i];
                double den = p[2] * q[3] - p[3] * q[2];
                if (Math.Abs(den) < 1e-9) return null;
                // Parameter along the previous line where it meets line i.
                double m = ((q[0] - p[0]) * q[3] - (q[1] - p[1]) * q[2]) / den;
                o[2 * i] = p[0] + p[2] * m;
                o[2 * i + 1] = p[1] + p[3] * m;
                if (double.IsNaN(o[2 * i]) || double.IsInfinity(o[2 * i]) || double.IsNaN(o[2 * i + 1]) || double.IsInfinity(o[2 * i + 1])) return null;
            }
            return o;
        }

        static double Alan(double[] k)
        {
            double a = 0;
            // Shoelace formula; the sign of the result encodes the corner winding.
            for (int i = 0; i < 4; i++) { int j = (i + 1) % 4; a += k[2 * i] * k[2 * j + 1] - k[2 * j] * k[2 * i + 1]; }
            return a / 2;
        }

        // Yeni dörtgen alan oranı, yönü ve dışbükeyliği tutuyorsa kabul edilir; özgün köşesi
        // görüntüdeyse yeni köşe de görüntüde kalmalıdır ve sınırlara kırpılır.
        static bool Uygun(double[] k, double[] ozgun, int w, int h, double enAz, double enCok)
        {
            double dA = Alan(ozgun), yA = Alan(k);
            // A zero original area or a flipped winding is rejected before the ratio is taken.
            if (dA == 0 || Math.Sign(dA) != Math.Sign(yA)) return false;
            double oran = yA / dA;
            if (oran < enAz || oran > enCok) return false;
            for (int i = 0; i < 4; i++)
            {
                int j = (i + 1) % 4, m = (i + 2) % 4;
                // Turn at corner j; every turn must match the original winding, so a self-crossing
                // or concave result is rejected.
                double c = (k[2 * j] - k[2 * i]) * (k[2 * m + 1] - k[2 * j + 1]) - (k[2 * j + 1] - k[2 * i + 1]) * (k[2 * m] - k[2 * j]);
                if (Math.Sign(c) != Math.Sign(dA)) return false;
            }
            for (int i = 0; i < 4; i++)
            {
                // Corners that were already outside the original image are left unchecked and
                // unclamped.
                bool dis = ozgun[2 * i] < -2 || ozgun[2 * i] > w + 2 || ozgun[2 * i + 1] < -2 || ozgun[2 * i + 1] > h + 2;
                if (dis) continue;
                if (k[2 * i] < -2 || k[2 * i] > w + 2 || k[2 * i + 1] < -2 || k[2 * i + 1] > h + 2) return false;
                // Corners that stay within the 2 px margin are clamped into the image in place, so
                // callers return the clamped array.
                k[2 * i] = Math.Max(0, Math.Min(w, k[2 * i]));
                k[2 * i + 1] = Math.Max(0, Math.Min(h, k[2 * i + 1]));
            }
            return true;
        }
    }
}
