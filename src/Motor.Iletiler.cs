/*
 * Carries the engine's traffic over a relay WebSocket connection. Outgoing payloads and
 * acknowledgements are sealed in a "bt" envelope and sent as single text frames, serialised by the
 * connection's own semaphore. Incoming text is one of two kinds: a plain control message (hazir,
 * karsi, hata, kapandi) that updates connection and phone state, or a "tb" envelope that is
 * opened, acknowledged and queued for writing. Key material, ledger, subscription and status are
 * read or written under `kilit`, while the write queue `sira` has its own monitor. BenYenile
 * refreshes account, subscription and pairing data from ben.php and applies the pairing decision
 * after releasing the lock.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace SeldeTor
{
    public sealed partial class Motor : IDisposable
    {
        // ---------------------------------------------------------------- aktarıcıya gönderim

        /// <summary>Yükü `bt` zarfına mühürleyip aktarıcıya gönderir; 10 sn içinde gitmezse vazgeçer.</summary>
        async Task YukGonder(Baglanti bag, string yukJson, string ne)
        {
            // The keys are read once under the lock, so the whole send uses one snapshot even if
            // another thread replaces them meanwhile.
            Anahtarlar a;
            lock (kilit) { a = anahtarlar; }
            // Missing keys or a socket that is not open are only logged; the method returns
            // normally instead of throwing.
            if (a == null || bag == null || bag.Ws == null || bag.Ws.State != WebSocketState.Open)
            {
                Iz(ne + " gönderilemedi: bağlantı kapalı.");
                return;
            }
            try
            {
                string zarf = SifreliIleti.Muhurle(a, "bt", yukJson, null, null);
                // The 10000 ms budget covers both waiting for the connection lock and the send
                // itself; running out surfaces as OperationCanceledException.
                using (var zaman = new CancellationTokenSource(10000))
                {
                    await MetinGonder(bag, zarf, zaman.Token);
                }
                Iz("→ " + ne);
            }
            catch (OperationCanceledException)
            {
                Iz(ne + " gönderilemedi: zaman aşımı.");
            }
            catch (WebSocketException ex)
            {
                Iz(ne + " gönderilemedi: " + ex.Message);
            }
            catch (ObjectDisposedException)
            {
                Iz(ne + " gönderilemedi: bağlantı kapandı.");
            }
            catch (Exception ex)
            {
                // Sealing also happens inside this try, so any other failure ends up here and is
                // logged by exception type name only.
                Iz(ne + " gönderilemedi: " + ex.GetType().Name);
            }
        }

        /// <summary>Bağlantının kilidini alarak tek bir metin çerçevesi gönderir.</summary>
        static async Task MetinGonder(Baglanti bag, string metin, CancellationToken ct)
        {
            byte[] veri = Utf8.GetBytes(metin);
            // Sends must not overlap on one WebSocket, so every writer waits on this
            // per-connection semaphore first.
            await bag.Kilit.WaitAsync(ct);
            try
            {
                // The whole text goes out as one frame with endOfMessage set, so the receiver gets
                // one complete message.
                await bag.Ws.SendAsync(new ArraySegment<byte>(veri), WebSocketMessageType.Text, true, ct);
            }
            finally
            {
                // The release sits in finally so a failed or cancelled send cannot leave the lock
                // held; if WaitAsync itself throws, the lock was never taken and nothing is
                // released.
                bag.Kilit.Release();
            }
        }

        /// <summary>Onay (alindi / hata) iletisini `bt` zarfıyla gönderir.</summary>
        async Task OnayGonder(Baglanti bag, string tur, string id, string sonuc, CancellationToken ct)
        {
            Anahtarlar a;
            lock (kilit) { a = anahtarlar; }
            if (a == null || bag == null || bag.Ws == null || bag.Ws.State != WebSocketState.Open)
            {
                Iz(tur + " gönderilemedi: bağlantı kapalı.");
                return;
            }
            // Unlike YukGonder, sealing runs outside the try and cancellation is not caught, so
            // those exceptions propagate to IletiIsle.
            string zarf = SifreliIleti.Muhurle(a, "bt", SifreliIleti.OnayJson(tur, id, sonuc), null, null);
            try
            {
                await MetinGonder(bag, zarf, ct);
                // Logs for example "→ hata/zaman" for a rejection or just "→ alindi" when sonuc is
                // null.
                Iz("→ " + tur + (sonuc != null ? "/" + sonuc : ""));
            }
            catch (WebSocketException ex)
            {
                Iz(tur + " gönderilemedi: " + ex.Message);
            }
            catch (ObjectDisposedException)
            {
                Iz(tur + " gönderilemedi: bağlantı kapandı.");
            }
        }

        // ---------------------------------------------------------------- aktarıcıdan gelen

        /// <summary>Aktarıcının denetim iletilerini işler; `ileti` zarflarını açıp yazma sırasına koyar.</summary>
        async Task IletiIsle(Baglanti bag, string metin, CancellationToken ct)
        {
            Dictionary<string, object> veri = null;
            try
            {
                // Unparsable text and a top-level value that is not an object both leave veri
                // null, which sends the text to the envelope path below.
                veri = KatiJson.Coz(metin) as Dictionary<string, object>;
            }
            catch (FormatException)
            {
                veri = null;
            }
            object t = null;
            if (veri != null) veri.TryGetValue("t", out t);

            // Only a string t equal to "ileti" counts as an envelope; any other parsed object is
            // handled as a relay control message.
            if (veri != null && !"ileti".Equals(t))
            {
                string tur = t as string;
                if (tur == "hazir")
                {
                    bag.HazirGeldi = true;
                    bool karsiBagli = Dogru(veri, "karsiBagli");
                    lock (kilit)
                    {
                        Denetle(ct);
                        durum = MotorDurumu.Bagli;
                        telefonBagli = karsiBagli;
                        // A successful handshake clears the reconnect backoff.
                        yenidenDenemeMs = 0L;
                    }
                    DurumBildir();
                    Iz("Aktarıcıya bağlandı (telefon " + (karsiBagli ? "bağlı" : "bağlı değil") + ").");
                    Olay("aktarici_baglandi");
                    if (karsiBagli) Olay("telefon_baglandi");
                    // Pending pull payloads are refreshed only when the relay reports the phone as
                    // present.
                    if (karsiBagli) await CekYuklerYenile(bag);
                }
                else if (tur == "karsi")
                {
                    bool baglandi = Metin(veri, "durum") == "baglandi";
                    lock (kilit)
                    {
                        Denetle(ct);
                        telefonBagli = baglandi;
                    }
                    DurumBildir();
                    Iz(baglandi ? "Telefon bağlandı." : "Telefon ayrıldı.");
                    Olay(baglandi ? "telefon_baglandi" : "telefon_ayrildi");
                    if (baglandi) await CekYuklerYenile(bag);
                }
                else if (tur == "hata")
                {
                    Iz("Aktarıcı hatası: " + (Metin(veri, "kod") ?? "?"));
                }
                else if (tur == "kapandi")
                {
                    // The relay's stated reason is kept on the connection object as well as
                    // logged.
                    bag.Neden = Metin(veri, "neden");
                    Iz("Aktarıcı kapatıyor: " + (bag.Neden ?? "?"));
                }
                else
                {
                    Iz("Bilinmeyen ileti atıldı (t=" + (tur ?? "?") + ").");
                }
                // Control messages never reach the decryption code.
                return;
            }

            Anahtarlar a;
            Defter d;
            lock (kilit)
            {
                a = anahtarlar;
                d = defter;
            }
            // Without keys the envelope is only counted as "anahtar_yok"; nothing is sent back.
            if (a == null)
            {
                AcilamadiSay("anahtar_yok");
                return;
            }

            AcilanIleti ileti = null;
            string kod = null;
            string hataId = null;
            try
            {
                ileti = SifreliIleti.Ac(a, "tb", metin, d, SifreliIleti.SimdiMs(), new Func<Dictionary<string, object>, bool>(EkYukMu));
            }
            catch (SifreliIletiHatasi ex)
            {
                kod = ex.Kod;
                hataId = ex.Id;
            }
            catch (Exception ex)
            {
                Iz("Zarf açılırken beklenmeyen hata: " + ex.GetType().Name);
                // Unexpected failures are mapped to "bicim" so they are counted like malformed
                // envelopes.
                kod = "bicim";
            }

            if (ileti == null)
            {
                // Only "yuk" and "zaman" failures that carry an id get a reply: "zaman" is
                // answered hata/zaman and "yuk" hata/bicim. Every other failure is only counted.
                if ((kod == "yuk" || kod == "zaman") && hataId != null)
                {
                    string sonuc = kod == "zaman" ? "zaman" : "bicim";
                    Iz("Zarf reddedildi (" + kod + ") → hata/" + sonuc);
                    await OnayGonder(bag, "hata", hataId, sonuc, ct);
                    UyariVer(kod == "zaman"
                        ? "Telefondan gelen okuma reddedildi: telefonun ya da bilgisayarın saati yanlış."
                        : "Telefondan gelen okuma anlaşılamadı (sürüm farkı): programı güncelleyin.");
                }
                else
                {
                    AcilamadiSay(kod ?? "bicim");
                }
                return;
            }

            // A successful open clears patlamada and persists the secret state.
            lock (kilit) { patlamada = false; }
            GizliKaydet();

            // Messages other than "yaz" never get an "alindi" reply: they are either
            // direct-channel payloads or a notice that a pull request was opened.
            if (ileti.Tur != "yaz")
            {
                string dogrudan = DogrudanYuk.Tur(ileti.Yuk);
                if (dogrudan != null)
                {
                    try
                    {
                        DogrudanIsle(dogrudan, ileti.Yuk);
                    }
                    catch (Exception ex)
                    {
                        Iz("Doğrudan kanal kullanılamıyor: " + ex.GetType().Name);
                    }
                    return;
                }
                string istek = CekIstegi.AcildiIstek(ileti.Yuk);
                // CekAcildi fires only when acikIstekler accepts the request id.
                if (istek != null && acikIstekler.Acildi(istek))
                {
                    Iz("Telefonla çek: istek telefonda açıldı.");
                    CekOlayi(CekAcildi, istek);
                }
                return;
            }

            // The receipt goes out before queueing, so a later rejection yields alindi followed by
            // hata for the same id.
            await OnayGonder(bag, "alindi", ileti.Id, null, ct);

            Dictionary<string, object> kaynak = Alt(ileti.Yuk, "kaynak");
            var isi = new YazmaIsi
            {
                Id = ileti.Id,
                Parcalar = ParcalariAl(ileti.Yuk),
                Tanim = Metin(kaynak, "tanim"),
                Bicim = Metin(kaynak, "bicim"),
                AlinmaMs = SifreliIleti.SimdiMs()
            };

            string red = null;
            AbonelikBilgisi ab;
            lock (kilit) { ab = abonelik; }
            // Checks run in order: a known subscription lacking the "barkod" module, then writing
            // switched off in settings, both giving "durduruldu"; a null subscription does not
            // block.
            if (ab != null && !ab.ModulVar("barkod"))
            {
                red = "durduruldu";
            }
            else if (!ayarlar.YazmaAcik)
            {
                red = "durduruldu";
            }
            else
            {
                lock (sira)
                {
                    // A full queue refuses the item with "mesgul" instead of waiting.
                    if (sira.Count >= SiraEnCok)
                    {
                        red = "mesgul";
                    }
                    else
                    {
                        sira.Enqueue(isi);
                        // Pulsing inside the same lock wakes one thread waiting on sira, if any.
                        Monitor.Pulse(sira);
                    }
                }
            }

            if (red != null)
            {
                Iz("Yazılmadı: " + red);
                await OnayGonder(bag, "hata", ileti.Id, red, ct);
                // Rejected items are still reported with their reason through OkumaBildir.
                OkumaBildir(isi, red, null);
            }
        }

        // ---------------------------------------------------------------- hesap bilgisi

        /// <summary>ben.php'den hesap, abonelik ve eşleşik cihaz bilgisini tazeler.</summary>
        async Task<ApiYaniti> BenYenile(CancellationToken ct)
        {
            int nesil;
            // The key generation is captured before the await so EslesikKarari can tell whether
            // the keys were replaced during the request.
            lock (kilit) { nesil = anahtarNesli; }
            ApiYaniti yanit = await Api("ben.php", "GET", null, ct, true);
            // A 402 (Payment Required) answer that still has a user block is accepted, so account
            // data refreshes even when payment is due.
            if ((yanit.Durum == 200 && Dogru(yanit.Veri, "ok")) || (yanit.Durum == 402 && Alt(yanit.Veri, "kullanici") != null))
            {
                Dictionary<string, object> kullanici = Alt(yanit.Veri, "kullanici");
                Dictionary<string, object> firma = Alt(yanit.Veri, "firma");
                Dictionary<string, object> abonelikVeri = Alt(yanit.Veri, "abonelik");
                var yeniHesap = new HesapBilgisi
                {
                    Ad = Metin(kullanici, "ad"),
                    Eposta = Metin(kullanici, "eposta"),
                    Firma = Metin(firma, "ad"),
                    Ana = Metin(kullanici, "rol") == "ana"
                };
                AbonelikBilgisi yeniAbonelik = AbonelikOku(abonelikVeri);
                CihazBilgisi cihaz = CihazOku(Alt(kullanici, "cihaz"), "bilgisayar");
                CihazBilgisi telefon = CihazOku(Alt(kullanici, "eslesik_telefon"), "telefon");
                string yeniCsrf = Metin(yanit.Veri, "csrf");
                int karar;
                lock (kilit)
                {
                    hesap = yeniHesap;
                    abonelik = yeniAbonelik;
                    buCihaz = cihaz;
                    eslesikTelefon = telefon;
                    // The stored CSRF token is kept unless the server sends a new one.
                    if (yeniCsrf != null) csrf = yeniCsrf;
                    sonBenMs = SifreliIleti.SimdiMs();
                    // karar 1 marks the paired phone as seen and saves secrets; 2 calls
                    // EslesmeBirakildi. Both follow-ups run after the lock is released.
                    karar = EslesikKarari(anahtarlar != null, nesil == anahtarNesli, eslesikGoruldu, telefon != null);
                    if (karar == 1) eslesikGoruldu = true;
                }
                if (karar == 2) EslesmeBirakildi();
                else if (karar == 1) GizliKaydet();
                DurumBildir();
                DuyuruTetikle();
                TanimAdlariTetikle();
            }
            // The raw response is returned in every case so callers can inspect the status
            // themselves.
            return yanit;
        }
    }
}
