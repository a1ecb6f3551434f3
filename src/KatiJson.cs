using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SeldeTor
{
    internal static class KatiJson
    {
        private const int DerinlikEnCok = 32;

        public static object Coz(string metin)
        {
            if (metin == null) throw new FormatException("JSON boş");
            int i = 0;
            object sonuc = Deger(metin, ref i, 0);
            Bosluk(metin, ref i);
            if (i != metin.Length) throw new FormatException("JSON sonunda fazlalık");
            return sonuc;
        }

        private static void Bosluk(string s, ref int i)
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\n' || s[i] == '\r')) i++;
        }

        private static object Deger(string s, ref int i, int derinlik)
        {
            if (derinlik > DerinlikEnCok) throw new FormatException("JSON çok derin");
            Bosluk(s, ref i);
            if (i >= s.Length) throw new FormatException("JSON eksik");
            char c = s[i];
            if (c == '{') return Nesne(s, ref i, derinlik);
            if (c == '[') return Dizi(s, ref i, derinlik);
            if (c == '"') return Metin(s, ref i);
            if (c == '-' || (c >= '0' && c <= '9')) return Sayi(s, ref i);
            if (Sozcuk(s, ref i, "true")) return true;
            if (Sozcuk(s, ref i, "false")) return false;
            if (Sozcuk(s, ref i, "null")) return null;
            throw new FormatException("JSON: beklenmeyen karakter " + i);
        }

        private static bool Sozcuk(string s, ref int i, string sozcuk)
        {
            if (string.CompareOrdinal(s, i, sozcuk, 0, sozcuk.Length) != 0) return false;
            i += sozcuk.Length;
            return true;
        }

        private static Dictionary<string, object> Nesne(string s, ref int i, int derinlik)
        {
            Dictionary<string, object> d = new Dictionary<string, object>(StringComparer.Ordinal);
            i++;
            Bosluk(s, ref i);
            if (i < s.Length && s[i] == '}') { i++; return d; }
            while (true)
            {
                Bosluk(s, ref i);
                if (i >= s.Length || s[i] != '"') throw new FormatException("JSON: anahtar bekleniyor");
                string ad = Metin(s, ref i);
                if (d.ContainsKey(ad)) throw new FormatException("JSON: yinelenen anahtar " + ad);
                Bosluk(s, ref i);
                if (i >= s.Length || s[i] != ':') throw new FormatException("JSON: ':' bekleniyor");
                i++;
                d[ad] = Deger(s, ref i, derinlik + 1);
                Bosluk(s, ref i);
                if (i >= s.Length) throw new FormatException("JSON eksik");
                if (s[i] == ',') { i++; continue; }
                if (s[i] == '}') { i++; return d; }
                throw new FormatException("JSON: ',' ya da '}' bekleniyor");
            }
        }

        private static List<object> Dizi(string s, ref int i, int derinlik)
        {
            List<object> l = new List<object>();
            i++;
            Bosluk(s, ref i);
            if (i < s.Length && s[i] == ']') { i++; return l; }
            while (true)
            {
                l.Add(Deger(s, ref i, derinlik + 1));
                Bosluk(s, ref i);
                if (i >= s.Length) throw new FormatException("JSON eksik");
                if (s[i] == ',') { i++; continue; }
                if (s[i] == ']') { i++; return l; }
                throw new FormatException("JSON: ',' ya da ']' bekleniyor");
            }
        }

        private static string Metin(string s, ref int i)
        {
            StringBuilder b = new StringBuilder();
            i++;
            while (true)
            {
                if (i >= s.Length) throw new FormatException("JSON: metin kapanmadı");
                char c = s[i++];
                if (c == '"') break;
                if (c < 0x20) throw new FormatException("JSON: metinde denetim karakteri");
                if (c != '\\') { b.Append(c); continue; }
                if (i >= s.Length) throw new FormatException("JSON: kaçış eksik");
                char k = s[i++];
                switch (k)
                {
                    case '"': b.Append('"'); break;
                    case '\\': b.Append('\\'); break;
                    case '/': b.Append('/'); break;
                    case 'b': b.Append('\b'); break;
                    case 'f': b.Append('\f'); break;
                    case 'n': b.Append('\n'); break;
                    case 'r': b.Append('\r'); break;
                    case 't': b.Append('\t'); break;
                    case 'u':
                        int kod;
                        if (i + 4 > s.Length || !int.TryParse(s.Substring(i, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out kod))
                            throw new FormatException("JSON: geçersiz \\u kaçışı");
                        b.Append((char)kod);
                        i += 4;
                        break;
                    default:
                        throw new FormatException("JSON: geçersiz kaçış");
                }
            }
            string sonuc = b.ToString();
            for (int j = 0; j < sonuc.Length; j++)
            {
                if (char.IsHighSurrogate(sonuc[j]))
                {
                    if (j + 1 >= sonuc.Length || !char.IsLowSurrogate(sonuc[j + 1])) throw new FormatException("JSON: yarım vekil karakter");
                    j++;
                }
                else if (char.IsLowSurrogate(sonuc[j])) throw new FormatException("JSON: yarım vekil karakter");
            }
            return sonuc;
        }

        private static double Sayi(string s, ref int i)
        {
            int bas = i;
            if (s[i] == '-') i++;
            if (i >= s.Length) throw new FormatException("JSON: sayı eksik");
            if (s[i] == '0') i++;
            else if (s[i] >= '1' && s[i] <= '9') { while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++; }
            else throw new FormatException("JSON: geçersiz sayı");
            if (i < s.Length && s[i] == '.')
            {
                i++;
                int r = i;
                while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
                if (i == r) throw new FormatException("JSON: geçersiz sayı");
            }
            if (i < s.Length && (s[i] == 'e' || s[i] == 'E'))
            {
                i++;
                if (i < s.Length && (s[i] == '+' || s[i] == '-')) i++;
                int r = i;
                while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
                if (i == r) throw new FormatException("JSON: geçersiz sayı");
            }
            double d = double.Parse(s.Substring(bas, i - bas), NumberStyles.Float, CultureInfo.InvariantCulture);
            if (double.IsInfinity(d)) throw new FormatException("JSON: sayı çok büyük");
            return d;
        }
    }
}
