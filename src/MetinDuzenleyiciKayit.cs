using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace SeldeTor
{
    internal sealed class MetinKayitSayfasi
    {
        public int Yon;
        public int G;
        public int Y;
        public List<Dictionary<string, object>> Alanlar = new List<Dictionary<string, object>>();
    }

    internal static class MetinDuzenleyiciKayit
    {
        public const string DosyaAdi = "metin.json";
        public const int Surum = 1;

        public static string Anahtar(int dosya, int oge, int sira)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}/{1}/{2}", dosya, oge, sira);
        }

        public static bool Uyar(MetinKayitSayfasi k, int yon, int g, int y)
        {
            if (k == null || k.Yon != yon || k.G <= 0 || k.Y <= 0 || g <= 0 || y <= 0)
                return false;
            return Math.Abs((double)k.G / k.Y - (double)g / y) <= 0.01 * g / y;
        }

        public static Dictionary<string, MetinKayitSayfasi> Oku(string klasor)
        {
            string yol = Path.Combine(klasor, DosyaAdi);
            if (!File.Exists(yol))
                return null;
            JavaScriptSerializer json = new JavaScriptSerializer();
            json.MaxJsonLength = int.MaxValue;
            Dictionary<string, object> kok =
                json.DeserializeObject(new UTF8Encoding(false, true).GetString(File.ReadAllBytes(yol))) as Dictionary<string, object>;
            object o;
            if (kok == null || !kok.TryGetValue("v", out o) || !(o is int) || (int)o != Surum
                || !kok.TryGetValue("sayfalar", out o) || !(o is Dictionary<string, object>))
                throw new InvalidDataException("Metin kaydı geçersiz.");
            Dictionary<string, MetinKayitSayfasi> sonuc = new Dictionary<string, MetinKayitSayfasi>();
            foreach (KeyValuePair<string, object> p in (Dictionary<string, object>)o)
            {
                Dictionary<string, object> s = p.Value as Dictionary<string, object>;
                object[] alanlar = s != null && s.ContainsKey("alanlar") ? s["alanlar"] as object[] : null;
                if (alanlar == null || !(Al(s, "yon") is int) || !(Al(s, "g") is int) || !(Al(s, "y") is int))
                    throw new InvalidDataException("Metin kaydı geçersiz.");
                MetinKayitSayfasi k = new MetinKayitSayfasi();
                k.Yon = (int)s["yon"];
                k.G = (int)s["g"];
                k.Y = (int)s["y"];
                foreach (object a0 in alanlar)
                {
                    Dictionary<string, object> a = a0 as Dictionary<string, object>;
                    object[] kutu = a != null ? Al(a, "kutu") as object[] : null;
                    if (kutu == null || kutu.Length != 4 || !(Al(a, "id") is string) || !(Al(a, "tur") is string)
                        || !(Al(a, "sira") is int) || !(Al(a, "okundu") is bool))
                        throw new InvalidDataException("Metin kaydı geçersiz.");
                    double[] d = new double[4];
                    for (int i = 0; i < 4; i++)
                        d[i] = Convert.ToDouble(kutu[i], CultureInfo.InvariantCulture);
                    a["kutu"] = d;
                    k.Alanlar.Add(a);
                }
                sonuc[p.Key] = k;
            }
            return sonuc;
        }

        public static string Json(Dictionary<string, MetinKayitSayfasi> sayfalar)
        {
            Dictionary<string, object> s = new Dictionary<string, object>();
            foreach (KeyValuePair<string, MetinKayitSayfasi> p in sayfalar)
            {
                Dictionary<string, object> k = new Dictionary<string, object>();
                k["yon"] = p.Value.Yon;
                k["g"] = p.Value.G;
                k["y"] = p.Value.Y;
                k["alanlar"] = p.Value.Alanlar;
                s[p.Key] = k;
            }
            Dictionary<string, object> kok = new Dictionary<string, object>();
            kok["v"] = Surum;
            kok["sayfalar"] = s;
            JavaScriptSerializer json = new JavaScriptSerializer();
            json.MaxJsonLength = int.MaxValue;
            return json.Serialize(kok);
        }

        public static void Yaz(string klasor, string json)
        {
            TaramaDeposu.AtomikYaz(Path.Combine(klasor, DosyaAdi), new UTF8Encoding(false).GetBytes(json));
        }

        private static object Al(Dictionary<string, object> d, string ad)
        {
            object o;
            return d.TryGetValue(ad, out o) ? o : null;
        }
    }
}
