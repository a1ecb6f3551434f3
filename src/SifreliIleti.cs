/*
 * Supplies the pieces for handling encrypted messages. Anahtarlar derives a cipher key and a MAC
 * key from one 32-byte key. AcilanIleti wraps a decoded payload dictionary. Defter is a bounded,
 * locked record of seen message ids, each with a millisecond deadline, which can be saved to JSON
 * and restored. SifreliIletiHatasi carries an error code and an optional message id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace SeldeTor
{
    /// <summary>
    /// The message is "kod: aciklama" when a description is given, otherwise just the code.
    /// </summary>
    public sealed class SifreliIletiHatasi : Exception
    {
        private readonly string kod;
        private readonly string id;
        public SifreliIletiHatasi(string kod, string aciklama = null, string id = null)
            : base(aciklama != null ? kod + ": " + aciklama : kod)
        {
            this.kod = kod;
            this.id = id;
        }
        public string Kod { get { return kod; } }
        public string Id { get { return id; } }
    }
    /// <summary>
    /// Ks = HMAC-SHA256(K, "sk-sifre") and Km = HMAC-SHA256(K, "sk-mac"), each 32 bytes, so the two
    /// uses never share key material. Dispose overwrites both with zeros; K itself is left to the
    /// caller.
    /// </summary>
    public sealed class Anahtarlar : IDisposable
    {
        internal readonly byte[] Ks;
        internal readonly byte[] Km;
        public Anahtarlar(byte[] K)
        {
            if (K == null || K.Length != 32)
                throw new ArgumentException("K 32 bayt olmalı", "K");
            using (HMACSHA256 h = new HMACSHA256(K))
            {
                Ks = h.ComputeHash(Encoding.ASCII.GetBytes("sk-sifre"));
                Km = h.ComputeHash(Encoding.ASCII.GetBytes("sk-mac"));
            }
        }
        public void Dispose()
        {
            Array.Clear(Ks, 0, Ks.Length);
            Array.Clear(Km, 0, Km.Length);
        }
    }
    public sealed class AcilanIleti
    {
        private readonly string id;
        private readonly Dictionary<string, object> yuk;
        internal AcilanIleti(string id, Dictionary<string, object> yuk)
        {
            this.id = id;
            this.yuk = yuk;
        }
        public string Id { get { return id; } }
        public Dictionary<string, object> Yuk { get { return yuk; } }
        /// <summary>
        /// Null when "tur" is missing or not a string.
        /// </summary>
        public string Tur { get { object t; yuk.TryGetValue("tur", out t); return t as string; } }
        public long Zaman
        {
            // Zero for any type other than "yaz". Otherwise "zaman" must exist and be a boxed
            // double, which is truncated to long.
            get { return Tur == "yaz" ? (long)(double)yuk["zaman"] : 0L; }
        }
    }
    /// <summary>
    /// son maps id to deadline, and sira keeps insertion order for eviction scans and export. The
    /// capacity defaults to 1200 when enCok is not positive. Every member takes the same lock.
    /// </summary>
    public sealed class Defter
    {
        private readonly Dictionary<string, long> son = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly List<string> sira = new List<string>();
        private readonly int sinir;
        private readonly object kilit = new object();
        public Defter() : this(0) { }
        public Defter(int enCok)
        {
            sinir = enCok > 0 ? enCok : 1200;
        }
        public bool Gordu(string id)
        {
            lock (kilit) return id != null && son.ContainsKey(id);
        }
        /// <summary>
        /// Re-adding an id moves it to the end with the new time. Over capacity, the entry with the
        /// smallest time is evicted, the earliest in sira on ties; with sinir 2 and a=50, b=30,
        /// adding c=40 removes b.
        /// </summary>
        public void Ekle(string id, long sonMs)
        {
            if (id == null) throw new ArgumentNullException("id");
            lock (kilit)
            {
                if (son.Remove(id)) sira.Remove(id);
                son[id] = sonMs;
                sira.Add(id);
                while (sira.Count > sinir)
                {
                    int esk = 0;
                    for (int j = 1; j < sira.Count; j++)
                        if (son[sira[j]] < son[sira[esk]]) esk = j;
                    son.Remove(sira[esk]);
                    sira.RemoveAt(esk);
                }
            }
        }
        /// <summary>
        /// Drops every entry whose deadline is before simdiMs, iterating backwards so RemoveAt does
        /// not skip items.
        /// </summary>
        public void Temizle(long simdiMs)
        {
            lock (kilit)
                for (int i = sira.Count - 1; i >= 0; i--)
                {
                    if (son[sira[i]] < simdiMs)
                    {
                        son.Remove(sira[i]);
                        sira.RemoveAt(i);
                    }
                }
        }
        public int Boyut()
        {
            lock (kilit) return sira.Count;
        }
        /// <summary>
        /// Produces {"surum":1,"kayit":[[id,ms],...]} in sira order, which Ice reads back.
        /// </summary>
        public string Disa()
        {
            lock (kilit)
            {
                List<object> kayit = new List<object>(sira.Count);
                foreach (string id in sira) kayit.Add(new object[] { id, son[id] });
                Dictionary<string, object> dis = new Dictionary<string, object>();
                dis["surum"] = 1;
                dis["kayit"] = kayit;
                return new JavaScriptSerializer().Serialize(dis);
            }
        }
        /// <summary>
        /// Returns false and leaves the contents untouched on malformed JSON, a missing or
        /// different version, or a non-list kayit. Individually invalid rows are skipped silently,
        /// and capacity is reapplied through Ekle.
        /// </summary>
        public bool Ice(string json)
        {
            if (json == null) return false;
            object o;
            try { o = new JavaScriptSerializer().DeserializeObject(json); }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
            System.Collections.Generic.IDictionary<string, object> d = o as System.Collections.Generic.IDictionary<string, object>;
            if (d == null) return false;
            object surum, kay;
            long s;
            if (!d.TryGetValue("surum", out surum) || !SifreliIleti.TamSayi(surum, out s) || s != 1L) return false;
            if (!d.TryGetValue("kayit", out kay)) return false;
            System.Collections.IList liste = kay as System.Collections.IList;
            if (liste == null) return false;
            // Önce doğrula, sonra sil.
            List<KeyValuePair<string, long>> gecerli = new List<KeyValuePair<string, long>>();
            foreach (object satir in liste)
            {
                System.Collections.IList c = satir as System.Collections.IList;
                long z;
                if (c != null && c.Count == 2 && SifreliIleti.IdGecerli(c[0] as string) && SifreliIleti.TamSayi(c[1], out z))
                    gecerli.Add(new KeyValuePair<string, long>((string)c[0], z));
            }
            // Ekle takes the same lock again; C# monitors are re-entrant, so this does not
            // deadlock.
            lock (kilit)
            {
                son.Clear();
                sira.Clear();
                foreach (KeyValuePair<string, long> g in gecerli)
                    Ekle(g.Key, g.Value);
            }
            return true;
        }
    }
}
