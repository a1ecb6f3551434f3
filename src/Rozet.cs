using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;

namespace SeldeTor
{
    /// <summary>Ögelerin rozeti: liste başlıklarındaki renkli daire ve üzerindeki baş harfler.</summary>
    public static class Rozet
    {
        /// <summary>Rozet renk paleti.</summary>
        public static readonly Color[] Palet = {
            Color.FromArgb(108, 92, 231),
            Color.FromArgb(0, 206, 201),
            Color.FromArgb(0, 184, 148),
            Color.FromArgb(253, 203, 110),
            Color.FromArgb(225, 112, 85),
            Color.FromArgb(116, 185, 255),
        };
        private static readonly Color Beyaz = Color.FromArgb(255, 255, 255);
        private static readonly Color Koyu = Color.FromArgb(12, 14, 20);
        /// <summary>Rozette okunan harfler Türkçe büyültülür (i→İ, ı→I).</summary>
        private static readonly CultureInfo Tr = new CultureInfo("tr-TR", false);
        /// <summary>Türkçe BÜYÜK harfe (İ↔I).</summary>
        private static string Buyuk(string ad) { return (ad ?? "").Trim().ToUpper(Tr); }

        /// <summary>Liste başlığındaki 2 HARFLİK özet (adın baş harfleri). Tek kelime →
        /// ilk 2 harf; birden fazla kelime → İLK + SON kelimenin ilk harfi; boş → "?".
        /// Harfler BÜYÜTÜLÜR (Türkçe: i→İ).</summary>
        public static string Bas(string ad)
        {
            string g = Buyuk(ad);
            // Boşluk, '-', '_' ve '.' kelime ayıracıdır.
            List<string> parcalar = new List<string>();
            int basi = -1;
            // Runs one step past the end so the final word is flushed too; "ali veli" yields ALİ
            // and VELİ, then "AV".
            for (int i = 0; i <= g.Length; i++)
            {
                bool ayrac = i == g.Length || char.IsWhiteSpace(g[i])
                    || g[i] == '-' || g[i] == '_' || g[i] == '.';
                if (!ayrac)
                {
                    if (basi < 0) basi = i;
                }
                else if (basi >= 0)
                {
                    parcalar.Add(g.Substring(basi, i - basi));
                    basi = -1;
                }
            }
            // Null, empty or separator-only names reach here with no words.
            if (parcalar.Count == 0) return "?";
            // Middle words are skipped: "ahmet can yılmaz" gives "AY".
            if (parcalar.Count >= 2) return Ilk(parcalar[0], 1) + Ilk(parcalar[parcalar.Count - 1], 1);
            return Ilk(parcalar[0], 2);
        }
        private static string Ilk(string s, int n)
        {
            int k = 0;
            // Counts characters, not UTF-16 units: a valid surrogate pair advances two so it is
            // never cut in half.
            for (int i = 0; i < n && k < s.Length; i++)
                k += char.IsHighSurrogate(s[k]) && k + 1 < s.Length && char.IsLowSurrogate(s[k + 1]) ? 2 : 1;
            return s.Substring(0, k);
        }

        /// <summary>Rozet rengi: manuel renk (dolu + palet içinde) varsa o; yoksa adın
        /// FNV-1a 32-bit özetinin palet boyutuna modu (aynı ad → aynı renk).</summary>
        public static int Renk(string ad, int? secili)
        {
            // A negative or out-of-range manual choice falls back to the name hash.
            if (secili.HasValue && secili.Value >= 0 && secili.Value < Palet.Length)
                return secili.Value;
            uint h = 2166136261u;
            string g = Buyuk(ad); // renk de BÜYÜK üstünden — "Hacı"/"hacı" aynı renk kalsın
            // unchecked keeps the 32-bit wrap even in a checked build; the hash runs over UTF-16
            // chars, not bytes.
            foreach (char c in g) { h = unchecked((h ^ c) * 16777619u); }
            // Always 0 to Palet.Length - 1, here 0 to 5.
            return (int)(h % (uint)Palet.Length);
        }

        /// <summary>Rozet üstündeki yazının rengi: 0 → beyaz, diğerleri → koyu.</summary>
        public static Color Yazi(int renk)
        {
            return renk == 0 ? Beyaz : Koyu;
        }
    }
}
