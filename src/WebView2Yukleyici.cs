/*
 * Lets the program load the WebView2 Core assembly from copies it carries as embedded resources.
 * Kur hooks an AssemblyResolve handler once. When the runtime cannot find the Core assembly, the
 * handler calls Klasor, which writes the core DLL and the architecture-specific loader into a
 * per-version, per-architecture folder under local application data and caches the result. A lock
 * shared by Kur and Klasor limits each one-time step to a single run.
 */
using System;
using System.Reflection;
using System.IO;

namespace SeldeTor
{
    // WebView2 SDK'sı (core + loader) exe'ye gömülü kaynak olarak taşınıyor; çalışma anında
    // yerel uygulama verisi altındaki bir klasöre açılır ve oradan yüklenir.
    internal static class WebView2Yukleyici
    {
        public const string Surum = "1.0.4258.31";

        private const string CoreAdi = "Microsoft.Web.WebView2.Core";

        /// <summary>
        /// kuruldu guards the handler registration; denendi and klasor cache the single extraction
        /// attempt and are read and written only under kilit.
        /// </summary>
        private static bool kuruldu;
        private static bool denendi;
        private static string klasor;

        public static void Kur()
        {
            lock (kilit)
            {
                if (kuruldu) return;
                // The flag is set inside the lock so concurrent callers subscribe the handler only
                // once; the subscription itself happens outside the lock.
                kuruldu = true;
            }
            AppDomain.CurrentDomain.AssemblyResolve += Coz;
        }

        // Yalnızca WebView2 Core isteniyorsa devreye girer; başka tüm yüklemelerin önüne geçmez.
        private static Assembly Coz(object kaynak, ResolveEventArgs e)
        {
            string ad = e.Name ?? "";
            // A full name looks like "Name, Version=..., Culture=...", and the text before the
            // first comma is the simple name compared here.
            int vir = ad.IndexOf(',');
            string dosyaAdi = vir >= 0 ? ad.Substring(0, vir) : ad;
            if (!string.Equals(dosyaAdi, CoreAdi, StringComparison.OrdinalIgnoreCase)) return null;

            string dir = Klasor();
            if (dir == null) return null;
            try
            {
                return Assembly.LoadFrom(Path.Combine(dir, "Microsoft.Web.WebView2.Core.dll"));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Maps PROCESSOR_ARCHITECTURE to the folder and resource suffix; any other value, or an
        /// unset variable, returns null, which makes Klasor give up.
        /// </summary>
        public static string Mimari()
        {
            string pa = (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "")
                .ToUpperInvariant();
            if (pa == "AMD64") return "x64";
            if (pa == "X86") return "x86";
            if (pa == "ARM64") return "arm64";
            return null;
        }

        // Dosyaları bir kez açar; sonuç (başarısızlıkta null) sonraki çağrılarda aynen döner.
        public static string Klasor()
        {
            lock (kilit)
            {
                if (denendi) return klasor;
                denendi = true;
                try
                {
                    string mimari = Mimari();
                    if (mimari == null) return null;
                    string temel = Path.Combine(Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SeldeTor"), "webview2");
                    // The path ends in SeldeTor\webview2\Surum\mimari, so each version and
                    // architecture keeps separate files.
                    string hedef = Path.Combine(temel, Path.Combine(Surum, mimari));
                    Directory.CreateDirectory(hedef);

                    Cikar("wv2.core.dll", Path.Combine(hedef, "Microsoft.Web.WebView2.Core.dll"));
                    Cikar("wv2.loader." + mimari + ".dll", Path.Combine(hedef, "WebView2Loader.dll"));

                    klasor = hedef;
                }
                catch (Exception)
                {
                    // Any failure during extraction is cached as null, so later calls return null
                    // without retrying.
                    klasor = null;
                }
                return klasor;
            }
        }

        private static void Cikar(string kaynak, string hedef)
        {
            using (Stream s = typeof(WebView2Yukleyici).Assembly.GetManifestResourceStream(kaynak))
            {
                if (s == null) throw new FileNotFoundException(kaynak);
                // Aynı boyutta zaten duruyorsa dokunma: başka bir SeldeTor süreci o dosyayı o an
                // kullanıyor olabilir, üzerine yazmak onu patlatır.
                if (File.Exists(hedef) && new FileInfo(hedef).Length == s.Length) return;

                // Önce geçici dosya, sonra taşıma.
                string gecici = hedef + ".yeni";
                // File.Create truncates any .yeni file left behind by an interrupted earlier run.
                using (FileStream o = File.Create(gecici))
                    s.CopyTo(o);
                if (File.Exists(hedef)) File.Delete(hedef);
                File.Move(gecici, hedef);
            }
        }

        /// <summary>
        /// Shared by Kur and Klasor; static field initialisers run before any static method, so the
        /// lock exists before its first use.
        /// </summary>
        private static readonly object kilit = new object();
    }
}
