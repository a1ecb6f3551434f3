// Stands in for Windows.Data.Pdf (WinRT): page count and sizes from poppler's pdfinfo, pages drawn to PNG by pdftoppm.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Data.Pdf
{
    public sealed class PdfDocument
    {
        private readonly byte[] pdf;
        private readonly List<double[]> sayfalar;

        private PdfDocument(byte[] pdf, List<double[]> sayfalar)
        {
            this.pdf = pdf;
            this.sayfalar = sayfalar;
        }

        public uint PageCount
        {
            get { return (uint)sayfalar.Count; }
        }

        public static IAsyncOperation<PdfDocument> LoadFromStreamAsync(InMemoryRandomAccessStream inputStream)
        {
            return Islem.Calistir(delegate
            {
                byte[] pdf = inputStream.Akis.ToArray();
                string hata;
                int kod;
                string bilgi = Encoding.UTF8.GetString(Surec.Calistir("pdfinfo", "-f 1 -l " + int.MaxValue + " -", pdf, out hata, out kod));
                if (kod != 0) throw new InvalidDataException("pdfinfo: " + hata.Trim());
                int sayi = int.Parse(Regex.Match(bilgi, @"^Pages:\s*(\d+)", RegexOptions.Multiline).Groups[1].Value, CultureInfo.InvariantCulture);
                MatchCollection boylar = Regex.Matches(bilgi, @"^Page\s+\d+ size:\s*([\d.]+) x ([\d.]+)", RegexOptions.Multiline);
                MatchCollection donuslar = Regex.Matches(bilgi, @"^Page\s+\d+ rot:\s*(-?\d+)", RegexOptions.Multiline);
                var sayfalar = new List<double[]>();
                for (int i = 0; i < sayi; i++)
                {
                    sayfalar.Add(new double[]
                    {
                        double.Parse(boylar[i].Groups[1].Value, CultureInfo.InvariantCulture),
                        double.Parse(boylar[i].Groups[2].Value, CultureInfo.InvariantCulture),
                        ((int.Parse(donuslar[i].Groups[1].Value, CultureInfo.InvariantCulture) % 360) + 360) % 360
                    });
                }
                return new PdfDocument(pdf, sayfalar);
            });
        }

        public PdfPage GetPage(uint pageIndex)
        {
            double[] s = sayfalar[(int)pageIndex];
            return new PdfPage(pdf, (int)pageIndex + 1, s[0], s[1], s[2] == 90 || s[2] == 270);
        }
    }

    public sealed class PdfPage : IDisposable
    {
        private readonly byte[] pdf;
        private readonly int no;
        private readonly bool yan;

        internal PdfPage(byte[] pdf, int no, double genislikPt, double yukseklikPt, bool yan)
        {
            this.pdf = pdf;
            this.no = no;
            this.yan = yan;
            double g = genislikPt * 96.0 / 72.0, y = yukseklikPt * 96.0 / 72.0;
            Size = yan ? new Size(y, g) : new Size(g, y);
        }

        public Size Size { get; }

        public IAsyncAction RenderToStreamAsync(InMemoryRandomAccessStream outputStream, PdfPageRenderOptions options)
        {
            return Islem.Calistir(delegate
            {
                string olcek = "-r 96";
                if (options != null && options.DestinationWidth > 0 && options.DestinationHeight > 0)
                {
                    uint x = yan ? options.DestinationHeight : options.DestinationWidth;
                    uint y = yan ? options.DestinationWidth : options.DestinationHeight;
                    olcek = "-scale-to-x " + x + " -scale-to-y " + y;
                }
                string hata;
                int kod;
                byte[] png = Surec.Calistir("pdftoppm", "-f " + no + " -l " + no + " -singlefile -png -cropbox " + olcek + " -", pdf, out hata, out kod);
                if (kod != 0 || png.Length == 0) throw new InvalidDataException("pdftoppm: " + hata.Trim());
                outputStream.Akis.Write(png, 0, png.Length);
            });
        }

        public void Dispose()
        {
        }
    }

    public sealed class PdfPageRenderOptions
    {
        public uint DestinationWidth { get; set; }
        public uint DestinationHeight { get; set; }
        public Guid BitmapEncoderId { get; set; }
    }
}
