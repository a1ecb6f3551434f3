/*
 * Registers a system-wide Ctrl+Shift+K hotkey on a hidden message-only window, and separately
 * assembles signed transfer frames, returning signed receipts for each. KopyaAlici fetches its
 * keys through a callback on every call and rebuilds its frame assembler whenever the key object
 * changes, so callers only pass frames to CerceveGeldi and periodically call ZamanAsimi. A
 * completed transfer is decoded and stored as a PDF page record, handed to a retry handler,
 * appended to an existing document folder, or saved as a new record. When copying is off, frames
 * are not assembled, and each transfer id gets one signed error receipt. KopyaBaskisi holds a
 * copy's layout together with the bitmaps it owns, and GorselPayi carries a margin and card size
 * in millimetres.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SeldeTor
{
    /// <summary>
    /// Ctrl+Shift+K kısayolunu sistem genelinde kaydeden gizli mesaj penceresi.
    /// Tuşa basılınca verilen işlem çalıştırılır.
    /// </summary>
    internal sealed class KisayolTusu : NativeWindow, IDisposable
    {
        /// <summary>
        /// User-facing texts for the hotkey setting, its hint, and the message shown when
        /// registration fails.
        /// </summary>
        public const string Metin = "Ctrl+Shift+K";
        public const string AyarMetni = "Kısayol tuşu";
        public const string AyarIpucu = "Ctrl+Shift+K her programda Taramalar’ı açar.";
        public const string AlinamadiMetni = "Ctrl+Shift+K başka bir programda kullanılıyor.";
        const int WmHotkey = 0x0312;
        /// <summary>
        /// Id passed to RegisterHotKey and compared against WParam in WndProc, so only this
        /// registration triggers the callback.
        /// </summary>
        const int Kimlik = 0x4B43;
        const uint ModControl = 0x2;
        const uint ModShift = 0x4;
        /// <summary>
        /// The Win32 MOD_NOREPEAT flag keeps a held-down key from firing WM_HOTKEY repeatedly.
        /// </summary>
        const uint ModNoRepeat = 0x4000;
        const uint TusK = 0x4B;
        readonly Action basildi;
        /// <summary>
        /// Tracks whether RegisterHotKey succeeded, so Ayarla can skip a call that would change
        /// nothing.
        /// </summary>
        bool kayitli;

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool RegisterHotKey(IntPtr pencere, int kimlik, uint degistirici, uint tus);
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool UnregisterHotKey(IntPtr pencere, int kimlik);

        /// <summary>Gizli, yalnız mesaj alan bir pencere yaratır.</summary>
        public KisayolTusu(Action basildi)
        {
            this.basildi = basildi;
            // Parent -3 is HWND_MESSAGE, which makes a message-only window with no visible
            // surface. If CreateHandle throws, the error is swallowed and Handle stays zero, so
            // every later Ayarla call returns false.
            var p = new CreateParams { Parent = new IntPtr(-3) };
            try { CreateHandle(p); }
            catch (Exception) { }
        }

        public bool Kayitli { get { return kayitli; } }

        /// <summary>Kaydı açar/kapatır. Tuş alınamazsa false döner.</summary>
        public bool Ayarla(bool acik)
        {
            if (Handle == IntPtr.Zero) return false;
            // Asking for the current state succeeds without another API call. For example,
            // Ayarla(true) while already registered returns true.
            if (acik == kayitli) return true;
            // RegisterHotKey fails when another program already owns Ctrl+Shift+K. kayitli then
            // stays false and the method returns false, which matches AlinamadiMetni.
            if (acik) kayitli = RegisterHotKey(Handle, Kimlik, ModControl | ModShift | ModNoRepeat, TusK);
            else { UnregisterHotKey(Handle, Kimlik); kayitli = false; }
            return acik == kayitli;
        }

        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            if (m.Msg == WmHotkey && m.WParam.ToInt32() == Kimlik)
            {
                // Exceptions from the callback are swallowed so they cannot escape into the
                // window's message loop. The handled message is not passed on to the base class.
                if (basildi != null) { try { basildi(); } catch (Exception) { } }
                return;
            }
            base.WndProc(ref m);
        }

        public void Dispose()
        {
            // The hotkey is unregistered before the window is destroyed, because UnregisterHotKey
            // needs the window handle that was used to register it.
            Ayarla(false);
            if (Handle != IntPtr.Zero) DestroyHandle();
        }
    }

    /// <summary>
    /// Tarayıcıdan gelen imzalı aktarım çerçevelerini birleştirir, tamamlanan taramayı
    /// kaydeder ve her çerçeve için gönderilecek alındıları döndürür. Kopya kapalıyken
    /// gelen bir gönderi bir kez hata alındısıyla reddedilir.
    /// </summary>
    internal sealed class KopyaAlici
    {
        /// <summary>İçerik çözülemediğinde dönen hata kodu.</summary>
        public const byte KodIcerik = 7;
        /// <summary>Kopya kapalıyken dönen hata kodu.</summary>
        public const byte KodModulYok = 8;

        /// <summary>
        /// Upper bound on remembered rejected transfer ids. Reaching it clears the whole set rather
        /// than evicting single entries.
        /// </summary>
        const int ReddedilenEnCok = 256;

        readonly Func<Anahtarlar> anahtarlar;
        readonly Func<bool> kopyaAcik;
        readonly string kokKlasor;
        readonly Func<long> simdiMs;
        /// <summary>
        /// Guards sonAnahtar, birlestirici and reddedilen. The assembler's own Ekle is called
        /// outside this lock.
        /// </summary>
        readonly object kilit = new object();
        Anahtarlar sonAnahtar;
        GoruntuBirlestirici birlestirici;
        readonly Dictionary<string, long> reddedilen = new Dictionary<string, long>();

        /// <summary>
        /// Optional hooks. Each method copies the delegate into a local before the null check, so a
        /// concurrent reassignment cannot leave a null between the check and the call.
        /// </summary>
        internal Func<string, string> EkHedefi;
        internal Action<string, TaramaKaydi> EkGeldi;
        internal Func<string, TaramaIcerigi, TaramaKaydi> YenidenCekGeldi;

        public KopyaAlici(Func<Anahtarlar> anahtarlar, Func<bool> kopyaAcik, string kokKlasor, Func<long> simdiMs)
        {
            if (anahtarlar == null) throw new ArgumentNullException("anahtarlar");
            if (kopyaAcik == null) throw new ArgumentNullException("kopyaAcik");
            // An empty root folder is rejected with the same exception as a null one.
            if (string.IsNullOrEmpty(kokKlasor)) throw new ArgumentNullException("kokKlasor");
            if (simdiMs == null) throw new ArgumentNullException("simdiMs");
            this.anahtarlar = anahtarlar;
            this.kopyaAcik = kopyaAcik;
            this.kokKlasor = kokKlasor;
            this.simdiMs = simdiMs;
        }

        /// <summary>
        /// Bir çerçeveyi işler ve tarayıcıya gönderilecek alındıları döndürür. Tarama
        /// tamamlanıp yeni bir kayıt oluştuysa o kayıt <paramref name="yeni"/> ile verilir.
        /// </summary>
        public List<byte[]> CerceveGeldi(byte[] cerceve, out TaramaKaydi yeni)
        {
            yeni = null;
            List<byte[]> cevaplar = new List<byte[]>();
            if (cerceve == null) return cevaplar;
            Anahtarlar anahtar;
            // Keys are re-read on every frame. A null key set means no receipt at all, not even an
            // error.
            GoruntuBirlestirici bir = Guncel(out anahtar);
            if (bir == null) return cevaplar;
            // Kopya kapalıyken çerçeve işlenmez, reddedilir.
            if (!kopyaAcik()) { byte[] r = Reddet(anahtar, cerceve); if (r != null) cevaplar.Add(r); return cevaplar; }
            // Non-final frames come back with an Olay other than "tamam" and only their own
            // receipt, which is added at the end of the method.
            AktarimSonucu p = bir.Ekle(cerceve);
            if (p.Olay == "tamam")
            {
                byte[] icerik = p.Veri;
                // Clears the assembled bytes from the result so that only the local keeps a
                // reference.
                p.Veri = null;
                bool basarili = false;
                string ekIstek = null;
                TaramaKaydi ekKaydi = null;
                try
                {
                    TaramaIcerigi coz = TaramaDeposu.Coz(icerik, simdiMs());
                    // PDF uploads skip the retry and attachment routes, even when EkIstek is set.
                    if (coz.Tur == "pdf") yeni = PdfKaydi(coz);
                    else if (!YenidenDene(coz))
                    {
                        TaramaDeposu.GruplariAc(coz);
                        List<TaramaSayfasi> yapraklar = new List<TaramaSayfasi>();
                        // The corners found here are collected into yapraklar, which is used later
                        // to compute YenidenYuz for a newly saved record.
                        TaramaDeposu.KoseleriBul(coz, yapraklar);
                        bool yeniBelgeIstegi;
                        ekKaydi = EkleDene(coz, out yeniBelgeIstegi);
                        if (ekKaydi != null)
                        {
                            ekIstek = coz.EkIstek;
                        }
                        else
                        {
                            yeni = TaramaDeposu.Kaydet(kokKlasor, coz, p.Gonderi);
                            yeni.YenidenYuz = YenidenCek.Aday(coz, yapraklar);
                            // The new-document target saves a fresh record but reports it through
                            // EkGeldi rather than through yeni, so the caller does not see it as
                            // an ordinary new scan.
                            if (yeniBelgeIstegi) { ekKaydi = yeni; ekIstek = coz.EkIstek; yeni = null; }
                        }
                    }
                    basarili = true;
                }
                catch (IcerikHatasi) { }
                catch (System.IO.IOException) { }
                catch (UnauthorizedAccessException) { }
                if (basarili)
                {
                    cevaplar.Add(p.Alindi);
                    // The notification runs after the success receipt has been queued, and
                    // EkBildir swallows hook failures, so a failing hook cannot lose the
                    // acknowledgement.
                    if (ekKaydi != null) EkBildir(ekIstek, ekKaydi);
                }
                else
                {
                    // A partly set record is dropped, so the caller never sees a scan whose
                    // processing failed.
                    yeni = null;
                    cevaplar.Add(GoruntuAktarim.Alindi(anahtar, p.Gonderi, 2, 0, KodIcerik));
                }
                return cevaplar;
            }
            if (p.Alindi != null) cevaplar.Add(p.Alindi);
            return cevaplar;
        }

        /// <summary>PDF sayfaları JPEG'e çevrilip yerel kayıt olarak saklanır.</summary>
        TaramaKaydi PdfKaydi(TaramaIcerigi icerik)
        {
            byte[] veri = icerik.Dosyalar[0];
            // Size is checked before any rendering. Too large a file, or a failed render, becomes
            // IcerikHatasi, which CerceveGeldi turns into a KodIcerik receipt.
            if (veri.LongLength > PdfOkuyucu.DosyaEnCokBayt) throw new IcerikHatasi("PDF çok büyük.");
            string hata;
            // Only the first file of the content is converted, up to PdfOkuyucu.EnCokSayfa pages.
            List<byte[]> sayfalar = PdfOkuyucu.SayfalariJpeg(veri, PdfOkuyucu.EnCokSayfa, out hata);
            if (sayfalar == null) throw new IcerikHatasi(hata ?? "PDF açılamadı.");
            return TaramaDeposu.YerelKayit(kokKlasor, icerik.Ad, sayfalar);
        }

        /// <summary>
        /// Ek isteği mevcut bir belge klasörüne çıkarsa tarama o belgeye eklenir;
        /// yoksa null döner ve normal kayda düşülür.
        /// </summary>
        TaramaKaydi EkleDene(TaramaIcerigi icerik, out bool yeniBelgeIstegi)
        {
            yeniBelgeIstegi = false;
            Func<string, string> hedef = EkHedefi;
            if (hedef == null || icerik.EkIstek == null) return null;
            string klasor = hedef(icerik.EkIstek);
            // The sentinel is compared before the directory check, so it never reaches the file
            // system and only raises the flag.
            if (klasor == CekIstegi.YeniBelgeHedefi) { yeniBelgeIstegi = true; return null; }
            if (string.IsNullOrEmpty(klasor) || !Directory.Exists(klasor)) return null;
            try
            {
                TaramaIcerigi birlesik = TaramaDeposu.IcerikEkle(klasor, icerik, icerik.Dosyalar);
                return TaramaDeposu.KayitBilgisi(klasor, birlesik);
            }
            catch (IcerikHatasi) { }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (ArgumentException) { }
            // Every failure, including a missing folder or an exception while appending, returns
            // null, and CerceveGeldi then falls back to saving a normal record.
            return null;
        }

        /// <summary>
        /// Ek isteği varsa Yeniden Çek işleyicisine verilir; bir kayıt dönerse tarama
        /// orada işlenmiş sayılır.
        /// </summary>
        bool YenidenDene(TaramaIcerigi icerik)
        {
            Func<string, TaramaIcerigi, TaramaKaydi> dene = YenidenCekGeldi;
            if (dene == null || icerik.EkIstek == null) return false;
            // A throwing handler counts as "not handled", so the scan goes on through the normal
            // save path.
            try { return dene(icerik.EkIstek, icerik) != null; }
            catch (Exception) { return false; }
        }

        void EkBildir(string istek, TaramaKaydi kayit)
        {
            Action<string, TaramaKaydi> geldi = EkGeldi;
            if (geldi == null) return;
            try { geldi(istek, kayit); } catch (Exception) { }
        }

        /// <summary>Zaman aşımına uğrayan aktarımlar için gönderilecek alındıları döndürür.</summary>
        public List<byte[]> ZamanAsimi()
        {
            List<byte[]> sonuc = new List<byte[]>();
            Anahtarlar anahtar;
            GoruntuBirlestirici bir = Guncel(out anahtar);
            if (bir == null) return sonuc;
            // Only timed-out transfers that carry a receipt produce output. A missing key set
            // yields an empty list.
            foreach (AktarimSonucu p in bir.ZamanAsimiDenetle())
            {
                if (p.Alindi != null) sonuc.Add(p.Alindi);
            }
            return sonuc;
        }

        GoruntuBirlestirici Guncel(out Anahtarlar anahtar)
        {
            anahtar = anahtarlar();
            lock (kilit)
            {
                if (anahtar == null)
                {
                    // Anahtar yoksa açık aktarımlar ve ret önbelleği bırakılır.
                    sonAnahtar = null;
                    birlestirici = null;
                    reddedilen.Clear();
                    return null;
                }
                // Keys are compared by reference, so a new Anahtarlar object with equal contents
                // still discards in-progress transfers and the rejection memory.
                if (birlestirici == null || !object.ReferenceEquals(anahtar, sonAnahtar))
                {
                    sonAnahtar = anahtar;
                    birlestirici = new GoruntuBirlestirici(anahtar, simdiMs);
                    reddedilen.Clear();
                }
                return birlestirici;
            }
        }

        /// <summary>
        /// Geçerli bir çerçevenin gönderisi için bir kez hata alındısı üretir; çerçeve
        /// değilse ya da gönderi zaten reddedildiyse null döner.
        /// </summary>
        byte[] Reddet(Anahtarlar anahtar, byte[] cerceve)
        {
            // A frame is accepted here only if it has at least 20 bytes and the expected magic.
            // Bytes 4 to 19 are the 16-byte transfer id.
            if (cerceve.Length < 20 || !GoruntuAktarim.SihirMi(cerceve, GoruntuAktarim.SihirP)) return null;
            byte[] gonderi = new byte[16];
            Buffer.BlockCopy(cerceve, 4, gonderi, 0, 16);
            string anahtar16 = GoruntuAktarim.Hex(gonderi, 0, 16);
            long simdi = simdiMs();
            lock (kilit)
            {
                List<string> eskiler = new List<string>();
                foreach (KeyValuePair<string, long> g in reddedilen)
                {
                    // Entries older than 3,600,000 ms (one hour) are dropped first. For example,
                    // an id rejected at t=0 is ignored at t=1000, but is rejected again at
                    // t=3600000.
                    if (simdi - g.Value >= 3600000L) eskiler.Add(g.Key);
                }
                foreach (string eski in eskiler) reddedilen.Remove(eski);
                if (reddedilen.ContainsKey(anahtar16)) return null; // Bir gönderi bir kez bildirilir.
                // At 256 entries everything is forgotten, so previously rejected ids can receive a
                // second error receipt.
                if (reddedilen.Count >= ReddedilenEnCok) reddedilen.Clear();
                reddedilen[anahtar16] = simdi;
            }
            return HataAlindisi(anahtar, gonderi, KodModulYok);
        }

        /// <summary>Verilen kodla 58 baytlık imzalı hata alındısı üretir.</summary>
        internal static byte[] HataAlindisi(Anahtarlar a, byte[] gonderi, byte kod)
        {
            // Layout of the 58 bytes: a 4-byte magic, the 16-byte transfer id, a byte set to 2 at
            // offset 20, a zero 32-bit value at 21, the code at 25, then a 32-byte tag at 26.
            byte[] govde = new byte[26 + 32];
            Buffer.BlockCopy(GoruntuAktarim.SihirA, 0, govde, 0, 4);
            Buffer.BlockCopy(gonderi, 0, govde, 4, 16);
            govde[20] = 2;
            GoruntuAktarim.U32Yaz(govde, 21, 0);
            govde[25] = kod;
            // The tag comes from GoruntuAktarim.Mac with key Km and prefix OnekA over the body,
            // and is then written into the last 32 bytes.
            byte[] etiket = GoruntuAktarim.Mac(a.Km, GoruntuAktarim.OnekA, govde, 4, 26, -1);
            Buffer.BlockCopy(etiket, 0, govde, 26, 32);
            return govde;
        }
    }

    /// <summary>Bir kopyanın yerleşimi ve ona ait bitmapler.</summary>
    internal sealed class KopyaBaskisi : IDisposable
    {
        public SigdirSonuc Yerlesim;
        public YerlesimGorseli Gorsel;
        public string Baslik;
        public bool Isaretlenecek;
        public int SablondaYok;
        public bool KartVar;
        public bool ArkaPlaniTemizle = true;
        internal TaramaIcerigi Icerik;
        internal int Parlaklik;
        /// <summary>
        /// Bitmapler lists the bitmaps this object disposes. The lookup dictionaries below are not
        /// disposed by Dispose.
        /// </summary>
        internal readonly List<Bitmap> Bitmapler = new List<Bitmap>();
        internal readonly Dictionary<SigdirOge, Dictionary<string, Bitmap>> Gorseller = new Dictionary<SigdirOge, Dictionary<string, Bitmap>>();
        internal readonly Dictionary<SigdirOge, int> OgeNolari = new Dictionary<SigdirOge, int>();
        internal readonly Dictionary<SigdirOge, string> OgeAdlari = new Dictionary<SigdirOge, string>();
        internal readonly HashSet<SigdirOge> Cikarilan = new HashSet<SigdirOge>();
        internal readonly Dictionary<System.Drawing.Image, Dictionary<long, byte[]>> PdfJpegleri =
            new Dictionary<System.Drawing.Image, Dictionary<long, byte[]>>();
        internal readonly Dictionary<System.Drawing.Image, GorselKaynagi> Kaynaklar =
            new Dictionary<System.Drawing.Image, GorselKaynagi>();

        public KopyaBaskisi()
        {
            // The visual resolves images through Bul, so it always reads the current contents of
            // Gorseller.
            Gorsel = new YerlesimGorseli(Bul);
        }

        System.Drawing.Image Bul(SigdirYerlesim y)
        {
            if (y == null || y.Oge == null) return null;
            Dictionary<string, Bitmap> yuzler;
            if (!Gorseller.TryGetValue(y.Oge, out yuzler)) return null;
            Bitmap b;
            // A null face name is looked up as the empty-string key. Any missing element or face
            // yields null rather than an exception.
            if (!yuzler.TryGetValue(y.Yuz ?? "", out b)) return null;
            return b;
        }

        public void Dispose()
        {
            foreach (Bitmap b in Bitmapler) b.Dispose();
            Bitmapler.Clear();
            // The PDF JPEG cache is cleared while holding a lock on the dictionary itself.
            lock (PdfJpegleri) PdfJpegleri.Clear();
        }
    }

    /// <summary>
    /// Immutable margin and card width and height, all in millimetres.
    /// </summary>
    internal sealed class GorselPayi
    {
        public readonly double PayMm;
        public readonly double KartGenislikMm;
        public readonly double KartYukseklikMm;
        public GorselPayi(double payMm, double kartGenislikMm, double kartYukseklikMm)
        {
            PayMm = payMm;
            KartGenislikMm = kartGenislikMm;
            KartYukseklikMm = kartYukseklikMm;
        }
    }
}
