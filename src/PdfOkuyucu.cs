/*
 * Turns PDF bytes into one JPEG per page using the Windows PDF renderer. The bytes are copied into
 * an in-memory WinRT stream and the document is loaded. Up to the page limit, each page is
 * rendered to PNG with its long side at uzunKenar pixels, laid onto white, and saved as a JPEG
 * through GDI+ with a resolution that preserves the page's physical size. WinRT async calls are
 * waited on synchronously through a ManualResetEvent set from Completed, and calls from an STA
 * thread are moved to a joined MTA thread. Failures give a null list plus a message in hata; a
 * truncated document gives the list together with a notice.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Windows.Data.Pdf;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace SeldeTor
{
    // Seçilen PDF'in sayfalarını birer JPEG'e çevirir.
    internal static class PdfOkuyucu
    {
        public const int EnCokSayfa = 50;
        public const int UzunKenar = 2400;
        public const long JpegKalitesi = 90;
        public const long DosyaEnCokBayt = 100L * 1048576;
        public const string Acilamadi = "PDF açılamadı.";
        /// <summary>
        /// The "50" in this text is replaced when a different page limit is used.
        /// </summary>
        public const string IlkSayfalarAlindi = "PDF'in ilk 50 sayfası alındı.";
        public const string Vazgecildi = "Vazgeçildi.";

        // Çizim ayrı bir iş parçacığında yapılır: WinRT'nin arka plan (MTA)
        // iş parçacığı olmadan IAsyncOperation'lar asla tamamlanmıyor.
        internal static List<byte[]> SayfalariJpeg(byte[] pdf, int enCokSayfa, out string hata)
        {
            return SayfalariJpeg(pdf, enCokSayfa, UzunKenar, out hata);
        }

        internal static List<byte[]> SayfalariJpeg(byte[] pdf, int enCokSayfa,
            int uzunKenar, out string hata)
        {
            return SayfalariJpeg(pdf, enCokSayfa, uzunKenar, null, null, out hata);
        }

        internal static List<byte[]> SayfalariJpeg(byte[] pdf, int enCokSayfa,
            int uzunKenar, Action<int, int> ilerleme, Func<bool> iptal, out string hata)
        {
            // A limit below 1 is raised to 1 so that at least one page is read.
            if (enCokSayfa < 1) enCokSayfa = 1;
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
                return Cevir(pdf, enCokSayfa, uzunKenar, ilerleme, iptal, out hata);

            List<byte[]> sonuc = null;
            string h = Acilamadi;
            // hata is an out parameter, which an anonymous method cannot assign, so the result
            // passes through the local h and is copied out after Join.
            int n = enCokSayfa;
            Thread iş = new Thread(delegate()
            {
                sonuc = Cevir(pdf, n, uzunKenar, ilerleme, iptal, out h);
            });
            iş.SetApartmentState(ApartmentState.MTA);
            // The caller blocks in Join until the worker finishes; being a background thread, the
            // worker does not keep the process alive.
            iş.IsBackground = true;
            iş.Start();
            iş.Join();
            hata = h;
            return sonuc;
        }

        private static List<byte[]> Cevir(byte[] pdf, int enCokSayfa, int uzunKenar,
            Action<int, int> ilerleme, Func<bool> iptal, out string hata)
        {
            hata = null;
            try
            {
                // Çok kısa veri çözülmeye gitmeden elenir.
                if (pdf == null || pdf.Length < 8) throw new InvalidDataException("PDF boş.");
                List<byte[]> sonuclar = new List<byte[]>();
                using (var akim = new InMemoryRandomAccessStream())
                {
                    AkisaYaz(akim, pdf);
                    var belge = Bekle(PdfDocument.LoadFromStreamAsync(akim));
                    uint toplam = belge.PageCount;
                    if (toplam == 0) throw new InvalidDataException("PDF'te sayfa yok.");
                    // The number of pages taken is the smaller of the page count and the limit.
                    int alınan = (int)(toplam > (uint)enCokSayfa ? (uint)enCokSayfa : toplam);
                    Bildir(ilerleme, 0, alınan);
                    for (int n = 0; n < alınan; n++)
                    {
                        // Cancellation is checked before each page and discards the pages already
                        // rendered.
                        if (iptal != null && iptal()) { hata = Vazgecildi; return null; }
                        using (PdfPage sayfa = belge.GetPage((uint)n))
                            sonuclar.Add(SayfaJpeg(sayfa, uzunKenar));
                        Bildir(ilerleme, n + 1, alınan);
                    }
                    // A truncated document still returns its list, so callers must treat a
                    // non-null hata with a non-null list as a notice.
                    if (toplam > (uint)enCokSayfa)
                        hata = enCokSayfa == EnCokSayfa ? IlkSayfalarAlindi
                            : IlkSayfalarAlindi.Replace("50", enCokSayfa.ToString(
                                CultureInfo.InvariantCulture));
                }
                return sonuclar;
            }
            catch (Exception)
            {
                // Every failure, including the empty-input and no-pages checks above, becomes the
                // same message.
                hata = Acilamadi;
                return null;
            }
        }

        // İlerleme bildirimindeki bir hata çeviriyi durdurmasın.
        private static void Bildir(Action<int, int> ilerleme, int okunan, int toplam)
        {
            if (ilerleme == null) return;
            try { ilerleme(okunan, toplam); }
            catch (Exception) { }
        }

        private static byte[] SayfaJpeg(PdfPage sayfa, int uzunKenar)
        {
            Windows.Foundation.Size boyut = sayfa.Size;
            double genislik = boyut.Width, yukseklik = boyut.Height;
            // The negated comparisons also reject NaN sizes.
            if (!(genislik >= 1) || !(yukseklik >= 1))
                throw new InvalidDataException("Sayfa boyutu geçersiz.");
            // Example: an A4 page of 793.7×1122.5 at uzunKenar 2400 gives a scale of 2.138, a
            // 1697×2400 render and a JPEG resolution of 205.3 dpi.
            double ölçek = uzunKenar / Math.Max(genislik, yukseklik);
            var ayar = new PdfPageRenderOptions();
            ayar.DestinationWidth = (uint)Math.Max(1, Math.Round(genislik * ölçek));
            ayar.DestinationHeight = (uint)Math.Max(1, Math.Round(yukseklik * ölçek));
            ayar.BitmapEncoderId = BitmapEncoder.PngEncoderId;
            byte[] png;
            using (var akis = new InMemoryRandomAccessStream())
            {
                Bekle(sayfa.RenderToStreamAsync(akis, ayar));
                png = AkistanOku(akis);
            }
            // 96 dpi taban: JPEG'e yazılan çözünürlük sayfanın gerçek boyutunu korur.
            return Jpeg(png, 96.0 * ölçek);
        }

        internal static void AkisaYaz(InMemoryRandomAccessStream akis, byte[] veri)
        {
            using (var yazici = new DataWriter(akis))
            {
                yazici.WriteBytes(veri);
                Bekle(yazici.StoreAsync());
                Bekle(yazici.FlushAsync());
                // Leave the stream open after disposing the DataWriter (which would close
                // the underlying InMemoryRandomAccessStream).
                yazici.DetachStream();
            }
            // Rewinding is needed so that the PDF loader reads from the first byte.
            akis.Seek(0);
        }

        private static byte[] AkistanOku(InMemoryRandomAccessStream akis)
        {
            ulong boyut = akis.Size;
            // An empty render or one too large for a byte array is treated as a failed page.
            if (boyut == 0 || boyut > int.MaxValue)
                throw new InvalidDataException("Sayfa çizilemedi.");
            using (var giris = akis.GetInputStreamAt(0))
            using (var okuyucu = new DataReader(giris))
            {
                // The array is sized by the count actually loaded rather than by the stream size.
                uint sayi = Bekle(okuyucu.LoadAsync((uint)boyut));
                byte[] veri = new byte[sayi];
                okuyucu.ReadBytes(veri);
                return veri;
            }
        }

        // Şeffaf PNG, GDI'nin kaydettiği JPEG'te siyah olurdu; önce beyaza serilir.
        private static byte[] Jpeg(byte[] png, double dpi)
        {
            using (MemoryStream ms = new MemoryStream(png))
            using (Image kaynak = Image.FromStream(ms, false, true))
            {
                using (Bitmap beyaz = new Bitmap(kaynak.Width, kaynak.Height,
                    PixelFormat.Format24bppRgb))
                {
                    using (Graphics g = Graphics.FromImage(beyaz))
                    {
                        g.Clear(Color.White);
                        // Source and target are the same size, so nearest-neighbour with a
                        // half-pixel offset copies the pixels without resampling.
                        g.InterpolationMode = InterpolationMode.NearestNeighbor;
                        g.PixelOffsetMode = PixelOffsetMode.Half;
                        g.DrawImage(kaynak, new Rectangle(0, 0, kaynak.Width,
                            kaynak.Height), 0, 0, kaynak.Width, kaynak.Height,
                            GraphicsUnit.Pixel);
                    }
                    // The resolution is rounded to two decimals and kept at least 1.
                    float d = (float)Math.Max(1.0, Math.Round(dpi, 2));
                    beyaz.SetResolution(d, d);
                    using (MemoryStream cikti = new MemoryStream())
                    using (EncoderParameters ep = new EncoderParameters(1))
                    {
                        ep.Param[0] = new EncoderParameter(Encoder.Quality, JpegKalitesi);
                        // The encoder is looked up on every call, and its absence throws, which
                        // Cevir turns into Acilamadi.
                        beyaz.Save(cikti, JpegKodlayici(), ep);
                        return cikti.ToArray();
                    }
                }
            }
        }

        private static ImageCodecInfo JpegKodlayici()
        {
            foreach (ImageCodecInfo k in ImageCodecInfo.GetImageEncoders())
                if (k.FormatID == ImageFormat.Jpeg.Guid) return k;
            throw new InvalidOperationException("JPEG kodlayıcı yok.");
        }

        internal static T Bekle<T>(IAsyncOperation<T> islem)
        {
            // The wait is needed only while the operation is still running.
            if (islem.Status == AsyncStatus.Started)
            {
                using (ManualResetEvent bitti = new ManualResetEvent(false))
                {
                    islem.Completed = delegate { bitti.Set(); };
                    bitti.WaitOne();
                }
            }
            // GetResults returns the value or raises the operation's error, which the caller's
            // catch handles.
            return islem.GetResults();
        }

        /// <summary>
        /// Same wait as above, for operations that return no value.
        /// </summary>
        private static void Bekle(IAsyncAction islem)
        {
            if (islem.Status == AsyncStatus.Started)
            {
                using (ManualResetEvent bitti = new ManualResetEvent(false))
                {
                    islem.Completed = delegate { bitti.Set(); };
                    bitti.WaitOne();
                }
            }
            islem.GetResults();
        }
    }
}
