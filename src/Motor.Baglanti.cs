/*
 * Runs one relay WebSocket session. It connects with a 10-second limit, publishes the connection
 * under `kilit` and sends the token, then starts the token-refresh and copy-timeout loops on a
 * linked cancellation source. It reads frames until the relay closes or the link fails. Fragments
 * collect in a memory stream capped per message type; oversized or undecodable messages are
 * counted as "bicim" failures, and the rest go to `IkiliIsle` or `IletiIsle`. The binary sends
 * shown here go through `IkiliGonder`, which serializes them with the connection's `Kilit`
 * semaphore. On exit the linked source is cancelled so both loops stop, and the shared `baglanti`
 * field is cleared only if it still refers to this connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SeldeTor
{
    // Aktarıcı bağlantısı: oturum açılır, jeton 45-60 sn'de bir yenilenir,
    // gelen metin ve ikili iletiler işlenir, yanıtsız kalan çekimler
    // belirli aralıklarla denetlenir.
    public sealed partial class Motor : IDisposable
    {
        /// <summary>
        /// Aktarıcı adresinde oturum + WebSocket döngüsü.
        /// Dönüş: aktarıcının kapatma kodu ya da kopmada -1.
        /// </summary>
        private async Task<int> BaglantiDongusu(
            Baglanti bag, string adres, string jeton, CancellationToken ct)
        {
            ClientWebSocket ws = new ClientWebSocket();
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
            bag.Ws = ws;

            // Linked to `ct`, so the background loops stop either when the caller cancels or when
            // the finally block cancels this source at the end of the session.
            CancellationTokenSource yKaynak =
                CancellationTokenSource.CreateLinkedTokenSource(ct);
            try
            {
                // Bağlantı 10 sn'de kurulmazsa kopmuş sayarız.
                using (CancellationTokenSource baglantiZa =
                    CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // This timeout token is separate from `ct`, so a slow connect raises
                    // `OperationCanceledException` with `ct` still uncancelled; the first catch
                    // then turns it into a return of -1 instead of rethrowing.
                    baglantiZa.CancelAfter(10000);
                    await ws.ConnectAsync(new Uri(adres), baglantiZa.Token);
                }
                lock (kilit)
                {
                    // `Denetle(ct)` runs under the same lock, before the connection becomes
                    // visible to other code through `baglanti`.
                    Denetle(ct);
                    baglanti = bag;
                }
                // The token is sent before either background loop starts, so it is the first text
                // message on the new socket.
                await MetinGonder(bag, Json(Sozluk("t", "jeton", "jeton", jeton)), ct);

                // Neither loop is awaited; both run alongside the receive loop and catch their own
                // exceptions, ending when `yKaynak` is cancelled or the socket leaves the Open
                // state.
                JetonYenilemeDongusu(bag, yKaynak.Token);
                KopyaZamanAsimiDongusu(bag, yKaynak.Token);

                // A message larger than 8192 bytes arrives as several `ReceiveAsync` results,
                // which `ms` joins until `EndOfMessage`.
                byte[] tampon = new byte[8192];
                MemoryStream ms = new MemoryStream();
                bool tasti = false;
                while (true)
                {
                    WebSocketReceiveResult r = await ws.ReceiveAsync(
                        new ArraySegment<byte>(tampon), ct);
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        // When the peer sends no status, 1005 is used, the WebSocket code for "no
                        // status received".
                        int kod = r.CloseStatus != null ? (int)r.CloseStatus.Value : 1005;
                        Iz("Aktarıcı bağlantıyı kapattı ("
                            + kod + (string.IsNullOrEmpty(r.CloseStatusDescription)
                                ? "" : " " + r.CloseStatusDescription) + ").");
                        try
                        {
                            // `CancellationToken.None` lets the closing reply go out even while
                            // `ct` is being cancelled; any failure is ignored because the method
                            // returns the code regardless.
                            await ws.CloseOutputAsync(
                                WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        }
                        catch (Exception) { }
                        return kod;
                    }
                    // Üst sınırı aşan iletinin kalan parçaları okunur, ileti atlanır.
                    if (!tasti)
                    {
                        int en = r.MessageType == WebSocketMessageType.Binary
                            ? IkiliEnCok : IletiEnCok;
                        // With limit L, if 100 bytes under L are already stored and a 200-byte
                        // fragment arrives, the sum exceeds L, so `tasti` is set and later
                        // fragments of this message are not written.
                        if (ms.Length + r.Count > en)
                        {
                            tasti = true;
                        }
                        else
                        {
                            ms.Write(tampon, 0, r.Count);
                        }
                    }
                    // `tasti` and the partial data carry over to the next fragment; only a final
                    // fragment reaches the handling below.
                    if (!r.EndOfMessage)
                    {
                        continue;
                    }
                    if (r.MessageType == WebSocketMessageType.Binary)
                    {
                        byte[] iletiBytes = tasti ? null : ms.ToArray();
                        // The stream is reset and the overflow flag cleared so the next message
                        // starts empty, whether this one was kept or skipped.
                        ms.SetLength(0);
                        tasti = false;
                        if (iletiBytes == null)
                        {
                            AcilamadiSay("bicim");
                        }
                        else
                        {
                            await IkiliIsle(bag, iletiBytes, ct);
                        }
                    }
                    else
                    {
                        string metin = null;
                        if (!tasti && r.MessageType == WebSocketMessageType.Text)
                        {
                            try
                            {
                                // `GetBuffer` avoids a copy, but its array can be longer than the
                                // data, so the length is bounded by `ms.Length`.
                                metin = Utf8Kati.GetString(ms.GetBuffer(),
                                    0, (int)ms.Length);
                            }
                            catch (DecoderFallbackException)
                            {
                                // Invalid UTF-8 that makes the encoding throw is treated like an
                                // oversized message and counted as a format failure.
                                metin = null;
                            }
                        }
                        ms.SetLength(0);
                        tasti = false;
                        if (metin == null)
                        {
                            AcilamadiSay("bicim");
                        }
                        else
                        {
                            await IletiIsle(bag, metin, ct);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Only a cancellation of `ct` itself reaches the caller; the connect timeout or
                // any other token ends the session with -1.
                if (ct.IsCancellationRequested)
                {
                    throw;
                }
                Iz("Aktarıcı bağlantısı kesildi (zaman aşımı ya da iptal).");
                return -1;
            }
            catch (Exception hata)
            {
                if (ct.IsCancellationRequested)
                {
                    // Any other error raised while `ct` is cancelled is reported as cancellation,
                    // so the caller does not mistake a shutdown for a dropped link.
                    throw new OperationCanceledException(ct);
                }
                Iz("Aktarıcı bağlantısı koptu: " + hata.Message);
                return -1;
            }
            finally
            {
                // Yalnız bu bağlantı hâlâ geçerliyse temizlenir.
                try { yKaynak.Cancel(); }
                catch (Exception) { }
                lock (kilit)
                {
                    // A newer connection may already have replaced this one in `baglanti`; the
                    // reference check keeps it from being cleared.
                    if (ReferenceEquals(baglanti, bag))
                    {
                        baglanti = null;
                    }
                }
                ws.Dispose();
            }
        }

        /// <summary>Jetonu 45-60 sn'de bir yeniler.</summary>
        private async Task JetonYenilemeDongusu(Baglanti bag, CancellationToken ct)
        {
            try
            {
                Random rnd = new Random();
                // `Next(15001)` yields 0 to 15000, so the first wait is 45000 to 60000 ms
                // inclusive.
                int simdiG = 45000 + rnd.Next(15001); // 45.000-60.000 ms
                while (true)
                {
                    await Task.Delay(simdiG, ct);
                    // Once the socket has left the Open state there is nothing to refresh, so the
                    // loop ends.
                    if (bag.Ws.State != WebSocketState.Open)
                    {
                        break;
                    }
                    ApiYaniti yanit = null;
                    try
                    {
                        // Network and I/O errors only log; `yanit` stays null and the loop falls
                        // through to the 10-second retry.
                        yanit = await Api("node-jeton.php", "GET", null, ct, true);
                    }
                    catch (WebException hata)
                    {
                        Iz("Jeton yenilenemedi: " + hata.Message);
                    }
                    catch (IOException hata)
                    {
                        Iz("Jeton yenilenemedi: " + hata.Message);
                    }
                    // A refresh counts as successful only with status 200 and a non-null "jeton"
                    // field in the response data.
                    if (yanit != null && yanit.Durum == 200
                        && Metin(yanit.Veri, "jeton") != null)
                    {
                        await MetinGonder(bag, Json(Sozluk("t", "jeton", "jeton", Metin(yanit.Veri, "jeton"))), ct);
                        Iz("Jeton yenilendi.");
                        simdiG = 45000 + rnd.Next(15001);
                        AbonelikGuncelle(AbonelikOku(Alt(yanit.Veri, "abonelik")));
                        long sonBen;
                        lock (kilit)
                        {
                            sonBen = sonBenMs;
                        }
                        // 1800000 ms is 30 minutes: if `sonBenMs` is older than that, `BenYenile`
                        // runs, and its network errors are ignored so the refresh loop keeps
                        // going.
                        if (SifreliIleti.SimdiMs() - sonBen > 1800000L)
                        {
                            try
                            {
                                await BenYenile(ct);
                            }
                            catch (WebException) { }
                            catch (IOException) { }
                        }
                        continue;
                    }
                    if (yanit != null)
                    {
                        int durum = yanit.Durum;
                        // On 401 or 402 the socket is aborted, which makes the pending receive in
                        // `BaglantiDongusu` fail and return -1; `HemenYeniden` is set first so it
                        // is already true when that happens.
                        if (durum == 401 || durum == 402)
                        {
                            bag.HemenYeniden = true;
                            try
                            {
                                bag.Ws.Abort();
                            }
                            catch (Exception) { }
                            break;
                        }
                        Iz("Jeton yenilenemedi: " + durum);
                    }
                    // Any other failure, including a null response or a 200 without a token,
                    // retries after 10 seconds instead of the random interval.
                    simdiG = 10000;
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception hata)
            {
                Iz("Jeton yenileme durdu: " + hata.Message);
            }
        }

        /// <summary>İkili iletiyi gönderim kilidi altında tek parça gönderir.</summary>
        private static async Task IkiliGonder(
            Baglanti bag, byte[] veri, CancellationToken ct)
        {
            // `ClientWebSocket` allows only one send at a time, so the per-connection semaphore
            // serializes sends from the receive loop and the timeout loop.
            await bag.Kilit.WaitAsync(ct);
            try
            {
                await bag.Ws.SendAsync(new ArraySegment<byte>(veri),
                    WebSocketMessageType.Binary, true, ct);
            }
            finally
            {
                // Release sits in finally so a failed or cancelled send does not leave the
                // semaphore held.
                bag.Kilit.Release();
            }
        }

        /// <summary>Gelen kopya çerçevesini alıcıya verir, doğan yanıt çerçevelerini gönderir.</summary>
        private async Task KopyaCercevesiIsle(
            Baglanti bag, byte[] cerceve, CancellationToken ct)
        {
            List<byte[]> yanitlar;
            TaramaKaydi kayit;
            // `kopyaAlici` is shared with the timeout loop, so it is used under `kopyaKilidi`; the
            // awaited sends happen after the lock is released, since `await` is not allowed inside
            // `lock`.
            lock (kopyaKilidi)
            {
                yanitlar = kopyaAlici.CerceveGeldi(cerceve, out kayit);
            }
            foreach (byte[] yanit in yanitlar)
            {
                await IkiliGonder(bag, yanit, ct);
            }
            // `KopyaGeldi` is called only after every reply frame has been sent.
            KopyaGeldi(kayit, "");
        }

        /// <summary>Zaman aşımına uğrayan kopya çerçevelerini gönderir, yanıtsız kalan çekimleri bildirir.</summary>
        private async Task KopyaZamanAsimiDongusu(
            Baglanti bag, CancellationToken ct)
        {
            try
            {
                while (true)
                {
                    // The check runs every `KopyaZamanMs` milliseconds until cancellation or until
                    // the socket is no longer open.
                    await Task.Delay(KopyaZamanMs, ct);
                    if (bag.Ws.State != WebSocketState.Open)
                    {
                        break;
                    }
                    List<byte[]> yukler;
                    lock (kopyaKilidi)
                    {
                        // `ZamanAsimi` is read under the same lock as `CerceveGeldi`, and the
                        // frames it returns are sent outside the lock.
                        yukler = kopyaAlici.ZamanAsimi();
                    }
                    foreach (byte[] cerceve in yukler)
                    {
                        await IkiliGonder(bag, cerceve, ct);
                    }
                    // Each request that `Yanitsizlar` returns for the current time is logged and
                    // passed to `CekOlayi` with `CekYanitsiz`.
                    List<string> yanitsizlar = acikIstekler.Yanitsizlar(SifreliIleti.SimdiMs());
                    foreach (string istek in yanitsizlar)
                    {
                        Iz("Telefonla çek: telefon 10 sn içinde yanıt vermedi.");
                        CekOlayi(CekYanitsiz, istek);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception hata)
            {
                Iz("Kopya zaman aşımı denetimi durdu: " + hata.Message);
            }
        }

        /// <summary>Henüz açılmamış açık çekim isteklerinin yüklerini yeniden gönderir.</summary>
        private async Task CekYuklerYenile(Baglanti bag)
        {
            // Requests already marked `Acildi` or lacking a `YukJson` are skipped; the rest have
            // their payload sent again, one after another.
            List<AcikIstek> acikListe = acikIstekler.Acik(SifreliIleti.SimdiMs());
            foreach (AcikIstek s in acikListe)
            {
                if (s.Acildi || s.YukJson == null)
                {
                    continue;
                }
                await YukGonder(bag, s.YukJson, "cek (yeniden)");
            }
        }
    }
}
