using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace SeldeTor
{
    /// <summary>
    /// İş kartındaki başlık, bilgi ve ilerleme metinlerini ve ilerleme çubuğu oranını hesaplar.
    /// </summary>
    internal static class IsKartiHesap
    {
        public const string Ekleniyor = "Ekleniyor…";
        public const string Hazirlaniyor = "Hazırlanıyor…";
        /// <summary>PDF açılırken gösterilen durum.</summary>
        public const string PdfAciliyor = "PDF açılıyor…";
        public const string Vazgec = "Vazgeç";
        public const int GecikmeMs = 350;

        /// <summary>Üst şerit başlığı. Birden çok dosya = adet ("3 dosya"); tek dosya = dosya adı.</summary>
        public static string Baslik(IList<string> yollar)
        {
            // A null or empty list gives an empty title rather than an error.
            if (yollar == null || yollar.Count == 0)
            {
                return "";
            }
            if (yollar.Count > 1)
            {
                return yollar.Count.ToString(CultureInfo.InvariantCulture) + " dosya";
            }
            // GetFileName can return null, so the title is never null.
            return Path.GetFileName(yollar[0]) ?? "";
        }

        /// <summary>"24,3 MB · 3 sayfa" biçimi.</summary>
        public static string Bilgi(long bayt, int sayfa)
        {
            string boyut = bayt > 0 ? PdfCozunurluk.Boyut(bayt) : "";
            string say = sayfa > 0 ? sayfa.ToString(CultureInfo.InvariantCulture) + " sayfa" : "";
            // A zero or negative byte count and page count both drop out, and with neither the
            // result is "".
            if (boyut.Length == 0)
            {
                return say;
            }
            if (say.Length != 0)
            {
                return boyut + " · " + say;
            }
            return boyut;
        }

        /// <summary>İlerleme metni: "Dosya.pdf · PDF açılıyor: 47 / 212 sayfa".</summary>
        public static string Aciliyor(string dosya, int okunan, int toplam)
        {
            string say = toplam > 0
                ? "PDF açılıyor: " + okunan.ToString(CultureInfo.InvariantCulture) + " / " + toplam.ToString(CultureInfo.InvariantCulture) + " sayfa"
                : PdfAciliyor;
            return string.IsNullOrEmpty(dosya) ? say : dosya + " · " + say;
        }

        /// <summary>
        /// İlerleme çubuğu oranı: toplam bilinmiyorsa -1 (belirsiz animasyon), hiç sayfa okunmadıysa 0, tamamlandıysa 1.
        /// </summary>
        public static double Oran(int okunan, int toplam)
        {
            // A non-positive total means the page count is not known yet, so the result is -1 and
            // there is no division by zero.
            if (toplam <= 0)
            {
                return -1;
            }
            if (okunan <= 0)
            {
                return 0;
            }
            // Clamped to 1: 47 of 212 gives about 0.22, but 250 of 212 gives 1.
            return okunan < toplam ? (double)okunan / toplam : 1;
        }
    }
}
