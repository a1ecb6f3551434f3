// Stands in for the SeldeTor relay ("aktarıcı"): a small RFC 6455 WebSocket server on a TcpListener pairing the account's PC and phone.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SeldeTor.Sunucu
{
    internal sealed class SahteAktarici : IDisposable
    {
        private const int MetinEnCok = 16384;
        private const int IkiliEnCok = 65536;
        private const byte Metin = 1, Ikili = 2, Kapanis = 8, Ping = 9, Pong = 10;

        private readonly TcpListener dinleyici;
        private readonly Func<string, Cihaz> jetonCihazi;
        private readonly Action<string> iz;
        private readonly object kilit = new object();
        private readonly List<Soket> hepsi = new List<Soket>();
        private Soket bilgisayar, telefon;

        public SahteAktarici(Func<string, Cihaz> jetonCihazi, Action<string> iz)
        {
            this.jetonCihazi = jetonCihazi;
            this.iz = iz;
            dinleyici = new TcpListener(IPAddress.Loopback, 0);
            dinleyici.Start();
            Port = ((IPEndPoint)dinleyici.LocalEndpoint).Port;
            Task.Run(() => Kabul());
        }

        public int Port { get; private set; }

        public void BaskaCihazdaAcildi()
        {
            Soket s;
            lock (kilit) s = bilgisayar;
            if (s != null) BaskaCihaz(s);
        }

        public void Dispose()
        {
            try { dinleyici.Stop(); }
            catch (Exception) { }
            List<Soket> kopya;
            lock (kilit) kopya = new List<Soket>(hepsi);
            foreach (Soket s in kopya) s.Bitir();
        }

        private async Task Kabul()
        {
            while (true)
            {
                TcpClient c;
                try { c = await dinleyici.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                Task.Run(() => Calistir(c));
            }
        }

        private void Calistir(TcpClient c)
        {
            Soket s = new Soket(c);
            lock (kilit) hepsi.Add(s);
            try
            {
                if (!s.ElSikis()) return;
                byte tur;
                byte[] veri;
                while (s.Oku(out tur, out veri))
                {
                    if (tur == Metin && veri.Length > MetinEnCok || tur == Ikili && veri.Length > IkiliEnCok)
                    {
                        s.Kapat(1009, "cok_buyuk");
                        continue;
                    }
                    if (tur == Metin) MetinGeldi(s, veri);
                    else Ilet(s, tur, veri);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
            finally
            {
                Ayril(s);
                s.Bitir();
            }
        }

        private void MetinGeldi(Soket s, byte[] veri)
        {
            Dictionary<string, object> d = null;
            try { d = new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(veri)) as Dictionary<string, object>; }
            catch (ArgumentException) { }
            object t = null, jeton = null;
            if (d != null)
            {
                d.TryGetValue("t", out t);
                d.TryGetValue("jeton", out jeton);
            }
            if ("jeton".Equals(t))
            {
                Cihaz c = jetonCihazi(jeton as string);
                if (c == null) s.Kapat(s.Cihaz == null ? 4001 : 4003, "jeton");
                else if (s.Cihaz == null) Kaydet(s, c);
                return;
            }
            Ilet(s, Metin, veri);
        }

        private void Ilet(Soket s, byte tur, byte[] veri)
        {
            if (s.Cihaz == null)
            {
                s.Kapat(4001, "jeton");
                return;
            }
            Soket karsi;
            lock (kilit) karsi = ReferenceEquals(s, bilgisayar) ? telefon : ReferenceEquals(s, telefon) ? bilgisayar : null;
            if (karsi == null) s.Yaz(Metin, Json("t", "hata", "kod", "karsi_yok"));
            else karsi.Yaz(tur, veri);
        }

        private void Kaydet(Soket s, Cihaz c)
        {
            Soket eski, karsi;
            bool pc = c.Tur == "bilgisayar";
            lock (kilit)
            {
                s.Cihaz = c;
                eski = pc ? bilgisayar : telefon;
                karsi = pc ? telefon : bilgisayar;
                if (pc) bilgisayar = s;
                else telefon = s;
            }
            iz("Aktarıcı: " + c.Tur + " " + c.Id + " bağlandı.");
            if (eski != null)
            {
                if (pc && eski.Cihaz.Id != c.Id) BaskaCihaz(eski);
                else eski.Kapat(1000, "yeni_baglanti");
            }
            s.Yaz(Metin, Encoding.UTF8.GetBytes("{\"t\":\"hazir\",\"karsiBagli\":" + (karsi != null ? "true" : "false") + "}"));
            if (karsi != null) karsi.Yaz(Metin, Json("t", "karsi", "durum", "baglandi"));
        }

        private void BaskaCihaz(Soket s)
        {
            iz("Aktarıcı: hesap başka bir bilgisayarda açıldı (4002).");
            s.Yaz(Metin, Json("t", "kapandi", "neden", "baska_cihazda_acildi"));
            s.Kapat(4002, "baska_cihazda_acildi");
        }

        private void Ayril(Soket s)
        {
            Soket karsi = null;
            lock (kilit)
            {
                hepsi.Remove(s);
                if (ReferenceEquals(s, bilgisayar))
                {
                    bilgisayar = null;
                    karsi = telefon;
                }
                else if (ReferenceEquals(s, telefon))
                {
                    telefon = null;
                    karsi = bilgisayar;
                }
            }
            if (s.Cihaz != null) iz("Aktarıcı: " + s.Cihaz.Tur + " " + s.Cihaz.Id + " ayrıldı.");
            if (karsi != null) karsi.Yaz(Metin, Json("t", "karsi", "durum", "ayrildi"));
        }

        private static byte[] Json(params string[] cift)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            for (int i = 0; i + 1 < cift.Length; i += 2) d[cift[i]] = cift[i + 1];
            return Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(d));
        }

        private sealed class Soket
        {
            private readonly TcpClient istemci;
            private readonly NetworkStream akis;
            private readonly object yazKilidi = new object();
            private bool kapatildi;
            public volatile Cihaz Cihaz;

            public Soket(TcpClient istemci)
            {
                this.istemci = istemci;
                akis = istemci.GetStream();
            }

            public bool ElSikis()
            {
                List<byte> baslik = new List<byte>();
                while (baslik.Count < 8192)
                {
                    int b = akis.ReadByte();
                    if (b < 0) return false;
                    baslik.Add((byte)b);
                    int n = baslik.Count;
                    if (n >= 4 && baslik[n - 4] == 13 && baslik[n - 3] == 10 && baslik[n - 2] == 13 && baslik[n - 1] == 10) break;
                }
                string anahtar = null;
                foreach (string satir in Encoding.ASCII.GetString(baslik.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None))
                {
                    int i = satir.IndexOf(':');
                    if (i > 0 && satir.Substring(0, i).Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))
                        anahtar = satir.Substring(i + 1).Trim();
                }
                if (anahtar == null)
                {
                    byte[] red = Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    akis.Write(red, 0, red.Length);
                    return false;
                }
                string kabul;
                using (SHA1 h = SHA1.Create())
                    kabul = Convert.ToBase64String(h.ComputeHash(Encoding.ASCII.GetBytes(anahtar + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                byte[] yanit = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + kabul + "\r\n\r\n");
                lock (yazKilidi) akis.Write(yanit, 0, yanit.Length);
                return true;
            }

            public bool Oku(out byte tur, out byte[] veri)
            {
                tur = 0;
                veri = null;
                MemoryStream parcalar = new MemoryStream();
                byte ilkTur = 0;
                while (true)
                {
                    byte[] b = Tam(2);
                    bool son = (b[0] & 0x80) != 0;
                    byte op = (byte)(b[0] & 0x0F);
                    if ((b[1] & 0x80) == 0)
                    {
                        Kapat(1002, "maske");
                        return false;
                    }
                    long boy = b[1] & 0x7F;
                    if (boy == 126)
                    {
                        byte[] u = Tam(2);
                        boy = (u[0] << 8) | u[1];
                    }
                    else if (boy == 127)
                    {
                        byte[] u = Tam(8);
                        boy = 0;
                        for (int i = 0; i < 8; i++) boy = (boy << 8) | u[i];
                    }
                    if (boy < 0 || parcalar.Length + boy > IkiliEnCok + 1)
                    {
                        Kapat(1009, "cok_buyuk");
                        return false;
                    }
                    byte[] maske = Tam(4);
                    byte[] yuk = Tam((int)boy);
                    for (int i = 0; i < yuk.Length; i++) yuk[i] ^= maske[i % 4];
                    if (op == Kapanis)
                    {
                        int kod = yuk.Length >= 2 ? (yuk[0] << 8) | yuk[1] : 1000;
                        Kapat(kod == 1005 || kod < 1000 ? 1000 : kod, "");
                        return false;
                    }
                    if (op == Ping)
                    {
                        Yaz(Pong, yuk);
                        continue;
                    }
                    if (op == Pong) continue;
                    if (op != 0) ilkTur = op;
                    parcalar.Write(yuk, 0, yuk.Length);
                    if (son)
                    {
                        tur = ilkTur;
                        veri = parcalar.ToArray();
                        return true;
                    }
                }
            }

            public bool Yaz(byte tur, byte[] veri)
            {
                byte[] baslik;
                if (veri.Length < 126) baslik = new byte[] { (byte)(0x80 | tur), (byte)veri.Length };
                else if (veri.Length < 65536) baslik = new byte[] { (byte)(0x80 | tur), 126, (byte)(veri.Length >> 8), (byte)veri.Length };
                else
                {
                    baslik = new byte[10];
                    baslik[0] = (byte)(0x80 | tur);
                    baslik[1] = 127;
                    for (int i = 0; i < 8; i++) baslik[9 - i] = (byte)((long)veri.Length >> (8 * i));
                }
                lock (yazKilidi)
                {
                    if (kapatildi) return false;
                    try
                    {
                        akis.Write(baslik, 0, baslik.Length);
                        akis.Write(veri, 0, veri.Length);
                        if (tur == Kapanis) kapatildi = true;
                        return true;
                    }
                    catch (IOException) { }
                    catch (ObjectDisposedException) { }
                    return false;
                }
            }

            public void Kapat(int kod, string neden)
            {
                byte[] n = Encoding.UTF8.GetBytes(neden ?? "");
                byte[] veri = new byte[2 + n.Length];
                veri[0] = (byte)(kod >> 8);
                veri[1] = (byte)kod;
                Buffer.BlockCopy(n, 0, veri, 2, n.Length);
                if (Yaz(Kapanis, veri)) Task.Delay(2000).ContinueWith(g => Bitir());
            }

            public void Bitir()
            {
                try { istemci.Close(); }
                catch (Exception) { }
            }

            private byte[] Tam(int n)
            {
                byte[] b = new byte[n];
                int o = 0;
                while (o < n)
                {
                    int r = akis.Read(b, o, n - o);
                    if (r <= 0) throw new IOException("Bağlantı kapandı.");
                    o += r;
                }
                return b;
            }
        }
    }
}
