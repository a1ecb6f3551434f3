using System;
using System.Threading;
using System.Threading.Tasks;

namespace SeldeTor
{
    public sealed partial class Motor : IDisposable
    {
        // Döngü: önce oturum yenilenir, sonra node-jeton.php'den jeton ve adres alınır, ardından aktarıcıya bağlanılır.
        // 401 → QR girişi denenir; olmazsa döngü biter. 402 → abonelik beklenir, sonra hemen yeniden denenir.
        // Hata/kopma → geri sayım, döngü sürer.
        private async Task DonguAsync(CancellationToken ct)
        {
            int adim = 0;
            int yeniAnahtarSayac = 0;
            bool sunucuHatasiUyarildi = false;
            bool adresGuvensiz = false;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                int st = 0; string hata = null, neden = null, jeton0 = null, adres0 = null;
                Exception ag = null;
                try
                {
                    ApiYaniti y = await BenYenile(ct);
                    st = y.Durum; hata = Metin(y.Veri, "hata"); neden = Metin(y.Veri, "neden");
                    if (st == 200)
                    {
                        ApiYaniti yj = await Api("node-jeton.php", "GET", null, ct, true);
                        st = yj.Durum; hata = Metin(yj.Veri, "hata"); neden = Metin(yj.Veri, "neden");
                        if (st == 200 && Dogru(yj.Veri, "ok")) { jeton0 = Metin(yj.Veri, "jeton"); adres0 = Metin(yj.Veri, "adres"); }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) { ag = e; }

                int bekle = 0;
                MotorDurumu yeniDurum = MotorDurumu.SunucuYok;
                if (ag != null)
                {
                    Iz("Sunucuya ulaşılamadı: " + ag.Message); Olay("sunucu_yok");
                    bekle = Beklemeler[Math.Min(adim++, Beklemeler.Length - 1)];
                }
                else if (st == 401)
                {
                    if (await OturumKapandiIsle(neden, ct)) { adim = 0; yeniAnahtarSayac = 0; continue; } // QR tamam → hemen ulaş
                    return;
                }
                else if (st == 402)
                {
                    await AbonelikBekle(ct);
                    continue; // uyandır/öne gel/AbonelikYenile → hemen yeniden dene
                }
                else if (st == 200 && jeton0 != null && adres0 != null)
                {
                    Olay("sunucu_baglandi");
                    if (!AktariciAdresiGuvenli(adres0))
                    {
                        // Güvensiz adrese bağlanılmaz; uyarı yalnız bir kez verilir.
                        if (!adresGuvensiz) { adresGuvensiz = true; UyariVer("Aktarıcı adresi güvenli değil: wss:// gerekli (ws:// yalnız localhost'ta)."); }
                        bekle = 60;
                    }
                }
                else if (st >= 500 || st == 200)
                {
                    Iz("Sunucu hatası: " + st); Olay("sunucu_hatasi");
                    bekle = Beklemeler[Math.Min(adim++, Beklemeler.Length - 1)];
                }
                else
                {
                    if (!sunucuHatasiUyarildi) { sunucuHatasiUyarildi = true; UyariVer(hata ?? ("Sunucu bağlantıyı reddetti (" + st + ").")); }
                    bekle = 60; yeniDurum = MotorDurumu.Baslatiliyor;
                }

                if (bekle > 0) await GeriSayim(bekle, yeniDurum, ct);
                else
                {
                    bool ilan = false;
                    lock (kilit) { Denetle(ct); ilan = (durum != MotorDurumu.SunucuYok && durum != MotorDurumu.Baslatiliyor); if (ilan) durum = MotorDurumu.Baslatiliyor; }
                    if (ilan) DurumBildir(); // yeniden bağlanana kadar ekran eski durumda kalmasın
                    Baglanti bag = new Baglanti();
                    int nihai = await BaglantiDongusu(bag, adres0, jeton0, ct);
                    lock (kilit) { telefonBagli = false; }
                    Olay("aktarici_koptu");
                    if (bag.HazirGeldi) { adim = 0; yeniAnahtarSayac = 0; sunucuHatasiUyarildi = false; }
                    // Hesap başka bir bilgisayarda açıldıysa döngü biter; kendiliğinden yeniden bağlanılmaz.
                    if (nihai == 4002 || bag.Neden == "baska_cihazda_acildi")
                    {
                        lock (kilit) { KapanisiKaydet("baska_cihazda_acildi"); }
                        GizliKaydet();
                        DurumYap(MotorDurumu.BaskaCihazdaAcildi, ct);
                        Olay("baska_cihazda_acildi");
                        UyariVer("Hesabınız başka bir bilgisayarda açıldı; bu bilgisayarda barkod yazma durdu.");
                        return;
                    }
                    if (bag.HemenYeniden) { continue; }
                    if ((nihai == 4001 || nihai == 4003 || nihai == 4004) && yeniAnahtarSayac < 3)
                    {
                        yeniAnahtarSayac++; await Task.Delay(500, ct); continue;
                    }
                    bekle = Beklemeler[Math.Min(adim++, Beklemeler.Length - 1)];
                    await GeriSayim(bekle, MotorDurumu.SunucuYok, ct);
                }
            }
        }

        // 401: tüm durumu sil, karekodu yeniden aç, "Giriş" bekle. Tamam → true.
        private async Task<bool> OturumKapandiIsle(string neden, CancellationToken ct)
        {
            lock (kilit)
            {
                Denetle(ct);
                oturumAcik = false; DuyurulariSifirla();
                csrf = null; hesap = null; abonelik = null; buCihaz = null; eslesikTelefon = null;
                telefonBagli = false;
                if (anahtarlar != null) { anahtarlar.Dispose(); anahtarlar = null; }
                eslesikGoruldu = false; anahtarNesli++; kMetni = null;
                durum = MotorDurumu.OturumKapandi;
                KapanisiKaydet(neden);
            }
            GizliKaydet();
            DurumBildir();
            Olay(Destek.OlayKodu("oturum_kapandi_", neden));
            UyariVer("Oturum kapandı: programdaki karekodu telefonla yeniden okutun.");
            return await QrGirisi(ct);
        }

        // 402 abonelik kapalı: ilk iki saat sık, sonra beş dakikada bir yeniden denetlenir.
        // AbonelikYenile ya da pencere öne gelince bekleme hemen biter. Döngü çağıran yeniden dener.
        private async Task AbonelikBekle(CancellationToken ct)
        {
            TaskCompletionSource<bool> auyan = new TaskCompletionSource<bool>();
            bool ilk;
            lock (kilit)
            {
                Denetle(ct);
                ilk = (durum != MotorDurumu.AbonelikKapali);
                durum = MotorDurumu.AbonelikKapali; telefonBagli = false; yenidenDenemeMs = 0;
                abonelikUyandir = auyan;
            }
            long simdi = SifreliIleti.SimdiMs();
            if (ilk) { lock (kilit) { abonelikKapandiMs = simdi; } DurumBildir(); Iz("Abonelik kapalı (402): iki saat dakikada bir, sonra beş dakikada bir; pencere öne gelince ya da AbonelikYenile ile hemen yeniden denetlenecek."); Olay("abonelik_bitti"); }
            long kapalı; lock (kilit) { kapalı = abonelikKapandiMs; }
            int bekle = (simdi - kapalı) < AbonelikSikSureMs ? AbonelikDenetimMs : 300000;
            await Task.WhenAny(Task.Delay(bekle, ct), auyan.Task);
            ct.ThrowIfCancellationRequested();
        }

        private async Task GeriSayim(int sn, MotorDurumu d, CancellationToken ct)
        {
            long bitis = SifreliIleti.SimdiMs() + sn * 1000L;
            lock (kilit) { Denetle(ct); durum = d; telefonBagli = false; yenidenDenemeMs = bitis; }
            DurumBildir();
            Iz(d + ": " + sn + " sn sonra yeniden denenecek.");
            // Parça parça beklenir; arayüz her saniye geri sayımı çizer.
            while (true)
            {
                long kalan = bitis - SifreliIleti.SimdiMs();
                if (kalan <= 0) break;
                await Task.Delay((int)Math.Min(kalan, 1000), ct);
                DurumBildir();
            }
            lock (kilit) { Denetle(ct); yenidenDenemeMs = 0; }
        }
    }
}
