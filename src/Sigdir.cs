/*
 * Packs "kimlik", "kart" and "belge" items onto the printable area of A4 faces using shelves: rows
 * with a top, a height and a used width that fill left to right and then top to bottom. Yerlestir
 * checks every item with Denetle, sizes it with Olcu and fills a growing list of faces in one of
 * three ways (SiraliKoy, TopluKoy or its own strip logic). All three end in Koy, SatirKoy and
 * Ekle. Coordinates stay relative to the area and get the margin added only when the result is
 * built; Ortala and OranaOturt then adjust those page coordinates. YuzAl creates faces on demand,
 * so even and odd indices can act as the front and back of one sheet.
 */
using System;
using System.Collections.Generic;

namespace SeldeTor
{
    /// <summary>
    /// Öğeleri A4 yüzlerinin yerleşim alanına (8 mm kenar payı; 194 × 281 mm)
    /// sığdırır.
    /// </summary>
    internal static class Sigdir
    {
        /// <summary>Kenar payı; yerleşim kutusu 194 × 281 mm.</summary>
        public const double Kenar = 8.0;

        /// <summary>Raflar ve yan yana konan öğeler arasındaki açıklık (mm).</summary>
        public const double Ara = 6.0;

        /// <summary>
        /// 194 = 210 − 2 × 8 and 281 = 297 − 2 × 8: the A4 sheet minus the margin on both sides.
        /// Every placement coordinate before the margin shift lies inside this box.
        /// </summary>
        public const double AlanGenislik = 194.0;
        public const double AlanYukseklik = 281.0;

        /// <summary>Arkalı öğenin ön ve arka yüzü arasındaki açıklık (mm).</summary>
        public const double BlokAra = 4.0;

        /// <summary>
        /// A tolerance added to fit comparisons, so sums such as 94 + 6 + 94 that land a hair over
        /// 194 in floating point still count as fitting.
        /// </summary>
        private const double Pay = 1e-9;

        /// <summary>Öğeleri yüzlere ve raflara yerleştirir.</summary>
        public static SigdirSonuc Yerlestir(IList<SigdirOge> ogeler, SigdirDuzen duzen)
        {
            if (ogeler == null)
            {
                throw new ArgumentNullException("ogeler", "Öğe listesi boş olamaz.");
            }
            // All items are checked before any is placed, so an invalid item aborts the call with
            // nothing laid out. Denetle also rejects anything larger than the area, which is why
            // every later first-fit loop ends on a fresh empty face.
            foreach (SigdirOge o in ogeler)
            {
                Denetle(o);
            }

            var yuzler = new List<IcYuz>();
            var kartlar = new List<SigdirOge>();
            var belgeler = new List<SigdirOge>();
            foreach (SigdirOge o in ogeler)
            {
                // Only "belge" is split off; "kimlik" and "kart" items both go to kartlar.
                if (o.Tur == "belge")
                {
                    belgeler.Add(o);
                }
                else
                {
                    kartlar.Add(o);
                }
            }

            // Toplu düzen ayrı işlenir.
            if (duzen == SigdirDuzen.Toplu)
            {
                TopluKoy(yuzler, ogeler);
            }
            else if (duzen == SigdirDuzen.Serit && kartlar.Count > 0)
            {
                // Önce tüm kartlar çift sıralı yüzlere, arkalıların arkası
                // ardındaki yüzde aynı yere; belgeler sonra kalan boşluklara.
                foreach (SigdirOge o in kartlar)
                {
                    double w, h;
                    Olcu(o, out w, out h);
                    // Fronts go only to faces 0, 2, 4, …. YuzAl also creates the skipped odd
                    // faces, which stay empty until the back copies arrive. The loop ends because
                    // an empty even face always accepts an item that passed Denetle.
                    for (int i = 0; !KoyEkle(YuzAl(yuzler, i), o, "on", w, h); i += 2)
                    {
                    }
                }
                // m is fixed before the copy loop so that back faces appended by YuzAl(k + 1) are
                // not themselves treated as fronts.
                int m = yuzler.Count;
                for (int k = 0; k < m; k += 2)
                {
                    IcYuz on = yuzler[k];
                    IcYuz arka = YuzAl(yuzler, k + 1);
                    foreach (Yer g in on.Yerler)
                    {
                        if (!ArkaliMi(g.Oge))
                        {
                            continue;
                        }
                        // The back copy keeps the same X and Y as the front, so it sits at the
                        // identical area position on the following face.
                        var kopya = new Yer();
                        kopya.Oge = g.Oge;
                        kopya.Yuz = "arka";
                        kopya.X = g.X;
                        kopya.Y = g.Y;
                        kopya.W = g.W;
                        kopya.H = g.H;
                        arka.Yerler.Add(kopya);
                    }
                    // One full-width shelf from the top down to the lowest back copy makes Koy
                    // skip that band, because X = AlanGenislik leaves no room beside it. Belgeler
                    // added later therefore start below the copies. Example: copies ending at 105
                    // mm give a shelf 0–105, and the next new row starts at 111.
                    if (arka.Yerler.Count > 0)
                    {
                        double yn = 0.0;
                        foreach (Yer g in arka.Yerler)
                        {
                            yn = Math.Max(yn, g.Y + g.H);
                        }
                        var rf = new Raf();
                        rf.Y = 0.0;
                        rf.H = yn;
                        rf.X = AlanGenislik;
                        arka.Raflar.Add(rf);
                    }
                }
                // Makes sure faces 0 and 1 exist, because the belge loop below indexes yuzler[1]
                // and yuzler[0] directly.
                YuzAl(yuzler, 1);
                foreach (SigdirOge o in belgeler)
                {
                    double w, h;
                    Olcu(o, out w, out h);
                    // A belge with Taraf tries that face first. Without Taraf, or on failure, it
                    // tries face 1, then face 0, then faces 2, 3, … in turn, each new face coming
                    // from YuzAl.
                    if (!o.Taraf.HasValue || !KoyEkle(YuzAl(yuzler, o.Taraf.Value), o, "belge", w, h))
                    {
                        if (!KoyEkle(yuzler[1], o, "belge", w, h) && !KoyEkle(yuzler[0], o, "belge", w, h))
                        {
                            for (int i = 2; !KoyEkle(YuzAl(yuzler, i), o, "belge", w, h); i++)
                            {
                            }
                        }
                    }
                }
            }
            else
            {
                // Taraf etiketli öğeler önce (girdi sırasıyla), etiketsiz öğeler sonra
                // (girdi sırasıyla); yerleşmiş öğeler yerinden kımıldamaz.
                foreach (SigdirOge o in ogeler)
                {
                    if (o.Taraf.HasValue)
                    {
                        // Taraf is only a preference: SiraliKoy falls back to the first face with
                        // room when the chosen face is full.
                        SiraliKoy(yuzler, o, duzen, o.Taraf.Value);
                    }
                }
                foreach (SigdirOge o in ogeler)
                {
                    if (!o.Taraf.HasValue)
                    {
                        // -1 means no preferred face.
                        SiraliKoy(yuzler, o, duzen, -1);
                    }
                }
            }

            int n = yuzler.Count;
            // Trailing empty faces are dropped. Empty faces between used ones are kept, so face
            // indices, and with them the front/back pairing, stay intact.
            while (n > 0 && yuzler[n - 1].Yerler.Count == 0)
            {
                n--;
            }
            var sonuc = new SigdirSonuc();
            for (int y = 0; y < n; y++)
            {
                var yz = new SigdirYuz();
                foreach (Yer g in yuzler[y].Yerler)
                {
                    var yer = new SigdirYerlesim();
                    yer.Oge = g.Oge;
                    yer.Yuz = g.Yuz;
                    // Area coordinates become page coordinates by adding the margin on both axes.
                    yer.XMm = Kenar + g.X;
                    yer.YMm = Kenar + g.Y;
                    yer.GenislikMm = g.W;
                    yer.YukseklikMm = g.H;
                    // This changes only belge placements, shrinking their box to the item's own
                    // ratio.
                    OranaOturt(yer);
                    yz.Yerlesimler.Add(yer);
                }
                if (yz.Yerlesimler.Count > 0)
                {
                    // Sayfa counts faces that hold something, while Kagit below counts sheets
                    // including empty inner faces.
                    sonuc.Sayfa += 1;
                }
                sonuc.Yuzler.Add(yz);
            }
            // Two faces per sheet, rounded up: 3 faces → 2 sheets, 4 faces → 2 sheets, 0 faces →
            // 0.
            sonuc.Kagit = (n + 1) / 2;
            return sonuc;
        }

        /// <summary>
        /// Walks the input in order, gathering consecutive non-belge items into a group. Each belge
        /// first flushes the group onto fresh faces through KumeKoy, then gets a new face of its
        /// own with a box covering the whole area whatever its Boy; OranaOturt later fits it to its
        /// ratio. The group left after the last belge is flushed at the end. Example: kart, belge,
        /// kart gives face 0 for the first kart, face 1 for the belge and face 2 for the second
        /// kart.
        /// </summary>
        private static void TopluKoy(List<IcYuz> yuzler, IList<SigdirOge> ogeler)
        {
            var kume = new List<SigdirOge>();
            foreach (SigdirOge o in ogeler)
            {
                if (o.Tur != "belge")
                {
                    kume.Add(o);
                    continue;
                }
                KumeKoy(yuzler, kume);
                kume.Clear();
                Ekle(YuzAl(yuzler, yuzler.Count), o, "belge", 0.0, 0.0, AlanGenislik, AlanYukseklik);
            }
            KumeKoy(yuzler, kume);
        }

        /// <summary>Bir kümedeki öğeleri yeni yüzlere koyar: önce arkalılar, sonra
        /// arkasızlar; ardından her yüzde arkasız satırlar ortalanır.</summary>
        private static void KumeKoy(List<IcYuz> yuzler, List<SigdirOge> kume)
        {
            // An empty group adds no faces, so consecutive belgeler leave no blank faces between
            // them.
            if (kume.Count == 0)
            {
                return;
            }
            // The group is built on its own list, so it never shares a face with earlier groups or
            // belgeler.
            var buYuzler = new List<IcYuz>();
            foreach (SigdirOge o in kume)
            {
                // Backed items go first, so their pairs and full-width rows take the top of the
                // faces and single-sided items fill the space after them.
                if (ArkaliMi(o))
                {
                    SiraliKoy(buYuzler, o, SigdirDuzen.Siki, -1);
                }
            }
            foreach (SigdirOge o in kume)
            {
                if (!ArkaliMi(o))
                {
                    SiraliKoy(buYuzler, o, SigdirDuzen.Siki, -1);
                }
            }
            foreach (IcYuz yz in buYuzler)
            {
                // Centring runs after the whole group is placed, so each row is measured against
                // everything else on its face.
                ArkasizOrtala(yz);
            }
            yuzler.AddRange(buYuzler);
        }

        /// <summary>Arkalı öğelerle aynı yüksekliğe düşmeyen her arkasız satırı,
        /// yüzdeki öteki öğelerin kapladığı yatay aralığın ortasına kaydırır.</summary>
        private static void ArkasizOrtala(IcYuz yz)
        {
            // Each distinct Y of a single-sided placement is one row. Y values are compared
            // exactly, and all items on a shelf share that shelf's Y.
            var hizalar = new List<double>();
            foreach (Yer g in yz.Yerler)
            {
                if (!ArkaliMi(g.Oge) && !hizalar.Contains(g.Y))
                {
                    hizalar.Add(g.Y);
                }
            }
            foreach (double y in hizalar)
            {
                double sol = double.MaxValue;
                double sag = double.MinValue;
                double alt = y;
                bool arkaliyaBiniyor = false;
                foreach (Yer g in yz.Yerler)
                {
                    if (!ArkaliMi(g.Oge) && g.Y == y)
                    {
                        sol = Math.Min(sol, g.X);
                        sag = Math.Max(sag, g.X + g.W);
                        // alt becomes the bottom of the tallest item in the row, giving the
                        // vertical band y..alt that the row occupies.
                        alt = Math.Max(alt, g.Y + g.H);
                    }
                }
                foreach (Yer g in yz.Yerler)
                {
                    // If a backed placement overlaps this band by more than the tolerance, the row
                    // is left where it is.
                    if (ArkaliMi(g.Oge) && g.Y < alt - Pay && g.Y + g.H > y + Pay)
                    {
                        arkaliyaBiniyor = true;
                    }
                }
                if (arkaliyaBiniyor)
                {
                    continue;
                }
                double mn = double.MaxValue;
                double mx = double.MinValue;
                foreach (Yer g in yz.Yerler)
                {
                    // The target span is the horizontal extent of every other placement on the
                    // face: all backed ones plus single-sided ones on other rows.
                    if (ArkaliMi(g.Oge) || g.Y != y)
                    {
                        mn = Math.Min(mn, g.X);
                        mx = Math.Max(mx, g.X + g.W);
                    }
                }
                // If no other placement exists, mn stays MaxValue and mx stays MinValue, so the
                // row is centred on the full area width instead.
                if (mn > mx)
                {
                    mn = 0.0;
                    mx = AlanGenislik;
                }
                // This is the shift that moves the row's midpoint onto the target midpoint.
                // Example: a lone row from 0 to 94 mm has midpoint 47 and the target 0–194 has
                // midpoint 97, so dx = 50 and the row moves to 50–144.
                double dx = (mn + mx) / 2.0 - (sol + sag) / 2.0;
                foreach (Yer g in yz.Yerler)
                {
                    if (!ArkaliMi(g.Oge) && g.Y == y)
                    {
                        g.X += dx;
                    }
                }
            }
        }

        /// <summary>Yerleşimleri A4 sayfasının ortasına getirecek kaymayı verir;
        /// liste boşsa false döndürür.</summary>
        private static bool Kayma(List<SigdirYerlesim> l, out double dx, out double dy)
        {
            dx = 0.0;
            dy = 0.0;
            if (l.Count == 0)
            {
                return false;
            }
            double a = double.MaxValue, b = double.MaxValue;
            double c = double.MinValue, d = double.MinValue;
            foreach (SigdirYerlesim y in l)
            {
                a = Math.Min(a, y.XMm);
                b = Math.Min(b, y.YMm);
                c = Math.Max(c, y.XMm + y.GenislikMm);
                d = Math.Max(d, y.YMm + y.YukseklikMm);
            }
            // With the bounding box a..c by b..d, dx = (SayfaG − (a + c)) / 2 moves the box
            // midpoint (a + c) / 2 onto SayfaG / 2, and dy does the same vertically.
            dx = (YerlesimHesap.SayfaG - (a + c)) / 2.0;
            dy = (YerlesimHesap.SayfaY - (b + d)) / 2.0;
            return true;
        }

        /// <summary>
        /// Adds the same shift to every placement in place, keeping their relative layout.
        /// </summary>
        private static void Kaydir(List<SigdirYerlesim> l, double dx, double dy)
        {
            foreach (SigdirYerlesim y in l)
            {
                y.XMm += dx;
                y.YMm += dy;
            }
        }

        /// <summary>Her yüzün yerleşimlerini A4 sayfasında ortalar; şerit düzeninde
        /// arka yüz varsa ön ve arka yüzler birlikte kaydırılır.</summary>
        public static void Ortala(SigdirSonuc s, SigdirDuzen duzen)
        {
            if (s == null)
            {
                return;
            }
            // In strip layout, backs are copies at the same area position on the next face. Any
            // arka placement therefore switches to moving faces in pairs with one shared shift,
            // which keeps fronts and backs aligned.
            bool arkaVar = false;
            if (duzen == SigdirDuzen.Serit)
            {
                foreach (SigdirYuz yz in s.Yuzler)
                {
                    foreach (SigdirYerlesim y in yz.Yerlesimler)
                    {
                        if (y.Yuz == "arka")
                        {
                            arkaVar = true;
                        }
                    }
                }
            }
            int i = 0;
            while (i < s.Yuzler.Count)
            {
                // A new list, so adding the partner face's placements leaves the face's own list
                // unchanged. The placement objects themselves are shared and are moved in place.
                var kume = new List<SigdirYerlesim>(s.Yuzler[i].Yerlesimler);
                if (arkaVar && i + 1 < s.Yuzler.Count)
                {
                    kume.AddRange(s.Yuzler[i + 1].Yerlesimler);
                }
                if (kume.Count > 0)
                {
                    double mx = double.MaxValue, my = double.MaxValue;
                    double sx = double.MinValue, sy = double.MinValue;
                    foreach (SigdirYerlesim y in kume)
                    {
                        mx = Math.Min(mx, y.XMm);
                        my = Math.Min(my, y.YMm);
                        sx = Math.Max(sx, y.XMm + y.GenislikMm);
                        sy = Math.Max(sy, y.YMm + y.YukseklikMm);
                    }
                    // The same midpoint formula as Kayma, computed over the face together with its
                    // partner so that one dx, dy serves both.
                    double dx = (YerlesimHesap.SayfaG - (mx + sx)) / 2.0;
                    double dy = (YerlesimHesap.SayfaY - (my + sy)) / 2.0;
                    foreach (SigdirYerlesim y in kume)
                    {
                        y.XMm += dx;
                        y.YMm += dy;
                    }
                }
                // Paired mode steps over the partner face. An odd last face is centred alone,
                // since i + 1 is then out of range.
                i += arkaVar ? 2 : 1;
            }
        }

        /// <summary>Belgeyi kendi oranını koruyarak verilen kutunun içine,
        /// kutuda ortalanmış olarak sığdırır.</summary>
        internal static void OranaOturt(SigdirYerlesim y)
        {
            // Only belge placements that have an item are adjusted; anything else keeps its box.
            if (y == null || y.Oge == null || y.Oge.Tur != "belge")
            {
                return;
            }
            double oran = y.Oge.Oran;
            double gw = y.GenislikMm, gh = y.YukseklikMm;
            // Oran is width over height. Zero, negative, NaN or infinite ratios and empty boxes
            // leave the box unchanged.
            if (!(oran > 0.0) || double.IsInfinity(oran) || !(gw > 0.0) || !(gh > 0.0))
            {
                return;
            }
            double nw = gw, nh = gh;
            // A box that is relatively wider than the item keeps its full height and narrows;
            // otherwise it keeps its full width and gets shorter. Example: a 194 × 137 box with
            // oran 1 gives 194/137 ≈ 1.42 > 1, so the width becomes 137 and X moves right by (194
            // − 137) / 2 = 28.5.
            if (gw / gh > oran)
            {
                nw = gh * oran;
            }
            else
            {
                nh = gw / oran;
            }
            // The leftover space is split evenly, so the fitted box stays centred in the original.
            y.XMm += (gw - nw) / 2.0;
            y.YMm += (gh - nh) / 2.0;
            y.GenislikMm = nw;
            y.YukseklikMm = nh;
        }

        /// <summary>
        /// Places one item on the first face with room, trying face tercih first when tercih is not
        /// negative. Single-sided items and belgeler take one slot through KoyEkle. Backed items
        /// are placed as a front/back pair in one of three shapes, chosen by size.
        /// </summary>
        private static void SiraliKoy(List<IcYuz> yuzler, SigdirOge o, SigdirDuzen duzen, int tercih)
        {
            double w, h;
            Olcu(o, out w, out h);
            bool belge = o.Tur == "belge";
            if (belge || !ArkaliMi(o))
            {
                string yuz = belge ? "belge" : "on";
                if (tercih >= 0 && KoyEkle(YuzAl(yuzler, tercih), o, yuz, w, h))
                {
                    return;
                }
                // This loop always ends: YuzAl keeps adding empty faces, and an empty face accepts
                // any item Denetle let through.
                for (int i = 0; !KoyEkle(YuzAl(yuzler, i), o, yuz, w, h); i++)
                {
                }
                return;
            }
            double wx, by;
            IcYuz hedefYuz = null;
            // Side by side needs both widths plus the gap. Example: an 85 mm wide kart needs 2 ×
            // 85 + 4 = 174 ≤ 194 and takes this branch; the default 148 mm kart needs 300 and does
            // not.
            double blok = 2.0 * w + BlokAra;
            if (blok <= AlanGenislik + Pay)
            {
                if (tercih >= 0 && SatirKoy(YuzAl(yuzler, tercih), h, out by))
                {
                    hedefYuz = yuzler[tercih];
                }
                else
                {
                    int i = 0;
                    while (!SatirKoy(YuzAl(yuzler, i), h, out by))
                    {
                        i++;
                    }
                    hedefYuz = yuzler[i];
                }
                // The pair gets a row of its own, with the front at x = 0 and the back at x = w +
                // 4 on the same Y.
                Ekle(hedefYuz, o, "on", 0.0, by, w, h);
                Ekle(hedefYuz, o, "arka", w + BlokAra, by, w, h);
                return;
            }
            // Stacked height for front over back. Example: the default 148 × 105 kart needs 2 ×
            // 105 + 4 = 214 ≤ 281, so it is stacked; a 150 mm tall kart would need 304 and is
            // split.
            double ykh = 2.0 * h + BlokAra;
            if (ykh > AlanYukseklik + Pay)
            {
                // Ön ve arka üst üste bir yüze sığmıyorsa ayrı ayrı yerleştirilir.
                int i = 0;
                // Front and back become two independent placements. The front goes on the
                // preferred face if it fits there, otherwise first fit from face 0. The back
                // always searches from face 0 and may land on a different face.
                if (tercih < 0 || !KoyEkle(YuzAl(yuzler, tercih), o, "on", w, h))
                {
                    while (!KoyEkle(YuzAl(yuzler, i), o, "on", w, h))
                    {
                        i++;
                    }
                }
                i = 0;
                while (!KoyEkle(YuzAl(yuzler, i), o, "arka", w, h))
                {
                    i++;
                }
                return;
            }
            // Koy reserves a single slot w wide and ykh tall. The front fills its top, and the
            // back starts BlokAra below the front's bottom edge.
            if (tercih >= 0 && Koy(YuzAl(yuzler, tercih), w, ykh, out wx, out by))
            {
                hedefYuz = yuzler[tercih];
            }
            else
            {
                int i = 0;
                while (!Koy(YuzAl(yuzler, i), w, ykh, out wx, out by))
                {
                    i++;
                }
                hedefYuz = yuzler[i];
            }
            Ekle(hedefYuz, o, "on", wx, by, w, h);
            Ekle(hedefYuz, o, "arka", wx, by + h + BlokAra, w, h);
        }

        /// <summary>Yüzün son rafının altına (Ara mm boşlukla) tam genişlikte yeni
        /// bir satır açar; alana sığmıyorsa false döndürür.</summary>
        private static bool SatirKoy(IcYuz yz, double h, out double y)
        {
            // The new row sits Ara below the last shelf, or at the very top on an empty face. Its
            // X is set to the full width, so Koy can neither place items beside it nor extend it.
            Raf son = yz.Raflar.Count > 0 ? yz.Raflar[yz.Raflar.Count - 1] : null;
            y = son != null ? son.Y + son.H + Ara : 0.0;
            if (y + h > AlanYukseklik + Pay)
            {
                return false;
            }
            var r = new Raf();
            r.Y = y;
            r.H = h;
            r.X = AlanGenislik;
            yz.Raflar.Add(r);
            return true;
        }

        /// <summary>
        /// Koy reserves the space by changing the face's shelves, and Ekle records the placement.
        /// On failure Koy changes nothing, so the face is left as it was.
        /// </summary>
        private static bool KoyEkle(IcYuz yz, SigdirOge o, string yuzAdi, double w, double h)
        {
            double x, y;
            if (!Koy(yz, w, h, out x, out y))
            {
                return false;
            }
            Ekle(yz, o, yuzAdi, x, y, w, h);
            return true;
        }

        private static void Ekle(IcYuz yz, SigdirOge o, string yuzAdi, double x, double y, double w, double h)
        {
            var g = new Yer();
            g.Oge = o;
            g.Yuz = yuzAdi;
            g.X = x;
            g.Y = y;
            g.W = w;
            g.H = h;
            yz.Yerler.Add(g);
        }

        /// <summary>Yüzde verilen boyda öğe için yer bulur; ilk sığan raf
        /// kullanılır.</summary>
        private static bool Koy(
            IcYuz yz, double w, double h, out double x, out double y)
        {
            // First fit: each shelf's next free X is its used width plus Ara, or 0 for an empty
            // shelf. The item fits if it ends within the width and is no taller than the shelf.
            // Example: a shelf with X = 148 takes a 40 mm item at 154, since 154 + 40 = 194.
            foreach (Raf r in yz.Raflar)
            {
                double bx = r.X + (r.X > 0.0 ? Ara : 0.0);
                if (bx + w <= AlanGenislik + Pay && h <= r.H + Pay)
                {
                    r.X = bx + w;
                    x = bx;
                    y = r.Y;
                    return true;
                }
            }
            // Sığan raf yoksa son rafın sağına, o da olmazsa altına yeni raf açılır.
            Raf son = yz.Raflar.Count > 0 ? yz.Raflar[yz.Raflar.Count - 1] : null;
            // Reached only when no shelf fit. For the last shelf the item may still go beside it,
            // if the shelf can grow down to h without crossing the bottom; only the last shelf can
            // grow, because no shelf lies under it.
            if (son != null && son.X + Ara + w <= AlanGenislik + Pay &&
                son.Y + h <= AlanYukseklik + Pay)
            {
                x = son.X + Ara;
                y = son.Y;
                son.X = x + w;
                son.H = Math.Max(son.H, h);
                return true;
            }
            // A new shelf opens Ara below the last one, starting with the item at x = 0. If its
            // bottom would pass 281 the face is full, and the outs are zeroed.
            double yNew = son != null ? son.Y + son.H + Ara : 0.0;
            if (yNew + h > AlanYukseklik + Pay)
            {
                x = 0.0;
                y = 0.0;
                return false;
            }
            var r2 = new Raf();
            r2.Y = yNew;
            r2.H = h;
            r2.X = w;
            yz.Raflar.Add(r2);
            x = 0.0;
            y = yNew;
            return true;
        }

        /// <summary>
        /// Appends empty faces until index i exists, so callers can ask for any index. This is what
        /// lets every search loop step on to a fresh face.
        /// </summary>
        private static IcYuz YuzAl(List<IcYuz> yuzler, int i)
        {
            while (yuzler.Count <= i)
            {
                yuzler.Add(new IcYuz());
            }
            return yuzler[i];
        }

        /// <summary>Arkalı öğe: kimlik ya da arkası olan kart.</summary>
        private static bool ArkaliMi(SigdirOge o)
        {
            return o.Tur == "kimlik" || (o.Tur == "kart" && o.ArkaVar);
        }

        /// <summary>
        /// Gives an item's size in mm. Kimlik uses the fixed sizes from KirpmaVeri. A kart with
        /// both sizes zero gets 148 × 105, otherwise its own sizes. A belge without Boy counts as
        /// "yarim": "tam" is the whole area, "ceyrek" 94 × 137 and "yarim" 194 × 137. Two halves
        /// therefore fit one face (137 + 6 + 137 = 280 ≤ 281), and so do four quarters (94 + 6 + 94
        /// = 194).
        /// </summary>
        private static void Olcu(SigdirOge o, out double w, out double h)
        {
            if (o.Tur == "kimlik")
            {
                w = KirpmaVeri.KimlikG;
                h = KirpmaVeri.KimlikY;
                return;
            }
            if (o.Tur == "kart")
            {
                if (o.GenislikMm == 0.0 && o.YukseklikMm == 0.0)
                {
                    w = 148.0;
                    h = 105.0;
                    return;
                }
                w = o.GenislikMm;
                h = o.YukseklikMm;
                return;
            }
            string boy = string.IsNullOrEmpty(o.Boy) ? "yarim" : o.Boy;
            if (boy == "tam")
            {
                w = AlanGenislik;
                h = AlanYukseklik;
                return;
            }
            if (boy == "ceyrek")
            {
                w = 94.0;
                h = 137.0;
                return;
            }
            w = AlanGenislik;
            h = 137.0;
        }

        /// <summary>
        /// Throws ArgumentException for the first problem found, naming the item. A kart with both
        /// sizes zero is valid and means the default size; once either size is non-zero, both must
        /// be positive numbers. Taraf must not be negative. Last, the size from Olcu must fit the
        /// 194 × 281 area, which is what lets the placement loops terminate.
        /// </summary>
        private static void Denetle(SigdirOge o)
        {
            if (o == null)
            {
                throw new ArgumentException("Listede boş öğe var.");
            }
            string ad = string.IsNullOrEmpty(o.Ad) ? "(adsız)" : o.Ad;
            if (o.Tur != "kimlik" && o.Tur != "kart" && o.Tur != "belge")
            {
                throw new ArgumentException(
                    "Geçersiz tür: " + (o.Tur ?? "(boş)") + " (" + ad +
                    "). Kimlik, kart ya da belge olmalı.");
            }
            if (o.Tur == "belge" && !string.IsNullOrEmpty(o.Boy) &&
                o.Boy != "tam" && o.Boy != "yarim" && o.Boy != "ceyrek")
            {
                throw new ArgumentException(
                    "Geçersiz boy: " + o.Boy + " (" + ad +
                    "). Tam, yarım ya da çeyrek olmalı.");
            }
            if (o.Tur == "kart" && (o.GenislikMm != 0.0 || o.YukseklikMm != 0.0))
            {
                if (o.GenislikMm <= 0.0 || o.YukseklikMm <= 0.0 ||
                    double.IsNaN(o.GenislikMm) || double.IsNaN(o.YukseklikMm))
                {
                    throw new ArgumentException("Geçersiz kart ölçüsü (" + ad + ").");
                }
            }
            if (o.Taraf.HasValue && o.Taraf.Value < 0)
            {
                throw new ArgumentException(
                    "Geçersiz taraf: " + o.Taraf.Value + " (" + ad + ").");
            }
            double w, h;
            Olcu(o, out w, out h);
            if (w > AlanGenislik + Pay || h > AlanYukseklik + Pay)
            {
                throw new ArgumentException(
                    "Öğe kağıda sığmıyor: " + ad + " (" + w + " × " + h +
                    " mm; alan 194 × 281 mm).");
            }
        }

        /// <summary>
        /// A shelf: Y is its top, H its height, and X the right edge of the width already used (0 =
        /// empty, AlanGenislik = no room beside).
        /// </summary>
        private sealed class Raf
        {
            public double Y, H, X;
        }

        /// <summary>
        /// A placement in area coordinates, before the margin is added; Yuz is "on", "arka" or
        /// "belge".
        /// </summary>
        private sealed class Yer
        {
            public SigdirOge Oge;
            public string Yuz;
            public double X, Y, W, H;
        }

        /// <summary>
        /// One face under construction: its shelves decide where the next item goes, and its
        /// placements become the output.
        /// </summary>
        private sealed class IcYuz
        {
            public readonly List<Raf> Raflar = new List<Raf>();
            public readonly List<Yer> Yerler = new List<Yer>();
        }
    }
}
