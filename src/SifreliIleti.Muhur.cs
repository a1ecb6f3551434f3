using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace SeldeTor
{
    public static class SifreliIleti
    {
        public const long PencereMs = 300000L;
        public const int ParcaEnCok = 256;

        public static readonly HashSet<string> Tuslar = new HashSet<string>(StringComparer.Ordinal)
        {
            "Enter", "Tab", "Esc", "Space", "Backspace",
            "F1", "F2", "F3", "F4", "F5", "F6", "F7", "F8", "F9", "F10", "F11", "F12"
        };

        private static readonly Regex IdKalibi = new Regex("^[A-Za-z0-9_-]{21}[AQgw]\\z", RegexOptions.CultureInvariant);
        private static readonly string[] ZarfAlanlari = { "t", "v", "id", "z", "iv", "c", "m" };
        private static readonly string[] YazAlanlari = { "tur", "zaman", "kaynak", "parcalar" };
        private static readonly UTF8Encoding Utf8Kati = new UTF8Encoding(false, true);

        public static long SimdiMs()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        public static string B64u(byte[] b)
        {
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static byte[] B64uCoz(string s)
        {
            if (s == null) throw new FormatException("b64u boş");
            foreach (char c in s)
                if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_'))
                    throw new FormatException("b64u: geçersiz karakter");
            if (s.Length % 4 == 1) throw new FormatException("b64u: geçersiz uzunluk");
            string t = s.Replace('-', '+').Replace('_', '/');
            t += new string('=', (4 - t.Length % 4) % 4);
            byte[] b = Convert.FromBase64String(t);
            if (B64u(b) != s) throw new FormatException("b64u: kanonik değil");
            return b;
        }

        public static bool TamSayi(object o, out long sonuc)
        {
            sonuc = 0;
            if (o is int) { sonuc = (int)o; return true; }
            if (o is long) { sonuc = (long)o; return true; }
            double d;
            if (o is double) d = (double)o;
            else if (o is decimal) d = (double)(decimal)o;
            else return false;
            if (double.IsNaN(d) || double.IsInfinity(d) || d != Math.Floor(d) || Math.Abs(d) > CekIstegi.GuvenliTamSayiEnCok) return false;
            sonuc = (long)d;
            return true;
        }

        public static bool IdGecerli(string id)
        {
            return id != null && IdKalibi.IsMatch(id);
        }

        public static string Muhurle(Anahtarlar a, string yon, string yukJson, string id, long? zamanMs)
        {
            if (a == null) throw new ArgumentNullException("a");
            if (yukJson == null) throw new ArgumentNullException("yukJson");
            byte[] iv = new byte[16];
            using (RNGCryptoServiceProvider r = new RNGCryptoServiceProvider())
            {
                r.GetBytes(iv);
                if (id == null)
                {
                    byte[] b = new byte[16];
                    r.GetBytes(b);
                    id = B64u(b);
                }
            }
            long z = zamanMs ?? SimdiMs();
            byte[] acik = Utf8Kati.GetBytes(yukJson);
            byte[] kapali;
            using (Aes e = new AesCryptoServiceProvider())
            {
                e.Mode = CipherMode.CBC; e.Padding = PaddingMode.PKCS7; e.KeySize = 256; e.Key = a.Ks; e.IV = iv;
                using (ICryptoTransform x = e.CreateEncryptor()) kapali = x.TransformFinalBlock(acik, 0, acik.Length);
            }
            string ivMetni = B64u(iv), cMetni = B64u(kapali);
            string m = B64u(Mac(a, yon, id, z, ivMetni, cMetni));
            return "{\"t\":\"ileti\",\"v\":1,\"id\":\"" + id + "\",\"z\":" + z.ToString(CultureInfo.InvariantCulture)
                + ",\"iv\":\"" + ivMetni + "\",\"c\":\"" + cMetni + "\",\"m\":\"" + m + "\"}";
        }

        public static AcilanIleti Ac(Anahtarlar a, string yon, string metin, Defter defter, long simdiMs,
            Func<Dictionary<string, object>, bool> ekYukMu)
        {
            if (a == null) throw new ArgumentNullException("a");
            Dictionary<string, object> zarf;
            try { zarf = KatiJson.Coz(metin) as Dictionary<string, object>; }
            catch (FormatException) { throw new SifreliIletiHatasi("bicim"); }
            if (zarf == null || zarf.Count != ZarfAlanlari.Length) throw new SifreliIletiHatasi("bicim");
            foreach (string ad in ZarfAlanlari)
                if (!zarf.ContainsKey(ad)) throw new SifreliIletiHatasi("bicim");
            long v, z;
            string id = zarf["id"] as string, ivMetni = zarf["iv"] as string, cMetni = zarf["c"] as string, mMetni = zarf["m"] as string;
            if (!"ileti".Equals(zarf["t"]) || !TamSayi(zarf["v"], out v) || v != 1 || !IdGecerli(id) || !TamSayi(zarf["z"], out z))
                throw new SifreliIletiHatasi("bicim");
            byte[] iv, c, m;
            try { iv = B64uCoz(ivMetni); c = B64uCoz(cMetni); m = B64uCoz(mMetni); }
            catch (FormatException) { throw new SifreliIletiHatasi("bicim"); }
            if (iv.Length != 16 || m.Length != 32 || c.Length == 0 || c.Length % 16 != 0) throw new SifreliIletiHatasi("bicim");
            if (!GoruntuAktarim.SabitEsit(Mac(a, yon, id, z, ivMetni, cMetni), 0, m, 0, 32)) throw new SifreliIletiHatasi("mac");
            if (defter != null && defter.Gordu(id)) throw new SifreliIletiHatasi("tekrar", null, id);
            if (Math.Abs(simdiMs - z) > PencereMs) throw new SifreliIletiHatasi("zaman", null, id);
            Dictionary<string, object> yuk;
            try
            {
                byte[] acik;
                using (Aes e = new AesCryptoServiceProvider())
                {
                    e.Mode = CipherMode.CBC; e.Padding = PaddingMode.PKCS7; e.KeySize = 256; e.Key = a.Ks; e.IV = iv;
                    using (ICryptoTransform x = e.CreateDecryptor()) acik = x.TransformFinalBlock(c, 0, c.Length);
                }
                yuk = KatiJson.Coz(Utf8Kati.GetString(acik)) as Dictionary<string, object>;
            }
            catch (CryptographicException) { yuk = null; }
            catch (DecoderFallbackException) { yuk = null; }
            catch (FormatException) { yuk = null; }
            if (yuk == null || !YukGecerli(yuk, ekYukMu)) throw new SifreliIletiHatasi("yuk", null, id);
            if (defter != null)
            {
                defter.Temizle(simdiMs);
                defter.Ekle(id, z + PencereMs);
            }
            return new AcilanIleti(id, yuk);
        }

        public static string OnayJson(string tur, string id, string neden)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["tur"] = tur;
            d["id"] = id;
            if (neden != null) d["neden"] = neden;
            return new JavaScriptSerializer().Serialize(d);
        }

        private static bool YukGecerli(Dictionary<string, object> y, Func<Dictionary<string, object>, bool> ekYukMu)
        {
            object tur;
            if (!y.TryGetValue("tur", out tur) || !"yaz".Equals(tur))
                return ekYukMu != null && ekYukMu(y);
            foreach (string ad in y.Keys)
                if (Array.IndexOf(YazAlanlari, ad) < 0) return false;
            object zaman, kaynak, parcalar;
            if (!y.TryGetValue("zaman", out zaman) || !(zaman is double)) return false;
            if (y.TryGetValue("kaynak", out kaynak) && kaynak != null)
            {
                Dictionary<string, object> k = kaynak as Dictionary<string, object>;
                if (k == null) return false;
                foreach (object deger in k.Values)
                    if (deger != null && !(deger is string)) return false;
            }
            List<object> liste = y.TryGetValue("parcalar", out parcalar) ? parcalar as List<object> : null;
            if (liste == null || liste.Count == 0 || liste.Count > ParcaEnCok) return false;
            foreach (object o in liste)
            {
                Dictionary<string, object> p = o as Dictionary<string, object>;
                if (p == null || p.Count != 1) return false;
                object deger;
                if (p.TryGetValue("metin", out deger))
                {
                    string s = deger as string;
                    if (string.IsNullOrEmpty(s)) return false;
                }
                else if (!p.TryGetValue("tus", out deger) || !(deger is string) || !Tuslar.Contains((string)deger))
                    return false;
            }
            return true;
        }

        private static byte[] Mac(Anahtarlar a, string yon, string id, long z, string iv, string c)
        {
            using (HMACSHA256 h = new HMACSHA256(a.Km))
                return h.ComputeHash(Encoding.ASCII.GetBytes(yon + "|1|" + id + "|" + z.ToString(CultureInfo.InvariantCulture) + "|" + iv + "|" + c));
        }
    }
}
