using System.Collections.Generic;

namespace SeldeTor
{
    internal static partial class KopyaCikti
    {
        internal static long PdfBoyutu(KopyaBaskisi b, BaskiKatmani katman, int dpi)
        {
            List<List<PdfYer>> yerler = PdfYerleri(b);
            if (!PdfCozunurluk.Yuksek(dpi))
                return PdfYaz(b, yerler, b.Baslik, null, katman, dpi, false).LongLength;
            return YuksekTahmin(b, yerler, PdfYaz(b, yerler, b.Baslik, null, katman, 0, false).LongLength, dpi);
        }
    }
}
