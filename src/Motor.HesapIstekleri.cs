/*
 * Account-related server requests of the Motor class: saving this device's name and colour,
 * marking an announcement as read, password login, getting a panel ticket, and a quiet profile
 * refresh. The device-name, announcement and panel requests copy the shared csrf value under kilit
 * and call BenYenile first when it is missing. All of these requests then send a POST through Api.
 * Exceptions from the requests are caught and written with Iz. Results reach callers through a
 * callback, directly or via Bildir.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SeldeTor
{
  public sealed partial class Motor : IDisposable
  {
    // Bu bilgisayarın cihaz adını ve rengini sunucuya kaydeder; CSRF
    // reddinde oturumu yenileyip bir kez daha dener.
    private async Task CihazAdiGonder(bool gecerli, string temiz, int renk, Action<bool, string> sonuc)
    {
      // These defaults are what the callback receives when gecerli is false or the request throws:
      // failure with the AdKaydedilemedi message.
      bool tamam = false;
      string hata = AdKaydedilemedi;
      if (gecerli)
      {
        try
        {
          string c;
          int cihazId;
          // Both values are read under the lock so they form one consistent snapshot. A device id
          // of 0 means no device record is known yet.
          lock (kilit)
          {
            c = csrf;
            cihazId = buCihaz != null ? buCihaz.Id : 0;
          }
          // After the refresh only the device id is read again; the local csrf copy is not used
          // further.
          if (c == null || cihazId == 0)
          {
            await BenYenile(CancellationToken.None);
            lock (kilit)
            {
              cihazId = buCihaz != null ? buCihaz.Id : 0;
            }
          }
          // The body is built once, so the retry below sends exactly the same values.
          Dictionary<string, object> govde = Sozluk(new object[] { "cihaz_id", cihazId, "ad", temiz, "renk", renk });
          ApiYaniti yanit = await Api("cihaz-adi.php", "POST", govde, CancellationToken.None, true);
          // A 403 with code "csrf" triggers one refresh and one resend. A second rejection falls
          // through to the error branch.
          if (yanit.Durum == 403 && Metin(yanit.Veri, "kod") == "csrf")
          {
            await BenYenile(CancellationToken.None);
            yanit = await Api("cihaz-adi.php", "POST", govde, CancellationToken.None, true);
          }
          Iz("cihaz-adi.php: " + yanit.Durum + " " + (Metin(yanit.Veri, "kod") ?? ""));
          if (yanit.Durum == 200 && Dogru(yanit.Veri, "ok"))
          {
            // The server's returned device record is preferred. When it is absent, the record is
            // rebuilt from the values that were sent.
            CihazBilgisi yeni = CihazOku(Alt(yanit.Veri, "cihaz"), "bilgisayar");
            if (yeni == null)
            {
              yeni = new CihazBilgisi { Id = cihazId, Ad = temiz, Renk = renk, Tur = "bilgisayar" };
            }
            lock (kilit)
            {
              buCihaz = yeni;
            }
            tamam = true;
            hata = null;
          }
          else
          {
            // The server's error text replaces the default message only when it is not blank.
            string h = Metin(yanit.Veri, "hata");
            if (!string.IsNullOrWhiteSpace(h))
            {
              hata = h.Trim();
            }
          }
        }
        catch (Exception e)
        {
          Iz("cihaz-adi.php: " + e.Message);
        }
      }
      if (tamam)
      {
        DurumBildir();
      }
      if (sonuc != null)
      {
        // Exceptions thrown by the callback are logged so they do not fault this task.
        try
        {
          sonuc(tamam, hata);
        }
        catch (Exception e)
        {
          Iz("CihazAdiDegistir sonucu: " + e.Message);
        }
      }
    }

    // Duyurunun okunduğunu bildirir; bildirilemezse duyuru yeniden görünür.
    private async Task DuyuruOkunduGonder(long id, int nesil, CancellationToken ct)
    {
      bool tamam = false;
      try
      {
        string c;
        lock (kilit)
        {
          c = csrf;
        }
        if (c == null)
        {
          await BenYenile(ct);
        }
        ApiYaniti yanit = await Api("duyuru-okundu.php", "POST", Sozluk(new object[] { "id", id }), ct, true);
        // && binds tighter than ||, so this reads as (200 and ok) or 404. A 404 therefore also
        // counts as done, and the announcement stays hidden.
        tamam = yanit.Durum == 200 && Dogru(yanit.Veri, "ok") || yanit.Durum == 404;
        Iz("duyuru-okundu.php: " + yanit.Durum);
        if (yanit.Durum == 401)
        {
          DuyurulariYaz(nesil, null);
        }
      }
      catch (Exception e)
      {
        Iz("duyuru-okundu.php: " + e.Message);
      }
      // On failure the id leaves gizliDuyurular, so the announcement shows again. This happens
      // only if duyuruNesli still equals nesil, which leaves a newer announcement set untouched.
      if (!tamam)
      {
        lock (kilit)
        {
          if (duyuruNesli == nesil)
          {
            gizliDuyurular.Remove(id);
          }
        }
      }
    }

    // E-posta ve şifreyle giriş; başarılıysa eşleşme anahtarları sıfırlanır
    // ve akış başlatılır.
    private async Task SifreyleGirisYap(string eposta, string sifre, Action<string> hata)
    {
      string mesaj = null;
      try
      {
        ApiYaniti yanit = await Api("giris.php", "POST", Sozluk(new object[] { "eposta", eposta ?? "", "sifre", sifre ?? "", "cihaz", "bilgisayar" }), CancellationToken.None, true);
        string durum = Metin(yanit.Veri, "durum");
        // Only a 200 with ok and durum "tamam" is a completed login. Any other durum ends in an
        // error message.
        if (yanit.Durum == 200 && Dogru(yanit.Veri, "ok") && durum == "tamam")
        {
          OturumuDegistir(yanit.Cerezler);
          // The old keys are disposed and the pairing state is cleared, because after a password
          // login no pairing with the phone exists.
          lock (kilit)
          {
            if (anahtarlar != null)
            {
              anahtarlar.Dispose();
              anahtarlar = null;
            }
            eslesikGoruldu = false;
            anahtarNesli++;
            kMetni = null;
            defter = new Defter();
            acilamayan = 0;
            patlamada = false;
          }
          GizliKaydet();
          Iz("Şifreyle giriş tamam (eşleşme yok: QR okutulana dek telefonun iletileri açılamaz).");
          AkisBaslat(false);
          // Returning here means the error callback runs only when login did not complete.
          return;
        }
        if (durum == "ikinci_adim")
        {
          // The pending second-step cookie is dropped, since that step is not continued here.
          CerezSil("sk_bekleyen");
          mesaj = "Bu bilgisayarda şifreyle ilk giriş ikinci adım istiyor. Karekodu telefonla okutarak giriş yapın.";
        }
        else
        {
          mesaj = Metin(yanit.Veri, "hata") ?? "Giriş yapılamadı (" + yanit.Durum + ").";
        }
      }
      catch (Exception e)
      {
        Iz("giris.php: " + e.Message);
        mesaj = "Sunucuya ulaşılamadı. İnternet bağlantınızı denetleyin.";
      }
      if (hata != null)
      {
        Bildir(() => hata(mesaj));
      }
    }

    // Panel için tek kullanımlık bilet alır; alınamazsa düz giriş adresi verilir.
    public async Task PanelAdresiAl(string hedef, Action<string> sonuc)
    {
      // The fallback address is computed first, so it is returned whenever no valid ticket
      // arrives.
      string adres = hedef != null ? SunucuKok() + "/panel/#" + hedef : SunucuKok() + "/giris/";
      try
      {
        string c;
        lock (kilit)
        {
          c = csrf;
        }
        if (c == null)
        {
          await BenYenile(CancellationToken.None);
        }
        ApiYaniti yanit = await Api("panel-bileti.php", "POST", new Dictionary<string, object>(), CancellationToken.None, true);
        string bilet = yanit.Durum == 200 && Dogru(yanit.Veri, "ok") ? Metin(yanit.Veri, "bilet") : null;
        // A ticket is accepted only if it is exactly 43 characters, each a letter, digit,
        // underscore or hyphen.
        if (bilet != null && Regex.IsMatch(bilet, "^[A-Za-z0-9_-]{43}$"))
        {
          adres = SunucuKok() + "/giris/#bilet=" + bilet + (hedef != null ? "&git=" + hedef : "");
        }
        else
        {
          Iz("panel-bileti: " + yanit.Durum + " " + (Metin(yanit.Veri, "kod") ?? ""));
          // For example, a 500 with no code gives "http_500", and a 429 with no code gives
          // "cok_sik".
          SonPanelHatasi = Metin(yanit.Veri, "kod") ?? (yanit.Durum == 429 ? "cok_sik" : "http_" + yanit.Durum);
        }
      }
      catch (Exception e)
      {
        Iz("panel-bileti: " + e.Message);
        SonPanelHatasi = "ag";
      }
      if (sonuc != null)
      {
        Bildir(() => sonuc(adres));
      }
    }

    /// <summary>
    /// Runs BenYenile and logs any exception instead of letting it propagate to the caller.
    /// </summary>
    private async Task BenYenileSessiz()
    {
      try
      {
        await BenYenile(CancellationToken.None);
      }
      catch (Exception e)
      {
        Iz("ben.php: " + e.Message);
      }
    }
  }
}
