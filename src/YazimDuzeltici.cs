/*
 * Repairs Turkish words whose characters were misread as look-alikes, using a COM spell checker
 * for tr-TR, and tracks pending requests to retake one face of a scanned ID or card from a phone.
 * YazimDuzeltici strips punctuation off a word and splits mixed bodies into letter runs. For each
 * run the checker rejects, it tries swapping known look-alike characters until exactly one variant
 * passes, and caches the result in a shared, locked dictionary. The checker is created lazily once
 * per thread, and a process-wide flag turns correction into a no-op once the class or language is
 * missing. YenidenCek picks the single missing face, formats the request JSON, keeps a timed list
 * of pending requests keyed by request id and folder, and writes the returned photo back through
 * TaramaDeposu.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SeldeTor
{
    internal static class YazimDuzeltici
    {
        #region COM sözleşmeleri

        /// <summary>
        /// Factory contract: the code asks it whether tr-TR is supported and then creates a checker
        /// for that language.
        /// </summary>
        [ComImport, Guid("8E018A9D-2415-4677-BF08-794EA61F94BB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IUretici
        {
            System.Runtime.InteropServices.ComTypes.IEnumString DesteklenenDiller { get; }
            /// <summary>
            /// Denetleyici() treats a result of 0 as "language not supported".
            /// </summary>
            int DestekliMi([MarshalAs(UnmanagedType.LPWStr)] string dil);
            IDenetleyici Olustur([MarshalAs(UnmanagedType.LPWStr)] string dil);
        }

        [ComImport, Guid("B6FD0B71-E2BC-4653-8D05-F197E412770B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDenetleyici
        {
            string Dil { [return: MarshalAs(UnmanagedType.LPWStr)] get; }
            IHatalar Denetle([MarshalAs(UnmanagedType.LPWStr)] string metin);
            System.Runtime.InteropServices.ComTypes.IEnumString Oner([MarshalAs(UnmanagedType.LPWStr)] string sozcuk);
        }

        [ComImport, Guid("803E3BD4-2828-4410-8290-418D1D73C762"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IHatalar
        {
            /// <summary>
            /// PreserveSig makes the HRESULT come back as the return value instead of an exception;
            /// Dogru reads any nonzero result on the first call as "no errors in the text".
            /// </summary>
            [PreserveSig] int Sonraki(out IHata hata);
        }

        [ComImport, Guid("B7C82D61-FBE8-4B47-9B27-6C0D2E0DE0A3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IHata
        {
            uint Baslangic { get; }
            uint Uzunluk { get; }
            int Eylem { get; }
            string Yerine { [return: MarshalAs(UnmanagedType.LPWStr)] get; }
        }

        #endregion

        /// <summary>
        /// CLSID passed to Type.GetTypeFromCLSID to locate the factory; if no type is found, the
        /// checker is marked as unavailable for the whole process.
        /// </summary>
        private static readonly Guid UreticiSinifi = new Guid("7AB36653-1796-484B-BDFA-E74F1DB7C1DC");

        #region Okunaklılık onarım kuralları

        /// <summary>
        /// One candidate replacement: Boy characters starting at index Bas are replaced by Yeni,
        /// which may be a different length ("m" becomes "rn").
        /// </summary>
        private sealed class Yer { public int Bas; public int Boy; public string Yeni; }

        /// <summary>
        /// GovdeDuzelt gives up when more positions than this have a candidate, which keeps the
        /// combination search bounded.
        /// </summary>
        private const int EnCokYer = 8;      // en çok belirsiz karakter
        /// <summary>
        /// Shared budget of checker calls for one word across every combination size tried.
        /// </summary>
        private const int EnCokDenetim = 1000;

        #endregion
        #region Denetleyici (her iş parçacığı için ayrı)

        /// <summary>
        /// Each thread gets its own checker instance; it is null until first use and also after a
        /// failure.
        /// </summary>
        [ThreadStatic] private static IDenetleyici denetleyici;
        /// <summary>
        /// Set once this thread has attempted creation, so a failed attempt is not repeated on the
        /// same thread.
        /// </summary>
        [ThreadStatic] private static bool denendi;
        /// <summary>
        /// Process-wide: true once the COM class or the tr-TR language is found missing, after
        /// which every thread skips the checker.
        /// </summary>
        private static volatile bool yok;

        /// <summary>
        /// A word counts as unknown only when the checker positively reports an error; a missing
        /// checker, an empty word or an exception all yield true.
        /// </summary>
        internal static bool Taniyor(string sozcuk)
        {
            var d = Denetleyici();
            if (d == null || string.IsNullOrEmpty(sozcuk)) return true;
            try { return Dogru(d, sozcuk); }
            catch { return true; } // denetleyici bozulursa hiçbir şey işaretlenmez
        }

        /// <summary>
        /// The look-alike repair from Duzelt comes first when it changes the word, and checker
        /// suggestions follow until n items exist. That first item is added before the n check, so
        /// n = 0 can still return one entry. Errors return whatever was gathered so far.
        /// </summary>
        internal static List<string> Oneriler(string sozcuk, int n)
        {
            List<string> liste = new List<string>();
            var d = Denetleyici();
            if (d == null || string.IsNullOrEmpty(sozcuk)) return liste;
            try
            {
                string dogru = Duzelt(sozcuk);
                if (dogru != sozcuk) liste.Add(dogru);

                var oneriler = d.Oner(sozcuk);
                if (oneriler != null)
                {
                    var kutu = new string[1];
                    // IEnumString.Next returns 0 only when it fetched the requested single string;
                    // empty and duplicate suggestions are skipped.
                    while (liste.Count < n && oneriler.Next(1, kutu, System.IntPtr.Zero) == 0)
                        if (!string.IsNullOrEmpty(kutu[0]) && !liste.Contains(kutu[0])) liste.Add(kutu[0]);
                    Marshal.ReleaseComObject(oneriler);
                }
            }
            catch { }
            return liste;
        }

        /// <summary>
        /// Reading this property creates this thread's checker on first use.
        /// </summary>
        public static bool Var { get { return Denetleyici() != null; } }

        /// <summary>
        /// Only the letter body between leading and trailing non-letters is repaired, and the
        /// surrounding characters are put back unchanged. For example, "(gcl)," has the body "gcl"
        /// repaired and the parentheses and comma kept.
        /// </summary>
        public static string Duzelt(string sozcuk)
        {
            if (string.IsNullOrEmpty(sozcuk) || yok) return sozcuk;

            // A list marker read as "l)" or "I)" before a capital becomes "1)", so "l)Ahmet"
            // becomes "1)Ahmet" before the body is isolated.
            if (sozcuk.Length >= 3 && (sozcuk[0] == 'l' || sozcuk[0] == 'I') && sozcuk[1] == ')' && char.IsUpper(sozcuk[2]))
                sozcuk = "1" + sozcuk.Substring(1);

            int bas = 0, son = sozcuk.Length;
            while (bas < son && !char.IsLetter(sozcuk[bas])) bas++;
            while (son > bas && !char.IsLetter(sozcuk[son - 1])) son--;
            // Bodies of zero or one letter are returned as they are.
            if (son - bas < 2) return sozcuk;

            string govde = sozcuk.Substring(bas, son - bas);
            bool temiz = true;
            char ilk = '\0';
            foreach (char c in govde)
                if (!char.IsLetter(c)) { temiz = false; ilk = c; break; }

            if (!temiz)
            {
                // A body whose first inner non-letter is a digit, or that holds '<', is left
                // alone; other mixed bodies are repaired piece by piece.
                if (char.IsDigit(ilk) || govde.IndexOf('<') >= 0) return sozcuk;
                return sozcuk.Substring(0, bas) + Parcalar(govde) + sozcuk.Substring(son);
            }

            string d;
            // The lookup and the insert take the lock separately, and GovdeDuzelt runs outside it.
            // Two threads may therefore compute the same body at once, and the later write stores
            // the same value.
            lock (kilit)
            {
                if (onbellek.TryGetValue(govde, out d)) return sozcuk.Substring(0, bas) + d + sozcuk.Substring(son);
            }
            d = GovdeDuzelt(govde);
            // Once the cache holds 50000 entries, new results are no longer stored, but existing
            // ones are still served.
            lock (kilit) { if (onbellek.Count < 50000) onbellek[govde] = d; }
            return sozcuk.Substring(0, bas) + d + sozcuk.Substring(son);
        }

        /// <summary>
        /// Non-letters are copied through, and each run of two or more letters goes through Duzelt.
        /// For example, "gcl-dı" is rebuilt as Duzelt("gcl") + "-" + Duzelt("dı"). Single letters
        /// stay as they are.
        /// </summary>
        private static string Parcalar(string govde)
        {
            var sb = new System.Text.StringBuilder();
            int k = 0;
            while (k < govde.Length)
            {
                if (!char.IsLetter(govde[k])) { sb.Append(govde[k]); k++; continue; }
                int z = k;
                while (z < govde.Length && char.IsLetter(govde[z])) z++;
                string h = govde.Substring(k, z - k);
                sb.Append(h.Length >= 2 ? Duzelt(h) : h);
                k = z;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Lowercases a leading 'İ' in the middle of a sentence, provided the rest of the word is
        /// lowercase letters, the neighbouring words do not suggest a sentence or name start, and
        /// the dotless-free variant passes the checker. Trailing punctuation is kept.
        /// </summary>
        public static string BuyukI(string sozcuk, string onceki, string oncekininOncesi, string sonraki)
        {
            if (yok || string.IsNullOrEmpty(sozcuk) || string.IsNullOrEmpty(onceki) || sozcuk[0] != 'İ') return sozcuk;

            int son = sozcuk.Length;
            while (son > 1 && !char.IsLetter(sozcuk[son - 1])) son--;
            if (son < 2) return sozcuk;
            for (int k = 1; k < son; k++)
                if (!char.IsLetter(sozcuk[k]) || !char.IsLower(sozcuk[k])) return sozcuk;

            if (CumleSonu(onceki)) return sozcuk;
            // The previous word must start lowercase, or be capitalised only because the word
            // before it ends a sentence; any other capitalised previous word leaves the word
            // unchanged.
            if (!char.IsLower(onceki[0]) && !(char.IsUpper(onceki[0]) && !string.IsNullOrEmpty(oncekininOncesi) && CumleSonu(oncekininOncesi))) return sozcuk;

            // A capitalised next word (other than one starting with 'İ') suggests a run of
            // capitalised words such as a name, unless this word itself ends a sentence.
            if (!CumleSonu(sozcuk) && !string.IsNullOrEmpty(sonraki) && char.IsUpper(sonraki[0]) && sonraki[0] != 'İ') return sozcuk;

            var d = Denetleyici();
            if (d == null) return sozcuk;
            try
            {
                // The lowered form also goes through the look-alike repair, and it is kept only if
                // the checker then accepts it.
                string yeni = Duzelt("i" + sozcuk.Substring(1, son - 1));
                return Dogru(d, yeni) ? yeni + sozcuk.Substring(son) : sozcuk;
            }
            catch { denetleyici = null; return sozcuk; }
        }

        /// <summary>
        /// Caller must pass a non-empty string; this looks only at the final character.
        /// </summary>
        private static bool CumleSonu(string s)
        {
            char z = s[s.Length - 1];
            return z == '.' || z == '!' || z == '?' || z == ':';
        }

        /// <summary>
        /// Gathers every candidate site and then tries the fewest possible substitutions first. The
        /// first size that yields exactly one accepted word wins, and two or more accepted words
        /// count as ambiguous and return the input. For example, "gcl" gets the single site
        /// (1,1,"e"), and trying size 1 produces "gel".
        /// </summary>
        private static string GovdeDuzelt(string w)
        {
            var d = Denetleyici();
            if (d == null) return w;
            try
            {
                if (Dogru(d, w)) return w;

                var yerler = new List<Yer>();
                int belirsiz = 0;
                for (int k = 0; k < w.Length; k++)
                {
                    char h = w[k];
                    bool bitisik = k > 0 && char.IsLower(w[k - 1]);
                    bool sonra = k < w.Length - 1 && char.IsLower(w[k + 1]);

                    int eski = yerler.Count;
                    if (h == 'c') YerEkle(yerler, k, 1, "e");
                    else if (h == 'ı') { YerEkle(yerler, k, 1, "i"); YerEkle(yerler, k, 1, "u"); if (k + 1 < w.Length && w[k + 1] == 'n') YerEkle(yerler, k, 2, "m"); }
                    else if (h == 'D' && bitisik && sonra) YerEkle(yerler, k, 1, "p");
                    else if (h == 'I' && sonra && (k == 0 || bitisik)) YerEkle(yerler, k, 1, "l");
                    else if (h == 'm' && (bitisik || sonra)) { YerEkle(yerler, k, 1, "rn"); YerEkle(yerler, k, 1, "rr"); }

                    // Counts positions, not sites, so a character with several alternatives uses
                    // up only one unit of the EnCokYer limit.
                    if (yerler.Count > eski) belirsiz++;
                }
                if (yerler.Count == 0 || belirsiz > EnCokYer) return w;

                // A one-element array lets the recursive Dene calls share and increment one
                // counter.
                int[] denetim = new int[1];

                for (int k = 1; k <= belirsiz && denetim[0] < EnCokDenetim; k++)
                {
                    var bulunan = new List<string>();
                    Dene(d, w, yerler, 0, k, new List<Yer>(), bulunan, denetim);
                    if (bulunan.Count == 1) return bulunan[0];
                    if (bulunan.Count > 1) return w;
                }
                return w;
            }
            catch { denetleyici = null; return w; }
        }

        private static void YerEkle(List<Yer> l, int bas, int boy, string yeni)
        {
            l.Add(new Yer { Bas = bas, Boy = boy, Yeni = yeni });
        }

        /// <summary>
        /// Picks k sites in list order, skipping any site that overlaps the previously chosen one.
        /// Two alternatives at the same index therefore never combine, and "ın"→"m" excludes a
        /// choice at the following index. It stops early after a second distinct accepted word or
        /// when the budget runs out.
        /// </summary>
        private static void Dene(IDenetleyici d, string w, List<Yer> yerler, int i, int k, List<Yer> secilen, List<string> bulunan, int[] denetim)
        {
            if (bulunan.Count > 1 || denetim[0] >= EnCokDenetim) return;
            if (k == 0)
            {
                string yeni = Kur(w, secilen);
                denetim[0]++;
                if (!bulunan.Contains(yeni) && Dogru(d, yeni)) bulunan.Add(yeni);
                return;
            }
            for (int m = i; m < yerler.Count; m++)
            {
                Yer y = yerler[m];
                if (secilen.Count > 0)
                {
                    Yer onceki = secilen[secilen.Count - 1];
                    // Sites are added in increasing Bas order, so comparing with the last chosen
                    // site is enough to rule out every overlap.
                    if (y.Bas < onceki.Bas + onceki.Boy) continue;
                }
                secilen.Add(y);
                Dene(d, w, yerler, m + 1, k - 1, secilen, bulunan, denetim);
                secilen.RemoveAt(secilen.Count - 1);
            }
        }

        /// <summary>
        /// Assumes the sites are in ascending, non-overlapping order. It copies the untouched gap
        /// before each site, then the replacement, then the tail.
        /// </summary>
        private static string Kur(string w, List<Yer> secilen)
        {
            var sb = new System.Text.StringBuilder(w.Length + 4);
            int son = 0;
            foreach (var y in secilen)
            {
                sb.Append(w, son, y.Bas - son);
                sb.Append(y.Yeni);
                son = y.Bas + y.Boy;
            }
            sb.Append(w, son, w.Length - son);
            return sb.ToString();
        }

        private static bool Dogru(IDenetleyici d, string w)
        {
            IHata hata;
            // Both COM objects are released before returning, so repeated checks do not accumulate
            // references.
            var hatalar = d.Denetle(w);
            bool bos = hatalar.Sonraki(out hata) != 0;
            if (hata != null) Marshal.ReleaseComObject(hata);
            Marshal.ReleaseComObject(hatalar);
            return bos;
        }

        /// <summary>
        /// Returns this thread's checker and creates it on the first call only. A missing class or
        /// language sets the global flag, while an exception only leaves this thread without a
        /// checker.
        /// </summary>
        private static IDenetleyici Denetleyici()
        {
            if (yok) return null;
            if (denetleyici != null || denendi) return denetleyici;
            denendi = true;
            try
            {
                var tip = Type.GetTypeFromCLSID(UreticiSinifi, false);
                if (tip == null) { yok = true; return null; }
                var uretici = (IUretici)Activator.CreateInstance(tip);
                if (uretici.DestekliMi("tr-TR") == 0) { yok = true; return null; }
                denetleyici = uretici.Olustur("tr-TR");
            }
            catch { denetleyici = null; }
            return denetleyici;
        }

        /// <summary>
        /// Maps an original letter body to its repaired form; shared by all threads and guarded by
        /// kilit.
        /// </summary>
        private static readonly Dictionary<string, string> onbellek = new Dictionary<string, string>();
        private static readonly object kilit = new object();

        #endregion
    }

    /// <summary>
    /// Identifies the face to retake: the item's index in the content, the page's index within that
    /// item, "on" or "arka", and the capture item description sent to the phone.
    /// </summary>
    internal sealed class YenidenCekYuzu
    {
        public int OgeNo;
        public int SayfaNo;
        public string Yuz;
        public CekOgesi Oge;
    }

    internal static class YenidenCek
    {
        /// <summary>
        /// Default wait in milliseconds, presumably passed as sureMs to Ekle.
        /// </summary>
        public const long BekleMs = 120000;
        public const string Neden = "kart-yok";
        public const string BekleniyorMetni = "Telefondan yeniden çekim bekleniyor…";

        private sealed class Bekleme
        {
            public string Istek;
            public string Klasor;
            public YenidenCekYuzu Yuz;
            public Timer Zaman;
        }

        private static readonly object kilit = new object();
        private static readonly List<Bekleme> bekleyenler = new List<Bekleme>();

        /// <summary>
        /// Offers a retake only for single, non-batch content of type "kimlik" in which exactly one
        /// unmarked page was not found. The first kimlik or kart item that contains that page
        /// decides the outcome; if its role or item cannot be described, null is returned without
        /// trying later items.
        /// </summary>
        public static YenidenCekYuzu Aday(TaramaIcerigi ic, IList<TaramaSayfasi> bulunamayan)
        {
            if (ic == null || ic.Ogeler == null || bulunamayan == null || bulunamayan.Count != 1) return null;
            if (ic.Toplu || ic.Tur != "kimlik") return null;

            TaramaSayfasi sayfa = bulunamayan[0];
            if (sayfa == null || sayfa.Isaretli) return null;

            for (int k = 0; k < ic.Ogeler.Count; k++)
            {
                TaramaOgesi og = ic.Ogeler[k];
                if (og == null || og.Sayfalar == null) continue;
                if (og.Tur != "kimlik" && og.Tur != "kart") continue;

                int s = og.Sayfalar.IndexOf(sayfa);
                if (s < 0) continue;

                string yuz = sayfa.Rol == "on" ? "on" : sayfa.Rol == "arka" ? "arka" : null;
                CekOgesi oge = OgeKur(og);
                // A back face can only be requested when the rebuilt card item reports having a
                // back.
                if (yuz == null || oge == null || (yuz == "arka" && !oge.Arka)) return null;
                return new YenidenCekYuzu { OgeNo = k, SayfaNo = s, Yuz = yuz, Oge = oge };
            }
            return null;
        }

        /// <summary>
        /// Returns null for an invalid name, or for a card whose size is not exactly two values. A
        /// card's Arka flag is set when any of its pages has the role "arka".
        /// </summary>
        private static CekOgesi OgeKur(TaramaOgesi og)
        {
            if (!CekIstegi.AdGecerli(og.Ad, CekIstegi.OgeAdEnCok)) return null;
            if (og.Tur == "kimlik") return CekOgesi.Kimlik(og.Ad);
            if (og.KartBoyut == null || og.KartBoyut.Length != 2) return null;
            bool arka = false;
            foreach (TaramaSayfasi sayfa in og.Sayfalar)
                if (sayfa != null && sayfa.Rol == "arka") arka = true;
            return CekOgesi.Kart(og.Ad, og.KartBoyut[0], og.KartBoyut[1], arka);
        }

        /// <summary>
        /// Throws on invalid input, which lets the values be written without JSON escaping: istek
        /// has passed IstekGecerli, yuz can only be "on" or "arka", and Neden is a constant.
        /// </summary>
        public static string IstekJson(string istek, CekOgesi oge, string yuz)
        {
            if (!CekIstegi.IstekGecerli(istek)) throw new ArgumentException("istek 22 karakter kanonik base64url olmalı", "istek");
            if (yuz != "on" && yuz != "arka") throw new ArgumentException("yüz on ya da arka olmalı", "yuz");
            if (oge == null || (oge.Tur != "kimlik" && oge.Tur != "kart")) throw new ArgumentException("öğe kimlik ya da kart olmalı", "oge");
            if (yuz == "arka" && !oge.Arka) throw new ArgumentException("arka yüzü olmayan kartta yüz on olmalı", "yuz");

            var sb = new StringBuilder(220);
            sb.Append("{\"tur\":\"yeniden-cek\",\"istek\":\"").Append(istek).Append("\",\"oge\":");
            CekIstegi.OgeJson(sb, oge);
            sb.Append(",\"yuz\":\"").Append(yuz).Append("\",\"neden\":\"").Append(Neden).Append("\"}");
            return sb.ToString();
        }
        /// <summary>
        /// Any earlier entry with the same request id or the same folder is dropped and its timer
        /// disposed, so each folder has at most one pending retake. When the one-shot timer fires
        /// it calls suresiDoldu with the id and swallows its exceptions; the callback itself leaves
        /// the entry in the list.
        /// </summary>
        public static void Ekle(string istek, string klasor, YenidenCekYuzu yuz, long sureMs, Action<string> suresiDoldu)
        {
            if (!CekIstegi.IstekGecerli(istek)) throw new ArgumentException("istek 22 karakter kanonik base64url olmalı", "istek");
            if (string.IsNullOrEmpty(klasor)) throw new ArgumentException("kayıt klasörü gerekli", "klasor");
            if (yuz == null) throw new ArgumentNullException("yuz");

            Bekleme b = new Bekleme { Istek = istek, Klasor = klasor, Yuz = yuz };
            lock (kilit)
            {
                for (int k = bekleyenler.Count - 1; k >= 0; k--)
                {
                    if (bekleyenler[k].Istek == istek || KlasorEsit(bekleyenler[k].Klasor, klasor))
                    {
                        if (bekleyenler[k].Zaman != null) bekleyenler[k].Zaman.Dispose();
                        bekleyenler.RemoveAt(k);
                    }
                }
                bekleyenler.Add(b);
                // The timer is created inside the lock, so no other thread can see the new entry
                // before its Zaman is set.
                b.Zaman = new Timer(delegate
                {
                    if (suresiDoldu == null) return;
                    try { suresiDoldu(istek); } catch { }
                }, null, Math.Max(0, sureMs), Timeout.Infinite);
            }
        }

        /// <summary>
        /// Looks up a pending request without removing it or stopping its timer.
        /// </summary>
        public static bool Bul(string istek, out string klasor, out YenidenCekYuzu yuz)
        {
            klasor = null;
            yuz = null;
            lock (kilit)
            {
                Bekleme b = Ara(istek);
                if (b == null) return false;
                klasor = b.Klasor;
                yuz = b.Yuz;
                return true;
            }
        }

        /// <summary>
        /// Removes the request and disposes its timer, returning its folder and face; this returns
        /// false if the request is already gone.
        /// </summary>
        public static bool Kapat(string istek, out string klasor, out YenidenCekYuzu yuz)
        {
            klasor = null;
            yuz = null;
            lock (kilit)
            {
                Bekleme b = Ara(istek);
                if (b == null) return false;
                bekleyenler.Remove(b);
                if (b.Zaman != null) b.Zaman.Dispose();
                klasor = b.Klasor;
                yuz = b.Yuz;
                return true;
            }
        }

        public static bool BekliyorMu(string klasor)
        {
            if (string.IsNullOrEmpty(klasor)) return false;
            lock (kilit)
            {
                foreach (Bekleme b in bekleyenler)
                    if (KlasorEsit(b.Klasor, klasor)) return true;
            }
            return false;
        }

        public static int Sayi { get { lock (kilit) { return bekleyenler.Count; } } }

        /// <summary>
        /// The incoming content must be one photo: one item with one page, whose role matches the
        /// awaited face and which points to file 0. Otherwise IcerikHatasi is thrown. That file
        /// then replaces the stored page at OgeNo/SayfaNo in the folder.
        /// </summary>
        public static TaramaKaydi Uygula(string klasor, YenidenCekYuzu yuz, TaramaIcerigi gelen)
        {
            if (yuz == null) throw new ArgumentNullException("yuz");
            if (gelen == null || gelen.Ogeler == null || gelen.Ogeler.Count != 1 || gelen.Dosyalar == null || gelen.Dosyalar.Count != 1)
                throw new IcerikHatasi("Yeniden çekim tek fotoğraf olmalı.");

            TaramaOgesi og = gelen.Ogeler[0];
            if (og == null || og.Sayfalar == null || og.Sayfalar.Count != 1 || og.Sayfalar[0] == null || og.Sayfalar[0].Rol != yuz.Yuz || og.Sayfalar[0].Dosya != 0)
                throw new IcerikHatasi("Yeniden çekimin yüzü tutmuyor.");

            TaramaIcerigi ic = TaramaDeposu.YuzuDegistir(klasor, yuz.OgeNo, yuz.SayfaNo, gelen.Dosyalar[0], og.Sayfalar[0]);
            return TaramaDeposu.KayitBilgisi(klasor, ic);
        }

        /// <summary>
        /// Caller must hold kilit; ids are matched exactly and case-sensitively.
        /// </summary>
        private static Bekleme Ara(string istek)
        {
            if (istek == null) return null;
            foreach (Bekleme b in bekleyenler)
                if (string.Equals(b.Istek, istek, StringComparison.Ordinal)) return b;
            return null;
        }

        /// <summary>
        /// Trailing slashes and backslashes are ignored, and case is too, so "C:\a\" equals "c:\A";
        /// a null on either side never matches.
        /// </summary>
        private static bool KlasorEsit(string a, string b)
        {
            if (a == null || b == null) return false;
            return string.Equals(a.TrimEnd('\\', '/'), b.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }
    }
}
