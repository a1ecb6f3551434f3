/*
 * Measures text formatting on a scanned page and reads user-drawn regions from OCR results.
 * Hazirla runs first on a page: it converts the bitmap to gray and flags each OCR word as bold or
 * underlined from pixel measurements. It then flattens the words and looks for shared left and
 * right text margins, storing all of this in a SayfaOkumasi. Oku takes that reading and a
 * MetinAlani, can fit the region's box to the words and ink inside it, and fills the region's
 * paragraphs, table rows or PNG crop. Json, KelimeJson and HazirKelimeJson turn a region into
 * dictionaries and lists whose coordinates are fractions of the page size. HazirKelimeJson tries
 * several reading orders until the word sequence matches a saved result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace SeldeTor
{
    internal static class MetinAlanlari
    {
        /// <summary>
        /// Gray values below this count as ink in the stroke measurements and in underline
        /// detection.
        /// </summary>
        private const int KoyuGri = 128;
        private const float KalinOrani = 1.35f;
        private const float KalinEnAzOran = 0.22f;
        private const float KalinCizgiOrani = 1.15f;
        private const float KalinEnAzGenislik = 1f;
        private const float KalinCizgiKucuk = 1.3f;
        private const float KalinEnAzGenislikKucuk = 1.8f;
        /// <summary>
        /// Lines whose median word height falls between these two bounds blend the large-text and
        /// small-text bold thresholds linearly; see Kucukluk.
        /// </summary>
        private const float KucukBoy = 16f;
        private const float BuyukBoy = 24f;
        private const float AltUstPay = 0.2f;
        private const float AltAltPay = 0.35f;
        private const float AltKaplama = 0.8f;
        private const float AltBosluk = 0.04f;
        private const float AltKalinlik = 0.15f;
        private const float AltIcGenislik = 1.5f;
        private const float YaziPayi = 0.3f;
        private const float ResimPayi = 0.2f;
        private const int OturtmaTuru = 5;
        private const int ResimGri = 160;
        private const float ResimDoygunluk = 0.35f;
        private const float MurekkepGurultusu = 0.005f;
        private const float DilimBoslugu = 1f;
        private const float SayfaKalinOrani = 1.25f;
        private const float SayfaKalinKucuk = 1.45f;
        private const float SatirKalinOrani = 1.25f;
        private const float SatirKalinEnAzOran = 0.15f;
        /// <summary>
        /// Caps the number of entries in the word JSON lists. KelimelerUyar treats a list that
        /// reaches the cap as truncated and accepts a prefix match.
        /// </summary>
        public const int KelimeSiniri = 4000;
        private const float GovdeEnAz = 20f;

        /// <summary>
        /// Fallback reading orders that HazirKelimeJson tries after the requested one.
        /// </summary>
        private static readonly string[] Siralar = new string[] { "oto", "satir", "sutun" };

        /// <summary>
        /// Sets Kalin and AltiCizili on every OCR word. Bold comes from two tests: a line-level
        /// test done in SatirOlc, and a page-level test against the page median of stroke width
        /// divided by line height. A null result is ignored.
        /// </summary>
        public static void BicimBul(Bitmap sayfa, OcrSonucu o)
        {
            if (sayfa == null) throw new ArgumentNullException("sayfa");
            if (o == null) return;
            Gri gr = GriYap(sayfa);
            List<SatirOlcusu> ol = new List<SatirOlcusu>();
            List<float> oran = new List<float>();
            foreach (OcrSatiri st in o.Satirlar)
            {
                SatirOlcusu s = SatirOlc(gr, st);
                ol.Add(s);
                // Only lines with at least three words add samples. Dividing by line height makes
                // samples from different font sizes comparable.
                if (st.Kelimeler.Count >= 3) for (int q = 0; q < st.Kelimeler.Count; q++) oran.Add(s.Cizgi[q] / s.Boy);
            }
            // With fewer than five samples gov stays 0, which turns off the page-level test, so
            // only the line-level flag decides.
            float gov = oran.Count < 5 ? 0 : Ortanca(oran.ToArray());
            for (int si = 0; si < o.Satirlar.Count; si++)
            {
                OcrSatiri st = o.Satirlar[si];
                SatirOlcusu s = ol[si];
                float k = Kucukluk(s.Boy);
                // A line whose own median stroke is already 1.25 times the page median is treated
                // as heavy. Such a line uses the plain thresholds without the small-text increase.
                bool hafif = gov > 0 && s.CizgiOrtanca / s.Boy >= SatirKalinOrani * gov;
                // Example: gov = 0.1 on a 20 px line (k = 0.5) that is not heavy gives esik =
                // (1.25 + 0.2 × 0.5) × 0.1 = 0.135.
                float esik = (hafif ? SayfaKalinOrani : SayfaKalinOrani + (SayfaKalinKucuk - SayfaKalinOrani) * k) * gov;
                float enAz = hafif ? KalinEnAzGenislik
                                   : KalinEnAzGenislik + (KalinEnAzGenislikKucuk - KalinEnAzGenislik) * k;
                float araKat = hafif ? SatirKalinEnAzOran : KalinEnAzOran;
                for (int q = 0; q < st.Kelimeler.Count; q++)
                {
                    bool k2 = gov > 0 && s.Cizgi[q] / s.Boy >= esik && s.Oran[q] >= araKat
                              && st.Kelimeler[q].Kutu.Width >= enAz * s.Boy;
                    // The page test can only add bold. A word already flagged by its line stays
                    // bold.
                    st.Kelimeler[q].Kalin = s.Kalin[q] || k2;
                    st.Kelimeler[q].AltiCizili = s.AltiCizili[q];
                }
            }
            // Paragraph runs are rebuilt only after the word flags are set, so the runs pick up
            // the new bold and underline values.
            foreach (OcrParagrafi p in o.Paragraflar) p.ParcalariKur();
        }
        /// <summary>
        /// Maps a height to 0 at 24 px or more and to 1 at 16 px or less. For example, h = 20 gives
        /// (24 − 20) / 8 = 0.5.
        /// </summary>
        static float Kucukluk(float h) { return Math.Max(0f, Math.Min(1f, (BuyukBoy - h) / (BuyukBoy - KucukBoy))); }

        /// <summary>
        /// Gray copy of a page: G is the width, Y the height, and P holds one byte per pixel, row
        /// by row.
        /// </summary>
        internal sealed class Gri { public int G, Y; public byte[] P; }
        internal static Gri GriYap(Bitmap b)
        {
            Gri g = new Gri();
            g.G = b.Width;
            g.Y = b.Height;
            g.P = new byte[g.G * g.Y];
            BitmapData kb = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly,
                                       PixelFormat.Format32bppArgb);
            try
            {
                int st = kb.Stride;
                byte[] sat = new byte[b.Width * 4];
                for (int y = 0; y < b.Height; y++)
                {
                    // LockBits rows can be padded, so each row is copied from Scan0 plus y times
                    // Stride rather than read as one block.
                    Marshal.Copy(new IntPtr(kb.Scan0.ToInt64() + (long)y * st), sat, 0, sat.Length);
                    int gh = y * g.G, i = 0;
                    for (int x = 0; x < b.Width; x++, i += 4)
                    {
                        // Format32bppArgb stores bytes as blue, green, red, alpha. The weights
                        // 299/587/114 give the usual luminance.
                        int g2 = (sat[i + 2] * 299 + sat[i + 1] * 587 + sat[i] * 114) / 1000;
                        int a = sat[i + 3];
                        // Semi-transparent pixels are blended over white. For example, alpha 0
                        // always gives 255, so a transparent area never reads as ink.
                        if (a < 255) g2 = (g2 * a + 255 * (255 - a)) / 255;
                        g.P[gh + x] = (byte)g2;
                    }
                }
            }
            finally { b.UnlockBits(kb); }
            return g;
        }

        /// <summary>
        /// Per-line measurements. The arrays run parallel to the line's word list; Boy is the
        /// median word height.
        /// </summary>
        internal sealed class SatirOlcusu
        {
            public float[] Oran, Cizgi;
            public bool[] Kalin, AltiCizili;
            public float OranOrtanca, CizgiOrtanca, Boy;
        }

        internal static SatirOlcusu SatirOlc(Gri gr, OcrSatiri st)
        {
            int n = st.Kelimeler.Count;
            SatirOlcusu o = new SatirOlcusu();
            o.Oran = new float[n]; o.Cizgi = new float[n]; o.Kalin = new bool[n]; o.AltiCizili = new bool[n];
            // A line with no words returns empty arrays and leaves the medians and Boy at 0.
            if (n == 0) return o;
            float[] h = new float[n];
            for (int q = 0; q < n; q++) h[q] = st.Kelimeler[q].Kutu.Height;
            // Clamped to at least 1 so that later divisions by Boy stay finite.
            o.Boy = Math.Max(1f, Ortanca(h));
            for (int q = 0; q < n; q++)
            {
                int cu, ca;
                // Underline rows are found first and passed to Olc. Without this, an underline
                // would raise both the ink ratio and the stroke width and make underlined words
                // look bold.
                o.AltiCizili[q] = AltCizgisi(gr, st.Kelimeler[q].Kutu, o.Boy, out cu, out ca);
                Olc(gr, st.Kelimeler[q].Kutu, cu, ca, out o.Oran[q], out o.Cizgi[q]);
            }
            o.OranOrtanca = Ortanca(o.Oran);
            o.CizgiOrtanca = Ortanca(o.Cizgi);
            float k = Kucukluk(o.Boy);
            float cizKat = KalinCizgiOrani + (KalinCizgiKucuk - KalinCizgiOrani) * k;
            float enAz = KalinEnAzGenislik + (KalinEnAzGenislikKucuk - KalinEnAzGenislik) * k;
            // A word is bold on the line level only when all four hold: ink ratio at least 0.22
            // and at least 1.35 times the line median, stroke width above the size-scaled multiple
            // of the line median, and a box at least enAz times the line height wide, which keeps
            // short words out.
            for (int q = 0; q < n; q++)
                o.Kalin[q] = o.Oran[q] >= KalinEnAzOran && o.Oran[q] >= KalinOrani * o.OranOrtanca
                             && o.Cizgi[q] >= cizKat * o.CizgiOrtanca
                             && st.Kelimeler[q].Kutu.Width >= enAz * o.Boy;
            return o;
        }
        /// <summary>
        /// Returns the upper median, the element at index Length / 2; for example, 4 values give
        /// the third smallest. An empty array gives 0, and the input is not reordered.
        /// </summary>
        static float Ortanca(float[] d)
        {
            if (d.Length == 0) return 0;
            float[] s = (float[])d.Clone();
            Array.Sort(s);
            return s[s.Length / 2];
        }

        /// <summary>
        /// Rounds a box outward to whole pixels and clips it to the page. It returns false when
        /// nothing is left.
        /// </summary>
        static bool Piksel(Gri gr, RectangleF r, out int x0, out int y0, out int x1, out int y1)
        {
            x0 = Math.Max(0, (int)Math.Floor(r.Left));
            y0 = Math.Max(0, (int)Math.Floor(r.Top));
            x1 = Math.Min(gr.G, (int)Math.Ceiling(r.Right));
            y1 = Math.Min(gr.Y, (int)Math.Ceiling(r.Bottom));
            return x1 > x0 && y1 > y0;
        }
        /// <summary>
        /// oran is the share of dark pixels in the box. cizgi is 2 × dark pixels / dark-to-light
        /// edges, which approximates stroke thickness: a long bar 3 px thick has about 2 edges per
        /// column, so 2 × 3L / 2L = 3.
        /// </summary>
        static void Olc(Gri gr, RectangleF kutu, int haricUst, int haricAlt, out float oran, out float cizgi)
        {
            oran = cizgi = 0;
            int x0, y0, x1, y1;
            if (!Piksel(gr, kutu, out x0, out y0, out x1, out y1)) return;
            int kol = 0, yat = 0, top = 0;
            for (int y = y0; y < y1; y++)
            {
                // Excluded underline rows are skipped before top is incremented, so they count as
                // neither ink nor area. With -1, -1 no row is excluded.
                if (y >= haricUst && y <= haricAlt) continue;
                for (int x = x0; x < x1; x++)
                {
                    top++;
                    if (!Koyu(gr, x, y, x0, y0, x1, y1, haricUst, haricAlt)) continue;
                    kol++;
                    // Neighbours outside the box or inside the excluded band count as light. Ink
                    // cut off by the box edge therefore adds edges.
                    if (!Koyu(gr, x - 1, y, x0, y0, x1, y1, haricUst, haricAlt)) yat++;
                    if (!Koyu(gr, x + 1, y, x0, y0, x1, y1, haricUst, haricAlt)) yat++;
                    if (!Koyu(gr, x, y - 1, x0, y0, x1, y1, haricUst, haricAlt)) yat++;
                    if (!Koyu(gr, x, y + 1, x0, y0, x1, y1, haricUst, haricAlt)) yat++;
                }
            }
            if (top > 0) oran = (float)kol / top;
            if (yat > 0) cizgi = 2f * kol / yat;
        }
        static bool Koyu(Gri gr, int x, int y, int x0, int y0, int x1, int y1, int haricUst, int haricAlt)
        {
            return x >= x0 && x < x1 && y >= y0 && y < y1 && !(y >= haricUst && y <= haricAlt)
                   && gr.P[y * gr.G + x] < KoyuGri;
        }

        /// <summary>
        /// Looks for an underline from 0.2 × h above the word box bottom to 0.35 × h below it. On
        /// success it returns the first and last row of the line in ust and alt; otherwise both
        /// stay -1.
        /// </summary>
        static bool AltCizgisi(Gri gr, RectangleF kutu, float h, out int ust, out int alt)
        {
            ust = alt = -1;
            int x0, y0, x1, y1;
            if (!Piksel(gr, kutu, out x0, out y0, out x1, out y1) || x1 - x0 < 2) return false;
            // bosluk is the longest light gap a line may contain; enKalin is the thickest band
            // accepted, at least 2 px.
            int bosluk = Math.Max(1, (int)(AltBosluk * h));
            float enKalin = Math.Max(2f, AltKalinlik * h);
            int taban = (int)Math.Round(kutu.Bottom);
            int bas = Math.Max(0, (int)Math.Floor(kutu.Bottom - AltUstPay * h));
            int son = Math.Min(gr.Y - 1, (int)Math.Ceiling(kutu.Bottom + AltAltPay * h));
            for (int y = bas; y <= son; y++)
            {
                if (!CizgiSatiri(gr, y, x0, x1, bosluk)) continue;
                int bit = y;
                // A band of line rows is followed downward for at most one line height.
                int sinir = Math.Min(gr.Y - 1, y + (int)Math.Ceiling(h));
                while (bit < sinir && CizgiSatiri(gr, bit + 1, x0, x1, bosluk)) bit++;
                // The band must be thin. It must also start at or below the rounded box bottom,
                // unless the word is at least 1.5 line heights wide, in which case it may start
                // inside the box.
                if (bit - y + 1 <= enKalin && (y >= taban || x1 - x0 >= AltIcGenislik * h))
                {
                    ust = y;
                    alt = bit;
                    return true;
                }
                // A rejected band is skipped as a whole, so its lower rows are not tested again as
                // separate starts.
                y = bit;
            }
            return false;
        }
        /// <summary>
        /// Finds the longest dark run in a row that tolerates gaps of up to bosluk light pixels.
        /// With bosluk 1, the pattern dark-light-dark stays one run; dark-light-light-dark splits
        /// it.
        /// </summary>
        static bool CizgiSatiri(Gri gr, int y, int x0, int x1, int bosluk)
        {
            int o = y * gr.G, enUzun = 0, bas = -1, ara = 0;
            for (int x = x0; x < x1; x++)
            {
                if (gr.P[o + x] < KoyuGri)
                {
                    if (bas < 0) bas = x;
                    ara = 0;
                    enUzun = Math.Max(enUzun, x - bas + 1);
                }
                else if (bas >= 0 && ++ara > bosluk) { bas = -1; ara = 0; }
            }
            // The run must cover at least 80% of the box width.
            return enUzun >= AltKaplama * (x1 - x0);
        }

        /// <summary>
        /// Builds the per-page reading. With no OCR result it carries only the page size; otherwise
        /// it also holds all words in line order, the word size and any detected margins.
        /// </summary>
        public static SayfaOkumasi Hazirla(Bitmap sayfa, OcrSonucu o)
        {
            if (sayfa == null) throw new ArgumentNullException("sayfa");
            SayfaOkumasi so = new SayfaOkumasi();
            so.Genislik = sayfa.Width;
            so.Yukseklik = sayfa.Height;
            if (o == null) return so;

            BicimBul(sayfa, o);
            foreach (OcrSatiri s in o.Satirlar) so.Kelimeler.AddRange(s.Kelimeler);
            so.KelimeBoyu = o.KelimeBoyu;
            float sn, sg;
            // Sol and Sag are set only when shared margins are found. The word size is floored at
            // 1 for the tolerance.
            if (SayfaKenarlari(o.Bloklar, Math.Max(1f, o.KelimeBoyu), out sn, out sg)) { so.Sol = sn; so.Sag = sg; }
            return so;
        }

        /// <summary>
        /// Reads one region into its own fields. The page bitmap is required for image kinds and
        /// for fitting a table; fitting a region that is not "metin" also requires it inside Oturt.
        /// </summary>
        public static void Oku(Bitmap sayfa, SayfaOkumasi s, MetinAlani a, string sira, bool oturt)
        {
            if (a == null) throw new ArgumentNullException("a");
            if (s == null) throw new ArgumentNullException("s");
            bool resim = a.Tur == "resim" || a.Tur == "resimmetin";
            if (sayfa == null && (resim || (oturt && a.Tur == "tablo"))) throw new ArgumentNullException("sayfa");
            // The box is fitted before cropping and word selection, so both use the adjusted box.
            if (oturt) a.Kutu = Oturt(sayfa, s, a.Tur, a.Kutu);

            a.Paragraflar = new List<OcrParagrafi>();
            a.Tablo = new List<string[]>();
            // Only image kinds get a PNG; all others get null.
            a.Png = resim ? Kirp(sayfa, a.Kutu) : null;
            if (a.Tur != "resim")
            {
                // Words belong to the region when their box centre lies inside it.
                List<OcrKelimesi> ks = Icindekiler(s.Kelimeler, a.Kutu);
                if (ks.Count > 0)
                {
                    List<OcrBlogu> bloklar;
                    OcrSonucu sonuc = AlanSiralamasi(s, ks, a.Tur, sira, out bloklar);
                    // Tables become rows of tab-separated cells from paragraphs sorted line by
                    // line. Other kinds take the paragraphs of each block in order.
                    if (a.Tur == "tablo") a.Tablo = TabloYap(sonuc.Paragraflar);
                    else foreach (OcrBlogu b in bloklar) a.Paragraflar.AddRange(b.Paragraflar);
                }
            }
            // Set even when the region holds no words, so an empty region still counts as read.
            a.Okundu = true;
        }

        /// <summary>
        /// Sorts a region's words. Tables always use line order and return null blocks. Other kinds
        /// use the requested order, or "oto" when none is given.
        /// </summary>
        static OcrSonucu AlanSiralamasi(SayfaOkumasi s, List<OcrKelimesi> ks, string tur, string sira, out List<OcrBlogu> bloklar)
        {
            bloklar = null;
            if (tur == "tablo")
                return Ocr.Sirala(ks, "satir");
            OcrSonucu sonuc = Ocr.Sirala(ks, sira ?? "oto");
            // In automatic order, the blocks are re-sliced at large vertical gaps.
            bloklar = sonuc.Sira == "oto" ? Dilimler(sonuc, Boy(s)) : sonuc.Bloklar;
            // Alignment runs only when the page margins form a positive span.
            if (s.Sol < s.Sag) SayfaHizasi(bloklar, s.Sol, s.Sag, Boy(s));
            return sonuc;
        }

        /// <summary>
        /// Returns one entry per word or glued word: the text followed by x, y, width and height as
        /// fractions of the page. Returns null for image regions or when there are no entries.
        /// </summary>
        internal static List<object> KelimeJson(SayfaOkumasi s, MetinAlani a, string sira, bool okunmus, int g, int y)
        {
            if (a == null || a.Tur == "resim") return null;
            double gen = Math.Max(1, g), yuk = Math.Max(1, y);
            List<object> o = new List<object>();
            bool duz = a.Tur != "tablo" && a.Paragraflar != null;
            // Stored paragraphs are used only when the region was read and none of them is a table
            // paragraph. Otherwise the words are re-sorted from the page reading.
            if (duz) foreach (OcrParagrafi p in a.Paragraflar) if (p.Tablo) { duz = false; break; }
            if (okunmus && duz) ParagrafKelimeleri(o, a.Paragraflar, gen, yuk);
            else if (s != null)
            {
                List<OcrKelimesi> ks = Icindekiler(s.Kelimeler, a.Kutu);
                if (ks.Count > 0)
                {
                    List<OcrBlogu> bl;
                    OcrSonucu so = AlanSiralamasi(s, ks, a.Tur, sira, out bl);
                    // A null block list means table order, which lists words line by line. Table
                    // blocks inside other kinds are also listed by line.
                    if (bl == null) SatirKelimeleri(o, so.Satirlar, gen, yuk);
                    else foreach (OcrBlogu bb in bl)
                        if (bb.Tur == "tablo") SatirKelimeleri(o, bb.Satirlar, gen, yuk);
                        else ParagrafKelimeleri(o, bb.Paragraflar, gen, yuk);
                }
            }
            return o.Count > 0 ? o : null;
        }

        /// <summary>
        /// Tries the requested order, then "oto", "satir" and "sutun", skipping repeats. For
        /// example, "satir" tries satir, oto, sutun. It returns the first list whose words match
        /// the saved result h, or null if none does.
        /// </summary>
        internal static List<object> HazirKelimeJson(SayfaOkumasi s, MetinAlani a, IDictionary<string, object> h, string sira, int g, int y)
        {
            if (s == null || a == null || h == null || a.Tur == "resim") return null;
            List<string> kayit = KayitKelimeleri(h);
            List<string> sinanan = new List<string>();
            List<string> adaylar = new List<string>();
            adaylar.Add(sira ?? "oto");
            adaylar.AddRange(Siralar);
            foreach (string aday in adaylar)
            {
                if (sinanan.Contains(aday)) continue;
                sinanan.Add(aday);
                List<object> liste = KelimeJson(s, a, aday, false, g, y);
                if (liste != null && KelimelerUyar(liste, kayit)) return liste;
                // Tables always sort by line, so further orders would give the same list.
                if (a.Tur == "tablo") break;
            }
            return null;
        }
        /// <summary>
        /// The list's words, split on whitespace, must equal the saved words position by position.
        /// Below KelimeSiniri the counts must also match; at the cap, the list may be a prefix.
        /// </summary>
        static bool KelimelerUyar(List<object> l, List<string> kayit)
        {
            List<string> m = new List<string>();
            foreach (object parca in l) m.AddRange(Bosluksuz((string)((List<object>)parca)[0]));
            if (m.Count > kayit.Count || (l.Count < KelimeSiniri && m.Count != kayit.Count)) return false;
            for (int i = 0; i < m.Count; i++) if (m[i] != kayit[i]) return false;
            return true;
        }
        static string[] Bosluksuz(string m)
        {
            // A null separator array makes Split break on any whitespace; null text gives no
            // words.
            return (m ?? "").Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        }
        /// <summary>
        /// Collects the saved words in order from JSON shaped like the output of Json. Top-level
        /// table cells come first, then the paragraphs.
        /// </summary>
        static List<string> KayitKelimeleri(IDictionary<string, object> h)
        {
            List<string> r = new List<string>();
            object o;
            if (h.TryGetValue("tablo", out o)) TabloKelimeleri(r, o as IList);
            if (h.TryGetValue("paragraflar", out o) && o is IList)
                foreach (object ko in (IList)o)
                {
                    IDictionary<string, object> para = ko as IDictionary<string, object>;
                    if (para == null) continue;
                    object t;
                    if (para.TryGetValue("tablo", out t)) TabloKelimeleri(r, t as IList);
                    else if (para.TryGetValue("parcalar", out t) && t is IList)
                    {
                        // Run texts are joined without spaces before splitting, so a word split
                        // across bold and plain runs stays one word.
                        StringBuilder sb = new StringBuilder();
                        foreach (object o2 in (IList)t)
                        {
                            IDictionary<string, object> parca = o2 as IDictionary<string, object>;
                            object m;
                            if (parca != null && parca.TryGetValue("m", out m)) sb.Append(m as string);
                        }
                        r.AddRange(Bosluksuz(sb.ToString()));
                    }
                }
            return r;
        }
        static void TabloKelimeleri(List<string> l, IList t)
        {
            if (t == null) return;
            foreach (object sd in t) if (sd is IList) foreach (object h in (IList)sd) l.AddRange(Bosluksuz(h as string));
        }
        /// <summary>
        /// Stops as soon as KelimeSiniri entries exist. Spellings in Yazimlar take precedence over
        /// the raw OCR text.
        /// </summary>
        static void ParagrafKelimeleri(List<object> l, List<OcrParagrafi> ps, double g, double y)
        {
            foreach (OcrParagrafi p in ps)
            {
                List<object> son = null;
                for (int i = 0; i < p.Kelimeler.Count; i++)
                {
                    string m = i < p.Yazimlar.Count ? p.Yazimlar[i] : p.Kelimeler[i].Metin ?? "";
                    // An empty separator glues the word onto the previous entry, matching how the
                    // paragraph text is written.
                    if (son != null && i < p.Ayraclar.Count && p.Ayraclar[i] == "")
                        son[0] = (string)son[0] + m;
                    else
                    {
                        // The cap is checked only when a new entry would start; glued words still
                        // extend the last entry.
                        if (l.Count >= KelimeSiniri) return;
                        son = new List<object>();
                        son.Add(m);
                        l.Add(son);
                    }
                    // Each word appends its own four box numbers, so a glued entry holds four
                    // numbers per word it contains.
                    KutuEkle(son, p.Kelimeler[i].Kutu, g, y);
                }
            }
        }
        static void SatirKelimeleri(List<object> l, List<OcrSatiri> ss, double g, double y)
        {
            foreach (OcrSatiri s in ss) foreach (OcrKelimesi k in s.Kelimeler)
            {
                if (l.Count >= KelimeSiniri) return;
                List<object> o = new List<object>();
                o.Add(k.Metin ?? "");
                KutuEkle(o, k.Kutu, g, y);
                l.Add(o);
            }
        }
        /// <summary>
        /// Appends x, y, width and height, each divided by the page size and clamped to 0..1 with 4
        /// decimals.
        /// </summary>
        static void KutuEkle(List<object> o, RectangleF r, double g, double y)
        {
            o.Add(Oran4(r.X / g));
            o.Add(Oran4(r.Y / y));
            o.Add(Oran4(r.Width / g));
            o.Add(Oran4(r.Height / y));
        }
        static double Oran4(double v) { return Math.Round(Math.Max(0, Math.Min(1, v)), 4); }

        /// <summary>
        /// Fits a drawn box to its contents. The text part is the union of words whose centres are
        /// inside, padded by 0.3 word sizes. The ink part is the ink bounds padded by 0.2 word
        /// sizes and kept inside the original box. The result is their union clipped to the page;
        /// the original box is returned when nothing is found.
        /// </summary>
        public static RectangleF Oturt(Bitmap sayfa, SayfaOkumasi s, string tur, RectangleF kutu)
        {
            if (s == null) throw new ArgumentNullException("s");
            float h = Boy(s);
            RectangleF yaziAlani = RectangleF.Empty, ink = RectangleF.Empty;
            if (tur != "resim")
            {
                List<OcrKelimesi> kapsayan = Icindekiler(s.Kelimeler, kutu);
                // Padding can pull in more word centres, so collection repeats up to 5 times until
                // the word count stops changing.
                for (int tur2 = 0; tur2 < OturtmaTuru && kapsayan.Count > 0; tur2++)
                {
                    yaziAlani = RectangleF.Inflate(Birlesim(kapsayan), YaziPayi * h, YaziPayi * h);
                    List<OcrKelimesi> o = Icindekiler(s.Kelimeler, yaziAlani);
                    if (o.Count == kapsayan.Count) break;
                    kapsayan = o;
                }
            }
            if (tur != "metin")
            {
                if (sayfa == null) throw new ArgumentNullException("sayfa");
                RectangleF m = MurekkepKutusu(sayfa, kutu);
                if (!m.IsEmpty)
                {
                    // Ink is clipped to the drawn box, so only the text part can grow the region
                    // beyond it.
                    ink = RectangleF.Intersect(RectangleF.Inflate(m, ResimPayi * h, ResimPayi * h), kutu);
                }
            }
            RectangleF son = yaziAlani.IsEmpty ? ink : ink.IsEmpty ? yaziAlani : RectangleF.Union(yaziAlani, ink);
            if (son.IsEmpty) return kutu;
            son = RectangleF.Intersect(son, new RectangleF(0, 0, s.Genislik, s.Yukseklik));
            return son.IsEmpty ? kutu : son;
        }

        /// <summary>
        /// The edges are inclusive: a word centred exactly on the border is counted.
        /// </summary>
        static List<OcrKelimesi> Icindekiler(List<OcrKelimesi> ks, RectangleF r)
        {
            List<OcrKelimesi> s = new List<OcrKelimesi>();
            foreach (OcrKelimesi k in ks)
            {
                float cx = k.Kutu.X + k.Kutu.Width / 2, cy = k.Kutu.Y + k.Kutu.Height / 2;
                if (cx >= r.Left && cx <= r.Right && cy >= r.Top && cy <= r.Bottom) s.Add(k);
            }
            return s;
        }
        static RectangleF Birlesim(List<OcrKelimesi> ks)
        {
            // Requires at least one word; Oturt only calls it with a non-empty list.
            RectangleF r = ks[0].Kutu;
            for (int j = 1; j < ks.Count; j++) r = RectangleF.Union(r, ks[j].Kutu);
            return r;
        }
        static float Boy(SayfaOkumasi s)
        {
            // Without an OCR word size this falls back to the longer page side / 80, at least 8.
            // For example, 2480 px gives 31.
            return s.KelimeBoyu > 0 ? s.KelimeBoyu : Math.Max(8, Math.Max(s.Genislik, s.Yukseklik) / 80f);
        }

        /// <summary>
        /// Returns the tight bounds of ink within the box in page coordinates, or Empty. A pixel
        /// counts as ink when it is darker than 160 or saturated, meaning its max − min channel
        /// spread exceeds 35% of its max, so light coloured areas also count.
        /// </summary>
        internal static RectangleF MurekkepKutusu(Bitmap sayfa, RectangleF kutu)
        {
            Rectangle r = Rectangle.Intersect(Rectangle.FromLTRB(
                (int)Math.Floor(kutu.Left), (int)Math.Floor(kutu.Top),
                (int)Math.Ceiling(kutu.Right), (int)Math.Ceiling(kutu.Bottom)),
                new Rectangle(0, 0, sayfa.Width, sayfa.Height));
            if (r.Width < 1 || r.Height < 1) return RectangleF.Empty;
            int[] yat = new int[r.Height], dik = new int[r.Width];
            BitmapData kb = sayfa.LockBits(r, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                int st = kb.Stride;
                byte[] sat = new byte[r.Width * 4];
                for (int y = 0; y < r.Height; y++)
                {
                    Marshal.Copy(new IntPtr(kb.Scan0.ToInt64() + (long)y * st), sat, 0, sat.Length);
                    int i = 0;
                    for (int x = 0; x < r.Width; x++, i += 4)
                    {
                        int mavi = sat[i], yesil = sat[i + 1], kirmizi = sat[i + 2], a = sat[i + 3];
                        if (a < 255)
                        {
                            int az = 255 - a;
                            mavi = (mavi * a + 255 * az) / 255;
                            yesil = (yesil * a + 255 * az) / 255;
                            kirmizi = (kirmizi * a + 255 * az) / 255;
                        }
                        int yuk = Math.Max(kirmizi, Math.Max(yesil, mavi)),
                            alcak = Math.Min(kirmizi, Math.Min(yesil, mavi));
                        int gri = (kirmizi * 299 + yesil * 587 + mavi * 114) / 1000;
                        if (gri < ResimGri || yuk - alcak > ResimDoygunluk * yuk)
                        { yat[y]++; dik[x]++; }
                    }
                }
            }
            finally { sayfa.UnlockBits(kb); }
            // Rows need at least 0.5% of the width in ink pixels, and never fewer than 2, to stop
            // trimming. For example, 1000 px wide gives 5.
            int satirEsigi = Math.Max(2, (int)(MurekkepGurultusu * r.Width)),
                sutunEsigi = Math.Max(2, (int)(MurekkepGurultusu * r.Height));
            // The edges are trimmed inward until a row or column meets its threshold; an all-blank
            // box ends with ust > alt.
            int ust = 0, alt = r.Height - 1, sol = 0, sag = r.Width - 1;
            while (ust <= alt && yat[ust] < satirEsigi) ust++;
            while (alt >= ust && yat[alt] < satirEsigi) alt--;
            while (sol <= sag && dik[sol] < sutunEsigi) sol++;
            while (sag >= sol && dik[sag] < sutunEsigi) sag--;
            if (ust > alt || sol > sag) return RectangleF.Empty;
            return RectangleF.FromLTRB(r.X + sol, r.Y + ust, r.X + sag + 1, r.Y + alt + 1);
        }

        /// <summary>
        /// Splits automatic-order text into vertical slices at unusually large gaps and sorts each
        /// slice on its own. It returns the original blocks when there are fewer than three bands
        /// or no split is found.
        /// </summary>
        static List<OcrBlogu> Dilimler(OcrSonucu o, float h)
        {
            List<OcrKelimesi> ks = new List<OcrKelimesi>();
            foreach (OcrSatiri s in o.Satirlar) ks.AddRange(s.Kelimeler);
            if (ks.Count == 0) return new List<OcrBlogu>(o.Bloklar);
            // Words are sorted by top edge so that overlapping words join the band above them.
            ks.Sort(delegate (OcrKelimesi a, OcrKelimesi b) { return a.Kutu.Top.CompareTo(b.Kutu.Top); });
            List<List<OcrKelimesi>> grup = new List<List<OcrKelimesi>>();
            List<float> ust = new List<float>(), alt = new List<float>();
            foreach (OcrKelimesi k in ks)
            {
                int son = grup.Count;
                // A word joins the last band when its top is above that band's bottom. The band's
                // bottom then grows, so gaps between bands are never negative.
                if (son > 0 && k.Kutu.Top < alt[son - 1])
                {
                    grup[son - 1].Add(k);
                    alt[son - 1] = Math.Max(alt[son - 1], k.Kutu.Bottom);
                }
                else
                {
                    grup.Add(new List<OcrKelimesi>(new OcrKelimesi[] { k }));
                    ust.Add(k.Kutu.Top);
                    alt.Add(k.Kutu.Bottom);
                }
            }
            if (grup.Count < 3) return new List<OcrBlogu>(o.Bloklar);
            List<float> arar = new List<float>();
            for (int j = 1; j < grup.Count; j++) arar.Add(ust[j] - alt[j - 1]);
            arar.Sort();
            // Example: gaps 5, 6, 40 with h = 20 give a median of 6 and esik = 26, so only the 40
            // px gap splits.
            float esik = arar[arar.Count / 2] + DilimBoslugu * h;
            List<List<OcrKelimesi>> par = new List<List<OcrKelimesi>>();
            List<OcrKelimesi> hali = new List<OcrKelimesi>(grup[0]);
            for (int j = 1; j < grup.Count; j++)
            {
                if (ust[j] - alt[j - 1] > esik) { par.Add(hali); hali = new List<OcrKelimesi>(); }
                hali.AddRange(grup[j]);
            }
            par.Add(hali);
            if (par.Count == 1) return new List<OcrBlogu>(o.Bloklar);
            List<OcrBlogu> dilim = new List<OcrBlogu>();
            // Each slice is sorted with the same order mode as the whole region.
            foreach (List<OcrKelimesi> g in par) dilim.AddRange(Ocr.Sirala(g, o.Sira).Bloklar);
            return dilim;
        }

        /// <summary>
        /// Finds the left and right text margins from the lines of "metin" blocks. It returns false
        /// when no such line exists or the margins do not form a positive span.
        /// </summary>
        static bool SayfaKenarlari(List<OcrBlogu> bloklar, float h, out float L, out float R)
        {
            List<float> sol = new List<float>(), sag = new List<float>();
            float en = 0; L = float.MaxValue; R = float.MinValue;
            foreach (OcrBlogu b in bloklar) if (b.Tur == "metin") foreach (OcrSatiri s in b.Satirlar)
            { L = Math.Min(L, s.Kutu.Left); R = Math.Max(R, s.Kutu.Right); en = Math.Max(en, s.Kutu.Width); }
            if (L >= R) { L = R = 0; return false; }
            foreach (OcrBlogu b in bloklar) if (b.Tur == "metin") foreach (OcrSatiri s in b.Satirlar)
                if (s.Kutu.Width >= 0.6f * en)
                {
                    sol.Add(s.Kutu.Left); sag.Add(-s.Kutu.Right);
                }
            if (sol.Count >= 2)
            {
                // Right edges are negated so the same search finds the rightmost right edge shared
                // by two lines. With fewer than two voting lines the extreme edges are kept.
                L = PaylasilanUc(sol, h);
                R = -PaylasilanUc(sag, h);
            }
            return L < R;
        }
        /// <summary>
        /// Returns the smallest value that has a neighbour within h. For example, lefts 50, 100,
        /// 102 with h = 10 give 100, ignoring the lone outlier. When no pair is close it falls back
        /// to the upper median.
        /// </summary>
        static float PaylasilanUc(List<float> d, float h)
        {
            float[] s = d.ToArray();
            Array.Sort(s);
            for (int k = 0; k + 1 < s.Length; k++) if (s[k + 1] - s[k] <= h) return s[k];
            return s[s.Length / 2];
        }
        /// <summary>
        /// Re-cuts "metin" blocks that are not body text into one paragraph per line, with an
        /// alignment. Centred is checked first, then right, then left for blocks of short lines;
        /// blocks matching none are left unchanged.
        /// </summary>
        static void SayfaHizasi(List<OcrBlogu> bloklar, float L, float R, float h)
        {
            // pay is the allowed distance between a line centre and the text centre: 1.5 word
            // sizes, or 4% of the text width if that is larger.
            float orta = (L + R) / 2, pay = Math.Max(AltIcGenislik * h, AltBosluk * (R - L));
            foreach (OcrBlogu b in bloklar)
            {
                if (b.Tur != "metin" || b.Satirlar.Count == 0 || GovdeYazisi(b, h)) continue;
                bool eslenik = true, saga = true;
                foreach (OcrSatiri s in b.Satirlar)
                {
                    float mrk = (s.Kutu.Left + s.Kutu.Right) / 2;
                    // Centred needs every line near the centre and indented at least 3 word sizes
                    // from both margins.
                    if (!(Math.Abs(mrk - orta) <= pay && s.Kutu.Left >= L + 3f * h && s.Kutu.Right <= R - 3f * h)) eslenik = false;
                    // A line counts as right-aligned when it reaches within 1.5 word sizes of the
                    // right margin and starts at least 8 word sizes in. In blocks of up to 4
                    // lines, a line starting at or after the centre also counts.
                    bool sagaYasli = s.Kutu.Right >= R - AltIcGenislik * h && s.Kutu.Left >= L + 8f * h;
                    bool kisaSag = b.Satirlar.Count <= 4 && s.Kutu.Left >= orta - 0.5f * h;
                    if (!sagaYasli && !kisaSag) saga = false;
                }
                bool ara = b.Satirlar.Count >= 2;
                // Left-split blocks need at least two lines, all narrower than 60% of the text
                // width.
                foreach (OcrSatiri s in b.Satirlar) if (s.Kutu.Width >= 0.6f * (R - L)) ara = false;
                if (!eslenik && !saga && !ara) continue;
                string hiza = eslenik ? "orta" : saga ? "sag" : "sol";
                List<OcrParagrafi> yeni = new List<OcrParagrafi>();
                foreach (OcrSatiri s in b.Satirlar) yeni.Add(SatirParagrafi(s, hiza));
                b.Paragraflar = yeni;
            }
        }

        /// <summary>
        /// A block is body text when at least two of its lines span the block's full width within
        /// 1.5 word sizes on each side and are at least 20 word sizes wide. Single-line blocks
        /// never are.
        /// </summary>
        static bool GovdeYazisi(OcrBlogu b, float h)
        {
            if (b.Satirlar.Count < 2) return false;
            float sl = float.MaxValue, sh = float.MinValue;
            foreach (OcrSatiri s in b.Satirlar)
            { sl = Math.Min(sl, s.Kutu.Left); sh = Math.Max(sh, s.Kutu.Right); }
            int tamSatir = 0;
            foreach (OcrSatiri s in b.Satirlar)
                if (s.Kutu.Left <= sl + AltIcGenislik * h && s.Kutu.Right >= sh - AltIcGenislik * h
                    && s.Kutu.Width >= GovdeEnAz * h) tamSatir++;
            return tamSatir >= 2;
        }
        static OcrParagrafi SatirParagrafi(OcrSatiri s, string hiza)
        {
            OcrParagrafi p = new OcrParagrafi();
            p.Hiza = hiza;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Kelimeler.Count; i++)
            {
                // The first word gets an empty separator and the rest a single space, which keeps
                // ParagrafKelimeleri from gluing words.
                string araya = i == 0 ? "" : " ";
                sb.Append(araya).Append(s.Kelimeler[i].Metin);
                p.Kelimeler.Add(s.Kelimeler[i]);
                p.Yazimlar.Add(s.Kelimeler[i].Metin);
                p.Ayraclar.Add(araya);
            }
            p.Metin = sb.ToString();
            // Runs are built only after words, spellings and separators are filled in.
            p.ParcalariKur();
            return p;
        }
        /// <summary>
        /// Splits each paragraph text on tabs into cells and pads shorter rows with empty strings
        /// to the widest row. A null text becomes one empty cell.
        /// </summary>
        static List<string[]> TabloYap(List<OcrParagrafi> satirlar)
        {
            List<string[]> tablo = new List<string[]>();
            int en = 0;
            foreach (OcrParagrafi p in satirlar)
            {
                string[] h = (p.Metin ?? "").Split('\t');
                tablo.Add(h);
                en = Math.Max(en, h.Length);
            }
            for (int i = 0; i < tablo.Count; i++) if (tablo[i].Length != en)
            {
                string[] h = new string[en];
                for (int j = 0; j < en; j++) h[j] = j < tablo[i].Length ? tablo[i][j] : "";
                tablo[i] = h;
            }
            return tablo;
        }
        /// <summary>
        /// Crops the box from the page as PNG bytes. It returns null when the box lies outside the
        /// page.
        /// </summary>
        static byte[] Kirp(Bitmap sayfa, RectangleF kutu)
        {
            Rectangle r = Rectangle.Intersect(Rectangle.FromLTRB(
                (int)Math.Floor(kutu.Left), (int)Math.Floor(kutu.Top),
                (int)Math.Ceiling(kutu.Right), (int)Math.Ceiling(kutu.Bottom)),
                new Rectangle(0, 0, sayfa.Width, sayfa.Height));
            if (r.Width < 1 || r.Height < 1) return null;
            // The crop is 24-bit and cleared to white, so transparent page pixels come out blended
            // over white.
            using (Bitmap b = new Bitmap(r.Width, r.Height, PixelFormat.Format24bppRgb))
            {
                b.SetResolution(sayfa.HorizontalResolution, sayfa.VerticalResolution);
                using (Graphics g = Graphics.FromImage(b))
                {
                    g.Clear(Color.White);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    // Nearest-neighbour sampling with half-pixel offset copies pixels one to one
                    // without blur.
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                    g.DrawImage(sayfa, new Rectangle(0, 0, r.Width, r.Height), r, GraphicsUnit.Pixel);
                }
                using (MemoryStream m = new MemoryStream())
                {
                    b.Save(m, ImageFormat.Png);
                    return m.ToArray();
                }
            }
        }

        /// <summary>
        /// Builds the region's dictionary. The box is x, y, width and height as page fractions with
        /// 5 decimals; width and height are taken from the clamped edges, so the box never extends
        /// past the page.
        /// </summary>
        public static Dictionary<string, object> Json(MetinAlani a, int g, int y)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            double gen = Math.Max(1, g), yuk = Math.Max(1, y);
            double ax = Oran(a.Kutu.Left / gen), ay = Oran(a.Kutu.Top / yuk),
                   ex = Oran(a.Kutu.Right / gen), ey = Oran(a.Kutu.Bottom / yuk);
            d["id"] = a.Id;
            d["tur"] = a.Tur;
            d["kutu"] = new double[] { ax, ay, Math.Round(Math.Max(0, ex - ax), 5), Math.Round(Math.Max(0, ey - ay), 5) };
            d["sira"] = a.Sira;
            d["okundu"] = a.Okundu;
            // Table regions return here with only their rows; no paragraphs or image are added.
            if (a.Tur == "tablo") { d["tablo"] = a.Tablo ?? new List<string[]>(); return d; }
            if (a.Tur == "resim" || a.Tur == "resimmetin")
                d["resim"] = a.Png != null ? "data:image/png;base64," + Convert.ToBase64String(a.Png) : null;
            if (a.Tur != "resim")
                d["paragraflar"] = ParagrafJson(a.Paragraflar);
            return d;
        }
        /// <summary>
        /// Writes paragraphs as alignment, indent and runs. Consecutive table paragraphs are merged
        /// into one entry holding their rows, at the place where the run of table paragraphs ended.
        /// </summary>
        static List<object> ParagrafJson(List<OcrParagrafi> l)
        {
            List<object> o = new List<object>();
            List<OcrParagrafi> tablo = new List<OcrParagrafi>();
            if (l != null) foreach (OcrParagrafi p in l)
            {
                if (p.Tablo) { tablo.Add(p); continue; }
                TabloKoy(o, tablo);
                List<object> parcalar = new List<object>();
                foreach (OcrParca pc in p.Parcalar)
                {
                    Dictionary<string, object> d = new Dictionary<string, object>();
                    // Italic is always written as false.
                    d["m"] = pc.Metin; d["k"] = pc.Kalin; d["i"] = false; d["a"] = pc.AltiCizili;
                    parcalar.Add(d);
                }
                Dictionary<string, object> para = new Dictionary<string, object>();
                para["hiza"] = p.Hiza; para["girinti"] = p.Girinti; para["parcalar"] = parcalar;
                o.Add(para);
            }
            TabloKoy(o, tablo);
            return o;
        }
        /// <summary>
        /// Writes the collected table paragraphs as one entry and empties the list, so the caller
        /// can reuse it for the next run.
        /// </summary>
        static void TabloKoy(List<object> ps, List<OcrParagrafi> tablo)
        {
            if (tablo.Count == 0) return;
            Dictionary<string, object> p = new Dictionary<string, object>();
            p["tablo"] = TabloYap(tablo);
            ps.Add(p);
            tablo.Clear();
        }
        /// <summary>
        /// Clamps to 0..1 and rounds to 5 decimals.
        /// </summary>
        static double Oran(double v) { return Math.Round(Math.Max(0, Math.Min(1, v)), 5); }
    }
}
