/*
 * Turns a stored selection record (TaramaIcerigi) and the photo sizes into per-photo lists of
 * four-corner crop frames (Oku), and later turns edited frames back into an item list (Ogeler).
 * Corner quads use pixel coordinates with y pointing down and a fixed corner order; Dikdortgen,
 * Olcu and DikMi convert and test them. If the record has any checked page, the nested Koruma
 * class maps frames back onto their old items and pages. Otherwise Bastan rebuilds cards and
 * documents from scratch. Both paths pair photos with Esler, size cards with an mm/px scale taken
 * from "kimlik" frames, and split leftovers into "belge" items of at most SayfaEnCok pages.
 * NoEslemesi and YerlesimiTasi then carry template placements from the old print order to the new
 * one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;

namespace SeldeTor
{
    internal static class KirpmaVeri
    {
        public const double KimlikG = 85.6;   // mm, ISO/IEC 7810 ID-1
        public const double KimlikY = 54.0;
        /// <summary>
        /// Width over height: 85.6 / 54.0 ≈ 1.585.
        /// </summary>
        public const double Oran = KimlikG / KimlikY;

        /// <summary>
        /// Upper bound for stored corner coordinates in Sayfa. Corners inside the photo are clamped
        /// to min(3600, photo size), and corners outside use a range widened by 1800 on each side.
        /// </summary>
        private const double KoseEnCok = 3600d;
        /// <summary>
        /// Page limit per item. Both Bastan and Koruma.Sonuc split leftover pages into chunks of
        /// this size, and Sonuc moves pages beyond it into the overflow list.
        /// </summary>
        private const int SayfaEnCok = 50;
        /// <summary>
        /// Item limit, checked only by SinirHatasi.
        /// </summary>
        private const int OgeEnCok = 40;

        /// <summary>
        /// Builds the corners of a w × h rectangle centred on c and rotated by a radians. The order
        /// is (-,-), (+,-), (+,+), (-,+), the same order as Tam. Example: c=(100,50), w=40, h=20,
        /// a=0 gives (80,40), (120,40), (120,60), (80,60).
        /// </summary>
        public static PointF[] Dikdortgen(PointF c, double w, double h, double a)
        {
            double ca = Math.Cos(a), sa = Math.Sin(a);
            double[] dx = { -1, 1, 1, -1 };
            double[] dy = { -1, -1, 1, 1 };
            PointF[] p = new PointF[4];
            for (int i = 0; i < 4; i++)
            {
                double lx = dx[i] * w / 2, ly = dy[i] * h / 2;
                // Standard 2D rotation of the local offset (lx, ly) by angle a before it is
                // shifted to the centre.
                double ux = ca * lx - sa * ly;
                double uy = sa * lx + ca * ly;
                p[i] = new PointF((float)(c.X + ux), (float)(c.Y + uy));
            }
            return p;
        }

        /// <summary>
        /// Inverse of Dikdortgen for a possibly imperfect quad. Each value is averaged over both
        /// opposite edges, so a slightly skewed quad still gives one size and angle. Feeding back
        /// Dikdortgen's output returns the same c, w, h and a, up to float rounding.
        /// </summary>
        public static void Olcu(PointF[] p, out PointF c, out double w, out double h, out double a)
        {
            c = new PointF(
                (p[0].X + p[1].X + p[2].X + p[3].X) / 4.0f,
                (p[0].Y + p[1].Y + p[2].Y + p[3].Y) / 4.0f);
            // Width is the mean of edges p0–p1 and p3–p2, and height is the mean of edges p0–p3
            // and p1–p2.
            w = (Uz(p[0], p[1]) + Uz(p[3], p[2])) / 2.0;
            h = (Uz(p[0], p[3]) + Uz(p[1], p[2])) / 2.0;
            // Adds the direction vectors of both horizontal edges before Atan2, so the angle
            // follows their average. For the a=0 example, both vectors point along +x and the
            // result is 0.
            a = Math.Atan2((p[1].Y - p[0].Y) + (p[2].Y - p[3].Y), (p[1].X - p[0].X) + (p[2].X - p[3].X));
        }

        public static double Uz(PointF a, PointF b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        // Dik simetrik: kenarlar esit, komsular dik, saat yonu akisi
        public static bool DikMi(PointF[] p)
        {
            if (p == null || p.Length != 4) return false;
            // Opposite sides are measured separately so they can be compared below.
            double w1 = Uz(p[0], p[1]), w2 = Uz(p[3], p[2]);
            double h1 = Uz(p[0], p[3]), h2 = Uz(p[1], p[2]);
            // 2 px alt siniri asagidaki bolmede sifira bolmeyi engeller.
            if (w1 < 2 || h1 < 2) return false;
            // Opposite sides may differ by 1.5% of the longer one plus 1 px. Example: 200 vs 203
            // gives a difference of 3 against a limit of 0.015·203+1 ≈ 4.05, so the quad passes.
            if (Math.Abs(w1 - w2) > 0.015 * Math.Max(w1, w2) + 1) return false;
            if (Math.Abs(h1 - h2) > 0.015 * Math.Max(h1, h2) + 1) return false;
            double ux = p[1].X - p[0].X, uy = p[1].Y - p[0].Y;
            double vx = p[3].X - p[0].X, vy = p[3].Y - p[0].Y;
            // Normal koordinatta u x v saat yonu aksi icin pozitif olmali
            if (ux * vy - uy * vx <= 0) return false;
            // Dot product of the two edges leaving p0. Divided by w1·h1 it gives their cosine, and
            // the limit of 0.02 allows roughly 88.85° to 91.15° between them.
            double nokta = ux * vx + uy * vy;
            return Math.Abs(nokta / (w1 * h1)) < 0.02;
        }

        /// <summary>
        /// Whole-photo quad in the same corner order as Dikdortgen at angle 0. TamMi compares
        /// frames against it corner by corner.
        /// </summary>
        public static PointF[] Tam(Size b)
        {
            return new PointF[] {
                new PointF(0, 0), new PointF(b.Width, 0),
                new PointF(b.Width, b.Height), new PointF(0, b.Height) };
        }

        /// <summary>
        /// Returns the smallest positive number that no frame in l uses. Example: used numbers {1,
        /// 2, 4} give 3. An empty or null list gives 1.
        /// </summary>
        public static int YeniNo(List<KirpmaCercevesi> l)
        {
            int n = 1;
            while (Bul(l, n) != null) n++;
            return n;
        }

        /// <summary>
        /// Linear search that returns the first frame with the given number, or null for a null
        /// list or no match.
        /// </summary>
        public static KirpmaCercevesi Bul(List<KirpmaCercevesi> l, int no)
        {
            if (l == null) return null;
            foreach (KirpmaCercevesi c in l) if (c.No == no) return c;
            return null;
        }

        /// <summary>
        /// Decides a photo's role by majority vote over every page, in any item, that refers to
        /// photo dosya. Any role other than "on" or "arka", including null, counts as "sayfa". Ties
        /// prefer "on" over "arka" over "sayfa".
        /// </summary>
        public static string FotoRolu(TaramaIcerigi ic, int dosya)
        {
            int on = 0, arka = 0, sayfa = 0;
            if (ic != null && ic.Ogeler != null)
                foreach (TaramaOgesi og in ic.Ogeler)
                {
                    if (og.Sayfalar == null) continue;
                    foreach (TaramaSayfasi s in og.Sayfalar)
                    {
                        if (s.Dosya != dosya) continue;
                        if (s.Rol == "on") on++; else if (s.Rol == "arka") arka++; else sayfa++;
                    }
                }
            // With no referring pages, the index parity decides: photo 0 is "on", photo 1 is
            // "arka", photo 2 is "on", and so on.
            if (on + arka + sayfa == 0) return dosya % 2 == 0 ? "on" : "arka";
            if (on >= arka && on >= sayfa) return "on";
            return arka >= sayfa ? "arka" : "sayfa";
        }

        // Secim kaydindan taslak olusturur. Kosesi olmayan secim icin
        // cerceve olarak tam fotograf verilir.
        public static KirpmaTaslagi Oku(TaramaIcerigi ic, Size[] boylar)
        {
            // Photo indices in the record are checked against boylar.Length, so boylar must hold
            // one size per photo in photo order.
            if (ic == null) throw new ArgumentNullException("ic");
            if (boylar == null) throw new ArgumentNullException("boylar");
            int n = boylar.Length;
            KirpmaTaslagi t = new KirpmaTaslagi();
            // The sizes are cloned, so later changes to the caller's array do not reach the draft.
            t.Boylar = (Size[])boylar.Clone();
            t.Cerceveler = new List<KirpmaCercevesi>[n];
            for (int k = 0; k < n; k++) t.Cerceveler[k] = new List<KirpmaCercevesi>();
            if (ic.Ogeler == null) return t;
            // Each non-"belge" item with at least one checked, in-range page takes the next
            // number. All its frames, on every photo, share that number, which is how a card's two
            // sides are matched again in Bastan and Koruma.
            int no = 0;
            for (int oi = 0; oi < ic.Ogeler.Count; oi++)
            {
                TaramaOgesi og = ic.Ogeler[oi];
                if (og.Tur == "belge" || og.Sayfalar == null) continue;
                bool secili = false;
                foreach (TaramaSayfasi s in og.Sayfalar)
                    if (s.Isaretli && s.Dosya >= 0 && s.Dosya < n) secili = true;
                if (!secili) continue;
                no++;
                for (int si = 0; si < og.Sayfalar.Count; si++)
                {
                    TaramaSayfasi s = og.Sayfalar[si];
                    if (!s.Isaretli || s.Dosya < 0 || s.Dosya >= n) continue;
                    List<KirpmaCercevesi> l = t.Cerceveler[s.Dosya];
                    // If the item's number is already used on this photo, the frame falls back to
                    // the smallest free number there.
                    int yn = Bul(l, no) != null ? YeniNo(l) : no;
                    // Only "kimlik" items keep their type. Every other card type becomes
                    // "serbest".
                    l.Add(Cerceve(s, yn, og.Tur == "kimlik" ? "kimlik" : "serbest", boylar[s.Dosya], oi, si));
                }
            }
            // "belge" pages are read in a second pass, so their numbers come after the card
            // numbers on each photo. Each page gets its own free number.
            for (int oi = 0; oi < ic.Ogeler.Count; oi++)
            {
                TaramaOgesi og = ic.Ogeler[oi];
                if (og.Tur != "belge" || og.Sayfalar == null) continue;
                for (int si = 0; si < og.Sayfalar.Count; si++)
                {
                    TaramaSayfasi s = og.Sayfalar[si];
                    if (!s.Isaretli || s.Dosya < 0 || s.Dosya >= n) continue;
                    t.Cerceveler[s.Dosya].Add(Cerceve(s, YeniNo(t.Cerceveler[s.Dosya]),
                        "serbest", boylar[s.Dosya], oi, si));
                }
            }
            // Records the source (item, page) of every frame that is not a plain whole-photo
            // frame. Koruma treats these as pages that had a real crop when loaded, and drops them
            // if the frame was deleted.
            t.Yuklenen = new List<int[]>();
            for (int d = 0; d < n; d++)
                foreach (KirpmaCercevesi c in t.Cerceveler[d])
                    if (!TamMi(c, boylar[d]))
                        t.Yuklenen.Add(new int[] { c.KaynakOge, c.KaynakSayfa });
            return t;
        }

        private static KirpmaCercevesi Cerceve(TaramaSayfasi sy, int no, string tur, Size boy, int oge, int sayfa)
        {
            KirpmaCercevesi c = new KirpmaCercevesi();
            c.No = no;
            c.Tur = tur;
            c.Dondur = sy.Dondur;
            c.KaynakOge = oge;
            c.KaynakSayfa = sayfa;
            // With missing corners, or any count other than 8 values, the frame covers the whole
            // photo and is not skewed.
            if (sy.Koseler == null || sy.Koseler.Length != 8)
            {
                c.P = Tam(boy);
                c.Egik = false;
                return c;
            }
            c.P = new PointF[4];
            // Koseler holds x0, y0, x1, y1, … in corner order.
            for (int i = 0; i < 4; i++)
                c.P[i] = new PointF((float)sy.Koseler[i * 2], (float)sy.Koseler[i * 2 + 1]);
            // Egik marks any quad that fails DikMi. TamMi never treats such a frame as the whole
            // photo.
            c.Egik = !DikMi(c.P);
            return c;
        }

        // [on, arka]; arkasiz fotograf tek bir sayfa olarak kalir.
        public static List<int[]> Esler(TaramaIcerigi ic, int fotoSayisi)
        {
            List<int[]> e = new List<int[]>();
            // Pairs photos 0–1, 2–3 and so on. With an odd count, the last photo is paired with
            // -1. Example: 3 photos with no role votes give [0,1] and [2,-1].
            for (int d = 0; d < fotoSayisi; d += 2)
            {
                int a = d + 1 < fotoSayisi ? d + 1 : -1;
                // Swaps a pair only when the first photo votes "arka" and the second votes "on",
                // so the front always comes first. Example: photo 0 "arka" and photo 1 "on" give
                // [1,0].
                if (a >= 0 && FotoRolu(ic, d) == "arka" && FotoRolu(ic, a) == "on")
                    e.Add(new int[] { a, d });
                else
                    e.Add(new int[] { d, a });
            }
            return e;
        }

        // Fotograftaki kimlik cercevelerinden mm/px olcek ortalamasi; kimlik yoksa 0.
        public static double Olcek(KirpmaTaslagi t, int dosya)
        {
            // An out-of-range index such as -1 for a missing partner photo returns 0. Callers
            // treat 0 as no scale.
            if (dosya < 0 || dosya >= t.Cerceveler.Length) return 0;
            double toplam = 0;
            int say = 0;
            foreach (KirpmaCercevesi c in t.Cerceveler[dosya])
            {
                if (c.Tur != "kimlik") continue;
                PointF m; double w, h, ac;
                Olcu(c.P, out m, out w, out h, out ac);
                // Frames under 4 px wide are skipped, which keeps tiny frames from producing huge
                // scales.
                if (w < 4) continue;
                // The width measured along the p0–p1 edge is taken as the 85.6 mm side. Example:
                // w=428 px gives 0.2 mm/px, and results from several frames are averaged.
                toplam += KimlikG / w;
                say++;
            }
            return say > 0 ? toplam / say : 0;
        }

        /// <summary>
        /// Converts a frame to card size in mm as [long side, short side], rounded to 0.1. It
        /// returns null without a positive scale, or when the frame is outside the card range and
        /// should become a page instead.
        /// </summary>
        public static double[] KartBoyutu(KirpmaCercevesi c, double olcek)
        {
            if (c == null || olcek <= 0) return null;
            PointF m; double w, h, ac;
            Olcu(c.P, out m, out w, out h, out ac);
            double en = Math.Max(w, h) * olcek, boy = Math.Min(w, h) * olcek;
            // Example: 428 × 270 px at 0.2 mm/px gives 85.6 × 54.0 and is accepted. A short side
            // under 20 mm, or a long side over 300 mm, returns null.
            if (boy < 20 || en > 300) return null;
            return new double[] { Math.Round(en, 1), Math.Round(boy, 1) };
        }

        /// <summary>
        /// Any checked, non-null page anywhere in the record selects the Koruma path in Ogeler.
        /// Otherwise items are rebuilt by Bastan.
        /// </summary>
        public static bool KorunurMu(TaramaIcerigi ic)
        {
            if (ic == null || ic.Ogeler == null) return false;
            foreach (TaramaOgesi og in ic.Ogeler)
                if (og != null && og.Sayfalar != null)
                    foreach (TaramaSayfasi s in og.Sayfalar)
                        if (s != null && s.Isaretli) return true;
            return false;
        }

        public static List<TaramaOgesi> Ogeler(KirpmaTaslagi t, TaramaIcerigi ic)
        {
            List<int> og; List<int[]> sy;
            return Ogeler(t, ic, out og, out sy);
        }

        // Secim kaydi ve koruma kopyasi ayni sonuca gider.
        public static List<TaramaOgesi> Ogeler(KirpmaTaslagi t, TaramaIcerigi ic, out List<int> ogeKaynagi, out List<int[]> sayfaKaynagi)
        {
            if (t == null) throw new ArgumentNullException("t");
            if (KorunurMu(ic))
                return new Koruma(t, ic).Sonuc(out ogeKaynagi, out sayfaKaynagi);
            // Items rebuilt from scratch have no source, so every entry is -1.
            List<TaramaOgesi> bastan = Bastan(t, ic);
            ogeKaynagi = new List<int>();
            sayfaKaynagi = new List<int[]>();
            foreach (TaramaOgesi ogb in bastan)
            {
                ogeKaynagi.Add(-1);
                sayfaKaynagi.Add(Eksiler(ogb.Sayfalar.Count));
            }
            return bastan;
        }

        /// <summary>
        /// Array of n entries, all -1, meaning no source page.
        /// </summary>
        private static int[] Eksiler(int n)
        {
            int[] d = new int[n];
            for (int i = 0; i < n; i++) d[i] = -1;
            return d;
        }

        /// <summary>
        /// Packs the item index into the high 32 bits and the page index into the low 32 bits. The
        /// uint cast keeps page -1 from sign-extending over the item bits. Example: (3, -1) gives
        /// 3&lt;&lt;32 | 0xFFFFFFFF. Koruma.Yerine recovers the item with a &gt;&gt; 32.
        /// </summary>
        private static long Anahtar(int oge, int sayfa) { return ((long)oge << 32) | (uint)sayfa; }

        /// <summary>
        /// Tries the shortened root first, then "root 2", "root 3" and so on until a name is not in
        /// adlar. The chosen name is added to adlar, so later calls sharing the set never repeat
        /// it.
        /// </summary>
        private static string EssizAd(string kok, HashSet<string> adlar)
        {
            string ad = Kisalt(kok, CekIstegi.OgeAdEnCok);
            int i = 2;
            while (adlar.Contains(ad)) ad = Sirali(kok, i++);
            adlar.Add(ad);
            return ad;
        }

        // Baski dizisi ve otomatik sablon bu sayiyla hizalanir.
        public static int BaskiNoSayisi(IList<TaramaOgesi> ogeler)
        {
            int n = 0;
            if (ogeler == null) return 0;
            foreach (TaramaOgesi o in ogeler)
            {
                if (o == null) continue;
                if (o.Tur != "belge") n++;
                else if (o.Sayfalar != null)
                    foreach (TaramaSayfasi s in o.Sayfalar)
                        if (s != null && s.Isaretli) n++;
            }
            return n;
        }

        // Eski baski sirasindan yeni baski sirasina esleme; yerlesimi tasimada kullanilir.
        public static Dictionary<int, int> NoEslemesi(TaramaIcerigi eski, IList<TaramaOgesi> yeni,
            IList<int> ogeKaynagi, IList<int[]> sayfaKaynagi)
        {
            // Old slot numbers, keyed by (item, -1) for cards and (item, page) for checked
            // document pages, in BaskiNoSayisi order.
            Dictionary<long, int> onceki = new Dictionary<long, int>();
            int sira = 0;
            if (eski != null && eski.Ogeler != null)
                for (int o = 0; o < eski.Ogeler.Count; o++)
                {
                    TaramaOgesi og = eski.Ogeler[o];
                    if (og == null) continue;
                    if (og.Tur != "belge") { onceki[Anahtar(o, -1)] = sira++; continue; }
                    if (og.Sayfalar == null) continue;
                    for (int s = 0; s < og.Sayfalar.Count; s++)
                        if (og.Sayfalar[s] != null && og.Sayfalar[s].Isaretli) onceki[Anahtar(o, s)] = sira++;
                }
            Dictionary<int, int> esleme = new Dictionary<int, int>();
            sira = 0;
            // The new list is walked in the same slot order. A new slot is linked to an old one
            // only when its item and page trace back through the source lists. New slots without a
            // source still advance sira but get no entry.
            for (int i = 0; yeni != null && i < yeni.Count; i++)
            {
                TaramaOgesi og = yeni[i];
                if (og == null) continue;
                int oi = ogeKaynagi != null && i < ogeKaynagi.Count ? ogeKaynagi[i] : -1;
                if (og.Tur != "belge")
                {
                    int once;
                    if (oi >= 0 && onceki.TryGetValue(Anahtar(oi, -1), out once)) esleme[once] = sira;
                    sira++;
                    continue;
                }
                int[] sn = sayfaKaynagi != null && i < sayfaKaynagi.Count ? sayfaKaynagi[i] : null;
                for (int s = 0; og.Sayfalar != null && s < og.Sayfalar.Count; s++)
                {
                    if (og.Sayfalar[s] == null || !og.Sayfalar[s].Isaretli) continue;
                    // Pages added after the first into a filled placeholder carry -1, so only the
                    // first one inherits the old slot.
                    int kaynakSayfa = sn != null && s < sn.Length ? sn[s] : -1;
                    int once;
                    if (oi >= 0 && kaynakSayfa >= 0 && onceki.TryGetValue(Anahtar(oi, kaynakSayfa), out once))
                        esleme[once] = sira;
                    sira++;
                }
            }
            return esleme;
        }

        // Bosluk/sira degisse de ve baskilara ayrilsa da ayni nesne ayni yuvaya gider.
        public static Sablon YerlesimiTasi(Sablon s, IDictionary<int, int> esleme,
            int eskiSayi, ICollection<int> eskiCikan, int yeniSayi, ICollection<int> yeniCikan)
        {
            if (s == null) return null;
            List<int> eskiIndis = new List<int>();
            List<int> yeniIndis = new List<int>();
            // Example: eskiSayi 4 with eskiCikan {1} gives eskiIndis [0, 2, 3], so a face with Oge
            // 1 refers to old slot 2.
            for (int i = 0; i < eskiSayi; i++)
                if (eskiCikan == null || !eskiCikan.Contains(i)) eskiIndis.Add(i);
            for (int i = 0; i < yeniSayi; i++)
                if (yeniCikan == null || !yeniCikan.Contains(i)) yeniIndis.Add(i);
            Sablon yeni = new Sablon();
            yeni.V = s.V;
            yeni.Yerlesim = s.Yerlesim;
            // Slots are copied as list elements only. Faces are rebuilt below with their new
            // index.
            if (s.Yuvalar != null) yeni.Yuvalar.AddRange(s.Yuvalar);
            if (s.Yuzler == null) return yeni;
            foreach (SablonYuzu y in s.Yuzler)
            {
                // Faces with an out-of-range index, with no mapping, or whose new slot is excluded
                // are dropped from the copy.
                if (y == null || y.Oge < 0 || y.Oge >= eskiIndis.Count || esleme == null) continue;
                int once;
                if (!esleme.TryGetValue(eskiIndis[y.Oge], out once)) continue;
                int son = yeniIndis.IndexOf(once);
                if (son < 0) continue;
                SablonYuzu kopya = new SablonYuzu();
                kopya.Oge = son;
                kopya.Yuz = y.Yuz;
                kopya.Sayfa = y.Sayfa;
                kopya.X = y.X;
                kopya.Y = y.Y;
                kopya.Olcek = y.Olcek;
                kopya.Aci = y.Aci;
                yeni.Yuzler.Add(kopya);
            }
            return yeni;
        }

        /// <summary>
        /// Rebuilds items per photo pair. Frames with the same number on both photos form one card.
        /// A card is "kimlik" if either side is "kimlik", "kart" if KartBoyutu accepts it, and
        /// otherwise each frame becomes a "sayfa" page of its own photo. Cards come first, in pair
        /// order and then number order, followed by document chunks.
        /// </summary>
        private static List<TaramaOgesi> Bastan(KirpmaTaslagi t, TaramaIcerigi ic)
        {
            int n = t.Cerceveler.Length;
            List<TaramaOgesi> kartlar = new List<TaramaOgesi>();
            List<TaramaSayfasi>[] kalanlar = new List<TaramaSayfasi>[n];
            for (int i = 0; i < n; i++) kalanlar[i] = new List<TaramaSayfasi>();

            foreach (int[] es in Esler(ic, n))
            {
                int on = es[0], arka = es[1];
                double olcek = Olcek(t, on);
                // The back photo's scale is used when the front has no usable "kimlik" frame. For
                // a single photo (arka = -1), Olcek returns 0.
                if (olcek <= 0) olcek = Olcek(t, arka);
                SortedSet<int> nolar = new SortedSet<int>();
                foreach (KirpmaCercevesi c in t.Cerceveler[on]) nolar.Add(c.No);
                if (arka >= 0) foreach (KirpmaCercevesi c in t.Cerceveler[arka]) nolar.Add(c.No);
                foreach (int no in nolar)
                {
                    KirpmaCercevesi ce1 = Bul(t.Cerceveler[on], no);
                    KirpmaCercevesi ce2 = arka >= 0 ? Bul(t.Cerceveler[arka], no) : null;
                    bool kimlik = (ce1 != null && ce1.Tur == "kimlik") ||
                                  (ce2 != null && ce2.Tur == "kimlik");
                    // Card size comes from the front frame when present, otherwise from the back.
                    double[] boy = kimlik ? null : KartBoyutu(ce1 ?? ce2, olcek);
                    if (kimlik || boy != null)
                    {
                        TaramaOgesi og = new TaramaOgesi();
                        og.Tur = kimlik ? "kimlik" : "kart";
                        og.KartBoyut = boy;
                        og.Sayfalar = new List<TaramaSayfasi>();
                        if (ce1 != null) og.Sayfalar.Add(Sayfa(ce1, on, "on", t.Boylar[on]));
                        if (ce2 != null) og.Sayfalar.Add(Sayfa(ce2, arka, "arka", t.Boylar[arka]));
                        kartlar.Add(og);
                    }
                    else
                    {
                        if (ce1 != null) kalanlar[on].Add(Sayfa(ce1, on, "sayfa", t.Boylar[on]));
                        if (ce2 != null) kalanlar[arka].Add(Sayfa(ce2, arka, "sayfa", t.Boylar[arka]));
                    }
                }
            }
            // A photo with no frames at all still gets one whole-photo page, so it is printed.
            for (int d = 0; d < n; d++)
                if (t.Cerceveler[d].Count == 0)
                    kalanlar[d].Add(new TaramaSayfasi { Dosya = d, Rol = "sayfa",
                        Koseler = null, Dondur = 0, Isaretli = true });

            List<TaramaOgesi> ogeler = new List<TaramaOgesi>();
            // Name roots come from the first named item of each type in the record, with any
            // trailing number removed. "kimlik" and "kart" items are numbered separately, starting
            // at 1.
            string kimlikKok = IlkAd(ic, "kimlik", "Kimlik kartı");
            string kartKok = IlkAd(ic, "kart", "Kart");
            string belgeKok = IlkAd(ic, "belge", "Belge");
            int k = 0, g = 0;
            foreach (TaramaOgesi og in kartlar)
            {
                og.Ad = Sirali(og.Tur == "kimlik" ? kimlikKok : kartKok,
                    og.Tur == "kimlik" ? ++k : ++g);
                ogeler.Add(og);
            }
            List<TaramaSayfasi> kalan = new List<TaramaSayfasi>();
            // Leftover pages are gathered in photo order, then split into "belge" items of at most
            // SayfaEnCok pages.
            for (int d = 0; d < n; d++) kalan.AddRange(kalanlar[d]);
            string belgeBoyut = IlkBelgeBoyutu(ic);
            for (int i = 0, b = 0; i < kalan.Count; i += SayfaEnCok)
            {
                TaramaOgesi og = new TaramaOgesi();
                og.Tur = "belge";
                og.Ad = Sirali(belgeKok, ++b);
                og.BelgeBoyut = belgeBoyut;
                og.Sayfalar = kalan.GetRange(i, Math.Min(SayfaEnCok, kalan.Count - i));
                ogeler.Add(og);
            }
            return ogeler;
        }

        public static string YeniTur(TaramaIcerigi ic, List<TaramaOgesi> ogeler)
        {
            // The record type survives only when the result is a single item whose type matches a
            // "kimlik" or "belge" record. Anything else becomes "dosya".
            if (ic != null && ogeler != null && ogeler.Count == 1 &&
                (ic.Tur == "kimlik" || ic.Tur == "belge") && ogeler[0].Tur == ic.Tur)
                return ic.Tur;
            return "dosya";
        }

        /// <summary>
        /// Warns only about photos that would now be printed whole (checked page with null Koseler)
        /// but were not printed whole before. Photo numbers are shown 1-based. Example: new whole
        /// pages on photos 0 and 2 list "1, 3". Returns null when nothing is new.
        /// </summary>
        public static string ButunUyarisi(TaramaIcerigi eski, IList<TaramaOgesi> yeni)
        {
            HashSet<int> once = new HashSet<int>();
            if (eski != null && eski.Ogeler != null)
                foreach (TaramaOgesi og in eski.Ogeler)
                    if (og != null && og.Sayfalar != null)
                        foreach (TaramaSayfasi s in og.Sayfalar)
                            if (s != null && s.Isaretli && s.Koseler == null) once.Add(s.Dosya);
            SortedSet<int> sonra = new SortedSet<int>();
            if (yeni != null)
                foreach (TaramaOgesi og in yeni)
                    if (og != null && og.Sayfalar != null)
                        foreach (TaramaSayfasi s in og.Sayfalar)
                            if (s != null && s.Isaretli && s.Koseler == null && !once.Contains(s.Dosya)) sonra.Add(s.Dosya);
            if (sonra.Count == 0) return null;
            List<string> nolar = new List<string>();
            foreach (int d in sonra) nolar.Add((d + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
            return "Kesilmeyen fotoğraf olduğu gibi basılır: Fotoğraf " + string.Join(", ", nolar.ToArray()) + ".";
        }

        /// <summary>
        /// Returns null when the item count is between 1 and OgeEnCok. Otherwise returns the
        /// message to show.
        /// </summary>
        public static string SinirHatasi(List<TaramaOgesi> ogeler)
        {
            if (ogeler == null || ogeler.Count == 0) return "Kırpılacak bir şey yok.";
            if (ogeler.Count > OgeEnCok)
                return "En çok " + OgeEnCok + " belge olabilir. Bazı çerçeveleri silin.";
            return null;
        }

        /// <summary>
        /// Converts a frame into a checked page. The frame's rotation is copied, and a whole-photo
        /// frame is stored with null corners.
        /// </summary>
        private static TaramaSayfasi Sayfa(KirpmaCercevesi c, int dosya, string rol, Size boy)
        {
            TaramaSayfasi s = new TaramaSayfasi();
            s.Dosya = dosya;
            s.Rol = rol;
            s.Dondur = c.Dondur;
            s.Isaretli = true;
            if (TamMi(c, boy))
            {
                s.Koseler = null;
                return s;
            }
            double ecx = Math.Min(KoseEnCok, boy.Width), ecy = Math.Min(KoseEnCok, boy.Height);
            s.Koseler = new double[8];
            for (int i = 0; i < 4; i++)
            {
                double x = c.P[i].X, y = c.P[i].Y;
                // Fotografin disina tasan koseler genis bir aralikta korunur,
                // icteki koseler fotograf sinirlarina sikistirilir.
                double a = x, b = y;
                double tasma = 1800d;
                // A corner more than 2 px outside the photo counts as outside. Within that margin,
                // it is clamped to the photo.
                bool dis = x < -2 || y < -2 || x > boy.Width + 2 || y > boy.Height + 2;
                if (dis)
                {
                    // Example on a 4000 × 3000 photo: (4100, 5) is outside and kept as is. (6000,
                    // -2500) is clamped to (5400, -1800).
                    a = Math.Max(-tasma, Math.Min(KoseEnCok + tasma, a));
                    b = Math.Max(-tasma, Math.Min(KoseEnCok + tasma, b));
                }
                else
                {
                    // Example on the same photo: (-1.5, 10) becomes (0, 10). (3700, 100) becomes
                    // (3600, 100), because the cap is min(3600, width).
                    a = Math.Max(0, Math.Min(ecx, a));
                    b = Math.Max(0, Math.Min(ecy, b));
                }

                // Stored to 0.1 px, with halves rounded away from zero.
                s.Koseler[i * 2] = Math.Round(a, 1, MidpointRounding.AwayFromZero);
                s.Koseler[i * 2 + 1] = Math.Round(b, 1, MidpointRounding.AwayFromZero);
            }
            return s;
        }

        /// <summary>
        /// A frame counts as the whole photo only when it is not skewed and each corner lies within
        /// 0.75 px of the matching Tam corner, in the same order.
        /// </summary>
        private static bool TamMi(KirpmaCercevesi c, Size boy)
        {
            if (c.Egik || c.P == null) return false;
            PointF[] t = Tam(boy);
            for (int i = 0; i < 4; i++)
                if (Uz(c.P[i], t[i]) > 0.75) return false;
            return true;
        }

        /// <summary>
        /// Returns the root of the first non-blank name among items of this type, or the given
        /// default.
        /// </summary>
        private static string IlkAd(TaramaIcerigi ic, string tur, string varsayilan)
        {
            if (ic != null && ic.Ogeler != null)
                foreach (TaramaOgesi og in ic.Ogeler)
                    if (og.Tur == tur && !string.IsNullOrWhiteSpace(og.Ad)) return AdKoku(og.Ad);
            return varsayilan;
        }

        // "Kart 03" veya "Kart 12 2" gelirse sonek yenidan takilsin diye parcalanir.
        private static string AdKoku(string ad)
        {
            // Only one trailing number is removed. "Kart 12 2" gives "Kart 12". NumberStyles.None
            // accepts digits only, so "Kart -3" stays whole.
            string a = ad.Trim();
            int k = a.LastIndexOf(' ');
            int s;
            if (k > 0 && int.TryParse(a.Substring(k + 1),
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out s))
                a = a.Substring(0, k).TrimEnd();
            // The fallback returns the untrimmed original name.
            return a.Length > 0 ? a : ad;
        }

        /// <summary>
        /// Number 1 (or less) gives the root alone, so "Kart", then "Kart 2". The root is shortened
        /// first, so root plus suffix stays within OgeAdEnCok characters.
        /// </summary>
        private static string Sirali(string kok, int i)
        {
            if (i <= 1) return Kisalt(kok, CekIstegi.OgeAdEnCok);
            string son = " " + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return Kisalt(kok, CekIstegi.OgeAdEnCok - son.Length) + son;
        }

        /// <summary>
        /// Cuts to at most en chars, steps back one char if the cut would split a surrogate pair,
        /// and trims trailing spaces.
        /// </summary>
        private static string Kisalt(string s, int en)
        {
            if (s.Length <= en) return s;
            int n = en;
            if (n > 0 && char.IsHighSurrogate(s[n - 1])) n--;
            return s.Substring(0, n).TrimEnd();
        }

        /// <summary>
        /// Document items built by Bastan all take the first non-empty BelgeBoyut from a record
        /// "belge" item, or "tam".
        /// </summary>
        private static string IlkBelgeBoyutu(TaramaIcerigi ic)
        {
            if (ic != null && ic.Ogeler != null)
                foreach (TaramaOgesi og in ic.Ogeler)
                    if (og.Tur == "belge" && !string.IsNullOrEmpty(og.BelgeBoyut))
                        return og.BelgeBoyut;
            return "tam";
        }

        // Onceki secim kaydini koruyarak cerceveleri eski ogelere yerlestirir.
        private sealed class Koruma
        {
            /// <summary>
            /// Shared state for the constructor's matching passes and for Sonuc. Frames are tracked
            /// by reference in the dictionaries below.
            /// </summary>
            private readonly KirpmaTaslagi t;
            private readonly TaramaIcerigi ic;
            private readonly List<TaramaOgesi> eski;
            private readonly int n;
            /// <summary>
            /// kesik[d] is true when photo d now has at least one frame. Old pages on such photos
            /// are kept only where a frame still backs them.
            /// </summary>
            private readonly bool[] kesik;
            /// <summary>
            /// arka[d] marks the second photo of a pair. esi[d] is the pair partner, or -1.
            /// </summary>
            private readonly bool[] arka;
            private readonly int[] esi;
            // Secim kaydindaki sayfadan gelen cerceve
            private readonly Dictionary<long, KirpmaCercevesi> kaynakli =
                new Dictionary<long, KirpmaCercevesi>();
            /// <summary>
            /// Frames that kept a valid, unique source page. Only these can anchor the first
            /// EksikYuz pass.
            /// </summary>
            private readonly HashSet<KirpmaCercevesi> kayittan = new HashSet<KirpmaCercevesi>();
            private readonly Dictionary<KirpmaCercevesi, int> fotosu = new Dictionary<KirpmaCercevesi, int>();
            /// <summary>
            /// Old item index assigned to each frame. A frame absent here is still unplaced.
            /// </summary>
            private readonly Dictionary<KirpmaCercevesi, int> ogesi = new Dictionary<KirpmaCercevesi, int>();
            private readonly List<KirpmaCercevesi> yeniler = new List<KirpmaCercevesi>();
            /// <summary>
            /// Keys of record pages that had a real crop when loaded. Without Yuklenen, every page
            /// that still has a frame is treated this way.
            /// </summary>
            private readonly HashSet<long> yuklenen = new HashSet<long>();
            /// <summary>
            /// Per photo, the keys of record pages that have no frame now and were not cropped at
            /// load. Unplaced frames can take their place.
            /// </summary>
            private readonly Dictionary<int, List<long>> yerTutan = new Dictionary<int, List<long>>();
            /// <summary>
            /// Frames filling each placeholder key, in fill order.
            /// </summary>
            private readonly Dictionary<long, List<KirpmaCercevesi>> yerine = new Dictionary<long, List<KirpmaCercevesi>>();
            /// <summary>
            /// Frames added to an old card item as its missing other side.
            /// </summary>
            private readonly Dictionary<int, List<KirpmaCercevesi>> ekYuz =
                new Dictionary<int, List<KirpmaCercevesi>>();

            public Koruma(KirpmaTaslagi t, TaramaIcerigi ic)
            {
                this.t = t;
                this.ic = ic;
                this.eski = ic.Ogeler;
                n = t.Cerceveler.Length;
                kesik = new bool[n];
                arka = new bool[n];
                esi = new int[n];
                for (int d = 0; d < n; d++)
                    foreach (KirpmaCercevesi c in t.Cerceveler[d])
                    {
                        kesik[d] = true;
                        fotosu[c] = d;
                        long a = Anahtar(c.KaynakOge, c.KaynakSayfa);
                        // Only the first frame for a source key keeps it. A second frame claiming
                        // the same page joins yeniler as an unplaced frame.
                        if (KaynakGecerli(c, d) && !kaynakli.ContainsKey(a))
                        {
                            kaynakli[a] = c;
                            kayittan.Add(c);
                            ogesi[c] = c.KaynakOge;
                        }
                        else
                            yeniler.Add(c);
                    }
                if (t.Yuklenen != null)
                {
                    foreach (int[] x in t.Yuklenen)
                        if (x != null && x.Length == 2) yuklenen.Add(Anahtar(x[0], x[1]));
                }
                else
                    foreach (long a in kaynakli.Keys) yuklenen.Add(a);
                for (int o = 0; o < eski.Count; o++)
                {
                    if (eski[o] == null || eski[o].Sayfalar == null) continue;
                    for (int s = 0; s < eski[o].Sayfalar.Count; s++)
                    {
                        TaramaSayfasi sy = eski[o].Sayfalar[s];
                        long a = Anahtar(o, s);
                        if (sy == null || sy.Dosya < 0 || sy.Dosya >= n) continue;
                        // Pages that still have a frame, or whose crop was deleted, never become
                        // placeholders.
                        if (kaynakli.ContainsKey(a) || yuklenen.Contains(a)) continue;
                        List<long> l;
                        if (!yerTutan.TryGetValue(sy.Dosya, out l))
                        {
                            l = new List<long>();
                            yerTutan[sy.Dosya] = l;
                        }
                        l.Add(a);
                    }
                }
                for (int d = 0; d < n; d++) esi[d] = -1;
                foreach (int[] es in KirpmaVeri.Esler(ic, n))
                    if (es[1] >= 0)
                    {
                        esi[es[0]] = es[1];
                        esi[es[1]] = es[0];
                        arka[es[1]] = true;
                    }
                // Once kayittan gelen esi olan kartlara eksik yuz eklenir,
                // sonra yer tutanlar doldurulur, en son kalan yuzler eslenir.
                foreach (KirpmaCercevesi c in yeniler) EksikYuz(c, true);
                foreach (KirpmaCercevesi c in yeniler) Yerine(c);
                foreach (KirpmaCercevesi c in yeniler) EksikYuz(c, false);
            }

            /// <summary>
            /// A source is valid only if the item and page indices are still in range and that page
            /// still refers to the frame's photo d.
            /// </summary>
            private bool KaynakGecerli(KirpmaCercevesi c, int d)
            {
                int og = c.KaynakOge, s = c.KaynakSayfa;
                if (og < 0 || og >= eski.Count || eski[og] == null || eski[og].Sayfalar == null)
                    return false;
                if (s < 0 || s >= eski[og].Sayfalar.Count || eski[og].Sayfalar[s] == null)
                    return false;
                return eski[og].Sayfalar[s].Dosya == d;
            }

            private bool KartMi(int oi) {
                return eski[oi].Tur == "kimlik" || eski[oi].Tur == "kart";
            }

            /// <summary>
            /// Linear scan: true when some frame already assigned to item oi lies on photo d. This
            /// keeps a card from getting two sides on one photo.
            /// </summary>
            private bool FotodaVar(int oi, int d)
            {
                foreach (KeyValuePair<KirpmaCercevesi, int> p in ogesi)
                    if (p.Value == oi && fotosu[p.Key] == d) return true;
                return false;
            }

            // Esi fotograftaki ayni numarali cercevenin kartina eksik yuz olarak eklenir.
            private void EksikYuz(KirpmaCercevesi c, bool yalnizKayittan)
            {
                if (ogesi.ContainsKey(c)) return;
                int d = fotosu[c], es = esi[d];
                if (es < 0) return;
                KirpmaCercevesi ec = KirpmaVeri.Bul(t.Cerceveler[es], c.No);
                int oi;
                if (ec == null || !ogesi.TryGetValue(ec, out oi)
                    || (yalnizKayittan && !kayittan.Contains(ec))) return;
                if (!KartMi(oi) || FotodaVar(oi, d)) return;
                List<KirpmaCercevesi> l;
                if (!ekYuz.TryGetValue(oi, out l)) { l = new List<KirpmaCercevesi>(); ekYuz[oi] = l; }
                l.Add(c);
                ogesi[c] = oi;
            }

            /// <summary>
            /// Tries the placeholders on c's photo in record order. "kimlik" frames skip "belge"
            /// pages, and a card page already filled is skipped.
            /// </summary>
            private void Yerine(KirpmaCercevesi c)
            {
                if (ogesi.ContainsKey(c)) return;
                List<long> l;
                if (!yerTutan.TryGetValue(fotosu[c], out l)) return;
                foreach (long a in l)
                {
                    int oi = (int)(a >> 32);
                    TaramaOgesi og = eski[oi];
                    if (c.Tur == "kimlik" && og.Tur == "belge") continue;
                    List<KirpmaCercevesi> sirali;
                    // Belge sayfasinin yerine birden cok cerceve girebilir,
                    // kart yuzunun yerine yalniz bir cerceve.
                    if (yerine.TryGetValue(a, out sirali) && og.Tur != "belge") continue;
                    if (sirali == null) { sirali = new List<KirpmaCercevesi>(); yerine[a] = sirali; }
                    sirali.Add(c);
                    ogesi[c] = oi;
                    return;
                }
            }

            /// <summary>
            /// First still-unplaced frame with number no on photo d.
            /// </summary>
            private KirpmaCercevesi Kalan(int d, int no)
            {
                foreach (KirpmaCercevesi c in t.Cerceveler[d])
                    if (c.No == no && !ogesi.ContainsKey(c)) return c;
                return null;
            }

            /// <summary>
            /// Checked whole-photo copy of a page that keeps its photo, role and rotation.
            /// </summary>
            private static TaramaSayfasi Butun(TaramaSayfasi sy)
            {
                return new TaramaSayfasi { Dosya = sy.Dosya, Rol = sy.Rol, Dondur = sy.Dondur,
                    Koseler = null, Isaretli = true };
            }

            /// <summary>
            /// Full copy that clones the corner array, so the result shares no array with the
            /// record.
            /// </summary>
            private static TaramaSayfasi Kopya(TaramaSayfasi sy)
            {
                return new TaramaSayfasi { Dosya = sy.Dosya, Rol = sy.Rol, Dondur = sy.Dondur,
                    Isaretli = sy.Isaretli, Koseler = sy.Koseler != null ? (double[])sy.Koseler.Clone() : null };
            }

            public List<TaramaOgesi> Sonuc(out List<int> ogeKaynagi, out List<int[]> sayfaKaynagi)
            {
                List<TaramaOgesi> yeniDizi = new List<TaramaOgesi>();
                ogeKaynagi = new List<int>();
                sayfaKaynagi = new List<int[]>();
                List<TaramaSayfasi> tasan = new List<TaramaSayfasi>();
                // Rebuilds each old item in record order. Each page keeps its frame, is dropped,
                // is replaced by placeholder frames, or is kept as is.
                for (int oi = 0; oi < eski.Count; oi++)
                {
                    TaramaOgesi og = eski[oi];
                    if (og == null || og.Sayfalar == null) continue;
                    List<TaramaSayfasi> sayfalar = new List<TaramaSayfasi>();
                    List<int> kaynak = new List<int>();
                    for (int s = 0; s < og.Sayfalar.Count; s++)
                    {
                        TaramaSayfasi sy = og.Sayfalar[s];
                        if (sy == null || sy.Dosya < 0 || sy.Dosya >= n) continue;
                        int d = sy.Dosya;
                        long a = Anahtar(oi, s);
                        KirpmaCercevesi c;
                        if (kaynakli.TryGetValue(a, out c))
                        {
                            sayfalar.Add(KirpmaVeri.Sayfa(c, d, sy.Rol, t.Boylar[d]));
                            kaynak.Add(s);
                            continue;
                        }
                        if (yuklenen.Contains(a))
                        {
                            // Cercevesi silinen sayfa yalniz fotografi hic kesilmeyen
                            // belgede butun olarak kalir.
                            if (og.Tur == "belge" && !kesik[d])
                            {
                                sayfalar.Add(Butun(sy));
                                kaynak.Add(s);
                            }
                            continue;
                        }
                        List<KirpmaCercevesi> sirali;
                        if (yerine.TryGetValue(a, out sirali))
                        {
                            for (int k = 0; k < sirali.Count; k++)
                            {
                                // Each filler frame keeps the placeholder's role and rotation.
                                // Only the first maps to the old page index.
                                TaramaSayfasi y = KirpmaVeri.Sayfa(sirali[k], d, sy.Rol, t.Boylar[d]);
                                y.Dondur = sy.Dondur;
                                sayfalar.Add(y);
                                kaynak.Add(k == 0 ? s : -1);
                            }
                            continue;
                        }
                        // A leftover page on a photo that now has frames is dropped. On an uncut
                        // photo it is kept: a checked page is copied as is, and an unchecked one
                        // becomes a checked whole page.
                        if (kesik[d]) continue;
                        sayfalar.Add(sy.Isaretli ? Kopya(sy) : Butun(sy));
                        kaynak.Add(s);
                    }
                    List<KirpmaCercevesi> ekYuzler;
                    if (ekYuz.TryGetValue(oi, out ekYuzler))
                        foreach (KirpmaCercevesi c in ekYuzler)
                        {
                            int d = fotosu[c];
                            TaramaSayfasi y = KirpmaVeri.Sayfa(c, d,
                                arka[d] ? "arka" : "on", t.Boylar[d]);
                            // A side on a back photo is appended. A side on a front photo is
                            // inserted first.
                            if (arka[d])
                            {
                                sayfalar.Add(y);
                                kaynak.Add(-1);
                            }
                            else
                            {
                                sayfalar.Insert(0, y);
                                kaynak.Insert(0, -1);
                            }
                        }
                    if (sayfalar.Count == 0) continue;
                    // Pages beyond SayfaEnCok move to tasan and later end up in the trailing
                    // document items. The source list is trimmed to match.
                    if (sayfalar.Count > SayfaEnCok)
                    {
                        tasan.AddRange(sayfalar.GetRange(SayfaEnCok, sayfalar.Count - SayfaEnCok));
                        sayfalar.RemoveRange(SayfaEnCok, sayfalar.Count - SayfaEnCok);
                        kaynak.RemoveRange(SayfaEnCok, kaynak.Count - SayfaEnCok);
                    }
                    TaramaOgesi ogeYeni = new TaramaOgesi();
                    ogeYeni.Ad = og.Ad;
                    ogeYeni.Tur = og.Tur;
                    ogeYeni.BelgeBoyut = og.BelgeBoyut;
                    // KartBoyut is cloned, so the result does not share the record's array.
                    ogeYeni.KartBoyut = og.KartBoyut != null ? (double[])og.KartBoyut.Clone() : null;
                    ogeYeni.Sayfalar = sayfalar;
                    yeniDizi.Add(ogeYeni);
                    ogeKaynagi.Add(oi);
                    sayfaKaynagi.Add(kaynak.ToArray());
                }
                // Hicbir eski ogeye yerlesmeyen cerceveler yeni kart ya da
                // belge sayfasi olur; hic kapsanmayan fotograflar butun basilir.
                List<TaramaOgesi> yeni = new List<TaramaOgesi>();
                List<TaramaSayfasi>[] kalan = new List<TaramaSayfasi>[n];
                for (int d = 0; d < n; d++) kalan[d] = new List<TaramaSayfasi>();
                foreach (int[] es in KirpmaVeri.Esler(ic, n))
                {
                    int on = es[0], ar = es[1];
                    // Same pairing and card rules as Bastan, limited to frames that are still
                    // unplaced.
                    double olcek = KirpmaVeri.Olcek(t, on);
                    if (olcek <= 0) olcek = KirpmaVeri.Olcek(t, ar);
                    SortedSet<int> nolar = new SortedSet<int>();
                    foreach (KirpmaCercevesi c in t.Cerceveler[on])
                        if (!ogesi.ContainsKey(c)) nolar.Add(c.No);
                    if (ar >= 0)
                        foreach (KirpmaCercevesi c in t.Cerceveler[ar])
                            if (!ogesi.ContainsKey(c)) nolar.Add(c.No);
                    foreach (int no in nolar)
                    {
                        KirpmaCercevesi ce1 = Kalan(on, no);
                        KirpmaCercevesi ce2 = ar >= 0 ? Kalan(ar, no) : null;
                        bool kimlik = (ce1 != null && ce1.Tur == "kimlik") ||
                                      (ce2 != null && ce2.Tur == "kimlik");
                        double[] boy = kimlik ? null : KirpmaVeri.KartBoyutu(ce1 ?? ce2, olcek);
                        if (!kimlik && boy == null)
                        {
                            if (ce1 != null) kalan[on].Add(KirpmaVeri.Sayfa(ce1, on, "sayfa", t.Boylar[on]));
                            if (ce2 != null) kalan[ar].Add(KirpmaVeri.Sayfa(ce2, ar, "sayfa", t.Boylar[ar]));
                            continue;
                        }
                        TaramaOgesi og = new TaramaOgesi();
                        og.Tur = kimlik ? "kimlik" : "kart";
                        og.KartBoyut = boy;
                        og.Sayfalar = new List<TaramaSayfasi>();
                        if (ce1 != null) og.Sayfalar.Add(KirpmaVeri.Sayfa(ce1, on, "on", t.Boylar[on]));
                        if (ce2 != null)
                            og.Sayfalar.Add(KirpmaVeri.Sayfa(ce2, ar, ce1 != null || KirpmaVeri.FotoRolu(ic, ar) == "arka" ? "arka" : "on", t.Boylar[ar]));
                        yeni.Add(og);
                    }
                }
                HashSet<string> adlar = new HashSet<string>();
                foreach (TaramaOgesi og in yeniDizi)
                    if (og.Ad != null) adlar.Add(og.Ad);
                foreach (TaramaOgesi og in yeni)
                {
                    // New items get literal roots and unique names against the names already in
                    // the result. The same set later names the document chunks.
                    og.Ad = KirpmaVeri.EssizAd(og.Tur == "kimlik" ? "Kimlik kartı" : "Kart", adlar);
                    yeniDizi.Add(og);
                    ogeKaynagi.Add(-1);
                    sayfaKaynagi.Add(KirpmaVeri.Eksiler(og.Sayfalar.Count));
                }
                // A photo counts as covered if any kept page, overflow page or leftover page
                // refers to it. Uncovered photos get a whole page, so every photo is still
                // printed.
                bool[] kapsanan = new bool[n];
                foreach (TaramaOgesi og in yeniDizi)
                    foreach (TaramaSayfasi s in og.Sayfalar) kapsanan[s.Dosya] = true;
                foreach (TaramaSayfasi s in tasan) kapsanan[s.Dosya] = true;
                for (int d = 0; d < n; d++)
                    if (kalan[d].Count > 0) kapsanan[d] = true;
                List<TaramaSayfasi> kalanTum = new List<TaramaSayfasi>();
                for (int d = 0; d < n; d++)
                {
                    if (!kapsanan[d])
                        kalan[d].Add(new TaramaSayfasi { Dosya = d, Rol = "sayfa",
                            Koseler = null, Dondur = 0, Isaretli = true });
                    kalanTum.AddRange(kalan[d]);
                }
                // Overflow pages follow the leftovers, and both are split into "belge" items with
                // BelgeBoyut "tam".
                kalanTum.AddRange(tasan);
                for (int i = 0; i < kalanTum.Count; i += SayfaEnCok)
                {
                    TaramaOgesi ogeYeni = new TaramaOgesi();
                    ogeYeni.Ad = KirpmaVeri.EssizAd("Belge", adlar);
                    ogeYeni.Tur = "belge";
                    ogeYeni.BelgeBoyut = "tam";
                    ogeYeni.Sayfalar = kalanTum.GetRange(i, Math.Min(SayfaEnCok, kalanTum.Count - i));
                    yeniDizi.Add(ogeYeni);
                    ogeKaynagi.Add(-1);
                    sayfaKaynagi.Add(KirpmaVeri.Eksiler(ogeYeni.Sayfalar.Count));
                }
                return yeniDizi;
            }
        }
    }
}
