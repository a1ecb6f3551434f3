/*
 * Turns three OCR'd lines from the back of an identity card (TD1 machine-readable zone, three
 * lines of 30 characters) into an MrzSonucu. Bul picks, from OCR output, the run of three
 * consecutive normalized lines that looks most like such a zone. Ayristir then cleans each line to
 * the A-Z, 0-9 and '<' alphabet and forces it to 30 characters. It swaps look-alike letters and
 * digits by what each field should hold, cuts out the fields, and checks them with the 7-3-1 check
 * digits, a date test and, on Turkish cards, the identity-number checksum. A failed check does not
 * throw; it adds a text to Uyarilar and clears Gecerli.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SeldeTor
{
    // Kimlik kartının arkasındaki makine okunur bölümü (MRZ) okur.
    // TD1 belge: 3 satır × 30 karakter. 1. satırda belge numarası ve -TR- kartlarda T.C. kimlik numarası,
    // 2. satırda doğum ve geçerlilik tarihi ile uyruk, 3. satırda soyadı ve ad.
    // OCR okuyunca harfi rakama, rakamı harfe karıştırabilir; kontrol hanesi bu hataları yakalar
    // ve ufak düzeltmelerle sonucun doğruluğu denetlenir.
    internal sealed class MrzSonucu
    {
        public bool Gecerli;                       // kontrol hanelerinin hepsi tuttu mu
        public string Ad = "", Soyad = "";
        /// <summary>
        /// Stays empty unless TcBul found 11 digit-convertible characters; it is filled even when
        /// the checksum later fails, and a warning is added.
        /// </summary>
        public string TcKimlikNo = "";             // 11 hane; -TR- kartlarda okunur
        public string BelgeNo = "";
        public string DogumTarihi = "";             // GG.AA.YYYY
        public string SonGecerlilik = "";           // GG.AA.YYYY
        public string Cinsiyet = "";               // E / K
        public string Uyruk = "";
        public string VerenDevlet = "";
        public string BelgeTuru = "";              // I, ID, IP vb.
        public string IstegeBagli = "";
        /// <summary>
        /// Each entry is exactly 30 characters after Uzunluk and the look-alike swaps, with any
        /// digits found by TcBul already written in.
        /// </summary>
        public string[] Satirlar = new string[0];  // düzeltildikten sonraki 3 satır
        /// <summary>
        /// One message per failed check. Hane runs for all four check digits even after one fails,
        /// so several messages can appear.
        /// </summary>
        public List<string> Uyarilar = new List<string>();
    }

    internal static class Mrz
    {
        /// <summary>
        /// Weights repeat by position: 7 for positions 0, 3, 6…, 3 for 1, 4, 7…, 1 for 2, 5, 8….
        /// </summary>
        static readonly int[] Agirlik = { 7, 3, 1 };

        // İçinde yalnız 0-9 ve A-Z olan karakter dizisi için kontrol hanesi.
        public static int KontrolHanesi(string s)
        {
            int toplam = 0;
            // Worked example: "520727" gives 5·7 + 2·3 + 0·1 + 7·7 + 2·3 + 7·1 = 103, so the check
            // digit is 3.
            for (int i = 0; i < s.Length; i++) toplam += Deger(s[i]) * Agirlik[i % 3];
            return toplam % 10;
        }

        static int Deger(char c)
        {
            // Digits count as themselves, A–Z as 10–35, and '<' or any other character as 0, so
            // filler adds nothing to the sum.
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'A' && c <= 'Z') return c - 'A' + 10;
            return 0; // '<' ve diğerleri
        }

        // 11 haneli kimlik numarasını sağlama toplamlarıyla sınar.
        public static bool TcGecerli(string tc)
        {
            // A null value, a wrong length or a leading zero is rejected before any digit is read.
            if (tc == null || tc.Length != 11 || tc[0] == '0') return false;
            int[] d = new int[11];
            for (int i = 0; i < 11; i++)
            {
                if (tc[i] < '0' || tc[i] > '9') return false;
                d[i] = tc[i] - '0';
            }
            int tekler = d[0] + d[2] + d[4] + d[6] + d[8];
            int ciftler = d[1] + d[3] + d[5] + d[7];
            // The 10th digit must equal (7 × digits 1,3,5,7,9 − digits 2,4,6,8) mod 10. C# % keeps
            // the sign, so +10 and a second %10 make it non-negative: 7·1 − 9 = −2 gives −2 % 10 =
            // −2, then 8.
            if ((((tekler * 7 - ciftler) % 10) + 10) % 10 != d[9]) return false;
            int toplam = 0;
            for (int i = 0; i < 10; i++) toplam += d[i];
            // The 11th digit is the sum of the first ten mod 10. "10000000078" passes both tests:
            // 7·1 − 0 = 7 matches the 10th digit, and 1 + 7 = 8 matches the 11th.
            return toplam % 10 == d[10];
        }

        // OCR karakterlerini MRZ alfabesine yaklaştırır.
        public static string Normallestir(string s)
        {
            StringBuilder b = new StringBuilder();
            // A null input becomes an empty string. Upper-casing comes first so that lower-case
            // OCR output reaches the A–Z test below.
            string buyuk = (s ?? "").ToUpperInvariant();
            for (int i = 0; i < buyuk.Length; i++)
            {
                char c = buyuk[i];
                switch (c)
                {
                    case 'İ': c = 'I'; break;
                    case 'Ş': c = 'S'; break;
                    case 'Ğ': c = 'G'; break;
                    case 'Ü': c = 'U'; break;
                    case 'Ö': c = 'O'; break;
                    case 'Ç': c = 'C'; break;
                    case ' ': case '\t':
                    case '«': case '‹':
                    case '⟨': case '〈':
                        c = '<'; break; // MRZ'de dolgu karakteri
                }
                // Anything left outside A–Z, 0–9 and '<' is dropped, not replaced, so the line can
                // get shorter. Uzunluk makes up for that later.
                if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '<') b.Append(c);
            }
            return b.ToString();
        }

        static char Rakama(char c)
        {
            // Only the five pairs O/0, I/1, Z/2, S/5 and B/8 are mapped. Any other letter comes
            // back unchanged, so callers must still check that the result is a digit.
            switch (c) { case 'O': return '0'; case 'I': return '1'; case 'Z': return '2'; case 'S': return '5'; case 'B': return '8'; }
            return c;
        }

        static char Harfe(char c)
        {
            switch (c) { case '0': return 'O'; case '1': return 'I'; case '2': return 'Z'; case '5': return 'S'; case '8': return 'B'; }
            return c;
        }

        static void Duzelt(char[] d, int bas, int adet, bool rakam)
        {
            // The range is clipped to the array, so a start or count past the end is harmless.
            for (int i = bas; i < bas + adet && i < d.Length; i++) d[i] = rakam ? Rakama(d[i]) : Harfe(d[i]);
        }

        // Satırlar beklenen uzunluktan kısaysa dolgu karakteriyle yetiştirir; uzunsa keser.
        static string Uzunluk(string s, int satirNo)
        {
            // Dolgu always returns exactly n characters, so every branch yields 30.
            if (s.Length == 30) return s;
            if (satirNo == 2 && s.Length >= 19)
                return s.Substring(0, 18) + Dolgu(s.Substring(18, s.Length - 19), 11) + s.Substring(s.Length - 1);
            return Dolgu(s, 30);
        }

        static string Dolgu(string s, int n)
        {
            while (s.Length < n) s += '<';
            while (s.Length > n && s.EndsWith("<")) s = s.Substring(0, s.Length - 1);
            // Padding runs first, then trailing '<' are stripped down to n, and only then are real
            // characters cut from the right. "ABC<<<<" with n = 5 becomes "ABC<<", not "ABC<<" cut
            // from the middle.
            return s.Length > n ? s.Substring(0, n) : s;
        }

        public static MrzSonucu Ayristir(string[] satirlar)
        {
            // This overload is the only path that throws; the three-string overload accepts nulls
            // through Normallestir.
            if (satirlar == null || satirlar.Length != 3) throw new ArgumentException("TD1 için 3 satır gerekir.");
            return Ayristir(satirlar[0], satirlar[1], satirlar[2]);
        }

        public static MrzSonucu Ayristir(string satir1, string satir2, string satir3)
        {
            MrzSonucu r = new MrzSonucu();
            char[] s1 = Uzunluk(Normallestir(satir1), 1).ToCharArray();
            char[] s2 = Uzunluk(Normallestir(satir2), 2).ToCharArray();
            char[] s3 = Uzunluk(Normallestir(satir3), 3).ToCharArray();

            // Karışabilecek alanları beklenen tipe göre onar.
            Duzelt(s1, 0, 5, false);   // belge türü + ülke kodu
            Duzelt(s1, 14, 1, true);   // kontrol hanesi
            Duzelt(s2, 0, 7, true);    // doğum tarihi + kontrol
            Duzelt(s2, 8, 7, true);    // son geçerlilik + kontrol
            Duzelt(s2, 15, 3, false);  // uyruk
            Duzelt(s2, 29, 1, true);   // birleşik kontrol hanesi
            // The whole name line is forced to letters, so a 0 read inside a name becomes O.
            Duzelt(s3, 0, 30, false);

            // The country test runs after the letter swaps, so a "TUR" read as "T0R" in either
            // field is still recognized.
            bool turkiye = new string(s1, 2, 3) == "TUR" || new string(s2, 15, 3) == "TUR";

            // -TR- kartlarda T.C. kimlik numarası önce 1. satırdaki isteğe bağlı alanda,
            // bulunmazsa 2. satırdaki isteğe bağlı alanda aranır.
            string tc = turkiye ? TcBul(s1, 15, 15) : null;
            if (tc == null && turkiye) tc = TcBul(s2, 18, 11);

            // The strings are built only after TcBul, because TcBul writes corrected digits back
            // into s1/s2; the check digits and Satirlar therefore see the repaired identity
            // number.
            string bir = new string(s1), iki = new string(s2), uc = new string(s3);
            r.Satirlar = new[] { bir, iki, uc };
            r.BelgeTuru = bir.Substring(0, 2).Replace("<", "");
            r.VerenDevlet = bir.Substring(2, 3).Replace("<", "");
            r.BelgeNo = bir.Substring(5, 9).Replace("<", "");
            r.IstegeBagli = bir.Substring(15, 15).Trim('<');
            r.Uyruk = iki.Substring(15, 3).Replace("<", "");
            // Only M and F are mapped (to E and K); '<', X or anything else leaves the field
            // empty.
            r.Cinsiyet = s2[7] == 'M' ? "E" : s2[7] == 'F' ? "K" : "";

            bool tamam = true;
            // &= evaluates each Hane call, so all failed checks are reported, not just the first.
            tamam &= Hane(bir.Substring(5, 9), bir[14], "Belge numarası", r);
            tamam &= Hane(iki.Substring(0, 6), iki[6], "Doğum tarihi", r);
            tamam &= Hane(iki.Substring(8, 6), iki[14], "Son geçerlilik tarihi", r);
            tamam &= Hane(bir.Substring(5, 25) + iki.Substring(0, 7) + iki.Substring(8, 7) + iki.Substring(18, 11), iki[29], "Birleşik", r);

            r.DogumTarihi = Tarih(iki.Substring(0, 6), true);
            r.SonGecerlilik = Tarih(iki.Substring(8, 6), false);
            // Tarih returns "" for non-numeric or impossible dates, which is treated as a failure
            // on top of any check-digit warning.
            if (r.DogumTarihi == "") { tamam = false; r.Uyarilar.Add("Doğum tarihi okunamadı."); }
            if (r.SonGecerlilik == "") { tamam = false; r.Uyarilar.Add("Son geçerlilik tarihi okunamadı."); }

            // The first "<<" separates surname from given names, and single '<' inside each become
            // spaces. "ABC<<DEF<GH<<<" gives Soyad "ABC" and Ad "DEF GH". With no "<<" the whole
            // line is the surname.
            int ayrac = uc.IndexOf("<<", StringComparison.Ordinal);
            r.Soyad = Bosluklu(ayrac >= 0 ? uc.Substring(0, ayrac) : uc);
            r.Ad = Bosluklu(ayrac >= 0 ? uc.Substring(ayrac + 2) : "");
            if (r.Soyad == "") { tamam = false; r.Uyarilar.Add("Soyadı okunamadı."); }

            if (tc != null)
            {
                r.TcKimlikNo = tc;
                if (!TcGecerli(tc)) { tamam = false; r.Uyarilar.Add("T.C. kimlik numarası doğrulanamadı."); }
            }

            r.Gecerli = tamam;
            return r;
        }

        // 11 hanenin hepsi rakama çevrilebiliyorsa onarılmış haneleri yerine yazar.
        static string TcBul(char[] d, int bas, int adet)
        {
            // Trailing filler is dropped, and exactly 11 characters must remain; 10 or 12 make it
            // give up.
            string h = new string(d, bas, adet).TrimEnd('<');
            if (h.Length != 11) return null;
            char[] rakamlar = new char[11];
            for (int i = 0; i < 11; i++)
            {
                rakamlar[i] = Rakama(h[i]);
                if (rakamlar[i] < '0' || rakamlar[i] > '9') return null;
            }
            // The array is changed only after all 11 characters convert, so a failed attempt
            // leaves the line untouched. "I0000000078<<<<" becomes "10000000078".
            for (int i = 0; i < 11; i++) d[bas + i] = rakamlar[i];
            return new string(rakamlar);
        }

        static bool Hane(string veri, char hane, string ad, MrzSonucu r)
        {
            // A non-digit check character such as '<' always fails, even when the computed digit
            // would be 0.
            if (hane >= '0' && hane <= '9' && KontrolHanesi(veri) == hane - '0') return true;
            r.Uyarilar.Add(ad + " kontrol hanesi tutmuyor.");
            return false;
        }

        static string Bosluklu(string s)
        {
            // Runs of '<' act as one separator and empty pieces are dropped, so all-filler input
            // gives "".
            string[] p = s.Split(new[] { '<' }, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", p);
        }

        // YYMMDD -> GG.AA.YYYY. Geçersizse boş döner.
        public static string Tarih(string yyaagg, bool dogum)
        {
            int yy, aa, gg;
            // NumberStyles.None rejects signs and spaces, so only six plain digits get through.
            if (yyaagg == null || yyaagg.Length != 6 ||
                !int.TryParse(yyaagg.Substring(0, 2), NumberStyles.None, CultureInfo.InvariantCulture, out yy) ||
                !int.TryParse(yyaagg.Substring(2, 2), NumberStyles.None, CultureInfo.InvariantCulture, out aa) ||
                !int.TryParse(yyaagg.Substring(4, 2), NumberStyles.None, CultureInfo.InvariantCulture, out gg)) return "";

            // Doğum tarihi bu yıldan sonra olamaz; geçerlilik en fazla 50 yıl ileride olabilir.
            // Aksi halde tarih bir önceki yüzyıla alınır.
            int pencereBasi = DateTime.Now.Year, yil = 2000 + yy;
            // The year is first taken as 20yy. A birth year that would lie after the current year,
            // or an expiry more than 50 years ahead, moves back one century.
            if (dogum ? yil > pencereBasi : yil > pencereBasi + 50) yil -= 100;
            // The month is range-checked before DaysInMonth is called, since DaysInMonth throws on
            // a month outside 1–12. A day of 29 in February passes only in a leap year.
            if (aa < 1 || aa > 12 || gg < 1 || gg > DateTime.DaysInMonth(yil, aa)) return "";
            return gg.ToString("00") + "." + aa.ToString("00") + "." + yil.ToString("0000");
        }

        // OCR satırları içinde MRZ’yi arar; bulunursa tam olarak 3 satır verir.
        public static string[] Bul(OcrSonucu sonuc)
        {
            // The returned lines are normalized but not yet length-fixed; Ayristir does that.
            if (sonuc == null || sonuc.Satirlar == null) return null;
            List<string> normalize = new List<string>();
            foreach (OcrSatiri s in sonuc.Satirlar) normalize.Add(Normallestir(s.Metin));
            string[] en = null;
            int enIyi = 0;
            for (int i = 0; i + 2 < normalize.Count; i++)
            {
                int puan = Puan(normalize[i], normalize[i + 1], normalize[i + 2]);
                // Only a strictly higher score replaces the best, so among equal scores the
                // earliest window wins.
                if (puan > enIyi) { enIyi = puan; en = new[] { normalize[i], normalize[i + 1], normalize[i + 2] }; }
            }
            // A window passing the line-2 gate starts at 2, so 5 means at least three of the five
            // bonus tests held.
            return enIyi >= 5 ? en : null;
        }

        static int Puan(string s1, string s2, string s3)
        {
            // 2. satır ≥18 karakter olmalı; ilk 15 karakteri rakam, 8. karakter
            // ise cinsiyet harfi veya dolgu.
            if (s2.Length < 18) return 0;
            // Position 7 (sex) must be M, F, X or '<'. Every other position in the first 15 must
            // be a digit or one of the five look-alike letters.
            for (int i = 0; i < 15; i++)
                if (i == 7) { if ("MFX<".IndexOf(s2[7]) < 0) return 0; }
                else { char x = Rakama(s2[i]); if (x < '0' || x > '9') return 0; }

            // The base score is 2 and five bonuses can follow, so scores range from 0 to 7.
            int puan = 2;
            // The first five characters must be letters or letter look-alikes; the second may also
            // be '<' for one-letter document types.
            if (s1.Length >= 5 && char.IsLetter(Harfe(s1[0])) && (s1[1] == '<' || char.IsLetter(Harfe(s1[1]))) &&
                char.IsLetter(Harfe(s1[2])) && char.IsLetter(Harfe(s1[3])) && char.IsLetter(Harfe(s1[4]))) puan++;
            // Lengths of 24–36 are accepted instead of exactly 30, to allow for characters lost or
            // added by OCR.
            if (s1.Length >= 24 && s1.Length <= 36) puan++;
            if (s2.Length >= 24 && s2.Length <= 36) puan++;
            if (s3.Length >= 5 && s3.IndexOf('<') >= 0) puan++;

            int dolgu = 0;
            string toplam = s1 + s2 + s3;
            for (int i = 0; i < toplam.Length; i++) { char c = toplam[i]; if (c == '<') dolgu++; }
            // Real zones carry plenty of '<' filler, so four or more across the three lines earns
            // a point.
            if (dolgu >= 4) puan++;
            return puan;
        }
    }
}
