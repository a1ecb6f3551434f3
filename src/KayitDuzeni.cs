using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace SeldeTor
{
    internal sealed class KayitDuzeni
    {
        public const string DosyaAdi = "duzen.json";
        public const int Surum = 1;

        public bool SablonSecildi;
        public long SablonId;
        public Sablon Yerlesim;
        public readonly HashSet<int> Cikarilan = new HashSet<int>();
        public readonly Dictionary<int, string> OgeFiltreleri = new Dictionary<int, string>();
        public List<BaskiYazisi> Yazilar;
        public bool TemizleKapali;

        public static KayitDuzeni Oku(string klasor)
        {
            string yol = Path.Combine(klasor, DosyaAdi);
            if (!File.Exists(yol))
                return null;
            try
            {
                JavaScriptSerializer json = new JavaScriptSerializer();
                json.MaxJsonLength = int.MaxValue;
                IDictionary<string, object> kok =
                    json.DeserializeObject(new UTF8Encoding(false, true).GetString(File.ReadAllBytes(yol))) as IDictionary<string, object>;
                object o;
                if (kok == null || !kok.TryGetValue("v", out o) || !(o is int) || (int)o != Surum)
                    return null;
                KayitDuzeni d = new KayitDuzeni();
                if (kok.TryGetValue("sablon_secildi", out o) && o is bool)
                    d.SablonSecildi = (bool)o;
                if (kok.TryGetValue("sablon_id", out o) && (o is int || o is long))
                    d.SablonId = Convert.ToInt64(o, CultureInfo.InvariantCulture);
                string hata;
                if (kok.TryGetValue("yerlesim", out o) && o != null)
                    d.Yerlesim = Sablon.Coz(o, out hata);
                System.Collections.IList l;
                if (kok.TryGetValue("cikarilan", out o) && (l = o as System.Collections.IList) != null)
                    foreach (object e in l)
                        if (e is int && (int)e >= 0)
                            d.Cikarilan.Add((int)e);
                IDictionary<string, object> f;
                if (kok.TryGetValue("filtreler", out o) && (f = o as IDictionary<string, object>) != null)
                    foreach (KeyValuePair<string, object> p in f)
                    {
                        int oge;
                        if (p.Value is string && int.TryParse(p.Key, NumberStyles.None, CultureInfo.InvariantCulture, out oge))
                            d.OgeFiltreleri[oge] = (string)p.Value;
                    }
                if (kok.TryGetValue("yazilar", out o) && (l = o as System.Collections.IList) != null)
                {
                    d.Yazilar = new List<BaskiYazisi>();
                    foreach (object e in l)
                    {
                        IDictionary<string, object> y = e as IDictionary<string, object>;
                        if (y == null || !(Al(y, "metin") is string))
                            continue;
                        BaskiYazisi yazi = new BaskiYazisi();
                        yazi.Metin = (string)y["metin"];
                        yazi.Damga = Al(y, "damga") is bool && (bool)y["damga"];
                        yazi.X = Sayi(Al(y, "x"));
                        yazi.Y = Sayi(Al(y, "y"));
                        d.Yazilar.Add(yazi);
                    }
                }
                if (kok.TryGetValue("temizle_kapali", out o) && o is bool)
                    d.TemizleKapali = (bool)o;
                return d;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string Json(KayitDuzeni d)
        {
            JavaScriptSerializer json = new JavaScriptSerializer();
            json.MaxJsonLength = int.MaxValue;
            Dictionary<string, object> s = new Dictionary<string, object>();
            s["v"] = Surum;
            s["sablon_secildi"] = d.SablonSecildi;
            s["sablon_id"] = d.SablonId;
            s["yerlesim"] = d.Yerlesim != null ? json.DeserializeObject(Sablon.Yaz(d.Yerlesim)) : null;
            List<int> cikarilan = new List<int>(d.Cikarilan);
            cikarilan.Sort();
            s["cikarilan"] = cikarilan;
            List<int> ogeler = new List<int>(d.OgeFiltreleri.Keys);
            ogeler.Sort();
            Dictionary<string, object> filtreler = new Dictionary<string, object>();
            foreach (int oge in ogeler)
                filtreler[oge.ToString(CultureInfo.InvariantCulture)] = d.OgeFiltreleri[oge];
            s["filtreler"] = filtreler;
            if (d.Yazilar == null)
            {
                s["yazilar"] = null;
            }
            else
            {
                List<object> yazilar = new List<object>();
                foreach (BaskiYazisi y in d.Yazilar)
                {
                    if (y == null)
                        continue;
                    Dictionary<string, object> e = new Dictionary<string, object>();
                    e["metin"] = y.Metin;
                    e["damga"] = y.Damga;
                    e["x"] = y.X;
                    e["y"] = y.Y;
                    yazilar.Add(e);
                }
                s["yazilar"] = yazilar;
            }
            s["temizle_kapali"] = d.TemizleKapali;
            return json.Serialize(s);
        }

        public static void Yaz(string klasor, string json)
        {
            TaramaDeposu.AtomikYaz(Path.Combine(klasor, DosyaAdi), new UTF8Encoding(false).GetBytes(json));
        }

        private static object Al(IDictionary<string, object> d, string ad)
        {
            object o;
            return d.TryGetValue(ad, out o) ? o : null;
        }

        private static double Sayi(object o)
        {
            return o is int || o is long || o is decimal || o is double ? Convert.ToDouble(o, CultureInfo.InvariantCulture) : 0;
        }
    }
}
