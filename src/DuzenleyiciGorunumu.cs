using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace SeldeTor
{
    internal sealed class DuzenleyiciGorunumu
    {
        const string SayfaKaynagi = "MetinDuzenleyici.html";

        readonly Panel kap;
        readonly string veriKlasoru;
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        readonly List<string> bekleyen = new List<string>();
        CoreWebView2Controller kontrol;
        CoreWebView2 web;
        bool baslatildi, hazir, bozuk;

        public event Action<Dictionary<string, object>> IletiGeldi;
        public event Action<string> Bozuldu;
        public Func<Keys, bool> TusIste;

        public DuzenleyiciGorunumu(Panel kap, string veriKlasoru)
        {
            this.kap = kap;
            this.veriKlasoru = veriKlasoru;
            json.MaxJsonLength = int.MaxValue;
            kap.Resize += delegate { Boyutla(); };
        }

        public static bool Kullanilabilir()
        {
            return typeof(DuzenleyiciGorunumu).Assembly.GetManifestResourceInfo(SayfaKaynagi) != null && DogrudanKanal.Kullanilabilir();
        }

        public void Baslat()
        {
            if (baslatildi)
                return;
            baslatildi = true;
            Kur();
        }

        async void Kur()
        {
            try
            {
                string klasor = WebView2Yukleyici.Klasor();
                if (klasor == null)
                {
                    Bozul("SDK çıkarılamadı");
                    return;
                }
                DogrudanKanal.YukleyiciKlasoru(klasor);
                Directory.CreateDirectory(veriKlasoru);
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, veriKlasoru, new CoreWebView2EnvironmentOptions(DogrudanKanal.TarayiciBayragi));
                kontrol = await env.CreateCoreWebView2ControllerAsync(kap.Handle);
                web = kontrol.CoreWebView2;
                web.Settings.AreDevToolsEnabled = false;
                web.Settings.AreDefaultContextMenusEnabled = false;
                web.Settings.IsStatusBarEnabled = false;
                web.WebMessageReceived += SayfaIletisi;
                web.ProcessFailed += delegate { Bozul("WebView2 süreci durdu"); };
                kontrol.AcceleratorKeyPressed += delegate(object s, CoreWebView2AcceleratorKeyPressedEventArgs e)
                {
                    if (e.KeyEventKind != CoreWebView2KeyEventKind.KeyDown && e.KeyEventKind != CoreWebView2KeyEventKind.SystemKeyDown)
                        return;
                    Func<Keys, bool> t = TusIste;
                    if (t != null && t((Keys)e.VirtualKey | Control.ModifierKeys))
                        e.Handled = true;
                };
                Boyutla();
                web.NavigateToString(Sayfa());
            }
            catch (Exception e)
            {
                Bozul("WebView2: " + e.GetType().Name);
            }
        }

        static string Sayfa()
        {
            using (Stream akis = typeof(DuzenleyiciGorunumu).Assembly.GetManifestResourceStream(SayfaKaynagi))
            using (StreamReader r = new StreamReader(akis, Encoding.UTF8))
                return r.ReadToEnd();
        }

        void Boyutla()
        {
            if (kontrol != null)
                kontrol.Bounds = kap.ClientRectangle;
        }

        void SayfaIletisi(object kaynak, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Dictionary<string, object> m;
            try
            {
                m = json.DeserializeObject(e.WebMessageAsJson) as Dictionary<string, object>;
            }
            catch (Exception)
            {
                return;
            }
            if (m == null)
                return;
            if (DogrudanYuk.Alan(m, "t") == "hazir")
            {
                hazir = true;
                foreach (string j in bekleyen)
                    web.PostWebMessageAsJson(j);
                bekleyen.Clear();
            }
            Action<Dictionary<string, object>> h = IletiGeldi;
            if (h != null)
                h(m);
        }

        public void Yolla(Dictionary<string, object> ileti)
        {
            if (bozuk)
                return;
            string j = json.Serialize(ileti);
            if (!hazir)
            {
                bekleyen.Add(j);
                return;
            }
            web.PostWebMessageAsJson(j);
        }

        public void Odakla()
        {
            if (kontrol != null)
                kontrol.MoveFocus(CoreWebView2MoveFocusReason.Programmatic);
        }

        void Bozul(string neden)
        {
            if (bozuk)
                return;
            bozuk = true;
            Action<string> h = Bozuldu;
            if (h != null)
                h(neden);
        }
    }
}
