/*
 * Holds the Motor class's timing limits, message texts and shared state, sets process-wide HTTP
 * defaults once, and exposes that state through read-only properties. The constructor checks its
 * two dependencies and captures the caller's SynchronizationContext. It builds the user-agent and
 * device-name header values, loads stored secrets, and wires a KopyaAlici to callbacks that read
 * keys and subscription under kilit. It then starts a background thread running YazmaDongusu and
 * an unawaited task running DuyuruDongusu. Most getters take kilit so that fields written by those
 * loops are read as a consistent snapshot, while the event log uses its own olayKilidi.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SeldeTor
{
    public sealed partial class Motor : IDisposable
    {
        internal const string SurumMetni = "0.10.71";
        /// <summary>
        /// Durations are in milliseconds: 300000 ms is five minutes and 1500 ms is one and a half
        /// seconds.
        /// </summary>
        private const int QrSureMs = 300000;
        private const int YoklamaMs = 1500;
        private const int AbonelikDenetimMs = 60000;
        private const int AbonelikSeyrekMs = 300000;
        /// <summary>
        /// 7200000 ms is two hours, held as long so it can be compared with millisecond timestamps
        /// without widening.
        /// </summary>
        private const long AbonelikSikSureMs = 7200000L;
        private const int BenTazelemeMs = 1800000;
        private const int OneGelmeAraligiMs = 15000;
        private const int SiraEnCok = 16;
        private const int YazmaEskimeMs = 30000;
        /// <summary>
        /// 16384 is 16 KiB and 65536 is 64 KiB.
        /// </summary>
        private const int IletiEnCok = 16384;
        private const int IkiliEnCok = 65536;
        private const int KopyaZamanMs = 5000;
        /// <summary>
        /// 3600000 ms is one hour.
        /// </summary>
        private const long TanimAdlariMs = 3600000L;

        public const string AdKaydedilemedi = "Ad kaydedilemedi.";
        internal const string SablonKaydedilemedi = "Şablon kaydedilemedi.";
        internal const string SablonSilinemedi = "Şablon silinemedi.";
        internal const string SablonAtanamadi = "Şablon listelere atanamadı.";
        internal const string SablonAdiVar =
            "Bu adda bir şablon var. Başka bir ad yazın.";
        private const string ListeyeEklenemedi = "Listeye eklenemedi.";
        internal const string BaskiKaydedilemedi =
            "Liste ayarları kaydedilemedi.";

        /// <summary>
        /// These are mutable statics, so every Motor instance shares them; DuyuruEnAzMs starts at
        /// AbonelikDenetimMs, which is 60000 ms.
        /// </summary>
        internal static int DuyuruAraligiMs = 10 * 60 * 1000;
        internal static int DuyuruEnAzMs = AbonelikDenetimMs;

        private KopyaAlici kopyaAlici;
        private DogrudanKanal dogrudan;

        private static readonly int[] Beklemeler = new int[] { 8, 15, 30, 60 };
        private static readonly string[] QrBitisDurumlari =
            new string[] { "suresi_doldu", "kullanildi", "yok", "reddedildi", "gecersiz" };
        /// <summary>
        /// No byte-order mark is emitted.
        /// </summary>
        private static readonly System.Text.UTF8Encoding Utf8 = new System.Text.UTF8Encoding(false);
        /// <summary>
        /// The second constructor argument makes decoding throw on invalid bytes instead of
        /// substituting replacement characters.
        /// </summary>
        private static readonly System.Text.UTF8Encoding Utf8Kati = new System.Text.UTF8Encoding(false, true);

        private readonly Ayarlar ayarlar;
        private readonly IYazici yazici;
        /// <summary>
        /// Captured from the constructing thread; it is null when that thread has no
        /// synchronization context.
        /// </summary>
        private readonly SynchronizationContext baglam;
        private readonly string ua;
        private readonly string cihazAdiBasligi;
        private readonly Thread yazmaIpligi;

        private MotorDurumu durum;
        private string qrAdresi;
        private long qrBitisMs;
        private bool qrSuresiBitti;
        private HesapBilgisi hesap;
        private AbonelikBilgisi abonelik;
        private CihazBilgisi buCihaz;
        private CihazBilgisi eslesikTelefon;
        private bool telefonBagli;
        private bool eslesikGoruldu;
        private int anahtarNesli;
        private int acilamayan;
        private bool patlamada;
        private long sonAcilamayanMs;
        private long yenidenDenemeMs;
        private long sonBenMs;
        private long abonelikKapandiMs;
        private long sonOneGelmeMs;
        private string csrf;
        private bool oturumAcik;
        private long sonKapanisMs;
        private string sonKapanisNedeni;
        private Anahtarlar anahtarlar;
        private string kMetni;
        private CancellationTokenSource calisma;
        private Baglanti baglanti;
        private TaskCompletionSource<bool> abonelikUyandir;
        /// <summary>
        /// Volatile so background loops can check it without taking kilit.
        /// </summary>
        private volatile bool kapandi;
        private long sonDuyuruMs;
        private long sonTanimMs;
        private int tanimCekiliyor;
        private int duyuruNesli;
        private TaskCompletionSource<bool> duyuruUyandir;

        public event EventHandler DurumDegisti;
        public event EventHandler<OkumaBilgisi> OkumaGeldi;
        internal event EventHandler<TaramaKaydi> TaramaGeldi;
        public event EventHandler<string> Uyari;
        internal event Action<string> Gunluk;
        internal event Action<string> CekAcildi;
        internal event Action<string> CekYanitsiz;
        internal event Action<string, string> CekGeldi;
        internal event Action<string, string, string> CekYeniGeldi;
        internal event EventHandler<TaramaKaydi> YenidenCekBekliyor;

        /// <summary>
        /// When this is non-empty, BilgisayarAdi returns it instead of the real machine name.
        /// </summary>
        internal static string GelistirmeCihazAdi;
        private int hazirCekiliyor;
        internal bool OnizlemeKipi;
        /// <summary>
        /// Static, so the counter is shared by all instances in the process.
        /// </summary>
        private static long onizlemeSablonNo = 1000L;

        private static readonly Dictionary<string, string> BicimAdlari = new Dictionary<string, string>
        {
            { "qr_code", "Karekod" },
            { "data_matrix", "DataMatrix" },
            { "pdf417", "PDF417" },
            { "aztec", "Aztec" },
            { "code_128", "Code 128" },
            { "code_39", "Code 39" },
            { "code_93", "Code 93" },
            { "codabar", "Codabar" },
            { "ean_13", "EAN-13" },
            { "ean_8", "EAN-8" },
            { "upc_a", "UPC-A" },
            { "upc_e", "UPC-E" },
            { "itf", "ITF" },
            { "kimlik_karti", "Kimlik kartı" },
            { "surucu_belgesi", "Sürücü belgesi" },
            { "nufus_cuzdani", "Nüfus cüzdanı" },
        };
        /// <summary>
        /// Epoch used to turn millisecond timestamps such as sonKapanisMs into DateTime values.
        /// </summary>
        private static readonly DateTime UnixSifir = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Runs once per process, before the first use of Motor, and changes ServicePointManager
        /// settings for every HTTP request in the process.
        /// </summary>
        static Motor()
        {
            try
            {
                System.Net.SecurityProtocolType protokol = System.Net.ServicePointManager.SecurityProtocol;
                // A value of 0 (SystemDefault) is left alone so the OS keeps choosing protocols.
                // Otherwise SSL3 is removed and TLS 1.2 added, so Ssl3|Tls becomes Tls|Tls12.
                if (protokol != 0)
                {
                    System.Net.ServicePointManager.SecurityProtocol =
                        (protokol & ~System.Net.SecurityProtocolType.Ssl3) | System.Net.SecurityProtocolType.Tls12;
                }
            }
            catch (NotSupportedException) { }
            // Stops POST requests from waiting for a 100-Continue reply before sending their body.
            System.Net.ServicePointManager.Expect100Continue = false;
            // Only raises the per-host connection limit to 8; a higher existing limit is kept.
            if (System.Net.ServicePointManager.DefaultConnectionLimit < 8)
                System.Net.ServicePointManager.DefaultConnectionLimit = 8;
        }

        internal static string BilgisayarAdi()
        {
            if (!string.IsNullOrEmpty(GelistirmeCihazAdi)) return GelistirmeCihazAdi;
            return Environment.MachineName;
        }

        private readonly object kopyaKilidi = new object();
        private readonly AcikIstekler acikIstekler = new AcikIstekler();
        private readonly object kilit = new object();
        private readonly object gizliKilidi = new object();
        private readonly Queue<YazmaIsi> sira = new Queue<YazmaIsi>();
        private Dictionary<string, string> cerezler = new Dictionary<string, string>();
        private Defter defter = new Defter();
        private List<DuyuruBilgisi> duyurular = new List<DuyuruBilgisi>();
        private readonly HashSet<long> gizliDuyurular = new HashSet<long>();
        private Dictionary<string, string> tanimAdlari = new Dictionary<string, string>();
        private readonly CancellationTokenSource duyuruIptal = new CancellationTokenSource();
        private readonly object olayKilidi = new object();
        private readonly List<OlayKaydi> olaylar = new List<OlayKaydi>();
        /// <summary>
        /// A replaceable delegate, so the way a link is opened can be swapped per instance.
        /// </summary>
        internal Func<string, bool> TarayicidaAc = Tarayici.Ac;

        public Motor(Ayarlar ayarlar, IYazici yazici)
        {
            if (ayarlar == null) throw new ArgumentNullException("ayarlar");
            if (yazici == null) throw new ArgumentNullException("yazici");
            this.ayarlar = ayarlar;
            this.yazici = yazici;
            baglam = SynchronizationContext.Current;
            // Produces a value like "SeldeTor/0.10.71 (Windows NT …)", with the tail coming from
            // WindowsSurumu.
            ua = "SeldeTor/" + SurumMetni + " (Windows NT " + WindowsSurumu() + ")";
            cihazAdiBasligi = CihazAdiBasligi(BilgisayarAdi());
            SirlariYukle();
            // Both callbacks read under kilit at call time, so later changes to keys or
            // subscription are seen. The second returns true only when a subscription exists and
            // its Moduller contains "kopya".
            kopyaAlici = new KopyaAlici(
                () => { lock (kilit) return anahtarlar; },
                () =>
                {
                    AbonelikBilgisi a;
                    lock (kilit) a = abonelik;
                    return a != null && a.Moduller != null && a.Moduller.Contains("kopya");
                },
                Ayarlar.Klasor, SifreliIleti.SimdiMs);
            // Looks up an open request for this attachment at the current time and returns its
            // save folder, or null when none matches.
            kopyaAlici.EkHedefi = ekIstegi =>
            {
                AcikIstek d = acikIstekler.Bul(ekIstegi, SifreliIleti.SimdiMs());
                return d == null ? null : d.KayitKlasoru;
            };
            kopyaAlici.EkGeldi = CekEklendi;
            kopyaAlici.YenidenCekGeldi = YenidenCekGeldi;
            Olay("program_basladi");
            // A background thread does not keep the process alive at exit.
            yazmaIpligi = new Thread(YazmaDongusu);
            yazmaIpligi.IsBackground = true;
            yazmaIpligi.Name = "SeldeTor yazma";
            yazmaIpligi.Start();
            // Not awaited; the loop stops through duyuruIptal's token.
            Task.Run(() => DuyuruDongusu(duyuruIptal.Token));
        }

        public MotorDurumu Durum
        {
            get { lock (kilit) return durum; }
        }

        public string QrAdresi
        {
            get { lock (kilit) return qrAdresi; }
        }

        public int QrKalanSn
        {
            // Returns 0 once the code is marked expired or when no expiry has been set; otherwise
            // it returns the seconds remaining.
            get { lock (kilit) return qrSuresiBitti || qrBitisMs == 0L ? 0 : KalanSn(qrBitisMs); }
        }

        public bool QrSuresiBitti
        {
            get { lock (kilit) return qrSuresiBitti; }
        }

        public HesapBilgisi Hesap
        {
            get { lock (kilit) return hesap; }
        }

        public AbonelikBilgisi Abonelik
        {
            get { lock (kilit) return abonelik; }
        }

        public CihazBilgisi BuCihaz
        {
            // Falls back to VarsayilanCihaz when this device is not yet known, so the getter never
            // returns null.
            get { lock (kilit) return buCihaz != null ? Kopya(buCihaz) : VarsayilanCihaz(); }
        }

        public CihazBilgisi EslesikTelefon
        {
            get { lock (kilit) return eslesikTelefon != null ? Kopya(eslesikTelefon) : null; }
        }

        public bool TelefonBagli
        {
            get { lock (kilit) return telefonBagli; }
        }

        public bool Eslesmis
        {
            // Pairing is judged only by whether keys are loaded.
            get { lock (kilit) return anahtarlar != null; }
        }

        public int AcilamayanIleti
        {
            get { lock (kilit) return acilamayan; }
        }

        public string Surum
        {
            get { return SurumMetni; }
        }

        /// <summary>
        /// Drops codes that Destek.OlayKoduGecerli rejects and skips a code equal to the last one
        /// recorded. It keeps only the newest 20, so recording A, A, B stores A, B.
        /// </summary>
        internal void Olay(string kod)
        {
            if (!Destek.OlayKoduGecerli(kod)) return;
            lock (olayKilidi)
            {
                if (olaylar.Count > 0 && olaylar[olaylar.Count - 1].Kod == kod) return;
                olaylar.Add(new OlayKaydi { Kod = kod, Zaman = DateTime.UtcNow });
                while (olaylar.Count > 20) olaylar.RemoveAt(0);
            }
        }

        /// <summary>
        /// Returns new OlayKaydi objects, newest first, so callers cannot alter the internal list.
        /// </summary>
        public List<OlayKaydi> Olaylar
        {
            get
            {
                List<OlayKaydi> sonuc = new List<OlayKaydi>();
                lock (olayKilidi)
                {
                    for (int i = olaylar.Count - 1; i >= 0; i--)
                        sonuc.Add(new OlayKaydi { Kod = olaylar[i].Kod, Zaman = olaylar[i].Zaman });
                }
                return sonuc;
            }
        }

        public bool OturumAcik
        {
            get { lock (kilit) return oturumAcik; }
        }

        public TanilamaBilgisi TanilamaBilgisiAl()
        {
            TanilamaBilgisi bilgi = new TanilamaBilgisi();
            bilgi.Surum = SurumMetni;
            bilgi.Isletim = IsletimAdi();
            lock (kilit)
            {
                bilgi.Sunucu = durum == MotorDurumu.SunucuYok ? "yok" : "bagli";
                // Gives "eslesmemis" without keys, "bagli" when the phone is connected and
                // "okuyucu_kapali" otherwise.
                bilgi.Telefon = anahtarlar == null ? "eslesmemis" : telefonBagli ? "bagli" : "okuyucu_kapali";
                bilgi.Abonelik = durum == MotorDurumu.AbonelikKapali ? "bitti" : AbonelikKodu(abonelik);
            }
            bilgi.Yazma = ayarlar.YazmaAcik ? "acik" : "kapali";
            // Read after kilit is released; Olaylar takes olayKilidi, so the two locks are never
            // held together here.
            bilgi.Olaylar = Olaylar;
            return bilgi;
        }

        /// <summary>
        /// Comparison ignores case. Null gives "deneme". Asama "bitti" or "kapali", or Tur "bitti",
        /// gives "bitti". Any other Tur except "deneme", including a null or empty one, gives
        /// "ucretli", so Tur "DENEME" gives "deneme" while a missing Tur gives "ucretli".
        /// </summary>
        private static string AbonelikKodu(AbonelikBilgisi a)
        {
            if (a == null) return "deneme";
            string tur = (a.Tur ?? "").ToLowerInvariant();
            string asama = (a.Asama ?? "").ToLowerInvariant();
            if (asama == "bitti" || asama == "kapali" || tur == "bitti") return "bitti";
            if (tur != "deneme") return "ucretli";
            return "deneme";
        }

        internal static string IsletimAdi()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey anahtar = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
                {
                    if (anahtar != null)
                    {
                        string urun = anahtar.GetValue("ProductName") as string;
                        string yapi = anahtar.GetValue("CurrentBuildNumber") as string;
                        if (!string.IsNullOrEmpty(urun))
                        {
                            int yapiNo;
                            // Builds 22000 and above still report "Windows 10" in ProductName, so
                            // "Windows 10 Pro" with build "22631" becomes "Windows 11 Pro 22631".
                            if (int.TryParse(yapi, out yapiNo) && yapiNo >= 22000 && urun.StartsWith("Windows 10"))
                                urun = "Windows 11" + urun.Substring(10);
                            return (urun + (string.IsNullOrEmpty(yapi) ? "" : " " + yapi)).Trim();
                        }
                    }
                }
            }
            catch (Exception) { }
            // Reached when the key or ProductName is missing or any registry error is thrown.
            return "Windows " + Environment.OSVersion.Version;
        }

        private ApiYaniti DestekGonder(byte[] govde, string sinir)
        {
            // Sends a multipart body whose boundary must match the one used to build govde, with
            // no cancellation token.
            return ApiEszamanli("destek-ac.php", "POST", null, true, CancellationToken.None, govde,
                "multipart/form-data; boundary=" + sinir, AbonelikDenetimMs);
        }

        public DateTime? SonKapanis
        {
            get
            {
                lock (kilit)
                {
                    // A timestamp of zero or below means no closure has been recorded.
                    if (sonKapanisMs <= 0L) return null;
                    return UnixSifir.AddMilliseconds(sonKapanisMs).ToLocalTime();
                }
            }
        }

        public string SonKapanisNedeni
        {
            get { lock (kilit) return sonKapanisMs > 0L ? sonKapanisNedeni : null; }
        }

        public string SonKapanisSatiri
        {
            get
            {
                DateTime zaman;
                string neden;
                // Values are copied under the lock and formatted outside it, against the current
                // local time.
                lock (kilit)
                {
                    if (sonKapanisMs <= 0L) return null;
                    zaman = UnixSifir.AddMilliseconds(sonKapanisMs).ToLocalTime();
                    neden = sonKapanisNedeni;
                }
                return KapanisSatiri(zaman, neden, DateTime.Now);
            }
        }

        public int YenidenDenemeSn
        {
            // Returns 0 when no retry is scheduled.
            get { lock (kilit) return yenidenDenemeMs == 0L ? 0 : KalanSn(yenidenDenemeMs); }
        }

        public IList<DuyuruBilgisi> Duyurular
        {
            // Returns a copy of the list; the DuyuruBilgisi items themselves are the same objects.
            get { lock (kilit) return new List<DuyuruBilgisi>(duyurular); }
        }
    }
}
