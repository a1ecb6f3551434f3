// Stands in for the SeldeTor phone app: pairs from the QR text, sends sealed reads and SKP1 documents, answers the PC's capture requests, collects the PC's acks.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SeldeTor.Sunucu
{
    public sealed class SahteTelefon : IDisposable
    {
        private const int ParcaBoyu = 49152;
        private const int ZamanAsimiMs = 10000;

        private readonly object kilit = new object();
        private readonly CookieContainer cerezler = new CookieContainer();
        private readonly SemaphoreSlim gonderKilidi = new SemaphoreSlim(1, 1);
        private readonly List<Dictionary<string, object>> gelenler = new List<Dictionary<string, object>>();
        private readonly List<SkaOnayi> skalar = new List<SkaOnayi>();
        private readonly List<Dictionary<string, object>> cekIstekleri = new List<Dictionary<string, object>>();
        private string kok;
        private bool oturum;
        private Anahtarlar anahtarlar;
        private byte[] ks, km;
        private Defter defter = new Defter();
        private ClientWebSocket ws;
        private bool bagli, bilgisayarBagli;

        public string SonCerceve { get; private set; }

        public bool Bagli
        {
            get { lock (kilit) return bagli; }
        }

        public bool BilgisayarBagli
        {
            get { lock (kilit) return bilgisayarBagli; }
        }

        public void Esle(string qrMetni)
        {
            int i = qrMetni != null ? qrMetni.IndexOf("/e/#", StringComparison.Ordinal) : -1;
            if (i < 0) throw new InvalidOperationException("Karekod metni tanınmadı.");
            string o = null, k = null;
            foreach (string parca in qrMetni.Substring(i + 4).Split('&'))
            {
                if (parca.StartsWith("o=", StringComparison.Ordinal)) o = parca.Substring(2);
                else if (parca.StartsWith("k=", StringComparison.Ordinal)) k = parca.Substring(2);
            }
            byte[] anahtar = SifreliIleti.B64uCoz(k);
            if (!SifreliIleti.IdGecerli(o) || anahtar.Length != 32) throw new InvalidOperationException("Karekod metni tanınmadı.");
            string yeniKok = qrMetni.Substring(0, i);
            if (!oturum || yeniKok != kok)
            {
                kok = yeniKok;
                Dictionary<string, object> g;
                if (Istek("giris.php", Sozluk("eposta", SahteSunucu.Eposta, "sifre", SahteSunucu.Sifre, "cihaz", "telefon"), out g) != 200)
                    throw new InvalidOperationException("Telefon giriş yapamadı.");
                oturum = true;
            }
            Dictionary<string, object> y;
            foreach (string islem in new[] { "okundu", "onayla" })
                if (Istek("qr-telefon.php", Sozluk("oturum", o, "islem", islem), out y) != 200)
                    throw new InvalidOperationException("Eşleme onaylanamadı (" + islem + ": " + (Metin(y, "kod") ?? "?") + ").");
            lock (kilit)
            {
                if (anahtarlar != null) anahtarlar.Dispose();
                anahtarlar = new Anahtarlar(anahtar);
                using (HMACSHA256 h = new HMACSHA256(anahtar))
                {
                    ks = h.ComputeHash(Encoding.ASCII.GetBytes("sk-sifre"));
                    km = h.ComputeHash(Encoding.ASCII.GetBytes("sk-mac"));
                }
                defter = new Defter();
            }
            if (!Bagli) Baglan();
        }

        public bool Baglan()
        {
            Dictionary<string, object> y;
            if (kok == null || Istek("node-jeton.php", null, out y) != 200) return false;
            ClientWebSocket yeni = new ClientWebSocket();
            ClientWebSocket eski;
            lock (kilit)
            {
                eski = ws;
                ws = yeni;
                bagli = false;
                bilgisayarBagli = false;
            }
            if (eski != null) eski.Abort();
            try
            {
                using (CancellationTokenSource c = new CancellationTokenSource(ZamanAsimiMs))
                    yeni.ConnectAsync(new Uri(Metin(y, "adres")), c.Token).Wait();
            }
            catch (AggregateException)
            {
                return false;
            }
            Task.Run(() => Dinle(yeni));
            Gonder(yeni, WebSocketMessageType.Text, Encoding.UTF8.GetBytes("{\"t\":\"jeton\",\"jeton\":\"" + Metin(y, "jeton") + "\"}"));
            return Bekle(() => bagli, ZamanAsimiMs);
        }

        public bool BilgisayarBekle(int zamanAsimiMs)
        {
            return Bekle(() => bilgisayarBagli, zamanAsimiMs);
        }

        public string Yaz(string metin, string tus = null)
        {
            List<object> parcalar = new List<object> { Sozluk("metin", metin) };
            if (tus != null) parcalar.Add(Sozluk("tus", tus));
            return Gonder(new JavaScriptSerializer().Serialize(Sozluk("tur", "yaz", "zaman", SifreliIleti.SimdiMs(),
                "kaynak", Sozluk("tanim", "urun", "bicim", "qr_code"), "parcalar", parcalar)));
        }

        public string Gonder(string yukJson)
        {
            string id = SifreliIleti.B64u(Rastgele(16));
            string cerceve;
            lock (kilit) cerceve = SifreliIleti.Muhurle(Anahtar(), "tb", yukJson, id, null);
            SonCerceve = cerceve;
            MetinGonder(cerceve);
            return id;
        }

        public string Muhurle(string yukJson, long? zamanMs)
        {
            lock (kilit) return SifreliIleti.Muhurle(Anahtar(), "tb", yukJson, null, zamanMs);
        }

        public void MetinGonder(string metin)
        {
            Gonder(Soket(), WebSocketMessageType.Text, Encoding.UTF8.GetBytes(metin));
        }

        public byte[] BelgeGonder(byte[] belge)
        {
            byte[] gonderi = Rastgele(16);
            byte[] s, m;
            lock (kilit)
            {
                Anahtar();
                s = ks;
                m = km;
            }
            int toplam = Math.Max(1, (belge.Length + ParcaBoyu - 1) / ParcaBoyu);
            for (int sira = 0; sira < toplam; sira++)
            {
                int bas = sira * ParcaBoyu;
                byte[] iv = Rastgele(16);
                byte[] kapali;
                using (Aes e = new AesCryptoServiceProvider())
                {
                    e.Mode = CipherMode.CBC;
                    e.Padding = PaddingMode.PKCS7;
                    e.Key = s;
                    e.IV = iv;
                    using (ICryptoTransform x = e.CreateEncryptor()) kapali = x.TransformFinalBlock(belge, bas, Math.Min(ParcaBoyu, belge.Length - bas));
                }
                byte[] c = new byte[76 + kapali.Length];
                Encoding.ASCII.GetBytes("SKP1", 0, 4, c, 0);
                Buffer.BlockCopy(gonderi, 0, c, 4, 16);
                U32(c, 20, (uint)sira);
                U32(c, 24, (uint)toplam);
                Buffer.BlockCopy(iv, 0, c, 28, 16);
                Buffer.BlockCopy(kapali, 0, c, 76, kapali.Length);
                Buffer.BlockCopy(Mac(m, new byte[] { 2, (byte)'t', (byte)'b' }, c, 4, 40, 76), 0, c, 44, 32);
                Gonder(Soket(), WebSocketMessageType.Binary, c);
            }
            return gonderi;
        }

        public Dictionary<string, object> SonucBekle(string id, int zamanAsimiMs)
        {
            Dictionary<string, object> bulunan = null;
            Bekle(delegate
            {
                bulunan = gelenler.Find(d => id.Equals(Metin(d, "id")) && !"alindi".Equals(Metin(d, "tur")));
                return bulunan != null;
            }, zamanAsimiMs);
            return bulunan;
        }

        public SkaOnayi SkaBekle(byte[] gonderi, int zamanAsimiMs)
        {
            SkaOnayi bulunan = null;
            Bekle(delegate
            {
                bulunan = skalar.Find(a => a.Durum != 0 && Convert.ToBase64String(a.Gonderi) == Convert.ToBase64String(gonderi));
                return bulunan != null;
            }, zamanAsimiMs);
            return bulunan;
        }

        public byte[] Cek(byte[] foto, int zamanAsimiMs)
        {
            Dictionary<string, object> istek = null;
            Bekle(delegate
            {
                istek = cekIstekleri.Count > 0 ? cekIstekleri[cekIstekleri.Count - 1] : null;
                return istek != null;
            }, zamanAsimiMs);
            if (istek == null) return null;
            lock (kilit) cekIstekleri.Remove(istek);
            Dictionary<string, object> oge = istek["oge"] as Dictionary<string, object>;
            string tur = Metin(oge, "tur"), ad = Metin(oge, "ad"), yuz = Metin(istek, "yuz");
            string[] roller = yuz != null ? new[] { yuz } : tur == "belge" ? new[] { "sayfa" } : true.Equals(oge["arka"]) ? new[] { "on", "arka" } : new[] { "on" };
            List<byte[]> dosyalar = new List<byte[]>();
            List<object> sayfalar = new List<object>();
            foreach (string rol in roller)
            {
                bool ornek = foto == null || dosyalar.Count > 0;
                sayfalar.Add(Sozluk("dosya", dosyalar.Count, "rol", rol, "koseler", null, "dondur", 0, "isaretli", ornek || tur == "belge"));
                dosyalar.Add(!ornek ? Jpeg(foto) : tur == "belge" ? OrnekJpeg(ad) : OrnekJpeg(ad + " (" + rol + ")", 856, 540));
            }
            object liste;
            istek.TryGetValue("liste", out liste);
            return BelgeGonder(Paketle(Sozluk("tur", tur == "kart" ? "dosya" : tur, "ad", ad, "filtre", null, "liste", liste, "istek", Metin(istek, "istek"),
                "toplu", false, "ogeler", new List<object> { Sozluk("ad", ad, "tur", tur, "boyut", oge["boyut"], "sayfalar", sayfalar) }), dosyalar));
        }

        public static byte[] BelgeYap(string ad, params byte[][] jpegler)
        {
            List<object> sayfalar = new List<object>();
            for (int i = 0; i < jpegler.Length; i++)
                sayfalar.Add(Sozluk("dosya", i, "rol", "sayfa", "koseler", null, "dondur", 0, "isaretli", true));
            return Paketle(Sozluk("tur", "belge", "ad", ad, "filtre", null, "liste", null, "istek", null, "toplu", false,
                "ogeler", new List<object> { Sozluk("ad", ad, "tur", "belge", "boyut", "tam", "sayfalar", sayfalar) }), new List<byte[]>(jpegler));
        }

        private static byte[] Paketle(Dictionary<string, object> baslik, List<byte[]> jpegler)
        {
            baslik["dosyalar"] = jpegler.ConvertAll(j => (object)j.Length);
            byte[] json = new UTF8Encoding(false).GetBytes(new JavaScriptSerializer().Serialize(baslik));
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] boy = new byte[4];
                U32(boy, 0, (uint)json.Length);
                ms.Write(boy, 0, 4);
                ms.Write(json, 0, json.Length);
                foreach (byte[] j in jpegler) ms.Write(j, 0, j.Length);
                return ms.ToArray();
            }
        }

        public static byte[] OrnekJpeg(string yazi, int en = 620, int boy = 877)
        {
            using (Bitmap b = new Bitmap(en, boy))
            using (Graphics g = Graphics.FromImage(b))
            using (Font f = new Font(FontFamily.GenericSansSerif, 28f))
            using (MemoryStream ms = new MemoryStream())
            {
                g.Clear(Color.White);
                g.DrawRectangle(Pens.Black, 40, 40, en - 80, boy - 80);
                g.DrawString(yazi ?? "", f, Brushes.Black, new RectangleF(70, 80, en - 140, boy - 177));
                b.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }

        public void Dispose()
        {
            ClientWebSocket w;
            lock (kilit)
            {
                w = ws;
                ws = null;
                if (anahtarlar != null) anahtarlar.Dispose();
                anahtarlar = null;
                Monitor.PulseAll(kilit);
            }
            if (w != null) w.Abort();
        }

        private async Task Dinle(ClientWebSocket w)
        {
            byte[] tampon = new byte[8192];
            MemoryStream ms = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult r = await w.ReceiveAsync(new ArraySegment<byte>(tampon), CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    ms.Write(tampon, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    byte[] veri = ms.ToArray();
                    ms.SetLength(0);
                    if (r.MessageType == WebSocketMessageType.Text) MetinGeldi(Encoding.UTF8.GetString(veri));
                    else SkaGeldi(veri);
                }
            }
            catch (Exception) { }
            lock (kilit)
            {
                if (ReferenceEquals(ws, w))
                {
                    bagli = false;
                    bilgisayarBagli = false;
                }
                Monitor.PulseAll(kilit);
            }
        }

        private void MetinGeldi(string metin)
        {
            Dictionary<string, object> d;
            try { d = new JavaScriptSerializer().DeserializeObject(metin) as Dictionary<string, object>; }
            catch (ArgumentException) { return; }
            string t = Metin(d, "t");
            lock (kilit)
            {
                if (t == "hazir")
                {
                    bagli = true;
                    bilgisayarBagli = true.Equals(d["karsiBagli"]);
                }
                else if (t == "karsi") bilgisayarBagli = Metin(d, "durum") == "baglandi";
                else if (t == "ileti" && anahtarlar != null)
                {
                    try { IstekGeldi(SifreliIleti.Ac(anahtarlar, "bt", metin, defter, SifreliIleti.SimdiMs(), y => true).Yuk); }
                    catch (SifreliIletiHatasi) { }
                }
                Monitor.PulseAll(kilit);
            }
        }

        private void IstekGeldi(Dictionary<string, object> yuk)
        {
            gelenler.Add(yuk);
            string tur = Metin(yuk, "tur"), istek = Metin(yuk, "istek");
            if (tur == "cek-iptal") cekIstekleri.RemoveAll(d => Metin(d, "istek") == istek);
            if (tur != "cek" && tur != "yeniden-cek") return;
            cekIstekleri.Add(yuk);
            Task.Run(() => Gonder("{\"tur\":\"cek-acildi\",\"istek\":\"" + istek + "\"}"));
        }

        private void SkaGeldi(byte[] c)
        {
            lock (kilit)
            {
                if (km == null || c.Length != 58 || Encoding.ASCII.GetString(c, 0, 4) != "SKA1") return;
                byte[] m = Mac(km, new byte[] { 3, (byte)'b', (byte)'t' }, c, 4, 22, -1);
                for (int i = 0; i < 32; i++)
                    if (m[i] != c[26 + i]) return;
                SkaOnayi a = new SkaOnayi();
                a.Gonderi = new byte[16];
                Buffer.BlockCopy(c, 4, a.Gonderi, 0, 16);
                a.Durum = c[20];
                a.Kod = c[25];
                skalar.Add(a);
                Monitor.PulseAll(kilit);
            }
        }

        private bool Bekle(Func<bool> kosul, int zamanAsimiMs)
        {
            long son = Environment.TickCount + (long)zamanAsimiMs;
            lock (kilit)
            {
                while (!kosul())
                {
                    long kalan = son - Environment.TickCount;
                    if (kalan <= 0) return false;
                    Monitor.Wait(kilit, (int)kalan);
                }
                return true;
            }
        }

        private Anahtarlar Anahtar()
        {
            if (anahtarlar == null) throw new InvalidOperationException("Telefon eşleşmedi.");
            return anahtarlar;
        }

        private ClientWebSocket Soket()
        {
            lock (kilit)
            {
                if (ws == null) throw new InvalidOperationException("Telefon aktarıcıya bağlı değil.");
                return ws;
            }
        }

        private void Gonder(ClientWebSocket w, WebSocketMessageType tur, byte[] veri)
        {
            gonderKilidi.Wait();
            try
            {
                using (CancellationTokenSource c = new CancellationTokenSource(ZamanAsimiMs))
                    w.SendAsync(new ArraySegment<byte>(veri), tur, true, c.Token).Wait();
            }
            finally
            {
                gonderKilidi.Release();
            }
        }

        private int Istek(string uc, Dictionary<string, object> govde, out Dictionary<string, object> veri)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(kok + "/" + uc);
            r.Method = govde != null ? "POST" : "GET";
            r.CookieContainer = cerezler;
            r.Timeout = ZamanAsimiMs;
            if (govde != null)
            {
                byte[] b = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(govde));
                r.ContentType = "application/json; charset=utf-8";
                r.ContentLength = b.Length;
                using (Stream s = r.GetRequestStream()) s.Write(b, 0, b.Length);
            }
            HttpWebResponse y;
            try { y = (HttpWebResponse)r.GetResponse(); }
            catch (WebException e)
            {
                y = e.Response as HttpWebResponse;
                if (y == null) throw;
            }
            using (y)
            using (StreamReader o = new StreamReader(y.GetResponseStream(), Encoding.UTF8))
            {
                try { veri = new JavaScriptSerializer().DeserializeObject(o.ReadToEnd()) as Dictionary<string, object>; }
                catch (ArgumentException) { veri = null; }
                return (int)y.StatusCode;
            }
        }

        private static byte[] Mac(byte[] km, byte[] onek, byte[] c, int bas, int boy, int ikinci)
        {
            using (HMACSHA256 h = new HMACSHA256(km))
            {
                h.TransformBlock(onek, 0, onek.Length, null, 0);
                h.TransformBlock(c, bas, boy, null, 0);
                if (ikinci >= 0) h.TransformBlock(c, ikinci, c.Length - ikinci, null, 0);
                h.TransformFinalBlock(new byte[0], 0, 0);
                return h.Hash;
            }
        }

        private static byte[] Jpeg(byte[] foto)
        {
            using (MemoryStream g = new MemoryStream(foto))
            using (Image r = Image.FromStream(g))
            using (MemoryStream ms = new MemoryStream())
            {
                r.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }

        private static void U32(byte[] c, int o, uint d)
        {
            c[o] = (byte)(d >> 24);
            c[o + 1] = (byte)(d >> 16);
            c[o + 2] = (byte)(d >> 8);
            c[o + 3] = (byte)d;
        }

        private static byte[] Rastgele(int n)
        {
            byte[] b = new byte[n];
            using (RNGCryptoServiceProvider r = new RNGCryptoServiceProvider()) r.GetBytes(b);
            return b;
        }

        private static string Metin(Dictionary<string, object> d, string ad)
        {
            object o;
            return d != null && d.TryGetValue(ad, out o) ? o as string : null;
        }

        private static Dictionary<string, object> Sozluk(params object[] cift)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            for (int i = 0; i + 1 < cift.Length; i += 2) d[(string)cift[i]] = cift[i + 1];
            return d;
        }
    }

    public sealed class SkaOnayi
    {
        public byte[] Gonderi;
        public byte Durum;
        public byte Kod;
    }
}
