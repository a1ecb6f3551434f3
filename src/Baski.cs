/*
 * Validates and normalizes print settings: copy count, file-name template, watermark and up to
 * eight text stamps. They arrive as JSON text or as an already deserialized object graph, and the
 * rules and byte limits are kept equal to a PHP side. Coz parses text and hands the graph to
 * Denetle, whose private exception Coz turns back into a message. Dogrula reruns the same checks
 * by sending a BaskiAyari through Sozluk and JSON. PhpJsonBayt, MetinBayt and PhpOndalik size the
 * data the way json_encode would, while DosyaAdi, Temizle, VarsayilanKlasor and BenzersizYol build
 * file names and paths, and the overlay classes at the end hold drawable items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace SeldeTor
{
    /// <summary>
    /// Holder of mutable fields with no behaviour in this file; Cerezler starts as an empty
    /// dictionary, so callers can add entries without a null check.
    /// </summary>
    internal sealed class Gizli
    {
        public string K;
        public string Defter;
        public bool Oturum;
        public long SonKapanisMs;
        public string SonKapanisNedeni;
        public bool EslesikGoruldu;
        public Dictionary<string, string> Cerezler = new Dictionary<string, string>();
    }

    /// <summary>
    /// Basılabilir PDF listesine gömülen baskı ayarı. Sınırlar PHP ile aynı olmalı; sayfa ölçüsü mm cinsindendir.
    /// </summary>
    internal static class Baski
    {
        /// <summary>
        /// Only version Denetle accepts, and the value Sozluk always writes as "v" whatever the
        /// object holds.
        /// </summary>
        public const int Surum = 1;
        public const int EnCokNusha = 99;
        public const int SablonUzunlugu = 120;
        /// <summary>
        /// Characters Metin refuses in the file-name template and Temizle replaces with '-' in
        /// generated names.
        /// </summary>
        public const string Yasak = "\\/:*?\"<>|";
        public const int FiligranUzunlugu = 120;
        /// <summary>
        /// Inclusive bounds for watermark opacity; 10 and 80 both pass.
        /// </summary>
        public const int SaydamEnAz = 10;
        public const int SaydamEnCok = 80;
        public const int EnCokYazi = 8;
        public const int YaziUzunlugu = 60;
        /// <summary>
        /// Page size in mm; each text's x must lie in 0..210 and y in 0..297, both ends included.
        /// </summary>
        public const int SayfaGenisligi = 210;
        public const int SayfaYuksekligi = 297;
        /// <summary>
        /// Limit on the json_encode byte size, checked on the raw input and again on the normalized
        /// result; the message divides by 1024, so it reads 4 KB.
        /// </summary>
        public const int EnCokBayt = 4096;
        /// <summary>
        /// Cap in UTF-16 units on names produced by Temizle.
        /// </summary>
        public const int DosyaAdiEnCok = 150;
        /// <summary>
        /// Matched exactly and case-sensitively, so "Orta" is rejected.
        /// </summary>
        public static readonly string[] Boyutlar = { "kucuk", "orta", "buyuk" };
        public const string KlasorAdi = "SeldeTor";
        /// <summary>
        /// Exact key sets: AlanlarTam demands the same count and every name, so both an extra key
        /// and a missing key fail.
        /// </summary>
        static readonly string[] BaskiAlanlari = { "v", "nusha", "dosya_adi", "filigran", "yazilar" };
        static readonly string[] FiligranAlanlari = { "acik", "yazi", "saydam", "aci", "boyut" };
        static readonly string[] YaziAlanlari = { "metin", "damga", "x", "y" };

        /// <summary>
        /// Carries a user-facing message out of Denetle and Metin; Coz catches only this type.
        /// </summary>
        sealed class BaskiHatasi : Exception
        {
            public BaskiHatasi(string ileti) : base(ileti) { }
        }

        public static BaskiAyari Varsayilan()
        {
            return new BaskiAyari();
        }

        /// <summary>
        /// Baskı ayarını JSON metninden ya da çözülmüş nesneden okur ve denetler.
        /// PHP karantinalamasıyla aynı sınır ve kurallar uygulanır.
        /// </summary>
        public static BaskiAyari Coz(object veri, out string hata)
        {
            // A null input gives a null result with a null message, meaning "no setting" rather
            // than an error.
            hata = null;
            if (veri == null)
                return null;
            if (veri is string)
            {
                string metin = (string)veri;
                try
                {
                    JavaScriptSerializer json = new JavaScriptSerializer();
                    // Raising the serializer's own length cap lets oversized input reach the
                    // byte-quota check and its message instead of failing inside parsing.
                    json.MaxJsonLength = int.MaxValue;
                    veri = json.DeserializeObject(metin);
                }
                catch (Exception)
                {
                    hata = "Baskı ayarı okunamadı.";
                    return null;
                }
                // The JSON text "null" also yields no setting and no error.
                if (veri == null)
                    return null;
            }
            try
            {
                // Any non-string object goes straight to Denetle; exceptions other than
                // BaskiHatasi propagate to the caller.
                return Denetle(veri);
            }
            catch (BaskiHatasi ex)
            {
                hata = ex.Message;
                return null;
            }
        }

        /// <summary>Verilen ayarı bir kez daha çözüp denetler; sorun varsa iletisi, yoksa null.</summary>
        public static string Dogrula(BaskiAyari b)
        {
            if (b == null)
                return null;
            if (b.Yazilar != null)
                for (int i = 0; i < b.Yazilar.Count; i++)
                {
                    BaskiYazisi y = b.Yazilar[i];
                    if (y == null)
                        continue;
                    // NaN and infinite coordinates are reported here with the same row wording
                    // Denetle uses, before the object is serialized.
                    if (double.IsNaN(y.X) || double.IsInfinity(y.X))
                        return (i + 1) + ". yazı: x 0 ile " + SayfaGenisligi + " mm arasında olmalı.";
                    if (double.IsNaN(y.Y) || double.IsInfinity(y.Y))
                        return (i + 1) + ". yazı: y 0 ile " + SayfaYuksekligi + " mm arasında olmalı.";
                }
            object veri;
            try
            {
                JavaScriptSerializer json = new JavaScriptSerializer();
                json.MaxJsonLength = int.MaxValue;
                // Sending the dictionary through JSON text gives Coz the same number, list and
                // dictionary types it gets from a parsed string.
                veri = json.DeserializeObject(json.Serialize(Sozluk(b)));
            }
            catch (Exception)
            {
                return "Baskı ayarı geçersiz.";
            }
            string hata;
            // The parsed result is discarded; only the message matters here.
            Coz(veri, out hata);
            return hata;
        }

        /// <summary>Ayarın alan sırası sabit sözlük biçimi; bayt sınırının temeli.</summary>
        public static Dictionary<string, object> Sozluk(BaskiAyari b)
        {
            if (b == null)
                return null;
            Dictionary<string, object> s = new Dictionary<string, object>();
            // A null Filigran or Yazilar becomes JSON null, which Denetle then rejects; null rows
            // stay null, so Denetle reports that row.
            s["v"] = Surum;
            s["nusha"] = b.Nusha;
            s["dosya_adi"] = b.DosyaAdi;
            if (b.Filigran == null)
            {
                s["filigran"] = null;
            }
            else
            {
                Dictionary<string, object> f = new Dictionary<string, object>();
                f["acik"] = b.Filigran.Acik;
                // A null watermark text becomes "", which Metin accepts because its minimum length
                // is 0.
                f["yazi"] = b.Filigran.Yazi ?? "";
                f["saydam"] = b.Filigran.Saydam;
                f["aci"] = b.Filigran.Aci;
                f["boyut"] = b.Filigran.Boyut;
                s["filigran"] = f;
            }
            if (b.Yazilar == null)
            {
                s["yazilar"] = null;
            }
            else
            {
                List<object> yazilar = new List<object>();
                foreach (BaskiYazisi y in b.Yazilar)
                {
                    if (y == null)
                    {
                        yazilar.Add(null);
                        continue;
                    }
                    Dictionary<string, object> d = new Dictionary<string, object>();
                    d["metin"] = y.Metin;
                    d["damga"] = y.Damga;
                    d["x"] = y.X;
                    d["y"] = y.Y;
                    yazilar.Add(d);
                }
                s["yazilar"] = yazilar;
            }
            return s;
        }

        static BaskiAyari Denetle(object veri)
        {
            // The first size check runs on the raw input before any field is read, so a huge
            // payload fails fast. Fields are then checked in a fixed order, and the first failure
            // throws.
            string kotaIletisi = "Baskı ayarı en çok " + (EnCokBayt / 1024) + " KB olabilir.";
            if (PhpJsonBayt(veri) > EnCokBayt)
                throw new BaskiHatasi(kotaIletisi);
            Dictionary<string, object> kok = veri as Dictionary<string, object>;
            if (!AlanlarTam(kok, BaskiAlanlari))
                throw new BaskiHatasi("Baskı ayarı geçersiz: yalnız v, nusha, dosya_adi, filigran ve yazilar alanları olmalı.");
            long surum;
            // Only integral CLR types count, so a version written as 1.0 fails.
            if (!TamSayi(kok["v"], out surum) || surum != Surum)
                throw new BaskiHatasi("Baskı ayarı sürümü " + Surum + " olmalı.");
            long nusha;
            if (!TamSayi(kok["nusha"], out nusha) || nusha < 1 || nusha > EnCokNusha)
                throw new BaskiHatasi("Kopya sayısı 1 ile " + EnCokNusha + " arasında bir tam sayı olmalı.");
            BaskiAyari b = new BaskiAyari();
            b.Nusha = (int)nusha;
            // The template is trimmed, must hold 1 to 120 code points, and may not contain any
            // Yasak character.
            b.DosyaAdi = Metin(kok["dosya_adi"], "Dosya adı şablonu", 1, SablonUzunlugu, Yasak);
            // A missing, null or non-object watermark fails AlanlarTam.
            Dictionary<string, object> f = kok["filigran"] as Dictionary<string, object>;
            if (!AlanlarTam(f, FiligranAlanlari))
                throw new BaskiHatasi("Filigran geçersiz: yalnız acik, yazi, saydam, aci ve boyut alanları olmalı.");
            if (!(f["acik"] is bool))
                throw new BaskiHatasi("Filigran açık alanı evet ya da hayır olmalı.");
            // Writes into the Filigran and Yazilar objects that new BaskiAyari() provides.
            b.Filigran.Acik = (bool)f["acik"];
            b.Filigran.Yazi = Metin(f["yazi"], "Filigran yazısı", 0, FiligranUzunlugu, null);
            long saydam;
            if (!TamSayi(f["saydam"], out saydam) || saydam < SaydamEnAz || saydam > SaydamEnCok)
                throw new BaskiHatasi("Filigran saydamlığı " + SaydamEnAz + " ile " + SaydamEnCok + " arasında bir tam sayı olmalı.");
            b.Filigran.Saydam = (int)saydam;
            long aci;
            if (!TamSayi(f["aci"], out aci) || (aci != 0 && aci != 45))
                throw new BaskiHatasi("Filigran açısı 0 ya da 45 olmalı.");
            b.Filigran.Aci = (int)aci;
            string boyut = f["boyut"] as string;
            if (boyut == null || Array.IndexOf(Boyutlar, boyut) < 0)
                throw new BaskiHatasi("Filigran boyutu küçük, orta ya da büyük olmalı.");
            b.Filigran.Boyut = boyut;
            // Accepts a JSON array or an object keyed "0", "1", … in order.
            System.Collections.IList yazilar = ListeOlarak(kok["yazilar"]);
            if (yazilar == null)
                throw new BaskiHatasi("Yazı listesi geçersiz.");
            if (yazilar.Count > EnCokYazi)
                throw new BaskiHatasi("Bir listede en çok " + EnCokYazi + " yazı olabilir.");
            for (int i = 0; i < yazilar.Count; i++)
            {
                string satir = (i + 1) + ". yazı";
                // A null or non-object row fails AlanlarTam and is reported with its 1-based
                // number.
                Dictionary<string, object> y = yazilar[i] as Dictionary<string, object>;
                if (!AlanlarTam(y, YaziAlanlari))
                    throw new BaskiHatasi(satir + ": yalnız metin, damga, x ve y alanları olmalı.");
                BaskiYazisi yazi = new BaskiYazisi();
                yazi.Metin = Metin(y["metin"], satir + ": metin", 1, YaziUzunlugu, null);
                if (!(y["damga"] is bool))
                    throw new BaskiHatasi(satir + ": damga alanı evet ya da hayır olmalı.");
                yazi.Damga = (bool)y["damga"];
                // Sayi writes the coordinate straight into the field through out.
                if (!Sayi(y["x"], SayfaGenisligi, out yazi.X))
                    throw new BaskiHatasi(satir + ": x 0 ile " + SayfaGenisligi + " mm arasında olmalı.");
                if (!Sayi(y["y"], SayfaYuksekligi, out yazi.Y))
                    throw new BaskiHatasi(satir + ": y 0 ile " + SayfaYuksekligi + " mm arasında olmalı.");
                b.Yazilar.Add(yazi);
            }
            // Stored coordinates are doubles, so an integer x of 100 counts 3 bytes in the input
            // but 5 ("100.0") here; this second check catches that growth.
            if (PhpJsonBayt(Sozluk(b)) > EnCokBayt)
                throw new BaskiHatasi(kotaIletisi);
            return b;
        }

        /// <summary>
        /// Bir metin alanını kırpıp denetler (uzunluk, denetim karakteri, yasak karakter);
        /// geçerliyse kırpılmış metni döndürür, değilse BaskiHatasi fırlatır.
        /// </summary>
        static string Metin(object deger, string ad, int enAz, int enCok, string yasak)
        {
            // Checks run in this order: string type, PHP-style trim, control characters and lone
            // surrogates, forbidden characters, then length in code points. An all-space value
            // trims to empty and fails when enAz is 1, while the watermark (enAz 0) accepts it.
            string s = deger as string;
            if (s == null)
                throw new BaskiHatasi(ad + " geçersiz.");
            s = PhpTrim(s);
            if (DenetimKarakteriVar(s))
                throw new BaskiHatasi(ad + " denetim karakteri içeremez.");
            if (!string.IsNullOrEmpty(yasak) && s.IndexOfAny(yasak.ToCharArray()) >= 0)
            {
                StringBuilder yasaklar = new StringBuilder();
                // Builds the forbidden list for the message with single spaces between characters.
                foreach (char k in yasak)
                    yasaklar.Append(yasaklar.Length > 0 ? " " : "").Append(k);
                throw new BaskiHatasi(ad + " " + yasaklar + " karakterlerini içeremez.");
            }
            int uzunluk = KodNoktasi(s);
            if (uzunluk < enAz)
                throw new BaskiHatasi(ad + " boş olamaz.");
            if (uzunluk > enCok)
                throw new BaskiHatasi(ad + " en çok " + enCok + " karakter olabilir.");
            return s;
        }

        static bool AlanlarTam(Dictionary<string, object> d, string[] alanlar)
        {
            // A null dictionary, as from a null or non-object value, counts as incomplete.
            if (d == null || d.Count != alanlar.Length)
                return false;
            foreach (string alan in alanlar)
                if (!d.ContainsKey(alan))
                    return false;
            return true;
        }

        /// <summary>
        /// Accepts only integral CLR types up to uint, so ulong, decimal and double are refused
        /// even when whole; 3.0 is not an integer here.
        /// </summary>
        static bool TamSayi(object o, out long n)
        {
            n = 0;
            if (o is int)
            {
                n = (int)o;
                return true;
            }
            if (o is long)
            {
                n = (long)o;
                return true;
            }
            if (o is short || o is sbyte || o is byte || o is ushort || o is uint)
            {
                n = Convert.ToInt64(o, System.Globalization.CultureInfo.InvariantCulture);
                return true;
            }
            return false;
        }

        /// <summary>Değer bir sayı mı ve 0..enCok aralığında mı; değerini verir.</summary>
        static bool Sayi(object o, double enCok, out double s)
        {
            // Integers, decimal, double and float are accepted, while bools and strings are
            // refused. The range is 0..enCok inclusive, so a decimal 105.5 passes for x against
            // 210.
            s = 0;
            long n;
            if (TamSayi(o, out n))
                s = n;
            else if (o is decimal)
                s = (double)(decimal)o;
            else if (o is double)
                s = (double)o;
            else if (o is float)
                s = (float)o;
            else
                return false;
            return !double.IsNaN(s) && !double.IsInfinity(s) && s >= 0 && s <= enCok;
        }

        /// <summary>Gerçek bir dizi (liste) ya da anahtarı 0'dan sıralı bir sözlük dizi sayılır; aksi hâlde null.</summary>
        static System.Collections.IList ListeOlarak(object o)
        {
            // A dictionary must enumerate its keys as "0", "1", … in order. {"0":a,"1":b} becomes
            // [a,b], {"1":b,"0":a} gives null, and an empty dictionary gives an empty list.
            if (o == null)
                return null;
            System.Collections.IList l = o as System.Collections.IList;
            if (l != null)
                return l;
            Dictionary<string, object> d = o as Dictionary<string, object>;
            if (d == null)
                return null;
            List<object> l2 = new List<object>();
            int i = 0;
            foreach (KeyValuePair<string, object> kv in d)
            {
                if (kv.Key != Convert.ToString(i, System.Globalization.CultureInfo.InvariantCulture))
                    return null;
                l2.Add(kv.Value);
                i++;
            }
            return l2;
        }

        /// <summary>
        /// Strips only the six PHP trim characters, unlike string.Trim, so a leading U+00A0 is
        /// kept.
        /// </summary>
        internal static string PhpTrim(string s)
        {
            if (s == null)
                return null;
            int bas = 0;
            int son = s.Length;
            while (bas < son && PhpBoslugu(s[bas]))
                bas++;
            while (son > bas && PhpBoslugu(s[son - 1]))
                son--;
            return s.Substring(bas, son - bas);
        }

        static bool PhpBoslugu(char c)
        {
            // PHP trim: "\t\n\r\0\x0B" ve boşluk
            return c == ' ' || c == '\t' || c == '\n' || c == '\r' || c == '\0' || c == '\x0B';
        }

        /// <summary>Metinde denetim karakteri ya da eşi olmayan UTF-16 yarısı var mı.</summary>
        internal static bool DenetimKarakteriVar(string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Rejects C0 controls (0–31), DEL and C1 controls (127–159).
                if (c <= 31 || (c >= 127 && c <= 159))
                    return true;
                if (char.IsHighSurrogate(c))
                {
                    // A valid high-low pair is skipped as one unit; a high surrogate without its
                    // partner, or a stray low one, counts as a fault.
                    if (i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                        i++;
                    else
                        return true;
                }
                else if (char.IsLowSurrogate(c))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Bir metnin kod noktası sayısı; eşi olmayan bir yarı bir birim sayılır.</summary>
        internal static int KodNoktasi(string s)
        {
            // For "a" followed by an emoji, the length is 3 units but the count is 2.
            int sayisi = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                    i++;
                sayisi++;
            }
            return sayisi;
        }

        /// <summary>PHP json_encode çıktısının bayt uzunluğu.</summary>
        internal static int PhpJsonBayt(object o)
        {
            // null counts 4 ("null"), true 4 and false 5; integers count their invariant decimal
            // digits, including any minus sign.
            if (o == null)
                return 4;
            if (o is bool)
                return (bool)o ? 4 : 5;
            string s = o as string;
            if (s != null)
                return MetinBayt(s);
            long tam;
            if (TamSayi(o, out tam))
                return tam.ToString(System.Globalization.CultureInfo.InvariantCulture).Length;
            if (o is decimal)
                return PhpOndalik((double)(decimal)o).Length;
            if (o is double)
                return PhpOndalik((double)o).Length;
            if (o is float)
                return PhpOndalik((float)o).Length;
            // Lists are tried before dictionaries, so a 0-based keyed dictionary is sized as an
            // array, like a sequential PHP array. Example: [1,22] counts 2 + 1 + 1 + 2 = 6.
            System.Collections.IList l = ListeOlarak(o);
            if (l != null)
            {
                int d0 = 2;
                for (int i = 0; i < l.Count; i++)
                    d0 += (i > 0 ? 1 : 0) + PhpJsonBayt(l[i]);
                return d0;
            }
            System.Collections.IDictionary dict = o as System.Collections.IDictionary;
            if (dict != null)
            {
                // Each entry adds its quoted key, a colon, its value and a comma after the first;
                // {"v":1} counts 2 + 3 + 1 + 1 = 7.
                int d1 = 2;
                int g = 0;
                foreach (System.Collections.DictionaryEntry kv in dict)
                    d1 += (g++ > 0 ? 1 : 0) + MetinBayt(Convert.ToString(kv.Key, System.Globalization.CultureInfo.InvariantCulture)) + 1 + PhpJsonBayt(kv.Value);
                return d1;
            }
            // Any other object is sized as the JSON string of its invariant ToString.
            return MetinBayt(Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>Bir JSON metin değerinin tırnaklarıyla birlikte bayt uzunluğu.</summary>
        static int MetinBayt(string s)
        {
            int bayt = 2;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '"' || c == '\\' || c == '/' || c == '\b' || c == '\f' || c == '\n' || c == '\r' || c == '\t')
                {
                    bayt += 2;
                    continue;
                }
                // Remaining characters count as UTF-8 bytes: 1 for ASCII, 2 below 2048, 4 for a
                // surrogate pair and 3 otherwise, including a lone surrogate. U+2028 and U+2029
                // take 6 as escapes. Example: "é/" counts 2 + 2 + 2 = 6.
                if (c < ' ')
                    bayt += 6;
                else if (c < 128)
                    bayt++;
                else if (c < 2048)
                    bayt += 2;
                else if (c == '\u2028' || c == '\u2029')
                    bayt += 6;
                else if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                {
                    bayt += 4;
                    i++;
                }
                else
                    bayt += 3;
            }
            return bayt;
        }

        /// <summary>Bir ondalık sayının PHP json_encode biçimindeki yazımı.</summary>
        internal static string PhpOndalik(double d)
        {
            // NaN and infinities are written as "0"; negative zero keeps its sign and gives
            // "-0.0".
            if (double.IsNaN(d) || double.IsInfinity(d))
                return "0";
            System.Globalization.CultureInfo kultur = System.Globalization.CultureInfo.InvariantCulture;
            bool eksi = d < 0 || (d == 0 && BitConverter.DoubleToInt64Bits(d) < 0);
            double mutlak = Math.Abs(d);
            string basamaklar;
            int us;
            if (mutlak == 0)
            {
                basamaklar = "0";
                us = 1;
            }
            else
            {
                string bilimsel = null;
                // Finds the shortest digit string that parses back to the same double by trying
                // precisions 1 to 17. For 0.1, "E0" gives "1E-001", so the digits are "1" and us =
                // 0.
                for (int hassasiyet = 1; hassasiyet <= 17; hassasiyet++)
                {
                    bilimsel = mutlak.ToString("E" + (hassasiyet - 1).ToString(kultur), kultur);
                    if (double.Parse(bilimsel, System.Globalization.NumberStyles.Float, kultur) == mutlak)
                        break;
                }
                int e = bilimsel.IndexOf('E');
                basamaklar = bilimsel.Substring(0, e).Replace(".", "").TrimEnd('0');
                if (basamaklar.Length == 0)
                    basamaklar = "0";
                us = int.Parse(bilimsel.Substring(e + 1), System.Globalization.NumberStyles.AllowLeadingSign, kultur) + 1;
            }
            StringBuilder sb = new StringBuilder();
            if (eksi)
                sb.Append('-');
            // Decimal exponents above 17 or below -3 switch to exponent form; 1e-5 (us = -4) gives
            // "1.0e-5".
            if (us < -3 || us > 17)
            {
                int ustel = us - 1;
                sb.Append(basamaklar[0]).Append('.').Append(basamaklar.Length > 1 ? basamaklar.Substring(1) : "0");
                sb.Append('e').Append(ustel < 0 ? '-' : '+').Append(Math.Abs(ustel).ToString(kultur));
            }
            else if (us < 0)
            {
                // 0.0001 has us = -3 and becomes "0." + "000" + "1".
                sb.Append("0.").Append('0', -us).Append(basamaklar);
            }
            else
            {
                // 100 has digits "1" and us = 3, so it pads to "100", and the final step makes it
                // "100.0"; 0.1 takes the us == 0 path to "0.1".
                for (int k = 0; k < us; k++)
                    sb.Append(k < basamaklar.Length ? basamaklar[k] : '0');
                if (basamaklar.Length > us)
                {
                    if (us == 0)
                        sb.Append('0');
                    sb.Append('.').Append(basamaklar.Substring(us));
                }
            }
            string sonuc = sb.ToString();
            return sonuc.IndexOf('.') >= 0 ? sonuc : sonuc + ".0";
        }

        /// <summary>
        /// Şablondaki {ad soyad}, {liste}, {tarih} ve {saat} yerlerini doldurup temizlenmiş bir dosya adı üretir.
        /// </summary>
        public static string DosyaAdi(string sablon, string adSoyad, string listeAdi, DateTime yerelZaman)
        {
            // Date and time come from the given local time with fixed formats, dd.MM.yyyy and
            // HH.mm.
            string tarih = yerelZaman.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
            // Ad soyad liste adıyla büyük-küçük harf duyarsız aynıysa ad soyad elenir.
            if (adSoyad != null && listeAdi != null &&
                string.Equals(adSoyad.Trim(), listeAdi.Trim(), StringComparison.CurrentCultureIgnoreCase))
                adSoyad = "";
            string[] tanitici = { "{ad soyad}", "{liste}", "{tarih}", "{saat}" };
            string[] deger = {
                adSoyad ?? "",
                listeAdi ?? "",
                tarih,
                yerelZaman.ToString("HH.mm", System.Globalization.CultureInfo.InvariantCulture),
            };
            if (sablon == null)
                sablon = "{ad soyad} — {liste} — {tarih}";
            StringBuilder cikti = new StringBuilder();
            int i = 0;
            // Tokens match only at a '{', ordinally and case-sensitively. Unknown braces are
            // copied literally, and inserted values are not rescanned, so a name containing
            // "{liste}" stays as written.
            while (i < sablon.Length)
            {
                int esleşen = -1;
                if (sablon[i] == '{')
                    for (int k = 0; k < tanitici.Length && esleşen < 0; k++)
                        if (string.CompareOrdinal(sablon, i, tanitici[k], 0, tanitici[k].Length) == 0)
                            esleşen = k;
                if (esleşen >= 0)
                {
                    cikti.Append(deger[esleşen]);
                    i += tanitici[esleşen].Length;
                }
                else
                {
                    cikti.Append(sablon[i]);
                    i++;
                }
            }
            // If ad soyad was dropped, the default template leaves a leading " — ", which Temizle
            // strips; an empty result falls back to "SeldeTor" plus the date.
            string sonuc = Temizle(cikti.ToString());
            return sonuc.Length > 0 ? sonuc : ("SeldeTor " + tarih);
        }

        internal static string Temizle(string s)
        {
            if (string.IsNullOrEmpty(s))
                return "";
            StringBuilder sb = new StringBuilder(s.Length);
            // Runs of whitespace collapse into one space, and surrogate pairs pass through intact.
            // Forbidden, control and lone-surrogate characters become '-', so "  a:b\t\tc. " ends
            // as "a-b c".
            bool bosluk = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                {
                    sb.Append(c).Append(s[i + 1]);
                    i++;
                    bosluk = false;
                    continue;
                }
                if (char.IsWhiteSpace(c))
                {
                    if (!bosluk)
                        sb.Append(' ');
                    bosluk = true;
                    continue;
                }
                bosluk = false;
                bool gecersiz = Yasak.IndexOf(c) >= 0 || c <= 31 || (c >= 127 && c <= 159) || char.IsSurrogate(c);
                sb.Append(gecersiz ? '-' : c);
            }
            // Leading and trailing separators are removed before the reserved-name check, so "
            // CON. " is tested as "CON".
            string t = AygitAdiniBoz(AyracKirp(sb.ToString(), true));
            if (t.Length > DosyaAdiEnCok)
            {
                int kesim = DosyaAdiEnCok;
                // Bir vekil çifti kesimde bölünmesin.
                if (char.IsLowSurrogate(t[kesim]) && char.IsHighSurrogate(t[kesim - 1]))
                    kesim--;
                // Only the end is re-trimmed, since the start was trimmed already.
                t = AyracKirp(t.Substring(0, kesim), false);
            }
            return t;
        }

        /// <summary>
        /// With bastan false only trailing separators are removed.
        /// </summary>
        static string AyracKirp(string s, bool bastan)
        {
            int bas = 0, son = s.Length;
            if (bastan)
                while (bas < son && Ayrac(s[bas]))
                    bas++;
            while (son > bas && Ayrac(s[son - 1]))
                son--;
            return s.Substring(bas, son - bas);
        }

        /// <summary>
        /// The em dash counts as a separator, so the default template's dashes vanish next to an
        /// empty value.
        /// </summary>
        static bool Ayrac(char c) { return c == ' ' || c == '-' || c == '_' || c == '.' || c == '—'; }

        /// <summary>
        /// The stem before the first dot, without trailing spaces, is compared in upper case.
        /// "con.txt" becomes "con_.txt" and "COM1" becomes "COM1_"; COM and LPT followed by any
        /// digit 0–9 match.
        /// </summary>
        static string AygitAdiniBoz(string t)
        {
            int n = t.IndexOf('.');
            string koku = (n < 0 ? t : t.Substring(0, n)).TrimEnd(' ');
            string u = koku.ToUpperInvariant();
            bool saklı = u == "CON" || u == "PRN" || u == "AUX" || u == "NUL"
                || (u.Length == 4 && (u.StartsWith("COM", StringComparison.Ordinal) || u.StartsWith("LPT", StringComparison.Ordinal))
                    && u[3] >= '0' && u[3] <= '9');
            if (!saklı)
                return t;
            return koku + "_" + t.Substring(koku.Length);
        }

        public static string VarsayilanKlasor(string listeAdi)
        {
            // Uses the user's Documents folder, or UserProfile\Documents when that is empty, plus
            // a SeldeTor folder and a subfolder from the cleaned list name. Nothing is created on
            // disk.
            string kendi = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            if (string.IsNullOrEmpty(kendi))
                kendi = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Documents");
            string kok = System.IO.Path.Combine(kendi, KlasorAdi);
            string ad = Temizle(listeAdi);
            return ad.Length > 0 ? System.IO.Path.Combine(kok, ad) : kok;
        }

        public static string BenzersizYol(string klasor, string ad, string uzanti)
        {
            // "pdf" and ".pdf" both become ".pdf", and an empty extension adds nothing.
            string son = string.IsNullOrEmpty(uzanti) ? "" : (uzanti[0] == '.' ? uzanti : "." + uzanti);
            string yol = System.IO.Path.Combine(klasor, ad + son);
            int sayac = 2;
            // Files and folders both block a name. The candidates run "ad.pdf", "ad (2).pdf", "ad
            // (3).pdf" and so on, and the method throws once the counter passes 100000.
            while (System.IO.File.Exists(yol) || System.IO.Directory.Exists(yol))
            {
                if (sayac > 100000)
                    throw new System.IO.IOException("Boş dosya adı bulunamadı: " + System.IO.Path.Combine(klasor, ad + son));
                yol = System.IO.Path.Combine(klasor, ad + " (" + sayac.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")" + son);
                sayac++;
            }
            return yol;
        }
    }

    /// <summary>
    /// Memberless base, so one list can hold the item kinds; they are told apart only by runtime
    /// type, as in Turden.
    /// </summary>
    internal abstract class KatmanOgesi
    {
    }

    internal sealed class KatmanYazi : KatmanOgesi
    {
        public string Metin;
        public double XMm;
        public double YMm;
        public double BoyMm;
        public double Aci;
        public int Renk;
        /// <summary>
        /// Opacity defaults to 1.0; the other numeric fields start at 0.
        /// </summary>
        public double Saydamlik = 1.0;
    }

    internal sealed class KatmanCerceve : KatmanOgesi
    {
        public double XMm;
        public double YMm;
        public double GenislikMm;
        public double YukseklikMm;
        public double YaricapMm;
        public double KalinlikMm;
        public int Renk;
    }

    internal sealed class KatmanCizgi : KatmanOgesi
    {
        public double X1Mm;
        public double Y1Mm;
        public double X2Mm;
        public double Y2Mm;
        public double KalinlikMm;
        public int Renk;
    }

    internal sealed class BaskiKatmani
    {
        /// <summary>
        /// The reference is fixed but the list stays mutable; Bos is true only when it holds no
        /// items.
        /// </summary>
        public readonly List<KatmanOgesi> Ogeler = new List<KatmanOgesi>();

        public bool Bos
        {
            get { return Ogeler.Count == 0; }
        }

        /// <summary>Katmandaki yalnız istenen türden öğeler, sırasıyla.</summary>
        public List<T> Turden<T>() where T : KatmanOgesi
        {
            List<T> son = new List<T>();
            foreach (KatmanOgesi k in Ogeler)
            {
                T hedef = k as T;
                if (hedef != null)
                    son.Add(hedef);
            }
            return son;
        }
    }
}
