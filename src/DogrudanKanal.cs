/*
 * Relays WebRTC signalling and binary frames between the application and a hidden WebView2 page
 * that holds the actual peer connection. DogrudanYuk checks the shape of incoming offer and close
 * payloads and builds outgoing answer and close payloads as JSON. DogrudanKanal starts, on first
 * use, an STA thread that owns an invisible form and a WebView2 controller, loads an embedded HTML
 * page, and posts JSON commands to it. Commands sent before the page reports "hazir" wait in a
 * list under kilit and are flushed when it does. Messages from the page become events that run one
 * at a time on a separate dispatcher thread fed by a blocking queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace SeldeTor
{
    internal static class DogrudanYuk
    {
        /// <summary>
        /// The session id must be exactly 22 characters: 21 letters, digits, '_' or '-', followed
        /// by one of A, Q, g or w.
        /// </summary>
        private static readonly Regex OturumKalibi = new Regex("^[A-Za-z0-9_-]{21}[AQgw]$");

        public const int SdpEnCok = 2400;

        /// <summary>
        /// Returns the payload kind only for an exact shape, otherwise null. For example
        /// {"tur":"rtc-teklif","oturum":id,"sdp":"v=0..."} has 3 keys and passes, but adding any
        /// fourth key makes Count 4 and it is rejected. "rtc-kapat" must carry only tur and oturum.
        /// </summary>
        public static string Tur(Dictionary<string, object> y)
        {
            if (y == null) return null;
            string tur = Alan(y, "tur");
            string oturum = Alan(y, "oturum");
            // The session is checked before the kind, so an unknown kind and a bad id both give
            // null.
            if (oturum == null || !OturumKalibi.IsMatch(oturum)) return null;
            if (tur == "rtc-teklif")
            {
                string sdp = Alan(y, "sdp");
                if (y.Count != 3 || sdp == null || sdp.Length > SdpEnCok || !sdp.StartsWith("v=0", StringComparison.Ordinal))
                    return null;
                return tur;
            }
            if (tur == "rtc-kapat")
            {
                if (y.Count != 2) return null;
                return tur;
            }
            return null;
        }

        public static bool YukMu(Dictionary<string, object> y)
        {
            return Tur(y) != null;
        }

        /// <summary>
        /// Gives null both when the key is missing and when its value is not a string, such as a
        /// number, so callers treat the two cases the same way.
        /// </summary>
        public static string Alan(Dictionary<string, object> y, string ad)
        {
            object d;
            if (y == null || !y.TryGetValue(ad, out d)) return null;
            return d as string;
        }

        /// <summary>
        /// Builds the outgoing answer without checking its arguments. Callers are expected to pass
        /// an id that Tur has already accepted.
        /// </summary>
        public static string YanitYuku(string oturum, string sdp)
        {
            Dictionary<string, object> y = new Dictionary<string, object>();
            y["tur"] = "rtc-yanit";
            y["oturum"] = oturum;
            y["sdp"] = sdp;
            return new JavaScriptSerializer().Serialize(y);
        }

        public static string KapatYuku(string oturum)
        {
            Dictionary<string, object> y = new Dictionary<string, object>();
            y["tur"] = "rtc-kapat";
            y["oturum"] = oturum;
            return new JavaScriptSerializer().Serialize(y);
        }
    }

    internal sealed class DogrudanKanal : IDisposable
    {
        /// <summary>
        /// Turns off the Chromium feature named here, so WebRTC candidates carry local addresses
        /// rather than mDNS names.
        /// </summary>
        internal const string TarayiciBayragi = "--disable-features=WebRtcHideLocalIpsWithMdns";

        /// <summary>
        /// Guards bekleyen, sayfaHazir, bozuk, kapandi and acikOturum, which the caller's thread,
        /// the STA thread and Dispose all touch.
        /// </summary>
        readonly object kilit = new object();
        readonly List<string> bekleyen = new List<string>();
        /// <summary>
        /// Filled by Olay and drained by Dagit. CompleteAdding in Dispose ends the drain.
        /// </summary>
        readonly BlockingCollection<Action> olaylar = new BlockingCollection<Action>();
        readonly JavaScriptSerializer json = new JavaScriptSerializer();

        readonly string veriKlasoru;
        Thread sta, dagitici;
        Form gizli;
        CoreWebView2Controller kontrol;
        CoreWebView2 web;
        /// <summary>
        /// bozuk is set only by Bozul and kapandi only by Dispose. Neither is ever reset, so both
        /// states are final.
        /// </summary>
        bool sayfaHazir, bozuk, kapandi;
        /// <summary>
        /// Holds a single session, the last one the page reported as open.
        /// </summary>
        string acikOturum;

        public event Action<string, string> YanitHazir;   // oturum, sdp
        public event Action<string, byte[]> IkiliGeldi;   // oturum, çerçeve
        public event Action<string, bool> DurumDegisti;   // oturum, açık mı
        public event Action<string> Iz;

        public DogrudanKanal(string veriKlasoru)
        {
            this.veriKlasoru = veriKlasoru;
            // Frames travel as base64 inside JSON, which grows each frame by about 4/3, so the
            // serializer's default length limit is raised to 8 MiB.
            json.MaxJsonLength = 8 * 1024 * 1024;
        }

        private static readonly object durumKilidi = new object();
        /// <summary>
        /// -1 means not yet probed, 0 means unavailable and 1 means available, shared by the whole
        /// process.
        /// </summary>
        static int kullanilabilir = -1;
        static bool yukleyiciVerildi;

        /// <summary>
        /// Probes only once. A failed probe is cached as 0, so a runtime installed later is not
        /// seen by this process.
        /// </summary>
        public static bool Kullanilabilir()
        {
            lock (durumKilidi)
            {
                if (kullanilabilir < 0)
                {
                    string klasor = WebView2Yukleyici.Klasor();
                    string calisma = null;
                    try { if (klasor != null) calisma = CalismaZamani(klasor); }
                    catch (Exception) { calisma = null; }
                    kullanilabilir = calisma == null ? 0 : 1;
                }
                return kullanilabilir == 1;
            }
        }

        /// <summary>
        /// Sets the loader folder first, then asks for the installed runtime version. Any exception
        /// from either step becomes null.
        /// </summary>
        static string CalismaZamani(string klasor)
        {
            try
            {
                YukleyiciKlasoru(klasor);
                return CoreWebView2Environment.GetAvailableBrowserVersionString(null);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The flag makes the loader path get set at most once per process, whether Kullanilabilir
        /// or Kur reaches here first.
        /// </summary>
        internal static void YukleyiciKlasoru(string klasor)
        {
            lock (durumKilidi)
            {
                if (yukleyiciVerildi) return;
                CoreWebView2Environment.SetLoaderDllFolderPath(klasor);
                yukleyiciVerildi = true;
            }
        }

        public bool Acik(string oturum)
        {
            lock (kilit) { return oturum != null && acikOturum == oturum; }
        }

        /// <summary>
        /// The result of Yolla is ignored, so an offer sent while the channel is broken or disposed
        /// is lost without notice.
        /// </summary>
        public void Teklif(string oturum, string sdp)
        {
            Dictionary<string, object> t = new Dictionary<string, object>();
            t["t"] = "teklif";
            t["oturum"] = oturum;
            t["sdp"] = sdp;
            Yolla(t);
        }

        /// <summary>
        /// Refuses to send unless this session is the one the page last reported open.
        /// </summary>
        public bool Gonder(string oturum, byte[] cerceve)
        {
            if (cerceve == null || !Acik(oturum)) return false;
            Dictionary<string, object> t = new Dictionary<string, object>();
            t["t"] = "gonder";
            t["oturum"] = oturum;
            t["b"] = Convert.ToBase64String(cerceve);
            return Yolla(t);
        }

        public void Kapat(string oturum)
        {
            Dictionary<string, object> t = new Dictionary<string, object>();
            t["t"] = "kapat";
            t["oturum"] = oturum;
            Yolla(t);
        }

        /// <summary>
        /// Serializes outside the lock. The first call starts the threads. Until the page is ready,
        /// up to 64 messages are queued and further ones are dropped, though the call still returns
        /// true. Once ready, the post is queued onto the STA thread.
        /// </summary>
        bool Yolla(Dictionary<string, object> m)
        {
            string j = json.Serialize(m);
            lock (kilit)
            {
                if (bozuk || kapandi) return false;
                if (sta == null) Baslat();
                if (!sayfaHazir)
                {
                    if (bekleyen.Count < 64) bekleyen.Add(j);
                    return true;
                }
            }
            return Calistir(delegate
            {
                // web can be nulled by Dispose between queuing and running.
                if (web != null) web.PostWebMessageAsJson(j);
            });
        }

        /// <summary>
        /// A true result means only that the action was queued. It returns false before the form
        /// exists or after it is disposed.
        /// </summary>
        bool Calistir(Action a)
        {
            Form f = gizli;
            if (f == null || f.IsDisposed || !f.IsHandleCreated) return false;
            try { f.BeginInvoke(a); return true; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Runs under kilit from Yolla, and the sta null check there makes it run once.
        /// </summary>
        void Baslat()
        {
            dagitici = new Thread(Dagit);
            dagitici.IsBackground = true;
            dagitici.Name = "DogrudanKanal olaylar";
            dagitici.Start();
            sta = new Thread(delegate()
            {
                try
                {
                    Form f = new Form();
                    f.ShowInTaskbar = false;
                    f.FormBorderStyle = FormBorderStyle.None;
                    f.StartPosition = FormStartPosition.Manual;
                    // Placed off-screen at 1x1 pixel so the host form is never seen.
                    f.Location = new Point(-32000, -32000);
                    f.Size = new Size(1, 1);
                    // Reading Handle creates the window now, so BeginInvoke can queue Kur before
                    // the message loop starts.
                    IntPtr h = f.Handle;
                    gizli = f;
                    f.BeginInvoke(new Action(Kur));
                    // Runs a message loop with no main form until Application.ExitThread in
                    // Dispose.
                    Application.Run();
                }
                catch (Exception e) { Bozul("iş parçacığı: " + e.GetType().Name); }
            });
            sta.SetApartmentState(ApartmentState.STA);
            sta.IsBackground = true;
            sta.Name = "DogrudanKanal";
            sta.Start();
        }

        /// <summary>
        /// Runs on the STA thread. Its awaits resume there through the form's synchronization
        /// context. Any failure marks the channel broken.
        /// </summary>
        async void Kur()
        {
            try
            {
                string klasor = WebView2Yukleyici.Klasor();
                if (klasor == null) { Bozul("SDK çıkarılamadı"); return; }
                YukleyiciKlasoru(klasor);
                Directory.CreateDirectory(veriKlasoru);
                CoreWebView2EnvironmentOptions sec = new CoreWebView2EnvironmentOptions(TarayiciBayragi);
                CoreWebView2Environment env =
                    await CoreWebView2Environment.CreateAsync(null, veriKlasoru, sec);
                CoreWebView2Controller c = await env.CreateCoreWebView2ControllerAsync(gizli.Handle);
                // Dispose may have run during the awaits, in which case the new controller is
                // closed instead of kept.
                if (kapandi) { c.Close(); return; }
                kontrol = c;
                kontrol.IsVisible = false;
                web = kontrol.CoreWebView2;

                CoreWebView2Settings st = web.Settings;
                st.AreDevToolsEnabled = false;
                st.AreDefaultContextMenusEnabled = false;
                st.AreDefaultScriptDialogsEnabled = false;
                st.IsStatusBarEnabled = false;
                web.WebMessageReceived += SayfaIletisi;
                // The loaded page is expected to answer with a "hazir" message, which SayfaIletisi
                // uses to flush the queue.
                web.NavigateToString(Sayfa());
            }
            catch (Exception e) { Bozul("WebView2: " + e.GetType().Name); }
        }

static string Sayfa()
        {
            using (Stream akis = typeof(DogrudanKanal).Assembly
                .GetManifestResourceStream("DogrudanKanal.html"))
            {
                // A missing resource throws here, and Kur turns that into Bozul.
                if (akis == null) throw new FileNotFoundException("DogrudanKanal.html");
                using (StreamReader r = new StreamReader(akis, Encoding.UTF8))
                    return r.ReadToEnd();
            }
        }

        // --- sayfadan ---
        void SayfaIletisi(object kaynak, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Runs on the STA thread and routes by the "t" field. Text that does not parse as a
            // JSON object is ignored.
            Dictionary<string, object> m;
            try { m = json.DeserializeObject(e.WebMessageAsJson) as Dictionary<string, object>; }
            catch (Exception) { return; }
            string t = DogrudanYuk.Alan(m, "t");
            string oturum = DogrudanYuk.Alan(m, "oturum");

            if (t == "hazir")
            {
                List<string> kalanlar;
                lock (kilit)
                {
                    sayfaHazir = true;
                    // Copies and clears under the lock, then posts outside it. The queued messages
                    // go out in their original order.
                    kalanlar = new List<string>(bekleyen);
                    bekleyen.Clear();
                }
                foreach (string y in kalanlar) web.PostWebMessageAsJson(y);
                Olay(delegate { IzYaz("Doğrudan kanal hazır (WebView2)."); });
                return;
            }
            if (t == "yanit" && oturum != null)
            {
                string sdp = DogrudanYuk.Alan(m, "sdp");
                if (sdp != null) Olay(delegate
                {
                    Action<string, string> h = YanitHazir;
                    if (h != null) h(oturum, sdp);
                });
                return;
            }
            if (t == "durum" && oturum != null)
            {
                // Any value other than "acik" counts as closed. A close only clears acikOturum if
                // it names the current session, so a late close for an older session leaves a
                // newer one open.
                bool acik = DogrudanYuk.Alan(m, "durum") == "acik";
                lock (kilit)
                {
                    if (acik) acikOturum = oturum;
                    else if (acikOturum == oturum) acikOturum = null;
                }
                Olay(delegate
                {
                    IzYaz(acik ? "Doğrudan kanal açıldı (aynı ağ)."
                               : "Doğrudan kanal kapandı.");
                    Action<string, bool> h = DurumDegisti;
                    if (h != null) h(oturum, acik);
                });
                return;
            }
            if (t == "ikili" && oturum != null)
            {
                byte[] c;
                // A missing "b" becomes an empty frame. Invalid base64 drops the message.
                try { c = Convert.FromBase64String(DogrudanYuk.Alan(m, "b") ?? ""); }
                catch (FormatException) { return; }
                Olay(delegate
                {
                    Action<string, byte[]> h = IkiliGeldi;
                    if (h != null) h(oturum, c);
                });
                return;
            }
            if (t == "hata")
            {
                string neden = DogrudanYuk.Alan(m, "neden") ?? "?";
                Olay(delegate { IzYaz("Doğrudan kanal kurulamadı: " + neden); });
            }
        }

        void Olay(Action a)
        {
            // Add throws once CompleteAdding has run, so events raised after Dispose are
            // discarded.
            try { olaylar.Add(a); } catch (InvalidOperationException) { }
        }

        void Dagit()
        {
            try
            {
                // Handlers run one at a time in arrival order. A throwing handler is reported
                // through Iz and the loop continues until the queue is completed and empty.
                foreach (Action a in olaylar.GetConsumingEnumerable())
                {
                    try { a(); } catch (Exception e) { IzYaz("Doğrudan kanal olayı: " + e.GetType().Name); }
                }
            }
            catch (Exception) { }
        }

        void IzYaz(string s)
        {
            Action<string> h = Iz;
            // Exceptions from Iz subscribers are swallowed so that reporting can never stop the
            // dispatcher.
            if (h != null) { try { h(s); } catch (Exception) { } }
        }

        /// <summary>
        /// After this runs, Yolla returns false for good, queued messages are lost and no session
        /// counts as open.
        /// </summary>
        void Bozul(string neden)
        {
            lock (kilit)
            {
                bozuk = true;
                bekleyen.Clear();
                acikOturum = null;
            }
            Olay(delegate { IzYaz("Doğrudan kanal kullanılamıyor: " + neden); });
        }

        /// <summary>
        /// Safe to call more than once. Teardown is marshalled to the STA thread that owns the
        /// controller and form, and it is skipped if the form was never created.
        /// </summary>
        public void Dispose()
        {
            lock (kilit)
            {
                if (kapandi) return;
                kapandi = true;
                acikOturum = null;
            }
            Calistir(delegate
            {
                try { if (kontrol != null) kontrol.Close(); } catch (Exception) { }
                kontrol = null;
                web = null;
                try { if (gizli != null) gizli.Dispose(); } catch (Exception) { }
                Application.ExitThread();
            });
            olaylar.CompleteAdding();
        }
    }
}
