// Stands in for the SeldeTor web API: the *.php paths Motor and the phone call, answered on HttpListener.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SeldeTor.Sunucu
{
    public sealed partial class SahteSunucu
    {
        private static readonly string[] QrBitmis = { "suresi_doldu", "kullanildi", "reddedildi" };
        private static readonly string[] CsrfYollari = { "cihaz-adi.php", "duyuru-okundu.php", "panel-bileti.php", "hazir-liste-baski-kaydet.php",
            "hazir-liste-oge-ekle.php", "sablon-kaydet.php", "sablon-sil.php", "sablon-ata.php", "destek-ac.php" };

        private readonly Dictionary<string, object> liste = Sozluk("id", 1, "ad", "Personel dosyası",
            "ogeler", new List<object> { Sozluk("ad", "Kimlik", "tur", "kimlik", "arka", true, "zorunlu", true, "boyut", null) },
            "sablon_id", null, "baski", null);
        private readonly Dictionary<long, Dictionary<string, object>> sablonlar = new Dictionary<long, Dictionary<string, object>>();
        private readonly List<Dictionary<string, object>> duyurular = new List<Dictionary<string, object>>();
        private readonly HashSet<int> okunanDuyurular = new HashSet<int>();
        private long sonSablonId;
        private int sonDestekNo;

        public int DuyuruEkle(string baslik, string metin)
        {
            lock (kilit)
            {
                int id = duyurular.Count + 1;
                duyurular.Add(Sozluk("id", id, "baslik", baslik, "metin", metin, "tur", "bilgi",
                    "tarih", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"), "bitis", null));
                return id;
            }
        }

        private async Task Dinle()
        {
            while (true)
            {
                HttpListenerContext b;
                try { b = await dinleyici.GetContextAsync(); }
                catch (Exception) { return; }
                Task.Run(() => Isle(b));
            }
        }

        private void Isle(HttpListenerContext b)
        {
            Yanit y;
            string yol = b.Request.Url.AbsolutePath.TrimStart('/');
            try
            {
                Istek i = new Istek();
                i.Yol = yol;
                byte[] ham;
                using (MemoryStream ms = new MemoryStream())
                {
                    b.Request.InputStream.CopyTo(ms);
                    ham = ms.ToArray();
                }
                if (ham.Length > 0 && (b.Request.ContentType ?? "").StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
                {
                    try { i.Govde = new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(ham)) as Dictionary<string, object>; }
                    catch (ArgumentException) { i.Govde = null; }
                }
                i.Csrf = b.Request.Headers["X-CSRF-Token"];
                string ad = b.Request.Headers["X-Cihaz-Adi"];
                i.CihazAdi = ad != null ? Uri.UnescapeDataString(ad) : null;
                string cerez = CerezDegeri(b.Request.Headers["Cookie"], CerezAdi);
                lock (kilit)
                {
                    if (cerez != null) oturumlar.TryGetValue(cerez, out i.Oturum);
                }
                y = Yanitla(i);
            }
            catch (Exception e)
            {
                y = Hata(500, "sunucu", e.Message);
            }
            Iz(b.Request.HttpMethod + " " + yol + " → " + y.Durum);
            try
            {
                byte[] veri = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(y.Veri));
                b.Response.StatusCode = y.Durum;
                b.Response.ContentType = "application/json; charset=utf-8";
                if (y.Cerez != null) b.Response.AppendHeader("Set-Cookie", CerezAdi + "=" + y.Cerez + "; Path=/; HttpOnly");
                b.Response.ContentLength64 = veri.Length;
                b.Response.OutputStream.Write(veri, 0, veri.Length);
                b.Response.Close();
            }
            catch (Exception) { }
        }

        private Yanit Yanitla(Istek i)
        {
            switch (i.Yol)
            {
                case "giris.php": return Giris(i);
                case "qr-oturum.php": return QrOturumAc(i);
                case "qr-durum.php": return QrDurumu(i);
                case "qr-telefon.php": return QrTelefon(i);
            }
            if (i.Oturum == null) return new Yanit(401, Sozluk("ok", false, "kod", "oturum_yok", "neden", "oturum_yok"));
            switch (i.Yol)
            {
                case "ben.php": return Ben(i);
                case "node-jeton.php": return JetonVer(i);
                case "duyurular.php":
                    lock (kilit) return new Yanit(200, Sozluk("ok", true, "duyurular", duyurular.FindAll(d => !okunanDuyurular.Contains((int)d["id"]))));
                case "tanimlar.php": return new Yanit(200, Sozluk("ok", true, "tanimlar", Sozluk("urun", "Ürün barkodu", "fatura", "Fatura")));
                case "hazir-listeler.php": return HazirListeler();
            }
            if (Array.IndexOf(CsrfYollari, i.Yol) < 0) return Hata(404, "yok", "Bulunamadı.");
            if (i.Csrf == null || i.Csrf != i.Oturum.Csrf) return Hata(403, "csrf", "Oturum belirteci geçersiz.");
            switch (i.Yol)
            {
                case "cihaz-adi.php": return CihazAdi(i);
                case "duyuru-okundu.php":
                    lock (kilit)
                    {
                        long id = Sayi(i.Govde, "id");
                        if (id < 1 || id > duyurular.Count) return Hata(404, "yok", "Duyuru bulunamadı.");
                        okunanDuyurular.Add((int)id);
                    }
                    return new Yanit(200, Sozluk("ok", true));
                case "panel-bileti.php": return new Yanit(200, Sozluk("ok", true, "bilet", Rastgele(32)));
                case "hazir-liste-baski-kaydet.php": return ListeDegistir(i, "baski");
                case "hazir-liste-oge-ekle.php": return ListeDegistir(i, "ogeler");
                case "sablon-kaydet.php": return SablonKaydet(i);
                case "sablon-sil.php": return SablonSil(i);
                case "sablon-ata.php": return SablonAta(i);
                case "destek-ac.php":
                    lock (kilit) return new Yanit(201, Sozluk("ok", true, "no", "T-" + (++sonDestekNo)));
            }
            return Hata(404, "yok", "Bulunamadı.");
        }

        private Yanit Giris(Istek i)
        {
            if (Metin(i.Govde, "eposta") != Eposta || Metin(i.Govde, "sifre") != Sifre)
                return new Yanit(401, Sozluk("ok", false, "hata", "E-posta ya da şifre yanlış."));
            Oturum o = OturumAc(Metin(i.Govde, "cihaz") == "telefon" ? "telefon" : "bilgisayar", i.CihazAdi);
            Yanit y = new Yanit(200, Sozluk("ok", true, "durum", "tamam"));
            y.Cerez = o.Belirtec;
            return y;
        }

        private Yanit QrOturumAc(Istek i)
        {
            string amac = Metin(i.Govde, "amac");
            if (amac != "giris" && amac != "esle") return Hata(400, "bicim", "Geçersiz istek.");
            if (amac == "esle" && i.Oturum == null) return new Yanit(401, Sozluk("ok", false, "kod", "oturum_yok", "neden", "oturum_yok"));
            QrOturumu q = new QrOturumu();
            q.Id = Rastgele(16);
            q.Sir = Rastgele(32);
            q.Amac = amac;
            q.BitisMs = SifreliIleti.SimdiMs() + QrSuresiSn * 1000L;
            q.Durum = "bekliyor";
            lock (kilit) qrOturumlari[q.Id] = q;
            return new Yanit(200, Sozluk("ok", true, "oturum", q.Id, "sir", q.Sir, "sure", QrSuresiSn));
        }

        private Yanit QrDurumu(Istek i)
        {
            QrOturumu q;
            string durum;
            bool giris = false;
            lock (kilit)
            {
                string id = Metin(i.Govde, "oturum");
                if (id == null || !qrOturumlari.TryGetValue(id, out q)) return new Yanit(200, Sozluk("ok", true, "durum", "yok"));
                if (q.Sir != Metin(i.Govde, "sir")) return new Yanit(200, Sozluk("ok", true, "durum", "gecersiz"));
                QrSuresi(q);
                durum = q.Durum;
                if (durum == "tamam")
                {
                    q.Durum = "kullanildi";
                    giris = q.Amac == "giris";
                }
            }
            Yanit y = new Yanit(200, Sozluk("ok", true, "durum", durum));
            if (giris) y.Cerez = OturumAc("bilgisayar", i.CihazAdi).Belirtec;
            return y;
        }

        private Yanit QrTelefon(Istek i)
        {
            if (i.Oturum == null || i.Oturum.Cihaz.Tur != "telefon") return new Yanit(401, Sozluk("ok", false, "kod", "oturum_yok", "neden", "oturum_yok"));
            string islem = Metin(i.Govde, "islem");
            lock (kilit)
            {
                QrOturumu q;
                string id = Metin(i.Govde, "oturum");
                if (id == null || !qrOturumlari.TryGetValue(id, out q)) return Hata(404, "yok", "Karekod bulunamadı.");
                QrSuresi(q);
                if (Array.IndexOf(QrBitmis, q.Durum) >= 0 || q.Durum == "tamam") return Hata(409, q.Durum, "Karekod artık geçerli değil.");
                if (islem == "okundu") q.Durum = "okundu";
                else if (islem == "onayla")
                {
                    q.Durum = "tamam";
                    eslesikTelefon = i.Oturum.Cihaz;
                }
                else if (islem == "reddet") q.Durum = "reddedildi";
                else return Hata(400, "bicim", "Geçersiz işlem.");
            }
            return new Yanit(200, Sozluk("ok", true));
        }

        private static void QrSuresi(QrOturumu q)
        {
            long simdi = SifreliIleti.SimdiMs();
            if ((q.Durum == "bekliyor" && simdi > q.BitisMs) || (q.Durum == "okundu" && simdi > q.BitisMs + 60000)) q.Durum = "suresi_doldu";
        }

        private Yanit Ben(Istek i)
        {
            lock (kilit)
            {
                return new Yanit(odendi ? 200 : 402, Sozluk("ok", odendi, "kod", odendi ? null : "abonelik", "csrf", i.Oturum.Csrf,
                    "kullanici", Sozluk("ad", "Deneme Kullanıcı", "eposta", Eposta, "rol", "ana",
                        "cihaz", CihazBilgisi(i.Oturum.Cihaz), "eslesik_telefon", CihazBilgisi(eslesikTelefon)),
                    "firma", Sozluk("ad", "Deneme Firması"),
                    "abonelik", AbonelikBilgisi()));
            }
        }

        private Yanit JetonVer(Istek i)
        {
            lock (kilit)
            {
                if (!odendi) return new Yanit(402, Sozluk("ok", false, "kod", "abonelik", "abonelik", AbonelikBilgisi()));
                Jeton j = new Jeton();
                j.Oturum = i.Oturum;
                j.BitisMs = SifreliIleti.SimdiMs() + JetonSuresiMs;
                string jeton = Rastgele(32);
                jetonlar[jeton] = j;
                return new Yanit(200, Sozluk("ok", true, "jeton", jeton, "adres", AktariciAdresi, "abonelik", AbonelikBilgisi()));
            }
        }

        private Yanit CihazAdi(Istek i)
        {
            string ad = Metin(i.Govde, "ad");
            ad = ad != null ? ad.Trim() : null;
            object id, renk;
            if (i.Govde == null || !i.Govde.TryGetValue("cihaz_id", out id) || !(id is int) || (int)id != i.Oturum.Cihaz.Id
                || string.IsNullOrEmpty(ad) || ad.Length > 40 || !i.Govde.TryGetValue("renk", out renk) || !(renk is int))
                return Hata(400, "bicim", "Cihaz adı kaydedilemedi.");
            lock (kilit)
            {
                i.Oturum.Cihaz.Ad = ad;
                i.Oturum.Cihaz.Renk = (int)renk;
                return new Yanit(200, Sozluk("ok", true, "cihaz", CihazBilgisi(i.Oturum.Cihaz)));
            }
        }

        private Yanit HazirListeler()
        {
            lock (kilit)
            {
                List<object> s = new List<object>();
                foreach (Dictionary<string, object> d in sablonlar.Values) s.Add(d);
                return new Yanit(200, Sozluk("ok", true, "listeler", new List<object> { liste }, "sablonlar", s));
            }
        }

        private Yanit ListeDegistir(Istek i, string alan)
        {
            object id;
            if (i.Govde == null || !i.Govde.TryGetValue("liste_id", out id) || !(id is int) || (int)id != 1)
                return Hata(404, "yok", "Liste bulunamadı.");
            lock (kilit)
            {
                if (alan == "baski") liste["baski"] = i.Govde.ContainsKey("baski") ? i.Govde["baski"] : null;
                else ((List<object>)liste["ogeler"]).Add(Sozluk("ad", Metin(i.Govde, "ad"), "tur", Metin(i.Govde, "tur"),
                    "arka", i.Govde.ContainsKey("arka") && true.Equals(i.Govde["arka"]), "zorunlu", false,
                    "boyut", i.Govde.ContainsKey("boyut") ? i.Govde["boyut"] : null));
            }
            return new Yanit(200, Sozluk("ok", true));
        }

        private Yanit SablonKaydet(Istek i)
        {
            long id = Sayi(i.Govde, "id");
            lock (kilit)
            {
                Dictionary<string, object> s;
                if (id > 0 && !sablonlar.TryGetValue(id, out s)) return Hata(404, "yok", "Şablon bulunamadı.");
                if (id <= 0)
                {
                    if (string.IsNullOrWhiteSpace(Metin(i.Govde, "ad")) || !i.Govde.ContainsKey("sablon")) return Hata(400, "bicim", "Şablon kaydedilemedi.");
                    id = ++sonSablonId;
                    s = Sozluk("id", id, "hazir", false, "listeler", new List<object>());
                    sablonlar[id] = s;
                }
                s = sablonlar[id];
                if (i.Govde.ContainsKey("ad")) s["ad"] = Metin(i.Govde, "ad");
                if (i.Govde.ContainsKey("sablon")) s["sablon"] = i.Govde["sablon"];
                s["guncelleme"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                return new Yanit(200, Sozluk("ok", true, "sablon", s));
            }
        }

        private Yanit SablonSil(Istek i)
        {
            lock (kilit)
            {
                if (!sablonlar.Remove(Sayi(i.Govde, "id"))) return Hata(404, "yok", "Şablon bulunamadı.");
                if (Equals(liste["sablon_id"], Sayi(i.Govde, "id"))) liste["sablon_id"] = null;
            }
            return new Yanit(200, Sozluk("ok", true));
        }

        private Yanit SablonAta(Istek i)
        {
            lock (kilit)
            {
                Dictionary<string, object> s;
                long id = Sayi(i.Govde, "id");
                if (!sablonlar.TryGetValue(id, out s)) return Hata(404, "yok", "Şablon bulunamadı.");
                object l;
                List<object> atanan = i.Govde.TryGetValue("listeler", out l) && l is object[] ? new List<object>((object[])l) : new List<object>();
                s["listeler"] = atanan;
                bool atandi = atanan.Exists(x => Convert.ToInt64(x) == 1);
                foreach (Dictionary<string, object> d in sablonlar.Values)
                    if (atandi && d != s) ((List<object>)d["listeler"]).RemoveAll(x => Convert.ToInt64(x) == 1);
                if (atandi) liste["sablon_id"] = id;
                else if (Equals(liste["sablon_id"], id)) liste["sablon_id"] = null;
            }
            return new Yanit(200, Sozluk("ok", true));
        }

        private Dictionary<string, object> AbonelikBilgisi()
        {
            return Sozluk("tur", "yillik", "asama", odendi ? "aktif" : "bitti", "paketAd", "Deneme paketi",
                "bitis", odendi ? DateTime.UtcNow.AddDays(30).ToString("yyyy-MM-dd") : DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-dd"),
                "kalanGun", odendi ? 30 : 0, "ekSureBitis", null, "moduller", new List<string>(moduller));
        }

        private static Dictionary<string, object> CihazBilgisi(Cihaz c)
        {
            if (c == null) return null;
            return Sozluk("id", c.Id, "ad", c.Ad, "renk", c.Renk >= 0 ? (object)c.Renk : null, "tur", c.Tur);
        }

        private static string CerezDegeri(string baslik, string ad)
        {
            if (baslik == null) return null;
            foreach (string parca in baslik.Split(';'))
            {
                int e = parca.IndexOf('=');
                if (e > 0 && parca.Substring(0, e).Trim() == ad) return parca.Substring(e + 1).Trim();
            }
            return null;
        }

        private static Yanit Hata(int durum, string kod, string hata)
        {
            return new Yanit(durum, Sozluk("ok", false, "kod", kod, "hata", hata));
        }

        private static string Metin(Dictionary<string, object> d, string ad)
        {
            object o;
            return d != null && d.TryGetValue(ad, out o) ? o as string : null;
        }

        private static long Sayi(Dictionary<string, object> d, string ad)
        {
            object o;
            return d != null && d.TryGetValue(ad, out o) && (o is int || o is long) ? Convert.ToInt64(o) : 0;
        }

        private static Dictionary<string, object> Sozluk(params object[] cift)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            for (int i = 0; i + 1 < cift.Length; i += 2) d[(string)cift[i]] = cift[i + 1];
            return d;
        }

        private sealed class Istek
        {
            public string Yol;
            public Dictionary<string, object> Govde;
            public string Csrf;
            public string CihazAdi;
            public Oturum Oturum;
        }

        private sealed class Yanit
        {
            public readonly int Durum;
            public readonly Dictionary<string, object> Veri;
            public string Cerez;

            public Yanit(int durum, Dictionary<string, object> veri)
            {
                Durum = durum;
                Veri = veri;
            }
        }
    }
}
