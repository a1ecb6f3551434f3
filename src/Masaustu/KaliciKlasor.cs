/*
 * Copies the running EXE into a per-user permanent folder and repoints what launches it to that
 * copy. Tasi drives the flow: it copies the file with Kopyala, writes the startup command through
 * an ICalistirKaydi such as HkcuCalistir, then calls KisayoluYenile on both desktop shortcuts.
 * Shortcuts are read and written through a COM object used as IShellLinkW in KisayolOku and
 * KisayolYaz. UzunYol normalises paths so AyniYol can match them despite case, trailing separators
 * and short 8.3 names. KisayolArgumani and ArgumanTirnakla build the command-line text stored in
 * shortcuts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace SeldeTor
{
    /// <summary>
    /// Writes the startup command as the string value SeldeTor under the current user's Run key.
    /// CreateSubKey opens the key or creates it, and a repeated call overwrites the same value
    /// rather than adding another.
    /// </summary>
    internal sealed class HkcuCalistir : ICalistirKaydi
    {
        public void Yaz(string komut)
        {
            using (Microsoft.Win32.RegistryKey anahtar = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                if (anahtar != null)
                {
                    anahtar.SetValue("SeldeTor", komut, Microsoft.Win32.RegistryValueKind.String);
                }
            }
        }
    }

    /// <summary>Bir kısayol dosyasının (.lnk) okunan ya da yazılan alanları.</summary>
    internal sealed class KisayolBilgisi
    {
        /// <summary>
        /// Target path. KisayolOku fills it from GetPath, and KisayoluYenile compares it with the
        /// old EXE.
        /// </summary>
        public string Hedef;
        public string Argumanlar;
        public string CalismaKlasoru;
        public string Simge;
        /// <summary>
        /// Icon index inside Simge. The writers in this class set it to 0 whenever they choose the
        /// icon themselves.
        /// </summary>
        public int SimgeSira;
        public string Aciklama;
    }

    /// <summary>Kalıcı klasöre taşımanın sonucu.</summary>
    internal sealed class TasimaSonucu
    {
        /// <summary>
        /// Long-form path of SeldeTor.exe in the permanent folder. It is filled even when nothing
        /// is copied.
        /// </summary>
        public string YeniExe;
        /// <summary>Çalışan EXE kalıcı klasöre kopyalandı.</summary>
        public bool Kopyalandi;
        /// <summary>
        /// True only when the startup entry was written, which needs both windowsIleBaslat and a
        /// non-null ICalistirKaydi.
        /// </summary>
        public bool CalistirGuncellendi;
        /// <summary>
        /// Holds the outcome for the main desktop shortcut only; the Taramalar shortcut's result is
        /// not recorded.
        /// </summary>
        public bool KisayolGuncellendi;
    }

    /// <summary>
    /// Kalıcı klasör: çalışan EXE'nin oraya kopyalanması, başlangıç kaydının ve kısayolların kalıcı EXE'ye çevrilmesi.
    /// </summary>
    internal static class KaliciKlasor
    {
        public const string ExeAdi = "SeldeTor.exe";
        /// <summary>Masaüstü kısayolunun adı.</summary>
        public const string KisayolAdi = "SeldeTor.lnk";
        public const string Aciklama = "SeldeTor";
        /// <summary>Taramalar kısayolunun adı.</summary>
        public const string TaramalarKisayolAdi = "SeldeTor Taramalar.lnk";
        public const string TaramalarAciklama = "Taramaları aç";

        /// <summary>
        /// Flag passed to IShellLinkW.GetPath when KisayolOku reads the stored target.
        /// </summary>
        private const int SlgpHamYol = 4;

        /// <summary>Kısa (8.3) yolu uzun biçime çevirir.</summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetLongPathName")]
        private static extern int GetLongPathName(
            string kisaYol,
            StringBuilder uzunYol,
            int boyut);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHGetKnownFolderPath")]
        private static extern int SHGetKnownFolderPath(
            [MarshalAs(UnmanagedType.LPStruct)] Guid kimlik,
            uint bayrak,
            IntPtr jeton,
            out IntPtr yol);

        /// <summary>
        /// Known-folder id that IndirilenlerKlasoru passes to SHGetKnownFolderPath.
        /// </summary>
        private static readonly Guid FolderIdIndirilenler = new Guid("374DE290-123F-4565-9164-39C4925E467B");

        /// <summary>Önerilen kalıcı klasör: LocalApplicationData\Programs\SeldeTor.</summary>
        internal static string VarsayilanKlasor()
        {
            return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"), Aciklama);
        }

        internal static string MasaustuKlasoru()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }

        internal static string KaliciExe(string kaliciKlasor)
        {
            return Path.Combine(kaliciKlasor, ExeAdi);
        }

        /// <summary>Çalışan EXE kalıcı klasördeki EXE mi.</summary>
        internal static bool KalicidaMi(string exe, string kaliciKlasor)
        {
            // Both sides go through UzunYol, so a short-name or differently cased spelling of the
            // same file still matches.
            return AyniYol(exe, KaliciExe(kaliciKlasor));
        }

        /// <summary>
        /// Kısayol hedefi: kalıcı klasörde SeldeTor.exe varsa onun yolu, yoksa çalışan EXE. Yol uzun biçimdedir.
        /// </summary>
        internal static string KisayolHedefi(string calisanExe, string kaliciKlasor)
        {
            string kalici = KaliciExe(kaliciKlasor);
            // When the permanent copy exists, the shortcut points there even if another EXE is
            // running, so shortcuts made before and after Tasi end at the same file.
            return UzunYol(File.Exists(kalici) ? kalici : calisanExe);
        }

        /// <summary>
        /// Kısayolun Arguments alanı: sunucu gömülü sunucudan farklıysa "--sunucu ..." verilir, değilse boş kalır.
        /// </summary>
        internal static string KisayolArgumani(string sunucu, string gomuluSunucu)
        {
            // Spaces and trailing slashes are trimmed first, so a server written with a trailing
            // slash counts as equal to the embedded one and no redundant argument is stored. A
            // null or empty server also gives an empty string.
            string a = (sunucu ?? "").Trim().TrimEnd('/');
            string b = (gomuluSunucu ?? "").Trim().TrimEnd('/');
            if (a.Length == 0 || a == b)
            {
                return "";
            }
            return "--sunucu " + ArgumanTirnakla(a);
        }

        /// <summary>Argümanı CommandLineToArgvW'nin doğru bölebileceği biçimde tırnaklar.</summary>
        internal static string ArgumanTirnakla(string a)
        {
            if (a == null)
            {
                a = "";
            }
            // Non-empty text without a space, tab or quote is returned unchanged. An empty string
            // falls through and becomes a pair of quotes, so it still counts as one argument.
            if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
            {
                return a;
            }
            StringBuilder sb = new StringBuilder("\"");
            // Counts backslashes not yet written, because their meaning depends on the character
            // that follows them.
            int ters = 0;
            foreach (char c in a)
            {
                if (c == '\\')
                {
                    ters++;
                }
                else if (c == '"')
                {
                    // Backslashes before a quote are doubled, and one more backslash escapes the
                    // quote itself. For example, a"b becomes "a\"b".
                    sb.Append('\\', (ters * 2) + 1);
                    sb.Append('"');
                    ters = 0;
                }
                else
                {
                    // Backslashes that are not followed by a quote are literal and are written
                    // unchanged.
                    sb.Append('\\', ters);
                    ters = 0;
                    sb.Append(c);
                }
            }
            // Trailing backslashes are doubled so they do not escape the closing quote. For
            // example, C:\a b\ becomes "C:\a b\\".
            sb.Append('\\', ters * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>Argüman dizisini tırnaklayarak tek satıra çevirir.</summary>
        internal static string ArgumanlariBirlestir(IEnumerable<string> argumanlar)
        {
            StringBuilder sb = new StringBuilder();
            if (argumanlar == null)
            {
                return "";
            }
            // Each argument is quoted on its own and joined with single spaces. A null element
            // becomes a pair of quotes.
            foreach (string a in argumanlar)
            {
                if (sb.Length > 0)
                {
                    sb.Append(' ');
                }
                sb.Append(ArgumanTirnakla(a));
            }
            return sb.ToString();
        }

        /// <summary>Masaüstündeki SeldeTor kısayolunu verilen EXE'ye yazar.</summary>
        internal static string MasaustuKisayoluOlustur(string masaustu, string hedefExe, string sunucu, string gomuluSunucu)
        {
            string lnk = Path.Combine(masaustu, KisayolAdi);
            KisayolBilgisi b = new KisayolBilgisi();
            // Target, working folder and icon all derive from the long-form target, so the
            // shortcut opens in the EXE's own folder and shows its first icon.
            b.Hedef = UzunYol(hedefExe);
            b.Argumanlar = KisayolArgumani(sunucu, gomuluSunucu);
            b.CalismaKlasoru = Path.GetDirectoryName(b.Hedef);
            b.Simge = b.Hedef;
            b.SimgeSira = 0;
            b.Aciklama = Aciklama;
            KisayolYaz(lnk, b);
            return lnk;
        }

        /// <summary>
        /// "SeldeTor Taramalar.lnk": argümanı --taramalar; simge dosyası varsa onun simgesi, yoksa EXE simgesi.
        /// </summary>
        internal static string TaramalarKisayoluOlustur(string klasor, string hedefExe, string sunucu, string gomuluSunucu, string simgeYolu)
        {
            string lnk = Path.Combine(klasor, TaramalarKisayolAdi);
            KisayolBilgisi b = new KisayolBilgisi();
            b.Hedef = UzunYol(hedefExe);
            string s = KisayolArgumani(sunucu, gomuluSunucu);
            // --taramalar always comes after any --sunucu part, so the shortcut works with or
            // without a server argument.
            b.Argumanlar = (s.Length > 0 ? s + " " : "") + "--taramalar";
            b.CalismaKlasoru = Path.GetDirectoryName(b.Hedef);
            // The separate icon file is used only if it exists now; otherwise the EXE icon at
            // index 0 is used.
            bool iconVar = !string.IsNullOrEmpty(simgeYolu) && File.Exists(simgeYolu);
            b.Simge = iconVar ? simgeYolu : b.Hedef;
            b.SimgeSira = 0;
            b.Aciklama = TaramalarAciklama;
            KisayolYaz(lnk, b);
            return lnk;
        }

        /// <summary>Kısayolun hedefi eski EXE ise yeni EXE'ye çevirir; başka bir programı gösteriyorsa dokunulmaz, ayrı bir .ico simgesi korunur. false = dokunulmadı/yok/okunamadı.</summary>
        internal static bool KisayoluYenile(string lnk, string eskiExe, string yeniExe)
        {
            if (!File.Exists(lnk))
            {
                return false;
            }
            try
            {
                KisayolBilgisi b = KisayolOku(lnk);
                // A shortcut without a target, or one pointing at another program, is left as is.
                // Only shortcuts for the old EXE are redirected.
                if (string.IsNullOrEmpty(b.Hedef) || !AyniYol(b.Hedef, eskiExe))
                {
                    return false;
                }
                // An icon counts as user-chosen only when it differs from the target and is an
                // .ico file. An icon taken from the EXE itself, or from any non-.ico file, is
                // reset to the new EXE at index 0.
                bool simgeElle = !string.IsNullOrEmpty(b.Simge) && !AyniYol(b.Simge, b.Hedef)
                    && b.Simge.EndsWith(".ico", StringComparison.OrdinalIgnoreCase);
                b.Hedef = UzunYol(yeniExe);
                b.CalismaKlasoru = Path.GetDirectoryName(b.Hedef);
                if (!simgeElle)
                {
                    b.Simge = b.Hedef;
                    b.SimgeSira = 0;
                }
                // Arguments and description read from the existing shortcut are written back
                // unchanged, so a --sunucu or --taramalar argument survives the move.
                KisayolYaz(lnk, b);
                return true;
            }
            catch (Exception)
            {
                // Any failure while reading or saving is reported as false instead of thrown, so
                // Tasi carries on with its remaining steps.
                return false;
            }
        }

        /// <summary>Kısayol dosyasını (.lnk) yazar; klasörü yoksa oluşturur.</summary>
        internal static void KisayolYaz(string lnk, KisayolBilgisi b)
        {
            // The object is used through IShellLinkW and released in finally, even when a setter
            // or Save throws.
            IShellLinkW link = (IShellLinkW)new ShellLinkNesnesi();
            try
            {
                link.SetPath(b.Hedef);
                link.SetArguments(b.Argumanlar ?? "");
                link.SetWorkingDirectory(b.CalismaKlasoru ?? "");
                // A null Simge falls back to the target path.
                link.SetIconLocation(b.Simge ?? b.Hedef, b.SimgeSira);
                link.SetDescription(b.Aciklama ?? "");
                // The folder is created first so saving into a missing folder cannot fail.
                // GetFullPath lets a relative lnk still yield a folder name.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(lnk)));
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(lnk, true);
            }
            finally
            {
                Marshal.FinalReleaseComObject(link);
            }
        }

        /// <summary>
        /// Loads the .lnk through IPersistFile, then reads each field into a new 1024-character
        /// buffer whose capacity is passed as the size.
        /// </summary>
        internal static KisayolBilgisi KisayolOku(string lnk)
        {
            IShellLinkW link = (IShellLinkW)new ShellLinkNesnesi();
            try
            {
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Load(lnk, 0);
                KisayolBilgisi b = new KisayolBilgisi();
                StringBuilder sb = new StringBuilder(1024);
                link.GetPath(sb, sb.Capacity, IntPtr.Zero, SlgpHamYol);
                b.Hedef = sb.ToString();
                sb = new StringBuilder(1024);
                link.GetArguments(sb, sb.Capacity);
                b.Argumanlar = sb.ToString();
                sb = new StringBuilder(1024);
                link.GetWorkingDirectory(sb, sb.Capacity);
                b.CalismaKlasoru = sb.ToString();
                sb = new StringBuilder(1024);
                int sira;
                link.GetIconLocation(sb, sb.Capacity, out sira);
                b.Simge = sb.ToString();
                b.SimgeSira = sira;
                sb = new StringBuilder(1024);
                link.GetDescription(sb, sb.Capacity);
                b.Aciklama = sb.ToString();
                return b;
            }
            finally
            {
                Marshal.FinalReleaseComObject(link);
            }
        }

        /// <summary>Yolu uzun biçime çevirir; çözülemezse tam yolu, o da alınamazsa ham yolu geri verir.</summary>
        internal static string UzunYol(string yol)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(yol))
            {
                return yol;
            }
            string tam;
            try
            {
                // GetFullPath resolves relative paths against the current directory. An invalid
                // path returns the input as given.
                tam = Path.GetFullPath(yol);
            }
            catch (Exception)
            {
                return yol;
            }
            // Uzat succeeds only for paths that exist on disk.
            string uzun = Uzat(tam);
            if (uzun != null)
            {
                return uzun;
            }
            // Dosya yok: üst klasör çözülebiliyorsa dosya adıyla birleştirilir.
            string klasor = Path.GetDirectoryName(tam);
            if (!string.IsNullOrEmpty(klasor))
            {
                string klasorUzun = Uzat(klasor);
                if (klasorUzun != null)
                {
                    // A missing file inside an existing short-named folder gets the folder
                    // expanded while its own file name is kept.
                    return Path.Combine(klasorUzun, Path.GetFileName(tam));
                }
            }
            return tam;
        }

        private static string Uzat(string yol)
        {
            try
            {
                StringBuilder sb = new StringBuilder(1024);
                // GetLongPathName returns the copied length on success, 0 on failure, and a larger
                // required size when the buffer is too small. Only the first case is accepted.
                int n = GetLongPathName(yol, sb, sb.Capacity);
                if (n > 0 && n < sb.Capacity)
                {
                    return sb.ToString();
                }
            }
            catch (Exception)
            {
                // Yapılamadı — çağıran ham yolu kullanır.
            }
            return null;
        }

        /// <summary>Şu anki kullanıcının İndirilenler klasörü; bulunamazsa null.</summary>
        internal static string IndirilenlerKlasoru()
        {
            IntPtr yol = IntPtr.Zero;
            try
            {
                // A non-zero result or a null pointer means the folder could not be obtained.
                if (SHGetKnownFolderPath(FolderIdIndirilenler, 0, IntPtr.Zero, out yol) != 0 || yol == IntPtr.Zero)
                {
                    return null;
                }
                return Marshal.PtrToStringUni(yol);
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                if (yol != IntPtr.Zero)
                {
                    // The shell allocates the returned string with the COM task allocator, so it
                    // is freed here once copied into a managed string. The finally block covers
                    // the error paths too.
                    Marshal.FreeCoTaskMem(yol);
                }
            }
        }

        internal static bool IndirilenlerdeMi(string exe)
        {
            string klasor = IndirilenlerKlasoru();
            if (klasor == null || string.IsNullOrEmpty(exe))
            {
                return false;
            }
            try
            {
                // Only the EXE's direct folder is compared, so an EXE in a subfolder of that
                // folder gives false.
                return AyniYol(Path.GetDirectoryName(Path.GetFullPath(exe)), klasor);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>İki yol büyük/küçük harf ve uzun/kısa biçim farkı olmaksızın aynı yer mi.</summary>
        internal static bool AyniYol(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
            {
                return false;
            }
            // Trailing separators are removed after expansion, so C:\X and C:\X\ compare equal.
            // The comparison is ordinal and ignores case.
            string sa = UzunYol(a).TrimEnd('\\', '/');
            string sb = UzunYol(b).TrimEnd('\\', '/');
            return string.Equals(sa, sb, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Çalışan EXE'yi kalıcı klasöre kopyalar; zaten oradan çalışıyorsa hiçbir şey yapmaz. Başlangıç kaydını
        /// ve masaüstü kısayollarını yeni EXE'ye çevirir.
        /// </summary>
        internal static TasimaSonucu Tasi(string calisanExe, string kaliciKlasor, string masaustu, ICalistirKaydi calistir, bool windowsIleBaslat)
        {
            TasimaSonucu sonuc = new TasimaSonucu();
            // This is computed before the copy, while the file may not exist, so UzunYol can only
            // expand the folder part.
            sonuc.YeniExe = UzunYol(KaliciExe(kaliciKlasor));
            if (AyniYol(calisanExe, sonuc.YeniExe))
            {
                // Already running from the permanent copy: nothing is copied and all flags stay
                // false.
                return sonuc;
            }
            // Kalıcı klasörde başka bir EXE duruyorsa üzerine yazılır; kopyalama başarısızsa hata yukarı iletilir.
            Kopyala(calisanExe, sonuc.YeniExe);
            // Expanded again now that the file exists, giving the fully resolved name.
            sonuc.YeniExe = UzunYol(sonuc.YeniExe);
            sonuc.Kopyalandi = true;
            if (windowsIleBaslat && calistir != null)
            {
                // Başlangıç kaydı kalıcı EXE'ye yazılır.
                calistir.Yaz(Ayarlar.CalistirKomutu(sonuc.YeniExe));
                sonuc.CalistirGuncellendi = true;
            }
            if (!string.IsNullOrEmpty(masaustu))
            {
                // Both shortcuts are matched against calisanExe, so only shortcuts for the EXE
                // that was just copied are redirected.
                sonuc.KisayolGuncellendi = KisayoluYenile(Path.Combine(masaustu, KisayolAdi), calisanExe, sonuc.YeniExe);
                // Taramalar kısayolu.
                KisayoluYenile(Path.Combine(masaustu, TaramalarKisayolAdi), calisanExe, sonuc.YeniExe);
            }
            return sonuc;
        }

        /// <summary>Önce geçici dosyaya yazar, sonra yer değiştirir; var olan hedef geçici olarak ".eski" adıyla kenara alınır.</summary>
        internal static void Kopyala(string kaynak, string hedef)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(hedef));
            string gecici = hedef + ".yeni";
            // The whole source is read into memory before anything at the target changes, so a
            // read failure leaves the target untouched.
            byte[] ham = File.ReadAllBytes(kaynak);
            try
            {
                if (File.Exists(gecici))
                {
                    // A leftover .yeni file from an earlier failed attempt is removed first.
                    File.Delete(gecici);
                }
                File.WriteAllBytes(gecici, ham);
                if (!File.Exists(hedef))
                {
                    // When there is no existing target, one rename finishes the copy.
                    File.Move(gecici, hedef);
                    return;
                }
                string eski = hedef + ".eski";
                if (File.Exists(eski))
                {
                    File.Delete(eski);
                }
                // The current target is renamed rather than deleted, so it can be restored if the
                // next rename fails.
                File.Move(hedef, eski);
                try
                {
                    File.Move(gecici, hedef);
                }
                catch (Exception)
                {
                    // Yer değiştirme başarısız: eski dosya geri alınır.
                    try
                    {
                        // A failed restore is ignored so that the original exception is the one
                        // rethrown.
                        File.Move(eski, hedef);
                    }
                    catch (Exception)
                    {
                    }
                    throw;
                }
                try
                {
                    // A failed delete leaves the .eski file behind; the next call deletes it
                    // before reusing the name.
                    File.Delete(eski);
                }
                catch (Exception)
                {
                    // Silinemezse dosya kilitlidir; bırakılır.
                }
            }
            catch (Exception)
            {
                // On any failure the temporary .yeni file is removed and the error is rethrown to
                // Tasi's caller.
                try
                {
                    if (File.Exists(gecici))
                    {
                        File.Delete(gecici);
                    }
                }
                catch (Exception)
                {
                }
                throw;
            }
        }
    }
}
