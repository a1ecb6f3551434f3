/*
 * Searches and filters the scan history and supplies the Turkish texts of the history screen, with
 * no reference to any window. Matching folds both sides through Kucuk: Turkish lower-casing, then
 * letters with cedilla, breve, dot or circumflex reduced to plain ones. Suz tests each record's
 * texts from AranacakMetinler through Eslesir, and Eslesme reports where a query sits in one text.
 * Olcek, DuzeltmeMetni and OlcuAyristir turn a measured line length into a print scale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SeldeTor
{
    /// <summary>Bir aramada bir metnin içindeki ilk eşleşme; <see cref="Yok"/>
    /// eşleşme yoksa.</summary>
    internal struct AramaEslesmesi
    {
        /// <summary>
        /// A start of -1 marks that there is no match, and Var tests exactly that.
        /// </summary>
        public static readonly AramaEslesmesi Yok = new AramaEslesmesi(-1, 0);
        public readonly int Baslangic;
        public readonly int Uzunluk;

        public AramaEslesmesi(int baslangic, int uzunluk)
        {
            Baslangic = baslangic;
            Uzunluk = uzunluk;
        }

        public bool Var { get { return Baslangic >= 0; } }
    }

    /// <summary>
    /// Tarama geçmişinde arama ve süzme ile geçmiş ekranının metinleri;
    /// pencereye bağlı değildir.
    /// </summary>
    internal static class TaramaArama
    {
        public const string AramaIpucu = "Ara: ad, liste, tarih";

        /// <summary>Bir kaydın aramada bakılan metinleri: ad, liste, tür, tarih
        /// ve verilen ad.</summary>
        public static string[] AranacakMetinler(TaramaKaydi k)
        {
            if (k == null)
            {
                return new string[0];
            }
            // These texts decide what Suz can find: the type is searched by its display label and
            // the date as dd.MM.yyyy in local time, so typing "Belge" or a date matches.
            return new string[] { k.Ad, k.ListeAdi, TurAdi(k.Tur), TarihMetni(k), k.VerilenAd };
        }

        /// <summary>Sorgunun metin içindeki ilk geçtiği yer; büyük/küçük harf ve
        /// Türkçe işaretler gözetilmez.</summary>
        public static AramaEslesmesi Eslesme(string metin, string sorgu)
        {
            if (string.IsNullOrEmpty(metin) || sorgu == null)
            {
                return AramaEslesmesi.Yok;
            }
            string s = sorgu.Trim();
            if (s.Length == 0)
            {
                return AramaEslesmesi.Yok;
            }
            // Example: the text "Çiçek" folds to "cicek", and the query "CIC" lower-cases under
            // tr-TR to "cıc" and folds to "cic", so the match starts at 0 with length 3. The index
            // is into the folded text.
            int konum = Kucuk(metin).IndexOf(Kucuk(s), StringComparison.Ordinal);
            if (konum >= 0)
            {
                // The length is that of the trimmed query, not the raw one.
                return new AramaEslesmesi(konum, s.Length);
            }
            return AramaEslesmesi.Yok;
        }

        public static string TarihMetni(TaramaKaydi k)
        {
            return YerelZaman(k).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        }

        public static string TurAdi(string tur)
        {
            switch (tur)
            {
                case "kimlik":
                    return "Kimlik kartı";
                case "belge":
                    return "Belge";
                case "dosya":
                    return "Dosya";
                case "metin":
                    return "Metin (OCR)";
                case "coklu":
                    return "Çoklu belge";
            }
            // Unknown codes are shown as they are, and null becomes an empty string.
            return tur ?? "";
        }

        /// <summary>Kayıtları sırası bozulmadan süzer; "Bugün" süzgeci açıkken
        /// yalnız <paramref name="bugunYerel"/> gününün kayıtları kalır. Zaman
        /// damgası UTC tutulduğundan yerel saate çevrilerek bakılır.</summary>
        public static List<TaramaKaydi> Suz(
            IList<TaramaKaydi> liste, string sorgu, bool yalnizBugun, DateTime bugunYerel)
        {
            var sonuc = new List<TaramaKaydi>();
            if (liste == null)
            {
                return sonuc;
            }
            // The query is folded once. An empty or whitespace query turns off the text test,
            // leaving only the day filter.
            string kucuk = Kucuk((sorgu ?? "").Trim());
            DateTime gun = bugunYerel.Date;
            foreach (TaramaKaydi k in liste)
            {
                if (k == null)
                {
                    continue;
                }
                // Both sides are local calendar dates, so the time of day is ignored.
                if (yalnizBugun && YerelZaman(k).Date != gun)
                {
                    continue;
                }
                if (kucuk.Length > 0 && !Eslesir(k, kucuk))
                {
                    continue;
                }
                sonuc.Add(k);
            }
            return sonuc;
        }

        public static string AramaBasligi(int sonuc)
        {
            return "ARAMA · " + sonuc.ToString(CultureInfo.InvariantCulture) + " SONUÇ";
        }

        public const string SonucYok = "Sonuç yok.";

        public const string TumuSuzgeci = "Tümü";

        public const string BugunSuzgeci = "Bugün";

        public const string YenidenBas = "Yeniden bas";

        public const string AyarlarMenusu = "Ayarlar";

        public const string YaziciAyariMenusu = "Yazıcı ayarı…";

        public const string OtomatikSilmeMenusu = "Otomatik silme…";

        public static string SilmeMetni(int gun)
        {
            if (gun <= 0)
            {
                return "Taramalar silinmez.";
            }
            return "Taramalar " + gun.ToString(CultureInfo.InvariantCulture) + " gün sonra silinir.";
        }

        public const string YaziciAyarlandi = "Yazıcı ayarlandı: kimlik kağıtta tam 85,6 mm çıkar.";

        /// <summary>Ölçü çizgisinin kağıtta beklenen uzunluğu (mm).</summary>
        public const double BeklenenMm = 100.0;

        public const double OlcuEnAz = 80.0;

        public const double OlcuEnCok = 120.0;

        /// <summary>
        /// Turkish culture, used for case folding and for the decimal comma in DuzeltmeMetni.
        /// </summary>
        private static readonly CultureInfo Tr = new CultureInfo("tr-TR");

        /// <summary>Ölçülen uzunluğa göre baskı ölçeği; ölçü yoksa 1.</summary>
        public static double Olcek(double mm)
        {
            // Zero, negative and NaN measurements all give scale 1. Example: a line measured at 98
            // mm gives 100 / 98 ≈ 1.0204.
            if (!(mm > 0.0))
            {
                return 1.0;
            }
            return BeklenenMm / mm;
        }

        public static string DuzeltmeMetni(double mm)
        {
            if (!(mm > 0.0))
            {
                return "";
            }
            // 10000 / mm is the scale as a percentage (100 × 100 / mm); 98 mm gives "Düzeltme:
            // %102,0" with the Turkish decimal comma.
            return "Düzeltme: %" + (10000.0 / mm).ToString("0.0", Tr);
        }

        /// <summary>Kullanıcının girdiği ölçüyü ("98,5", "101 mm" gibi) okur;
        /// kabul edilen aralığın dışındaysa false döndürür.</summary>
        public static bool OlcuAyristir(string metin, out double mm)
        {
            mm = 0.0;
            if (metin == null)
            {
                return false;
            }
            string s = metin.Trim();
            // An "mm" suffix in any letter case is dropped before parsing, together with any
            // spaces before it.
            if (s.EndsWith("mm", StringComparison.OrdinalIgnoreCase))
            {
                s = s.Substring(0, s.Length - 2).TrimEnd();
            }
            if (s.Length == 0 || s.Length > 12)
            {
                return false;
            }
            double deger;
            // The comma becomes a point and only a decimal point is allowed, so signs, exponents
            // and thousands separators fail. Example: "98,5 mm" → "98,5" → "98.5" → 98.5,
            // accepted; "150" parses but falls outside 80–120.
            if (!double.TryParse(s.Replace(',', '.'), NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out deger))
            {
                return false;
            }
            if (deger < OlcuEnAz || deger > OlcuEnCok)
            {
                return false;
            }
            mm = deger;
            return true;
        }

        /// <summary>
        /// A substring test over each non-empty searchable text; the caller must already have
        /// folded the query.
        /// </summary>
        private static bool Eslesir(TaramaKaydi k, string kucukSorgu)
        {
            foreach (string m in AranacakMetinler(k))
            {
                if (!string.IsNullOrEmpty(m) && Kucuk(m).IndexOf(kucukSorgu, StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        private static DateTime YerelZaman(TaramaKaydi k)
        {
            // Local stamps are used as they are, while Utc and Unspecified stamps are both read as
            // UTC and converted.
            if (k.Zaman.Kind == DateTimeKind.Local)
            {
                return k.Zaman;
            }
            return DateTime.SpecifyKind(k.Zaman, DateTimeKind.Utc).ToLocalTime();
        }

        /// <summary>Türkçe kurallarla küçük harfe çevirir ve işaretli harfleri
        /// düz karşılıklarına indirir (ç→c, ğ→g, ı→i, ö→o, ş→s, ü→u, â→a, î→i, û→u).</summary>
        private static string Kucuk(string s)
        {
            // Turkish casing maps 'I' to 'ı' and 'İ' to 'i'. The switch then folds 'ı' to 'i', so
            // "I", "İ", "ı" and "i" all compare equal.
            var a = s.ToLower(Tr).ToCharArray();
            for (int i = 0; i < a.Length; i++)
            {
                switch (a[i])
                {
                    case 'â':
                    case 'î':
                    case 'û':
                        a[i] = a[i] == 'î' ? 'i' : (a[i] == 'û' ? 'u' : 'a');
                        break;
                    case 'ö': a[i] = 'o'; break;
                    case 'ü': a[i] = 'u'; break;
                    case 'ş': a[i] = 's'; break;
                    case 'ç': a[i] = 'c'; break;
                    case 'ğ': a[i] = 'g'; break;
                    case 'ı': a[i] = 'i'; break;
                }
            }
            return new string(a);
        }
    }
}
