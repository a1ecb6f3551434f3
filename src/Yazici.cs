using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SeldeTor
{
    public sealed class Yazici : IYazici
    {
        private readonly Ayarlar ayarlar;
        private readonly object kilit = new object();
        private System.Threading.Timer takip;
        private IntPtr hedef;

        public bool Kuru;
        public Func<string> PencereBasligi;
        internal string SonCevirme;
        internal Action<string> Gonderici = SendKeys.SendWait;

        public Yazici(Ayarlar ayarlar)
        {
            if (ayarlar == null) throw new ArgumentNullException("ayarlar");
            this.ayarlar = ayarlar;
            PencereBasligi = delegate { return MetinYerel.Baslik(MetinYerel.GetForegroundWindow()); };
        }

        public void HedefTakibiBaslat()
        {
            lock (kilit)
            {
                if (takip != null) return;
                takip = new System.Threading.Timer(delegate { HedefGuncelle(); }, null, 0, 500);
            }
        }

        private void HedefGuncelle()
        {
            IntPtr on = MetinYerel.GetForegroundWindow();
            if (on != IntPtr.Zero && !MetinYerel.BizimMi(on))
                lock (kilit) hedef = on;
        }

        public string HedefBaslikTazele()
        {
            HedefGuncelle();
            IntPtr h;
            lock (kilit) h = hedef;
            return h == IntPtr.Zero ? "" : MetinYerel.Baslik(h);
        }

        public YazmaSonucu Yaz(IList<Parca> parcalar)
        {
            SonCevirme = null;
            if (parcalar == null || parcalar.Count == 0) return YazmaSonucu.Yazilamadi;
            string baslik = null;
            List<string> dizi = new List<string>();
            List<string> cevirmeler = new List<string>();
            foreach (Parca p in parcalar)
            {
                if (p == null) return YazmaSonucu.Yazilamadi;
                if (string.IsNullOrEmpty(p.Tus))
                {
                    if (string.IsNullOrEmpty(p.Metin)) continue;
                    foreach (char c in p.Metin) dizi.Add(Kacir(c));
                    continue;
                }
                string tus = p.Tus;
                if (baslik == null) baslik = Baslik();
                string cevrilen = Cevir(tus, baslik);
                if (cevrilen != tus) cevirmeler.Add(tus + " → " + cevrilen);
                if (!SifreliIleti.Tuslar.Contains(cevrilen)) return YazmaSonucu.Yazilamadi;
                if (ayarlar.IzinliTuslar == null || !ayarlar.IzinliTuslar.Contains(cevrilen)) return YazmaSonucu.TusIzinsiz;
                dizi.Add(cevrilen == "Space" ? " " : "{" + cevrilen.ToUpperInvariant() + "}");
            }
            if (cevirmeler.Count > 0) SonCevirme = string.Join(", ", cevirmeler.ToArray());
            if (Kuru) return YazmaSonucu.Yazildi;
            try
            {
                int gecikme = ayarlar.YazmaGecikmesiMs;
                if (gecikme <= 0)
                {
                    Gonderici(string.Concat(dizi.ToArray()));
                }
                else
                {
                    foreach (string s in dizi)
                    {
                        Gonderici(s);
                        Thread.Sleep(gecikme);
                    }
                }
                return YazmaSonucu.Yazildi;
            }
            catch (Exception)
            {
                return YazmaSonucu.Yazilamadi;
            }
        }

        private string Baslik()
        {
            Func<string> f = PencereBasligi;
            if (f == null) return "";
            try { return f() ?? ""; }
            catch (Exception) { return ""; }
        }

        private string Cevir(string tus, string baslik)
        {
            if (ayarlar.TusCevirmeleri == null || baslik.Length == 0) return tus;
            foreach (TusCevirme k in ayarlar.TusCevirmeleri)
            {
                if (k == null || !k.Acik || k.Kaynak != tus || string.IsNullOrEmpty(k.Hedef)) continue;
                foreach (string sozcuk in (k.PencereIcerir ?? "").Split('|'))
                {
                    string s = sozcuk.Trim();
                    if (s.Length > 0 && baslik.IndexOf(s, StringComparison.CurrentCultureIgnoreCase) >= 0) return k.Hedef;
                }
            }
            return tus;
        }

        private static string Kacir(char c)
        {
            switch (c)
            {
                case '+': case '^': case '%': case '~': case '(': case ')': case '{': case '}': case '[': case ']':
                    return "{" + c + "}";
                case '\n':
                    return "{ENTER}";
                case '\r':
                    return "";
                default:
                    return c.ToString();
            }
        }
    }

    internal static class MetinYerel
    {
        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern IntPtr GetForegroundWindowYerel();
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr pencere, out uint islem);
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int tus);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowTextLength(IntPtr pencere);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr pencere, StringBuilder metin, int enCok);

        public static IntPtr GetForegroundWindow()
        {
            try { return GetForegroundWindowYerel(); }
            catch (Exception) { return IntPtr.Zero; }
        }

        public static bool BizimMi(IntPtr pencere)
        {
            if (pencere == IntPtr.Zero) return false;
            try
            {
                uint islem;
                GetWindowThreadProcessId(pencere, out islem);
                using (Process p = Process.GetCurrentProcess()) return islem == (uint)p.Id;
            }
            catch (Exception) { return false; }
        }

        public static bool FareBasili()
        {
            try
            {
                return (GetAsyncKeyState(0x01) & 0x8000) != 0;
            }
            catch (Exception) { return false; }
        }

        public static string Baslik(IntPtr pencere)
        {
            if (pencere == IntPtr.Zero) return "";
            try
            {
                int n = GetWindowTextLength(pencere);
                if (n <= 0) return "";
                StringBuilder b = new StringBuilder(n + 1);
                GetWindowText(pencere, b, b.Capacity);
                return b.ToString();
            }
            catch (Exception) { return ""; }
        }
    }
}
