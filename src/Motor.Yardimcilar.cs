/*
 * Helpers for the Motor partial class. They turn loosely typed JSON dictionaries into
 * announcement, subscription and device records, and they build Turkish display text for a closed
 * connection. They also load and save the persisted secret state under the shared `kilit` lock,
 * and raise events through a captured synchronization context. State changes are gated by
 * `Guncel`, so work tied to a stale or cancelled run token cannot overwrite the current state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace SeldeTor
{
    public sealed partial class Motor : IDisposable
    {
        internal static string BicimAdi(string kod)
        {
            if (string.IsNullOrEmpty(kod)) return kod;
            string ad;
            // Known codes use the `BicimAdlari` table. Unknown ones get a readable form, and null
            // or empty input is returned unchanged.
            return BicimAdlari.TryGetValue(kod, out ad) ? ad : OkunurKod(kod);
        }

        static string OkunurKod(string kod)
        {
            string d = kod.Replace('_', ' ').Trim();
            if (d.Length == 0) return kod;
            // Turkish culture casing matters for a leading 'i': "ikili_kod" becomes "İkili kod",
            // not "Ikili kod".
            return char.ToUpper(d[0], new CultureInfo("tr-TR")) + d.Substring(1);
        }

        internal static List<DuyuruBilgisi> DuyuruListesi(Dictionary<string, object> veri)
        {
            object o;
            // Returns null when the key is missing or not a list. When every entry is skipped, the
            // result is an empty list instead.
            if (veri == null || !veri.TryGetValue("duyurular", out o)) return null;
            var liste = o as System.Collections.IList;
            if (liste == null) return null;
            var sonuc = new List<DuyuruBilgisi>();
            var gorulen = new HashSet<long>();
            foreach (object e in liste)
            {
                var d = e as Dictionary<string, object>;
                if (d == null) continue;
                int? id = TamSayi(d, "id");
                // Entries with a missing or non-positive id are dropped. For a repeated id, only
                // the first occurrence is kept, because `HashSet.Add` returns false on the repeat.
                if (!id.HasValue || id.Value <= 0 || !gorulen.Add(id.Value)) continue;
                string baslik = DuyuruMetni(Metin(d, "baslik"), 300);
                string metin = DuyuruMetni(Metin(d, "metin"), 4000);
                // An entry survives if either its title or its text is non-empty after trimming
                // and truncation.
                if (baslik.Length == 0 && metin.Length == 0) continue;
                string tur = Metin(d, "tur");
                // Any type other than the two recognised values, including null, is normalised to
                // "bilgi".
                if (tur != "uyari" && tur != "bakim") tur = "bilgi";
                sonuc.Add(new DuyuruBilgisi { Id = id.Value, Baslik = baslik, Metin = metin, Tur = tur, Tarih = Tarih(d, "tarih"), Bitis = Tarih(d, "bitis") });
            }
            return sonuc;
        }

        static string DuyuruMetni(string s, int enCok)
        {
            if (s == null) return "";
            s = s.Trim();
            // Trimming happens before the limit is applied. With a limit of 300, a 310-character
            // string is cut to its first 300 characters.
            return s.Length <= enCok ? s : s.Substring(0, enCok);
        }

        void SirlariYukle()
        {
            Gizli g;
            try { g = Ayarlar.GizliOku(); }
            catch (Exception) { g = null; }
            // If the read fails or returns nothing, the in-memory state is left exactly as it was.
            if (g == null) return;
            lock (kilit)
            {
                cerezler = g.Cerezler ?? new Dictionary<string, string>();
                oturumAcik = g.Oturum;
                sonKapanisMs = g.SonKapanisMs > 0 ? g.SonKapanisMs : 0;
                // A stored reason is kept only when a close time was stored. It must also pass the
                // `KapanisKodu` character check.
                sonKapanisNedeni = sonKapanisMs > 0 ? KapanisKodu(g.SonKapanisNedeni) : null;
                byte[] kPan = null;
                try { if (!string.IsNullOrEmpty(g.K)) kPan = SifreliIleti.B64uCoz(g.K); }
                catch (Exception) { kPan = null; }
                // Only a decode of exactly 32 bytes replaces `anahtarlar` and `kMetni`. Any other
                // length, or a decode error, leaves both untouched.
                if (kPan != null && kPan.Length == 32)
                {
                    anahtarlar = new Anahtarlar(kPan);
                    kMetni = g.K;
                    eslesikGoruldu = g.EslesikGoruldu;
                }
                // The temporary decoded buffer is zeroed whether or not it was accepted.
                if (kPan != null) Array.Clear(kPan, 0, kPan.Length);
                defter = new Defter();
                if (!string.IsNullOrEmpty(g.Defter))
                {
                    // If `Ice` rejects the stored text or throws, a fresh empty `Defter` is used,
                    // so `defter` is never left half-loaded.
                    try { if (!defter.Ice(g.Defter)) defter = new Defter(); }
                    catch (Exception) { defter = new Defter(); }
                }
            }
        }

        void GizliKaydet()
        {
            Gizli g;
            // Lock order is `gizliKilidi` first, then `kilit`. The snapshot is taken under
            // `kilit`, which is released before the disk write. Concurrent saves still run one at
            // a time under `gizliKilidi`.
            lock (gizliKilidi)
            {
                g = new Gizli();
                lock (kilit)
                {
                    // The cookie dictionary is copied so later changes to `cerezler` do not alter
                    // the snapshot being written.
                    g.Cerezler = new Dictionary<string, string>(cerezler);
                    g.K = kMetni;
                    g.Oturum = oturumAcik;
                    g.SonKapanisMs = sonKapanisMs;
                    g.SonKapanisNedeni = sonKapanisNedeni;
                    g.Defter = defter.Disa();
                    // The paired flag is stored as true only while `anahtarlar` is loaded.
                    g.EslesikGoruldu = anahtarlar != null && eslesikGoruldu;
                }
                // A write failure is only logged, so callers never see an exception from saving.
                try { Ayarlar.GizliYaz(g); } catch (Exception e) { Iz("Sırlar diske yazılamadı: " + e.Message); }
            }
        }

        public static string KapanisNedeniMetni(string kod)
        {
            switch (kod)
            {
                case "kullanici_pasif":
                case "kullanici_silindi":
                    return "hesabınız pasif. Paketinizin ana kullanıcısıyla görüşün.";
                case "firma_pasif":
                    return "hesabınız kapalı. SeldeTor destekle görüşün.";
                default:
                    // Unrecognised codes yield null, and `KapanisSatiri` then falls back to the
                    // generic re-pair message.
                    return null;
            }
        }

        public static string KapanisSatiri(DateTime yerel, string kod, DateTime simdi)
        {
            // The date prefix appears only when the close happened on a different day from
            // `simdi`. For example, a close at 14:30 on the same day gives "14:30'da".
            string zaman = (yerel.Date == simdi.Date ? "" : yerel.ToString("dd.MM", CultureInfo.InvariantCulture) + " ")
                + yerel.ToString("HH:mm", CultureInfo.InvariantCulture) + "'" + SaatEki(yerel.Hour, yerel.Minute);
            string neden = KapanisNedeniMetni(kod);
            return neden == null
                ? "Bağlantı " + zaman + " sona erdi. Karekodu telefonla okutarak yeniden bağlanın."
                : "Bağlantı " + zaman + " sona erdi: " + neden;
        }

        internal static string SaatEki(int saat, int dakika)
        {
            // The suffix follows the last spoken number: the minutes, or the hour when the minutes
            // are zero. For 09:05, n=5 gives "te"; for 14:30, n=30 gives "da".
            int n = dakika != 0 ? dakika : saat;
            string[] birler = { "da", "de", "de", "te", "te", "te", "da", "de", "de", "da" };
            if (n % 10 != 0) return birler[n % 10];
            // A number ending in zero takes its suffix from the tens digit. For 40, n/10=4 gives
            // "ta", and values from 50 up fall to the default.
            switch (n / 10)
            {
                case 0: case 1: case 3: return "da";
                case 2: return "de";
                case 4: return "ta";
                default: return "de";
            }
        }

        internal static string KapanisKodu(string n)
        {
            // Accepts only 1–40 characters from lowercase ASCII letters, digits and underscore.
            // Anything else becomes null.
            if (string.IsNullOrEmpty(n) || n.Length > 40) return null;
            foreach (char c in n)
                if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_'))
                    return null;
            return n;
        }

        void KapanisiKaydet(string neden)
        {
            // The first recorded close wins, and later calls leave the time and reason as they
            // were.
            if (sonKapanisMs > 0) return;
            sonKapanisMs = (long)(DateTime.UtcNow - UnixSifir).TotalMilliseconds;
            sonKapanisNedeni = KapanisKodu(neden);
        }

        bool Guncel(CancellationToken ct)
        {
            var c = calisma;
            // The token must belong to the current `calisma`. A token from an earlier run fails
            // here even if it was never cancelled.
            return !kapandi && c != null && c.Token == ct && !ct.IsCancellationRequested;
        }

        void Denetle(CancellationToken ct)
        {
            if (!Guncel(ct)) throw new OperationCanceledException(ct);
        }

        void DurumYap(MotorDurumu d, CancellationToken ct)
        {
            bool degisti;
            lock (kilit)
            {
                // The check runs inside the lock, so a stale caller cannot change `durum` after a
                // newer run has taken over.
                Denetle(ct);
                degisti = durum != d;
                durum = d;
                if (d != MotorDurumu.Bagli) telefonBagli = false;
            }
            // The event is raised outside the lock, and only on a real change.
            if (degisti) DurumBildir();
        }

        string SunucuKok()
        {
            string adres = ayarlar.SunucuAdresi;
            if (adres == null || adres.Trim().Length == 0) adres = Ayarlar.VarsayilanSunucu;
            // Blank or null settings fall back to the default server. Trailing slashes are
            // removed, so "host/" and "host//" both give "host".
            return adres.Trim().TrimEnd('/');
        }

        /// <summary>
        /// Rounds up to whole seconds. With 1500 ms left, (1500+999)/1000 gives 2; a target now or
        /// in the past gives 0.
        /// </summary>
        static int KalanSn(long hedefMs) { long k = hedefMs - SifreliIleti.SimdiMs(); return k > 0 ? (int)((k + 999) / 1000) : 0; }

        void Bildir(Action eylem)
        {
            // With a captured context, the action is posted there and this call returns at once.
            // If posting throws, the action runs inline instead.
            if (baglam != null) { try { baglam.Post(_ => eylem(), null); return; } catch (Exception) { } }
            try { eylem(); } catch (Exception e) { Iz("Olay işleyicisi hata verdi: " + e.Message); }
        }
        void DurumBildir()
        {
            // The handler is copied to a local so an unsubscribe between the null check and the
            // call cannot cause a null invocation.
            Bildir(() => { var h = DurumDegisti; if (h != null) h(this, EventArgs.Empty); });
        }
        void UyariVer(string mesaj)
        {
            Iz("UYARI " + mesaj);
            Bildir(() => { var h = Uyari; if (h != null) h(this, mesaj); });
        }

        void OkumaBildir(YazmaIsi isi, string sonuc, string cevirme = null)
        {
            Dictionary<string, string> tn;
            // Only the reference to `tanimAdlari` is read under the lock. The names are then
            // resolved outside it.
            lock (kilit) tn = tanimAdlari;
            var bilgi = new OkumaBilgisi { Tanim = TanimAdi(isi.Tanim, isi.Bicim, tn), Bicim = BicimAdi(isi.Bicim), Zaman = DateTime.Now, Sonuc = sonuc, Not = cevirme };
            Bildir(() => { var h = OkumaGeldi; if (h != null) h(this, bilgi); });
        }

        void Iz(string s)
        {
            var h = Gunluk;
            if (h == null) return;
            // Exceptions from the log handler are swallowed so logging never breaks the caller.
            try { h(s); } catch (Exception) { }
        }
        static string WindowsSurumu()
        {
            string s = null, yama = null;
            const string yol = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            try
            {
                using (Microsoft.Win32.RegistryKey anahtar = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(yol))
                    if (anahtar != null)
                    {
                        var bas = anahtar.GetValue("CurrentMajorVersionNumber");
                        var alt = anahtar.GetValue("CurrentMinorVersionNumber");
                        // The major/minor registry values are preferred when both are integers.
                        // Otherwise the older CurrentVersion string is used.
                        if (bas is int && alt is int) s = ((int)bas) + "." + ((int)alt);
                        else { var eski = anahtar.GetValue("CurrentVersion") as string; if (!string.IsNullOrEmpty(eski)) s = eski; }
                        var derleme = (anahtar.GetValue("CurrentBuildNumber") as string ?? "").Trim();
                        // The build value is accepted only if it is 1–6 decimal digits.
                        bool gecerli = derleme.Length > 0 && derleme.Length <= 6;
                        foreach (char c in derleme) if (c < '0' || c > '9') gecerli = false;
                        if (gecerli) yama = derleme;
                    }
            }
            catch (Exception) { }
            var surum = Environment.OSVersion.Version;
            if (s == null) s = surum.Major + "." + surum.Minor;
            if (yama == null && surum.Major >= 10 && surum.Build > 0) yama = "" + surum.Build;
            // The registry major 10, minor 0 and a build of 12345 give "10.0.12345". Without a
            // build, only "major.minor" is returned.
            return yama != null ? (s + "." + yama) : s;
        }

        public static string CihazAdiTemizle(string ad)
        {
            if (ad == null) return null;
            var a = ad.Trim();
            int n = 0;
            foreach (char c in a)
            {
                if (char.IsControl(c)) return null;
                // A surrogate pair counts as one character, because only the low half is skipped.
                // The 1–40 limit therefore counts visible characters, not UTF-16 units.
                if (!char.IsLowSurrogate(c)) n++;
            }
            return n >= 1 && n <= 40 ? a : null;
        }

        internal static string CihazAdiBasligi(string ad)
        {
            var tmp = new StringBuilder();
            foreach (char c in (ad ?? "").Trim())
                if (!char.IsControl(c)) tmp.Append(c);
            var temiz = tmp.ToString().Trim();
            // Control characters are dropped here rather than rejected. Truncation stops at 39
            // units when unit 39 starts a surrogate pair, so the pair is never split.
            if (temiz.Length > 40) temiz = temiz.Substring(0, char.IsHighSurrogate(temiz[39]) ? 39 : 40).TrimEnd();
            if (temiz.Length == 0) return null;
            // The name is percent-encoded. If encoding throws, null is returned.
            try { return Uri.EscapeDataString(temiz); } catch (Exception) { return null; }
        }

        internal static AbonelikBilgisi AbonelikOku(Dictionary<string, object> a)
        {
            if (a == null) return null;
            return new AbonelikBilgisi
            {
                Tur = Metin(a, "tur"),
                Asama = Metin(a, "asama"),
                PaketAd = PaketAdi(a),
                Bitis = Tarih(a, "bitis"),
                KalanGun = TamSayi(a, "kalanGun"),
                EkSureBitis = Tarih(a, "ekSureBitis"),
                Moduller = MetinListesi(a, "moduller")
            };
        }

        static List<string> MetinListesi(Dictionary<string, object> d, string ad)
        {
            object o;
            // Non-string elements are silently dropped from the result.
            if (d == null || !d.TryGetValue(ad, out o)) return null;
            var liste = o as System.Collections.IList;
            if (liste == null) return null;
            var sonuc = new List<string>();
            foreach (object e in liste)
            {
                string s = e as string;
                if (s != null) sonuc.Add(s);
            }
            return sonuc;
        }

        internal static CihazBilgisi CihazOku(Dictionary<string, object> d, string varsayilanTur)
        {
            if (d == null) return null;
            return new CihazBilgisi
            {
                Id = TamSayi(d, "id") ?? 0,
                Tur = Metin(d, "tur") ?? varsayilanTur,
                Ad = string.IsNullOrWhiteSpace(Metin(d, "ad"))
                    ? ((Metin(d, "tur") ?? varsayilanTur) == "telefon" ? "Telefon" : BilgisayarAdi())
                    : Metin(d, "ad").Trim(),
                Renk = TamSayi(d, "renk") is int r && r >= 0 && r < Rozet.Palet.Length ? (int?)r : null
            };
        }

        static CihazBilgisi Kopya(CihazBilgisi c)
        {
            return new CihazBilgisi { Id = c.Id, Ad = c.Ad, Renk = c.Renk, Tur = c.Tur };
        }
        static CihazBilgisi VarsayilanCihaz() { return new CihazBilgisi { Id = 0, Ad = BilgisayarAdi(), Renk = null, Tur = "bilgisayar" }; }

        static string Json(object o) { return new JavaScriptSerializer().Serialize(o); }
        static Dictionary<string, object> Sozluk(params object[] cift)
        {
            var d = new Dictionary<string, object>();
            // Arguments are read as key/value pairs. An odd trailing item is ignored, and a
            // repeated key keeps its last value. For example, `Sozluk("a",1,"b")` gives {a:1}.
            for (int i = 0; i + 1 < cift.Length; i += 2) d[(string)cift[i]] = cift[i + 1];
            return d;
        }
        static string Metin(Dictionary<string, object> d, string ad)
        {
            object o;
            // A present but non-string value also yields null.
            return (d != null && d.TryGetValue(ad, out o)) ? o as string : null;
        }

        static bool Dogru(Dictionary<string, object> d, string ad)
        {
            object o;
            // True only for a stored boolean true. Missing keys and values of other types give
            // false.
            return d != null && d.TryGetValue(ad, out o) && o is bool && (bool)o;
        }

        static Dictionary<string, object> Alt(Dictionary<string, object> d, string ad)
        {
            object o;
            return (d != null && d.TryGetValue(ad, out o)) ? o as Dictionary<string, object> : null;
        }

        static string PaketAdi(Dictionary<string, object> a)
        {
            // Lookup order is "paketAd", then "paket" as a string, then the "ad" field inside a
            // "paket" object.
            string p = Metin(a, "paketAd");
            if (p != null) return p;
            object paket;
            if (a.TryGetValue("paket", out paket))
            {
                if (paket is string) return (string)paket;
                var pd = paket as Dictionary<string, object>;
                if (pd != null) return Metin(pd, "ad");
            }
            return null;
        }
        static DateTime? Tarih(Dictionary<string, object> d, string ad)
        {
            object o;
            // Booleans and nulls are not treated as dates.
            if (d == null || !d.TryGetValue(ad, out o) || o == null || o is bool) return null;
            string s = o as string;
            if (s != null)
            {
                DateTime dt;
                // Text dates with no zone are taken as local time.
                return DateTime.TryParse(s, CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal, out dt) ? (DateTime?)dt : null;
            }
            double v;
            try { v = Convert.ToDouble(o, CultureInfo.InvariantCulture); } catch (Exception) { return null; }
            // Values above 1e11 are read as milliseconds and smaller ones as seconds. For example,
            // 1.7e12 is treated as milliseconds, while 1.7e9 is treated as seconds.
            return (v > 1e11 ? UnixSifir.AddMilliseconds(v) : UnixSifir.AddSeconds(v)).ToLocalTime();
        }
        static int? TamSayi(Dictionary<string, object> d, string ad)
        {
            object o;
            if (d == null || !d.TryGetValue(ad, out o) || o == null || o is bool) return null;
            // Numbers and numeric strings are accepted. `Math.Round` rounds halves to even, so 2.5
            // gives 2. Non-numeric text returns null.
            try { return (int)Math.Round(Convert.ToDouble(o, CultureInfo.InvariantCulture)); }
            catch (Exception) { return null; }
        }

        sealed class Baglanti
        {
            public ClientWebSocket Ws;
            public volatile bool HazirGeldi;
            public volatile bool HemenYeniden;
            public volatile string Neden;
            /// <summary>
            /// Created with an initial and maximum count of 1, so only one holder can pass at a
            /// time.
            /// </summary>
            public readonly SemaphoreSlim Kilit = new SemaphoreSlim(1, 1);
        }

        sealed class YazmaIsi
        {
            public string Id;
            public List<Parca> Parcalar;
            public string Tanim;
            public string Bicim;
            public long AlinmaMs;
        }

        sealed class ApiYaniti
        {
            public int Durum;
            public Dictionary<string, object> Veri;
            public CookieCollection Cerezler;
        }
    }
}
