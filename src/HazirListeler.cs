/*
 * Holds a process-wide cache of ready-made lists and a library of templates behind one lock,
 * filled by parsing loosely typed dictionaries (Oku, OkuKitaplik) and swapped in through Ayarla.
 * Library and assignment changes build or edit state under the lock, re-link lists to templates
 * with Coz, bump the version counter, and raise Degisti after the lock is released. Tetikle
 * throttles the injected Cekici fetch to one call per TazelemeMs, Yenile lifts the throttle, and
 * Basarisiz shortens it after a failure. Eksikler compares a list's items against scanned item
 * names.
 */
using System;
using System.Collections.Generic;

namespace SeldeTor
{
    sealed class HazirListe
    {
        public long Id;
        public string Ad;
        public List<HazirListeOgesi> Ogeler = new List<HazirListeOgesi>();
        public long SablonId;                 // 0 = şablonsuz
        /// <summary>
        /// Set only by Coz from the library entry whose Id equals SablonId, and null when no entry
        /// matches.
        /// </summary>
        public Sablon Sablon;                 // çözülmüş kitaplık referansı
        public BaskiAyari Baski;
    }

    sealed class HazirListeOgesi
    {
        public string Ad;
        public string Tur;                    // "kimlik" | "kart" | "belge"
        public string BelgeBoyut;             // "tam" | "yarim" | "ceyrek"; diğerlerinde null
        public double[] KartBoyut;            // "kart" öğesinde (en, boy) mm (20–300×20–300), diğerinde null
        public bool Arka;
        public bool Zorunlu;
    }

    static class HazirListeler
    {
        /// <summary>
        /// 600000 ms is ten minutes. Basarisiz subtracts it to allow an early retry.
        /// </summary>
        public const long TazelemeMs = 600000;       // üstten tazeleme en erken
        static readonly object kilit = new object();
        /// <summary>
        /// Null means nothing is loaded yet, which Yuklendi reports. Ayarla sets it back to null
        /// when given no lists.
        /// </summary>
        static Dictionary<long, HazirListe> listeler;
        /// <summary>
        /// Replaced by a new list rather than edited in place by updates, so copies handed out by
        /// Kitaplik keep their order. The entries themselves are shared, and Coz rewrites their
        /// Listeler.
        /// </summary>
        static List<KitaplikSablonu> kitaplik = new List<KitaplikSablonu>();
        /// <summary>
        /// Time of the last let-through fetch attempt. Zero lets the next Tetikle pass.
        /// </summary>
        static long sonMs;
        /// <summary>
        /// Incremented on each state change so readers can tell that their snapshot is stale.
        /// </summary>
        static int surum;
        static string sonHata;
        /// <summary>
        /// Fetch action run by Tetikle. While it is null, Tetikle does nothing.
        /// </summary>
        internal static Action Cekici;

        public static event EventHandler Degisti;

        public static int Surum { get { lock (kilit) { return surum; } } }
        public static bool Yuklendi { get { lock (kilit) { return listeler != null; } } }
        public static string SonHata { get { lock (kilit) { return sonHata; } } }
        /// <summary>
        /// Raises Degisti without bumping surum. Ayarla clears the code whenever it receives a
        /// non-null list.
        /// </summary>
        internal static void HataYaz(string kod) { lock (kilit) { sonHata = kod; } Haber(); }

        public static void Yenile()
        {
            lock (kilit) sonMs = 0;
            Tetikle();
        }

        public static List<HazirListe> SablonListeleri()
        {
            lock (kilit)
                return listeler == null ? new List<HazirListe>() : new List<HazirListe>(listeler.Values);
        }

        public static List<KitaplikSablonu> Kitaplik()
        {
            lock (kilit) return new List<KitaplikSablonu>(kitaplik);
        }

        /// <summary>
        /// Trims the name and compares it case-insensitively under Turkish rules, so "İl" matches
        /// "il". Preset (Hazir) entries and the entry with id haric are not counted as clashes.
        /// </summary>
        public static bool SablonAdiVar(string ad, long haric)
        {
            if (ad == null) return false;
            string a = ad.Trim();
            StringComparer tr = StringComparer.Create(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), true);
            lock (kilit)
                foreach (KitaplikSablonu s in kitaplik)
                    if (s.Id != haric && !s.Hazir && tr.Equals((s.Ad ?? "").Trim(), a))
                        return true;
            return false;
        }

        // Taslak adı: temele boşluk-numarası ekleyerek mevcut başka şablonla çakışmayan ad.
        public static string BostakiAd(string temel)
        {
            string a = (temel ?? "").Trim();
            if (a.Length == 0) a = "Yeni şablon";
            if (a.Length > 60) a = a.Substring(0, 60).TrimEnd();
            // Example: if "Rapor" is taken, it tries "Rapor 2", then "Rapor 3", and so on up to
            // 999. If every one is taken, it returns the base name unchanged.
            if (!SablonAdiVar(a, 0)) return a;
            for (int i = 2; i < 1000; i++)
            {
                string soneki = " " + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Keeps the result within 60 characters. For a 60-character base with suffix "
                // 12", the first 57 characters are kept, trailing spaces are trimmed, and the
                // suffix is appended.
                string aday = a.Length + soneki.Length > 60
                    ? a.Substring(0, 60 - soneki.Length).TrimEnd() + soneki
                    : a + soneki;
                if (!SablonAdiVar(aday, 0)) return aday;
            }
            return a;
        }

        /// <summary>
        /// Linear scan that returns the shared entry, not a copy. Ids of zero or below never match.
        /// </summary>
        public static KitaplikSablonu SablonBul(long id)
        {
            if (id <= 0) return null;
            lock (kilit)
                foreach (KitaplikSablonu s in kitaplik)
                    if (s.Id == id) return s;
            return null;
        }

        /// <summary>
        /// Any existing entry with the same Id is replaced, the library is re-sorted by name, and
        /// links are rebuilt. The work is done on a new list, so earlier copies are not touched.
        /// </summary>
        internal static void KitaplikGuncelle(KitaplikSablonu s)
        {
            if (s == null) return;
            List<KitaplikSablonu> k;
            lock (kilit)
            {
                k = new List<KitaplikSablonu>(kitaplik);
                k.RemoveAll(x => x.Id == s.Id);
                k.Add(s);
                kitaplik = Sirala(k);
                Coz();
                surum++;
            }
            Haber();
        }

        /// <summary>
        /// Removal keeps the existing order, so no re-sort is needed. Lists that pointed at the
        /// removed id are set to 0 before Coz, which also clears their Sablon.
        /// </summary>
        internal static void KitaplikSil(long id)
        {
            List<KitaplikSablonu> k;
            lock (kilit)
            {
                k = new List<KitaplikSablonu>(kitaplik);
                k.RemoveAll(x => x.Id == id);
                kitaplik = k;
                if (listeler != null)
                    foreach (HazirListe l in listeler.Values)
                        if (l.SablonId == id) l.SablonId = 0;
                Coz();
                surum++;
            }
            Haber();
        }

        /// <summary>
        /// Makes the given ids exactly the set of lists using template id. Example: if template 5
        /// sits on lists {1,2} and the call passes {2,3}, list 1 drops to 0 while lists 2 and 3 get
        /// 5. A null collection unassigns the template from every list.
        /// </summary>
        internal static void SablonAtandi(long id, System.Collections.Generic.ICollection<long> listeNolari)
        {
            lock (kilit)
            {
                if (listeler != null)
                    foreach (HazirListe l in listeler.Values)
                    {
                        if (listeNolari != null && listeNolari.Contains(l.Id)) l.SablonId = id;
                        else if (l.SablonId == id) l.SablonId = 0;   // atanmayanda kalmış olmasın
                    }
                Coz(); surum++;
            }
            Haber();
        }

        // Kitaplıktaki her şablonun liste bağlarını ve listelerin şablon referanslarını yeniden kurar.
        static void Coz()
        {
            // Links parsed from the "listeler" field are discarded here and rebuilt from each
            // list's SablonId. While no lists are loaded, every entry is left with an empty set.
            foreach (KitaplikSablonu s in kitaplik) s.Listeler = new List<long>();
            if (listeler == null) return;
            foreach (HazirListe l in listeler.Values)
            {
                l.Sablon = null;
                if (l.SablonId < 1) continue;
                foreach (KitaplikSablonu s in kitaplik)
                    if (s.Id == l.SablonId)
                    {
                        l.Sablon = s.Sablon;
                        s.Listeler.Add(l.Id);
                        break;
                    }
            }
        }

        /// <summary>
        /// Sorts in place with Turkish case-insensitive ordering, treats null names as empty, and
        /// returns the same list.
        /// </summary>
        static List<KitaplikSablonu> Sirala(List<KitaplikSablonu> l)
        {
            StringComparer tr = StringComparer.Create(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), true);
            l.Sort((a, b) => tr.Compare(a.Ad ?? "", b.Ad ?? ""));
            return l;
        }

        /// <summary>
        /// The delegate is copied first so an unsubscribe during the call cannot null it. Haber
        /// runs outside the lock so handlers can call back in. A throwing handler is swallowed, but
        /// handlers after it in the chain are skipped.
        /// </summary>
        static void Haber()
        {
            EventHandler h = Degisti;
            if (h == null) return;
            try { h(null, EventArgs.Empty); }
            catch { }
        }

        /// <summary>
        /// The check and the stamp happen together under the lock, so concurrent callers let only
        /// one fetch through. The fetch itself runs outside the lock. Example: with sonMs 1,000,000
        /// and a current time of 1,300,000, the gap of 300,000 is under 600,000, so the call is
        /// skipped.
        /// </summary>
        public static void Tetikle()
        {
            Action c = Cekici;
            if (c == null) return;
            long simdi = SifreliIleti.SimdiMs();
            lock (kilit)
            {
                if (sonMs != 0 && simdi - sonMs < TazelemeMs) return;
                sonMs = simdi;
            }
            try { c(); }
            catch { Basarisiz(); }
        }

        // Başarısız çekimden sonra 60 sn içinde yeniden denenebilsin.
        internal static void Basarisiz()
        {
            // Example: a failure at time T stores T−540000. Tetikle then passes once the current
            // time minus sonMs reaches 600000, which is at T+60000.
            lock (kilit) sonMs = SifreliIleti.SimdiMs() - TazelemeMs + 60000;
        }

        internal static void Ayarla(List<HazirListe> yeni)
        {
            Ayarla(yeni, null);
        }

        /// <summary>
        /// Lists are keyed by Id, so a later duplicate overwrites an earlier one. A null list
        /// unloads the cache and keeps sonHata.
        /// </summary>
        internal static void Ayarla(List<HazirListe> yeni, List<KitaplikSablonu> kitaplikYeni)
        {
            Dictionary<long, HazirListe> d = null;
            if (yeni != null)
            {
                d = new Dictionary<long, HazirListe>();
                foreach (HazirListe l in yeni) d[l.Id] = l;
            }
            lock (kilit)
            {
                if (d != null) sonHata = null;
                listeler = d;
                // A null library empties the library, and Coz is skipped. Lists then keep whatever
                // Sablon they arrived with.
                kitaplik = Sirala(kitaplikYeni != null ? new List<KitaplikSablonu>(kitaplikYeni) : new List<KitaplikSablonu>());
                if (kitaplikYeni != null) Coz();
                surum++;
            }
            Haber();
        }

        /// <summary>
        /// An unknown id changes nothing, yet surum still rises and Degisti still fires.
        /// </summary>
        internal static void BaskiAyarla(long id, BaskiAyari b)
        {
            lock (kilit)
            {
                HazirListe hedef;
                if (listeler != null && listeler.TryGetValue(id, out hedef)) hedef.Baski = b;
                surum++;
            }
            Haber();
        }

        public static HazirListe Bul(long id)
        {
            lock (kilit)
            {
                HazirListe l;
                return listeler != null && listeler.TryGetValue(id, out l) ? l : null;
            }
        }

        /// <summary>
        /// Returns null, not an empty list, when the key is missing or is not a list. Ayarla treats
        /// null as not loaded.
        /// </summary>
        internal static List<HazirListe> Oku(IDictionary<string, object> veri)
        {
            object o; if (veri == null || !veri.TryGetValue("listeler", out o)) return null;
            System.Collections.IList a = o as System.Collections.IList; if (a == null) return null;
            List<HazirListe> liste = new List<HazirListe>();
            foreach (object d0 in a)
            {
                IDictionary<string, object> d = d0 as IDictionary<string, object>;
                // Only a positive whole number is accepted as the id. For example, 3.0 passes,
                // while 3.5 and the string "3" are skipped along with the whole entry.
                double id; if (d == null || !Sayi(Al(d, "id"), out id) || id < 1 || id != Math.Floor(id)) continue;
                HazirListe l = new HazirListe();
                l.Id = (long)id;
                l.Ad = Al(d, "ad") as string ?? "";
                object o0 = Al(d, "ogeler");
                System.Collections.IList og = o0 as System.Collections.IList;
                if (og != null) foreach (object e in og)
                {
                    IDictionary<string, object> f = e as IDictionary<string, object>;
                    string adAlan = f != null ? Al(f, "ad") as string : null, tur = f != null ? Al(f, "tur") as string : null;
                    // Items with a blank name or a type outside the three known ones are dropped.
                    // Accepted names are trimmed.
                    if (string.IsNullOrWhiteSpace(adAlan)) continue;
                    if (tur != "kimlik" && tur != "kart" && tur != "belge") continue;
                    HazirListeOgesi oge = new HazirListeOgesi();
                    oge.Ad = adAlan.Trim();
                    oge.Tur = tur; oge.Arka = Al(f, "arka") is bool && (bool)Al(f, "arka");
                    oge.Zorunlu = Al(f, "zorunlu") is bool && (bool)Al(f, "zorunlu");
                    object ob = Al(f, "boyut");
                    System.Collections.IList bs = ob as System.Collections.IList;
                    double kg, ky;
                    // A size is kept only as exactly two numbers within 20–300. For example,
                    // [85.6, 54] is kept, while [10, 54] leaves KartBoyut null.
                    if (tur == "kart" && bs != null && bs.Count == 2
                        && Sayi(bs[0], out kg) && Sayi(bs[1], out ky)
                        && kg >= 20 && kg <= 300 && ky >= 20 && ky <= 300)
                        oge.KartBoyut = new double[] { kg, ky };
                    if (tur == "belge" && (ob as string == "tam" || ob as string == "yarim" || ob as string == "ceyrek"))
                        oge.BelgeBoyut = (string)ob;
                    l.Ogeler.Add(oge);
                }
                // A missing, fractional or non-positive value leaves SablonId at 0.
                double sid; if (Sayi(Al(d, "sablon_id"), out sid) && sid >= 1 && sid == Math.Floor(sid)) l.SablonId = (long)sid;
                string baskiHata;
                object baskiVeri = Al(d, "baski"); if (baskiVeri != null) l.Baski = Baski.Coz(baskiVeri, out baskiHata);
                liste.Add(l);
            }
            return liste;
        }

        internal static List<KitaplikSablonu> OkuKitaplik(IDictionary<string, object> veri)
        {
            object o; if (veri == null || !veri.TryGetValue("sablonlar", out o)) return null;
            System.Collections.IList a = o as System.Collections.IList; if (a == null) return null;
            List<KitaplikSablonu> k = new List<KitaplikSablonu>();
            foreach (object d0 in a) { KitaplikSablonu s = KitaplikOgesi(d0 as IDictionary<string, object>); if (s != null) k.Add(s); }
            return k;
        }

        /// <summary>
        /// Returns null when the id is not a positive whole number, the name is blank, or
        /// Sablon.Coz yields no template. OkuKitaplik then skips that entry.
        /// </summary>
        internal static KitaplikSablonu KitaplikOgesi(IDictionary<string, object> d)
        {
            double id; if (d == null || !Sayi(Al(d, "id"), out id) || id < 1 || id != Math.Floor(id)) return null;
            string a = Al(d, "ad") as string; if (string.IsNullOrWhiteSpace(a)) return null;
            string hata; Sablon s = Sablon.Coz(Al(d, "sablon"), out hata);
            if (s == null) return null;
            KitaplikSablonu k = new KitaplikSablonu();
            k.Id = (long)id; k.Ad = a.Trim(); k.Sablon = s;
            object h0 = Al(d, "hazir"); k.Hazir = h0 is bool && (bool)h0;
            // A preset entry is never marked public, whatever the input says.
            object h1 = Al(d, "herkeseAcik"); k.HerkeseAcik = !k.Hazir && h1 is bool && (bool)h1;
            System.Collections.IList ls = Al(d, "listeler") as System.Collections.IList;
            if (ls != null)
            {
                double g;
                foreach (object e in ls)
                {
                    if (!Sayi(e, out g) || g < 1 || g != Math.Floor(g)) continue;
                    k.Listeler.Add((long)g);
                }
            }
            string gz = Al(d, "guncelleme") as string; DateTime gg;
            // Parsed with invariant culture, assumed UTC when no offset is given, and stored as
            // UTC. An unparsable value leaves Guncelleme at its default.
            if (gz != null && DateTime.TryParse(gz, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out gg)) k.Guncelleme = gg;
            return k;
        }

        /// <summary>
        /// Returns the list items, required or not, whose names are absent from the trimmed scanned
        /// names under Turkish case-insensitive comparison. A null list gives an empty result, and
        /// null scans report every item as missing.
        /// </summary>
        public static List<HazirListeOgesi> Eksikler(HazirListe liste, IList<TaramaOgesi> ogeler)
        {
            List<HazirListeOgesi> e = new List<HazirListeOgesi>();
            if (liste == null) return e;
            var ad = new HashSet<string>(StringComparer.Create(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), true));
            if (ogeler != null) foreach (var o in ogeler) if (o != null && o.Ad != null) ad.Add(o.Ad.Trim());
            foreach (HazirListeOgesi o in liste.Ogeler) if (!ad.Contains(o.Ad)) e.Add(o);
            return e;
        }

        static object Al(IDictionary<string, object> d, string ad) { object o; return d.TryGetValue(ad, out o) ? o : null; }
        static bool Sayi(object o, out double x)
        {
            x = 0;
            if (o == null || o is string || o is bool || !(o is IConvertible)) return false;
            try { x = Convert.ToDouble(o, System.Globalization.CultureInfo.InvariantCulture); }
            catch { return false; }
            return !double.IsNaN(x) && !double.IsInfinity(x);
        }
    }
}
