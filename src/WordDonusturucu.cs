/*
 * Converts a Word document to PDF through late-bound COM calls on a hidden Word instance. PdfYap
 * records the Word processes already running, runs Donustur on a background STA thread and waits
 * up to ZamanAsimiMs. On timeout it tries to kill the newly started Word process and throws;
 * otherwise it rethrows any error the thread stored. Donustur opens the document, exports it, and
 * in a finally block closes and releases Word through the reflection helpers Oku, Yaz, Cagir and
 * Birak. Failures reach the caller as exceptions that carry the message constants.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace SeldeTor
{
    // Word belgelerini, görünmez bir Word örneğini COM üzerinden sürerek PDF'e çevirir.
    internal static class WordDonusturucu
    {
        public const string ProgId = "Word.Application";
        public const string WordYok = "Microsoft Word bulunamadı.";
        public const string YanitYok = "Word yanıt vermedi.";
        public const string Acilamadi = "Word belgeyi açamadı (şifreli ya da bozuk olabilir).";
        public const string Kaydedilemedi = "Word PDF kaydedemedi.";

        /// <summary>
        /// 180000 ms is three minutes.
        /// </summary>
        public const int ZamanAsimiMs = 180000;

        // Şifreli belgede Word şifre sormasın diye verilen uydurma şifre; açılış hata verir.
        private const string UydurmaSifre = "seldetor-sifre-sorma";

        /// <summary>
        /// Returns true when the Word ProgID is registered; it does not start Word.
        /// </summary>
        internal static bool Var()
        {
            try
            {
                return Type.GetTypeFromProgID(ProgId, false) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Dönüşümü ayrı bir STA iş parçacığında yapar; süre aşılırsa yeni açılan Word kapatılır.
        internal static void PdfYap(string kaynak, string hedef)
        {
            // The worker thread writes this, and it is read only after Join succeeds, so the read
            // follows the write.
            Exception hata = null;
            // Dönüşümden önce çalışan Word süreçleri: bunlara dokunulmaz.
            HashSet<int> onceki = WordSurecleri();
            Thread evre = new Thread(new ThreadStart(delegate
            {
                try
                {
                    Donustur(kaynak, hedef);
                }
                catch (Exception e)
                {
                    hata = e;
                }
            }));
            // Word's COM automation runs on a single-threaded apartment; making the thread
            // background keeps a hung conversion from holding the process open.
            evre.SetApartmentState(ApartmentState.STA);
            evre.IsBackground = true;
            evre.Start();
            if (!evre.Join(ZamanAsimiMs))
            {
                YeniWorduKapat(onceki);
                throw new TimeoutException(YanitYok);
            }
            // Rethrowing here brings the worker's error, usually one of the message constants, to
            // the caller's thread.
            if (hata != null) throw hata;
        }

        private static void Donustur(string kaynak, string hedef)
        {
            Type tip = Type.GetTypeFromProgID(ProgId, false);
            if (tip == null) throw new InvalidOperationException(WordYok);
            object app;
            try
            {
                app = Activator.CreateInstance(tip);
            }
            catch (Exception)
            {
                throw new InvalidOperationException(WordYok);
            }
            object doc = null;
            try
            {
                Yaz(app, "Visible", false);
                // Setting DisplayAlerts to 0 turns off Word's alert dialogs, which would otherwise
                // block the hidden instance.
                Yaz(app, "DisplayAlerts", 0);
                object belgeler = Oku(app, "Documents");
                object yok = Type.Missing;
                try
                {
                    // Positional Open arguments: no conversion prompt, read-only, not added to
                    // recent files, the dummy password for both document and template, no revert,
                    // Type.Missing for the write passwords, format and encoding, and not visible.
                    doc = Cagir(belgeler, "Open",
                        kaynak, false, true, false,
                        UydurmaSifre, UydurmaSifre,
                        false, yok, yok, yok, yok, false);
                }
                catch (Exception)
                {
                    throw new InvalidOperationException(Acilamadi);
                }
                finally
                {
                    // The Documents collection is released whether or not Open succeeded.
                    Birak(belgeler);
                }

                if (doc == null) throw new InvalidOperationException(Acilamadi);

                try
                {
                    // ExportAsFixedFormat(dosya, 17): 17 = PDF.
                    Cagir(doc, "ExportAsFixedFormat", hedef, 17, false);
                }
                catch (Exception)
                {
                    throw new InvalidOperationException(Kaydedilemedi);
                }
            }
            finally
            {
                if (doc != null)
                {
                    // Close(0) and Quit(0) discard changes; their errors are swallowed so the
                    // release still runs and the exception already in flight is not replaced.
                    try { Cagir(doc, "Close", 0); } catch (Exception) { }
                    Birak(doc);
                }
                try { Cagir(app, "Quit", 0); } catch (Exception) { }
                Birak(app);
            }
        }

        private static object Oku(object o, string ad)
        {
            return o.GetType().InvokeMember(ad, BindingFlags.GetProperty, null, o, null);
        }

        private static void Yaz(object o, string ad, object deger)
        {
            o.GetType().InvokeMember(ad, BindingFlags.SetProperty, null, o, new object[] { deger });
        }

        // Geç bağlı çağrı; Word'ün attığı asıl hatayı dışarı verir.
        private static object Cagir(object o, string ad, params object[] argumanlar)
        {
            try
            {
                return o.GetType().InvokeMember(ad, BindingFlags.InvokeMethod, null, o,
                    argumanlar);
            }
            catch (TargetInvocationException e)
            {
                // Reflection wraps the COM error in a TargetInvocationException, and unwrapping it
                // gives callers Word's own exception.
                throw e.InnerException ?? e;
            }
        }

        private static void Birak(object o)
        {
            try
            {
                if (o != null && Marshal.IsComObject(o))
                {
                    // FinalReleaseComObject drops all of the wrapper's reference counts at once.
                    Marshal.FinalReleaseComObject(o);
                }
            }
            catch (Exception)
            {
            }
        }

        private static HashSet<int> WordSurecleri()
        {
            HashSet<int> kumesi = new HashSet<int>();
            try
            {
                // Only the process ids are kept and each Process object is disposed at once; any
                // error yields an empty or partial set.
                Process[] surecler = Process.GetProcessesByName("WINWORD");
                foreach (Process p in surecler)
                {
                    kumesi.Add(p.Id);
                    p.Dispose();
                }
            }
            catch (Exception)
            {
            }
            return kumesi;
        }

        // Yanıt vermeyen Word'ü kapatır: yalnız dönüşümden sonra açılmış tek bir Word süreci varsa.
        private static void YeniWorduKapat(HashSet<int> onceki)
        {
            try
            {
                List<Process> yeni = new List<Process>();
                Process[] surecler = Process.GetProcessesByName("WINWORD");
                foreach (Process p in surecler)
                {
                    if (onceki.Contains(p.Id)) { p.Dispose(); continue; }
                    yeni.Add(p);
                }
                // For example, ids {100} before and {100, 230} now: only 230 is new, so it is
                // killed; with {230, 240} now, nothing is killed.
                if (yeni.Count == 1)
                {
                    try { yeni[0].Kill(); } catch (Exception) { }
                }
                // Every new Process object is disposed whether or not it was killed; the ones that
                // were already running were disposed in the loop.
                foreach (Process p in yeni) p.Dispose();
            }
            catch (Exception)
            {
            }
        }
    }
}
