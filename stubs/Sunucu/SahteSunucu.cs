// Stands in for the SeldeTor server: one account, its sessions, devices, subscription and QR sessions, with the relay beside it.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace SeldeTor.Sunucu
{
    public sealed partial class SahteSunucu : IDisposable
    {
        public const string Eposta = "deneme@seldetor.test";
        public const string Sifre = "Deneme.1234";
        private const string CerezAdi = "sk_oturum";
        private const int QrSuresiSn = 60;
        private const long JetonSuresiMs = 300000L;
        private static readonly string[] AcilabilenModuller = { "barkod", "kopya" };

        private readonly object kilit = new object();
        private readonly HttpListener dinleyici;
        private readonly SahteAktarici aktarici;
        private readonly Dictionary<string, Oturum> oturumlar = new Dictionary<string, Oturum>(StringComparer.Ordinal);
        private readonly Dictionary<string, QrOturumu> qrOturumlari = new Dictionary<string, QrOturumu>(StringComparer.Ordinal);
        private readonly Dictionary<string, Jeton> jetonlar = new Dictionary<string, Jeton>(StringComparer.Ordinal);
        private bool odendi;
        private List<string> moduller = new List<string>();
        private Cihaz eslesikTelefon;
        private int sonCihazId;
        private bool kapandi;

        public SahteSunucu()
        {
            TcpListener bos = new TcpListener(IPAddress.Loopback, 0);
            bos.Start();
            int port = ((IPEndPoint)bos.LocalEndpoint).Port;
            bos.Stop();
            dinleyici = new HttpListener();
            dinleyici.Prefixes.Add("http://127.0.0.1:" + port + "/");
            dinleyici.Start();
            Kok = "http://127.0.0.1:" + port;
            aktarici = new SahteAktarici(JetonCihazi, Iz);
            AktariciAdresi = "ws://127.0.0.1:" + aktarici.Port + "/";
            Task.Run(() => Dinle());
        }

        public event Action<string> Gunluk;

        public string Kok { get; private set; }

        public string AktariciAdresi { get; private set; }

        public void AbonelikAc(params string[] acilacak)
        {
            List<string> yeni = new List<string>();
            foreach (string m in acilacak ?? new string[0])
            {
                if (Array.IndexOf(AcilabilenModuller, m) < 0) throw new ArgumentException("Bilinmeyen modül: " + m, "acilacak");
                if (!yeni.Contains(m)) yeni.Add(m);
            }
            lock (kilit)
            {
                odendi = true;
                moduller = yeni;
            }
            Iz("Abonelik açık: " + string.Join(",", yeni));
        }

        public void BaskaBilgisayardaAc()
        {
            aktarici.BaskaCihazdaAcildi();
        }

        public void Dispose()
        {
            lock (kilit)
            {
                if (kapandi) return;
                kapandi = true;
            }
            try { dinleyici.Close(); }
            catch (Exception) { }
            aktarici.Dispose();
        }

        private Oturum OturumAc(string tur, string cihazAdi)
        {
            lock (kilit)
            {
                Oturum o = new Oturum();
                o.Belirtec = Rastgele(32);
                o.Csrf = Rastgele(32);
                o.Cihaz = new Cihaz();
                o.Cihaz.Id = ++sonCihazId;
                o.Cihaz.Tur = tur;
                o.Cihaz.Ad = !string.IsNullOrEmpty(cihazAdi) ? cihazAdi : (tur == "telefon" ? "Deneme telefonu" : "Bilgisayar");
                o.Cihaz.Renk = -1;
                oturumlar[o.Belirtec] = o;
                return o;
            }
        }

        private Cihaz JetonCihazi(string jeton)
        {
            lock (kilit)
            {
                Jeton j;
                if (jeton == null || !jetonlar.TryGetValue(jeton, out j) || j.BitisMs < SifreliIleti.SimdiMs()) return null;
                return j.Oturum.Cihaz;
            }
        }

        private static string Rastgele(int bayt)
        {
            byte[] b = new byte[bayt];
            using (RNGCryptoServiceProvider r = new RNGCryptoServiceProvider()) r.GetBytes(b);
            return SifreliIleti.B64u(b);
        }

        private void Iz(string satir)
        {
            Action<string> g = Gunluk;
            if (g == null) return;
            try { g(satir); }
            catch (Exception) { }
        }

        private sealed class Oturum
        {
            public string Belirtec;
            public string Csrf;
            public Cihaz Cihaz;
        }

        private sealed class QrOturumu
        {
            public string Id;
            public string Sir;
            public string Amac;
            public long BitisMs;
            public string Durum;
        }

        private sealed class Jeton
        {
            public Oturum Oturum;
            public long BitisMs;
        }
    }

    internal sealed class Cihaz
    {
        public int Id;
        public string Ad;
        public int Renk;
        public string Tur;
    }
}
