/*
 * Runs the app as a single instance: it reads the command-line flags, then tries to lock one byte
 * of a file in the data folder. A process that cannot take the lock passes its request, or a
 * "goster" marker, into the queue folder and returns. The process holding the lock starts a
 * background thread that waits on a named event, polling once a second, and passes arrivals to the
 * form through BeginInvoke. When the message loop ends, it disposes the engine, then the updater,
 * then the lock.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace SeldeTor
{
    static class Program
    {
        public static Guncelleyici Guncelleyici;
        public static string KurulduEskiExe;
        public static string GuncellendiEskiSurum;
        public static bool KlasorVerildi;

        static string sunucu;

        /// <summary>
        /// Builds the arguments for a relaunch from the current executable path. --tasindi makes
        /// the new process wait up to 15 seconds for the lock while this one exits. The server and
        /// folder are forwarded only if this run received them.
        /// </summary>
        public static string YenidenAcmaArgumanlari()
        {
            string a = "--kuruldu " + KaliciKlasor.ArgumanTirnakla(Application.ExecutablePath) + " --tasindi";
            if (sunucu != null) a += " --sunucu " + KaliciKlasor.ArgumanTirnakla(sunucu);
            if (KlasorVerildi) a += " --klasor " + KaliciKlasor.ArgumanTirnakla(Ayarlar.Klasor);
            return a;
        }

        [STAThread]
        static void Main(string[] args)
        {
            bool tepsi = false, tasindi = false;
            string sayfa = null;
            DisIstek istek = null;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                string sonraki = i + 1 < args.Length ? args[i + 1] : null;
                // This is only used when no fixed flag matches. A value flag given as the last
                // argument (sonraki null) also falls through to this check.
                string komut = DisIstek.ArgumanKomutu(a);
                if (a == "--tepsi") tepsi = true;
                else if (a == "--tasindi") tasindi = true;
                else if (a == "--sunucu" && sonraki != null) { sunucu = sonraki.Trim().TrimEnd('/'); i++; }
                else if (a == "--guncellendi" && sonraki != null) { GuncellendiEskiSurum = sonraki; i++; }
                else if (a == "--kuruldu" && sonraki != null) { KurulduEskiExe = sonraki; i++; }
                else if (a == "--klasor" && sonraki != null) { Ayarlar.Klasor = Path.GetFullPath(sonraki); KlasorVerildi = true; i++; }
                else if (a == "--sayfa" && sonraki != null) { sayfa = sonraki; i++; }
                else if (komut != null)
                {
                    // Consecutive arguments with the same command add to one request, so "X a X b"
                    // gives one request with files a and b. A different command replaces the
                    // request, so only the last group survives.
                    if (istek == null || istek.Komut != komut) istek = new DisIstek(komut);
                    if (DisIstek.DosyaliMi(komut) && sonraki != null) { istek.Dosyalar.Add(Path.GetFullPath(sonraki)); i++; }
                }
            }
            if (istek != null && !istek.Gecerli) istek = null;
            Directory.CreateDirectory(Ayarlar.Klasor);

            // A relaunched process may start while the old one still holds the lock, so it retries
            // for up to 15 s; otherwise there is a single attempt.
            FileStream kilit = Kilitle(tasindi ? 15000 : 0);
            if (kilit == null)
            {
                if (istek != null) DisIstek.Gonder(Ayarlar.Klasor, istek);
                else
                {
                    // The marker file lets the running instance notice this launch through its
                    // one-second polling even if the event cannot be opened.
                    File.WriteAllText(Path.Combine(Directory.CreateDirectory(DisIstek.SiraKlasoru(Ayarlar.Klasor)).FullName, "goster"), "");
                    OlayKur(false);
                }
                return;
            }
            // The lock holder queues its own request like any other, so the listener thread
            // handles it on its first pass.
            if (istek != null) DisIstek.Yaz(Ayarlar.Klasor, istek, DateTime.UtcNow);

            WebView2Yukleyici.Kur();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

            Ayarlar ayarlar = Ayarlar.Yukle();
            if (sunucu != null) ayarlar.SunucuAdresi = sunucu;
            Tasarim.TemaSec(ayarlar.Tema);
            Yazici yazici = new Yazici(ayarlar);
            yazici.Kuru = sayfa != null && sayfa.StartsWith("onizleme", StringComparison.Ordinal);
            Motor motor = new Motor(ayarlar, yazici);
            // The updater is created only when no explicit folder was given.
            if (!KlasorVerildi)
            {
                Guncelleyici = new Guncelleyici(() => ayarlar.SunucuAdresi, motor.Surum, Application.ExecutablePath, delegate { });
                Guncelleyici.KapanmaGerekli += delegate { Application.Exit(); };
                Guncelleyici.Baslat();
            }
            AnaForm ana = new AnaForm(ayarlar, motor, yazici, tepsi);
            EventWaitHandle olay = OlayKur(true);
            string sira = DisIstek.SiraKlasoru(Ayarlar.Klasor);
            Thread dinle = new Thread(delegate()
            {
                while (!ana.IsDisposed)
                {
                    // If the event could not be created, the thread sleeps instead, so the loop
                    // still polls every second.
                    bool geldi = olay != null && olay.WaitOne(1000);
                    if (olay == null) Thread.Sleep(1000);
                    string goster = Path.Combine(sira, "goster");
                    if (File.Exists(goster))
                    {
                        // Deleting the marker counts as a signal; if the delete fails, the marker
                        // stays for the next pass.
                        try { File.Delete(goster); geldi = true; }
                        catch (IOException) { }
                    }
                    // Queued request files take precedence. If any exist, DisIstekGeldi runs even
                    // when only the event fired; otherwise BaskaOrnekGeldi runs.
                    bool sirada = Directory.Exists(sira) && Directory.GetFiles(sira, "*" + DisIstek.Uzanti).Length > 0;
                    if (!geldi && !sirada) continue;
                    try
                    {
                        // BeginInvoke throws when the form's handle is missing or destroyed; the
                        // loop ends once the form is disposed.
                        ana.BeginInvoke((Action)delegate
                        {
                            if (sirada) ana.DisIstekGeldi();
                            else ana.BaskaOrnekGeldi();
                        });
                    }
                    catch (InvalidOperationException) { }
                }
            });
            dinle.IsBackground = true;
            dinle.Start();
            if (sayfa != null) ana.GelistirmeSayfasi(sayfa);
            motor.Baslat();
            // Show followed by Hide creates the window handle, so BeginInvoke works while the form
            // is hidden. The loop runs without a main form, and closing the form ends it.
            if (tepsi)
            {
                ana.FormClosed += delegate { Application.ExitThread(); };
                ana.Show();
                ana.Hide();
                Application.Run();
            }
            else Application.Run(ana);
            motor.Dispose();
            if (Guncelleyici != null) Guncelleyici.Dispose();
            kilit.Dispose();
        }

        /// <summary>
        /// FileShare.ReadWrite lets every instance open the file, so only Lock decides ownership.
        /// With a zero wait the deadline has already passed and one failure returns null. The
        /// returned stream must stay open to keep the lock.
        /// </summary>
        static FileStream Kilitle(int beklemeMs)
        {
            DateTime son = DateTime.UtcNow.AddMilliseconds(beklemeMs);
            while (true)
            {
                FileStream f = null;
                try
                {
                    f = new FileStream(Path.Combine(Ayarlar.Klasor, "calisiyor.kilit"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                    f.Lock(0, 1);
                    return f;
                }
                catch (IOException)
                {
                    if (f != null) f.Dispose();
                    if (DateTime.UtcNow >= son) return null;
                    Thread.Sleep(250);
                }
            }
        }

        /// <summary>
        /// With ilk, it creates the auto-reset event or opens the existing one with that name.
        /// Without it, it signals the existing event once and returns null. Any failure returns
        /// null.
        /// </summary>
        static EventWaitHandle OlayKur(bool ilk)
        {
            try
            {
                if (ilk) return new EventWaitHandle(false, EventResetMode.AutoReset, DisIstek.OlayAd);
                using (EventWaitHandle olay = EventWaitHandle.OpenExisting(DisIstek.OlayAd))
                    olay.Set();
            }
            catch (Exception) { }
            return null;
        }
    }
}
