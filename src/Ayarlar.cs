/*
 * Holds the user settings, loads them from a JSON file in the per-user local application data
 * folder, repairs them and writes them back, and also keeps a separate per-user encrypted file for
 * session data. Loading runs Yukle or SozluktenOku, then Oku, which copies only keys whose JSON
 * type matches, then Duzelt, which clamps, filters and falls back to defaults. Kaydet runs Duzelt
 * again before writing, so the saved file holds the values Duzelt has just repaired. Both files
 * are written through AtomikYaz, which stages the bytes in a ".yeni" file beside the target. The
 * static dosyaKilidi serializes settings saves with every read, write and delete of the encrypted
 * file within the process. Other helpers map list ids to printers and folders, resolve save slots,
 * and add or remove the start-with-Windows entry under the current user's Run key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace SeldeTor
{
    public sealed class Ayarlar
    {
        /// <summary>
        /// Oku compares the stored AyarSurumu with this value. A file read with a lower version, or
        /// with no version key at all, is upgraded in Oku and then marked with this number.
        /// </summary>
        public const int GuncelAyarSurumu = 2;

        /// <summary>
        /// The three accepted values of GelenBelge. GelenBelgeGecerli checks against exactly these,
        /// and Duzelt replaces anything else with GelenBelgeBildirim.
        /// </summary>
        public const string GelenBelgeBildirim = "bildirim";
        public const string GelenBelgeAc = "ac";
        public const string GelenBelgeYazdir = "yazdir";

        /// <summary>
        /// The accepted values of BildirimSuresi. BildirimSuresiMs maps them to 8000, 30000 and 0
        /// milliseconds.
        /// </summary>
        public const string BildirimSuresi8 = "8";
        public const string BildirimSuresi30 = "30";
        public const string BildirimSuresiKapatana = "kapatana";

        /// <summary>
        /// Duzelt keeps Tema only when it equals TemaAcik or TemaKoyu, and maps every other value,
        /// null included, to TemaSistem.
        /// </summary>
        public const string TemaSistem = "sistem";
        public const string TemaAcik = "acik";
        public const string TemaKoyu = "koyu";

        /// <summary>
        /// Sets the length of KayitYerleri. Slot 0 never holds a path, so it means "use the list
        /// folder", and slots 1 to 4 hold user-chosen folders.
        /// </summary>
        public const int KayitYeriSayisi = 5;

        /// <summary>
        /// Every settings and encrypted-file path is combined from this field at call time. Because
        /// it is not readonly, assigning it redirects later loads, saves and deletes.
        /// </summary>
        public static string Klasor = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SeldeTor");

        /// <summary>
        /// The embedded https address when one is present, otherwise the local http address. Duzelt
        /// also uses it whenever SunucuAdresi is empty after trimming.
        /// </summary>
        internal static readonly string VarsayilanSunucu =
            GomuluSunucu() ?? "http://localhost/galnotia/seldetor/public";

        /// <summary>
        /// Calls GomuluSunucu a second time, so the embedded resource is read once for each of
        /// these two static fields.
        /// </summary>
        internal static readonly bool GomuluVar = GomuluSunucu() != null;

        private static string GomuluSunucu()
        {
            try
            {
                using (var k = typeof(Ayarlar).Assembly.GetManifestResourceStream("sunucu.txt"))
                {
                    if (k == null) return null;
                    using (var r = new StreamReader(k, new UTF8Encoding(false)))
                    {
                        string s = r.ReadToEnd().Trim().TrimEnd('/');
                        return s.StartsWith("https://", StringComparison.Ordinal) ? s : null;
                    }
                }
            }
            catch (Exception) { return null; }
        }

        public string SunucuAdresi = VarsayilanSunucu;

        public bool WindowsIleBaslat = true;

        public int AyarSurumu = GuncelAyarSurumu;

        /// <summary>
        /// A null value here means no copy printer is chosen. Oku turns an empty or non-string JSON
        /// value into null, and ListeYazicisi returns this field when a list has no printer of its
        /// own.
        /// </summary>
        public string KopyaYazici;
        public bool KopyaSessiz = true;
        public string GelenBelge = GelenBelgeBildirim;
        public string BildirimSuresi = BildirimSuresiKapatana;
        public string Tema = TemaSistem;
        /// <summary>
        /// Has KayitYeriSayisi entries from the start. Oku and KayitYerleriniDuzelt always rebuild
        /// it at that length, and index 0 is kept null.
        /// </summary>
        public string[] KayitYerleri = new string[KayitYeriSayisi];
        /// <summary>
        /// An index into KayitYerleri. KayitYerleriniDuzelt resets it to 0 when it is out of range
        /// or points at an empty slot.
        /// </summary>
        public int KayitYeriSecili;
        public bool KaydedinceAc = true;
        public bool ArkaliOnlu = true;

        /// <summary>
        /// These stay null until a value is read from the file. Kaydet writes JSON null for them,
        /// so "not set" survives a save and load.
        /// </summary>
        public bool? GoruntuleyiciCetvel;
        public bool? GoruntuleyiciIkiSayfa;
        public bool? GoruntuleyiciKucukResimler;

        /// <summary>
        /// Oku only type-checks these two strings, and Duzelt does not validate them.
        /// </summary>
        public string FormaAraya = "tab";
        public string FormaSondaki = "yok";

        public string SonGuncellemeZamani;
        public string SonGuncellemeEski;
        public string SonGuncellemeYeni;

        /// <summary>
        /// Printer names are compared ignoring case. Oku and BaskiAyarlariniDuzelt both rebuild
        /// this dictionary with the same comparer, so YaziciOlcegi finds "HP" and "hp" alike.
        /// </summary>
        public Dictionary<string, double> YaziciOlcekleri =
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Maps a list id, written in invariant decimal, to a printer name. BaskiAyarlariniDuzelt
        /// keeps only positive numeric keys with non-empty values.
        /// </summary>
        public Dictionary<string, string> ListeYazicilari =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Maps a list id to a folder path, with the same key rules as ListeYazicilari. Paths here
        /// are not checked by KayitYeriYolu.
        /// </summary>
        public Dictionary<string, string> ListeKlasorleri =
            new Dictionary<string, string>(StringComparer.Ordinal);
        public int SaklamaGun = VarsayilanSaklamaGun;
        /// <summary>
        /// The only day counts Duzelt accepts for SaklamaGun. Any other stored number becomes
        /// VarsayilanSaklamaGun.
        /// </summary>
        private static readonly int[] SaklamaGunleri = new int[] { 1, 3, 7, 15, 30, 60, 90, 0 };
        /// <summary>
        /// Only the legacy "SaklamaGun" key is migrated with this value. EskiSaklamaGun turns a
        /// stored 30 into 7 and passes every other number through unchanged.
        /// </summary>
        public const int EskiVarsayilanSaklamaGun = 30;
        public const int VarsayilanSaklamaGun = 7;

        /// <summary>
        /// Oku replaces this list when the file has a "HazirYazilar" array. BaskiAyarlariniDuzelt
        /// then keeps at most HazirYaziEnCok valid entries.
        /// </summary>
        internal List<HazirYazi> HazirYazilar = VarsayilanHazirYazilar();
        public const int HazirYaziEnCok = 20;

        internal static List<HazirYazi> VarsayilanHazirYazilar()
        {
            return new List<HazirYazi>()
            {
                new HazirYazi { Metin = "Aslı gibidir", Damga = true },
                new HazirYazi { Metin = "{tarih}", Damga = false }
            };
        }

        /// <summary>
        /// Returns a copy, so a caller editing the array cannot change the set that Duzelt
        /// validates against.
        /// </summary>
        public static int[] SaklamaGunSecenekleri()
        {
            return (int[])SaklamaGunleri.Clone();
        }

        /// <summary>
        /// Example: EskiSaklamaGun(30) returns 7, and EskiSaklamaGun(15) returns 15. Oku applies
        /// this only to the legacy key, never to "KayitSaklamaGun".
        /// </summary>
        internal static int EskiSaklamaGun(int gun)
        {
            return gun == EskiVarsayilanSaklamaGun ? VarsayilanSaklamaGun : gun;
        }
        public bool KapatincaTepsiye = true;
        public bool Ses = true;
        public bool WebAdresiTarayicida = true;

        public string BelgeTarayiciKimligi;
        public string BelgeTarayiciAdi;
        public int PdfCozunurluk;

        public int YazmaGecikmesiMs;
        public bool SagTikAcik = true;
        public bool KisayolTusuAcik = true;

        public bool GelenKlasoruIzle = true;
        public int TaramalarKisayoluSurumu;

        /// <summary>
        /// Duzelt keeps only the names found in SifreliIleti.Tuslar, drops duplicates and keeps the
        /// first-seen order. A null list becomes an empty list, not these defaults.
        /// </summary>
        public List<string> IzinliTuslar = new List<string>
            { "Enter", "Tab", "F1","F2","F3","F4","F5","F6","F7","F8","F9","F10","F11","F12" };

        public bool YazmaAcik = true;

        /// <summary>
        /// TusCevirmeleriniDuzelt restores these defaults only when the list is null. An empty
        /// array read from the file stays empty.
        /// </summary>
        public List<TusCevirme> TusCevirmeleri = VarsayilanTusCevirmeleri();
        public const int TusCevirmeEnCok = 20;
        public const int TusCevirmeSozcukEnCok = 100;

        /// <summary>
        /// The default is a single enabled rule that maps F2 to F7 in windows whose title matches
        /// the given text.
        /// </summary>
        public static List<TusCevirme> VarsayilanTusCevirmeleri()
        {
            return new List<TusCevirme>()
            {
                new TusCevirme { PencereIcerir = "Araç Sicil|ARTES", Kaynak = "F2", Hedef = "F7", Acik = true }
            };
        }

        /// <summary>
        /// OlcekEnAz and OlcekEnCok are inclusive bounds. BaskiAyarlariniDuzelt drops any printer
        /// scale outside 0.5 to 1.5.
        /// </summary>
        public const double OlcekEnAz = 0.5;

        public const double OlcekEnCok = 1.5;
        /// <summary>
        /// Field initializers supply every default. Yukle and SozluktenOku both start from this
        /// constructor, then run Oku and Duzelt.
        /// </summary>
        public Ayarlar()
        {
        }

        /// <summary>
        /// Looks up the list's own printer by its invariant decimal id. For example, list 42 is
        /// looked up as "42". With no id, no entry, or an empty entry, it returns KopyaYazici,
        /// which may be null.
        /// </summary>
        public string ListeYazicisi(long? listeId)
        {
            if (listeId.HasValue && ListeYazicilari != null)
            {
                string y;
                if (ListeYazicilari.TryGetValue(listeId.Value.ToString(CultureInfo.InvariantCulture), out y)
                    && !string.IsNullOrEmpty(y)) return y;
            }
            return KopyaYazici;
        }

        /// <summary>
        /// With no list id, it returns the default folder for a null list name. Otherwise it
        /// returns the stored folder for that id, or, if none is stored, the default folder built
        /// from listeAdi.
        /// </summary>
        public string ListeKlasoru(long? listeId, string listeAdi)
        {
            if (!listeId.HasValue) return Baski.VarsayilanKlasor(null);
            if (ListeKlasorleri != null)
            {
                string k;
                if (ListeKlasorleri.TryGetValue(listeId.Value.ToString(CultureInfo.InvariantCulture), out k)
                    && !string.IsNullOrEmpty(k)) return k;
            }
            return Baski.VarsayilanKlasor(listeAdi);
        }

        /// <summary>
        /// When the selected slot is 0 or holds no valid rooted path, KayitYeri returns null and
        /// the list folder is used. For example, KayitYeriSecili = 2 with slot 2 set to "D:\Scans"
        /// returns "D:\Scans".
        /// </summary>
        public string KayitKlasoru(string listeKlasoru)
        {
            string k = KayitYeri(KayitYeriSecili);
            return k ?? listeKlasoru;
        }

        public string KayitYeri(int yuva)
        {
            // Slot 0 and any index outside the array give null, which callers treat as "no fixed
            // save location".
            if (KayitYerleri == null || yuva <= 0 || yuva >= KayitYeriSayisi || yuva >= KayitYerleri.Length)
                return null;
            return KayitYeriYolu(KayitYerleri[yuva]);
        }

        /// <summary>
        /// The first repair guarantees an array of KayitYeriSayisi entries before indexing. The
        /// second resets the selection if this call emptied the selected slot. For example, if slot
        /// 3 is selected and set to "", the selection falls back to 0.
        /// </summary>
        public void KayitYeriAyarla(int yuva, string klasor)
        {
            if (yuva <= 0 || yuva >= KayitYeriSayisi) return;
            KayitYerleriniDuzelt();
            KayitYerleri[yuva] = KayitYeriYolu(klasor);
            KayitYerleriniDuzelt();
        }

        /// <summary>
        /// Accepts only a trimmed, rooted path with no invalid path characters. For example, "
        /// C:\Out  " becomes "C:\Out", while "Out\sub", an empty string or null gives null. Any
        /// exception from the path checks also gives null.
        /// </summary>
        internal static string KayitYeriYolu(string yol)
        {
            if (yol == null) return null;
            yol = yol.Trim();
            if (yol.Length == 0) return null;
            try
            {
                return Path.IsPathRooted(yol) && yol.IndexOfAny(Path.GetInvalidPathChars()) < 0 ? yol : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Builds a new array of KayitYeriSayisi entries, copies slots 1 to 4 through KayitYeriYolu
        /// and leaves slot 0 null. A shorter or null source array leaves the missing slots null.
        /// </summary>
        private void KayitYerleriniDuzelt()
        {
            string[] yerler = new string[KayitYeriSayisi];
            for (int y = 1; y < KayitYeriSayisi; y++)
                yerler[y] = KayitYerleri != null && y < KayitYerleri.Length ? KayitYeriYolu(KayitYerleri[y]) : null;
            KayitYerleri = yerler;
            // Because slot 0 is always null, a selection of 0 also passes this test and simply
            // stays 0.
            if (KayitYeriSecili < 0 || KayitYeriSecili >= KayitYeriSayisi || KayitYerleri[KayitYeriSecili] == null)
                KayitYeriSecili = 0;
        }

        /// <summary>
        /// Returns the stored scale for the printer, matched without regard to case. An empty name,
        /// or a printer with no entry, gives 1.0.
        /// </summary>
        public double YaziciOlcegi(string yazici)
        {
            double o;
            if (!string.IsNullOrEmpty(yazici) && YaziciOlcekleri != null && YaziciOlcekleri.TryGetValue(yazici, out o))
                return o;
            return 1.0;
        }

        /// <summary>
        /// Any exception while reading or parsing throws away all partly read values and starts
        /// over from defaults. Duzelt runs in every case, so the returned object is always
        /// repaired. A file whose top level is not a JSON object is ignored without error.
        /// </summary>
        public static Ayarlar Yukle()
        {
            Ayarlar ayarlar = new Ayarlar();
            try
            {
                string yol = Path.Combine(Klasor, AyarDosyasi);
                if (File.Exists(yol))
                {
                    // JavaScriptSerializer returns objects as Dictionary<string, object>, arrays
                    // as object[], and whole numbers as int when they fit. Oku's type checks rely
                    // on this.
                    var d = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(yol, Encoding.UTF8))
                        as Dictionary<string, object>;
                    if (d != null) ayarlar.Oku(d);
                }
            }
            catch (Exception)
            {
                ayarlar = new Ayarlar();
            }
            ayarlar.Duzelt();
            return ayarlar;
        }

        /// <summary>
        /// Exceptions from creating the folder or writing the file are not caught here and reach
        /// the caller.
        /// </summary>
        public void Kaydet()
        {
            Duzelt();
            var json = new JavaScriptSerializer();
            var
                s = new StringBuilder();
            // The JSON is built by hand in a fixed key order with CRLF line breaks. Each value is
            // still escaped by JavaScriptSerializer.Serialize.
            s.Append("{\r\n");
            s.Append("  \"AyarSurumu\": ").Append(json.Serialize(AyarSurumu)).Append(",\r\n");
            s.Append("  \"SunucuAdresi\": ").Append(json.Serialize(SunucuAdresi)).Append(",\r\n");
            s.Append("  \"WindowsIleBaslat\": ").Append(json.Serialize(WindowsIleBaslat)).Append(",\r\n");
            s.Append("  \"KapatincaTepsiye\": ").Append(json.Serialize(KapatincaTepsiye)).Append(",\r\n");
            s.Append("  \"Ses\": ").Append(json.Serialize(Ses)).Append(",\r\n");
            s.Append("  \"WebAdresiTarayicida\": ").Append(json.Serialize(WebAdresiTarayicida)).Append(",\r\n");
            s.Append("  \"YazmaGecikmesiMs\": ").Append(json.Serialize(YazmaGecikmesiMs)).Append(",\r\n");
            s.Append("  \"SagTikAcik\": ").Append(json.Serialize(SagTikAcik)).Append(",\r\n");
            s.Append("  \"KisayolTusuAcik\": ").Append(json.Serialize(KisayolTusuAcik)).Append(",\r\n");
            s.Append("  \"GelenKlasoruIzle\": ").Append(json.Serialize(GelenKlasoruIzle)).Append(",\r\n");
            s.Append("  \"TaramalarKisayoluSurumu\": ")
                .Append(json.Serialize(TaramalarKisayoluSurumu)).Append(",\r\n");
            s.Append("  \"IzinliTuslar\": ").Append(json.Serialize(IzinliTuslar)).Append(",\r\n");
            s.Append("  \"YazmaAcik\": ").Append(json.Serialize(YazmaAcik)).Append(",\r\n");
            s.Append("  \"KopyaYazici\": ").Append(json.Serialize(KopyaYazici)).Append(",\r\n");
            s.Append("  \"KopyaSessiz\": ").Append(json.Serialize(KopyaSessiz)).Append(",\r\n");
            s.Append("  \"BelgeTarayiciKimligi\": ")
                .Append(json.Serialize(BelgeTarayiciKimligi)).Append(",\r\n");
            s.Append("  \"BelgeTarayiciAdi\": ").Append(json.Serialize(BelgeTarayiciAdi)).Append(",\r\n");
            s.Append("  \"PdfCozunurluk\": ").Append(json.Serialize(PdfCozunurluk)).Append(",\r\n");
            s.Append("  \"KayitYerleri\": ").Append(json.Serialize(KayitYerleri)).Append(",\r\n");
            s.Append("  \"KayitYeriSecili\": ").Append(json.Serialize(KayitYeriSecili)).Append(",\r\n");
            s.Append("  \"KaydedinceAc\": ").Append(json.Serialize(KaydedinceAc)).Append(",\r\n");
            s.Append("  \"ArkaliOnlu\": ").Append(json.Serialize(ArkaliOnlu)).Append(",\r\n");
            s.Append("  \"GoruntuleyiciCetvel\": ").Append(json.Serialize(GoruntuleyiciCetvel)).Append(",\r\n");
            s.Append("  \"GoruntuleyiciIkiSayfa\": ")
                .Append(json.Serialize(GoruntuleyiciIkiSayfa)).Append(",\r\n");
            s.Append("  \"GoruntuleyiciKucukResimler\": ")
                .Append(json.Serialize(GoruntuleyiciKucukResimler)).Append(",\r\n");
            s.Append("  \"Tema\": ").Append(json.Serialize(Tema)).Append(",\r\n");
            s.Append("  \"GelenBelge\": ").Append(json.Serialize(GelenBelge)).Append(",\r\n");
            // Written as a boolean mirror of GelenBelge == "yazdir". Oku reads it only when
            // GelenBelge is missing or invalid.
            s.Append("  \"KopyaKendiliginden\": ")
                .Append(json.Serialize(GelenBelge == GelenBelgeYazdir)).Append(",\r\n");
            s.Append("  \"BildirimSuresi\": ").Append(json.Serialize(BildirimSuresi)).Append(",\r\n");
            s.Append("  \"FormaAraya\": ").Append(json.Serialize(FormaAraya)).Append(",\r\n");
            s.Append("  \"FormaSondaki\": ").Append(json.Serialize(FormaSondaki)).Append(",\r\n");
            s.Append("  \"SonGuncellemeZamani\": ")
                .Append(json.Serialize(SonGuncellemeZamani)).Append(",\r\n");
            s.Append("  \"SonGuncellemeEski\": ").Append(json.Serialize(SonGuncellemeEski)).Append(",\r\n");
            s.Append("  \"SonGuncellemeYeni\": ").Append(json.Serialize(SonGuncellemeYeni)).Append(",\r\n");
            s.Append("  \"ListeYazicilari\": ").Append(json.Serialize(ListeYazicilari)).Append(",\r\n");
            s.Append("  \"ListeKlasorleri\": ").Append(json.Serialize(ListeKlasorleri)).Append(",\r\n");
            s.Append("  \"YaziciOlcekleri\": ").Append(json.Serialize(YaziciOlcekleri)).Append(",\r\n");
            // Written under the name "KayitSaklamaGun". Oku reads this name first and falls back
            // to the legacy "SaklamaGun" key only when this one is absent.
            s.Append("  \"KayitSaklamaGun\": ").Append(json.Serialize(SaklamaGun)).Append(",\r\n");
            s.Append("  \"HazirYazilar\": ").Append(json.Serialize(HazirYazilarSozluk())).Append(",\r\n");
            s.Append("  \"TusCevirmeleri\": ").Append(json.Serialize(TusCevirmeleriSozluk())).Append("\r\n");
            s.Append("}\r\n");
            // Monitor.Enter with the ref flag behaves like a lock statement. Exit runs only if the
            // lock was actually taken, so an exception during Enter does not release a lock that
            // is not held.
            bool kilitAlindi = false;
            try
            {
                Monitor.Enter(dosyaKilidi, ref kilitAlindi);
                AtomikYaz(Path.Combine(Klasor, AyarDosyasi), new UTF8Encoding(false).GetBytes(s.ToString()));
            }
            finally
            {
                if (kilitAlindi) Monitor.Exit(dosyaKilidi);
            }
        }

        /// <summary>
        /// Opens or creates the current user's Run key. When the setting is on, the value holds the
        /// quoted program path followed by "--tepsi". When it is off, the value is deleted only if
        /// it exists.
        /// </summary>
        public void WindowsIleBaslatUygula()
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(CalistirAnahtari))
            {
                if (k == null) return;
                if (WindowsIleBaslat) k.SetValue(CalistirDegeri, CalistirKomutu(ProgramYolu()), RegistryValueKind.String);
                else if (k.GetValue(CalistirDegeri) != null) k.DeleteValue(CalistirDegeri, false);
            }
        }

        /// <summary>
        /// Follows the same path as Yukle but starts from an already parsed dictionary. A null
        /// dictionary gives repaired defaults, and exceptions from Oku are not caught here.
        /// </summary>
        internal static Ayarlar SozluktenOku(Dictionary<string, object> d)
        {
            Ayarlar a = new Ayarlar();
            if (d != null) a.Oku(d);
            a.Duzelt();
            return a;
        }

        /// <summary>
        /// Copies each known key only when its JSON type matches the field, and leaves the current
        /// default otherwise. A number with a fraction is not an int, so it is skipped for int
        /// fields. Range and value checks are left to Duzelt.
        /// </summary>
        private void Oku(Dictionary<string, object> d)
        {
            object o;
            int okunanSurum = 0;
        // A missing or non-integer version stays 0, which triggers the upgrade step at the end of
        // this method.
        if (d.TryGetValue("AyarSurumu", out o) && o is int) okunanSurum = (int)o;

        if (d.TryGetValue("SunucuAdresi", out o) && o is string) SunucuAdresi = (string)o;
        if (d.TryGetValue("WindowsIleBaslat", out o) && o is bool) WindowsIleBaslat = (bool)o;
        if (d.TryGetValue("KapatincaTepsiye", out o) && o is bool) KapatincaTepsiye = (bool)o;
        if (d.TryGetValue("Ses", out o) && o is bool) Ses = (bool)o;
        if (d.TryGetValue("WebAdresiTarayicida", out o) && o is bool) WebAdresiTarayicida = (bool)o;
        if (d.TryGetValue("YazmaGecikmesiMs", out o) && o is int) YazmaGecikmesiMs = (int)o;
        if (d.TryGetValue("SagTikAcik", out o) && o is bool) SagTikAcik = (bool)o;
        if (d.TryGetValue("KisayolTusuAcik", out o) && o is bool) KisayolTusuAcik = (bool)o;
        if (d.TryGetValue("GelenKlasoruIzle", out o) && o is bool) GelenKlasoruIzle = (bool)o;
        if (d.TryGetValue("TaramalarKisayoluSurumu", out o) && o is int) TaramalarKisayoluSurumu = (int)o;
        if (d.TryGetValue("YazmaAcik", out o) && o is bool) YazmaAcik = (bool)o;
        // Unlike the typed fields, a present key always overwrites: null, an empty string or a
        // non-string value all store null.
        if (d.TryGetValue("KopyaYazici", out o))
        {
            string
                y = o as string;
            KopyaYazici = string.IsNullOrEmpty(y) ? null : y;
        }
        if (d.TryGetValue("KopyaSessiz", out o) && o is bool) KopyaSessiz = (bool)o;
        if (d.TryGetValue("BelgeTarayiciKimligi", out o))
        {
            string
                bt = o as string;
            BelgeTarayiciKimligi = string.IsNullOrEmpty(bt) ? null : bt;
        }
        if (d.TryGetValue("BelgeTarayiciAdi", out o))
        {
            string
                ba = o as string;
            BelgeTarayiciAdi = string.IsNullOrEmpty(ba) ? null : ba;
        }
        if (d.TryGetValue("PdfCozunurluk", out o) && o is int) PdfCozunurluk = (int)o;
        {
            object[] yerler;
            // Index 0 of the stored array is ignored, and entries past KayitYeriSayisi are
            // dropped. Non-string entries become null slots.
            if (d.TryGetValue("KayitYerleri", out o) && o is object[])
            {
                yerler = (object[])o;
                KayitYerleri = new string[KayitYeriSayisi];
                for (int y = 1; y < KayitYeriSayisi && y < yerler.Length; y++)
                    KayitYerleri[y] = yerler[y] as string;
            }
        }
        if (d.TryGetValue("KayitYeriSecili", out o) && o is int) KayitYeriSecili = (int)o;
        if (d.TryGetValue("KaydedinceAc", out o) && o is bool) KaydedinceAc = (bool)o;
        if (d.TryGetValue("ArkaliOnlu", out o) && o is bool) ArkaliOnlu = (bool)o;
        if (d.TryGetValue("GoruntuleyiciCetvel", out o) && o is bool)
            GoruntuleyiciCetvel = (bool)o;
        if (d.TryGetValue("GoruntuleyiciIkiSayfa", out o) && o is bool)
            GoruntuleyiciIkiSayfa = (bool)o;
        if (d.TryGetValue("GoruntuleyiciKucukResimler", out o) && o is bool)
            GoruntuleyiciKucukResimler = (bool)o;
        if (d.TryGetValue("Tema", out o) && o is string) Tema = (string)o;
            // If GelenBelge is missing or not one of the three accepted values, a true
            // KopyaKendiliginden selects "yazdir". Otherwise the default stays in place.
            string gB = d.TryGetValue("GelenBelge", out o) ? o as string : null;
            if (GelenBelgeGecerli(gB)) GelenBelge = gB;
            else if (d.TryGetValue("KopyaKendiliginden", out o) && o is bool && (bool)o)
                GelenBelge = GelenBelgeYazdir;
        if (d.TryGetValue("BildirimSuresi", out o) && o is string) BildirimSuresi = (string)o;
        if (d.TryGetValue("FormaAraya", out o) && o is string) FormaAraya = (string)o;
        if (d.TryGetValue("FormaSondaki", out o) && o is string) FormaSondaki = (string)o;
            if (d.TryGetValue("SonGuncellemeZamani", out o) && o is string)
                SonGuncellemeZamani = (string)o;
            if (d.TryGetValue("SonGuncellemeEski", out o) && o is string)
                SonGuncellemeEski = (string)o;
            if (d.TryGetValue("SonGuncellemeYeni", out o) && o is string)
                SonGuncellemeYeni = (string)o;
        // Array items that are not JSON objects are skipped. Fields missing from an item stay at
        // the TusCevirme defaults, and TusCevirmeleriniDuzelt later drops items without valid
        // keys.
        if (d.TryGetValue("TusCevirmeleri", out o) && o is object[])
        {
            var
                liste = new List<TusCevirme>();
            foreach (object oge in (object[])o)
            {
                Dictionary<string, object>
                    od = oge as Dictionary<string, object>;
                if (od == null) continue;
                TusCevirme t = new TusCevirme();
                object v;
                if (od.TryGetValue("PencereIcerir", out v)) t.PencereIcerir = v as string;
                if (od.TryGetValue("Kaynak", out v)) t.Kaynak = v as string;
                if (od.TryGetValue("Hedef", out v)) t.Hedef = v as string;
                if (od.TryGetValue("Acik", out v) && v is bool) t.Acik = (bool)v;
                liste.Add(t);
            }
            TusCevirmeleri = liste;
        }
            if (d.TryGetValue("IzinliTuslar", out o) && o is object[])
            {
                var list = new List<string>();
                foreach (object oge in (object[])o)
                {
                    string s = oge as string;
                    if (s != null) list.Add(s);
                }
                IzinliTuslar = list;
            }
        // A present key always replaces the mapping. A value that is not an object yields an empty
        // dictionary, and non-string values inside it are dropped.
        if (d.TryGetValue("ListeYazicilari", out o))
            ListeYazicilari = MetinSozlugu(o);
        if (d.TryGetValue("ListeKlasorleri", out o))
            ListeKlasorleri = MetinSozlugu(o);
        {
            Dictionary<string, double>
                olcekler;
            // Only numeric values are kept: int, long, decimal or double, converted to double.
            // Names that differ only in case overwrite each other in enumeration order.
            if (d.TryGetValue("YaziciOlcekleri", out o)
                && o is Dictionary<string, object>)
            {
                olcekler = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, object> az in (Dictionary<string, object>)o)
                    if (az.Value is int || az.Value is long || az.Value is decimal || az.Value is double)
                        olcekler[az.Key] = Convert.ToDouble(az.Value, CultureInfo.InvariantCulture);
                YaziciOlcekleri = olcekler;
            }
            // If "KayitSaklamaGun" is present but not an int, the legacy key is not consulted and
            // the current value stays.
            if (d.TryGetValue("KayitSaklamaGun", out o))
            {
                if (o is int) SaklamaGun = (int)o;
            }
            else if (d.TryGetValue("SaklamaGun", out o) && o is int)
                SaklamaGun = EskiSaklamaGun((int)o);
            {
                List<HazirYazi> h;
                // Non-object items are skipped, and a non-string Metin becomes null, which
                // BaskiAyarlariniDuzelt later drops.
                if (d.TryGetValue("HazirYazilar", out o) && o is object[])
                {
                    h = new List<HazirYazi>();
                    foreach (object oge in (object[])o)
                    {
                        Dictionary<string, object>
                            od = oge as Dictionary<string, object>;
                        if (od == null) continue;
                        HazirYazi y = new HazirYazi();
                        object v;
                        if (od.TryGetValue("Metin", out v)) y.Metin = v as string;
                        if (od.TryGetValue("Damga", out v) && v is bool) y.Damga = (bool)v;
                        h.Add(y);
                    }
                    HazirYazilar = h;
                }
                    // Reading any file older than version 2, including one with no version, turns
                    // start-with-Windows back on and sets Yukseltildi. AyarSurumu is then raised
                    // so the next Kaydet stores the current version.
                    if (okunanSurum < 2)
                    {
                        WindowsIleBaslat = true;
                        Yukseltildi = true;
                    }
                    AyarSurumu = GuncelAyarSurumu;
        }
        }
        }

        /// <summary>
        /// Set only by Oku during the version upgrade. It is not saved to the file.
        /// </summary>
        internal bool Yukseltildi;

        /// <summary>
        /// Repairs every field with a limited set of valid values. It runs after each load and
        /// before each save, and it is safe to repeat because each step maps a valid value to
        /// itself.
        /// </summary>
        private void Duzelt()
        {
            SunucuAdresi = (SunucuAdresi ?? "").Trim().TrimEnd('/');
            if (SunucuAdresi.Length == 0) SunucuAdresi = VarsayilanSunucu;
            // YazmaGecikmesiMs is clamped to the range 0 to 50. For example, -3 becomes 0 and 75
            // becomes 50.
            if (YazmaGecikmesiMs < 0) YazmaGecikmesiMs = 0;
            if (YazmaGecikmesiMs > 50) YazmaGecikmesiMs = 50;
            int
                p = PdfCozunurluk;
            // Only 0 or one of the listed resolutions is kept. For example, 200 becomes 0.
            if (p != 0 && p != 100 && p != 150 && p != 300 && p != 400 && p != 600 && p != 1200) PdfCozunurluk = 0;
            if (!GelenBelgeGecerli(GelenBelge)) GelenBelge = GelenBelgeBildirim;
            // BildirimSuresiMs returns -1 for any unknown string, including null, so that value is
            // replaced with "kapatana".
            if (BildirimSuresiMs(BildirimSuresi) < 0) BildirimSuresi = BildirimSuresiKapatana;
            if (Tema != TemaAcik && Tema != TemaKoyu) Tema = TemaSistem;
            KayitYerleriniDuzelt();
            TusCevirmeleriniDuzelt();
            BaskiAyarlariniDuzelt();
                // Rebuilds IzinliTuslar from the names that SifreliIleti.Tuslar contains. Null
                // entries and repeats are skipped, and the first-seen order is kept.
                List<string>
                    tuslar = new List<string>();
                if (IzinliTuslar != null)
                foreach (string t in IzinliTuslar)
                        if (t != null && SifreliIleti.Tuslar.Contains(t) && !tuslar.Contains(t))
                            tuslar.Add(t);

            IzinliTuslar = tuslar;
        }

        internal static bool GelenBelgeGecerli(string deger)
        {
            return deger == GelenBelgeBildirim || deger == GelenBelgeAc || deger == GelenBelgeYazdir;
        }

        /// <summary>
        /// A return of 0 means the notice stays until it is closed. A return of -1 marks an unknown
        /// value, which is Duzelt's signal to reset it.
        /// </summary>
        internal static int BildirimSuresiMs(string deger)
        {
            if (deger == BildirimSuresi8) return 8000;
            if (deger == BildirimSuresi30) return 30000;
            if (deger == BildirimSuresiKapatana) return 0;
            return -1;
        }

        /// <summary>
        /// Keeps the first TusCevirmeEnCok valid rules. Rules that are skipped do not count toward
        /// the limit. Kept rules are changed in place: PencereIcerir is trimmed, null becomes "",
        /// and the text is cut to TusCevirmeSozcukEnCok characters.
        /// </summary>
        private void TusCevirmeleriniDuzelt()
        {
            if (TusCevirmeleri == null) TusCevirmeleri = VarsayilanTusCevirmeleri();
            var
                temiz = new List<TusCevirme>();
            foreach (TusCevirme t in TusCevirmeleri)
            {
                if (temiz.Count >= TusCevirmeEnCok) break;
                if (t == null || t.Kaynak == null || t.Hedef == null) continue;
                // Both the source key and the target key must be names that SifreliIleti.Tuslar
                // contains. A rule that fails either check is dropped.
                if (!SifreliIleti.Tuslar.Contains(t.Kaynak) || !SifreliIleti.Tuslar.Contains(t.Hedef)) continue;
                string w = (t.PencereIcerir ?? "").Trim();
                if (w.Length > TusCevirmeSozcukEnCok) w = w.Substring(0, TusCevirmeSozcukEnCok);
                t.PencereIcerir = w;
                temiz.Add(t);
            }
            TusCevirmeleri = temiz;
        }

        /// <summary>
        /// Repairs the per-list dictionaries, the printer scales, the retention days and the ready
        /// texts. Each collection is rebuilt rather than edited in place.
        /// </summary>
        private void BaskiAyarlariniDuzelt()
        {
            ListeYazicilari = ListeSozlugu(ListeYazicilari);
            ListeKlasorleri = ListeSozlugu(ListeKlasorleri);
                {
                    Dictionary<string, double>
                        olcekler = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                    // Keeps scales with a non-empty printer name that lie within OlcekEnAz to
                    // OlcekEnCok. For example, 1.2 is kept, while 0.4 and 2 are dropped.
                    if (YaziciOlcekleri != null)
                        foreach (KeyValuePair<string, double> az in YaziciOlcekleri)
                            if (!string.IsNullOrEmpty(az.Key)
                                && az.Value >= OlcekEnAz && az.Value <= OlcekEnCok)
                                olcekler[az.Key] = az.Value;
                    YaziciOlcekleri = olcekler;
                }
            // Array.IndexOf checks that SaklamaGun is exactly one of the listed options. Any other
            // value, such as 10, becomes VarsayilanSaklamaGun.
            if (Array.IndexOf(SaklamaGunleri, SaklamaGun) < 0) SaklamaGun = VarsayilanSaklamaGun;
            if (HazirYazilar == null) HazirYazilar = VarsayilanHazirYazilar();
            List<HazirYazi>
                temiz = new List<HazirYazi>();
            // Each text is trimmed with Baski.PhpTrim and then needs a Baski.KodNoktasi count from
            // 1 to Baski.YaziUzunlugu and no control characters. At most HazirYaziEnCok texts are
            // kept, and they are copied into new objects.
            foreach (HazirYazi y in HazirYazilar)
            {
                if (temiz.Count >= HazirYaziEnCok) break;
                if (y == null || y.Metin == null) continue;
                string
                    m = Baski.PhpTrim(y.Metin);
                int
                    u = Baski.KodNoktasi(m);
                if (u < 1 || u > Baski.YaziUzunlugu || Baski.DenetimKarakteriVar(m)) continue;
                temiz.Add(new HazirYazi { Metin = m, Damga = y.Damga });
            }
            HazirYazilar = temiz;
        }

        /// <summary>
        /// NumberStyles.None accepts digits only, with no sign or spaces, and zero is rejected.
        /// Keys are rewritten in canonical form, so "007" becomes "7" and a later duplicate such as
        /// "7" overwrites it. Empty values are dropped.
        /// </summary>
        private static Dictionary<string, string> ListeSozlugu(Dictionary<string, string> d)
        {
            Dictionary<string, string> temiz = new Dictionary<string, string>();
            if (d == null) return temiz;
            foreach (KeyValuePair<string, string> c in d)
            {
                long a;
                if (!string.IsNullOrEmpty(c.Value)
                    && long.TryParse(c.Key,
                        NumberStyles.None, CultureInfo.InvariantCulture, out a)
                    && a > 0)
                    temiz[a.ToString(CultureInfo.InvariantCulture)] = c.Value;
            }
            return temiz;
        }

        /// <summary>
        /// Keeps string values only. Input that is not a JSON object gives an empty dictionary
        /// rather than null.
        /// </summary>
        private static Dictionary<string, string> MetinSozlugu(object o)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            Dictionary<string, object>
                ham = o as Dictionary<string, object>;
            if (ham == null) return d;
            foreach (KeyValuePair<string, object> c in ham)
            {
                string
                    m = c.Value as string;
                if (m != null) d[c.Key] = m;
            }
            return d;
        }

        /// <summary>
        /// Converts the ready texts into plain dictionaries so JavaScriptSerializer writes them
        /// with the same "Metin" and "Damga" keys that Oku reads.
        /// </summary>
        private List<Dictionary<string, object>> HazirYazilarSozluk()
        {
            List<Dictionary<string, object>> l = new List<Dictionary<string, object>>();
            foreach (HazirYazi y in HazirYazilar ?? new List<HazirYazi>())
            {
                Dictionary<string, object>
                    b = new Dictionary<string, object>();
                b["Metin"] = y.Metin;
                b["Damga"] = y.Damga;
                l.Add(b);
            }
            return l;
        }

        /// <summary>
        /// Uses the same keys that Oku reads back. A null PencereIcerir is written as "".
        /// </summary>
        private List<Dictionary<string, object>> TusCevirmeleriSozluk()
        {
            List<Dictionary<string, object>> l = new List<Dictionary<string, object>>();
            foreach (TusCevirme t in TusCevirmeleri ?? new List<TusCevirme>())
            {
                Dictionary<string, object>
                    b = new Dictionary<string, object>();
                b["PencereIcerir"] = t.PencereIcerir ?? "";
                b["Kaynak"] = t.Kaynak;
                b["Hedef"] = t.Hedef;
                b["Acik"] = t.Acik;
                l.Add(b);
            }
            return l;
        }

        /// <summary>
        /// Example: "C:\App\app.exe" becomes "\"C:\App\app.exe\" --tepsi", so a path containing
        /// spaces stays a single argument.
        /// </summary>
        internal static string CalistirKomutu(string exe) { return "\"" + exe + "\" --tepsi"; }

        /// <summary>
        /// Falls back to the process main module when there is no entry assembly or its Location is
        /// empty.
        /// </summary>
        internal static string ProgramYolu()
        {
            var asm = Assembly.GetEntryAssembly();
            if (asm != null && !string.IsNullOrEmpty(asm.Location)) return asm.Location;
            return Process.GetCurrentProcess().MainModule.FileName;
        }

        /// <summary>
        /// Stages the bytes in a ".yeni" file beside the target and then swaps it in. An existing
        /// leftover ".yeni" file is overwritten first.
        /// </summary>
        private static void AtomikYaz(string yol, byte[] veri)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(yol));
            string
                gecici = yol + ".yeni";
            File.WriteAllBytes(gecici, veri);
            // File.Replace needs an existing target, so the first write moves the staged file into
            // place instead.
            if (!File.Exists(yol)) { File.Move(gecici, yol); return; }
            // If the replace fails with one of these three exceptions, the file is copied over the
            // target and the staged file is deleted. Any other exception reaches the caller.
            try { File.Replace(gecici, yol, null); }
            catch (IOException) { File.Copy(gecici, yol, true); File.Delete(gecici); }
            catch (UnauthorizedAccessException) { File.Copy(gecici, yol, true); File.Delete(gecici); }
            catch (PlatformNotSupportedException) { File.Copy(gecici, yol, true); File.Delete(gecici); }
        }

        /// <summary>
        /// Returns null when the file is missing, cannot be decrypted for this user with this
        /// entropy, or is not a JSON object. Any other failure while reading also gives null.
        /// </summary>
        internal static Gizli GizliOku()
        {
            lock (dosyaKilidi)
            {
                string yol = Path.Combine(Klasor, GizliDosyasi);
                if (!File.Exists(yol)) return null;
                try
                {
                    byte[] kapali = File.ReadAllBytes(yol);
                    byte[] acik;
                    // DataProtectionScope.CurrentUser ties decryption to the current Windows user.
                    // A CryptographicException here means the data cannot be opened, and the
                    // caller receives null.
                    try { acik = ProtectedData.Unprotect(kapali, Entropi, DataProtectionScope.CurrentUser); }
                    catch (CryptographicException) { return null; }
                    string metin;
                    // The decrypted byte buffer is zeroed once it has been decoded, even if
                    // decoding throws. The decoded string itself remains in memory.
                    try { metin = Encoding.UTF8.GetString(acik); }
                    finally { Array.Clear(acik, 0, acik.Length); }
                    var d = new JavaScriptSerializer().DeserializeObject(metin)
                        as Dictionary<string, object>;
                    if (d == null) return null;
                    Gizli g = new Gizli();
                    object o;
                    if (d.TryGetValue("cerezler", out o) && o is Dictionary<string, object>)
                        foreach (KeyValuePair<string, object> c
                                 in (Dictionary<string, object>)o)
                        {
                            string s = c.Value as string;
                            if (s != null) g.Cerezler[c.Key] = s;
                        }
                    if (d.TryGetValue("K", out o))
                        g.K = o as string;
                    if (d.TryGetValue("defter", out o))
                        g.Defter = o as string;
                    if (d.TryGetValue("oturum", out o) && o is bool) g.Oturum = (bool)o;
                    // Any numeric JSON type is accepted. A negative value is clamped to 0, and a
                    // value too large for a long becomes 0.
                    if (d.TryGetValue("sonKapanis", out o)
                        && (o is int || o is long || o is decimal || o is double))
                    {
                        try { g.SonKapanisMs = Math.Max(0L, Convert.ToInt64(o)); }
                        catch (Exception) { g.SonKapanisMs = 0; }
                    }
                    // The reason is read only with a positive close time, which matches GizliYaz
                    // writing both keys only in that case.
                    if (g.SonKapanisMs > 0 && d.TryGetValue("sonKapanisNedeni", out o))
                        g.SonKapanisNedeni = o as string;
                    if (d.TryGetValue("eslesikGoruldu", out o) && o is bool) g.EslesikGoruldu = (bool)o;
                    return g;
                }
                catch (Exception) { return null; }
            }
        }

        /// <summary>
        /// The plaintext is serialized and encrypted outside the lock. Only the file write is
        /// serialized against other callers.
        /// </summary>
        internal static void GizliYaz(Gizli g)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            // A format marker "v" is written here, but GizliOku does not read it.
            d["v"] = 1;
            d["cerezler"] = g.Cerezler ?? new Dictionary<string, string>();
            d["K"] = g.K;
            d["defter"] = g.Defter;
            d["oturum"] = g.Oturum;
            if (g.SonKapanisMs > 0)
            {
                d["sonKapanis"] = g.SonKapanisMs;
                d["sonKapanisNedeni"] = g.SonKapanisNedeni;
            }
            if (g.EslesikGoruldu) d["eslesikGoruldu"] = true;
            // MaxJsonLength is raised to int.MaxValue so a large cookie set does not hit the
            // serializer's default length limit.
            byte[] acik = Encoding.UTF8.GetBytes(
                new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(d));
            byte[] kapali;
            // The plaintext buffer is zeroed whether or not encryption succeeds. An encryption
            // exception reaches the caller.
            try { kapali = ProtectedData.Protect(acik, Entropi, DataProtectionScope.CurrentUser); }
            finally { Array.Clear(acik, 0, acik.Length); }
            lock (dosyaKilidi)
                AtomikYaz(Path.Combine(Klasor, GizliDosyasi), kapali);
        }

        /// <summary>
        /// Removes the encrypted file and any leftover ".yeni" staging file, under the same lock as
        /// reads and writes.
        /// </summary>
        internal static void GizliSil()
        {
            lock (dosyaKilidi)
            {
                string yol = Path.Combine(Klasor, GizliDosyasi);
                if (File.Exists(yol)) File.Delete(yol);
                if (File.Exists(yol + ".yeni")) File.Delete(yol + ".yeni");
            }
        }

        /// <summary>
        /// Both constants are used by WindowsIleBaslatUygula under HKEY_CURRENT_USER, so the entry
        /// affects only the current user.
        /// </summary>
        internal const string CalistirAnahtari = @"Software\Microsoft\Windows\CurrentVersion\Run";
        internal const string CalistirDegeri = "SeldeTor";

        private const string AyarDosyasi = "ayarlar.json";
        private const string GizliDosyasi = "gizli.bin";
        /// <summary>
        /// Passed as the extra entropy to both ProtectedData.Protect and Unprotect. A file
        /// encrypted with different entropy fails to decrypt and reads as null.
        /// </summary>
        private static readonly byte[] Entropi = Encoding.ASCII.GetBytes("SeldeTor/gizli.bin/v1");
        /// <summary>
        /// Shared by Kaydet, GizliOku, GizliYaz and GizliSil. Settings saves and encrypted-file
        /// access therefore never overlap within one process.
        /// </summary>
        private static readonly object dosyaKilidi = new object();
    }
}
