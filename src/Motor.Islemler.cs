using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SeldeTor
{
    public sealed partial class Motor : IDisposable
    {
        private const int ApiZamanAsimiMs = 20000;

        private CancellationTokenSource esleme;

        public string SonPanelHatasi { get; private set; }

        public void Baslat()
        {
            HazirListeler.Cekici = HazirListeleriCek;
            bool oturum;
            lock (kilit) oturum = oturumAcik;
            AkisBaslat(!oturum);
        }

        private void AkisBaslat(bool qrIlk)
        {
            CancellationTokenSource yeni = new CancellationTokenSource();
            CancellationTokenSource eski, eskiEsleme;
            lock (kilit)
            {
                if (kapandi) return;
                eski = calisma;
                calisma = yeni;
                eskiEsleme = esleme;
                esleme = null;
                durum = MotorDurumu.Baslatiliyor;
                telefonBagli = false;
                yenidenDenemeMs = 0;
                qrSuresiBitti = false;
                qrAdresi = null;
                qrBitisMs = 0;
            }
            if (eski != null) eski.Cancel();
            if (eskiEsleme != null) eskiEsleme.Cancel();
            DurumBildir();
            CancellationToken ct = yeni.Token;
            Task.Run(async delegate
            {
                try
                {
                    if (!qrIlk || await QrGirisi(ct)) await DonguAsync(ct);
                }
                catch (OperationCanceledException) { }
                catch (Exception e) { Iz("Bağlantı döngüsü durdu: " + e.Message); }
            });
        }

        public void QrYenile()
        {
            bool eslemede;
            lock (kilit) eslemede = esleme != null && oturumAcik;
            if (eslemede) TelefonuBagla();
            else AkisBaslat(true);
        }

        public void TelefonuBagla()
        {
            CancellationTokenSource yeni = new CancellationTokenSource(), eski;
            lock (kilit)
            {
                if (kapandi) return;
                eski = esleme;
                esleme = yeni;
                qrAdresi = null;
                qrBitisMs = 0;
                qrSuresiBitti = false;
            }
            if (eski != null) eski.Cancel();
            DurumBildir();
            CancellationToken ct = yeni.Token;
            Task t = Task.Run(async delegate
            {
                try { await QrDongusu("esle", ct); }
                catch (OperationCanceledException) { }
                catch (Exception e) { Iz("Telefon eşleme durdu: " + e.Message); }
            });
            SpinWait.SpinUntil(() => QrAdresi != null || QrSuresiBitti || t.IsCompleted, ApiZamanAsimiMs);
        }

        public void CikisYap()
        {
            lock (kilit)
            {
                oturumAcik = false; DuyurulariSifirla();
                csrf = null; hesap = null; abonelik = null; buCihaz = null; eslesikTelefon = null;
                telefonBagli = false;
                if (anahtarlar != null) { anahtarlar.Dispose(); anahtarlar = null; }
                eslesikGoruldu = false; anahtarNesli++; kMetni = null;
                cerezler.Clear();
                defter = new Defter();
            }
            GizliKaydet();
            Olay("cikis_yapildi");
            Iz("Çıkış yapıldı.");
            AkisBaslat(true);
        }

        public void SifreyleGiris(string eposta, string sifre, Action<string> hata)
        {
            Task.Run(() => SifreyleGirisYap(eposta, sifre, hata));
        }

        public void AbonelikYenile()
        {
            TaskCompletionSource<bool> u;
            lock (kilit) u = abonelikUyandir;
            if (u != null) u.TrySetResult(true);
        }

        public void OneGeldi()
        {
            long simdi = SifreliIleti.SimdiMs();
            bool benEski;
            lock (kilit)
            {
                if (simdi - sonOneGelmeMs < OneGelmeAraligiMs) return;
                sonOneGelmeMs = simdi;
                benEski = oturumAcik && durum == MotorDurumu.Bagli && simdi - sonBenMs > BenTazelemeMs;
            }
            AbonelikYenile();
            DuyuruTetikle();
            if (benEski) Task.Run(() => BenYenileSessiz());
        }

        public void Dispose()
        {
            CancellationTokenSource c, e;
            DogrudanKanal d;
            lock (kilit)
            {
                if (kapandi) return;
                kapandi = true;
                c = calisma;
                e = esleme;
                d = dogrudan;
                dogrudan = null;
            }
            if (c != null) c.Cancel();
            if (e != null) e.Cancel();
            duyuruIptal.Cancel();
            lock (sira) Monitor.PulseAll(sira);
            if (d != null) d.Dispose();
            Action cekici = HazirListeleriCek;
            if (cekici.Equals(HazirListeler.Cekici)) HazirListeler.Cekici = null;
        }

        private Task<bool> QrGirisi(CancellationToken ct)
        {
            return QrDongusu("giris", ct);
        }

        private async Task<bool> QrDongusu(string amac, CancellationToken ct)
        {
            bool giris = amac == "giris";
            long sonBitis = SifreliIleti.SimdiMs() + QrSureMs;
            int adim = 0;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                if (SifreliIleti.SimdiMs() >= sonBitis)
                {
                    lock (kilit) { qrSuresiBitti = true; qrBitisMs = 0; }
                    DurumBildir();
                    Iz("Karekod okutulmadı; yenileme durdu.");
                    if (!giris) return false;
                    await Task.Delay(Timeout.Infinite, ct);
                }
                ApiYaniti y = null;
                Exception ag = null;
                try
                {
                    y = await Api("qr-oturum.php", "POST", Sozluk("amac", amac, "cihaz", "bilgisayar"), ct, true);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) { ag = e; }
                string oturum = y != null ? Metin(y.Veri, "oturum") : null;
                string sir = y != null ? Metin(y.Veri, "sir") : null;
                if (ag != null || y.Durum != 200 || !Dogru(y.Veri, "ok") || !SifreliIleti.IdGecerli(oturum) || string.IsNullOrEmpty(sir))
                {
                    Iz("qr-oturum.php: " + (ag != null ? ag.Message : "" + y.Durum));
                    if (!giris)
                    {
                        lock (kilit) { qrSuresiBitti = true; qrBitisMs = 0; }
                        DurumBildir();
                        return false;
                    }
                    if (ag != null || y.Durum >= 500 || y.Durum == 429 || y.Durum == 200)
                    {
                        await GeriSayim(Beklemeler[Math.Min(adim++, Beklemeler.Length - 1)], MotorDurumu.SunucuYok, ct);
                        continue;
                    }
                    UyariVer(Metin(y.Veri, "hata") ?? ("Karekod alınamadı (" + y.Durum + ")."));
                    DurumYap(MotorDurumu.OturumKapandi, ct);
                    return false;
                }
                adim = 0;
                int sure = Math.Max(10, Math.Min(300, TamSayi(y.Veri, "sure") ?? 60));
                long bitis = SifreliIleti.SimdiMs() + sure * 1000L;
                byte[] k = new byte[32];
                using (RNGCryptoServiceProvider r = new RNGCryptoServiceProvider()) r.GetBytes(k);
                try
                {
                    string adres = SunucuKok() + "/e/#o=" + oturum + "&k=" + SifreliIleti.B64u(k);
                    lock (kilit)
                    {
                        if (giris)
                        {
                            Denetle(ct);
                            durum = MotorDurumu.QrBekliyor;
                            telefonBagli = false;
                            yenidenDenemeMs = 0;
                        }
                        qrAdresi = adres;
                        qrBitisMs = bitis;
                        qrSuresiBitti = false;
                    }
                    DurumBildir();
                    Iz("Karekod hazır (" + sure + " sn).");
                    bool okundu = false;
                    while (SifreliIleti.SimdiMs() < (okundu ? bitis + 60000 : bitis))
                    {
                        await Task.Delay(YoklamaMs, ct);
                        ApiYaniti d;
                        try
                        {
                            d = await Api("qr-durum.php", "POST", Sozluk("oturum", oturum, "sir", sir), ct, true);
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception e) { Iz("qr-durum.php: " + e.Message); continue; }
                        string dd = d.Durum == 200 ? Metin(d.Veri, "durum") : null;
                        if (dd == "tamam")
                        {
                            if (giris) Denetle(ct);
                            else ct.ThrowIfCancellationRequested();
                            EslesmeKur(k, giris ? d.Cerezler : null);
                            if (!giris)
                            {
                                lock (kilit) { if (esleme != null && esleme.Token == ct) esleme = null; }
                                Task.Run(() => BenYenileSessiz());
                            }
                            return true;
                        }
                        if (dd == "okundu" && !okundu)
                        {
                            okundu = true;
                            Iz("Karekod telefonda okundu; onay bekleniyor.");
                            if (giris) DurumYap(MotorDurumu.TelefonOnayiBekleniyor, ct);
                        }
                        else if (dd != null && Array.IndexOf(QrBitisDurumlari, dd) >= 0)
                        {
                            Iz("Karekod: " + dd);
                            break;
                        }
                    }
                }
                finally
                {
                    Array.Clear(k, 0, k.Length);
                }
            }
        }

        private void EslesmeKur(byte[] k, CookieCollection cerez)
        {
            if (cerez != null) OturumuDegistir(cerez);
            lock (kilit)
            {
                if (anahtarlar != null) anahtarlar.Dispose();
                anahtarlar = new Anahtarlar(k);
                kMetni = SifreliIleti.B64u(k);
                anahtarNesli++;
                eslesikGoruldu = false;
                defter = new Defter();
                acilamayan = 0;
                patlamada = false;
                qrAdresi = null;
                qrBitisMs = 0;
                qrSuresiBitti = false;
            }
            GizliKaydet();
            DurumBildir();
            Olay("telefon_eslesti");
            Iz("Telefon eşleşti: yeni şifreleme anahtarı kuruldu.");
        }

        private void OturumuDegistir(CookieCollection yeni)
        {
            CerezleriAl(yeni);
            lock (kilit)
            {
                oturumAcik = true;
                csrf = null;
                sonKapanisMs = 0;
                sonKapanisNedeni = null;
            }
        }

        private void CerezSil(string ad)
        {
            bool silindi;
            lock (kilit) silindi = cerezler.Remove(ad);
            if (silindi) GizliKaydet();
        }

        private static int EslesikKarari(bool anahtarVar, bool ayniNesil, bool goruldu, bool telefonVar)
        {
            if (!anahtarVar || !ayniNesil) return 0;
            if (telefonVar) return goruldu ? 0 : 1;
            return goruldu ? 2 : 0;
        }

        private void EslesmeBirakildi()
        {
            lock (kilit)
            {
                if (anahtarlar != null) { anahtarlar.Dispose(); anahtarlar = null; }
                kMetni = null;
                eslesikGoruldu = false;
                anahtarNesli++;
                defter = new Defter();
            }
            GizliKaydet();
            DurumBildir();
            Olay("eslesme_birakildi");
            UyariVer("Telefonun eşleşmesi kaldırıldı: karekodu telefonla yeniden okutun.");
        }

        private void AbonelikGuncelle(AbonelikBilgisi a)
        {
            if (a == null) return;
            lock (kilit) abonelik = a;
            DurumBildir();
        }

        private Task<ApiYaniti> Api(string uc, string yontem, Dictionary<string, object> govde, CancellationToken ct, bool belirtec)
        {
            return Task.Run(() => ApiEszamanli(uc, yontem, govde, belirtec, ct, null, null, ApiZamanAsimiMs), ct);
        }

        private ApiYaniti ApiEszamanli(string uc, string yontem, Dictionary<string, object> govde, bool belirtec,
            CancellationToken ct, byte[] ham, string icerikTuru, int zamanAsimiMs)
        {
            ct.ThrowIfCancellationRequested();
            Uri adres = new Uri(SunucuKok() + "/" + uc);
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(adres);
            r.Method = yontem;
            r.UserAgent = ua;
            r.Accept = "application/json";
            r.Timeout = zamanAsimiMs;
            r.ReadWriteTimeout = zamanAsimiMs;
            r.CookieContainer = new CookieContainer();
            if (cihazAdiBasligi != null) r.Headers["X-Cihaz-Adi"] = cihazAdiBasligi;
            lock (kilit)
            {
                foreach (KeyValuePair<string, string> c in cerezler)
                {
                    try { r.CookieContainer.Add(adres, new Cookie(c.Key, c.Value)); }
                    catch (CookieException) { }
                }
                if (belirtec && csrf != null) r.Headers["X-CSRF-Token"] = csrf;
            }
            byte[] veri = ham;
            if (veri == null && govde != null)
            {
                veri = Utf8.GetBytes(Json(govde));
                icerikTuru = "application/json; charset=utf-8";
            }
            using (ct.Register(() => { try { r.Abort(); } catch (Exception) { } }))
            {
                HttpWebResponse yanit;
                try
                {
                    if (veri != null)
                    {
                        r.ContentType = icerikTuru;
                        r.ContentLength = veri.Length;
                        using (Stream s = r.GetRequestStream()) s.Write(veri, 0, veri.Length);
                    }
                    yanit = (HttpWebResponse)r.GetResponse();
                }
                catch (WebException e)
                {
                    ct.ThrowIfCancellationRequested();
                    yanit = e.Response as HttpWebResponse;
                    if (yanit == null) throw;
                }
                using (yanit)
                {
                    ApiYaniti sonuc = new ApiYaniti();
                    sonuc.Durum = (int)yanit.StatusCode;
                    sonuc.Cerezler = yanit.Cookies;
                    string metin;
                    using (StreamReader s = new StreamReader(yanit.GetResponseStream(), Utf8)) metin = s.ReadToEnd();
                    try { sonuc.Veri = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(metin) as Dictionary<string, object>; }
                    catch (Exception) { sonuc.Veri = null; }
                    CerezleriAl(yanit.Cookies);
                    return sonuc;
                }
            }
        }

        private void CerezleriAl(CookieCollection gelen)
        {
            if (gelen == null || gelen.Count == 0) return;
            bool degisti = false;
            lock (kilit)
            {
                foreach (Cookie c in gelen)
                {
                    string eski;
                    if (c.Expired || string.IsNullOrEmpty(c.Value))
                    {
                        if (cerezler.Remove(c.Name)) degisti = true;
                    }
                    else if (!cerezler.TryGetValue(c.Name, out eski) || eski != c.Value)
                    {
                        cerezler[c.Name] = c.Value;
                        degisti = true;
                    }
                }
            }
            if (degisti) GizliKaydet();
        }

        private static bool AktariciAdresiGuvenli(string adres)
        {
            Uri u;
            if (!Uri.TryCreate(adres, UriKind.Absolute, out u)) return false;
            if (u.Scheme == "wss") return true;
            return u.Scheme == "ws" && u.IsLoopback;
        }

        public void PanelAdresiAl(Action<string> sonuc)
        {
            SonPanelHatasi = null;
            PanelAdresiAl(null, sonuc);
        }

        public void CihazAdiDegistir(string ad, int? renk, Action<bool, string> sonuc)
        {
            string temiz = CihazAdiTemizle(ad);
            bool gecerli = temiz != null && (!renk.HasValue || (renk.Value >= 0 && renk.Value < Rozet.Palet.Length));
            Task.Run(() => CihazAdiGonder(gecerli, temiz, renk ?? -1, sonuc));
        }

        public void DestekAc(string konu, string tur, string metin, bool tanilama, List<DestekEki> ekler, Action<DestekSonucu> sonuc)
        {
            string tani = tanilama ? Destek.TanilamaJson(TanilamaBilgisiAl()) : null;
            Task.Run(async delegate
            {
                DestekSonucu s;
                try
                {
                    string c;
                    lock (kilit) c = csrf;
                    if (c == null) await BenYenileSessiz();
                    string sinir = Destek.YeniSinir();
                    ApiYaniti y = DestekGonder(Destek.Govde(sinir, konu, tur, metin, tani, ekler), sinir);
                    s = Destek.Yanit(y.Durum, y.Veri);
                    Iz("destek-ac.php: " + y.Durum + " " + (s.Kod ?? ""));
                }
                catch (Exception e)
                {
                    Iz("destek-ac.php: " + e.Message);
                    s = Destek.Yanit(0, null);
                }
                if (sonuc != null)
                {
                    try { sonuc(s); }
                    catch (Exception e) { Iz("DestekAc sonucu: " + e.Message); }
                }
            });
        }

        private void DuyurulariSifirla()
        {
            duyuruNesli++;
            duyurular = new List<DuyuruBilgisi>();
            gizliDuyurular.Clear();
            sonDuyuruMs = 0;
        }

        private void DuyurulariYaz(int nesil, List<DuyuruBilgisi> liste)
        {
            lock (kilit)
            {
                if (nesil != duyuruNesli) return;
                List<DuyuruBilgisi> gorunen = new List<DuyuruBilgisi>();
                if (liste != null)
                    foreach (DuyuruBilgisi d in liste)
                        if (!gizliDuyurular.Contains(d.Id)) gorunen.Add(d);
                duyurular = gorunen;
                sonDuyuruMs = SifreliIleti.SimdiMs();
            }
            DurumBildir();
        }

        private void DuyuruTetikle()
        {
            TaskCompletionSource<bool> u;
            lock (kilit) u = duyuruUyandir;
            if (u != null) u.TrySetResult(true);
        }

        public void DuyuruKapat(long id)
        {
            int nesil;
            lock (kilit)
            {
                gizliDuyurular.Add(id);
                duyurular.RemoveAll(d => d.Id == id);
                nesil = duyuruNesli;
            }
            DurumBildir();
            Task.Run(() => DuyuruOkunduGonder(id, nesil, duyuruIptal.Token));
        }

        private void TanimAdlariTetikle()
        {
            long simdi = SifreliIleti.SimdiMs();
            lock (kilit)
            {
                if (sonTanimMs != 0 && simdi - sonTanimMs < TanimAdlariMs) return;
                sonTanimMs = simdi;
            }
            if (Interlocked.CompareExchange(ref tanimCekiliyor, 1, 0) != 0) return;
            Task.Run(() => TanimlariGetir());
        }

        private static Dictionary<string, string> TanimAdlariOku(Dictionary<string, object> veri)
        {
            Dictionary<string, object> t = Alt(veri, "tanimlar");
            if (t == null) return null;
            Dictionary<string, string> adlar = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, object> c in t)
            {
                string ad = c.Value as string;
                if (!string.IsNullOrWhiteSpace(ad)) adlar[c.Key] = ad.Trim();
            }
            return adlar;
        }

        private static string TanimAdi(string tanim, string bicim, Dictionary<string, string> adlar)
        {
            string ad;
            if (tanim != null && adlar != null && adlar.TryGetValue(tanim, out ad)) return ad;
            return tanim;
        }

        private void HazirListeleriCek()
        {
            if (Interlocked.CompareExchange(ref hazirCekiliyor, 1, 0) != 0) return;
            Task.Run(() => HazirListeleriGetir());
        }

        internal void SablonKaydet(long id, string ad, Sablon sablon, Action<bool, string, KitaplikSablonu> sonuc)
        {
            string temiz = ad != null ? ad.Trim() : null;
            string onHata = null;
            if (temiz != null && (temiz.Length == 0 || temiz.Length > 80)) onHata = SablonKaydedilemedi;
            else if (temiz != null && HazirListeler.SablonAdiVar(temiz, id)) onHata = SablonAdiVar;
            if (OnizlemeKipi)
            {
                KitaplikSablonu k = null;
                if (onHata == null)
                {
                    KitaplikSablonu eski = id > 0 ? HazirListeler.SablonBul(id) : null;
                    k = new KitaplikSablonu();
                    k.Id = id > 0 ? id : Interlocked.Increment(ref onizlemeSablonNo);
                    k.Ad = temiz ?? (eski != null ? eski.Ad : "");
                    k.Sablon = sablon ?? (eski != null ? eski.Sablon : null);
                    if (eski != null) k.Listeler = new List<long>(eski.Listeler);
                    k.Guncelleme = DateTime.Now;
                    HazirListeler.KitaplikGuncelle(k);
                }
                if (sonuc != null) sonuc(onHata == null, onHata, k);
                return;
            }
            Dictionary<string, object> govde = Sozluk("id", id);
            if (temiz != null) govde["ad"] = temiz;
            if (sablon != null) govde["sablon"] = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(Sablon.Yaz(sablon));
            KitaplikSablonu kayit = null;
            Task.Run(() => ListeIstegiGonder("sablon-kaydet.php", govde, onHata, SablonKaydedilemedi,
                veri =>
                {
                    object o;
                    IDictionary<string, object> s = veri.TryGetValue("sablon", out o) ? o as IDictionary<string, object> : null;
                    kayit = s != null ? HazirListeler.KitaplikOgesi(s) : null;
                    if (kayit != null) HazirListeler.KitaplikGuncelle(kayit);
                },
                (tamam, hata) => { if (sonuc != null) sonuc(tamam, hata, kayit); }));
        }

        internal void SablonSil(long id, Action<bool, string> sonuc)
        {
            if (OnizlemeKipi)
            {
                HazirListeler.KitaplikSil(id);
                if (sonuc != null) sonuc(true, null);
                return;
            }
            Task.Run(() => ListeIstegiGonder("sablon-sil.php", Sozluk("id", id), id > 0 ? null : SablonSilinemedi, SablonSilinemedi,
                veri => HazirListeler.KitaplikSil(id), sonuc));
        }

        internal void SablonAta(long id, List<long> listeler, Action<bool, string> sonuc)
        {
            List<long> secilen = listeler != null ? new List<long>(listeler) : new List<long>();
            if (OnizlemeKipi)
            {
                HazirListeler.SablonAtandi(id, secilen);
                if (sonuc != null) sonuc(true, null);
                return;
            }
            Task.Run(() => ListeIstegiGonder("sablon-ata.php", Sozluk("id", id, "listeler", secilen), id > 0 ? null : SablonAtanamadi, SablonAtanamadi,
                veri => HazirListeler.SablonAtandi(id, secilen), sonuc));
        }

        internal void BaskiKaydet(long listeId, BaskiAyari b, Action<bool, string> sonuc)
        {
            string onHata = listeId > 0 ? Baski.Dogrula(b) : BaskiKaydedilemedi;
            Dictionary<string, object> govde = Sozluk("liste_id", listeId, "baski", Baski.Sozluk(b));
            Task.Run(() => BaskiAyariGonder(listeId, b, govde, onHata, sonuc));
        }

        public void ListeyeOgeEkle(long listeId, string ad, string tur, bool arka, object boyut, Action<bool, string> sonuc)
        {
            string onHata = listeId > 0 && CekIstegi.AdGecerli(ad, CekIstegi.OgeAdEnCok)
                && (tur == "kimlik" || tur == "kart" || tur == "belge") ? null : ListeyeEklenemedi;
            Dictionary<string, object> govde = Sozluk("liste_id", listeId, "ad", ad, "tur", tur, "arka", arka, "boyut", boyut);
            Task.Run(() => ListeIstegiGonder("hazir-liste-oge-ekle.php", govde, onHata, ListeyeEklenemedi, null, sonuc));
        }

        internal bool CekIstegiGonder(string hedef, long? listeId, string listeAd, CekOgesi oge, out string istek, out string neden)
        {
            istek = null;
            neden = null;
            Baglanti bag;
            bool hazir;
            lock (kilit)
            {
                bag = baglanti;
                hazir = anahtarlar != null && telefonBagli && durum == MotorDurumu.Bagli;
            }
            if (!hazir || bag == null)
            {
                neden = CekIstegi.TelefonBagliDegilMetni;
                return false;
            }
            string yeni = CekIstegi.YeniIstek();
            string yuk = CekIstegi.IstekJson(yeni, listeId, listeAd, oge);
            acikIstekler.Ekle(yeni, hedef, oge, SifreliIleti.SimdiMs(), yuk);
            Task.Run(() => YukGonder(bag, yuk, "cek"));
            istek = yeni;
            return true;
        }

        internal void CekIstegiIptal(string istek)
        {
            if (acikIstekler.Kapat(istek) == null) return;
            Baglanti bag;
            lock (kilit) bag = baglanti;
            if (bag != null) Task.Run(() => YukGonder(bag, CekIstegi.IptalJson(istek), "cek-iptal"));
        }

        internal bool CekIstegiAcik(string istek)
        {
            return acikIstekler.Bul(istek, SifreliIleti.SimdiMs()) != null;
        }

        private void CekOlayi(Action<string> isleyici, string istek)
        {
            if (isleyici == null || istek == null) return;
            Bildir(() => isleyici(istek));
        }

        private void CekEklendi(string istek, TaramaKaydi kayit)
        {
            if (kayit == null) return;
            AcikIstek d = acikIstekler.Kapat(istek);
            string ad = d != null && d.Oge != null ? d.Oge.Ad : null;
            Iz("Telefonla çek: sayfa geldi.");
            if (d != null && d.KayitKlasoru == CekIstegi.YeniBelgeHedefi)
            {
                Action<string, string, string> h = CekYeniGeldi;
                if (h != null) Bildir(() => h(istek, kayit.Klasor, ad));
            }
            else
            {
                Action<string, string> h = CekGeldi;
                if (h != null) Bildir(() => h(kayit.Klasor, ad));
            }
        }

        private void KopyaGeldi(TaramaKaydi kayit, string kanal)
        {
            if (kayit == null) return;
            Iz("Tarama geldi" + kanal + ".");
            Olay("tarama_geldi");
            Baglanti bag;
            bool bagli;
            lock (kilit)
            {
                bag = baglanti;
                bagli = bag != null && anahtarlar != null && telefonBagli;
            }
            YenidenCekYuzu yuz = kayit.YenidenYuz;
            if (yuz != null && bagli)
            {
                string istek = CekIstegi.YeniIstek();
                string yuk;
                try { yuk = YenidenCek.IstekJson(istek, yuz.Oge, yuz.Yuz); }
                catch (ArgumentException) { yuk = null; }
                if (yuk != null)
                {
                    YenidenCek.Ekle(istek, kayit.Klasor, yuz, YenidenCek.BekleMs, delegate(string s)
                    {
                        string klasor;
                        YenidenCekYuzu y;
                        if (YenidenCek.Kapat(s, out klasor, out y)) TaramaBildir(kayit);
                    });
                    Task.Run(() => YukGonder(bag, yuk, "yeniden-cek"));
                    EventHandler<TaramaKaydi> h = YenidenCekBekliyor;
                    if (h != null) Bildir(() => h(this, kayit));
                    return;
                }
            }
            TaramaBildir(kayit);
        }

        private void TaramaBildir(TaramaKaydi kayit)
        {
            EventHandler<TaramaKaydi> h = TaramaGeldi;
            if (h != null) Bildir(() => h(this, kayit));
        }

        private TaramaKaydi YenidenCekGeldi(string istek, TaramaIcerigi icerik)
        {
            string klasor;
            YenidenCekYuzu yuz;
            if (!YenidenCek.Bul(istek, out klasor, out yuz)) return null;
            TaramaKaydi k = YenidenCek.Uygula(klasor, yuz, icerik);
            YenidenCek.Kapat(istek, out klasor, out yuz);
            Iz("Yeniden çekim geldi.");
            TaramaBildir(k);
            return k;
        }

        private bool EkYukMu(Dictionary<string, object> yuk)
        {
            return DogrudanYuk.YukMu(yuk) || CekIstegi.AcildiMi(yuk);
        }

        private static List<Parca> ParcalariAl(Dictionary<string, object> yuk)
        {
            List<Parca> l = new List<Parca>();
            object o;
            List<object> liste = yuk != null && yuk.TryGetValue("parcalar", out o) ? o as List<object> : null;
            if (liste == null) return l;
            foreach (object e in liste)
            {
                Dictionary<string, object> p = e as Dictionary<string, object>;
                if (p == null) continue;
                Parca parca = new Parca();
                parca.Metin = Metin(p, "metin");
                parca.Tus = Metin(p, "tus");
                l.Add(parca);
            }
            return l;
        }

        private void AcilamadiSay(string kod)
        {
            long simdi = SifreliIleti.SimdiMs();
            bool uyar;
            lock (kilit)
            {
                acilamayan++;
                uyar = !patlamada && sonAcilamayanMs > 0 && simdi - sonAcilamayanMs < 60000;
                if (uyar) patlamada = true;
                sonAcilamayanMs = simdi;
            }
            Iz("Telefondan gelen ileti açılamadı (" + kod + ").");
            Olay(Destek.OlayKodu("acilamadi_", kod));
            if (uyar) UyariVer("Telefondan gelen iletiler açılamıyor: karekodu telefonla yeniden okutun.");
        }

        private void YazmaDongusu()
        {
            while (true)
            {
                YazmaIsi isi;
                lock (sira)
                {
                    while (sira.Count == 0 && !kapandi) Monitor.Wait(sira);
                    if (kapandi) return;
                    isi = sira.Dequeue();
                }
                string sonuc;
                string cevirme = null;
                string adres = WebAdresi(isi.Parcalar);
                if (SifreliIleti.SimdiMs() - isi.AlinmaMs > YazmaEskimeMs)
                {
                    sonuc = "zaman";
                }
                else if (adres != null && ayarlar.WebAdresiTarayicida)
                {
                    Func<string, bool> ac = TarayicidaAc;
                    sonuc = ac != null && ac(adres) ? "acildi" : "yazilamadi";
                }
                else
                {
                    YazmaSonucu r;
                    try { r = yazici.Yaz(isi.Parcalar); }
                    catch (Exception e) { Iz("Yazılamadı: " + e.Message); r = YazmaSonucu.Yazilamadi; }
                    sonuc = r == YazmaSonucu.Yazildi ? "yazildi" : r == YazmaSonucu.TusIzinsiz ? "tus_izinsiz" : "yazilamadi";
                    Yazici y = yazici as Yazici;
                    if (y != null) cevirme = y.SonCevirme;
                }
                Iz("Okuma: " + sonuc);
                Baglanti bag;
                lock (kilit) bag = baglanti;
                try
                {
                    bool iyi = sonuc == "yazildi" || sonuc == "acildi";
                    OnayGonder(bag, iyi ? sonuc : "hata", isi.Id, iyi ? null : sonuc, CancellationToken.None).Wait(10000);
                }
                catch (Exception e) { Iz("Onay gönderilemedi: " + e.Message); }
                OkumaBildir(isi, sonuc, cevirme);
            }
        }

        private static string WebAdresi(List<Parca> parcalar)
        {
            string adres = null;
            foreach (Parca p in parcalar)
            {
                if (!string.IsNullOrEmpty(p.Tus)) continue;
                if (adres != null) return null;
                adres = p.Metin;
            }
            Uri u;
            if (adres == null || adres.IndexOf(' ') >= 0 || !Uri.TryCreate(adres, UriKind.Absolute, out u)) return null;
            return u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps ? adres : null;
        }

        private async Task IkiliIsle(Baglanti bag, byte[] veri, CancellationToken ct)
        {
            if (GoruntuAktarim.SihirMi(veri, GoruntuAktarim.SihirP)) await KopyaCercevesiIsle(bag, veri, ct);
            else AcilamadiSay("bicim");
        }

        private void DogrudanIsle(string tur, Dictionary<string, object> yuk)
        {
            string oturum = DogrudanYuk.Alan(yuk, "oturum");
            Baglanti bag;
            lock (kilit) bag = baglanti;
            if (tur == "rtc-kapat")
            {
                DogrudanKanal k;
                lock (kilit) k = dogrudan;
                if (k != null) k.Kapat(oturum);
                return;
            }
            if (!DogrudanKanal.Kullanilabilir())
            {
                Iz("Doğrudan kanal kullanılamıyor (WebView2 yok); aktarıcı kullanılacak.");
                Task.Run(() => YukGonder(bag, DogrudanYuk.KapatYuku(oturum), "rtc-kapat"));
                return;
            }
            DogrudanKanal d = DogrudanKanalAl();
            if (d != null) d.Teklif(oturum, DogrudanYuk.Alan(yuk, "sdp"));
        }

        private DogrudanKanal DogrudanKanalAl()
        {
            lock (kilit)
            {
                if (kapandi) return null;
                if (dogrudan != null) return dogrudan;
                DogrudanKanal d = new DogrudanKanal(Path.Combine(Ayarlar.Klasor, "webview2"));
                d.Iz += Iz;
                d.YanitHazir += (oturum, sdp) =>
                {
                    Baglanti b;
                    lock (kilit) b = baglanti;
                    Task.Run(() => YukGonder(b, DogrudanYuk.YanitYuku(oturum, sdp), "rtc-yanit"));
                };
                d.IkiliGeldi += (oturum, cerceve) =>
                {
                    if (!GoruntuAktarim.SihirMi(cerceve, GoruntuAktarim.SihirP)) return;
                    List<byte[]> yanitlar;
                    TaramaKaydi kayit;
                    lock (kopyaKilidi) yanitlar = kopyaAlici.CerceveGeldi(cerceve, out kayit);
                    foreach (byte[] y in yanitlar) d.Gonder(oturum, y);
                    KopyaGeldi(kayit, " (doğrudan)");
                };
                dogrudan = d;
                return d;
            }
        }
    }
}
