using System.Collections.Generic;
using System.IO.Compression;

namespace SeldeTor {
    // PDF sayfasındaki tek bir görsel: bayt verisi + sayfa üzerinde yerleşim + kelimeler.
    internal sealed class PdfGorsel {
        public byte[] Jpeg;          // JPEG bayt
        public double XMm, YMm;      // sayfa üzerinde konum (mm)
        public double GenislikMm, YukseklikMm;
        public double Aci;
        /// <summary>
        /// This may be null, so check it before iterating.
        /// </summary>
        public List<PdfKelime> Kelimeler;
    }
    internal sealed class PdfKelime {
        public string Metin;
        public double X, Y, Genislik, Yukseklik;   // kelime kutusu
    }
    internal sealed class PdfSayfa {
        /// <summary>
        /// This list exists from construction, so callers add to it without a null check.
        /// </summary>
        public readonly List<PdfGorsel> Gorseller = new List<PdfGorsel>();
        public BaskiKatmani Katman;
    }
}
