/*
 * Runs the background server traffic for Motor. A loop fetches announcements while the session is
 * open, and one-shot GETs read ready lists and definition names. Two POST helpers save list
 * operations and print settings. All shared fields are read and written under kilit. The
 * hazirCekiliyor and tanimCekiliyor flags are cleared with Interlocked in finally blocks, whatever
 * the outcome. Each POST helper first gets a token through BenYenile when csrf is null and retries
 * once after a 403 with code "csrf". On success it calls HazirListeleriCek, and it reports to the
 * caller through a sonuc callback whose exceptions are only logged.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SeldeTor
{
    public sealed partial class Motor
    {
        /// <summary>
        /// Oturum açıkken duyuruları aralıklarla çeker; uyandırma sinyali gelirse beklemeyi kısaltır.
        /// </summary>
        private async Task DuyuruDongusu(CancellationToken ct)
        {
            // The outer try ends the loop silently on cancellation and logs any other exception,
            // after which no more announcements are fetched.
            try
            {
                while (true)
                {
                    TaskCompletionSource<bool> uyandir;
                    lock (kilit)
                    {
                        // One wake signal is created lazily and reused until it completes, so
                        // completing duyuruUyandir from elsewhere ends the current wait early.
                        if (duyuruUyandir == null)
                        {
                            duyuruUyandir = new TaskCompletionSource<bool>();
                        }
                        uyandir = duyuruUyandir;
                    }

                    // The 100 ms floor keeps the loop from spinning. For example, a
                    // DuyuruAraligiMs of 0 still waits 100 ms.
                    Task bekleme = Task.Delay(Math.Max(DuyuruAraligiMs, 100), ct);
                    // WhenAny does not throw when the delay is cancelled, so the next line is what
                    // actually stops the loop.
                    await Task.WhenAny(bekleme, uyandir.Task);
                    ct.ThrowIfCancellationRequested();

                    // Tells a timer expiry apart from an early wake-up, which decides whether the
                    // throttle below applies.
                    bool sureDoldu = bekleme.IsCompleted;
                    bool acik;
                    long sonDuyuru;
                    lock (kilit)
                    {
                        // The signal is cleared only if it completed and is still the same
                        // instance, so the next iteration creates a fresh one.
                        if (uyandir.Task.IsCompleted && ReferenceEquals(duyuruUyandir, uyandir))
                        {
                            duyuruUyandir = null;
                        }
                        // Announcements are fetched only with an open session and an account,
                        // while the motor is not closed and not in a logged-out or other-device
                        // state.
                        acik = oturumAcik && hesap != null && !kapandi && durum != MotorDurumu.OturumKapandi && durum != MotorDurumu.BaskaCihazdaAcildi;
                        sonDuyuru = sonDuyuruMs;
                    }

                    // Only wake-ups are throttled, and a timer expiry fetches whenever the session
                    // is open. If DuyuruEnAzMs were 5000 and the last fetch was 2000 ms ago, a
                    // wake-up is skipped and the loop waits again. A sonDuyuru of 0 lets a wake-up
                    // fetch at once.
                    if (!acik || (!sureDoldu && sonDuyuru > 0 && SifreliIleti.SimdiMs() - sonDuyuru < DuyuruEnAzMs))
                    {
                        continue;
                    }

                    try
                    {
                        await DuyurulariCek(ct);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown to end the loop. Other errors are logged and
                        // the loop continues with the next wait.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Iz("duyurular.php: " + ex.Message);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Iz("Duyuru döngüsü durdu: " + ex.Message);
            }
        }

        /// <summary>Duyuruları sunucudan okur; okunamazsa duyuru satırı gizlenir.</summary>
        private async Task DuyurulariCek(CancellationToken ct)
        {
            // The generation is read under the lock before the request is awaited, so it reflects
            // the state when the request began.
            int nesil;
            lock (kilit)
            {
                nesil = duyuruNesli;
            }
            List<DuyuruBilgisi> liste = null;
            try
            {
                ApiYaniti yanit = await Api("duyurular.php", "GET", null, ct, true);
                if (yanit.Durum == 200)
                {
                    liste = DuyuruListesi(yanit.Veri);
                }
                if (liste == null)
                {
                    Iz("duyurular.php: " + yanit.Durum + " (duyuru satırı gizlendi)");
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Iz("duyurular.php: " + ex.Message + " (duyuru satırı gizlendi)");
            }
            // Reached with a null list after a non-200 status, an unreadable body or a
            // non-cancellation exception, which hides the announcement row as the summary says.
            DuyurulariYaz(nesil, liste);
        }

        /// <summary>Hazır listeleri ve kitaplık şablonlarını sunucudan okur.</summary>
        private async Task HazirListeleriGetir()
        {
            try
            {
                try
                {
                    ApiYaniti yanit = await Api("hazir-listeler.php", "GET", null, CancellationToken.None, true);
                    // The body is parsed only on 200. Missing library templates become an empty
                    // list rather than null.
                    List<HazirListe> listeler = yanit.Durum == 200 ? HazirListeler.Oku(yanit.Veri) : null;
                    if (listeler != null)
                    {
                        HazirListeler.Ayarla(listeler, HazirListeler.OkuKitaplik(yanit.Veri) ?? new List<KitaplikSablonu>());
                    }
                    else
                    {
                        // On 401 or 403 the lists are cleared as well as marked failed, while
                        // other statuses keep the existing lists. The error shown is the server's
                        // "kod" or "HTTP " plus the status.
                        if (yanit.Durum == 401 || yanit.Durum == 403)
                        {
                            HazirListeler.Ayarla((List<HazirListe>)null);
                        }
                        HazirListeler.Basarisiz();
                        HazirListeler.HataYaz(Metin(yanit.Veri, "kod") ?? "HTTP " + yanit.Durum);
                        Iz("hazir-listeler.php: " + yanit.Durum);
                    }
                }
                catch (Exception ex)
                {
                    HazirListeler.Basarisiz();
                    // Any exception, such as a network failure, records the code "ag" instead of
                    // an HTTP status.
                    HazirListeler.HataYaz("ag");
                    Iz("hazir-listeler.php: " + ex.Message);
                }
            }
            finally
            {
                // Clearing the flag in finally happens on success, failure and exception alike.
                Interlocked.Exchange(ref hazirCekiliyor, 0);
            }
        }

        /// <summary>
        /// Liste işlemini sunucuya gönderir; belirteç reddedilirse oturumu yenileyip bir kez daha dener.
        /// </summary>
        private async Task ListeIstegiGonder(string uc, Dictionary<string, object> govde, string onHata, string varsayilan, Action<IDictionary<string, object>> basarida, Action<bool, string> sonuc)
        {
            bool basarili = false;
            // A non-null onHata skips the request entirely, and sonuc receives false with that
            // text. Otherwise the error starts as varsayilan and may be replaced by the server's
            // trimmed "hata" text.
            string hata = onHata ?? varsayilan;
            if (onHata == null)
            {
                try
                {
                    string belirtec;
                    lock (kilit)
                    {
                        belirtec = csrf;
                    }
                    if (belirtec == null)
                    {
                        // With no token yet, the session is refreshed before the first POST.
                        await BenYenile(CancellationToken.None);
                    }

                    ApiYaniti yanit = await Api(uc, "POST", govde, CancellationToken.None, true);
                    // Only one retry is made, and only for a 403 with code "csrf". A second
                    // rejection is handled as an ordinary failure.
                    if (yanit.Durum == 403 && Metin(yanit.Veri, "kod") == "csrf")
                    {
                        await BenYenile(CancellationToken.None);
                        yanit = await Api(uc, "POST", govde, CancellationToken.None, true);
                    }

                    Iz(uc + ": " + yanit.Durum + " " + (Metin(yanit.Veri, "kod") ?? ""));
                    // Success needs both status 200 and a true "ok". basarida sees the response
                    // before the lists are refreshed.
                    if (yanit.Durum == 200 && Dogru(yanit.Veri, "ok"))
                    {
                        if (basarida != null)
                        {
                            basarida((IDictionary<string, object>)yanit.Veri);
                        }
                        HazirListeleriCek();
                        basarili = true;
                        hata = null;
                    }
                    else
                    {
                        string metin = Metin(yanit.Veri, "hata");
                        if (!string.IsNullOrWhiteSpace(metin))
                        {
                            hata = metin.Trim();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception leaves basarili false and hata at varsayilan, and sonuc is
                    // still called.
                    Iz(uc + ": " + ex.Message);
                }
            }

            if (sonuc != null)
            {
                try
                {
                    // Exceptions from the callback are logged so they do not escape this task.
                    sonuc(basarili, hata);
                }
                catch (Exception ex)
                {
                    Iz(uc + " sonucu: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Hazır listenin baskı ayarını sunucuya kaydeder; belirteç reddedilirse oturumu yenileyip bir kez daha dener.
        /// </summary>
        private async Task BaskiAyariGonder(long listeId, BaskiAyari b, Dictionary<string, object> govde, string onHata, Action<bool, string> sonuc)
        {
            bool basarili = false;
            // Follows the same flow as ListeIstegiGonder but with a fixed endpoint and
            // BaskiKaydedilemedi as the default error.
            string hata = onHata ?? BaskiKaydedilemedi;
            if (onHata == null)
            {
                try
                {
                    string belirtec;
                    lock (kilit)
                    {
                        belirtec = csrf;
                    }
                    if (belirtec == null)
                    {
                        await BenYenile(CancellationToken.None);
                    }

                    ApiYaniti yanit = await Api("hazir-liste-baski-kaydet.php", "POST", govde, CancellationToken.None, true);
                    if (yanit.Durum == 403 && Metin(yanit.Veri, "kod") == "csrf")
                    {
                        await BenYenile(CancellationToken.None);
                        yanit = await Api("hazir-liste-baski-kaydet.php", "POST", govde, CancellationToken.None, true);
                    }

                    Iz("hazir-liste-baski-kaydet.php: " + yanit.Durum + " " + (Metin(yanit.Veri, "kod") ?? ""));
                    if (yanit.Durum == 200 && Dogru(yanit.Veri, "ok"))
                    {
                        // The cached print setting is updated locally before the lists are fetched
                        // again.
                        HazirListeler.BaskiAyarla(listeId, b);
                        HazirListeleriCek();
                        basarili = true;
                        hata = null;
                    }
                    else
                    {
                        string metin = Metin(yanit.Veri, "hata");
                        if (!string.IsNullOrWhiteSpace(metin))
                        {
                            hata = metin.Trim();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Iz("hazir-liste-baski-kaydet.php: " + ex.Message);
                }
            }

            if (sonuc != null)
            {
                try
                {
                    sonuc(basarili, hata);
                }
                catch (Exception ex)
                {
                    Iz("Baskı ayarı sonucu: " + ex.Message);
                }
            }
        }

        /// <summary>Tanım adlarını sunucudan okur; okunamazsa bir sonraki denemede yeniden istenir.</summary>
        private async Task TanimlariGetir()
        {
            try
            {
                try
                {
                    ApiYaniti yanit = await Api("tanimlar.php", "GET", null, CancellationToken.None, true);
                    // Names are replaced only when parsing succeeds, and the swap happens under
                    // the lock.
                    Dictionary<string, string> adlar = yanit.Durum == 200 ? TanimAdlariOku(yanit.Veri) : null;
                    if (adlar != null)
                    {
                        lock (kilit)
                        {
                            tanimAdlari = adlar;
                        }
                    }
                    else
                    {
                        Iz("tanimlar.php: " + yanit.Durum + " (okumalarda kod görünür)");
                        lock (kilit)
                        {
                            // Resetting sonTanimMs to 0 marks the definitions as not fetched, so
                            // the next attempt requests them again.
                            sonTanimMs = 0;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Iz("tanimlar.php: " + ex.Message + " (okumalarda kod görünür)");
                    lock (kilit)
                    {
                        sonTanimMs = 0;
                    }
                }
            }
            finally
            {
                // The in-progress flag is cleared whatever the outcome.
                Interlocked.Exchange(ref tanimCekiliyor, 0);
            }
        }
    }
}
