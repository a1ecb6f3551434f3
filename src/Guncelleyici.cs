/*
 * Periodically asks a server whether a newer build of the running executable exists, downloads it,
 * checks its size, SHA-256 and an RSA signature, and swaps it into place. A one-shot Timer calls
 * Tikla, which runs Tur and then re-arms the timer with the delay Tur returns. Tur calls Denetle
 * to fetch surum.json and the exe, and calls Kur once the host's Mesgul callback stops reporting
 * busy. Kur writes a .yeni copy, moves the running exe to .eski, puts the new one in place, starts
 * it and raises KapanmaGerekli; on failure it rolls back through GeriAl. Shared state is guarded
 * by kilit, the trace buffer has its own lock, and events are posted to the SynchronizationContext
 * captured at construction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace SeldeTor
{
    /// <summary>
    /// Sunucuda daha yeni sürüm var mı diye bakar (on sn sonra, sonra her 6 saatte) ve varsa
    /// sessizce kurar; programı kapatıp yenisini kendi açar.
    /// </summary>
    public sealed class Guncelleyici : IDisposable
    {
        public const int IlkBeklemeMs = 10000;
        /// <summary>
        /// 6 * 60 * 60 * 1000 = 21,600,000 ms, which fits in an int. It is both the normal round
        /// interval and the age after which a pending update is checked again.
        /// </summary>
        public const int DonguMs = 6 * 60 * 60 * 1000;
        /// <summary>
        /// Retry interval used while a verified update is pending but the host reports it is busy.
        /// </summary>
        public const int MesgulBeklemeMs = 60000;
        public const int ZamanAsimiMs = 60000;
        /// <summary>
        /// 26214400 = 25 * 1024 * 1024 bytes. It limits both the size advertised in surum.json and
        /// the bytes streamed while downloading the exe.
        /// </summary>
        public const int EnCokBayt = 26214400;
        /// <summary>
        /// Both paths are relative and are appended to the server root after a "/" in Denetle.
        /// </summary>
        public const string SurumAdresi = "surum.json";
        public const string ExeAdresi = "indir/SeldeTor.exe";
        /// <summary>Güncellemeleri doğrulayan açık anahtarın modülüsü (Base64).</summary>
        private const string AcikModulus = "o1WBCWSAr7+RRyHnqp3OCwc3l4jAda5PRFUS/a2AclGiYFl0DvmfEMy5Yp++oVuo7ao5uLH/udgg9LruAxsCQ+g+6fyfYUdw7IZkgBXknk0AnIsoabCd+eqsdPT3WdRLRVoQZGzMP3tvlEqFUjcMMQ1usHUaYdTZufPqHVuVXaN+hA4NdJ21SOvEMufbt8goIH9H9GLQQ05A4wWasvBcmrtdsloJzTSXNXl8FhRTeuIaO1tPTQpXz3CTCGo2g/6eWcQqvcFz7B8wdEv2O2kfrDgcNAr0imzlYjOCvyj6jeWeQQDiHf0Sqx/46S/0qNYZSiFQ7NWfVPWqpMhtTA332taN7XufN9MduWapKlxhUV/oBqzUxmBrdyOraIbExKdbo/OvMGrByFUFhuge1Yz9RR93KWu/baZTDFryV6/iPaLI/jyrIzTWkAO8ufS34uHuMMxcY2aKQS1UKcCy76H1t6Rj5/470SfYJom4sEBHKIhSIVuucFzI5R0L/Z0v33d9";
        private const string AcikUs = "AQAB";

        /// <summary>
        /// Builds public-only parameters from the embedded Base64 modulus and exponent, so the key
        /// can verify signatures but not create them. The constructor uses it when no key is
        /// supplied.
        /// </summary>
        public static RSAParameters GomuluAnahtar()
        {
            return new RSAParameters
            {
                Modulus = Convert.FromBase64String(AcikModulus),
                Exponent = Convert.FromBase64String(AcikUs),
            };
        }

        /// <summary>Çözülemeyen sürüm metni sayılmaz: karşılaştırmanın yedeği "Güncelleme var",
        /// çöken yedek olurdu.</summary>
        internal static int[] SurumCoz(string s)
        {
            // Accepts exactly three dot-separated parts of 1 to 6 ASCII digits each. For example,
            // "1.20.3" gives {1,20,3}, while "1.2", "1..3" and "1.2.3-beta" give null.
            if (s == null) return null;
            string[] parca = s.Split('.');
            if (parca.Length != 3) return null;
            int[] sonuc = new int[3];
            for (int i = 0; i < 3; i++)
            {
                // The six-digit limit caps each part at 999999, so int.Parse cannot overflow. The
                // digit loop rejects the signs and whitespace that int.Parse would otherwise
                // accept.
                if (parca[i].Length == 0 || parca[i].Length > 6) return null;
                foreach (char ch in parca[i])
                    if (ch < '0' || ch > '9') return null;
                sonuc[i] = int.Parse(parca[i], CultureInfo.InvariantCulture);
            }
            return sonuc;
        }
        /// <summary>
        /// İmza atılan ileti: sürüm + boyut + özet. Sunucunun verdiği üstbilgiye değil,
        /// yerelde indirilen baytlar için gerçekten hesaplanan özete bağlıdır.
        /// </summary>
        internal static byte[] ImzaIletisi(string surum, long boyut, string sha256Hex)
        {
            // The signer must produce exactly these bytes: the fixed tag, version, size in
            // invariant digits and lowercase hex digest, separated by "\n" and encoded as UTF-8.
            // Any change to this format invalidates every existing signature.
            return Encoding.UTF8.GetBytes("SELDETOR-GUNCELLEME-1\n"
                + surum + "\n" + boyut.ToString(CultureInfo.InvariantCulture) + "\n" + sha256Hex);
        }
        /// <summary>null döndürürse her şey tutmuş demektir; aksi halde kuruluma verilmeyecek gerekçe.</summary>
        internal static string Dogrula(byte[] veri, string surum, long boyut, string sha256Hex, string imzaB64,
            RSAParameters anahtar)
        {
            // The checks run from cheapest to most expensive, and the first failure's reason is
            // returned.
            if (veri == null || veri.LongLength != boyut) return "boyut tutmuyor";
            string ozet = OzetHex(veri);
            // The comparison ignores case, but the signed message uses the locally computed
            // lowercase digest, so the signature covers the bytes actually received.
            if (!string.Equals(ozet, sha256Hex, StringComparison.OrdinalIgnoreCase)) return "SHA-256 tutmuyor";
            // Comparing the version with itself gives 0 only when it parses; otherwise the result
            // is null, and null != 0 rejects it.
            if (SurumKarsilastir(surum, surum) != 0) return "sürüm bozuk";
            byte[] imza;
            // A null signature becomes "", which decodes to an empty array and is reported as
            // "imza yok".
            try { imza = Convert.FromBase64String(imzaB64 ?? ""); }
            catch (FormatException) { return "imza bozuk"; }
            if (imza.Length == 0) return "imza yok";
            try
            {
                using (RSA r = RSA.Create())
                {
                    r.ImportParameters(anahtar);
                    // VerifyData hashes the message with SHA-256 and checks a PKCS#1 v1.5
                    // signature. Bad key parameters throw CryptographicException, which is
                    // reported as a mismatch.
                    if (!r.VerifyData(ImzaIletisi(surum, veri.LongLength, ozet), imza,
                            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                        return "imza tutmuyor";
                }
            }
            catch (CryptographicException) { return "imza tutmuyor"; }
            return null;
        }
        /// <summary>
        /// Produces 64 lowercase hex characters, the same form that Coz produces by lowercasing and
        /// that HexMi requires.
        /// </summary>
        internal static string OzetHex(byte[] b)
        {
            using (SHA256 h = SHA256.Create())
            {
                byte[] o = h.ComputeHash(b);
                StringBuilder sb = new StringBuilder(64);
                foreach (byte x in o) sb.Append(x.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Guards durum, the flags, the timestamps, the pending update and the zamanlayici
        /// reference; izler is locked separately.
        /// </summary>
        private readonly object kilit = new object();
        private readonly Func<string> sunucuKoku;
        private readonly string mevcutSurum;
        private readonly string exeYolu;
        private readonly string ua;
        private readonly Queue<string> izler = new Queue<string>();
        private readonly Action<string> iz;
        private readonly RSAParameters acikAnahtar;
        private readonly Func<string, string, bool> surecBaslat;
        private readonly Func<string, byte[]> indir;
        private readonly Func<string, string> metinIndir;
        private readonly SynchronizationContext baglam;
        private Timer zamanlayici;
        /// <summary>
        /// 0 means idle and 1 means a round is running. It is set only through Interlocked in Tur.
        /// </summary>
        private int calisiyor;
        private string durum = "Henüz denetlenmedi";
        private bool kapandi;
        private bool kuruldu;
        /// <summary>
        /// Read and written only inside Tur while calisiyor is held, so the busy message is logged
        /// once per busy spell.
        /// </summary>
        private bool sonTurMesgul;
        /// <summary>
        /// MinValue makes the next Tur call Denetle even when an update is already pending.
        /// </summary>
        private DateTime sonDenetimUtc = DateTime.MinValue;
        private DateTime? sonDenetim;
        private string bekleyenSurum;
        /// <summary>
        /// BekleyenSurum exposes the version only while these bytes are non-null.
        /// </summary>
        private byte[] bekleyenBayt;
        public const string GuncelMetni = "Güncel";
        public const string DenetleniyorMetni = "Denetleniyor…";
        public const string DenetlenmediMetni = "Henüz denetlenmedi";
        public const string HataOneki = "Güncellenemedi: ";

        public event EventHandler DurumDegisti, KapanmaGerekli;
        /// <summary>true ise kurulmaz, sona bırakılır.</summary>
        public Func<bool> Mesgul { get; set; }
        /// <summary>
        /// When it returns true, "--tepsi" is added to the new process's arguments.
        /// </summary>
        public Func<bool> Gizli { get; set; }

        /// <summary>
        /// Runs once per process. It clears the Ssl3 bit and adds Tls12; a zero value is left as it
        /// is.
        /// </summary>
        static Guncelleyici()
        {
            try
            {
                // SSL 3 çıkarılır, TLS 1.2 eklenir.
                SecurityProtocolType a = ServicePointManager.SecurityProtocol;
                if (a != 0)
                    ServicePointManager.SecurityProtocol = (a & ~SecurityProtocolType.Ssl3)
                        | SecurityProtocolType.Tls12;
            }
            catch (NotSupportedException) { }
        }

        /// <summary>Gerçek ağa bakar.</summary>
        public Guncelleyici(Func<string> sunucuKoku, string mevcutSurum, string exeYolu, Action<string> iz)
            : this(sunucuKoku, mevcutSurum, exeYolu, iz, null, null, null, null)
        {
        }

        /// <summary>
        /// Deneme için: anahtar, başlatma ve indirme adımları değiştirilebilir; verilmeyenler için
        /// varsayılanlar kullanılır.
        /// </summary>
        public Guncelleyici(Func<string> sunucuKoku, string mevcutSurum, string exeYolu, Action<string> iz,
            RSAParameters? acikAnahtar, Func<string, string, bool> surecBaslat, Func<string, byte[]> indir,
            Func<string, string> metinIndir)
        {
            if (sunucuKoku == null) throw new ArgumentNullException("sunucuKoku");
            if (string.IsNullOrEmpty(exeYolu)) throw new ArgumentNullException("exeYolu");
            this.sunucuKoku = sunucuKoku;
            this.mevcutSurum = mevcutSurum ?? "";
            // The path is made absolute so the .yeni and .eski siblings resolve beside the real
            // exe whatever the working directory.
            this.exeYolu = Path.GetFullPath(exeYolu);
            this.iz = iz;
            this.acikAnahtar = acikAnahtar ?? GomuluAnahtar();
            // An unparseable current version gives the user agent "SeldeTor/0 guncelleme".
            string surum = SurumCoz(this.mevcutSurum) != null ? this.mevcutSurum : "0";
            this.ua = "SeldeTor/" + surum + " guncelleme";
            this.surecBaslat = surecBaslat ?? VarsayilanBaslat;
            this.indir = indir ?? (a => Indir(a, EnCokBayt));
            // surum.json is limited to 64 * 1024 = 65536 bytes.
            this.metinIndir = metinIndir ?? (a => Encoding.UTF8.GetString(Indir(a, 64 * 1024)));
            // Events go to this captured context, so construct the object on the thread whose
            // handlers should run them.
            this.baglam = SynchronizationContext.Current;
            // The timer is created disabled; nothing runs until Baslat or SimdiDenetle.
            this.zamanlayici = new Timer(Tikla, null, Timeout.Infinite, Timeout.Infinite);
        }

        public string Durum { get { lock (kilit) return durum; } }
        public DateTime? SonDenetim { get { lock (kilit) return sonDenetim; } }
        /// <summary>Henüz kurulmamış bir güncelleme varsa sürüm numarası.</summary>
        public string BekleyenSurum { get { lock (kilit) return bekleyenBayt != null ? bekleyenSurum : null; } }
        public string MevcutSurum { get { return mevcutSurum; } }

        /// <summary>Son 40 izin kopyası.</summary>
        public string[] SonIzler()
        {
            // Returns a copy, so callers never enumerate the live queue.
            lock (izler) return izler.ToArray();
        }

        public void Baslat()
        {
            lock (kilit)
            {
                // zamanlayici is null after Dispose, and after installation no further rounds are
                // wanted.
                if (kapandi || kuruldu || zamanlayici == null) return;
                // One-shot: Tikla re-arms the timer after each round, so timer rounds never
                // overlap.
                zamanlayici.Change(IlkBeklemeMs, Timeout.Infinite);
            }
            IzYaz("başladı: sürüm " + mevcutSurum + ", ilk denetim 30 sn sonra");
        }

        /// <summary>
        /// Hemen denetler; altı saatlik bekleme aralığını atlar.
        /// </summary>
        public void SimdiDenetle()
        {
            lock (kilit)
            {
                if (kapandi || kuruldu) return;
                // Resetting the timestamp makes Tur call Denetle even if an update is already
                // pending.
                sonDenetimUtc = DateTime.MinValue;
            }
            // This can race with a timer round. Whichever round loses inside Tur gets -1 and does
            // not re-arm, while the round that ran re-arms, so the schedule survives.
            ThreadPool.QueueUserWorkItem(Tikla);
        }

        public void Dispose()
        {
            Timer t;
            // The timer is taken out under the lock so Tikla and Baslat see null and stop
            // re-arming; it is disposed outside the lock.
            lock (kilit) { kapandi = true; t = this.zamanlayici; this.zamanlayici = null; }
            if (t != null) t.Dispose();
        }

        private void Tikla(object a)
        {
            int bekleme;
            try { bekleme = Tur(); }
            catch (Exception e) { IzYaz("beklenmeyen hata: " + HataAdi(e)); bekleme = DonguMs; }
            lock (kilit)
            {
                // A negative delay means installation finished or another round was already
                // running.
                if (kapandi || kuruldu || zamanlayici == null || bekleme < 0) return;
                zamanlayici.Change(bekleme, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Tek işçi: aynı anda en fazla bir denetim+kurulum. -1 dönerse bir daha zamanlanmaz (kuruldu).
        /// </summary>
        internal int Tur()
        {
            // -1 here means another round is active; that round handles re-arming.
            if (Interlocked.CompareExchange(ref calisiyor, 1, 0) != 0) return -1;
            try
            {
                bool denetlesin;
                lock (kilit)
                {
                    if (kapandi || kuruldu) return -1;
                    // Check when nothing is pending, or when the pending update is at least 6 h
                    // old, so a newer release can replace it. For example, an update downloaded 7
                    // h ago while the host stays busy is checked again.
                    denetlesin = bekleyenBayt == null || (DateTime.UtcNow - sonDenetimUtc).TotalMilliseconds >= DonguMs;
                }
                if (denetlesin) Denetle();

                lock (kilit)
                {
                    // Nothing to install, so the next round is in 6 h.
                    if (bekleyenBayt == null) return DonguMs;
                }

                if (MesgulMu())
                {
                    if (!sonTurMesgul) IzYaz("program meşgul; kurulum için 1 dk'da bir bakılacak");
                    sonTurMesgul = true;
                    return MesgulBeklemeMs;
                }
                sonTurMesgul = false;
                // A successful install returns -1 so nothing is scheduled again; a failed one
                // waits a full cycle.
                return Kur() ? -1 : DonguMs;
            }
            finally { Interlocked.Exchange(ref calisiyor, 0); }
        }

        private void Denetle()
        {
            DurumYaz(DenetleniyorMetni);
            string koku = Kok();
            // Kok returns null for any root that is not https, or http to localhost.
            if (koku == null)
            {
                IzYaz("sunucu adresi geçersiz (https gerekli)");
                DurumYaz(HataOneki + "sunucu adresi geçersiz");
                return;
            }
            string metin;
            try { metin = metinIndir(koku + "/" + SurumAdresi); }
            catch (Exception e)
            {
                IzYaz("surum.json alınamadı: " + HataAdi(e));
                DurumYaz(HataOneki + "sunucuya ulaşılamadı");
                return;
            }
            // The timestamps are set once surum.json arrives, even if it later fails to parse.
            lock (kilit) { sonDenetim = DateTime.Now; sonDenetimUtc = DateTime.UtcNow; }

            SurumBilgisi surum = Coz(metin);
            if (surum == null)
            {
                IzYaz("surum.json okunamadı");
                DurumYaz(HataOneki + "sürüm bilgisi okunamadı");
                return;
            }
            int? fark = SurumKarsilastir(surum.Surum, mevcutSurum);
            // A server version that is not newer, or that cannot be compared, clears any pending
            // update, so rolling back the server drops a pending download.
            if (fark == null || fark <= 0)
            {
                IzYaz(fark == null ? "sürüm numarası bozuk; yok sayıldı" : "güncel (sunucu " + surum.Surum + ", bu " + mevcutSurum + ")");
                lock (kilit) { bekleyenBayt = null; bekleyenSurum = null; }
                DurumYaz(GuncelMetni);
                return;
            }

            string hazir = surum.Surum + " hazır; uygun anda kurulacak";
            // Aynı sürümün exe'si zaten indirilip doğrulanmışsa yeniden istemeyiz.
            bool zatenVar;
            // The digest is recomputed from the pending bytes and compared with the lowercased
            // server value, so a changed build with the same version is downloaded again.
            lock (kilit) zatenVar = bekleyenBayt != null && bekleyenSurum == surum.Surum
                && OzetHex(bekleyenBayt) == surum.Sha256;
            if (zatenVar) { DurumYaz(hazir); return; }

            // İndirmeden önce ne reddedeceğimize karar ver.
            string neden = null;
            // Rejects before downloading: Coz sets Boyut to -1 and Sha256 or Imza to "" when those
            // fields are missing.
            if (surum.Boyut <= 0 || surum.Boyut > EnCokBayt) neden = "boyut sınır dışı";
            else if (!HexMi(surum.Sha256)) neden = "SHA-256 bozuk";
            else if (surum.Imza.Length == 0) neden = "imza yok";

            byte[] indirilen = null;
            if (neden == null)
            {
                DurumYaz(surum.Surum + " indiriliyor…");
                IzYaz(surum.Surum + " indiriliyor (" + surum.Boyut.ToString(CultureInfo.InvariantCulture) + " bayt)");
                // The download is limited by EnCokBayt, not by Boyut; Dogrula then requires the
                // exact length.
                try { indirilen = indir(koku + "/" + ExeAdresi); }
                catch (Exception e)
                {
                    IzYaz("exe indirilemedi: " + HataAdi(e));
                    DurumYaz(HataOneki + "sunucuya ulaşılamadı");
                    return;
                }
                neden = Dogrula(indirilen, surum.Surum, surum.Boyut, surum.Sha256, surum.Imza, acikAnahtar);
            }
            if (neden != null)
            {
                IzYaz(surum.Surum + " reddedildi: " + neden);
                lock (kilit) { bekleyenBayt = null; bekleyenSurum = null; }
                // Removes any .yeni file left behind by an interrupted install.
                Sil(exeYolu + ".yeni");
                DurumYaz(HataOneki + "doğrulanamadı");
                return;
            }
            // Only bytes that passed every check are stored as pending.
            lock (kilit) { bekleyenBayt = indirilen; bekleyenSurum = surum.Surum; }
            IzYaz(surum.Surum + " doğrulandı (boyut, SHA-256, imza)");
            DurumYaz(hazir);
        }

        private bool Kur()
        {
            string sur; byte[] bayt;
            lock (kilit)
            {
                if (kapandi || bekleyenBayt == null) return false;
                sur = bekleyenSurum; bayt = bekleyenBayt;
            }
            string yeni = exeYolu + ".yeni", eski = exeYolu + ".eski";
            IzYaz(sur + " kuruluyor");
            try
            {
                File.WriteAllBytes(yeni, bayt);
                // Yazılanı okuyup tekrar özetle: güncelleme yarıda kesilirse diskteki programı bozmamak
                // için son karar burada.
                if (OzetHex(File.ReadAllBytes(yeni)) != OzetHex(bayt)) throw new IOException("yazılan dosya tutmuyor");
                // Clears the previous backup so the move to .eski has a free target.
                if (File.Exists(eski)) File.Delete(eski);
                // If this move fails, the original exe is still in place and only .yeni is
                // removed.
                File.Move(exeYolu, eski);
            }
            catch (Exception e)
            {
                IzYaz("program klasörüne yazılamadı: " + HataAdi(e));
                Sil(yeni);
                DurumYaz(HataOneki + "program klasörüne yazılamıyor");
                return false;
            }
            try { File.Move(yeni, exeYolu); }
            catch (Exception e)
            {
                IzYaz("yeni exe yerine konamadı: " + HataAdi(e));
                // At this point exeYolu may be missing, so GeriAl moves .eski back.
                GeriAl(yeni, eski);
                DurumYaz(HataOneki + "program klasörüne yazılamıyor");
                return false;
            }

            // Passes the old version, for example "--guncellendi 1.2.3 --tepsi --tasindi".
            string arg = "--guncellendi " + mevcutSurum + (GizliMi() ? " --tepsi" : "") + " --tasindi";
            bool acildi = false;
            try { acildi = surecBaslat(exeYolu, arg); }
            catch (Exception e) { IzYaz("yeni sürüm başlatılamadı: " + HataAdi(e)); }
            if (!acildi)
            {
                IzYaz(sur + " açılamadı; eski sürüme dönüldü");
                GeriAl(yeni, eski);
                // Dropping the pending bytes means these bytes are not tried again; the next check
                // downloads afresh.
                lock (kilit) { bekleyenBayt = null; bekleyenSurum = null; }
                DurumYaz(HataOneki + "yeni sürüm açılamadı");
                return false;
            }
            // kuruldu stops every later round; KapanmaGerekli asks the host to exit.
            lock (kilit) kuruldu = true;
            IzYaz(sur + " kuruldu; yeni örnek açıldı, bu örnek kapanıyor");
            Bildir(true);
            return true;
        }

        private void GeriAl(string yeni, string eski)
        {
            try
            {
                // If the new exe already sits at exeYolu, it is moved aside to .yeni before .eski
                // is restored, and then deleted.
                if (File.Exists(exeYolu)) { Sil(yeni); File.Move(exeYolu, yeni); }
                File.Move(eski, exeYolu);
            }
            catch (Exception e) { IzYaz("geri alınamadı: " + HataAdi(e)); }
            Sil(yeni);
        }

        private string Kok()
        {
            string b;
            try { b = sunucuKoku(); } catch (Exception) { return null; }
            b = (b ?? "").Trim().TrimEnd('/');
            Uri u;
            if (!Uri.TryCreate(b, UriKind.Absolute, out u)) return null;
            bool yerel = u.Host == "localhost" || u.Host == "127.0.0.1";
            // Plain http is accepted only for localhost or 127.0.0.1.
            if (u.Scheme != Uri.UriSchemeHttps && !(u.Scheme == Uri.UriSchemeHttp && yerel)) return null;
            return b;
        }

        private static SurumBilgisi Coz(string json)
        {
            try
            {
                var s = new JavaScriptSerializer();
                // Expects {"program":{"surum":...,"sha256":...,"imza":...,"boyut":...}}. A leading
                // BOM is stripped before parsing.
                Dictionary<string, object> kok = s.Deserialize<Dictionary<string, object>>((json ?? "").TrimStart('\uFEFF'));
                object o;
                Dictionary<string, object> p = kok != null && kok.TryGetValue("program", out o) ? o as Dictionary<string, object> : null;
                // Without a string "surum" the result is null; other missing fields become "" or
                // -1 and are rejected later by Denetle.
                if (p == null || !p.TryGetValue("surum", out o) || !(o is string)) return null;
                return new SurumBilgisi
                {
                    Surum = (string)o,
                    Sha256 = p.TryGetValue("sha256", out o) && o is string ? ((string)o).Trim().ToLowerInvariant() : "",
                    Imza = p.TryGetValue("imza", out o) && o is string ? ((string)o).Trim() : "",
                    Boyut = p.TryGetValue("boyut", out o) && o != null && !(o is string)
                        ? Convert.ToInt64(o, CultureInfo.InvariantCulture) : -1,
                };
            }
            catch (Exception) { return null; }
        }

        private static bool HexMi(string s)
        {
            // Requires exactly 64 lowercase hex characters, matching the lowercasing done in Coz.
            if (s == null || s.Length != 64) return false;
            foreach (char c in s)
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            return true;
        }

        private sealed class SurumBilgisi
        {
            public string Surum, Sha256, Imza;
            public long Boyut;
        }

        /// <summary>
        /// -1 eski, 0 aynı, 1 yeni. Sayı olmayan parça varsa null: böyle bir metni kıyaslayamadığımız için kurmayız.
        /// </summary>
        public static int? SurumKarsilastir(string sol, string sag)
        {
            // Compares numerically, part by part. For example, "1.10.0" against "1.9.9" gives 1,
            // because 10 > 9.
            int[] x = SurumCoz(sol);
            int[] y = SurumCoz(sag);
            if (x == null || y == null) return null;
            for (int i = 0; i < 3; i++)
                if (x[i] != y[i]) return x[i] > y[i] ? 1 : -1;
            return 0;
        }

        private bool MesgulMu()
        {
            Func<bool> f = Mesgul;
            if (f == null) return false;
            // A throwing callback counts as busy, so the install waits one minute rather than
            // going ahead.
            try { return f(); }
            catch (Exception e) { IzYaz("Mesgul hata verdi (" + HataAdi(e) + "); meşgul sayıldı"); return true; }
        }

        private bool GizliMi()
        {
            Func<bool> f = Gizli;
            if (f == null) return false;
            // A throwing callback counts as not hidden, so "--tepsi" is omitted.
            try { return f(); } catch (Exception) { return false; }
        }

        private byte[] Indir(string adres, int enCok)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(adres);
            r.Method = "GET";
            r.Timeout = ZamanAsimiMs;
            r.ReadWriteTimeout = ZamanAsimiMs;
            r.UserAgent = ua;
            r.MaximumAutomaticRedirections = 3;
            r.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            // The no-cache policy and headers stop a cached, stale surum.json or exe from being
            // served.
            r.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
            r.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            r.Headers[HttpRequestHeader.Pragma] = "no-cache";
            using (HttpWebResponse y = (HttpWebResponse)r.GetResponse())
            using (Stream s = y.GetResponseStream())
            using (MemoryStream m = new MemoryStream())
            {
                // Uzunluk bildirilmemiş ya da yanlışsa bellek biter: okurken say.
                if (y.ContentLength > enCok) throw new IOException("yanıt sınırı aştı");
                byte[] t = new byte[81920];
                int n;
                while ((n = s.Read(t, 0, t.Length)) > 0)
                {
                    // With enCok 65536, the read that would take the total past 65536 bytes
                    // throws, before those bytes are written.
                    if (m.Length + n > enCok) throw new IOException("yanıt sınırı aştı");
                    m.Write(t, 0, n);
                }
                return m.ToArray();
            }
        }

        /// <summary>Yedek. Başladığını üç saniye görelim; görmezsek üstlenmiyoruz, eski örnek açık kalır.</summary>
        private static bool VarsayilanBaslat(string yol, string argumanlar)
        {
            // Returns true only if the process is still running after 3000 ms. An early exit
            // returns false, which makes Kur roll back.
            ProcessStartInfo f = new ProcessStartInfo(yol, argumanlar);
            f.UseShellExecute = false;
            f.WorkingDirectory = Path.GetDirectoryName(yol);
            using (Process s = Process.Start(f))
            {
                if (s == null) return false;
                return !s.WaitForExit(3000);
            }
        }

        /// <summary>
        /// Errors are ignored because every caller is cleaning up after another step.
        /// </summary>
        private static void Sil(string yol) { try { if (File.Exists(yol)) File.Delete(yol); } catch (Exception) { } }

        /// <summary>İze yalnız hatanın türü, ağ hatasında HTTP kodu ya da durum yazılır.</summary>
        private static string HataAdi(Exception e)
        {
            WebException w = e as WebException;
            if (w != null)
            {
                HttpWebResponse s = w.Response as HttpWebResponse;
                // Produces, for example, "WebException 404", or the status name when there is no
                // HTTP response; the exception message is never logged.
                return "WebException " + (s != null ? ((int)s.StatusCode).ToString(CultureInfo.InvariantCulture) : "" + w.Status);
            }
            return e.GetType().Name;
        }

        private void DurumYaz(string d)
        {
            // Writing the same status again raises no event.
            lock (kilit) { if (durum == d) return; durum = d; }
            Bildir(false);
        }

        /// <summary>İşleyiciyi kurulduğu bağlamda çağırır; bağlam yoksa ya da kabul etmezse doğrudan çağrılır.</summary>
        private void Bildir(bool kapanma)
        {
            EventHandler h = kapanma ? KapanmaGerekli : DurumDegisti;
            if (h == null) return;
            SynchronizationContext b = this.baglam;
            if (b != null)
            {
                // Post queues the handler asynchronously; if Post throws, the handler is called
                // directly instead.
                try { b.Post(delegate { Cagir(h); }, null); return; }
                catch (Exception) { }
            }
            Cagir(h);
        }

        private void Cagir(EventHandler h)
        {
            // Handler exceptions are logged and kept out of the worker and timer threads.
            try { h(this, EventArgs.Empty); }
            catch (Exception e) { IzYaz("olay işleyicisi hata verdi: " + HataAdi(e)); }
        }

        private void IzYaz(string s)
        {
            // Keeps the last 40 lines with a local time stamp; the iz callback gets the text with
            // a "güncelleme: " prefix, and its exceptions are ignored.
            string satir = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " " + s;
            lock (izler)
            {
                izler.Enqueue(satir);
                while (izler.Count > 40) izler.Dequeue();
            }
            Action<string> h = iz;
            if (h == null) return;
            try { h("güncelleme: " + s); } catch (Exception) { }
        }
    }
}
