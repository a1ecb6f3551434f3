/*
 * Reads Turkish text from a System.Drawing bitmap with the Windows.Media.Ocr engine and orders the
 * words into lines, paragraphs and column or table blocks. BolgeKelimeleri clips the requested
 * area, shrinks it to fit the engine's size limit, and reads it through Tani. Tani draws the area
 * onto a white-bordered canvas, sharpens it to gray, recognizes it under a lock, and maps each
 * word box back to source-image coordinates. When the median word height is small, the area is
 * read again enlarged, split into overlapping horizontal bands by BantlaTani if the pixel count is
 * high. Sirala then splits words recursively along empty vertical gutters, detects tables, groups
 * words into lines and lines into paragraphs, and joins paragraph texts with CRLF. The engine is
 * created lazily and kept in a static field, and SonBantSayisi is static state overwritten by
 * every enlarged read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;

namespace SeldeTor
{
    internal static class Ocr
    {
        public const string DilYokIletisi =
            "Windows'ta Türkçe yazı okuma paketi yüklü değil. "
            + "Ayarlar › Zaman ve dil › Dil'den Türkçe'yi ekleyin.";

        /// <summary>
        /// The margin is added on all four sides of the canvas, and it is also subtracted twice
        /// from the engine's maximum dimension so the padded canvas still fits.
        /// </summary>
        private const int Kenar = 24; // Görüntünün etrafına eklenen beyaz kenar
        /// <summary>
        /// Compared with the median word height in canvas pixels at the scale of the first read,
        /// not in source pixels.
        /// </summary>
        internal const float KucukYazi = 20f; // Bundan kısa yazı "küçük yazı"
        // Küçük yazı bu boya ulaşacak biçimde büyütülüp yeniden okunur.
        internal const float HedefBoy = 40f;
        /// <summary>
        /// With a median height below 20, HedefBoy / height is above 2, so this 3× cap and the
        /// engine size limit are what actually bound the enlargement.
        /// </summary>
        internal const float EnCokBuyutme = 3f; // En çok büyütme katı
        // Büyütülmüş bölge bundan çok piksel tutarsa yatay bantlara bölünerek okunur.
        internal const int BantPiksel = 8000000;
        // Son okumada kaç bant kullanıldı?
        internal static int SonBantSayisi;

        /// <summary>
        /// Guards the lazy creation of motor.
        /// </summary>
        private static readonly object MotorKilidi = new object();
        /// <summary>
        /// Serializes RecognizeAsync calls so that only one recognition runs on the shared engine
        /// at a time, whatever thread calls in.
        /// </summary>
        private static readonly object OkumaKilidi = new object();
        private static OcrEngine motor;

        // Sayfaların metinlerini boş satırla ayırarak birleştirir.
        internal static string SayfalariBirlestir(IEnumerable<string> sayfalar)
        {
            List<string> parcalar = new List<string>();
            if (sayfalar != null)
            {
                foreach (string sayfa in sayfalar)
                {
                    // Null and all-whitespace pages are skipped, so a null or empty sequence gives
                    // "".
                    var duz = sayfa == null ? "" : sayfa.Trim();
                    if (duz.Length > 0) parcalar.Add(duz);
                }
            }
            return string.Join("\r\n\r\n", parcalar.ToArray());
        }

        // Türkçe OCR dili kurulu mu?
        public static bool DilVar()
        {
            // Any exception from looking up or creating the engine counts as "not installed".
            try { return TurkceMotor() != null; }
            catch (Exception) { return false; }
        }

        // Resmin tamamını, okuma sırasına göre okur.
        public static OcrSonucu Oku(Bitmap resim)
        {
            return Oku(resim, "oto");
        }

        public static OcrSonucu Oku(Bitmap resim, string sira)
        {
            if (resim == null) throw new ArgumentNullException("resim");
            // The full-image rectangle is clipped again inside BolgeKelimeleri, so reading the
            // whole picture goes through the same path as a region.
            return BolgeOku(resim, new RectangleF(0, 0, resim.Width, resim.Height), sira);
        }

        // Yalnız belli bir bölgeyi okur; kutular resmin koordinatlarındadır.
        public static OcrSonucu BolgeOku(Bitmap resim, RectangleF bolge)
        {
            return BolgeOku(resim, bolge, "oto");
        }

        public static OcrSonucu BolgeOku(Bitmap resim, RectangleF bolge, string sira)
        {
            List<OcrKelimesi> ks = BolgeKelimeleri(resim, bolge);
            // A region that clips to nothing comes back as null and yields an empty OcrSonucu.
            return ks == null ? new OcrSonucu() : Sirala(ks, sira);
        }

        // Resmin tamamını okur, yalnız merkezi tutulan kutuda kalan kelimeleri sıralar.
        public static OcrSonucu Oku(Bitmap resim, string sira, RectangleF tutulan)
        {
            if (resim == null) throw new ArgumentNullException("resim");
            // The whole image is recognized, not just the box, so words cut by the box edge are
            // still read in context; MerkeziIcinde then keeps a word only if its centre lies
            // inside.
            List<OcrKelimesi> ks =
                BolgeKelimeleri(resim, new RectangleF(0, 0, resim.Width, resim.Height));
            return ks == null
                ? new OcrSonucu()
                : Sirala(MerkeziIcinde(ks, tutulan), sira);
        }

        // Merkezi kutunun içinde kalan kelimeler.
        internal static List<OcrKelimesi> MerkeziIcinde(List<OcrKelimesi> l, RectangleF kutu)
        {
            var dondur = new List<OcrKelimesi>();
            if (l == null) return dondur;
            foreach (OcrKelimesi k in l)
            {
                if (k == null) continue;
                float mx = k.Kutu.Left + k.Kutu.Width / 2f;
                float my = k.Kutu.Top + k.Kutu.Height / 2f;
                // The box edges are inclusive. A null list gives an empty list, and null words are
                // skipped.
                if (mx >= kutu.Left && mx <= kutu.Right
                    && my >= kutu.Top && my <= kutu.Bottom)
                    dondur.Add(k);
            }
            return dondur;
        }

        // Bölgedeki kelimeler; yazı küçükse bölge büyütülerek yeniden okunur.
        private static List<OcrKelimesi> BolgeKelimeleri(Bitmap resim, RectangleF bolge)
        {
            if (resim == null) throw new ArgumentNullException("resim");
            OcrEngine m = TurkceMotor();
            // Unlike DilVar, this throws so callers can show the missing-language message.
            if (m == null) throw new OcrDilYokHatasi();

            // Floor and ceiling take in partly covered pixels, and the Min/Max clip to the image;
            // a region fully outside gives width or height below 1 and null.
            int x0 = Math.Max(0, (int)Math.Floor(bolge.Left));
            int y0 = Math.Max(0, (int)Math.Floor(bolge.Top));
            int x1 = Math.Min(resim.Width, (int)Math.Ceiling(bolge.Right));
            int y1 = Math.Min(resim.Height, (int)Math.Ceiling(bolge.Bottom));
            if (x1 - x0 < 1 || y1 - y0 < 1) return null;

            Rectangle alan = new Rectangle(x0, y0, x1 - x0, y1 - y0);

            // Motorun kabul ettiği en büyük boyuta sığacak biçimde küçült.
            float etkin = 1f;
            int azami = (int)OcrEngine.MaxImageDimension - 2 * Kenar;
            // If the larger side exceeds the limit, both sides shrink by the same factor; a region
            // twice the allowed size reads at etkin = 0.5.
            if (azami > 0 && Math.Max(alan.Width, alan.Height) > azami)
                etkin = (float)azami / Math.Max(alan.Width, alan.Height);

            float kaynakBoy;
            List<OcrKelimesi> ks = Tani(m, resim, alan, etkin, out kaynakBoy);
            // kaynakBoy is 0 when nothing was read, so an empty page is not enlarged.
            if (kaynakBoy > 0 && kaynakBoy < KucukYazi)
            {
                // With etkin = 1 and median height 12, 40/12 = 3.33 is capped at 3. With height
                // 18, olcek is 40/18 ≈ 2.22.
                float olcek = etkin * Math.Min(EnCokBuyutme, HedefBoy / kaynakBoy);
                if (azami > 0)
                    olcek = Math.Min(olcek, (float)azami / Math.Max(alan.Width, alan.Height));
                // Since the factor is above 2 for any height below 20, this 1.25 threshold rejects
                // only when the engine size clamp has pulled olcek down.
                if (olcek >= etkin * 1.25f)
                {
                    List<OcrKelimesi> buyuk =
                        BantlaTani(m, resim, alan, olcek, kaynakBoy / etkin);
                    // If the enlarged read finds nothing, the first read is kept.
                    if (buyuk.Count > 0)
                    {
                        ks = buyuk;
                    }
                    // Every word is passed to YazimDuzeltici.BuyukI with the two previous and the
                    // next word texts, in list order, whether or not the enlarged result replaced
                    // the first one.
                    for (int i = 0; i < ks.Count; i++)
                    {
                        ks[i].Metin = YazimDuzeltici.BuyukI(ks[i].Metin,
                            i > 0 ? ks[i - 1].Metin : null,
                            i > 1 ? ks[i - 2].Metin : null,
                            i + 1 < ks.Count ? ks[i + 1].Metin : null);
                    }
                }
            }
            return ks;
        }

        // Büyütülmüş resim çok büyükse bölgeyi yatay bantlara bölüp ayrı ayrı okur;
        // bantlar birbirine biraz taşar, her kelime merkezinin düştüğü banda verilir.
        private static List<OcrKelimesi> BantlaTani(OcrEngine m, Bitmap resim,
            Rectangle r, float olcek, float kaynakBoy)
        {
            float boy;
            double piksel = (double)r.Width * olcek * r.Height * olcek;
            // The band count is the number of 8-megapixel chunks, capped so each band has at least
            // 40 source rows. A 1000×2000 region at 3× gives 18 million pixels, so ceil(2.25) = 3
            // bands; 2000/40 = 50 does not limit it.
            int n = Math.Min(Math.Max(1, r.Height / 40), (int)Math.Ceiling(piksel / BantPiksel));
            SonBantSayisi = Math.Max(1, n);
            if (n <= 1) return Tani(m, resim, r, olcek, out boy);

            // Bands are widened by about two text heights, at least 8 pixels, so a line lying on a
            // cut is fully seen by one of its neighbours. A height of 10 gives 20.
            int ara = Math.Max(8, (int)Math.Ceiling(2f * kaynakBoy));
            int[] sinir = BantSinirlari(resim, r, n, ara);
            var sonuc = new List<OcrKelimesi>();
            for (int i = 0; i < n; i++)
            {
                int ust = sinir[i];
                int alt = sinir[i + 1];
                // BantSinirlari can return equal neighbouring limits; such an empty band is
                // skipped.
                if (alt <= ust) continue;
                int y0 = Math.Max(r.Top, ust - ara);
                int y1 = Math.Min(r.Bottom, alt + ara);
                foreach (OcrKelimesi k in Tani(m, resim,
                    new Rectangle(r.X, y0, r.Width, y1 - y0), olcek, out boy))
                {
                    float my = k.Kutu.Y + k.Kutu.Height / 2f;
                    // Boxes are already in source coordinates. A word counts for the band holding
                    // its centre, in [ust, alt); the first band also takes everything above and
                    // the last everything below, so words read twice in overlaps are kept once.
                    if ((i == 0 || my >= ust) && (i == n - 1 || my < alt))
                        sonuc.Add(k);
                }
            }
            return sonuc;
        }

        // Bant sınırlarını eşit bölme noktalarının yakınında en az mürekkepli satıra koyar.
        private static int[] BantSinirlari(Bitmap resim, Rectangle r, int n, int ara)
        {
            double[] murekkep = new double[r.Height];
            BitmapData veri = resim.LockBits(r, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                byte[] satir = new byte[r.Width * 4];
                for (int y = 0; y < r.Height; y++)
                {
                    // Rows are copied one at a time by Stride, so any row padding never enters the
                    // sum.
                    Marshal.Copy(new IntPtr(veri.Scan0.ToInt64() + (long)y * veri.Stride),
                        satir, 0, satir.Length);
                    double toplam = 0d;
                    for (int x = 0; x < r.Width; x++)
                    {
                        int p = x * 4;
                        // Ink is 255 minus luminance (0.3 R + 0.59 G + 0.11 B). In the BGRA byte
                        // order of Format32bppArgb, p + 2 is red and p is blue.
                        toplam += 255d - (satir[p + 2] * 0.3 + satir[p + 1] * 0.59 + satir[p] * 0.11);
                    }
                    murekkep[y] = toplam;
                }
            }
            finally { resim.UnlockBits(veri); }

            int[] sinir = new int[n + 1];
            sinir[0] = r.Top;
            sinir[n] = r.Bottom;
            for (int i = 1; i < n; i++)
            {
                // The cut starts at the even split and moves to the row with the least ink within
                // ±ara of it. The search avoids the region's first and last row, and the
                // even-split row wins ties.
                int hedef = (int)((long)r.Height * i / n);
                int enIyi = hedef;
                for (int y = Math.Max(1, hedef - ara); y <= Math.Min(r.Height - 2, hedef + ara); y++)
                {
                    if (murekkep[y] < murekkep[enIyi]) enIyi = y;
                }
                // Taking the maximum with the previous limit keeps limits non-decreasing even when
                // search windows overlap.
                sinir[i] = Math.Max(sinir[i - 1], r.Top + enIyi);
            }
            return sinir;
        }

        // Bölgeyi beyaz kenarlı bir tuvale ölçekleyip keskinleştirir ve okur;
        // kutular özgün resmin koordinatlarına çevrilir.
        private static List<OcrKelimesi> Tani(OcrEngine m, Bitmap resim,
            Rectangle r, float olcek, out float boy)
        {
            // Rounding can give 0 for very thin regions, so both sides are forced to at least 1
            // pixel.
            int tw = Math.Max(1, (int)Math.Round(r.Width * olcek));
            int th = Math.Max(1, (int)Math.Round(r.Height * olcek));
            var sonuc = new List<OcrKelimesi>();
            var boylar = new List<float>();

            using (Bitmap tuval = new Bitmap(tw + 2 * Kenar, th + 2 * Kenar,
                PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(tuval))
                {
                    g.Clear(Color.White);
                    // At scale 1, nearest-neighbour with half-pixel offset copies pixels exactly.
                    // At any other scale, bicubic resampling is used.
                    if (olcek == 1f)
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                    }
                    else
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    }
                    g.DrawImage(resim, new Rectangle(Kenar, Kenar, tw, th), r, GraphicsUnit.Pixel);
                }
                // Sharpening runs after drawing, so the white margin and the text are both turned
                // into gray.
                Keskinlestir(tuval);

                using (SoftwareBitmap yazbm = YazilimBitmapYap(tuval))
                {
                    OcrResult r2;
                    {
                        bool kilit = false;
                        try
                        {
                            // The lock is taken with the ref flag so Exit runs only if Enter
                            // succeeded, even if an exception interrupts it.
                            Monitor.Enter(OkumaKilidi, ref kilit);
                            r2 = Bekle(m.RecognizeAsync(yazbm));
                        }
                        finally { if (kilit) Monitor.Exit(OkumaKilidi); }
                    }

                    foreach (OcrLine satir in r2.Lines)
                    {
                        foreach (OcrWord k in satir.Words)
                        {
                            if (string.IsNullOrEmpty(k.Text)) continue;
                            Rect kutu = k.BoundingRect;
                            var o = new OcrKelimesi();
                            o.Metin = YazimDuzeltici.Duzelt(k.Text);
                            // The margin is removed, the scale divided out, and the region origin
                            // added back. A word at canvas x = 124 with margin 24, scale 2 and
                            // region x 50 lands at 100/2 + 50 = 100.
                            o.Kutu = new RectangleF(
                                (float)((kutu.X - Kenar) / olcek + r.X),
                                (float)((kutu.Y - Kenar) / olcek + r.Y),
                                (float)(kutu.Width / olcek),
                                (float)(kutu.Height / olcek));
                            sonuc.Add(o);
                            // Heights are stored in canvas pixels, so the median returned below is
                            // at the scale just used.
                            boylar.Add((float)kutu.Height);
                        }
                    }
                }
            }

            boylar.Sort();
            // With an even count the upper of the two middle values is taken; with no words it is
            // 0.
            boy = boylar.Count > 0 ? boylar[boylar.Count / 2] : 0f; // ortanca boy
            return sonuc;
        }

        // Resmi griye çevirip 3x3 ortalamaya göre keskinleştirir.
        private static void Keskinlestir(Bitmap b)
        {
            BitmapData veri = b.LockBits(new Rectangle(0, 0, b.Width, b.Height),
                ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            try
            {
                int gen = b.Width;
                int yuk = b.Height;
                int adim = veri.Stride;
                byte[] px = new byte[adim * yuk];
                Marshal.Copy(veri.Scan0, px, 0, px.Length);

                float[] gri = new float[gen * yuk];
                for (int y = 0; y < yuk; y++)
                {
                    for (int x = 0; x < gen; x++)
                    {
                        int j = y * adim + x * 4;
                        // The gray plane is kept separate so every sharpened pixel uses its
                        // unsharpened neighbours, not ones already changed in this pass.
                        gri[y * gen + x] = px[j + 2] * 0.3f + px[j + 1] * 0.59f + px[j] * 0.11f;
                    }
                }

                for (int y = 0; y < yuk; y++)
                {
                    for (int x = 0; x < gen; x++)
                    {
                        float v = gri[y * gen + x];
                        float yeni = v;
                        if (x > 0 && y > 0 && x < gen - 1 && y < yuk - 1)
                        {
                            int ust = (y - 1) * gen + x;
                            int orta = y * gen + x;
                            int alt = (y + 1) * gen + x;
                            float ort = (gri[ust - 1] + gri[ust] + gri[ust + 1]
                                + gri[orta - 1] + v + gri[orta + 1]
                                + gri[alt - 1] + gri[alt] + gri[alt + 1]) / 9f;
                            // Unsharp mask: 2v − mean of the 3×3 neighbourhood. A 100 pixel next
                            // to lighter pixels averaging 120 becomes 80, so edges get stronger.
                            // Edge pixels are only turned gray.
                            yeni = v + (v - ort);
                        }
                        // The value is clamped to 0–255 and rounded. Alpha is forced to 255, so
                        // the premultiplied format used later equals plain BGRA.
                        byte deger = (byte)(yeni <= 0f ? 0 : yeni >= 255f ? 255 : (int)(yeni + 0.5f));
                        int t = y * adim + x * 4;
                        px[t] = deger;
                        px[t + 1] = deger;
                        px[t + 2] = deger;
                        px[t + 3] = 255;
                    }
                }
                Marshal.Copy(px, 0, veri.Scan0, px.Length);
            }
            finally { b.UnlockBits(veri); }
        }

        // Türkçe OCR motoru; bir kez kurulur, dil yoksa null.
        private static OcrEngine TurkceMotor()
        {
            lock (MotorKilidi)
            {
                if (motor != null) return motor;

                Language dil = null;
                var tr = new Language("tr");
                // The neutral "tr" tag is tried first; otherwise the first installed recognizer
                // whose tag starts with "tr-" is used.
                if (OcrEngine.IsLanguageSupported(tr))
                {
                    dil = tr;
                }
                else
                {
                    foreach (Language l in OcrEngine.AvailableRecognizerLanguages)
                    {
                        string etiket = l.LanguageTag ?? "";
                        if (etiket.StartsWith("tr-", StringComparison.OrdinalIgnoreCase))
                        {
                            dil = l;
                            break;
                        }
                    }
                }
                // A failed creation leaves motor null, so the lookup is tried again on the next
                // call instead of being cached as missing.
                if (dil != null) motor = OcrEngine.TryCreateFromLanguage(dil);
                return motor;
            }
        }

        private static SoftwareBitmap YazilimBitmapYap(Bitmap b)
        {
            BitmapData veri = b.LockBits(new Rectangle(0, 0, b.Width, b.Height),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            int satirBoyu = b.Width * 4;
            byte[] px = new byte[satirBoyu * b.Height];
            try
            {
                for (int y = 0; y < b.Height; y++)
                {
                    // Rows are packed at exactly width × 4 bytes, dropping stride padding, because
                    // CreateCopyFromBuffer is given only width and height.
                    Marshal.Copy(new IntPtr(veri.Scan0.ToInt64() + (long)y * veri.Stride),
                        px, y * satirBoyu, satirBoyu);
                }
            }
            finally { b.UnlockBits(veri); }

            IBuffer tampon = CryptographicBuffer.CreateFromByteArray(px);
            return SoftwareBitmap.CreateCopyFromBuffer(tampon, BitmapPixelFormat.Bgra8,
                b.Width, b.Height, BitmapAlphaMode.Premultiplied);
        }

        // Zaman uyumsuz işlemin bitmesini bekleyip sonucunu verir.
        private static T Bekle<T>(IAsyncOperation<T> islem)
        {
            // An operation that already finished skips the wait and returns its result directly.
            if (islem.Status == AsyncStatus.Started)
            {
                using (var bitti = new ManualResetEvent(false))
                {
                    islem.Completed = (i, d) => bitti.Set();
                    bitti.WaitOne();
                }
            }
            return islem.GetResults();
        }

        internal static OcrSonucu Sirala(List<OcrKelimesi> kelimeler)
        {
            return Sirala(kelimeler, "oto");
        }

        // Sıra: "oto" (sütun ve tablo aranır), "satir" (tek tablo gibi satır satır),
        // "sutun" (sütunlara bölünür, tablo aranmaz).
        internal static OcrSonucu Sirala(List<OcrKelimesi> kelimeler, string sira)
        {
            var sonuc = new OcrSonucu();
            // A null order is stored as "oto"; any value other than "satir" or "sutun" behaves
            // like "oto".
            sonuc.Sira = sira ?? "oto";
            if (kelimeler == null || kelimeler.Count == 0) return sonuc;

            var boylar = new List<float>();
            foreach (var k in kelimeler) boylar.Add(k.Kutu.Height);
            boylar.Sort();
            // The median word height, at least 1, is the unit for every layout threshold below:
            // gutters, indents, cell gaps and alignment.
            float h = Math.Max(1f, boylar[boylar.Count / 2]);
            sonuc.KelimeBoyu = h;

            var bloklar = new List<Blok>();
            // "satir" treats all words as one table block, read line by line with tab-separated
            // cells. "sutun" splits into columns without looking for tables.
            if (sira == "satir")
                bloklar.Add(new Blok(new List<OcrKelimesi>(kelimeler), true));
            else
                Bol(new List<OcrKelimesi>(kelimeler), h, 0, sira != "sutun", bloklar);

            foreach (Blok b in bloklar)
            {
                List<OcrSatiri> bsatirlar =
                    b.Tablo ? TabloSatirlari(b.Kelimeler, h) : SatirlaraAyir(b.Kelimeler);
                sonuc.Satirlar.AddRange(bsatirlar);

                var blok = new OcrBlogu();
                blok.Tur = b.Tablo ? "tablo" : "metin";
                blok.Kutu = Birlesim(b.Kelimeler);
                blok.Satirlar.AddRange(bsatirlar);
                if (!b.Tablo)
                {
                    blok.Paragraflar.AddRange(Paragraflar(bsatirlar, h));
                }
                else
                {
                    // Tablonun her satırı ayrı bir paragraftır.
                    foreach (OcrSatiri s in bsatirlar)
                    {
                        var p = new OcrParagrafi();
                        p.Metin = s.Metin;
                        p.Tablo = true;
                        p.ParcalariKur();
                        blok.Paragraflar.Add(p);
                    }
                }
                sonuc.Paragraflar.AddRange(blok.Paragraflar);
                sonuc.Bloklar.Add(blok);
            }

            var s2 = new StringBuilder();
            // Paragraph texts from all blocks are joined by a single CRLF in block order.
            for (int i = 0; i < sonuc.Paragraflar.Count; i++)
            {
                if (i > 0) s2.Append("\r\n");
                s2.Append(sonuc.Paragraflar[i].Metin);
            }
            sonuc.Metin = s2.ToString();
            return sonuc;
        }

        // Madde ya da numaralı liste başı: yeni paragraf.
        private static readonly Regex ListeImi =
            new Regex(@"^(\d{1,3}[\.\)\-]|[a-zçğıöşü]\)|[-•–·*])\s");

        private static List<OcrParagrafi> Paragraflar(List<OcrSatiri> satirlar, float h)
        {
            var dondur = new List<OcrParagrafi>();
            if (satirlar.Count == 0) return dondur;

            // L and R are the block's outer left and right edges; "full" and "indented" are
            // measured against them.
            float L = float.MaxValue, R = float.MinValue;
            foreach (var s in satirlar)
            {
                L = Math.Min(L, s.Kutu.Left);
                R = Math.Max(R, s.Kutu.Right);
            }

            // Satırlar arası tipik (ortanca) boşluk.
            var aralar = new List<float>();
            for (int i = 1; i < satirlar.Count; i++)
                aralar.Add(satirlar[i].Kutu.Top - satirlar[i - 1].Kutu.Bottom);
            aralar.Sort();
            // The median gap between consecutive lines; a gap well above it starts a new
            // paragraph.
            float tipik = aralar.Count > 0 ? aralar[aralar.Count / 2] : 0f;

            int bas = 0;
            // The loop runs to Count so the last open paragraph is always flushed.
            for (int i = 1; i <= satirlar.Count; i++)
            {
                bool bol;
                if (i == satirlar.Count)
                {
                    bol = true;
                }
                else
                {
                    var onceki = satirlar[i - 1];
                    var simdiki = satirlar[i];
                    // The previous line counts as running on if it reaches within 1.5h of R. It
                    // also does if it has no sentence end and is not mostly capitals, and it
                    // either reaches within 6h of R or spans 60% of the block while the current
                    // line is full.
                    bool doluydu = Dolu(onceki, R, h)
                        || (!CumleSonu(onceki.Metin) && !BuyukHarfli(onceki.Metin)
                            && (onceki.Kutu.Right >= R - 6f * h
                                || onceki.Kutu.Width >= 0.6f * (R - L) && Dolu(simdiki, R, h)));
                    // With h = 10 and typical gap 4, a gap above 10 breaks the paragraph. So does
                    // a previous line under 150 wide, or a current line starting more than 12
                    // right of L.
                    bol = !doluydu
                        || onceki.Kutu.Width < 15f * h          // çok kısa satır (başlık/caption)
                        || simdiki.Kutu.Left > L + 1.2f * h     // hanging indent: paragraf başı
                        || simdiki.Kutu.Top - onceki.Kutu.Bottom > tipik + 0.6f * h
                        || ListeImi.IsMatch(simdiki.Metin ?? "");
                }
                if (!bol) continue;
                dondur.Add(Paragraf(satirlar, bas, i, L, R, h));
                bas = i;
            }
            return dondur;
        }

        private static bool Dolu(OcrSatiri s, float R, float h)
        {
            // A line is full when it ends no more than 1.5 word heights short of the block's right
            // edge.
            return s.Kutu.Right >= R - 1.5f * h;
        }

        // Harflerinin çoğu büyük olan satır (başlık gibi).
        private static bool BuyukHarfli(string metin)
        {
            string s = metin ?? "";
            int harf = 0, buyuk = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (!char.IsLetter(c)) continue;
                harf++;
                if (char.IsUpper(c)) buyuk++;
            }
            // At least four letters, with 80% or more upper case. "ÖZET" qualifies, while "ABC" is
            // too short.
            return harf >= 4 && buyuk >= 0.8 * harf;
        }

        // Satır bir cümle sonunda bitiyor mu?
        private static bool CumleSonu(string metin)
        {
            string s = (metin ?? "").TrimEnd();
            // Empty text counts as a sentence end, so an empty line never runs on into the next.
            if (s.Length == 0) return true;
            return ".:;!?…".IndexOf(s[s.Length - 1]) >= 0;
        }

        private static OcrParagrafi Paragraf(List<OcrSatiri> satirlar, int bas, int son,
            float L, float R, float h)
        {
            var p = new OcrParagrafi();
            var metin = new StringBuilder();
            for (int i = bas; i < son; i++)
            {
                string t = satirlar[i].Metin ?? "";
                int n = metin.Length;
                string ara = "";
                if (n > 0)
                {
                    // "öğ-" + "retmek" → "öğretmek": satır sonunda bölünen kelime birleştirilir.
                    if (n >= 2 && metin[n - 1] == '-' && char.IsLetter(metin[n - 2])
                        && t.Length > 0 && char.IsLower(t[0]))
                    {
                        metin.Length = n - 1;
                        int sn = p.Yazimlar.Count - 1;
                        if (sn >= 0 && p.Yazimlar[sn].Length > 0
                            && p.Yazimlar[sn][p.Yazimlar[sn].Length - 1] == '-')
                            p.Yazimlar[sn] = p.Yazimlar[sn].Substring(0, p.Yazimlar[sn].Length - 1);
                    }
                    else
                    {
                        metin.Append(' ');
                        ara = " ";
                    }
                }
                metin.Append(t);
                var ks = satirlar[i].Kelimeler;
                for (int j = 0; j < ks.Count; j++)
                {
                    p.Kelimeler.Add(ks[j]);
                    p.Yazimlar.Add(ks[j].Metin ?? "");
                    // The first word of each line gets the line separator ("" after a joined
                    // hyphen, " " otherwise); later words get " ". This matches how SatirlaraAyir
                    // joins words.
                    p.Ayraclar.Add(j == 0 ? ara : " ");
                }
            }
            p.Metin = metin.ToString();

            var ilk = satirlar[bas].Kutu;
            // The first line is indented when it starts more than 1.2h right of the block's left
            // edge.
            bool girintili = ilk.Left > L + 1.2f * h;

            int aradaki = son - bas;
            if (aradaki >= 2)
            {
                bool duzgun = true;
                int dolu = 0;
                int icerde = aradaki - 1;
                for (int i = bas; i < son - 1; i++)
                {
                    if (Dolu(satirlar[i], R, h)) dolu++;
                    if (Math.Abs(satirlar[i].Kutu.Left - L) > 0.8f * h)
                    {
                        bool ilkSatirGirinti = (i == bas && girintili);
                        if (!ilkSatirGirinti) duzgun = false;
                    }
                }
                // Justified needs every line but the last to start within 0.8h of L (an indented
                // first line is allowed) and at least 80% of them full. Five lines give four inner
                // lines, so all four must be full.
                if (duzgun && dolu >= 0.8f * icerde)
                    p.Hiza = "iki";
            }
            else if (satirlar.Count >= 3)
            {
                if (Math.Abs((ilk.Left + ilk.Right) / 2f - (L + R) / 2f)
                        < 1.5f * h && ilk.Left > L + 2f * h)
                    p.Hiza = "orta";
                else if (ilk.Right >= R - 0.8f * h && ilk.Left > L + 6f * h)
                    p.Hiza = "sag";
            }

            // Indent is reported only for left or justified paragraphs.
            p.Girinti = girintili && (p.Hiza == "sol" || p.Hiza == "iki");
            p.ParcalariKur();
            return p;
        }

        // Kelimeleri oluklarından bölerek metin ve tablo bloklarına ayırır.
        private static void Bol(List<OcrKelimesi> ks, float h, int derinlik,
            bool tabloAra, List<Blok> bloklar)
        {
            // Tables are looked for before gutters, so a table is kept whole instead of being cut
            // into its columns.
            if (tabloAra && TabloMu(ks, h))
            {
                bloklar.Add(new Blok(ks, true));
                return;
            }
            float ol0, ol1;
            // Recursion stops at fewer than 4 words, depth above 16, or no gutter, and the words
            // become one text block.
            if (ks.Count < 4 || derinlik > 16
                || !OlukBul(ks, h, out ol0, out ol1))
            {
                bloklar.Add(new Blok(ks, false));
                return;
            }

            // Words are sent left or right by their centre against the gutter's right edge.
            var orta = ol1;
            var sol = new List<OcrKelimesi>();
            var sag = new List<OcrKelimesi>();
            // Bands are handled top to bottom. Columns collected above a band that crosses the
            // gutter are emitted before that band, and new ones start after it, which keeps
            // reading order around full-width headings.
            foreach (var b in Bantlar(ks, h))
            {
                if (Kesiyor(b, ol0, ol1, h))
                {
                    // Oluğu kesen bant (örneğin tam genişlik başlık) kendi başına bölünür.
                    Bosalt(sol, sag, h, derinlik, tabloAra, bloklar);
                    sol = new List<OcrKelimesi>();
                    sag = new List<OcrKelimesi>();
                    Bol(b, h, derinlik + 1, tabloAra, bloklar);
                    continue;
                }
                foreach (var k in b)
                    (Merkez(k) < orta ? sol : sag).Add(k);
            }
            Bosalt(sol, sag, h, derinlik, tabloAra, bloklar);
        }

        private static void Bosalt(List<OcrKelimesi> sol, List<OcrKelimesi> sag, float h,
            int derinlik, bool tabloAra, List<Blok> bloklar)
        {
            // Two sides that together form a table stay one table block. Otherwise the left side
            // is split and emitted before the right.
            if (tabloAra && sol.Count > 0 && sag.Count > 0)
            {
                var arada = new List<OcrKelimesi>(sol);
                arada.AddRange(sag);
                if (TabloMu(arada, h))
                {
                    bloklar.Add(new Blok(arada, true));
                    return;
                }
            }
            if (sol.Count > 0) Bol(sol, h, derinlik + 1, tabloAra, bloklar);
            if (sag.Count > 0) Bol(sag, h, derinlik + 1, tabloAra, bloklar);
        }

        // Kelimeler tablo mu? Satırların çoğu birden çok sütuna yayılmalı ve
        // en az bir sütunun hücreleri dar olmalı.
        private static bool TabloMu(List<OcrKelimesi> ks, float h)
        {
            // Fewer than 4 words or 2 lines, or no column separator, rule out a table at once.
            if (ks.Count < 4) return false;
            var satirlar = SatirlaraAyir(ks);
            if (satirlar.Count < 2) return false;

            var ayrac = SutunAyraclari(satirlar, h);
            if (ayrac.Count == 0) return false;

            var sol = new List<float>[ayrac.Count + 1];
            for (int i = 0; i < sol.Length; i++) sol[i] = new List<float>();

            int yayilmis = 0;
            foreach (var s in satirlar)
            {
                var cs = Hucreler(s.Kelimeler, h);
                int ilk = -1;
                bool farkli = false;
                foreach (var c in cs)
                {
                    int n = SutunNo(ayrac, c[0].Kutu.Left);
                    sol[n].Add(HucreSagi(c) - c[0].Kutu.Left);
                    if (ilk < 0) ilk = n;
                    else if (n != ilk) farkli = true;
                }
                if (farkli) yayilmis++;
            }
            // At least 60% of lines must have cells in more than one column; with 10 lines, 6 must
            // spread.
            if (yayilmis < 0.6f * satirlar.Count) return false;

            foreach (var l in sol)
            {
                if (l.Count == 0) continue;
                l.Sort();
                // A table also needs one column whose median cell width is under 8 word heights,
                // so two wide prose columns do not count.
                if (l[l.Count / 2] < 8f * h) return true;
            }
            return false;
        }

        private static int SutunNo(List<float> ayrac, float sol)
        {
            int n = 0;
            while (n < ayrac.Count && sol > ayrac[n]) n++;
            return n;
        }

        private static float HucreSagi(List<OcrKelimesi> c)
        {
            float r = float.MinValue;
            foreach (var k in c) r = Math.Max(r, k.Kutu.Right);
            return r;
        }

        // Tablo satırı: hücreler arasına sekme.
        private static List<OcrSatiri> TabloSatirlari(List<OcrKelimesi> ks, float h)
        {
            var satirlar = SatirlaraAyir(ks);
            var ayrac = SutunAyraclari(satirlar, h);
            if (ayrac.Count == 0) return satirlar;

            foreach (var s in satirlar)
            {
                // One slot per column. Several cells in the same column are joined with a space.
                var hucre = new string[ayrac.Count + 1];
                foreach (var c in Hucreler(s.Kelimeler, h))
                {
                    int n = SutunNo(ayrac, c[0].Kutu.Left);
                    var sb = new StringBuilder();
                    foreach (var k in c)
                    {
                        if (sb.Length > 0) sb.Append(' ');
                        sb.Append(k.Metin);
                    }
                    // Aynı sütuna düşen hücreler boşlukla birleşir.
                    hucre[n] = hucre[n] == null ? sb.ToString() : hucre[n] + " " + sb;
                }
                int son = hucre.Length - 1;
                while (son > 0 && hucre[son] == null) son--;
                var satirMetni = new StringBuilder();
                for (int i = 0; i <= son; i++)
                {
                    if (i > 0) satirMetni.Append('\t');
                    satirMetni.Append(hucre[i] ?? "");
                }
                s.Metin = satirMetni.ToString();
            }
            return satirlar;
        }

        // Satır içinde birbirine yakın kelimeler bir hücre olur.
        private static List<List<OcrKelimesi>> Hucreler(List<OcrKelimesi> satir, float h)
        {
            var cs = new List<List<OcrKelimesi>>();
            float sagi = float.MinValue;
            foreach (var k in satir)
            {
                // Words come in left-to-right order from SatirlaraAyir; a word starting less than
                // one word height past the cell's right edge joins that cell.
                if (cs.Count > 0 && k.Kutu.Left < sagi + h)
                {
                    cs[cs.Count - 1].Add(k);
                    sagi = Math.Max(sagi, k.Kutu.Right);
                }
                else
                {
                    cs.Add(new List<OcrKelimesi> { k });
                    sagi = k.Kutu.Right;
                }
            }
            return cs;
        }

        // Satırların çoğunda boş kalan dikey şeritlerin ortaları sütun ayracıdır.
        private static List<float> SutunAyraclari(List<OcrSatiri> satirlar, float h)
        {
            var d = new List<float>();
            if (satirlar.Count == 0) return d;

            float L = float.MaxValue, R = float.MinValue;
            foreach (var s in satirlar)
            {
                L = Math.Min(L, s.Kutu.Left);
                R = Math.Max(R, s.Kutu.Right);
            }
            int gen = (int)Math.Ceiling(R - L) + 1;
            // Widths outside 3–200000 pixels give no separators.
            if (gen < 3 || gen > 200000) return d;
            int[] fark = new int[gen + 1];
            foreach (var s in satirlar)
            {
                foreach (var c in Hucreler(s.Kelimeler, h))
                {
                    float sagi = HucreSagi(c);
                    int bas = Math.Max(0, (int)Math.Floor(c[0].Kutu.Left - L));
                    int son = Math.Min(gen - 1, (int)Math.Ceiling(sagi - L) - 1);
                    // Difference array: each cell adds 1 over its pixel span, and the running sum
                    // below gives, for each x, how many cells cover it.
                    if (son >= bas) { fark[bas]++; fark[son + 1]--; }
                }
            }
            // Integer quarter of the line count. With 8 lines, x positions covered by 2 or fewer
            // cells count as empty.
            int cok = satirlar.Count / 4;

            int birikim = 0;
            int t = 0;
            var dolu = new int[gen];
            for (int i = 0; i < gen; i++) { birikim += fark[i]; dolu[i] = birikim; }
            while (t < gen)
            {
                if (dolu[t] > cok) { t++; continue; }
                int b = t;
                while (b + 1 < gen && dolu[b + 1] <= cok) b++;
                // A strip touching the far left or right is margin, not a separator; an inner
                // strip at least h wide yields its midpoint.
                if (t > 0 && b < gen - 1 && b - t + 1 >= h)
                    d.Add(L + (t + b + 1) / 2f);
                t = b + 1;
            }
            return d;
        }

        // İki sütunu ayıran boş dikey şeridi (oluk) arar: önce sıkı, bulunamazsa
        // gevşek eşikle; en geniş ve iki yanı yeterli olan seçilir.
        private static bool OlukBul(List<OcrKelimesi> ks, float h, out float oluk0, out float oluk1)
        {
            oluk0 = oluk1 = 0f;

            float gL = float.MaxValue, gR = float.MinValue;
            foreach (var k in ks)
            {
                gL = Math.Min(gL, k.Kutu.Left);
                gR = Math.Max(gR, k.Kutu.Right);
            }
            int gen = (int)Math.Ceiling(gR - gL) + 1;
            if (gen < 3 || gen > 200000) return false;

            var bantlar = Bantlar(ks, h);
            // Same difference-array method as SutunAyraclari, but weighted by band height, so
            // bos[x] is the total height of bands with text at x.
            float[] fark = new float[gen + 1];
            float toplam = 0f;
            foreach (var b in bantlar)
            {
                float boy = BantBoyu(b);
                toplam += boy;
                foreach (var aralik in Araliklar(b, h))
                {
                    int bas = Math.Max(0, (int)Math.Floor(aralik[0] - gL));
                    int son = Math.Min(gen - 1, (int)Math.Ceiling(aralik[1] - gL) - 1);
                    if (son >= bas) { fark[bas] += boy; fark[son + 1] -= boy; }
                }
            }
            float[] bos = new float[gen];
            float t = 0f;
            for (int i = 0; i < gen; i++) { t += fark[i]; bos[i] = t; }

            bool bulundu = false;
            float enGenis = 0f;

            // First pass: x positions where text covers at most half the total height, in inner
            // strips at least 1.2h wide; the widest one passing YanlarYeterli wins.
            float esik = 0.5f * toplam;
            int x = 0;
            while (x < gen)
            {
                if (bos[x] > esik) { x++; continue; }
                int y = x;
                while (y + 1 < gen && bos[y + 1] <= esik) y++;
                if (x > 0 && y < gen - 1 && y - x + 1 >= 1.2f * h)
                {
                    // g1 is the exclusive right edge, one past the last empty position.
                    float g0 = gL + x, g1 = gL + y + 1f;
                    if (g1 - g0 > enGenis && YanlarYeterli(bantlar, g0, g1, h, toplam))
                    {
                        enGenis = g1 - g0;
                        oluk0 = g0;
                        oluk1 = g1;
                        bulundu = true;
                    }
                }
                x = y + 1;
            }

            if (!bulundu)
            {
                // The fallback pass runs only if the strict pass found nothing. It allows only 8%
                // coverage but accepts strips down to 0.6h.
                float dusuk = 0.08f * toplam;
                x = 0;
                while (x < gen)
                {
                    if (bos[x] > dusuk) { x++; continue; }
                    int y = x;
                    while (y + 1 < gen && bos[y + 1] <= dusuk) y++;
                    if (x > 0 && y < gen - 1 && y - x + 1 >= 0.6f * h)
                    {
                        float g0 = gL + x, g1 = gL + y + 1f;
                        if (g1 - g0 > enGenis && YanlarYeterli(bantlar, g0, g1, h, toplam))
                        {
                            enGenis = g1 - g0;
                            oluk0 = g0;
                            oluk1 = g1;
                            bulundu = true;
                        }
                    }
                    x = y + 1;
                }
            }
            return bulundu;
        }

        // Oluğun iki yanında da yeterince yazı var mı, oluğu kesen bantlar az mı?
        private static bool YanlarYeterli(List<List<OcrKelimesi>> bantlar,
            float g0, float g1, float h, float toplam)
        {
            float orta = g1;
            float girenToplam = 0f;
            RectangleF sag = RectangleF.Empty, sol = RectangleF.Empty;
            int sagAdet = 0, solAdet = 0;
            foreach (var b in bantlar)
            {
                if (Kesiyor(b, g0, g1, h))
                {
                    girenToplam += BantBoyu(b);
                    continue;
                }
                foreach (var k in b)
                {
                    // Sides are split by word centre against g1, the same rule Bol uses, so the
                    // check matches the split that will follow.
                    bool solda = Merkez(k) < orta;
                    if (solda) sol = solAdet++ == 0 ? k.Kutu : RectangleF.Union(sol, k.Kutu);
                    else sag = sagAdet++ == 0 ? k.Kutu : RectangleF.Union(sag, k.Kutu);
                }
            }
            // Bands crossing the gutter may cover at most half the total height. Each side needs
            // two or more words spanning at least 1.8h high and 4h wide.
            return girenToplam <= 0.5f * toplam
                && solAdet >= 2 && sagAdet >= 2
                && sol.Height >= 1.8f * h && sag.Height >= 1.8f * h
                && sol.Width >= 4f * h && sag.Width >= 4f * h;
        }

        // Bant oluğu kesiyor mu?
        private static bool Kesiyor(List<OcrKelimesi> bant, float g0, float g1, float h)
        {
            // With h = 20 the gutter 100–140 shrinks to 105–135. An interval 90–150 covers it and
            // 110–200 starts inside it, so both cross, while 138–200 does not.
            float boy = 0.25f * h;
            foreach (var aralik in Araliklar(bant, h))
                if (aralik[0] < g0 + boy && aralik[1] > g1 - boy
                    || aralik[0] > g0 + boy && aralik[0] < g1 - boy)
                    return true;
            return false;
        }

        // Bantta yazı tutan yatay aralıklar (yakın kelimeler birleşir).
        private static List<float[]> Araliklar(List<OcrKelimesi> bant, float h)
        {
            var k = new List<OcrKelimesi>(bant);
            k.Sort((a, b) => a.Kutu.Left.CompareTo(b.Kutu.Left));
            var cs = new List<float[]>();
            foreach (var o in k)
            {
                var son = cs.Count > 0 ? cs[cs.Count - 1] : null;
                // Words less than one word height apart merge into one interval. The float pairs
                // are created here, so widening son[1] does not touch any word box.
                if (son != null && o.Kutu.Left < son[1] + h)
                {
                    son[1] = Math.Max(son[1], o.Kutu.Right);
                    continue;
                }
                cs.Add(new float[] { o.Kutu.Left, o.Kutu.Right });
            }
            return cs;
        }

        // Dikeyde örtüşen kelimeler bir yatay bant olur.
        private static List<List<OcrKelimesi>> Bantlar(List<OcrKelimesi> ks, float h)
        {
            var k = new List<OcrKelimesi>(ks);
            k.Sort((a, b) => a.Kutu.Top.CompareTo(b.Kutu.Top));
            var bantlar = new List<List<OcrKelimesi>>();
            float alt = float.MinValue;
            foreach (var o in k)
            {
                // A word joins the current band if its top is above the band's running bottom
                // minus 0.1h, so lines that only touch at their edges stay separate.
                if (bantlar.Count > 0 && o.Kutu.Top < alt - 0.1f * h)
                {
                    bantlar[bantlar.Count - 1].Add(o);
                    alt = Math.Max(alt, o.Kutu.Bottom);
                }
                else
                {
                    bantlar.Add(new List<OcrKelimesi> { o });
                    alt = o.Kutu.Bottom;
                }
            }
            return bantlar;
        }

        private static float Merkez(OcrKelimesi k)
        {
            return k.Kutu.Left + k.Kutu.Width / 2f;
        }

        private static float BantBoyu(List<OcrKelimesi> bant)
        {
            float yt = float.MaxValue, ya = float.MinValue;
            foreach (var k in bant)
            {
                yt = Math.Min(yt, k.Kutu.Top);
                ya = Math.Max(ya, k.Kutu.Bottom);
            }
            // At least 1, so a zero-height band still carries weight in OlukBul.
            return Math.Max(1f, ya - yt);
        }

        private static RectangleF Birlesim(List<OcrKelimesi> ks)
        {
            // An empty list gives RectangleF.Empty, not a zero box at some position.
            if (ks.Count == 0) return RectangleF.Empty;
            RectangleF r = ks[0].Kutu;
            for (int i = 1; i < ks.Count; i++) r = RectangleF.Union(r, ks[i].Kutu);
            return r;
        }

        private static List<OcrSatiri> SatirlaraAyir(List<OcrKelimesi> ks)
        {
            var k = new List<OcrKelimesi>(ks);
            // Words are taken in order of vertical centre. Each joins the existing line with the
            // highest overlap, divided by the smaller height (at least 1).
            k.Sort((a, b) => (a.Kutu.Top + a.Kutu.Bottom).CompareTo(b.Kutu.Top + b.Kutu.Bottom));

            var satirlar = new List<Taslak>();
            foreach (var o in k)
            {
                Taslak enUygun = null;
                float enUygunOrt = 0f;
                foreach (var s in satirlar)
                {
                    float ortak = Math.Min(s.Alt, o.Kutu.Bottom) - Math.Max(s.Ust, o.Kutu.Top);
                    float oran = ortak / Math.Max(1f, Math.Min(s.Alt - s.Ust, o.Kutu.Height));
                    if (oran > enUygunOrt) { enUygunOrt = oran; enUygun = s; }
                }
                // A ratio below one half starts a new line. A line averaging 100–120 and a word
                // 108–128 overlap by 12 of 20, 0.6, so the word joins.
                if (enUygun == null || enUygunOrt < 0.5f)
                {
                    enUygun = new Taslak();
                    satirlar.Add(enUygun);
                }
                enUygun.Kelimeler.Add(o);
                enUygun.UstToplam += o.Kutu.Top;
                enUygun.AltToplam += o.Kutu.Bottom;
            }

            // Lines are ordered by the centre of their averaged top and bottom, then each line's
            // words by left edge.
            satirlar.Sort((a, b) => (a.Ust + a.Alt).CompareTo(b.Ust + b.Alt));

            var dondur = new List<OcrSatiri>();
            foreach (var s in satirlar)
            {
                s.Kelimeler.Sort((a, b) => a.Kutu.Left.CompareTo(b.Kutu.Left));
                var satir = new OcrSatiri();
                var m = new StringBuilder();
                for (int i = 0; i < s.Kelimeler.Count; i++)
                {
                    var o = s.Kelimeler[i];
                    if (i > 0) m.Append(' ');
                    m.Append(o.Metin);
                    satir.Kutu = i == 0 ? o.Kutu : RectangleF.Union(satir.Kutu, o.Kutu);
                    satir.Kelimeler.Add(o);
                }
                satir.Metin = m.ToString();
                dondur.Add(satir);
            }
            return dondur;
        }

        private sealed class Blok
        {
            public readonly List<OcrKelimesi> Kelimeler;
            public readonly bool Tablo;
            public Blok(List<OcrKelimesi> kelimeler, bool tablo)
            {
                Kelimeler = kelimeler;
                Tablo = tablo;
            }
        }

        private sealed class Taslak
        {
            public readonly List<OcrKelimesi> Kelimeler = new List<OcrKelimesi>();
            public float UstToplam, AltToplam;
            /// <summary>
            /// Averages of the word tops and bottoms. A Taslak is read only after a word has been
            /// added, so the count is never zero here.
            /// </summary>
            public float Ust { get { return UstToplam / Kelimeler.Count; } }
            public float Alt { get { return AltToplam / Kelimeler.Count; } }
        }
    }
}
