/*
 * Builds the exact JSON text of capture requests and cancellations sent to the phone, checking
 * every input before writing, and tracks requests awaiting an answer. IstekJson writes keys in a
 * fixed order and calls OgeJson for the item; both throw ArgumentException on bad input, with
 * IstekGecerli and AdGecerli as the shared checks. AcikIstekler keeps up to 16 pending requests
 * behind one lock, keyed by request id. Ekle records a request, and Acildi marks one answered,
 * using for example an id that AcildiIstek read from an incoming payload. Yanitsizlar reports
 * silent requests once, after 10 s, and Kapat removes a request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Drawing.Imaging;

namespace SeldeTor {
    // Telefona giden çekim isteği ve iptal gövdeleri; kanonik JSON burada kurulur.
    internal static class CekIstegi {
        /// <summary>
        /// Millisecond windows read by AcikIstekler: an entry lives up to 600000 ms, counts as
        /// unanswered from 10000 ms after it was added, and is dropped if its timestamp lies more
        /// than 60000 ms ahead of the clock passed in.
        /// </summary>
        public const long SureMs = 600000;
        public const long YanitMs = 10000;
        public const long GelecekPayiMs = 60000;
        public const int ListeAdEnCok = 80;
        public const int OgeAdEnCok = 60;
        public const double KartMmEnAz = 20.0;
        public const double KartMmEnCok = 300.0;
        /// <summary>
        /// 2^53−1, the largest integer a JavaScript number holds exactly; list ids above it are
        /// refused because a reader that stores numbers as doubles could not keep them exact.
        /// </summary>
        public const long GuvenliTamSayiEnCok = 9007199254740991;

        public const string TelefonBagliDegilMetni =
            "Telefon bağlı değil. Telefonda SeldeTor’yi açın.";
        public const string YeniBelgeHedefi = "*yeni-belge*";
        public const string YanitYokMetni =
            "Telefon yanıt vermedi. Telefonda SeldeTor’yi açın.";

        /// <summary>
        /// 22 base64url characters carry 132 bits but 16 bytes fill only 128, so in canonical
        /// output the last character's low 4 bits are zero, leaving only A, Q, g or w; \z also
        /// rejects a trailing newline that $ would let through.
        /// </summary>
        static readonly Regex IstekKalibi =
            new Regex("^[A-Za-z0-9_-]{21}[AQgw]\\z", RegexOptions.CultureInvariant);
        static readonly string[] BelgeBoyutlari = { "tam", "yarim", "ceyrek" };

        // 16 bayt rastgele → kanonik base64url.
        public static string YeniIstek() {
            // The result must match IstekKalibi, since IstekJson, IptalJson and AcikIstekler.Ekle
            // throw on any other id.
            byte[] b = new byte[16];
            using (RNGCryptoServiceProvider r = new RNGCryptoServiceProvider()) {
                r.GetBytes(b);
            }
            return SifreliIleti.B64u(b);
        }

        public static bool IstekGecerli(string istek) {
            return istek != null && IstekKalibi.IsMatch(istek);
        }

        /// <summary>
        /// Accepts a name with no character 0–31 or 127–159, no unpaired surrogate, at least one
        /// character outside the JavaScript trim set, and at most enCok code points; e.g. "Ali"
        /// counts 3, an emoji written as a surrogate pair counts 1, and "   " fails because dolu
        /// stays false.
        /// </summary>
        public static bool AdGecerli(string x, int enCok) {
            if (x == null) return false;
            bool dolu = false;
            int say = 0;
            for (int i = 0; i < x.Length; i++) {
                int c = (int)x[i];
                if (c <= 31 || (c >= 127 && c <= 159)) return false;
                // A high surrogate must be followed by a low one; the pair is consumed together,
                // counted once and always treated as non-blank, while a lone low surrogate is
                // refused in the next branch.
                if (c >= 0xD800 && c <= 0xDBFF) {
                    if (i + 1 >= x.Length || x[i + 1] < 0xDC00 || x[i + 1] > 0xDFFF) return false;
                    i++;
                    dolu = true;
                } else if (c >= 0xDC00 && c <= 0xDFFF) {
                    return false;
                } else if (!JsBoslukMu(c)) {
                    dolu = true;
                }
                say++;
            }
            // Empty and blank-only strings fail through dolu; whitespace still counts toward the
            // limit.
            return dolu && say <= enCok;
        }

        // JavaScript String.trim boşlukları: BOM, TAB…CR, boşluk, NBSP, OGHAM, satır
        // ayırıcıları ve U+2000 … U+200A, U+202F, U+205F, U+3000.
        static bool JsBoslukMu(int c) {
            if (c >= 0x09 && c <= 0x0D) return true;
            if (c == 0x20) return true;
            if (c == 0xA0) return true;
            if (c == 0x1680) return true;
            if (c >= 0x2000 && c <= 0x200A) return true;
            if (c == 0x2028 || c == 0x2029 || c == 0x202F || c == 0x205F || c == 0x3000) return true;
            if (c == 0xFEFF) return true;
            return false;
        }

        // oge: {Ad, Tur: "kimlik"|"kart"|"belge", Arka: bool, Boyut: double[]|string|null}.
        public static string IstekJson(string istek, long? listeId,
                                       string listeAd, CekOgesi oge) {
            // Key order is fixed as tur, istek, liste, oge; the id is appended without escaping
            // because IstekGecerli limits it to base64url characters.
            if (!IstekGecerli(istek))
                throw new ArgumentException("istek 22 karakter kanonik base64url olmalı",
                                            "istek");
            StringBuilder s = new StringBuilder(256);
            s.Append("{\"tur\":\"cek\",\"istek\":\"").Append(istek).Append("\",\"liste\":");
            // No list is written as liste:null, and a name given without an id is refused rather
            // than silently dropped.
            if (!listeId.HasValue) {
                if (listeAd != null)
                    throw new ArgumentException("liste yoksa listeAd null olmalı", "listeAd");
                s.Append("null");
            } else {
                long lid = listeId.Value;
                // Id 0, negatives and values above 2^53−1 are refused; e.g. 42 with name Ev is
                // written as {"id":42,"ad":"Ev"} using invariant digits.
                if (lid < 1 || lid > GuvenliTamSayiEnCok)
                    throw new ArgumentException("liste kimliği 1 … 2^53−1 olmalı",
                                                "listeId");
                if (!AdGecerli(listeAd, ListeAdEnCok))
                    throw new ArgumentException("liste adı 1–80 karakter olmalı", "listeAd");
                s.Append("{\"id\":").Append(lid.ToString(CultureInfo.InvariantCulture))
                 .Append(",\"ad\":");
                JsonMetin(s, listeAd);
                s.Append('}');
            }
            s.Append(",\"oge\":");
            OgeJson(s, oge);
            return s.Append('}').ToString();
        }

        /// <summary>
        /// Writes keys ad, tur, arka, boyut; each tur fixes the allowed shape: kimlik needs arka
        /// true and no size, kart a two-element millimetre array with either arka, belge arka false
        /// and one of the three size words.
        /// </summary>
        internal static void OgeJson(StringBuilder s, CekOgesi o) {
            if (o == null) throw new ArgumentNullException("oge", "oge hep dolu gönderilir");
            if (!AdGecerli(o.Ad, OgeAdEnCok))
                throw new ArgumentException("öğe adı 1–60 karakter olmalı", "oge");
            s.Append("{\"ad\":");
            JsonMetin(s, o.Ad);
            if (o.Tur == "kimlik") {
                if (!o.Arka || o.Boyut != null)
                    throw new ArgumentException(
                        "kimlikte arka true ve boyut null olmalı", "oge");
                s.Append(",\"tur\":\"kimlik\",\"arka\":true,\"boyut\":null}");
            } else if (o.Tur == "kart") {
                double[] bo = o.Boyut as double[];
                // Boyut is typed object, so a float[] or a list makes the cast null and is refused
                // like a missing size; e.g. {85.6, 53.98} passes and is written as [85.6,53.98].
                if (bo == null || bo.Length != 2 || !MmGecerli(bo[0]) || !MmGecerli(bo[1]))
                    throw new ArgumentException(
                        "kart boyutu [g, y] 20–300 mm olmalı", "oge");
                s.Append(",\"tur\":\"kart\",\"arka\":")
                 .Append(o.Arka ? "true" : "false")
                 .Append(",\"boyut\":[").Append(JsonSayi(bo[0])).Append(',')
                 .Append(JsonSayi(bo[1])).Append("]}");
            } else if (o.Tur == "belge") {
                string b = o.Boyut as string;
                if (o.Arka || b == null
                    || Array.IndexOf(BelgeBoyutlari, b) < 0)
                    throw new ArgumentException(
                        "belgede arka false ve boyut tam, yarim ya da ceyrek olmalı", "oge");
                // b is one of the fixed words, so it is written without escaping.
                s.Append(",\"tur\":\"belge\",\"arka\":false,\"boyut\":\"")
                 .Append(b).Append("\"}");
            } else {
                throw new ArgumentException(
                    "öğe türü kimlik, kart ya da belge olmalı", "oge");
            }
        }

        public static string IptalJson(string istek) {
            if (!IstekGecerli(istek))
                throw new ArgumentException("istek 22 karakter kanonik base64url olmalı",
                                            "istek");
            return "{\"tur\":\"cek-iptal\",\"istek\":\"" + istek + "\"}";
        }

        // cek-acildi yükü — tam olarak {tur: cek-acildi, istek: <kanonik istek>}.
        // Sözlük ya da JSON metni; bilinmeyen anahtar ya da kanonik olmayan kimlik → null.
        public static string AcildiIstek(object yuk) {
            // Accepts an already parsed dictionary or JSON text; any other object type leaves s
            // null and yields null.
            IDictionary<string, object> s = yuk as IDictionary<string, object>;
            string metin = yuk as string;
            if (s == null && metin != null) {
                // Only FormatException is caught; a parse result that is not a dictionary, such as
                // an array, becomes null.
                try { s = KatiJson.Coz(metin) as IDictionary<string, object>; }
                catch (FormatException) { return null; }
            }
            // Exactly two entries are required, so an extra key rejects the payload even when tur
            // and istek are correct.
            if (s == null || s.Count != 2) return null;
            object t, c;
            if (!s.TryGetValue("tur", out t) || !s.TryGetValue("istek", out c)) return null;
            if (!string.Equals(t as string, "cek-acildi", StringComparison.Ordinal)) return null;
            string istek = c as string;
            if (!IstekGecerli(istek)) return null;
            return istek;
        }

        public static bool AcildiMi(object yuk) {
            return AcildiIstek(yuk) != null;
        }

        // " ve \ kaçırılır, < 0x20 → \u00XX; başka kaçış yok.
        static void JsonMetin(StringBuilder s, string m) {
            s.Append('"');
            foreach (char c in m) {
                if (c == '"' || c == '\\')
                    s.Append('\\').Append(c);
                else if (c < 0x20)
                    s.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else
                    s.Append(c);
            }
            s.Append('"');
        }

        // JSON sayı yazısı: en kısa gidiş-dönüş gösterimi, '.' ayırıcı.
        static string JsonSayi(double x) {
            // R gives a round-trip form and the invariant culture keeps the dot, so a comma locale
            // still writes 85.6, not 85,6.
            return x.ToString("R", CultureInfo.InvariantCulture);
        }

        // Kart boyutu: 20 … 300 mm; NaN geçersiz.
        static bool MmGecerli(double d) {
            return d >= KartMmEnAz && d <= KartMmEnCok;  // NaN → false
        }
    }

    // Giden-istek durumu: en çok 16 kayıt, 10 dk saklanır. Kanonik istek anahtar,
    // ekleme sırası korunur; girdiler kopyalanarak verilir.
    internal sealed class AcikIstekler {
        public const int EnCok = 16;

        /// <summary>
        /// Every read and write of liste, including the Sayi count, happens under this lock.
        /// </summary>
        readonly object kilit = new object();
        readonly List<AcikIstek> liste = new List<AcikIstek>();

        /// <summary>
        /// Validates before locking, then removes any entry with the same id and, while 16 remain,
        /// drops index 0, the oldest added; expired entries are not purged here, so they count
        /// toward the cap until Bul, Acik or Yanitsizlar runs Temizle.
        /// </summary>
        public void Ekle(string istek, string kayitKlasoru, CekOgesi oge, long simdiMs, string yukJson = null) {
            if (!CekIstegi.IstekGecerli(istek))
                throw new ArgumentException("istek 22 karakter kanonik base64url olmalı", "istek");
            if (string.IsNullOrEmpty(kayitKlasoru))
                throw new ArgumentException("kayıt klasörü gerekli", "kayitKlasoru");
            AcikIstek k = new AcikIstek();
            k.Istek = istek; k.KayitKlasoru = kayitKlasoru; k.Oge = oge; k.YukJson = yukJson; k.EklenmeMs = simdiMs;
            lock (kilit) {
                AcikIstek eski = Ara(istek);
                if (eski != null) liste.Remove(eski);  // aynı anahtar → en yeni sona
                while (liste.Count >= EnCok) liste.RemoveAt(0);  // en eskiden başlayarak at
                liste.Add(k);
            }
        }

        // Süresi dolanları atar, kaydın kopyasını verir.
        public AcikIstek Bul(string istek, long simdiMs) {
            // Purging first means an entry older than 10 minutes is not found even if it is still
            // stored.
            if (istek == null) return null;
            lock (kilit) { Temizle(simdiMs); AcikIstek k = Ara(istek); return k != null ? k.Kopya() : null; }
        }

        /// <summary>
        /// Marks the entry answered so Yanitsizlar skips it; no purge runs here, and an unknown id
        /// returns false.
        /// </summary>
        public bool Acildi(string istek) {
            lock (kilit) {
                AcikIstek k = Ara(istek);
                if (k == null) return false;
                k.Acildi = true;
                return true;
            }
        }

        /// <summary>
        /// Removes the entry whatever its age and returns its Kopya, or null for an unknown id.
        /// </summary>
        public AcikIstek Kapat(string istek) {
            lock (kilit) {
                AcikIstek k = Ara(istek);
                if (k == null) return null;
                liste.Remove(k);
                return k.Kopya();
            }
        }

        public List<AcikIstek> Acik(long simdiMs) {
            lock (kilit) {
                Temizle(simdiMs);
                List<AcikIstek> o = new List<AcikIstek>(liste.Count);
                foreach (AcikIstek k in liste) o.Add(k.Kopya());
                return o;
            }
        }

        // Eklemeden en az 10 sn sonra yanıtsız istekler; her biri bir kez, liste
        // içindeki sırayla.
        public List<string> Yanitsizlar(long simdiMs) {
            lock (kilit) {
                Temizle(simdiMs);
                List<string> o = new List<string>();
                foreach (AcikIstek k in liste) {
                    // Skipped when answered, already reported or younger than 10000 ms; e.g. added
                    // at 0, a call at 9999 skips it, one at 10000 reports it and sets Bildirildi,
                    // and one at 20000 skips it again.
                    if (k.Acildi || k.Bildirildi || simdiMs - k.EklenmeMs < CekIstegi.YanitMs)
                        continue;
                    k.Bildirildi = true;
                    o.Add(k.Istek);
                }
                return o;
            }
        }

        public int Sayi { get { lock (kilit) { return liste.Count; } } }

        /// <summary>
        /// Linear ordinal search over at most 16 entries; Ekle keeps ids unique.
        /// </summary>
        AcikIstek Ara(string istek) {
            if (istek == null) return null;
            foreach (AcikIstek k in liste)
                if (string.Equals(k.Istek, istek, StringComparison.Ordinal)) return k;
            return null;
        }

        /// <summary>
        /// Must run under kilit; the unchecked subtraction wraps instead of throwing. E.g. now
        /// 1000000 and added 350000 gives 650000 &gt; 600000, so it goes; added 1070000 gives
        /// −70000 &lt; −60000, so it goes too.
        /// </summary>
        void Temizle(long simdiMs) {
            // gecenMs = simdi − eklenme: > 10 dk eski ya da > 60 sn gelecekte olanlar atılır.
            liste.RemoveAll(k => { long gecenMs = unchecked(simdiMs - k.EklenmeMs); return gecenMs > CekIstegi.SureMs || gecenMs < -CekIstegi.GelecekPayiMs; });
        }
    }
}
