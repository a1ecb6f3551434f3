/*
 * Main window of the app: it rebuilds its whole content from the engine (`motor`) state and shows
 * the matching screen. It also keeps a tray icon, shows toast notifications and carries out
 * requests that arrive from outside, such as opening files, converting documents and a global
 * hotkey. Engine events can fire off the UI thread, so handlers marshal with `BeginInvoke` and
 * then call `Ciz`. `Ciz` disposes every child control, picks a screen from `GorunenDurum()` and
 * `altEkran`, and rebuilds it. A one-second timer refreshes countdowns, the tray icon and pending
 * requests. In preview mode (`onizleme`), fixed values replace the engine's account, device and
 * subscription data so every screen can be drawn without a session.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace SeldeTor
{
    /// <summary>
    /// The form owns the engine subscriptions, the tray icon, the global hotkey and the
    /// incoming-folder watcher. Most of them are released through `FormClosed` or `OnKapaniyor`.
    /// </summary>
    public sealed class AnaForm : Form
    {
        // === Düzen ===
        const int W = 372;
        /// <summary>
        /// The same heading is used by the login screen and the phone-pairing screen, so both QR
        /// views read alike.
        /// </summary>
        const string KarekodBasligi = "Telefonunuzun kamerasıyla okutun";
        /// <summary>
        /// Display time for the install, update and first-shortcut notices. It is much longer than
        /// the 2800 ms default used by the three-argument `BildirimGoster`.
        /// </summary>
        const int OnemliBildirimMs = 9000;
        /// <summary>
        /// `SigdirKirp` measures with these flags and `DuyuruEtiketi` sizes labels with them, so
        /// they must stay identical. Otherwise a clipped text could wrap onto an extra line.
        /// `NoPrefix` keeps an `&amp;` in announcement text literal instead of turning it into a
        /// mnemonic.
        /// </summary>
        const TextFormatFlags DuyuruBicim = TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak;

        /// <summary>
        /// Shown when an external request arrives but the subscription is known and lacks the
        /// "kopya" module.
        /// </summary>
        internal const string KopyaYokMetni = "Paketinizde Kopya yok.";
        internal const string TaramalarKisayoluBaslik = "Masaüstüne “SeldeTor Taramalar” eklendi.";
        internal const string TaramalarKisayoluAyrinti = "Taramalar’ı doğrudan açar. Her yerden: Ctrl+Shift+K";
        internal const string WordPdfAciliyorMetni = "PDF’e dönüştürülüyor…";
        internal const string WordPdfOlmadiMetni = "PDF’e dönüştürülemedi";
        internal const string GelenAcilamadiMetni = "Gelen klasöründeki dosya açılamadı";

        /// <summary>
        /// Key names are matched by plain string equality against `ayarlar.IzinliTuslar` and
        /// against each rule's `Kaynak`/`Hedef`. The spelling here must therefore match what is
        /// stored. The array order is also the button and menu order.
        /// </summary>
        static readonly string[] TUSLAR = { "Enter", "Tab", "Esc", "Space", "Backspace", "F1", "F2", "F3", "F4", "F5", "F6", "F7", "F8", "F9", "F10", "F11", "F12" };
        /// <summary>
        /// Valid values for `altEkran`. `Ciz` resets any other value to "main". "taramalar" is
        /// deliberately absent because the menu opens that window through `TaramalarAc` rather than
        /// as a sub-screen.
        /// </summary>
        static readonly string[] Ekranlar = { "main", "settings", "kurallar", "okumalar", "cihazlar", "hesap", "yardim", "pair" };
        /// <summary>
        /// A pending request is dropped after ten minutes if the subscription never becomes known.
        /// </summary>
        static readonly TimeSpan IstekEnUzun = TimeSpan.FromMinutes(10);

        /// <summary>
        /// The colour properties read `Tasarim` on every access instead of caching. After a theme
        /// change, a call to `Ciz` therefore rebuilds every control with the new palette.
        /// </summary>
        static Color BG { get { return Tasarim.BG; } }
        static Color PN { get { return Tasarim.MENU; } }
        static Color CARD { get { return Tasarim.CARD; } }
        /// <summary>
        /// Some colours are picked here from fixed light and dark values, depending on
        /// `Tasarim.Acik`.
        /// </summary>
        static Color BTN { get { return Tasarim.Acik ? Color.FromArgb(233, 236, 242) : Color.FromArgb(30, 35, 48); } }
        static Color IN { get { return Tasarim.HALKA; } }
        static Color LINE { get { return Tasarim.Acik ? Color.FromArgb(221, 225, 234) : Color.FromArgb(41, 44, 53); } }
        static Color TX { get { return Tasarim.TX; } }
        static Color TX2 { get { return Tasarim.TX2; } }
        static Color MU { get { return Tasarim.MU; } }
        static Color HD { get { return Tasarim.Acik ? Color.FromArgb(91, 75, 214) : Color.FromArgb(162, 155, 254); } }
        static Color PR { get { return Tasarim.PR; } }
        static Color AC { get { return Tasarim.AC; } }
        static Color OK { get { return Tasarim.OK; } }
        static Color WA { get { return Tasarim.WA; } }
        static Color ER { get { return Tasarim.ER; } }
        static Color BKM { get { return Tasarim.Acik ? Color.FromArgb(194, 78, 51) : Color.FromArgb(225, 112, 85); } }
        /// <summary>
        /// Exposes the heading colour to other windows so their links match this form.
        /// </summary>
        internal static Color LinkRengi { get { return HD; } }

        /// <summary>
        /// Shorthand for `Color.FromArgb` with full opacity.
        /// </summary>
        static Color Renk(int r, int g, int b)
        {
            return Color.FromArgb(r, g, b);
        }

        // ----- Durum -----
        readonly Ayarlar ayarlar;
        /// <summary>
        /// Engine and typer are given to the constructor and never replaced. `yazici.Kuru` is
        /// checked throughout. When it is set, the form skips registry, shortcut, clipboard and
        /// target-tracking side effects.
        /// </summary>
        readonly Motor motor;
        readonly Yazici yazici;

        /// <summary>
        /// `akis` is a scrolling top-down panel that hosts every screen except the main one.
        /// `anaKap` hosts the main screen with absolute positions. Exactly one of the two is
        /// visible after each `Ciz`.
        /// </summary>
        FlowLayoutPanel akis;
        NotifyIcon tepsi;
        ContextMenuStrip tepsiMenu;
        /// <summary>
        /// Only one toast exists at a time; `BildirimGoster` closes the previous one before
        /// creating the next.
        /// </summary>
        Bildirim aktifBildirim;
        TaramalarPenceresi taramalar;
        Timer saat;
        /// <summary>
        /// The current tray icon is kept so its handle can be destroyed when `TepsiGuncelle`
        /// replaces it.
        /// </summary>
        Icon sonIkon;
        TepsiMenusu tepsiMaddeleri;
        /// <summary>
        /// Caches of the last tray colour key and tooltip. The icon is redrawn only when the colour
        /// key changes, and the tooltip is set only when its text changes.
        /// </summary>
        string sonTepsiRenk;
        string sonTepsiMetin;

        /// <summary>
        /// Chooses the username/password form over the QR form while not logged in. `Ciz` clears it
        /// when the engine reports `OturumKapandi`.
        /// </summary>
        bool sifreEkrani;
        string altEkran = "main";   // main | settings | kurallar | okumalar | cihazlar | hesap | yardim | pair
        /// <summary>
        /// Width used for the main-screen blocks that `EkranAna` places with absolute coordinates.
        /// </summary>
        const int GW = 388;
        /// <summary>
        /// Two-step logout. The first click sets this flag and redraws a confirm row. `Git` and the
        /// header's settings button clear it so the confirm row never survives navigation.
        /// </summary>
        bool cikisOnay;
        Label guncellemeDurumL, guncellemeZamanL;
        /// <summary>
        /// UTC ticks of the last scan. The engine's scan event writes it and the updater's busy
        /// callback reads it. Both go through `Interlocked` because they may run on different
        /// threads. A value of 0 means no scan yet.
        /// </summary>
        long sonOkumaUtcTick;
        /// <summary>
        /// These flags are volatile because the updater reads them through delegates from its own
        /// context, while the UI thread writes them.
        /// </summary>
        volatile bool qrEkranAcik;
        volatile bool pencereGizli;
        volatile bool modalAcik;
        /// <summary>
        /// When true, a close request really exits instead of being turned into hide-to-tray. It is
        /// set by the tray Exit item, by a program move and by shutdown reasons.
        /// </summary>
        bool gercektenCik;
        /// <summary>
        /// The "running in background" balloon is shown at most once per run.
        /// </summary>
        bool arkaPlanBildirildi;
        /// <summary>
        /// Newest first, capped at eight entries by `OnOkuma`.
        /// </summary>
        readonly List<OkumaBilgisi> okumalar = new List<OkumaBilgisi>();
        string gelistirmeSayfasi;
        /// <summary>
        /// References into the current screen that the timer updates in place. `Ciz` nulls
        /// `qrHalka` and `sunucuGeri` before rebuilding so the timer never touches a disposed
        /// control.
        /// </summary>
        Halka qrHalka;
        Label sunucuGeri;
        Label sifreHata;
        /// <summary>
        /// Debounce window. "ac" requests arriving within 700 ms of each other are opened together
        /// as one batch.
        /// </summary>
        const int AcToplamaMs = 700;
        /// <summary>
        /// How long a pending request waits, before the window is raised, for the subscription to
        /// become known. The wait is skipped when the engine is already waiting for a QR scan.
        /// </summary>
        const int AbonelikBeklemeMs = 8000;

        // ----- Bilgi bandı -----
        string bilgiSeridi, bilgiSeridiAyrinti;

        /// <summary>
        /// Rule just added by "Kural ekle". Its text box receives focus once after the next redraw,
        /// then the field is cleared.
        /// </summary>
        TusCevirme odakKural;
        /// <summary>
        /// The announcement shown is tracked by id, so it stays the same when the list changes. The
        /// index is a fallback for when that id disappears.
        /// </summary>
        long duyuruId;
        int duyuruSira;
        /// <summary>
        /// A single tooltip instance is reused. `DuyuruCiz` calls `RemoveAll` on each draw so tips
        /// for disposed controls do not pile up.
        /// </summary>
        ToolTip duyuruIpucu;
        /// <summary>
        /// Blocks a second panel-open request while the engine is still fetching the address for
        /// the first.
        /// </summary>
        bool panelAciliyor;
        DestekPenceresi destekPenceresi;

        UstSatir ust;
        SeritCubugu serit;
        Panel anaKap;
        DurumHalkasi hero;
        BilgiKarti bilgiKarti;
        /// <summary>
        /// Records whether the last `Ciz` showed the logged-in layout. `MenuAc` refuses to open
        /// without it, and `OkumaGeldiArayuz` uses it.
        /// </summary>
        bool oturumEkrani;
        /// <summary>
        /// Last scan flash and its end time. A main screen rebuilt before `parlamaBitis` replays
        /// the flash for the remaining milliseconds.
        /// </summary>
        string parlamaMetni;
        Color parlamaRengi;
        bool parlamaBasari;
        DateTime parlamaBitis;

        int geriEnCok;              // yeniden bağlanma geri sayımının en yükseği (çubuk için)

        bool onizleme;
        string onizlemeDurum = "";    // önizleme ekranında gösterilen durum
        bool onizlemeAlta;            // ?ekran=ayarlar-alt → scrollEnd
        /// <summary>
        /// Start time of the preview's fake reconnect countdown used by `OnizlemeGeri`.
        /// </summary>
        DateTime onizlemeBasi = DateTime.Now;

        readonly List<BekleyenIstek> bekleyenIstekler = new List<BekleyenIstek>();
        /// <summary>
        /// Queues an external request from any caller. If the window handle does not exist yet,
        /// processing waits until `IstekBaslat` runs after `Load` or until the next timer tick.
        /// Null or invalid requests are dropped.
        /// </summary>
        internal void IstekAl(DisIstek i)
        {
            if (i == null || !i.Gecerli) return;
            bekleyenIstekler.Add(new BekleyenIstek { Istek = i, Zaman = DateTime.UtcNow });
            if (IsHandleCreated) BeginInvoke((Action)IstekleriIsle);
        }
        /// <summary>
        /// `Zaman` drives the ten-minute expiry. `Gosterildi` makes sure the window is raised only
        /// once while a request waits for the subscription.
        /// </summary>
        sealed class BekleyenIstek
        {
            public DisIstek Istek;
            public DateTime Zaman;
            public bool Gosterildi;
        }

        /// <summary>
        /// `acToplanan` holds unique full paths gathered during the debounce window. `wordSirasi`
        /// feeds the one-at-a-time conversion started by `WordSiradaki`.
        /// </summary>
        readonly List<string> acToplanan = new List<string>();
        readonly Queue<string> wordSirasi = new Queue<string>();
        Timer acSaati;
        KisayolTusu kisayolTusu;
        GelenKlasoru gelenKlasoru;
        /// <summary>
        /// Set once `KopyaHazir` has applied the module-dependent system integrations. After that,
        /// settings changes re-apply them through `ProgramAyarlariniUygula`.
        /// </summary>
        bool kopyaHazir;
        bool wordCalisiyor;
        /// <summary>
        /// Nullable so the very first `KisayolUygula` call counts as a change.
        /// </summary>
        bool? kisayolAyariSon;

        /// <summary>
        /// Frees HICON handles created by `Bitmap.GetHicon` and by icons that are replaced in the
        /// tray.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool DestroyIcon(IntPtr handle);

        // ----- Kurulum -----
        public AnaForm(Ayarlar ayarlar, Motor motor, Yazici yazici, bool tepsideBasla)
        {
            // The three collaborators are stored before `KabukKur` and `TepsiKur`, because the
            // tray setup and the first draw read settings and engine state.
            this.ayarlar = ayarlar;
            this.motor = motor;
            this.yazici = yazici;

            Text = "SeldeTor";
            // Falls back to the default form icon when the embedded icon resource is missing and
            // `UygulamaSimgesi` returns null.
            Icon simge = UygulamaSimgesi(Size.Empty);
            if (simge != null) Icon = simge;
            Font = Yazi(9.75f, false);
            BackColor = BG;
            ForeColor = TX;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // `Yerlesim` lays out every region from this client size, and `MenuArkaPlani` sizes
            // its bitmap from it.
            ClientSize = new Size(420, 640);
            DoubleBuffered = true;

            // `KabukKur` must run before any `Ciz` because `Ciz` clears and fills `akis`,
            // `anaKap`, `ust` and `serit`. The tray must exist before `TepsiGuncelle` is reached
            // at the end of `Ciz`.
            KabukKur();
            TepsiKur();

            // Each handler first checks `IsHandleCreated` or `InvokeRequired` and then marshals
            // onto the UI thread, because the engine may raise these events from background work.
            motor.DurumDegisti += OnDurum;
            TaramalarPenceresi.SablonMotoru = motor;
            motor.OkumaGeldi += OnOkuma;
            motor.Uyari += OnUyari;
            motor.TaramaGeldi += OnTarama;
            motor.YenidenCekBekliyor += OnYenidenCekBekliyor;
            // Target-window tracking runs only when typing is real, not when `yazici.Kuru` is set.
            if (!yazici.Kuru) yazici.HedefTakibiBaslat();

            // Sayaçlar: bağlanma beklemesi ve QR geri sayımı
            saat = new Timer();
            // A one-second tick drives the QR ring, the server retry text, the main status ring,
            // the tray state and the pending-request queue.
            saat.Interval = 1000;
            saat.Tick += OnSaat;
            saat.Start();

            // Pencereye geri dönüldüğünde hedefi yeniden bul.
            Activated += delegate { if (!onizleme) motor.OneGeldi(); };
            // `MessageBox` and `ShowDialog` raise these thread-wide modal events.
            // `KullaniciMesgul` treats an open modal as busy.
            Application.EnterThreadModal += delegate { modalAcik = true; };
            Application.LeaveThreadModal += delegate { modalAcik = false; };

            // Tepside başladıysa pencere görülmeden gizlenir, değilse normal açılır.
            Load += delegate(object s, EventArgs e)
            {
                // `TepsiyeGizle(true)` hides the window silently before it is first shown, so a
                // tray start never flashes the window or the balloon.
                if (tepsideBasla) TepsiyeGizle(true);
                pencereGizli = tepsideBasla;

                // Order matters here. The content is redrawn with the final hidden/visible state
                // and then the updater is hooked. The startup notice and the request processing
                // are posted with `BeginInvoke` so they run after `Load` has finished.
                Ciz();
                GuncelleyiciBagla();
                BeginInvoke((Action)AcilisBildirimi);

                BeginInvoke((Action)IstekBaslat);
                // Trash emptying and the automatic-deletion scheduler start only for a real run,
                // and the scheduler is stopped when the form closes.
                if (!onizleme && !yazici.Kuru)
                {
                    TaramaDeposu.CopuBosalt(Ayarlar.Klasor);
                    OtomatikSilme.Baslat(ayarlar, Ayarlar.Klasor, null);
                    FormClosed += delegate { OtomatikSilme.Durdur(); };
                }
            };
            FormClosing += OnKapaniyor;
            // `TemaDegisti` is a static event, so it is unsubscribed on close. Otherwise it would
            // keep a reference to the closed form.
            Tasarim.TemaDegisti += TemaDegistiAna;
            FormClosed += delegate { Tasarim.TemaDegisti -= TemaDegistiAna; };
            // The constructor draws once so controls exist before `Load`. `Load` draws again after
            // deciding whether the window starts hidden.
            Ciz();
        }

        /// <summary>
        /// Re-reads the palette into the form's own colours and rebuilds every screen. A disposed
        /// form is skipped because the static event can still fire.
        /// </summary>
        void TemaDegistiAna()
        {
            if (IsDisposed) return;
            BackColor = BG;
            ForeColor = TX;
            Ciz();
        }

        /// <summary>
        /// Called when another instance is started; it simply restores and activates this window.
        /// </summary>
        public void BaskaOrnekGeldi()
        {
            GeriGetir();
        }

        /// <summary>
        /// A page name starting with "onizleme" switches the form into preview mode. Otherwise only
        /// "ayarlar" and "ayarlar-alt" are accepted. Both open settings, and "-alt" makes `Ciz`
        /// scroll to the bottom.
        /// </summary>
        public void GelistirmeSayfasi(string sayfa)
        {
            if (sayfa != null && sayfa.StartsWith("onizleme", StringComparison.Ordinal))
            {
                OnizlemeBaslat(sayfa);
                return;
            }
            if (sayfa != "ayarlar" && sayfa != "ayarlar-alt") return;
            gelistirmeSayfasi = sayfa;
            altEkran = "settings";
            Ciz();
        }

        // ----- Olaylar -----
        void OnDurum(object s, EventArgs e)
        {
            // `BeginInvoke` needs a window handle, so state changes reported before the handle
            // exists are ignored. The constructor and `Load` draw anyway.
            if (!IsHandleCreated) return;
            BeginInvoke((Action)(() => Ciz()));
        }


        void OnOkuma(object s, OkumaBilgisi o)
        {
            // The timestamp is recorded even when no handle exists yet, so busy detection still
            // sees scans that arrive while the window is hidden.
            Interlocked.Exchange(ref sonOkumaUtcTick, DateTime.UtcNow.Ticks);
            if (!IsHandleCreated) return;
            BeginInvoke((Action)(() =>
            {
                if (o != null)
                {
                    // The list is newest first: insert at the front and trim from the end, keeping
                    // at most eight entries.
                    okumalar.Insert(0, o);
                    while (okumalar.Count > 8) okumalar.RemoveAt(okumalar.Count - 1);

                    string sonuc = SonucMetin(o.Sonuc);
                    // The detail line combines format, time and note. For example, format "Code
                    // 128" at 14:32:08 with no note gives "Code 128 · 14:32:08".
                    string ayr = (string.IsNullOrEmpty(o.Bicim) ? "" : o.Bicim + " · ") + o.Zaman.ToString("HH:mm:ss");
                    if (!string.IsNullOrEmpty(o.Not)) ayr += " · " + o.Not;
                    // A key blocked by the allowed-keys list gets an extra hint pointing to the
                    // rules settings.
                    if (o.Sonuc == "tus_izinsiz") ayr += " · tuşa izin yok; Ayarlar › Kurallar";
                    BildirimGoster(SonucRenkTuru(o.Sonuc), (string.IsNullOrEmpty(o.Tanim) ? "Okuma" : o.Tanim) + " · " + sonuc, ayr);
                }

                // Updates the main-screen flash and ring, or redraws the readings list if that
                // screen is showing.
                if (o != null) OkumaGeldiArayuz(o);
            }));
        }

        /// <summary>
        /// Engine warnings become amber toasts. A null message shows an empty detail line.
        /// </summary>
        void OnUyari(object s, string mesaj)
        {
            if (!IsHandleCreated) return;
            BeginInvoke((Action)(() => BildirimGoster("wa", "SeldeTor", mesaj ?? "")));
        }

        void OnSaat(object s, EventArgs e)
        {
            MotorDurumu d = motor.Durum;
            // The QR counts as on screen while waiting for a scan or starting. It also counts when
            // already connected and on the pair sub-screen, unless the password form replaces it.
            bool qrEkrani = d == MotorDurumu.QrBekliyor || d == MotorDurumu.Baslangic
                         || (d == MotorDurumu.Bagli && altEkran == "pair" && !sifreEkrani);
            // Hidden means not visible or minimized. The updater reads this through `g.Gizli`.
            pencereGizli = !Visible || WindowState == FormWindowState.Minimized;
            qrEkranAcik = qrEkrani && !pencereGizli;
            if (qrEkrani && qrHalka != null)
            {
                // An expired QR body creates no ring, so `qrHalka` stays null after this redraw
                // and the redraw happens only once. The early return skips the rest of this tick.
                if (motor.QrSuresiBitti)
                {
                    Ciz();
                    return;
                }
                qrHalka.Ayarla(motor.QrKalanSn, 60);
            }
            // The retry text is changed in place so the server-down screen does not rebuild every
            // second.
            if (d == MotorDurumu.SunucuYok && sunucuGeri != null)
                sunucuGeri.Text = motor.YenidenDenemeSn + " sn sonra yeniden denenecek.";
            // The status ring is refreshed each tick only while the main screen exists, because it
            // shows the reconnect countdown.
            if (hero != null && !hero.IsDisposed) AnaGuncelle();
            TepsiGuncelle();
            // Pending requests are retried here, since the subscription they wait for may have
            // arrived since the last tick.
            IstekSaati();
        }

        // ----- Oturumsuz ekranlar -----
        void EkranGiris()
        {
            Marka();
            EkleOrtali(Baslik(KarekodBasligi, 13.5f, true, W));
            // The engine can supply a one-line reason for the last session end. It is shown only
            // when present.
            string kapanis = motor.SonKapanisSatiri;
            if (kapanis != null)
            {
                Label kapanisL = Metin(kapanis, 8.5f, MU);
                kapanisL.MaximumSize = new Size(W, 0);
                kapanisL.TextAlign = ContentAlignment.MiddleCenter;
                EkleOrtali(kapanisL);
            }
            QrGovdesi();
            KarekodAdimlari();
            LinkButton sifreyle = Baglanti("Kullanıcı adı ve şifreyle giriş");
            // The redraw is posted with `BeginInvoke`. `Ciz` disposes every child, including this
            // link, so the click handler must return before that happens.
            sifreyle.Click += delegate { sifreEkrani = true; BeginInvoke((Action)Ciz); };
            EkleOrtali(sifreyle);
        }

        /// <summary>
        /// The same two instruction lines are used by the login QR screen and the pair screen.
        /// </summary>
        void KarekodAdimlari()
        {
            Label adim1 = Metin("1) Telefonun kamerasını bu karekoda tutun; çıkan bağlantıya dokunun.", 9f, MU);
            adim1.MaximumSize = new Size(W, 0);
            akis.Controls.Add(adim1);
            Label adim2 = Metin("2) Açılan sayfada giriş yapın ve Bağla’ya dokunun.", 9f, MU);
            adim2.MaximumSize = new Size(W, 0);
            akis.Controls.Add(adim2);
        }

        void EkranSifre()
        {
            Marka();
            EkleOrtali(Baslik("Kullanıcı adı ve şifreyle giriş", 13.5f, true, W));
            akis.Controls.Add(Metin("Kullanıcı adı", 8.5f, MU));
            TextBox kullanici = GirisKutu(false);
            akis.Controls.Add(kullanici);
            akis.Controls.Add(Metin("Şifre", 8.5f, MU));
            TextBox sifre = GirisKutu(true);
            akis.Controls.Add(sifre);
            // The error label is kept in a field so the asynchronous login callback can reach it
            // after the click handler has returned.
            sifreHata = Metin("", 9f, ER);
            sifreHata.MaximumSize = new Size(W, 0);
            sifreHata.Visible = false;
            akis.Controls.Add(sifreHata);
            Button giris = Dugme("Giriş yap", PR, Color.White, W);
            giris.Click += delegate
            {
                sifreHata.Visible = false;
                // The engine calls back with an error text, possibly off the UI thread. The
                // callback marshals back and shows the text under the form. The check stops it
                // from posting to a window without a handle.
                motor.SifreyleGiris(kullanici.Text, sifre.Text, delegate(string hata)
                {
                    if (!IsHandleCreated) return;
                    BeginInvoke((Action)delegate
                    {
                        if (sifreHata != null)
                        {
                            sifreHata.Text = hata;
                            sifreHata.Visible = true;
                        }
                    });
                });
            };
            akis.Controls.Add(giris);
            akis.Controls.Add(Bilgi("Bu yolla girişte telefon bağlanmaz. Girdikten sonra “Telefonu bağla” ile karekodu telefondan okutun."));
            LinkButton karekodla = Baglanti("Karekodla giriş");
            karekodla.Click += delegate { sifreEkrani = false; BeginInvoke((Action)Ciz); };
            EkleOrtali(karekodla);
        }

        void EkranBekliyor()
        {
            Marka();
            EkleOrtali(Durumcuk(PR, "…"));
            EkleOrtali(Baslik("Telefon onayı bekleniyor…", 14f, true, W));
            Label aciklama = Metin("Telefonda bu bilgisayarın adını görünce Bağla’ya dokunun.", 9.5f, MU);
            aciklama.MaximumSize = new Size(W, 0);
            aciklama.TextAlign = ContentAlignment.MiddleCenter;
            EkleOrtali(aciklama);
            akis.Controls.Add(Uyaricik("Karekodu siz okutmadıysanız telefonda “Bu bilgisayar benim değil”e dokunun."));
            Button vazgec = Dugme("Vazgeç", BTN, TX, W);
            // Cancelling waiting for the phone's approval asks the engine for a fresh QR.
            vazgec.Click += delegate { motor.QrYenile(); };
            akis.Controls.Add(vazgec);
        }

        void EkranBitti()
        {
            // Only the main account user gets the "open panel" button and the renewal hint. Other
            // users are told the main user manages the subscription.
            bool ana = motor.Hesap != null && motor.Hesap.Ana;
            EkleOrtali(Durumcuk(ER, "!"));
            EkleOrtali(Baslik("Aboneliğiniz sona erdi", 15f, true, W));
            Label aciklama = Metin("Barkod okuma durdu. Oturumunuz açık kalır; abonelik yenilenince okuma kendiliğinden sürer.", 9.5f, MU);
            aciklama.MaximumSize = new Size(W, 0);
            aciklama.TextAlign = ContentAlignment.MiddleCenter;
            EkleOrtali(aciklama);
            akis.Controls.Add(Bilgi(ana ? "Aboneliği telefondan ya da panelden yenileyin." : "Aboneliği ana kullanıcı yönetir. Yenilemesi için ona haber verin."));
            if (ana)
            {
                Button panel = Dugme("Paneli aç", PR, Color.White, W);
                panel.Click += delegate { PaneliAc(); };
                akis.Controls.Add(panel);
            }
            Button denetle = Dugme("Yeniden denetle", BTN, TX, W);
            // Asks the engine to recheck the subscription. The screen changes only when the engine
            // reports a new state.
            denetle.Click += delegate { motor.AbonelikYenile(); };
            akis.Controls.Add(denetle);
            HesapMini();
        }

        void EkranKovuldu()
        {
            EkleOrtali(Durumcuk(WA, "?"));
            EkleOrtali(Baslik("Hesabınız başka bir cihazda açıldı", 14f, true, W));
            Label aciklama = Metin("Bir hesap aynı anda tek bilgisayarda açık olabilir. Bu bilgisayardaki oturum kapandı; barkod yazımı durdu.", 9.5f, MU);
            aciklama.MaximumSize = new Size(W, 0);
            aciklama.TextAlign = ContentAlignment.MiddleCenter;
            EkleOrtali(aciklama);
            akis.Controls.Add(Metin("Bu siz değilseniz tekrar girip şifrenizi değiştirin.", 9f, MU));
            Button tekrar = Dugme("Tekrar giriş yap", PR, Color.White, W);
            // Logging out from here returns the engine to its login flow.
            tekrar.Click += delegate { motor.CikisYap(); };
            akis.Controls.Add(tekrar);
        }

        void EkranSunucuYok()
        {
            EkleOrtali(Durumcuk(ER, "!"));
            EkleOrtali(Baslik("Sunucuya bağlanılamıyor", 14f, true, W));
            // The label has a fixed size so the per-second text change in `OnSaat` does not
            // relayout the centred column.
            sunucuGeri = Metin(motor.YenidenDenemeSn + " sn sonra yeniden denenecek.", 9.5f, MU);
            sunucuGeri.AutoSize = false;
            sunucuGeri.Size = new Size(W, 22);
            sunucuGeri.TextAlign = ContentAlignment.MiddleCenter;
            sunucuGeri.Margin = new Padding(0, 2, 0, 0);
            akis.Controls.Add(sunucuGeri);
            Label ipucu = Metin("İnternet bağlantınızı denetleyin.", 9f, MU);
            ipucu.AutoSize = false;
            ipucu.Size = new Size(W, 20);
            ipucu.TextAlign = ContentAlignment.MiddleCenter;
            ipucu.Margin = new Padding(0, 0, 0, 8);
            akis.Controls.Add(ipucu);
            Button dene = Dugme("Şimdi dene", PR, Color.White, W);
            // Retrying restarts the engine connection immediately instead of waiting for the
            // countdown.
            dene.Click += delegate { motor.Baslat(); };
            akis.Controls.Add(dene);
        }

        // ----- Ayarlar -----
        void EkranAyarlar()
        {
            BaslikSatir("Ayarlar");
            FlowLayoutPanel genel = Kart();
            genel.Controls.Add(Metin("Genel", 9f, HD, true));
            // Each switch writes its setting and saves at once. No redraw is needed because the
            // switch already shows its new state.
            genel.Controls.Add(Anahtar("Windows açılınca başlat", ayarlar.WindowsIleBaslat, delegate(bool v)
            {
                ayarlar.WindowsIleBaslat = v;
                // Autostart is written to the system only for real runs. A failure there is
                // swallowed, and the setting is still saved.
                if (!yazici.Kuru)
                {
                    try { ayarlar.WindowsIleBaslatUygula(); }
                    catch { }
                }
                Kaydet();
            }));
            genel.Controls.Add(Anahtar("Kapatınca tepsiye küçült", ayarlar.KapatincaTepsiye, delegate(bool v)
            {
                ayarlar.KapatincaTepsiye = v;
                Kaydet();
            }));
            genel.Controls.Add(Anahtar("Yazınca kısa ses çal", ayarlar.Ses, delegate(bool v)
            {
                ayarlar.Ses = v;
                Kaydet();
            }));
            genel.Controls.Add(Anahtar("Web adreslerini tarayıcıda aç", ayarlar.WebAdresiTarayicida, delegate(bool v)
            {
                ayarlar.WebAdresiTarayicida = v;
                Kaydet();
            }));
            Label webNotu = Metin("Okunan kod bir web adresiyse (https://…) yazılmaz; kullandığınız tarayıcıda açılır.", 8f, MU);
            webNotu.MaximumSize = new Size(348, 0);
            genel.Controls.Add(webNotu);
            akis.Controls.Add(genel);

            // The scans card appears only with the "kopya" module or in preview.
            if (KopyaVar() || onizleme) TaramalarAyarKarti();
            ProgramKarti();

            FlowLayoutPanel hiz = Kart();
            hiz.Controls.Add(Metin("Yazma hızı", 9f, HD, true));
            Label deger = Metin(ayarlar.YazmaGecikmesiMs + " ms", 9f, TX, true);
            // Range 0–50 ms. The stored value is clamped into that range before being shown, so an
            // out-of-range saved value cannot throw.
            TrackBar tb = new TekerleksizKaydirici();
            tb.Minimum = 0;
            tb.Maximum = 50;
            tb.SmallChange = 5;
            tb.LargeChange = 5;
            tb.TickFrequency = 5;
            tb.Value = Math.Max(0, Math.Min(50, ayarlar.YazmaGecikmesiMs));
            tb.Width = 348;
            tb.AutoSize = false;
            tb.Height = 40;
            tb.Scroll += delegate
            {
                // The value is rounded down to a multiple of 5, so 23 becomes 20. The setting
                // changes while dragging, but saving waits for mouse or key release instead of
                // writing on every step.
                int ms = tb.Value / 5 * 5;
                deger.Text = ms + " ms";
                ayarlar.YazmaGecikmesiMs = ms;
            };
            tb.MouseUp += delegate { Kaydet(); };
            tb.KeyUp += delegate { Kaydet(); };
            hiz.Controls.Add(tb);
            hiz.Controls.Add(deger);
            hiz.Controls.Add(Metin("Karakterler arası bekleme. Hedef program harf kaçırıyorsa artırın.", 8f, MU));
            akis.Controls.Add(hiz);

            FlowLayoutPanel kuralKarti = Kart();
            kuralKarti.Padding = new Padding(6);
            SkButon kurallar = new SkButon();
            kurallar.Bicim = DugmeBicimi.Satir;
            kurallar.Text = "Kurallar (gelişmiş)";
            kurallar.AltMetin = "Tuş izinleri ve pencereye göre tuş çevirme";
            kurallar.Font = Yazi(10f, true);
            kurallar.ForeColor = TX;
            kurallar.Size = new Size(360, 50);
            kurallar.Margin = new Padding(0);
            kurallar.AccessibleDescription = kurallar.AltMetin;
            kurallar.Click += delegate { Git("kurallar"); };
            kuralKarti.Controls.Add(kurallar);
            akis.Controls.Add(kuralKarti);

            FlowLayoutPanel guncelleme = Kart();
            guncelleme.Controls.Add(Metin("Güncelleme", 9f, HD, true));
            guncelleme.Controls.Add(Metin("Sürüm " + motor.Surum, 9.5f, TX, true));
            // Preview shows fixed update texts. Otherwise the labels are kept so
            // `GuncellemeSatirlariniTazele` can refresh them when the updater reports.
            guncellemeDurumL = Metin(onizleme ? "Güncel" : GuncellemeDurumMetni(), 8.5f, TX);
            guncellemeDurumL.MaximumSize = new Size(348, 0);
            guncelleme.Controls.Add(guncellemeDurumL);
            guncellemeZamanL = Metin(onizleme
                ? "Son denetim: bugün " + DateTime.Now.AddMinutes(-42).ToString("HH:mm", CultureInfo.InvariantCulture)
                : SonDenetimMetni(), 8.5f, MU);
            guncelleme.Controls.Add(guncellemeZamanL);
            string sonGuncelleme = SonGuncellemeMetni();
            if (sonGuncelleme != null) guncelleme.Controls.Add(Metin(sonGuncelleme, 8.5f, MU));
            Button denetle = Dugme("Şimdi denetle", BTN, TX, 348);
            // Without an updater the button is disabled, except in preview where it only needs to
            // look enabled.
            denetle.Enabled = onizleme || Program.Guncelleyici != null;
            denetle.Click += delegate
            {
                Guncelleyici g = Program.Guncelleyici;
                if (g != null) g.SimdiDenetle();
            };
            guncelleme.Controls.Add(denetle);
            Label kendiliginden = Metin("Güncellemeler kendiliğinden kurulur.", 8f, MU);
            kendiliginden.MaximumSize = new Size(348, 0);
            guncelleme.Controls.Add(kendiliginden);
            akis.Controls.Add(guncelleme);
        }

        /// <summary>
        /// Returns a fixed notice when no updater exists, otherwise the updater's own status text.
        /// </summary>
        static string GuncellemeDurumMetni()
        {
            Guncelleyici g = Program.Guncelleyici;
            if (g == null) return "Otomatik güncelleme bu kipte kapalı";
            return g.Durum;
        }

        /// <summary>
        /// A UTC time is converted to local time. A check today shows "bugün HH:mm"; any other day
        /// shows the full date, for example "12.03.2024 09:05".
        /// </summary>
        static string SonDenetimMetni()
        {
            Guncelleyici g = Program.Guncelleyici;
            DateTime? son = g == null ? (DateTime?)null : g.SonDenetim;
            if (!son.HasValue) return "Son denetim: henüz yapılmadı";
            DateTime yerel = son.Value.Kind == DateTimeKind.Utc ? son.Value.ToLocalTime() : son.Value;
            CultureInfo ic = CultureInfo.InvariantCulture;
            return "Son denetim: " + (yerel.Date == DateTime.Today
                ? "bugün " + yerel.ToString("HH:mm", ic)
                : yerel.ToString("dd.MM.yyyy HH:mm", ic));
        }

        /// <summary>
        /// Updates the two update labels in place, but only while the settings screen is showing
        /// and the labels are still alive.
        /// </summary>
        void GuncellemeSatirlariniTazele()
        {
            if (altEkran != "settings" || guncellemeDurumL == null || guncellemeDurumL.IsDisposed) return;
            guncellemeDurumL.Text = GuncellemeDurumMetni();
            if (guncellemeZamanL != null && !guncellemeZamanL.IsDisposed)
                guncellemeZamanL.Text = SonDenetimMetni();
        }

        /// <summary>
        /// Gives the updater two callbacks, one for "user busy" and one for "window hidden", and
        /// refreshes the settings lines when its status changes.
        /// </summary>
        void GuncelleyiciBagla()
        {
            Guncelleyici g = Program.Guncelleyici;
            if (g == null) return;
            g.Mesgul = KullaniciMesgul;
            g.Gizli = () => pencereGizli;
            g.DurumDegisti += delegate { GuncellemeSatirlariniTazele(); };
        }

        /// <summary>
        /// Busy means a scan within the last minute, a visible QR or an open modal. For example, a
        /// scan 30 seconds ago returns true even with no dialog open.
        /// </summary>
        internal bool KullaniciMesgul()
        {
            long son = Interlocked.Read(ref sonOkumaUtcTick);
            if (son != 0 && DateTime.UtcNow.Ticks - son < TimeSpan.TicksPerMinute) return true;
            return qrEkranAcik || modalAcik;
        }

        /// <summary>
        /// The install notice wins over the update notice. Both set the info strip, and `Ciz` is
        /// called so the strip appears.
        /// </summary>
        void AcilisBildirimi()
        {
            if (Program.KurulduEskiExe != null)
            {
                BildirimGoster("ok", "SeldeTor bilgisayarınıza yerleşti.", "Bundan sonra masaüstündeki SeldeTor simgesinden açın.", OnemliBildirimMs);
                bilgiSeridi = "SeldeTor bilgisayarınıza yerleşti";
                bilgiSeridiAyrinti = "Bundan sonra masaüstündeki SeldeTor simgesinden açın.";
            }
            else if (Program.GuncellendiEskiSurum != null)
            {
                BildirimGoster("ok", "SeldeTor " + motor.Surum + " sürümüne güncellendi.", "Güncellemeler kendiliğinden kurulur.", OnemliBildirimMs);
                bilgiSeridi = "SeldeTor " + motor.Surum + " sürümüne güncellendi";
                bilgiSeridiAyrinti = "Güncellemeler kendiliğinden kurulur. Önceki sürüm: " + Program.GuncellendiEskiSurum;
                // The update time is stored in round-trip "o" format so `SonGuncellemeMetni` can
                // parse it back with `RoundtripKind` and keep it as UTC.
                ayarlar.SonGuncellemeZamani = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                ayarlar.SonGuncellemeEski = Program.GuncellendiEskiSurum;
                ayarlar.SonGuncellemeYeni = motor.Surum;
                Kaydet();
            }
            if (bilgiSeridi != null) Ciz();
        }

        void BilgiSeridiniKapat()
        {
            bilgiSeridi = null;
            bilgiSeridiAyrinti = null;
            Ciz();
        }

        /// <summary>
        /// Builds "Son güncelleme: …" from the saved time and versions, or returns null when no
        /// valid time was stored. With both versions present, the text ends with "· old → new".
        /// </summary>
        string SonGuncellemeMetni()
        {
            DateTime zaman;
            if (string.IsNullOrEmpty(ayarlar.SonGuncellemeZamani)
             || !DateTime.TryParse(ayarlar.SonGuncellemeZamani, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out zaman))
                return null;
            zaman = zaman.Kind == DateTimeKind.Utc ? zaman.ToLocalTime() : zaman;
            CultureInfo ic = CultureInfo.InvariantCulture;
            string ne = zaman.Date == DateTime.Today ? "bugün " + zaman.ToString("HH:mm", ic) : zaman.ToString("dd.MM.yyyy HH:mm", ic);
            string surumler = !string.IsNullOrEmpty(ayarlar.SonGuncellemeEski) && !string.IsNullOrEmpty(ayarlar.SonGuncellemeYeni)
                ? " · " + ayarlar.SonGuncellemeEski + " → " + ayarlar.SonGuncellemeYeni
                : "";
            return "Son güncelleme: " + ne + surumler;
        }

        void IzinliTuslarKarti()
        {
            FlowLayoutPanel kart = Kart();
            kart.Controls.Add(Metin("İzin verilen tuşlar", 9f, HD, true));
            kart.Controls.Add(Metin("Telefondaki tanım bir tuş isterse yalnız açık olanlara basılır.", 8f, MU));
            FlowLayoutPanel tuslar = new FlowLayoutPanel();
            tuslar.FlowDirection = FlowDirection.LeftToRight;
            tuslar.WrapContents = true;
            tuslar.AutoSize = true;
            tuslar.Width = 348;
            tuslar.MaximumSize = new Size(348, 0);
            tuslar.Margin = new Padding(0, 4, 0, 0);
            for (int i = 0; i < TUSLAR.Length; i++)
            {
                string tus = TUSLAR[i];
                // A null allowed-keys list shows every key as off. The first click creates the
                // list.
                bool acik = ayarlar.IzinliTuslar != null && ayarlar.IzinliTuslar.Contains(tus);
                Button b = new Button();
                b.Text = tus;
                b.AutoSize = false;
                // Longer names get wider buttons: "Enter" gets 78 px, while "F1", "F10" and "Esc"
                // get 48 px.
                b.Size = new Size(tus.Length > 3 ? 78 : 48, 28);
                b.FlatStyle = FlatStyle.Flat;
                b.FlatAppearance.BorderColor = acik ? PR : LINE;
                b.BackColor = acik ? Karisim(PR, PN) : PN;
                b.ForeColor = acik ? (Tasarim.Acik ? Tasarim.PR_H : Color.White) : MU;
                b.Font = Yazi(8.5f, true);
                b.Margin = new Padding(0, 0, 5, 5);
                b.Cursor = Cursors.Hand;
                b.Click += delegate
                {
                    // Toggles membership and saves. The full redraw recolours every key button to
                    // match.
                    if (ayarlar.IzinliTuslar == null) ayarlar.IzinliTuslar = new List<string>();
                    if (ayarlar.IzinliTuslar.Contains(tus)) ayarlar.IzinliTuslar.Remove(tus);
                    else ayarlar.IzinliTuslar.Add(tus);
                    Kaydet();
                    Ciz();
                };
                tuslar.Controls.Add(b);
            }
            kart.Controls.Add(tuslar);
            akis.Controls.Add(kart);
        }

        void YardimMerkeziKarti()
        {
            FlowLayoutPanel kart = Kart();
            kart.Controls.Add(Metin("Yardım merkezi", 9.5f, TX, true));
            Label aciklama = Metin("Kılavuz ve sıkça sorulanlar.", 8.5f, MU);
            aciklama.MaximumSize = new Size(348, 0);
            kart.Controls.Add(aciklama);
            Button ac = Dugme("Yardım merkezini açın", BTN, TX, 348);
            ((SkButon)ac).SimgeAdi = "ext";
            ac.Click += delegate { Tarayici.Ac(Tarayici.YardimAdresi(ayarlar.SunucuAdresi)); };
            kart.Controls.Add(ac);
            akis.Controls.Add(kart);
        }

        void DestekKarti()
        {
            FlowLayoutPanel kart = Kart();
            kart.Controls.Add(Metin("Destek talebi aç", 9.5f, TX, true));
            Label aciklama = Metin("Sorunu yazın; ekran görüntüsü ve tanılama bilgisi ekleyebilirsiniz.", 8.5f, MU);
            aciklama.MaximumSize = new Size(348, 0);
            kart.Controls.Add(aciklama);
            Button talep = Dugme("Talep aç", BTN, TX, 348);
            talep.Click += delegate { DestekAc(); };
            kart.Controls.Add(talep);
            akis.Controls.Add(kart);
        }

        void CikisDugmeleri(FlowLayoutPanel kart)
        {
            // The first state shows a single outlined button. After it is clicked, `cikisOnay`
            // makes the same card show the question with confirm and cancel.
            if (!cikisOnay)
            {
                Button cikis = Dugme("Çıkış yap", Color.Transparent, ER, 348);
                cikis.FlatAppearance.BorderColor = ER;
                cikis.FlatAppearance.BorderSize = 1;
                cikis.Click += delegate { cikisOnay = true; Ciz(); };
                kart.Controls.Add(cikis);
                return;
            }
            kart.Controls.Add(Metin("Çıkış yapılsın mı? Bu bilgisayarda barkod yazımı durur.", 8.5f, TX));
            FlowLayoutPanel satir = SatirYatay(348);
            Button evet = Dugme("Çıkış yap", ER, Color.White, 170);
            evet.Click += delegate
            {
                // The screen is reset to "main" before logging out, so a later session starts
                // there rather than in account settings.
                cikisOnay = false;
                altEkran = "main";
                motor.CikisYap();
            };
            Button vazgec = Dugme("Vazgeç", BTN, TX, 170);
            vazgec.Margin = new Padding(8, 4, 0, 0);
            vazgec.Click += delegate { cikisOnay = false; Ciz(); };
            satir.Controls.Add(evet);
            satir.Controls.Add(vazgec);
            kart.Controls.Add(satir);
        }

        void ProgramKarti()
        {
            FlowLayoutPanel kart = Kart();
            kart.Controls.Add(Metin("Program dosyası", 9f, HD, true));
            string yol = Ayarlar.ProgramYolu();
            // A program running from the default permanent folder only shows its location.
            // Otherwise the card warns and offers the move.
            if (onizleme || KaliciKlasor.KalicidaMi(yol, KaliciKlasor.VarsayilanKlasor()))
            {
                kart.Controls.Add(Metin("Konum: %LOCALAPPDATA%\\Programs\\SeldeTor", 9.5f, TX));
            }
            else
            {
                Label uyari = Metin("Program indirdiğiniz yerden çalışıyor. Bu dosya silinir ya da taşınırsa \"Windows açılınca başlat\" çalışmaz.", 8f, MU);
                uyari.MaximumSize = new Size(348, 0);
                kart.Controls.Add(uyari);
                Button tasi = Dugme("Programı kalıcı klasöre taşı", BTN, TX, 348);
                tasi.Click += delegate { ProgramiTasi(); };
                kart.Controls.Add(tasi);
            }
            Button kisayol = Dugme("Masaüstüne kısayol oluştur", BTN, TX, 348);
            kisayol.Click += delegate { KisayolOlustur(); };
            kart.Controls.Add(kisayol);
            akis.Controls.Add(kart);
        }

        void KisayolOlustur()
        {
            // When `yazici.Kuru` is set, nothing is written to the desktop and only a notice
            // appears.
            if (yazici.Kuru)
            {
                BildirimGoster("ok", "Önizlemede masaüstüne kısayol yazılmaz.", "");
                return;
            }
            try
            {
                string hedef = KaliciKlasor.KisayolHedefi(Ayarlar.ProgramYolu(), KaliciKlasor.VarsayilanKlasor());
                KaliciKlasor.MasaustuKisayoluOlustur(KaliciKlasor.MasaustuKlasoru(), hedef, ayarlar.SunucuAdresi, Ayarlar.VarsayilanSunucu);
                // With the "kopya" module, the scans shortcuts are written as well. A failure
                // there is handled inside `TaramalarKisayollariniYaz` and does not cancel this
                // success notice.
                if (KopyaVar()) TaramalarKisayollariniYaz();
                BildirimGoster("ok", "Masaüstüne kısayol oluşturuldu.", "");
            }
            catch (Exception ex)
            {
                BildirimGoster("er", "Kısayol oluşturulamadı", ex.Message);
            }
        }

        void TaramalarAyarKarti()
        {
            FlowLayoutPanel kart = Kart();
            kart.Controls.Add(Metin("Taramalar", 9f, HD, true));
            kart.Controls.Add(Anahtar("Sağ tık menüsünde SeldeTor", ayarlar.SagTikAcik, delegate(bool v)
            {
                ayarlar.SagTikAcik = v;
                Kaydet();
                // The new setting is applied to the system without redrawing, because the switch
                // already reflects it.
                ProgramAyarlariniUygula(false);
            }));
            kart.Controls.Add(AyarNotu("Dosyaya sağ tıklayınca: SeldeTor ile aç, Word’e dönüştür, Aranabilir PDF yap."));
            kart.Controls.Add(Anahtar("Kısayol tuşu (Ctrl+Shift+K)", ayarlar.KisayolTusuAcik, delegate(bool v)
            {
                ayarlar.KisayolTusuAcik = v;
                Kaydet();
                ProgramAyarlariniUygula(false);
            }));
            kart.Controls.Add(AyarNotu("Ctrl+Shift+K her programda Taramalar’ı açar."));
            kart.Controls.Add(Anahtar("Gelen klasörünü izle", ayarlar.GelenKlasoruIzle, delegate(bool v)
            {
                ayarlar.GelenKlasoruIzle = v;
                Kaydet();
                ProgramAyarlariniUygula(false);
            }));
            kart.Controls.Add(AyarNotu(GelenKlasoru.KisaYol() + ": Bu klasöre konan PDF, JPG ve PNG Taramalar’a gelir."));
            akis.Controls.Add(kart);
        }

        Label AyarNotu(string metin)
        {
            Label l = Metin(metin, 8f, MU);
            l.MaximumSize = new Size(348, 0);
            return l;
        }

        /// <summary>
        /// Copies the program into the permanent folder, starts the new copy with restart
        /// arguments, then really exits. Autostart and the desktop shortcut are handed to
        /// `KaliciKlasor.Tasi`.
        /// </summary>
        void ProgramiTasi()
        {
            string eskiYol = Ayarlar.ProgramYolu();
            TasimaSonucu sonuc;
            try
            {
                sonuc = KaliciKlasor.Tasi(eskiYol, KaliciKlasor.VarsayilanKlasor(), KaliciKlasor.MasaustuKlasoru(), new HkcuCalistir(), ayarlar.WindowsIleBaslat);
            }
            catch (Exception ex)
            {
                BildirimGoster("er", "Program taşınamadı", ex.Message);
                return;
            }
            // When nothing was copied, the form redraws and keeps running from its current place.
            if (!sonuc.Kopyalandi)
            {
                Ciz();
                return;
            }
            // The hint names the old file's location unless it is in the Downloads folder.
            string silNotu = KaliciKlasor.IndirilenlerdeMi(eskiYol)
                ? "İndirilenler'deki eski dosyayı silebilirsiniz."
                : "Eski dosyayı silebilirsiniz: " + eskiYol;
            MessageBox.Show(this, "Program kalıcı klasöre kopyalandı; yeni yerinden yeniden açılıyor.\n\n" + silNotu,
                "SeldeTor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sonuc.YeniExe, Program.YenidenAcmaArgumanlari())
                {
                    WorkingDirectory = Path.GetDirectoryName(sonuc.YeniExe),
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                BildirimGoster("er", "Yeni yerinden açılamadı", ex.Message);
                return;
            }
            // Marks a real exit so `OnKapaniyor` does not turn this close into hide-to-tray.
            gercektenCik = true;
            Close();
        }

        void TusCevirmeKarti()
        {
            // A null rule list is replaced by an empty list that is stored in the settings, so
            // later edits have somewhere to go.
            if (ayarlar.TusCevirmeleri == null) ayarlar.TusCevirmeleri = new List<TusCevirme>();
            int w = 348;
            FlowLayoutPanel kart = Kart();
            kart.Controls.Add(Metin("Pencereye göre tuş çevirme", 9f, HD, true));
            Label aciklama = Metin("Telefonun istediği tuş, başlığında bu sözcük geçen pencerede değiştirilir (ör. ARTES'te F2 yerine F7). Birden çok sözcüğü | ile ayırın.", 8f, MU);
            aciklama.MaximumSize = new Size(w, 0);
            kart.Controls.Add(aciklama);
            // The loop works on a copy, so removing a rule from settings does not disturb the
            // controls being built.
            List<TusCevirme> kurallar = new List<TusCevirme>(ayarlar.TusCevirmeleri);
            for (int n = 0; n < kurallar.Count; n++)
            {
                TusCevirme k = kurallar[n];
                if (k == null) continue;
                kart.Controls.Add(Cizgi(w));
                // The text box is declared before the switch so the switch's closure can recolour
                // it. It is assigned a few lines later, and the null check covers the time in
                // between.
                TextBox kutu = null;
                FlowLayoutPanel anahtar = Anahtar("Pencere başlığında geçen", k.Acik, delegate(bool v)
                {
                    k.Acik = v;
                    if (kutu != null) kutu.ForeColor = v ? TX : MU;
                    Kaydet();
                });
                anahtar.Margin = new Padding(0, 0, 0, 2);
                // `Anahtar` puts its label first, so it can be restyled here as a smaller, muted
                // caption.
                Label etiket = anahtar.Controls[0] as Label;
                if (etiket != null)
                {
                    etiket.Font = Yazi(8.5f, false);
                    etiket.ForeColor = MU;
                }
                kart.Controls.Add(anahtar);

                // Every keystroke writes the rule's window text and saves. No redraw happens, so
                // typing keeps focus.
                kutu = GirisKutu(false);
                kutu.Width = w;
                kutu.MaxLength = Ayarlar.TusCevirmeSozcukEnCok;
                kutu.Font = Yazi(9.5f, false);
                kutu.Margin = new Padding(0, 0, 0, 4);
                kutu.Text = k.PencereIcerir ?? "";
                kutu.ForeColor = k.Acik ? TX : MU;
                kutu.TextChanged += delegate
                {
                    k.PencereIcerir = kutu.Text;
                    Kaydet();
                };
                kart.Controls.Add(kutu);
                // Focus for a newly added rule is posted with `BeginInvoke` so it runs after
                // layout. The field is cleared so later redraws do not steal focus.
                if (ReferenceEquals(k, odakKural))
                {
                    odakKural = null;
                    TextBox odak = kutu;
                    if (IsHandleCreated)
                        BeginInvoke((Action)delegate { if (!odak.IsDisposed) odak.Focus(); });
                }

                FlowLayoutPanel satir = SatirYatay(w);
                Label buTus = Metin("Bu tuş", 8.5f, MU);
                buTus.Margin = new Padding(0, 6, 6, 0);
                Button kaynak = TusSecici(k.Kaynak, delegate(string t) { k.Kaynak = t; Kaydet(); });
                Label yerine = Metin("Yerine", 8.5f, MU);
                yerine.Margin = new Padding(14, 6, 6, 0);
                Button hedef = TusSecici(k.Hedef, delegate(string t) { k.Hedef = t; Kaydet(); });
                Button sil = Dugme("Sil", Color.Transparent, ER, 52);
                sil.Height = 26;
                sil.Font = Yazi(8.5f, true);
                sil.FlatAppearance.BorderColor = ER;
                sil.FlatAppearance.BorderSize = 1;
                // Sums the widths of the row's fixed parts so the delete button's left margin
                // pushes it to the right edge. The margin is never less than 8 px.
                int dolu = buTus.PreferredSize.Width + buTus.Margin.Horizontal + kaynak.Width
                         + yerine.PreferredSize.Width + yerine.Margin.Horizontal + hedef.Width + sil.Width;
                sil.Margin = new Padding(Math.Max(8, w - dolu - 2), 0, 0, 0);
                // `YerindeCiz` is used after deleting so the list stays at the same scroll
                // position.
                sil.Click += delegate
                {
                    if (ayarlar.TusCevirmeleri != null) ayarlar.TusCevirmeleri.Remove(k);
                    Kaydet();
                    YerindeCiz();
                };
                satir.Controls.Add(buTus);
                satir.Controls.Add(kaynak);
                satir.Controls.Add(yerine);
                satir.Controls.Add(hedef);
                satir.Controls.Add(sil);
                kart.Controls.Add(satir);
            }
            if (kurallar.Count == 0)
                kart.Controls.Add(Metin("Kural yok: tuşlar telefonun istediği gibi basılır.", 8.5f, MU));
            // The add button appears only below the rule limit; otherwise a fixed limit note takes
            // its place.
            if (kurallar.Count < Ayarlar.TusCevirmeEnCok)
            {
                Button ekle = Dugme("Kural ekle", BTN, TX, w);
                ekle.Margin = new Padding(0, 10, 0, 0);
                ekle.Click += delegate
                {
                    if (ayarlar.TusCevirmeleri == null) ayarlar.TusCevirmeleri = new List<TusCevirme>();
                    // New rules start enabled, with empty window text and F2 mapped to F7.
                    TusCevirme yeni = new TusCevirme { PencereIcerir = "", Kaynak = "F2", Hedef = "F7", Acik = true };
                    ayarlar.TusCevirmeleri.Add(yeni);
                    odakKural = yeni;
                    Kaydet();
                    YerindeCiz();
                };
                kart.Controls.Add(ekle);
            }
            else
            {
                kart.Controls.Add(Metin("En çok 20 kural eklenebilir.", 8f, MU));
            }
            akis.Controls.Add(kart);
        }

        Button TusSecici(string tus, Action<string> secildi)
        {
            // `Tag` holds the current choice so the dropdown can highlight it after changes made
            // without a redraw.
            Button b = new Button();
            b.AutoSize = false;
            b.Size = new Size(86, 26);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = LINE;
            b.BackColor = IN;
            b.ForeColor = TX;
            b.Font = Yazi(8.5f, true);
            b.Cursor = Cursors.Hand;
            b.Margin = new Padding(0, 0, 0, 0);
            b.Tag = tus;
            b.Text = (tus ?? "?") + " ▾";
            b.AccessibleName = "Tuş seç";
            b.Click += delegate
            {
                ContextMenuStrip m = new ContextMenuStrip();
                m.ShowImageMargin = false;
                m.ShowCheckMargin = false;
                m.Renderer = new ToolStripProfessionalRenderer(new KoyuMenuRenkleri(PN, Karisim(PR, PN), LINE));
                m.BackColor = PN;
                m.ForeColor = TX;
                m.Font = Yazi(9f, false);
                string secili = b.Tag as string;
                for (int i = 0; i < TUSLAR.Length; i++)
                {
                    string t = TUSLAR[i];
                    ToolStripMenuItem oge = new ToolStripMenuItem(t);
                    oge.ForeColor = t == secili ? HD : TX;
                    if (t == secili) oge.Font = Yazi(9f, true);
                    oge.Click += delegate
                    {
                        b.Tag = t;
                        b.Text = t + " ▾";
                        secildi(t);
                    };
                    m.Items.Add(oge);
                }
                // The menu is disposed after it closes. Disposal is posted so the clicked item's
                // handler completes first.
                m.Closed += delegate { BeginInvoke((Action)delegate { m.Dispose(); }); };
                m.Show(b, new Point(0, b.Height));
            };
            return b;
        }

        void YerindeCiz()
        {
            // `AutoScrollPosition.Y` is negative when scrolled. At 300 px down it reads -300, so
            // `y` is 300 and the same offset is restored after the rebuild.
            int y = -akis.AutoScrollPosition.Y;
            Ciz();
            akis.PerformLayout();
            akis.AutoScrollPosition = new Point(0, y);
        }

        void EkranPair()
        {
            BaslikSatir(TelefonDugmesi());
            EkleOrtali(Baslik(KarekodBasligi, 11.5f, true, W));
            QrGovdesi();
            KarekodAdimlari();
            Label anahtarNotu = Metin("Bağlayınca yeni şifreleme anahtarı kurulur; önceki telefonun bağlantısı biter.", 9f, MU);
            anahtarNotu.MaximumSize = new Size(W, 0);
            akis.Controls.Add(anahtarNotu);
            akis.Controls.Add(Uyaricik("Yalnız bu penceredeki karekodu okutun. Başka ekranda gösterilen karekodu okutmayın."));
        }

        void QrGovdesi()
        {
            // An expired code shows a "new QR" panel instead of the picture and ring. No ring
            // means `OnSaat` stops updating until the next code.
            if (motor.QrSuresiBitti)
            {
                Panel bitti = new Panel();
                bitti.Size = new Size(224, 224);
                bitti.BackColor = CARD;
                bitti.Margin = KenarOrtali(224);
                Button yeni = Dugme("Yeni karekod al", PR, Color.White, 150);
                yeni.Location = new Point(37, 92);
                yeni.Click += delegate { motor.QrYenile(); };
                bitti.Controls.Add(yeni);
                Label not = new Label();
                not.AutoSize = false;
                not.Size = new Size(200, 30);
                not.Location = new Point(12, 140);
                not.Text = "Karekod okutulmadı; yenileme durdu.";
                not.ForeColor = MU;
                not.Font = Yazi(8f, false);
                not.TextAlign = ContentAlignment.MiddleCenter;
                bitti.Controls.Add(not);
                akis.Controls.Add(bitti);
                return;
            }
            Panel cerceve = new Panel();
            cerceve.Size = new Size(224, 224);
            cerceve.BackColor = Color.White;
            cerceve.Padding = new Padding(12);
            cerceve.Margin = KenarOrtali(224);
            PictureBox resim = new PictureBox();
            resim.Dock = DockStyle.Fill;
            resim.SizeMode = PictureBoxSizeMode.Zoom;
            resim.BackColor = Color.White;
            // A failure to render the code leaves the white frame empty instead of breaking the
            // screen.
            try { resim.Image = QrKod.Resim(motor.QrAdresi, 240); }
            catch { }
            cerceve.Controls.Add(resim);
            akis.Controls.Add(cerceve);

            // `OnSaat` drives this ring every second with the remaining seconds.
            qrHalka = new Halka();
            qrHalka.Size = new Size(90, 90);
            qrHalka.Margin = KenarOrtali(90);
            qrHalka.Ileri = AC;
            qrHalka.Geri = BTN;
            qrHalka.Yazi = TX;
            qrHalka.Ayarla(motor.QrKalanSn, 60);
            akis.Controls.Add(qrHalka);

            Label yenilenir = Metin("Karekod, geri sayım bitince kendiliğinden yenilenir.", 8.5f, MU);
            yenilenir.MaximumSize = new Size(W, 0);
            yenilenir.TextAlign = ContentAlignment.MiddleCenter;
            EkleOrtali(yenilenir);
        }

        // ----- Duyurular -----
        Panel DuyuruCiz(int genislik)
        {
            // The tooltip is created once and cleared on each draw, because all earlier targets
            // were disposed by `Temizle`.
            if (duyuruIpucu == null) duyuruIpucu = new ToolTip();
            duyuruIpucu.RemoveAll();
            IList<DuyuruBilgisi> liste = motor.Duyurular;
            // An empty or missing list resets the selection, so the first announcement shows when
            // new ones arrive.
            if (liste == null || liste.Count == 0)
            {
                duyuruId = 0;
                duyuruSira = 0;
                return null;
            }
            int sira = -1;
            // The announcement shown before is found again by id, even if the list was reordered.
            for (int i = 0; i < liste.Count; i++)
            {
                if (liste[i].Id == duyuruId)
                {
                    sira = i;
                    break;
                }
            }
            // If that id is gone, the same index is used, clamped to the list. When the third of
            // three is closed, index min(2, 1) = 1 shows the new last one.
            if (sira < 0) sira = Math.Min(duyuruSira, liste.Count - 1);
            DuyuruBilgisi d = liste[sira];
            duyuruId = d.Id;
            duyuruSira = sira;

            Color renk = DuyuruRengi(d.Tur);
            Color zemin = Karisim(renk, BG);
            Panel p = new Panel();
            p.Width = genislik;
            p.BackColor = zemin;
            p.Margin = new Padding(0, 0, 0, 10);

            Button kapat = DuyuruDugmesi("×", zemin, renk, 10.5f);
            kapat.Size = new Size(28, 24);
            kapat.Location = new Point(genislik - 30, 2);
            kapat.AccessibleName = "Kapat";
            duyuruIpucu.SetToolTip(kapat, "Kapat");
            // The id is copied into a local so the close handler closes the announcement drawn
            // here, even if the fields change later.
            long kapatId = d.Id;
            kapat.Click += delegate { motor.DuyuruKapat(kapatId); };
            p.Controls.Add(kapat);
            int sag = kapat.Left - 2;

            if (liste.Count > 1)
            {
                // The next index wraps around: with three items, the step after 3/3 goes to the
                // first.
                int sonraki = (sira + 1) % liste.Count;
                long sonrakiId = liste[sonraki].Id;
                // The counter reads, for example, "2/3  ›". Its button is sized to the measured
                // text plus 12 px and placed left of the close button.
                string sayac = (sira + 1) + "/" + liste.Count + "  ›";
                Button ileri = DuyuruDugmesi(sayac, zemin, renk, 8.5f);
                int gen = TextRenderer.MeasureText(sayac, ileri.Font).Width + 12;
                ileri.Size = new Size(gen, 24);
                ileri.Location = new Point(sag - gen, 2);
                ileri.AccessibleName = "Sonraki duyuru";
                duyuruIpucu.SetToolTip(ileri, "Sonraki duyuru");
                ileri.Click += delegate
                {
                    duyuruId = sonrakiId;
                    duyuruSira = sonraki;
                    // The redraw is posted and in place, because `Ciz` disposes this button and
                    // the scroll position should stay.
                    BeginInvoke((Action)YerindeCiz);
                };
                p.Controls.Add(ileri);
                sag = ileri.Left - 2;
            }

            bool baslikKirpildi;
            bool metinKirpildi = false;
            Font baslikYazi = Yazi(9f, true);
            // The title is collapsed to one line and clipped to one row, leaving room up to the
            // buttons on the right.
            string baslik = SigdirKirp(TekSatir(d.Baslik.Length > 0 ? d.Baslik : "Duyuru"), baslikYazi, sag - 14, 1, out baslikKirpildi);
            Label baslikL = DuyuruEtiketi(baslik, baslikYazi, DuyuruBaslikRengi(d.Tur), new Point(14, 8), sag - 14);
            p.Controls.Add(baslikL);
            // Body text starts at least 27 px down so it never slides under the header buttons.
            int y = Math.Max(baslikL.Bottom + 1, 27);

            Label metinL = null;
            if (d.Metin.Length > 0)
            {
                Font metinYazi = Yazi(8.5f, false);
                // The body is two rows wide across the panel, minus 14 px on the left and 34 px on
                // the right.
                int metinGen = genislik - 14 - 34;
                string metin = SigdirKirp(TekSatir(d.Metin), metinYazi, metinGen, 2, out metinKirpildi);
                metinL = DuyuruEtiketi(metin, metinYazi, Tasarim.Acik ? TX2 : Renk(220, 223, 230), new Point(14, y), metinGen);
                p.Controls.Add(metinL);
                y = metinL.Bottom;
            }
            // A panel with a short title and no body is still 34 px high.
            p.Height = Math.Max(y + 9, 34);

            // A 4 px left accent in the announcement's colour, as tall as the finished panel.
            Panel kenar = new Panel();
            kenar.BackColor = renk;
            kenar.Location = new Point(0, 0);
            kenar.Size = new Size(4, p.Height);
            p.Controls.Add(kenar);

            // The full text opens on click only when something was cut or the body had line
            // breaks, which `TekSatir` hid.
            if (baslikKirpildi || metinKirpildi || d.Metin.IndexOf('\n') >= 0)
            {
                DuyuruBilgisi tam = d;
                EventHandler ac = delegate { DuyuruPenceresi(tam); };
                // The body label can be null when the announcement has no body, so it is skipped.
                foreach (Control c in new Control[] { p, baslikL, metinL })
                {
                    if (c == null) continue;
                    c.Cursor = Cursors.Hand;
                    c.Click += ac;
                    duyuruIpucu.SetToolTip(c, "Tamamını göster");
                }
            }
            return p;
        }

        static Color DuyuruRengi(string tur)
        {
            // Warnings and maintenance have their own colours; any other type uses the primary
            // colour.
            if (tur == "uyari") return WA;
            if (tur == "bakim") return BKM;
            return PR;
        }

        static Color DuyuruBaslikRengi(string tur)
        {
            if (tur == "uyari") return WA;
            if (tur == "bakim") return BKM;
            return HD;
        }

        static Button DuyuruDugmesi(string t, Color zemin, Color renk, float boy)
        {
            // Flat, borderless button. Hover and press backgrounds mix more of the accent each
            // time, so pressing looks darker than hovering.
            Button b = new Button();
            b.Text = t;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.BackColor = zemin;
            b.ForeColor = MU;
            b.Font = Yazi(boy, false);
            b.Padding = Padding.Empty;
            b.TextAlign = ContentAlignment.MiddleCenter;
            b.Cursor = Cursors.Hand;
            b.UseCompatibleTextRendering = false;
            b.FlatAppearance.MouseOverBackColor = Karisim(renk, zemin);
            b.FlatAppearance.MouseDownBackColor = Karisim(renk, Karisim(renk, zemin));
            return b;
        }

        static Label DuyuruEtiketi(string t, Font f, Color renk, Point yer, int w)
        {
            // The height is measured at the given width with `DuyuruBicim`, so the label holds
            // exactly the rows that `SigdirKirp` allowed.
            return new Label
            {
                AutoSize = false,
                UseMnemonic = false,
                UseCompatibleTextRendering = false,
                Text = t,
                Font = f,
                ForeColor = renk,
                BackColor = Color.Transparent,
                Location = yer,
                Size = new Size(w, TextRenderer.MeasureText(t, f, new Size(w, int.MaxValue), DuyuruBicim).Height)
            };
        }

        static string TekSatir(string s)
        {
            // Every run of whitespace, including line breaks, becomes one space. For example, "a\n
            // b " becomes "a b".
            if (string.IsNullOrEmpty(s)) return "";
            return Regex.Replace(s, "\\s+", " ").Trim();
        }

        static string SigdirKirp(string t, Font f, int w, int satir, out bool kirpildi)
        {
            Size alan = new Size(w, int.MaxValue);
            // The height of one row is measured with "Ağ", which has an ascender and a descender.
            // The limit is that height times the allowed rows.
            int enCok = TextRenderer.MeasureText("Ağ", f, alan, DuyuruBicim).Height * satir;
            kirpildi = false;
            // Text that already fits is returned unchanged, with `kirpildi` false.
            if (TextRenderer.MeasureText(t, f, alan, DuyuruBicim).Height <= enCok) return t;
            kirpildi = true;
            // Binary search for the longest prefix that still fits once "…" is appended.
            int alt = 0, ust = t.Length;
            while (alt < ust)
            {
                // The midpoint rounds up, so when alt = ust - 1 the loop still moves forward and
                // ends.
                int orta = (alt + ust + 1) / 2;
                if (TextRenderer.MeasureText(t.Substring(0, orta).TrimEnd() + "…", f, alan, DuyuruBicim).Height <= enCok)
                    alt = orta;
                else
                    ust = orta - 1;
            }
            string kesik = t.Substring(0, alt);
            int bosluk = kesik.LastIndexOf(' ');
            // A cut in the middle of a word moves back to the last space if that space is under 24
            // characters away. With a fit at 57, a non-space at index 57 and a space at 50, the
            // result ends at 50.
            if (bosluk > 0 && alt - bosluk < 24 && alt < t.Length && t[alt] != ' ')
                kesik = kesik.Substring(0, bosluk);
            // Trailing spaces and punctuation are trimmed before the ellipsis, so the result never
            // reads like ",…".
            return kesik.TrimEnd(' ', ',', ';', ':', '.', '-') + "…";
        }

        void DuyuruPenceresi(DuyuruBilgisi d)
        {
            Color renk = DuyuruRengi(d.Tur);
            // The full-text dialog is modal and disposed when the `using` block ends.
            using (Form f = new Form())
            {
                f.Text = "Duyuru";
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false;
                f.MinimizeBox = false;
                f.ShowInTaskbar = false;
                f.ShowIcon = false;
                f.StartPosition = FormStartPosition.CenterParent;
                f.BackColor = BG;
                f.ForeColor = TX;
                f.Font = Yazi(9f, false);
                f.ClientSize = new Size(400, 320);

                // Content width leaves 16 px on each side.
                int w = f.ClientSize.Width - 32;
                Panel kenar = new Panel();
                kenar.BackColor = renk;
                kenar.Location = new Point(0, 0);
                kenar.Size = new Size(f.ClientSize.Width, 4);

                Label baslik = DuyuruEtiketi(d.Baslik.Length > 0 ? d.Baslik : "Duyuru", Yazi(10.5f, true), DuyuruBaslikRengi(d.Tur), new Point(16, 16), w);
                int y = baslik.Bottom + 2;
                Label tarih = null;
                if (d.Tarih.HasValue)
                {
                    tarih = DuyuruEtiketi(d.Tarih.Value.ToString("dd.MM.yyyy HH:mm"), Yazi(8f, false), MU, new Point(16, y), w);
                    y = tarih.Bottom;
                }
                y += 10;

                Button tamam = Dugme("Tamam", PR, Color.White, 110);
                // The OK button sits at the bottom right, 16 px from the side and 14 px from the
                // bottom.
                tamam.Location = new Point(f.ClientSize.Width - 16 - tamam.Width, f.ClientSize.Height - 14 - tamam.Height);
                tamam.DialogResult = DialogResult.OK;

                Panel govde = new Panel();
                govde.BackColor = CARD;
                govde.Padding = new Padding(10, 8, 4, 8);
                govde.Location = new Point(16, y);
                // The text body fills the space between the date and the button, and is at least
                // 60 px high.
                govde.Size = new Size(w, Math.Max(60, tamam.Top - 12 - y));
                TextBox metin = new TextBox();
                metin.Multiline = true;
                metin.ReadOnly = true;
                metin.ScrollBars = ScrollBars.Vertical;
                metin.WordWrap = true;
                metin.BorderStyle = BorderStyle.None;
                metin.BackColor = CARD;
                metin.ForeColor = TX;
                metin.Font = Yazi(9.5f, false);
                metin.TabStop = false;
                // All line endings are made CRLF so the multiline TextBox breaks lines. Converting
                // CRLF to LF first stops existing CRLFs from doubling into CR CR LF.
                metin.Text = (d.Metin ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
                metin.Dock = DockStyle.Fill;
                govde.Controls.Add(metin);

                f.Controls.Add(kenar);
                f.Controls.Add(baslik);
                if (tarih != null) f.Controls.Add(tarih);
                f.Controls.Add(govde);
                f.Controls.Add(tamam);
                // The single button is both accept and cancel, so Enter and Esc both close the
                // dialog.
                f.AcceptButton = tamam;
                f.CancelButton = tamam;
                f.ActiveControl = tamam;
                f.ShowDialog(this);
            }
        }

        // ----- Yapı taşları -----
        void Marka()
        {
            // Logo and two-colour wordmark in one horizontal row, centred by preferred width.
            FlowLayoutPanel satir = new FlowLayoutPanel();
            satir.FlowDirection = FlowDirection.LeftToRight;
            satir.AutoSize = true;
            satir.WrapContents = false;
            PictureBox resim = new PictureBox();
            resim.Size = new Size(22, 22);
            resim.SizeMode = PictureBoxSizeMode.Normal;
            resim.BackColor = Color.Transparent;
            resim.Image = MarkaResmi();
            resim.Margin = new Padding(0, 2, 8, 0);
            MarkaYazisi yazi = new MarkaYazisi(Yazi(11f, true));
            yazi.Margin = new Padding(0, 3, 0, 2);
            satir.Controls.Add(resim);
            satir.Controls.Add(yazi);
            satir.Margin = KenarOrtali2(satir);
            akis.Controls.Add(satir);
        }

        void HesapMini()
        {
            // Compact account row: avatar, name and company, and a small settings button that
            // clears any pending logout confirm.
            FlowLayoutPanel satir = SatirYatay(W);
            satir.Margin = new Padding(0, 6, 0, 0);
            satir.Controls.Add(Avatar(motor.Hesap != null ? motor.Hesap.Ad : "?", 24));
            satir.Controls.Add(Metin((motor.Hesap != null ? motor.Hesap.Ad : "-") + " · "
                + (motor.Hesap != null && motor.Hesap.Firma != null ? motor.Hesap.Firma : ""), 8.5f, MU));
            Button ayar = new Button();
            ayar.Text = "Ayarlar";
            ayar.AutoSize = false;
            ayar.Size = new Size(70, 24);
            ayar.FlatStyle = FlatStyle.Flat;
            ayar.FlatAppearance.BorderColor = LINE;
            ayar.BackColor = BTN;
            ayar.ForeColor = TX;
            ayar.Font = Yazi(8f, false);
            ayar.Margin = new Padding(8, 0, 0, 0);
            ayar.Cursor = Cursors.Hand;
            ayar.Click += delegate
            {
                altEkran = "settings";
                cikisOnay = false;
                Ciz();
            };
            satir.Controls.Add(ayar);
            akis.Controls.Add(satir);
        }

        void BaslikSatir(string t)
        {
            // The default back target is the main screen.
            BaslikSatir(t, "main", "Ana ekran");
        }

        void BaslikSatir(string t, string geriEkran, string geriMetin)
        {
            // The back button is sized to its text through `Sigdir`. It navigates with `Git`, so
            // the menu closes and the confirm flag resets.
            SkButon geri = new SkButon();
            geri.Bicim = DugmeBicimi.Geri;
            geri.SimgeAdi = "back";
            geri.Text = geriMetin;
            geri.Font = Yazi(9.75f, true);
            geri.ForeColor = TX2;
            geri.Height = 30;
            geri.Sigdir();
            geri.Margin = new Padding(0);
            geri.Click += delegate { Git(geriEkran); };
            akis.Controls.Add(geri);
            Label baslik = new Label();
            baslik.AutoSize = true;
            baslik.MaximumSize = new Size(W, 0);
            baslik.Text = t;
            baslik.ForeColor = TX;
            baslik.BackColor = Color.Transparent;
            baslik.UseMnemonic = false;
            baslik.Font = Tasarim.Baslik(15f, true);
            baslik.Margin = new Padding(0, 8, 0, 10);
            akis.Controls.Add(baslik);
        }

        FlowLayoutPanel Kart()
        {
            // Cards grow and shrink with their content but keep `W` as their minimum width, so
            // every card in the column lines up.
            FlowLayoutPanel k = new KartAkis();
            k.FlowDirection = FlowDirection.TopDown;
            k.WrapContents = false;
            k.AutoSize = true;
            k.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            k.Width = W;
            k.MinimumSize = new Size(W, 0);
            k.BackColor = CARD;
            k.Padding = new Padding(12);
            k.Margin = new Padding(0, 0, 0, 10);
            return k;
        }

        FlowLayoutPanel SatirYatay(int w)
        {
            return new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                Width = w,
                Margin = new Padding(0, 0, 0, 0)
            };
        }

        Label Metin(string t, float size, Color col)
        {
            return Metin(t, size, col, false);
        }

        Label Metin(string t, float size, Color col, bool bold)
        {
            // Sizes of 12 pt and above use the heading font. Smaller sizes are raised to at least
            // 9.5 pt, so `Metin(t, 8f, MU)` renders at 9.5 pt.
            return new Label
            {
                AutoSize = true,
                Text = t,
                ForeColor = col,
                BackColor = Color.Transparent,
                Font = size >= 12f ? Tasarim.Baslik(size, bold) : Yazi(Math.Max(size, 9.5f), bold),
                Margin = new Padding(0, 2, 0, 2),
                UseMnemonic = false
            };
        }

        Label Baslik(string t, float size, bool bold, int w)
        {
            // The label is centred text that wraps at `w` and grows in height to fit.
            Label l = Metin(t, size, TX, bold);
            l.AutoSize = false;
            l.MaximumSize = new Size(w, 0);
            l.AutoSize = true;
            l.MaximumSize = new Size(w, 0);
            l.TextAlign = ContentAlignment.MiddleCenter;
            l.Margin = new Padding(0, 4, 0, 6);
            return l;
        }

        Button Dugme(string t, Color bg, Color fg, int w)
        {
            // The button style follows the background. `PR` gives the primary style, `BTN` or
            // transparent gives the secondary style, and any other colour, such as `ER`, gives a
            // filled button.
            return new SkButon
            {
                Text = t,
                AutoSize = false,
                Size = new Size(w, 34),
                BackColor = bg,
                ForeColor = fg,
                Font = Yazi(9.75f, true),
                Margin = new Padding(0, 4, 0, 0),
                Bicim = bg == PR ? DugmeBicimi.Birincil
                      : (bg == BTN || bg == Color.Transparent ? DugmeBicimi.Ikincil : DugmeBicimi.Dolu)
            };
        }

        LinkButton Baglanti(string t)
        {
            return new LinkButton
            {
                Text = t,
                ForeColor = HD,
                Font = Yazi(9.5f, true),
                AutoSize = true,
                Margin = new Padding(0, 6, 0, 0)
            };
        }

        TextBox GirisKutu(bool sifre)
        {
            TextBox k = new TextBox();
            k.Width = W;
            k.BorderStyle = BorderStyle.FixedSingle;
            k.BackColor = IN;
            k.ForeColor = TX;
            k.Font = Yazi(10f, false);
            k.Margin = new Padding(0, 0, 0, 6);
            if (sifre) k.UseSystemPasswordChar = true;
            return k;
        }

        Panel Bilgi(string t)
        {
            // The panel height is taken from the label's preferred wrapped height plus 16 px of
            // padding, before the label is docked.
            Label l = new Label();
            l.AutoSize = true;
            l.MaximumSize = new Size(352, 0);
            l.Text = t;
            l.ForeColor = Tasarim.Acik ? Renk(75, 60, 196) : Renk(220, 217, 255);
            l.Font = Yazi(8.5f, false);
            l.BackColor = Color.Transparent;
            l.Location = new Point(10, 8);
            Panel p = new YuvarlakPanel();
            p.BackColor = Karisim(PR, BG);
            p.Width = W;
            p.Padding = new Padding(10, 8, 10, 8);
            p.Margin = new Padding(0, 6, 0, 0);
            p.Controls.Add(l);
            p.Height = l.PreferredHeight + 16;
            l.Dock = DockStyle.Fill;
            return p;
        }

        Control Uyaricik(string t)
        {
            return new UyariKutu(t, W) { Margin = new Padding(0, 6, 0, 10) };
        }

        Control Durumcuk(Color renk, string sim)
        {
            return new Yuvarlakcik(renk, sim, 64) { Margin = KenarOrtali(64) };
        }

        Control Avatar(string ad, int boy)
        {
            return new AvatarKutu(BasHarfler(ad), boy);
        }

        Label Cip(string t, Color col)
        {
            return new Label
            {
                AutoSize = true,
                Text = t,
                ForeColor = col,
                Font = Yazi(8.5f, true),
                BackColor = Karisim(col, CARD),
                Padding = new Padding(9, 3, 9, 3),
                Margin = new Padding(8, 0, 0, 0)
            };
        }

        Panel Cizgi(int w)
        {
            return new Panel { Height = 1, Width = w, BackColor = LINE, Margin = new Padding(0, 8, 0, 8) };
        }

        FlowLayoutPanel Anahtar(string t, bool acik, Action<bool> degisti)
        {
            // A 296 px label plus the switch make a 348 px row. Clicking the label toggles the
            // switch too.
            FlowLayoutPanel satir = SatirYatay(348);
            satir.Margin = new Padding(0, 4, 0, 4);
            Label etiket = Metin(t, 9.5f, TX);
            etiket.AutoSize = false;
            etiket.Size = new Size(296, 22);
            etiket.TextAlign = ContentAlignment.MiddleLeft;
            AnahtarKutusu tog = new AnahtarKutusu(acik);
            tog.AccessibleName = t;
            tog.Margin = new Padding(0);
            tog.Degisti += degisti;
            etiket.Click += delegate { tog.Degistir(); };
            etiket.Cursor = Cursors.Hand;
            satir.Controls.Add(etiket);
            satir.Controls.Add(tog);
            return satir;
        }

        void EkleOrtali(Control c)
        {
            c.Margin = KenarOrtali2(c);
            akis.Controls.Add(c);
        }

        Padding KenarOrtali(int w)
        {
            // Left margin that centres a block of width `w` within `W`. For 224 px it is (372 -
            // 224) / 2 = 74. Blocks wider than `W` start at 0.
            int sol = (W - w) / 2;
            if (sol < 0) sol = 0;
            return new Padding(sol, 6, 0, 6);
        }

        Padding KenarOrtali2(Control c)
        {
            int w = c.Width;
            // An auto-sized control is centred by its preferred width, because its current width
            // may not have settled yet.
            if (c.AutoSize) w = c.PreferredSize.Width;
            int sol = (W - w) / 2;
            if (sol < 0) sol = 0;
            return new Padding(sol, 4, 0, 4);
        }

        void TiklanabilirYap(Control kok, EventHandler h)
        {
            // Covers the root and its direct children only; deeper children do not get the
            // handler.
            kok.Click += h;
            kok.Cursor = Cursors.Hand;
            foreach (Control c in kok.Controls)
            {
                c.Click += h;
                c.Cursor = Cursors.Hand;
            }
        }

        static Color Karisim(Color on, Color arka)
        {
            // Mixes 16% of the foreground into the background. Red (255, 0, 0) over black becomes
            // (40, 0, 0), since 255 × 0.16 = 40.8 is truncated.
            double oran = 0.16;
            int r = (int)(on.R * oran + arka.R * (1 - oran));
            int g = (int)(on.G * oran + arka.G * (1 - oran));
            int b = (int)(on.B * oran + arka.B * (1 - oran));
            return Color.FromArgb(r, g, b);
        }

        string AbonelikCip(out Color renk)
        {
            // Without subscription data the chip reads "Abonelik" in the accent colour.
            AbonelikBilgisi a = Abonelik;
            renk = AC;
            if (a == null) return "Abonelik";
            // The label prefers the package name, then the type. With 245 days left it reads, for
            // example, "Standart · 245 gün".
            string metin = !string.IsNullOrEmpty(a.PaketAd) ? a.PaketAd : (!string.IsNullOrEmpty(a.Tur) ? a.Tur : "Abonelik");
            // Chip level 2 is red, level 1 is amber, and anything else is green.
            int duzey = a.CipDuzeyi();
            renk = duzey == 2 ? ER : (duzey == 1 ? WA : OK);
            if (a.KalanGun.HasValue) metin = metin + " · " + a.KalanGun.Value + " gün";
            return metin;
        }

        string OkumaSatiri(OkumaBilgisi o)
        {
            List<string> parcalar = new List<string>();
            parcalar.Add(string.IsNullOrEmpty(o.Tanim) ? "Okuma" : o.Tanim);
            if (!string.IsNullOrEmpty(o.Bicim)) parcalar.Add(o.Bicim);
            parcalar.Add(o.Zaman.ToString("HH:mm:ss"));
            parcalar.Add(SonucMetin(o.Sonuc));
            return string.Join(" · ", parcalar.ToArray());
        }

        string SonucMetin(string r)
        {
            // Result codes become user text. Unknown codes are shown as they are, and null becomes
            // an empty string.
            if (r == "yazildi") return "yazıldı";
            if (r == "acildi") return "tarayıcıda açıldı";
            if (r == "durduruldu") return "durduruldu";
            if (r == "mesgul") return "meşgul";
            if (r == "yazilamadi") return "yazılamadı";
            if (r == "tus_izinsiz") return "tuş basılmadı";
            if (r == "zaman") return "zaman aşımı";
            if (r == "bicim") return "biçim";
            return r ?? "";
        }

        Color SonucRenk(string r)
        {
            // `SonucRenk` and `SonucRenkTuru` must classify codes the same way, so a toast and the
            // ring flash always share a colour.
            if (r == "yazildi" || r == "acildi") return OK;
            if (r == "durduruldu" || r == "mesgul" || r == "tus_izinsiz") return WA;
            return ER;
        }

        string SonucRenkTuru(string r)
        {
            if (r == "yazildi" || r == "acildi") return "ok";
            if (r == "durduruldu" || r == "mesgul" || r == "tus_izinsiz") return "wa";
            return "er";
        }

        void Kaydet()
        {
            // Save errors are swallowed; the in-memory settings still hold the change.
            try { ayarlar.Kaydet(); }
            catch { }
        }

        void PaneliAc()
        {
            // Ignores clicks while the address request is pending. The flag resets in the
            // callback.
            if (panelAciliyor) return;
            panelAciliyor = true;
            motor.PanelAdresiAl(delegate(string adres)
            {
                panelAciliyor = false;
                string hata = motor.SonPanelHatasi;
                // If the engine could not sign in automatically, it explains why but still opens
                // whatever address it returned.
                if (hata != null)
                    BildirimGoster("wa", "Panele kendiliğinden girilemedi.", PanelHataMetni(hata), 6000);
                try { System.Diagnostics.Process.Start(adres); }
                catch { }
            });
        }

        static string PanelHataMetni(string kod)
        {
            // Known error codes get specific advice; any other code gets the generic sign-in hint.
            switch (kod)
            {
                case "cok_sik":
                    return "Çok sık denendi. Tarayıcıda açılan sayfadan giriş yapın ya da birkaç dakika sonra yeniden deneyin.";
                case "ag":
                    return "Sunucuya ulaşılamadı. İnternet bağlantınızı denetleyin.";
                case "oturum_yok":
                    return "Programın oturumu kapanmış. Tarayıcıda açılan sayfadan giriş yapın.";
            }
            return "Tarayıcıda açılan sayfadan giriş yapın.";
        }

        void DestekAc()
        {
            // Only one support window exists. A later request restores and activates it instead of
            // opening another.
            if (destekPenceresi != null && !destekPenceresi.IsDisposed)
            {
                if (destekPenceresi.WindowState == FormWindowState.Minimized)
                    destekPenceresi.WindowState = FormWindowState.Normal;
                destekPenceresi.Show();
                destekPenceresi.Activate();
                return;
            }
            destekPenceresi = new DestekPenceresi(motor, this, PanelHedefAc);
            destekPenceresi.Show();
        }

        void PanelHedefAc(string hedef)
        {
            motor.PanelAdresiAl(hedef, delegate(string adres)
            {
                try { System.Diagnostics.Process.Start(adres); }
                catch { }
            });
        }

        bool KopyaVar()
        {
            // The "kopya" module in the subscription unlocks scans, the right-click menu, the
            // hotkey and folder watching.
            AbonelikBilgisi a = motor.Abonelik;
            return a != null && a.Moduller != null && a.Moduller.Contains("kopya");
        }

        void TaramalarAc()
        {
            // The side menu is closed first so the scans window does not open behind the overlay.
            MenuKapat(false);
            // The scans window is created on first use and whenever the previous one was disposed,
            // with its callbacks connected to this form.
            if (taramalar == null || taramalar.IsDisposed)
            {
                taramalar = new TaramalarPenceresi(ayarlar, Ayarlar.Klasor);
                taramalar.DestekAcIstegi = DestekAc;
                taramalar.AyarlarAcIstegi = delegate { GeriGetir(); Git("settings"); };
                taramalar.ProgramAyariDegisti = delegate { ProgramAyarlariniUygula(true); };
            }
            if (!taramalar.Visible) taramalar.Show();
            if (taramalar.WindowState == FormWindowState.Minimized)
                taramalar.WindowState = FormWindowState.Normal;
            taramalar.Activate();
        }

        void OnTarama(object s, TaramaKaydi k)
        {
            if (k == null) return;
            // Re-enters this method on the UI thread. A failure to post, for example after the
            // handle is gone, is swallowed.
            if (InvokeRequired)
            {
                try { BeginInvoke((Action)(() => OnTarama(s, k))); }
                catch { }
                return;
            }
            GelenBelgeKarsila(k, false);
        }

        void OnYenidenCekBekliyor(object s, TaramaKaydi k)
        {
            if (k == null) return;
            if (InvokeRequired)
            {
                try { BeginInvoke((Action)(() => OnYenidenCekBekliyor(s, k))); }
                catch { }
                return;
            }
            try
            {
                // Without an open scans window nothing is shown, because the re-take status only
                // makes sense there.
                if (taramalar == null || taramalar.IsDisposed) return;
                taramalar.Yenile();
                taramalar.DurumYaz("Telefondan yeniden çekim bekleniyor…");
            }
            catch { }
        }

        void GelenBelgeKarsila(TaramaKaydi k, bool klasorden, string ozetVerilen = null)
        {
            if (taramalar != null && !taramalar.IsDisposed)
                taramalar.Yenile();
            string kimlik = k.Kimlik;
            // A caller-supplied summary wins. The folder path passes one that includes the file
            // name.
            string ozet = ozetVerilen ?? GelenBelgeMetni.Ozet(k);
            string baslik = (klasorden ? "Klasörden belge geldi" : "Telefondan belge geldi") + " ve açıldı · ";
            // Text documents are read by OCR and copied to the clipboard, and never printed.
            bool metin = k.Tur == "metin";
            try
            {
                // "ac" opens the scans window on the new record. Any other setting shows a
                // notification card instead.
                if (ayarlar.GelenBelge == "ac")
                {
                    TaramalarAc();
                    taramalar.KayitGoster(kimlik);
                    taramalar.DurumYaz(baslik + ozet);
                    if (metin) MetinPanoya(k, null, baslik + ozet);
                }
                else
                {
                    // Automatic printing happens only under the "yazdir" setting, for non-text
                    // documents without items to mark.
                    bool yazdir = !metin && ayarlar.GelenBelge == "yazdir" && !k.IsaretlenecekVar;
                    if (yazdir) { TaramalarAc(); taramalar.Yazdir(kimlik); }
                    // The card offers show and print actions. Text documents get no print action,
                    // and the OCR status is then written onto the card.
                    var kart = GelenBelgeBildirimi.Goster(
                        ozet, yazdir,
                        delegate { TaramalarAc(); taramalar.KayitGoster(kimlik); },
                        metin ? (Action)null :
                            delegate { TaramalarAc(); taramalar.Yazdir(kimlik); },
                        Ayarlar.BildirimSuresiMs(ayarlar.BildirimSuresi), klasorden);
                    if (metin) MetinPanoya(k, kart, ozet);
                }
            }
            catch { }
            // The sound plays even if showing the document failed, because the catch above does
            // not return.
            if (ayarlar.Ses)
            {
                try { System.Media.SystemSounds.Asterisk.Play(); }
                catch { }
            }
        }

        // Metin belgesinin sayfalarını arka planda OCR ile okuyup panoya yazar.
        void MetinPanoya(TaramaKaydi k, GelenBelgeBildirimi kart, string onEk)
        {
            // A status line goes to the card when the card accepts it. Otherwise it goes to the
            // scans window. Otherwise only the final line becomes a toast, green only for the
            // success text.
            Action<string, bool> yaz = delegate(string d, bool son)
            {
                if (kart != null && kart.DurumYaz(d, son)) return;
                if (taramalar != null && !taramalar.IsDisposed)
                    taramalar.DurumYaz(onEk + " · " + d);
                else if (son)
                    BildirimGoster(d == "Metin panoya kopyalandı." ? "ok" : "wa", "Metin (OCR)", d);
            };
            yaz("Metin okunuyor…", false);
            // The folder is copied into a local before the worker starts, so the worker does not
            // read the record object.
            string klasor = k.Klasor;
            System.Threading.Tasks.Task.Run(delegate
            {
                string durum;
                string metin = "";
                try
                {
                    // The language pack is checked once up front so a missing pack produces one
                    // clear message instead of failing on each page.
                    if (!Ocr.DilVar())
                    {
                        durum = "Windows'ta Türkçe yazı okuma paketi yüklü değil. " +
                                "Ayarlar › Zaman ve dil › Dil'den Türkçe'yi ekleyin.";
                    }
                    else
                    {
                        var okunan = KopyaCikti.Oku(klasor);
                        var parcalar = new System.Collections.Generic.List<string>();
                        if (okunan.Ogeler != null)
                            foreach (var o in okunan.Ogeler)
                            {
                                if (o == null || o.Sayfalar == null) continue;
                                foreach (var t in o.Sayfalar)
                                {
                                    System.Drawing.Bitmap bmp = null;
                                    // Pages that cannot be rendered are skipped.
                                    try { bmp = TaramalarPenceresi.SayfaGorseli(okunan, t); }
                                    catch (Exception) { }
                                    if (bmp == null) continue;
                                    using (bmp)
                                    {
                                        // A missing language is rethrown to stop all OCR. Any
                                        // other page error just drops that page's text.
                                        try { parcalar.Add(Ocr.Oku(bmp).Metin); }
                                        catch (OcrDilYokHatasi) { throw; }
                                        catch (Exception) { }
                                    }
                                }
                            }
                        // Page texts are joined by `Ocr.SayfalariBirlestir`; an empty result leads
                        // to "Metin bulunamadı."
                        metin = Ocr.SayfalariBirlestir(parcalar);
                        durum = metin.Length > 0 ? "Metin panoya kopyalandı." : "Metin bulunamadı.";
                    }
                }
                catch (OcrDilYokHatasi)
                {
                    metin = "";
                    durum = "Windows'ta Türkçe yazı okuma paketi yüklü değil. " +
                            "Ayarlar › Zaman ve dil › Dil'den Türkçe'yi ekleyin.";
                }
                catch (Exception)
                {
                    metin = "";
                    durum = "Metin bulunamadı.";
                }
                try
                {
                    // The clipboard needs an STA thread, which `Task.Run` workers are not, so the
                    // copy and the final status happen on the UI thread.
                    BeginInvoke((Action)delegate
                    {
                        // Nothing is copied when `yazici.Kuru` is set; the status is still
                        // reported.
                        if (metin.Length > 0 && !yazici.Kuru)
                        {
                            try { Clipboard.SetText(metin); }
                            catch (Exception)
                            {
                                durum = "Metin panoya kopyalanamadı.";
                            }
                        }
                        yaz(durum, true);
                    });
                }
                catch (Exception)
                {
                }
            });
        }

        void BildirimGoster(string tur, string baslik, string ayrinti)
        {
            BildirimGoster(tur, baslik, ayrinti, 2800);
        }

        void BildirimGoster(string tur, string baslik, string ayrinti, int sureMs)
        {
            try
            {
                // A new toast replaces the current one.
                if (aktifBildirim != null && !aktifBildirim.IsDisposed) aktifBildirim.Kapat();
                // "ok", "wa" and "er" pick status colours; "pr" and any other value use the
                // primary colour.
                Color c = tur == "ok" ? OK : (tur == "wa" ? WA : (tur == "er" ? ER : PR));
                aktifBildirim = new Bildirim(baslik, ayrinti, c, BG, TX, MU, sureMs);
                // Gelen belge kartları açıksa bildirim onların üstüne oturur.
                int bandUst = GelenBelgeBildirimi.UstKenar();
                // A negative value from `UstKenar()` means no cards are showing, and the toast
                // keeps its own position.
                if (bandUst >= 0)
                    aktifBildirim.Top = Math.Min(aktifBildirim.Top,
                        bandUst - 10 - aktifBildirim.Height);
                aktifBildirim.Goster();
                if (ayarlar.Ses)
                {
                    try { System.Media.SystemSounds.Asterisk.Play(); }
                    catch { }
                }
            }
            catch { }
        }

        // ----- Tepsi -----
        void TepsiKur()
        {
            tepsiMenu = new ContextMenuStrip();
            // The tray menu gets its actions as delegates. The writing toggle flips the setting,
            // saves and redraws; the exit item marks a real exit before closing.
            tepsiMaddeleri = new TepsiMenusu(tepsiMenu, MU,
                delegate { GeriGetir(); },
                delegate { ayarlar.YazmaAcik = !ayarlar.YazmaAcik; Kaydet(); Ciz(); },
                delegate { GeriGetir(); TelefonBaglaAc(); },
                delegate { PaneliAc(); },
                delegate { DestekAc(); },
                delegate { gercektenCik = true; Close(); },
                delegate { TaramalarAc(); });

            // The tray icon is visible from startup and starts grey with the "off" key, until the
            // first `TepsiGuncelle` sets the real status.
            tepsi = new NotifyIcon();
            tepsi.Text = "SeldeTor";
            sonIkon = IkonCiz("off"); sonTepsiRenk = "off";
            tepsi.Icon = sonIkon;
            tepsi.Visible = true;
            tepsi.ContextMenuStrip = tepsiMenu;
            tepsi.MouseClick += delegate(object s, MouseEventArgs e)
            {
                // A left click opens the same menu at the cursor that a right click opens.
                if (e.Button == MouseButtons.Left) tepsiMenu.Show(Cursor.Position);
            };
            tepsi.DoubleClick += delegate { tepsiMenu.Hide(); GeriGetir(); };
        }

        string TepsiDurum(out string renk)
        {
            // Checked in order: expired subscription, no server, no session, writing stopped,
            // phone not connected. Only a connected phone with writing on gives "on".
            MotorDurumu d = motor.Durum;
            if (d == MotorDurumu.AbonelikKapali)
            { renk = "err"; return "Abonelik sona erdi"; }
            if (d == MotorDurumu.SunucuYok)
            { renk = "err"; return "Sunucuya bağlanılamıyor"; }
            if (d != MotorDurumu.Bagli)
            { renk = "off"; return "Oturum açık değil"; }
            if (!ayarlar.YazmaAcik) { renk = "off"; return "Yazma durduruldu"; }
            if (!motor.TelefonBagli)
            {
                renk = "wa";
                return motor.Eslesmis ? "Yazma açık · telefonda okuyucu kapalı"
                                      : "Yazma açık · telefon eşleşmemiş";
            }
            renk = "on";
            return "Yazma açık · telefon bağlı";
        }

        void TepsiGuncelle()
        {
            // Called from `Ciz` and every tick, but it does real work only when the text or the
            // colour key differs from the cached values.
            if (tepsi == null) return;
            string renk;
            string metin = TepsiDurum(out renk);
            string ad = "SeldeTor · " + metin;
            // The tooltip is kept within 63 characters, the limit used here for `NotifyIcon.Text`.
            // A longer status falls back to the bare program name.
            if (ad.Length > 63) ad = "SeldeTor";
            if (ad != sonTepsiMetin) { tepsi.Text = ad; sonTepsiMetin = ad; }
            if (renk != sonTepsiRenk)
            {
                // The new icon is assigned before the old one is destroyed, so the tray never
                // points at a freed handle.
                Icon yeni = IkonCiz(renk), eski = sonIkon;
                sonIkon = yeni;
                tepsi.Icon = yeni;
                sonTepsiRenk = renk;
                if (eski != null)
                {
                    try { DestroyIcon(eski.Handle); eski.Dispose(); }
                    catch { }
                }
            }
            tepsiMaddeleri.Guncelle(
                metin, ayarlar.YazmaAcik, motor.Durum == MotorDurumu.Bagli,
                TelefonDugmesi(), motor.OturumAcik,
                KopyaVar() || onizleme, TaramalarTusu());
        }

        string TelefonDugmesi()
        {
            return "QR Okut / Bağlan";
        }

        internal static Icon UygulamaSimgesi(Size boy)
        {
            try
            {
                // The resource bytes are read once and cached. Each call builds a fresh Icon that
                // the caller owns and disposes.
                if (simgeVerisi == null)
                    using (Stream s = typeof(AnaForm).Assembly.GetManifestResourceStream("SeldeTor.ico"))
                    {
                        // A missing resource returns null without caching, so a later call tries
                        // again.
                        if (s == null) return null;
                        var m = new MemoryStream();
                        s.CopyTo(m);
                        simgeVerisi = m.ToArray();
                    }
                using (var m = new MemoryStream(simgeVerisi))
                    return boy.IsEmpty ? new Icon(m) : new Icon(m, boy);
            }
            catch { return null; }
        }

        static byte[] simgeVerisi;

        static Bitmap markaResmi;

        static Bitmap MarkaResmi()
        {
            // The brand image is built once and shared; callers must not dispose it.
            if (markaResmi != null) return markaResmi;
            Bitmap bmp = null;
            try
            {
                using (Stream s = typeof(AnaForm).Assembly.GetManifestResourceStream("marka-22.png"))
                    if (s != null)
                        using (Image img = Image.FromStream(s))
                            bmp = new Bitmap(img);
            }
            catch { bmp = null; }

            // If the resource is missing or unreadable, a plain 22 px filled circle is drawn
            // instead.
            if (bmp == null)
            {
                bmp = new Bitmap(22, 22);
                using (Graphics g = Graphics.FromImage(bmp))
                using (SolidBrush b = new SolidBrush(Renk(10, 42, 122)))
                {
                    g.Clear(Color.Transparent);
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.FillEllipse(b, 1, 1, 20, 20);
                }
            }
            markaResmi = bmp;
            return bmp;
        }

        static Bitmap tepsiTaban;

        static Icon IkonCiz(string renk)
        {
            Size boy = SystemInformation.SmallIconSize;
            // The system small-icon size is used, but never less than 16 px.
            if (boy.Width < 16 || boy.Height < 16) boy = new Size(16, 16);
            // The base image is cached per icon size and rebuilt only when the size changes, for
            // example after a DPI change.
            if (tepsiTaban == null || tepsiTaban.Size != boy)
            {
                var bmp = new Bitmap(boy.Width, boy.Height);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.Transparent);
                    using (Icon baz = UygulamaSimgesi(boy))
                        if (baz != null)
                        {
                            using (Bitmap k = baz.ToBitmap())
                            {
                                g.CompositingMode = CompositingMode.SourceCopy;
                                g.PixelOffsetMode = PixelOffsetMode.Half;
                                // A base icon already at the target size is copied pixel for
                                // pixel; other sizes are scaled with bicubic filtering.
                                g.InterpolationMode = k.Size == boy
                                    ? InterpolationMode.NearestNeighbor
                                    : InterpolationMode.HighQualityBicubic;
                                g.DrawImage(k, new Rectangle(0, 0, boy.Width, boy.Height),
                                            0, 0, k.Width, k.Height, GraphicsUnit.Pixel);
                            }
                        }
                        else
                        {
                            g.SmoothingMode = SmoothingMode.AntiAlias;
                            using (SolidBrush b = new SolidBrush(Renk(10, 42, 122)))
                                g.FillRectangle(b,
                                    boy.Width * 1f / 16, boy.Height * 1f / 16,
                                    boy.Width * 14f / 16, boy.Height * 14f / 16);
                        }
                }
                if (tepsiTaban != null) tepsiTaban.Dispose();
                tepsiTaban = bmp;
            }
            // Each call draws on a clone of the base, so status dots never pile up on the cached
            // image.
            Bitmap b2 = (Bitmap)tepsiTaban.Clone();
            using (Graphics g = Graphics.FromImage(b2))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The status dot sits in the lower right of a 16-unit grid. At 32 px the scale is
                // 2, so the dot covers 18, 18, 12, 12 and has a 3 px ring in the background
                // colour.
                float olcek = boy.Width / 16f;
                var hedef = new RectangleF(9 * olcek, 9 * olcek, 6 * olcek, 6 * olcek);
                Color c = renk == "on" ? OK : (renk == "wa" ? WA :
                         (renk == "err" ? ER : Renk(134, 144, 160)));
                using (SolidBrush b = new SolidBrush(c))
                    g.FillEllipse(b, hedef);
                using (Pen p = new Pen(BG, 1.5f * olcek))
                    g.DrawEllipse(p, hedef);
            }
            // `GetHicon` creates an unmanaged handle. The icon is cloned into a managed copy and
            // the raw handle is destroyed.
            IntPtr h = b2.GetHicon();
            Icon son;
            using (Icon alinan = Icon.FromHandle(h))
                son = (Icon)alinan.Clone();
            try { DestroyIcon(h); } catch { }
            b2.Dispose();
            return son;
        }

        void TepsiyeGizle(bool sessiz)
        {
            // The tray icon is kept visible so the hidden window can be restored from it.
            Hide();
            if (tepsi != null) tepsi.Visible = true;
            // A silent hide, as at tray start, never uses up the one-time balloon.
            if (!sessiz && !arkaPlanBildirildi)
            {
                arkaPlanBildirildi = true;
                try
                {
                    tepsi.ShowBalloonTip(2500, "SeldeTor", "Arka planda çalışıyor. Açmak için tepsideki simgeye çift tıklayın.", ToolTipIcon.Info);
                }
                catch { }
            }
        }

        void GeriGetir()
        {
            bool gizliydi = !Visible;
            // The screen is redrawn only if the window was hidden, because updates may have been
            // skipped while it was out of sight.
            Show();
            if (gizliydi) Ciz();
            WindowState = FormWindowState.Normal;
            Activate();
            BringToFront();
        }

        void OnKapaniyor(object s, FormClosingEventArgs e)
        {
            // Exiting the application and shutting down Windows are always real exits, even with
            // the tray option on.
            if (e.CloseReason == CloseReason.ApplicationExitCall
             || e.CloseReason == CloseReason.WindowsShutDown)
                gercektenCik = true;
            // Only a user close, with the tray option on and no real-exit mark, is cancelled and
            // turned into a hide.
            if (e.CloseReason == CloseReason.UserClosing && ayarlar.KapatincaTepsiye && !gercektenCik)
            {
                e.Cancel = true;
                TepsiyeGizle(false);
            }
            else
            {
                // On a real close the timer stops first, then the tray icon is hidden and disposed
                // so no dead icon stays, and finally the engine is disposed. Each step swallows
                // its own errors so the rest still run.
                try { if (saat != null) saat.Stop(); }
                catch { }
                try
                {
                    if (tepsi != null)
                    {
                        tepsi.Visible = false;
                        tepsi.Dispose();
                    }
                }
                catch { }
                try { if (motor != null) motor.Dispose(); }
                catch { }
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The dark title bar is applied once the window handle exists.
            Tasarim.KoyuBaslik(this);
        }

        internal static Font Yazi(float pt, bool kalin)
        {
            return Tasarim.Metin(pt, kalin);
        }

        // ----- Kabuk -----
        Panel ortu;
        /// <summary>
        /// Buttons of the open side menu, used for arrow-key movement. They are null while the menu
        /// is closed.
        /// </summary>
        SkButon[] menuOgeleri;

        void KabukKur()
        {
            // Builds the four regions once. Later changes only fill or clear them, and `Yerlesim`
            // positions them.
            akis = new FlowLayoutPanel();
            akis.FlowDirection = FlowDirection.TopDown;
            akis.WrapContents = false;
            akis.AutoScroll = true;
            akis.BackColor = BG;
            akis.Padding = new Padding(14, 12, 14, 14);

            anaKap = new Panel();
            anaKap.BackColor = BG;
            anaKap.AutoScroll = true;
            anaKap.Visible = false;

            ust = new UstSatir();
            ust.Visible = false;
            ust.MenuDugmesi.Click += delegate { MenuAc(); };
            ust.AyarDugmesi.Click += delegate { Git("settings"); };

            serit = new SeritCubugu();
            serit.Visible = false;
            // The strip link closes the info strip when one is showing; otherwise it opens the
            // panel.
            serit.Baglanti.Click += delegate
            {
                if (bilgiSeridi != null)
                {
                    BilgiSeridiniKapat();
                    return;
                }
                PaneliAc();
            };

            Controls.Add(akis);
            Controls.Add(anaKap);
            Controls.Add(ust);
            Controls.Add(serit);
            Yerlesim();
        }

        void Yerlesim()
        {
            // Stacks the strip (28 px) and the header (52 px) when visible, and gives the rest to
            // the content. With both visible on the 640 px client, content starts at 80 and is 560
            // high.
            int gen = ClientSize.Width;
            int yuk = ClientSize.Height;
            int y = 0;
            if (serit.Visible)
            {
                serit.SetBounds(0, 0, gen, 28);
                y = 28;
            }
            if (ust.Visible)
            {
                ust.SetBounds(0, y, gen, 52);
                y += 52;
            }
            akis.SetBounds(0, y, gen, yuk - y);
            anaKap.SetBounds(0, y, gen, yuk - y);
            // The menu overlay, when present, always covers the whole client area.
            if (ortu != null) ortu.SetBounds(0, 0, gen, yuk);
        }

        static void Temizle(Control k)
        {
            // Removes children from the end, so indexes stay valid, and disposes each, because
            // removal alone would keep their handles alive.
            for (int i = k.Controls.Count - 1; i >= 0; i--)
            {
                Control c = k.Controls[i];
                k.Controls.RemoveAt(i);
                c.Dispose();
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // While the menu overlay is open, Esc closes it and the Up/Down arrows move focus
            // between its items. All other keys go through normally.
            if (ortu != null)
            {
                if (keyData == Keys.Escape)
                {
                    MenuKapat(true);
                    return true;
                }
                if (keyData == Keys.Down || keyData == Keys.Up)
                {
                    MenuOk(keyData == Keys.Down ? 1 : -1);
                    return true;
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        void Ciz()
        {
            // References into the old screen are cleared before their controls are disposed, so
            // the timer cannot update disposed controls.
            qrHalka = null;
            sunucuGeri = null;
            hero = null;
            bilgiKarti = null;
            // Resets an unknown sub-screen name, for example one set by preview, to the main
            // screen.
            if (Array.IndexOf(Ekranlar, altEkran) < 0) altEkran = "main";
            MotorDurumu d = GorunenDurum();
            // Losing the server while logged in keeps the logged-in layout, so the main ring can
            // show the retry countdown.
            bool oturum = d == MotorDurumu.Bagli || (d == MotorDurumu.SunucuYok && SunucuYokkenOturumVar());
            // The pair screen is left when the session is not fully connected.
            if (oturum && altEkran == "pair")
            {
                if (d != MotorDurumu.Bagli)
                {
                    altEkran = "main";
                }
                else if (!onizleme && string.IsNullOrEmpty(motor.QrAdresi))
                {
                    // An empty QR address while connected means pairing finished, so the screen
                    // returns to main and a toast is posted for after this draw.
                    altEkran = "main";
                    if (IsHandleCreated)
                        BeginInvoke((Action)delegate
                        {
                            BildirimGoster("ok", "Telefon bağlandı.", "Okunan kodlar bu bilgisayara yazılır.");
                        });
                }
            }
            // Without a session the side menu would have nothing to navigate, so it is closed.
            if (!oturum) MenuKapat(false);
            oturumEkrani = oturum;
            bool anaEkran = oturum && altEkran == "main";

            // Layout is suspended while every child is disposed and recreated, then resumed once
            // with all controls in place.
            akis.SuspendLayout();
            anaKap.SuspendLayout();
            Temizle(akis);
            Temizle(anaKap);
            anaKap.AutoScrollPosition = new Point(0, 0);
            ust.Visible = oturum;
            if (oturum) UstGuncelle();
            SeritGuncelle(oturum);
            // The main screen uses the absolutely positioned `anaKap`; every other screen uses the
            // flowing `akis`.
            akis.Visible = !anaEkran;
            anaKap.Visible = anaEkran;
            Yerlesim();

            // Login-type states come first. A closed session also resets the password form so the
            // QR view shows next time.
            if (d == MotorDurumu.QrBekliyor || d == MotorDurumu.Baslangic || d == MotorDurumu.OturumKapandi)
            {
                if (d == MotorDurumu.OturumKapandi) sifreEkrani = false;
                if (sifreEkrani) EkranSifre();
                else EkranGiris();
            }
            else if (d == MotorDurumu.TelefonOnayiBekleniyor) EkranBekliyor();
            else if (oturum) OturumEkrani();
            else if (d == MotorDurumu.SunucuYok) EkranSunucuYok();
            else if (d == MotorDurumu.AbonelikKapali) EkranBitti();
            else if (d == MotorDurumu.BaskaCihazdaAcildi) EkranKovuldu();

            akis.ResumeLayout(true);
            anaKap.ResumeLayout(true);

            // The scroll to the bottom is posted and runs after layout, because only then does the
            // display height include all cards.
            bool alta = (gelistirmeSayfasi == "ayarlar-alt" && altEkran == "settings") || (onizlemeAlta && altEkran != "main");
            if (alta && IsHandleCreated)
            {
                BeginInvoke((Action)delegate
                {
                    akis.PerformLayout();
                    akis.AutoScrollPosition = new Point(0, akis.DisplayRectangle.Height);
                });
            }
            TepsiGuncelle();
        }

        void OturumEkrani()
        {
            switch (altEkran)
            {
                case "settings": EkranAyarlar(); return;
                case "kurallar": EkranKurallar(); return;
                case "okumalar": EkranOkumalar(); return;
                case "cihazlar": EkranCihazlar(); return;
                case "hesap": EkranHesap(); return;
                case "yardim": EkranYardim(); return;
                case "pair": EkranPair(); return;
                default: EkranAna(); return;
            }
        }

        /// <summary>
        /// Changes the screen, closes the menu and drops any pending logout confirm before
        /// rebuilding.
        /// </summary>
        void Git(string ekran)
        {
            MenuKapat(false);
            altEkran = ekran;
            cikisOnay = false;
            Ciz();
        }

        void TelefonBaglaAc()
        {
            MenuKapat(false);
            altEkran = "pair";
            // The engine is asked to start pairing before the redraw, so the pair screen shows its
            // new QR state.
            motor.TelefonuBagla();
            Ciz();
        }

        void UstGuncelle()
        {
            HesapBilgisi h = Hesap;
            CihazBilgisi cihaz = BuCihaz;
            string ad = h != null && h.Ad != null ? h.Ad : "";
            ust.Ayarla(ad,
                h == null ? "" : (h.Ana ? "Ana kullanıcı" : "Alt kullanıcı"),
                h != null && h.Firma != null ? h.Firma : "",
                cihaz.Ad ?? "", cihaz.Renk, BasHarfler(ad));
        }

        static string BasHarfler(string ad)
        {
            // Initials come from the first and last words. "ab cd ef" gives "AE", a single word
            // gives one letter, and an empty or null name gives "?".
            string[] parcalar = (ad ?? "").Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parcalar.Length == 0) return "?";
            string s = parcalar[0].Substring(0, 1).ToUpper();
            if (parcalar.Length > 1) s += parcalar[parcalar.Length - 1].Substring(0, 1).ToUpper();
            return s;
        }

        string SeritMetni(out Color renk, out string ayrinti)
        {
            renk = WA;
            ayrinti = null;
            AbonelikBilgisi a = Abonelik;
            if (a == null) return null;
            HesapBilgisi h = Hesap;
            bool kritik;
            // Only the main user gets the main-user wording. A critical subscription state turns
            // the strip red instead of amber.
            string metin = a.SeritMetni(h != null && h.Ana, out kritik, out ayrinti);
            if (kritik) renk = ER;
            return metin;
        }

        void SeritGuncelle(bool oturum)
        {
            // The info strip, set at install or update, takes priority over the subscription
            // strip.
            if (bilgiSeridi != null)
            {
                serit.Visible = true;
                serit.Bilgi(bilgiSeridi, bilgiSeridiAyrinti);
                return;
            }
            Color renk = WA;
            string ayrinti = null;
            string metin = null;
            if (oturum) metin = SeritMetni(out renk, out ayrinti);
            serit.Visible = metin != null;
            if (metin != null)
            {
                HesapBilgisi h = Hesap;
                serit.Ayarla(metin, renk, h != null && h.Ana, ayrinti);
            }
        }

        // ----- Ana ekran -----
        void EkranAna()
        {
            // Builds the main screen top-down with absolute positions inside `anaKap`'s client
            // height, which `Yerlesim` has just set.
            int yukseklik = anaKap.ClientSize.Height;
            int y = 0;
            Panel duyuru = DuyuruCiz(GW);
            if (duyuru != null)
            {
                duyuru.Location = new Point(16, 10);
                anaKap.Controls.Add(duyuru);
                y = duyuru.Bottom;
            }
            hero = new DurumHalkasi();
            hero.SetBounds(16, y, GW, 262);
            hero.Degistirildi += delegate { YazmaDegistir(); };
            anaKap.Controls.Add(hero);
            y = hero.Bottom + 10;

            bool kopya = KopyaVar() || onizleme;
            // Reserves the bottom for two button rows: a 32 px row, a 6 px gap, a 34 px row and a
            // 12 px margin. For a 560 px height the limit is 476.
            int altSinir = yukseklik - 12 - 34 - 6 - 32;
            // A full-width scans button gets its own row only if a one-row readings card still
            // fits above the limit lowered by 38 px.
            bool ayriTaramalar = kopya && !(y + BilgiKarti.Yukseklik(true, true, 1) + 10 > altSinir - 38);
            if (ayriTaramalar) altSinir -= 38;
            // The card starts with three rows, or two when the strip is showing. Rows are dropped
            // one at a time until the card fits, but never fewer than one.
            int satir = serit.Visible ? 2 : 3;
            while (satir > 1 && y + BilgiKarti.Yukseklik(true, true, satir) + 10 > altSinir) satir--;

            bilgiKarti = new BilgiKarti();
            bilgiKarti.SatirSayisi = satir;
            bilgiKarti.SetBounds(16, y, GW, BilgiKarti.Yukseklik(true, true, satir));
            bilgiKarti.Tumu.Click += delegate { Git("okumalar"); };
            anaKap.Controls.Add(bilgiKarti);
            // The button rows start at the reserved limit, or just below the card if the card
            // reaches further.
            y = Math.Max(altSinir, bilgiKarti.Bottom + 10);

            if (ayriTaramalar)
            {
                SkButon tara = TaramalarDugmesi();
                tara.SetBounds(16, y, GW, 32);
                tara.Click += delegate { TaramalarAc(); };
                anaKap.Controls.Add(tara);
                y += 38;
            }

            int solGen = 191;
            SkButon telefon = RenkliDugme(TelefonDugmesi(), TelEslesik ? "swap" : "plus",
                Tasarim.Kar(Tasarim.AC, Tasarim.BG, 0.16f), Tasarim.AC);
            telefon.SetBounds(16, y, solGen, 32);
            // Pairing needs a live server connection, so the phone button is disabled otherwise.
            telefon.Enabled = GorunenDurum() == MotorDurumu.Bagli;
            telefon.Click += delegate { TelefonBaglaAc(); };

            SkButon arka = AnaDugme("Arka plana al", "tray", false);
            arka.SetBounds(16 + solGen + 6, y, GW - solGen - 6, 32);
            arka.Click += delegate { TepsiyeGizle(false); };

            SkButon panel = AnaDugme("Paneli aç", "ext", true);
            // Without a separate scans row, the scans button shares the bottom row with the panel
            // button.
            if (kopya && !ayriTaramalar)
            {
                SkButon tara = TaramalarDugmesi();
                tara.SetBounds(16, y + 38, solGen, 34);
                tara.Click += delegate { TaramalarAc(); };
                anaKap.Controls.Add(tara);
                panel.SetBounds(16 + solGen + 6, y + 38, GW - solGen - 6, 34);
            }
            else
            {
                panel.SetBounds(16, y + 38, GW, 34);
            }
            panel.Click += delegate { PaneliAc(); };

            anaKap.Controls.Add(telefon);
            anaKap.Controls.Add(arka);
            anaKap.Controls.Add(panel);
            // A 1 px spacer makes the scroll area include a 12 px margin below the last button.
            if (panel.Bottom + 12 > yukseklik)
            {
                Panel bosluk = new Panel();
                bosluk.SetBounds(16, panel.Bottom, 1, 12);
                anaKap.Controls.Add(bosluk);
            }
            AnaGuncelle();
            // A scan that arrived just before this rebuild replays its flash for the remaining
            // time, out of the original 3000 ms.
            if (parlamaMetni != null && DateTime.Now < parlamaBitis)
                hero.Parla(parlamaMetni, parlamaRengi, parlamaBasari, (int)(parlamaBitis - DateTime.Now).TotalMilliseconds);
        }

        SkButon AnaDugme(string metin, string simge, bool birincil)
        {
            return new SkButon
            {
                Text = metin,
                SimgeAdi = simge,
                Font = Yazi(9.75f, true),
                Bicim = birincil ? DugmeBicimi.Birincil : DugmeBicimi.Ikincil,
                ForeColor = birincil ? Color.White : TX
            };
        }

        SkButon RenkliDugme(string metin, string simge, Color zemin, Color yazi)
        {
            SkButon b = AnaDugme(metin, simge, false);
            b.Bicim = DugmeBicimi.Dolu;
            b.BackColor = zemin;
            b.ForeColor = yazi;
            return b;
        }

        SkButon TaramalarDugmesi()
        {
            return RenkliDugme("Taramaları aç", "doc", Color.FromArgb(21, 128, 61), Color.White);
        }

        void AnaGuncelle()
        {
            if (hero == null || hero.IsDisposed) return;
            MotorDurumu d = GorunenDurum();
            bool bagli = d == MotorDurumu.Bagli;
            // The preview fakes the countdown. A countdown at or below zero while disconnected is
            // shown as "connecting".
            int geri = bagli ? 0 : (onizleme ? OnizlemeGeri() : motor.YenidenDenemeSn);
            bool baglaniyor = !bagli && !(geri > 0);
            // `geriEnCok` keeps the largest countdown seen during this outage, so the ring empties
            // proportionally. At 15 s out of 30 s the fraction is 0.5. It resets on connect or
            // when reconnecting.
            if (bagli || baglaniyor) geriEnCok = 0;
            else if (geri > geriEnCok) geriEnCok = geri;

            bool yazma = YazmaAcik;
            bool eslesik = TelEslesik;
            bool telBagli = TelBagli;
            string telAdi = TelAdi;
            HalkaDurumu durum;
            string baslik, alt, ipucu;
            // Server problems come before writing and phone state in the ring's message.
            if (baglaniyor)
            {
                durum = HalkaDurumu.Baglaniyor;
                baslik = "Sunucuya bağlanılıyor…";
                alt = "Birkaç saniye sürebilir.";
                ipucu = "İnternet bağlantınızı denetleyin.";
            }
            else if (!bagli)
            {
                durum = HalkaDurumu.Yok;
                baslik = "Sunucuya bağlanılamıyor";
                alt = geri + " sn içinde yeniden denenecek.";
                ipucu = "İnternet bağlantınızı denetleyin.";
            }
            else
            {
                ipucu = yazma ? "Yazmayı durdurmak için halkaya tıklayın" : "Yazmayı başlatmak için halkaya tıklayın";
                if (!yazma)
                {
                    durum = HalkaDurumu.Kapali;
                    baslik = "Yazma durduruldu";
                    alt = "Okunan kodlar hiçbir yere yazılmaz.";
                }
                else if (!eslesik)
                {
                    durum = HalkaDurumu.Bekle;
                    baslik = "Telefon bağlı değil";
                    alt = "QR Okut / Bağlan’a basın, çıkan karekodu okutun.";
                }
                else if (!telBagli)
                {
                    durum = HalkaDurumu.Bekle;
                    baslik = "Telefonda okuyucuyu açın";
                    alt = telAdi + " ile eşleşmiş; okuyucu kapalı.";
                }
                else
                {
                    durum = HalkaDurumu.Hazir;
                    baslik = "Yazmaya hazır";
                    alt = "Okunan kod, tıkladığınız yere yazılır.";
                }
            }
            // Only the disconnected state with a known maximum shows a partial ring; every other
            // state draws it full.
            float oran = durum == HalkaDurumu.Yok && geriEnCok > 0 ? (float)geri / geriEnCok : 1f;
            hero.Ayarla(durum, yazma, baslik, alt, HedefMetni(), ipucu, oran);

            if (bilgiKarti == null || bilgiKarti.IsDisposed) return;
            string sunucu;
            Color sunucuRenk;
            if (bagli) { sunucu = "bağlı"; sunucuRenk = OK; }
            else if (baglaniyor) { sunucu = "bağlanıyor…"; sunucuRenk = WA; }
            else { sunucu = "bağlı değil"; sunucuRenk = ER; }

            string telefon = null;
            string telDurum;
            Color telRenk;
            // The phone column shows the paired name even while the server is down, but marks it
            // as waiting in a muted colour.
            if (!bagli)
            {
                telefon = eslesik ? telAdi : null;
                telDurum = eslesik ? "bekleniyor" : "bağlı değil";
                telRenk = MU;
            }
            else if (!eslesik)
            {
                telDurum = "bağlı değil";
                telRenk = WA;
            }
            else if (!telBagli)
            {
                telefon = telAdi;
                telDurum = "okuyucu kapalı";
                telRenk = WA;
            }
            else
            {
                telefon = telAdi;
                telDurum = "okuyucu açık";
                telRenk = OK;
            }
            bilgiKarti.Durum(sunucu, sunucuRenk, telefon, telDurum, telRenk);
            bilgiKarti.Okumalar(OkumaSatirlari(bilgiKarti.SatirSayisi));
        }

        string HedefMetni()
        {
            // In preview a fixed target title is shown. A blank title becomes a dash.
            string hedef = onizleme ? "Not Defteri" : yazici.HedefBaslikTazele();
            if (!string.IsNullOrEmpty(hedef)) return hedef;
            return "—";
        }

        List<OkumaSatirVerisi> OkumaSatirlari(int n)
        {
            List<OkumaSatirVerisi> liste = new List<OkumaSatirVerisi>();
            // Takes up to `n` newest readings, already ordered newest first, and maps each one's
            // result code to text and colour.
            for (int i = 0; i < okumalar.Count && i < n; i++)
            {
                OkumaBilgisi o = okumalar[i];
                OkumaSatirVerisi v = new OkumaSatirVerisi();
                v.Ad = string.IsNullOrEmpty(o.Tanim) ? "Okuma" : o.Tanim;
                v.Bicim = o.Bicim;
                v.Saat = o.Zaman.ToString("HH:mm:ss");
                v.Sonuc = SonucMetin(o.Sonuc);
                v.Renk = SonucRenk(o.Sonuc);
                liste.Add(v);
            }
            return liste;
        }

        void YazmaDegistir()
        {
            if (onizleme)
            {
                // Preview toggles only a local state string, while real runs flip and save the
                // setting. The ring and tray refresh immediately without a full redraw.
                onizlemeDurum = YazmaAcik ? "durdu" : "";
            }
            else
            {
                ayarlar.YazmaAcik = !ayarlar.YazmaAcik;
                Kaydet();
            }
            AnaGuncelle();
            TepsiGuncelle();
        }

        void OkumaGeldiArayuz(OkumaBilgisi o)
        {
            string ad = string.IsNullOrEmpty(o.Tanim) ? "Okuma" : o.Tanim;
            parlamaMetni = ad + " · " + SonucMetin(o.Sonuc);
            parlamaRengi = SonucRenk(o.Sonuc);
            // Only "yazildi" and "acildi" flash as a success.
            parlamaBasari = o.Sonuc == "yazildi" || o.Sonuc == "acildi";
            // The flash is remembered for three seconds so `EkranAna` can replay it if the screen
            // is rebuilt meanwhile.
            parlamaBitis = DateTime.Now.AddSeconds(3);
            if (hero != null && !hero.IsDisposed)
            {
                hero.Parla(parlamaMetni, parlamaRengi, parlamaBasari, 3000);
                hero.Nabiz();
                AnaGuncelle();
                return;
            }
            // Off the main screen, only the readings screen needs a redraw to show the new entry.
            if (oturumEkrani && altEkran == "okumalar") Ciz();
        }

        // ----- Menü -----
        void MenuAc()
        {
            // At most one overlay exists, and only on logged-in screens.
            if (ortu != null || !oturumEkrani) return;
            int gen = ClientSize.Width;
            int yuk = ClientSize.Height;
            ortu = new Panel();
            ortu.SetBounds(0, 0, gen, yuk);
            // The overlay's background is a darkened snapshot of the current window, so the menu
            // seems to slide over the real content.
            ortu.BackgroundImage = MenuArkaPlani();
            ortu.BackgroundImageLayout = ImageLayout.None;
            ortu.Click += delegate { MenuKapat(true); };

            MenuPaneli menu = new MenuPaneli();
            menu.SetBounds(0, 0, 260, yuk);
            menu.Alt = "SeldeTor " + (motor.Surum ?? "") + " · " + (BuCihaz.Ad ?? "");
            SkButon kapat = SkButon.Ikon("x", "Menüyü kapat");
            kapat.Location = new Point(6, 8);
            kapat.Click += delegate { MenuKapat(true); };
            menu.Controls.Add(kapat);

            // Each item is {target, icon name, label}. A null entry marks a separator, and the
            // scans item appears only with the module or in preview.
            List<string[]> bas = new List<string[]> { new[] { "main", "home", "Ana ekran" } };
            if (KopyaVar() || onizleme) bas.Add(new[] { "taramalar", "doc", "Taramalar" });
            string[][] ogeler = bas.Concat(new string[][]
            {
                new[] { "okumalar", "clock", "Son okumalar" },
                new[] { "cihazlar", "dev", "Cihazlar" },
                null,
                new[] { "settings", "gear", "Ayarlar" },
                new[] { "kurallar", "key", "Kurallar" },
                null,
                new[] { "hesap", "user", "Hesap ve abonelik" },
                new[] { "yardim", "help", "Yardım" }
            }).ToArray();

            List<SkButon> dugmeler = new List<SkButon>();
            // Items start 60 px down and are 40 px apart; each separator takes 13 px.
            int y = 60;
            foreach (string[] oge in ogeler)
            {
                if (oge == null)
                {
                    menu.Ayraclar.Add(y + 6);
                    y += 13;
                    continue;
                }
                string hedef = oge[0];
                SkButon d = new SkButon();
                d.Bicim = DugmeBicimi.Menu;
                d.SimgeAdi = oge[1];
                d.Text = oge[2];
                d.Yaricap = 7f;
                d.Secili = hedef == altEkran;
                d.Font = Yazi(10f, d.Secili);
                d.SetBounds(8, y, 244, 38);
                if (hedef == "kurallar")
                {
                    d.Cip = "gelişmiş";
                    d.AccessibleName = "Kurallar (gelişmiş)";
                }
                // The account item gets a dot while the subscription strip is showing, so the menu
                // also flags the subscription.
                if (hedef == "hesap") d.Nokta = serit.Visible;
                if (hedef == "taramalar") d.Click += delegate { TaramalarAc(); };
                else d.Click += delegate { Git(hedef); };
                menu.Controls.Add(d);
                dugmeler.Add(d);
                y += 40;
            }
            menuOgeleri = dugmeler.ToArray();
            ortu.Controls.Add(menu);
            // The controls underneath are disabled so only the overlay takes mouse and keyboard
            // input.
            akis.Enabled = false;
            anaKap.Enabled = false;
            ust.Enabled = false;
            serit.Enabled = false;
            Controls.Add(ortu);
            ortu.BringToFront();
            // Focus goes to the item of the current screen, or to the close button when none
            // matches.
            SkButon odak = kapat;
            foreach (SkButon m in menuOgeleri)
                if (m.Secili) odak = m;
            odak.Focus();
        }

        void MenuKapat(bool odakGeri)
        {
            // Clearing the fields before disposing makes a nested call return at once.
            if (ortu == null) return;
            Panel eski = ortu;
            ortu = null;
            menuOgeleri = null;
            akis.Enabled = true;
            anaKap.Enabled = true;
            ust.Enabled = true;
            serit.Enabled = true;
            Controls.Remove(eski);
            Image arka = eski.BackgroundImage;
            eski.Dispose();
            // The snapshot bitmap is disposed separately, because disposing the panel does not
            // release its background image.
            if (arka != null) arka.Dispose();
            if (odakGeri && ust.Visible) ust.MenuDugmesi.Focus();
        }

        void MenuOk(int yon)
        {
            if (menuOgeleri == null || menuOgeleri.Length == 0) return;
            int odak = -1;
            for (int i = 0; i < menuOgeleri.Length; i++)
                if (menuOgeleri[i].Focused) odak = i;
            // With nothing focused, Down goes to the first item and Up to the last. Otherwise
            // focus wraps: Up from the first item goes to the last.
            odak = odak < 0
                ? (yon > 0 ? 0 : menuOgeleri.Length - 1)
                : (odak + yon + menuOgeleri.Length) % menuOgeleri.Length;
            menuOgeleri[odak].Focus();
        }

        Bitmap MenuArkaPlani()
        {
            int gen = ClientSize.Width;
            int yuk = ClientSize.Height;
            Bitmap bmp = new Bitmap(gen, yuk);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(BG);
                // Each visible region is drawn into the bitmap at its own position. A region that
                // cannot be drawn is left as plain background.
                foreach (Control c in new Control[] { serit, ust, anaKap, akis })
                {
                    if (!c.Visible || c.Width <= 0 || c.Height <= 0) continue;
                    try
                    {
                        using (Bitmap parca = new Bitmap(c.Width, c.Height))
                        {
                            c.DrawToBitmap(parca, new Rectangle(0, 0, c.Width, c.Height));
                            g.DrawImageUnscaled(parca, c.Left, c.Top);
                        }
                    }
                    catch (Exception) { }
                }
                // Darkens the snapshot with a mostly opaque overlay, then adds a shadow fading out
                // to the right of the 260 px menu.
                using (SolidBrush karart = new SolidBrush(Color.FromArgb(163, 4, 5, 9)))
                    g.FillRectangle(karart, 0, 0, gen, yuk);
                using (LinearGradientBrush golge = new LinearGradientBrush(new Rectangle(259, 0, 46, yuk),
                    Color.FromArgb(100, 0, 0, 0), Color.FromArgb(0, 0, 0, 0), 0f))
                    g.FillRectangle(golge, 260, 0, 45, yuk);
            }
            return bmp;
        }

        // ----- Alt ekranlar -----
        void EkranOkumalar()
        {
            BaslikSatir("Son okumalar");
            BilgiKarti kart = new BilgiKarti();
            kart.DurumBolumu = false;
            kart.Baslikli = false;
            // Shows every stored reading, at least one row so the card is never empty.
            kart.SatirSayisi = Math.Max(1, okumalar.Count);
            kart.Size = new Size(W, BilgiKarti.Yukseklik(false, false, kart.SatirSayisi));
            kart.Margin = new Padding(0, 0, 0, 10);
            kart.Okumalar(OkumaSatirlari(kart.SatirSayisi));
            akis.Controls.Add(kart);
        }

        void EkranCihazlar()
        {
            BaslikSatir("Cihazlar");
            CihazBilgisi bu = BuCihaz;
            CihazKarti buKart = new CihazKarti();
            buKart.Kare = true;
            buKart.Ust = "Bu bilgisayar";
            buKart.Ad = bu.Ad ?? "";
            buKart.Renk = bu.Renk;
            buKart.Width = W;
            buKart.Margin = new Padding(0, 0, 0, 10);
            // A rename link is offered only for a device the server has given an id.
            if (bu.Id != 0)
            {
                SkButon adDegistir = new SkButon();
                adDegistir.Bicim = DugmeBicimi.Baglanti;
                adDegistir.SimgeAdi = "pen";
                adDegistir.Text = "Adı değiştir";
                adDegistir.ForeColor = AC;
                adDegistir.Font = Yazi(9.75f, true);
                adDegistir.Height = 30;
                adDegistir.Sigdir();
                adDegistir.Click += delegate { AdDegistirAc(); };
                buKart.Dugme = adDegistir;
            }
            buKart.Yerles();
            akis.Controls.Add(buKart);

            bool bagli = GorunenDurum() == MotorDurumu.Bagli;
            CihazKarti telKart = new CihazKarti();
            telKart.Kare = false;
            telKart.Ust = "Telefon";
            telKart.Width = W;
            telKart.Margin = new Padding(0, 0, 0, 10);
            if (TelEslesik)
            {
                CihazBilgisi tel = TelCihaz;
                telKart.Ad = TelAdi;
                telKart.Renk = tel == null ? (int?)null : tel.Renk;
                // The phone card shows "waiting" while the server is down, whatever the phone last
                // reported.
                if (!bagli)
                {
                    telKart.Durum = "bekleniyor";
                    telKart.DurumRenk = MU;
                }
                else if (TelBagli)
                {
                    telKart.Durum = "okuyucu açık";
                    telKart.DurumRenk = OK;
                }
                else
                {
                    telKart.Durum = "okuyucu kapalı";
                    telKart.DurumRenk = WA;
                }
            }
            else
            {
                telKart.Bos = true;
                telKart.Ad = "Telefon";
                telKart.Durum = "bağlı değil";
                telKart.DurumRenk = WA;
            }
            telKart.Yerles();
            akis.Controls.Add(telKart);

            Button bagla = Dugme(TelefonDugmesi(), BTN, TX, W);
            ((SkButon)bagla).SimgeAdi = TelEslesik ? "swap" : "plus";
            bagla.Enabled = bagli;
            bagla.Margin = new Padding(0, 0, 0, 0);
            bagla.Click += delegate { TelefonBaglaAc(); };
            akis.Controls.Add(bagla);
        }

        void AdDegistirAc()
        {
            using (AdPenceresi p = new AdPenceresi(motor, BuCihaz))
            {
                // A successful rename redraws so the header, menu and cards show the new name.
                if (p.ShowDialog(this) == DialogResult.OK)
                {
                    BildirimGoster("ok", "Ad kaydedildi.", "");
                    Ciz();
                }
            }
        }

        void EkranKurallar()
        {
            BaslikSatir("Kurallar (gelişmiş)", "settings", "Ayarlar");
            akis.Controls.Add(Uyaricik("Bu ayarlar programın hangi tuşlara basacağını belirler. Emin değilseniz değiştirmeyin; destek ekibi isterse açın."));
            IzinliTuslarKarti();
            TusCevirmeKarti();
            Button varsayilan = Dugme("Varsayılana dön", BTN, TX, W);
            varsayilan.Margin = new Padding(0, 0, 0, 4);
            varsayilan.Click += delegate { VarsayilanaDon(); };
            akis.Controls.Add(varsayilan);
        }

        void VarsayilanaDon()
        {
            // Asks for confirmation first, then copies the allowed keys from a fresh `Ayarlar` and
            // replaces the rules with `Ayarlar.VarsayilanTusCevirmeleri()`.
            if (!OnayPenceresi.Sor(this, "Varsayılana dön", "İzinli tuşlar ve tuş çevirme kuralları ilk hâline döner. Emin misiniz?", "Varsayılana dön", "Vazgeç"))
                return;
            Ayarlar ilk = new Ayarlar();
            ayarlar.IzinliTuslar = new List<string>(ilk.IzinliTuslar);
            ayarlar.TusCevirmeleri = Ayarlar.VarsayilanTusCevirmeleri();
            Kaydet();
            YerindeCiz();
            BildirimGoster("ok", "Varsayılana dönüldü", "İzinli tuşlar ve tuş çevirme kuralları ilk hâlinde.");
        }

        void EkranHesap()
        {
            BaslikSatir("Hesap ve abonelik");
            HesapBilgisi h = Hesap;
            FlowLayoutPanel hesapKart = Kart();
            FlowLayoutPanel satir = SatirYatay(348);
            satir.Controls.Add(Avatar(h != null ? h.Ad : "?", 36));
            FlowLayoutPanel bilgiler = new FlowLayoutPanel();
            bilgiler.FlowDirection = FlowDirection.TopDown;
            bilgiler.WrapContents = false;
            bilgiler.AutoSize = true;
            bilgiler.Margin = new Padding(10, 0, 0, 0);
            Label ad = Metin(h != null && h.Ad != null ? h.Ad : "-", 11f, TX, true);
            ad.MaximumSize = new Size(302, 0);
            bilgiler.Controls.Add(ad);
            // A missing account is shown as a sub user.
            string rol = h != null && h.Ana ? "Ana kullanıcı" : "Alt kullanıcı";
            Label rolL = Metin(rol + (h != null && !string.IsNullOrEmpty(h.Firma) ? " · " + h.Firma : ""), 9.5f, MU);
            rolL.MaximumSize = new Size(302, 0);
            bilgiler.Controls.Add(rolL);
            if (h != null && !string.IsNullOrEmpty(h.Eposta))
            {
                Label eposta = Metin(h.Eposta, 9.5f, MU);
                eposta.MaximumSize = new Size(302, 0);
                bilgiler.Controls.Add(eposta);
            }
            satir.Controls.Add(bilgiler);
            hesapKart.Controls.Add(satir);
            hesapKart.Controls.Add(Cizgi(348));
            CikisDugmeleri(hesapKart);
            akis.Controls.Add(hesapKart);

            FlowLayoutPanel abonelikKart = Kart();
            abonelikKart.Controls.Add(Metin("Abonelik", 9f, HD, true));
            Color cipRenk;
            string cipMetin = AbonelikCip(out cipRenk);
            Label cip = Cip(cipMetin, cipRenk);
            cip.Margin = new Padding(0, 4, 0, 4);
            abonelikKart.Controls.Add(cip);
            Color seritRenk;
            string seritAyrinti;
            string seritMetni = SeritMetni(out seritRenk, out seritAyrinti);
            if (seritMetni != null)
            {
                // The strip text and its detail are shown together inside the subscription card.
                Label seritL = Metin(seritMetni + ". " + seritAyrinti, 9.5f, seritRenk);
                seritL.MaximumSize = new Size(348, 0);
                abonelikKart.Controls.Add(seritL);
            }
            Button panel = Dugme("Paneli aç", PR, Color.White, 348);
            ((SkButon)panel).SimgeAdi = "ext";
            panel.Click += delegate { PaneliAc(); };
            abonelikKart.Controls.Add(panel);
            akis.Controls.Add(abonelikKart);
        }

        void EkranYardim()
        {
            BaslikSatir("Yardım");
            YardimMerkeziKarti();
            DestekKarti();
            FlowLayoutPanel kart = Kart();
            kart.Controls.Add(Metin("Sürüm", 9f, HD, true));
            kart.Controls.Add(Metin("SeldeTor " + (motor.Surum ?? "1.0.0"), 9.5f, TX, true));
            kart.Controls.Add(Metin("Bu bilgisayar: " + (BuCihaz.Ad ?? ""), 9.5f, MU));
            akis.Controls.Add(kart);
        }

        // ----- Görünen durum (önizlemede örnek veriler) -----
        MotorDurumu GorunenDurum()
        {
            // Preview shows either "no server" or "connected". Every other engine state is hidden
            // there.
            if (onizleme)
                return onizlemeDurum == "sunucuyok" ? MotorDurumu.SunucuYok : MotorDurumu.Bagli;
            return motor.Durum;
        }

        bool SunucuYokkenOturumVar()
        {
            // Logged in means account data plus an open session. Preview always counts as logged
            // in.
            return onizleme || (motor.Hesap != null && motor.OturumAcik);
        }

        HesapBilgisi Hesap
        {
            get
            {
                HesapBilgisi h = motor.Hesap;
                // Preview fills a fixed main-user account when the engine has none, so the header
                // and account screens have content.
                if (h == null && onizleme)
                {
                    h = new HesapBilgisi();
                    h.Ad = "Deniz Kaya";
                    h.Firma = "Kuzey Mali Müşavirlik";
                    h.Eposta = "deniz.kaya@example.com";
                    h.Ana = true;
                }
                return h;
            }
        }

        CihazBilgisi BuCihaz
        {
            get
            {
                // Preview always shows a fixed local device with id 1, so the rename link appears.
                if (!onizleme) return motor.BuCihaz;
                return new CihazBilgisi { Id = 1, Ad = "Ofis bilgisayarı", Tur = "bilgisayar" };
            }
        }

        AbonelikBilgisi Abonelik
        {
            get
            {
                // Preview builds a fresh subscription on each read. The "serit" state gives one
                // day left so the strip shows; any other state gives a long active period.
                if (!onizleme) return motor.Abonelik;
                AbonelikBilgisi a = new AbonelikBilgisi();
                if (onizlemeDurum == "serit")
                {
                    a.Asama = "bitiyor";
                    a.KalanGun = 1;
                    a.PaketAd = "Aylık";
                }
                else
                {
                    a.Asama = "etkin";
                    a.KalanGun = 245;
                    a.PaketAd = "Standart";
                    a.Tur = "ucretli";
                }
                return a;
            }
        }

        bool TelEslesik
        {
            get
            {
                // A phone counts as paired if the engine reports it as paired or it is connected
                // right now.
                if (!onizleme) return motor.Eslesmis || motor.TelefonBagli;
                return onizlemeDurum != "telefonyok";
            }
        }

        bool TelBagli
        {
            get
            {
                if (!onizleme) return motor.TelefonBagli;
                return onizlemeDurum != "telefonyok" && onizlemeDurum != "okuyucu";
            }
        }

        CihazBilgisi TelCihaz
        {
            get
            {
                if (!onizleme) return motor.EslesikTelefon;
                if (!TelEslesik) return null;
                return new CihazBilgisi { Id = 2, Ad = "Kasa telefonu", Tur = "telefon" };
            }
        }

        string TelAdi
        {
            get
            {
                CihazBilgisi c = TelCihaz;
                if (c == null || string.IsNullOrEmpty(c.Ad)) return "Telefon";
                return c.Ad;
            }
        }

        bool YazmaAcik
        {
            // Writing counts as on only when the setting is on and the preview is not in its
            // "durdu" state.
            get { return (!onizleme || onizlemeDurum != "durdu") && ayarlar.YazmaAcik; }
        }

        int OnizlemeGeri()
        {
            // Integer seconds since the preview started, modulo 10, subtracted from 8. Second 0
            // shows 8, second 8 shows 0 and second 9 shows -1. Values at or below zero are drawn
            // as "connecting".
            return 8 - (int)(DateTime.Now - onizlemeBasi).TotalSeconds % 10;
        }

        // ----- Önizleme -----
        void OnizlemeBaslat(string sayfa)
        {
            onizleme = true;
            motor.OnizlemeKipi = true;
            onizlemeBasi = DateTime.Now;
            // "onizleme" has eight characters; skipping nine also drops the separator, so
            // "onizleme-menu" yields "menu".
            string alt = sayfa.Length > 9 ? sayfa.Substring(9) : "";
            // A "-alt" suffix asks for a scroll to the bottom. "onizleme-ayarlar-alt" opens
            // settings scrolled down.
            if (alt.EndsWith("-alt", StringComparison.Ordinal))
            {
                onizlemeAlta = true;
                alt = alt.Substring(0, alt.Length - 4);
            }

            // These names only change the fixed status that the preview shows.
            if (alt == "okuyucu" || alt == "telefonyok" || alt == "durdu" || alt == "sunucuyok" || alt == "serit")
            {
                onizlemeDurum = alt;
            }
            else if (alt == "menu")
            {
                // Actions that open windows wait for `Shown` and are posted again, so the main
                // window exists and is painted first.
                Shown += delegate { BeginInvoke((Action)MenuAc); };
            }
            else if (alt == "taramalar")
            {
                // Fixed ready lists and library templates are installed before the scans window
                // opens and reads them.
                HazirListeler.Ayarla(OnizlemeListeleri(), OnizlemeKitapligi());
                Shown += delegate { BeginInvoke((Action)TaramalarAc); };
            }
            else if (alt == "tema")
            {
                HazirListeler.Ayarla(OnizlemeListeleri(), OnizlemeKitapligi());
                Shown += delegate
                {
                    BeginInvoke((Action)delegate
                    {
                        TaramalarAc();
                        if (taramalar != null && !taramalar.IsDisposed) taramalar.OnizlemeTema();
                    });
                };
            }
            else if (alt == "metinduzenleyici")
            {
                Shown += delegate
                {
                    BeginInvoke((Action)delegate
                    {
                        TaramalarAc();
                        if (taramalar != null && !taramalar.IsDisposed) taramalar.OnizlemeMetinDuzenleyici();
                    });
                };
            }
            else if (alt == "kirpma" || alt == "kirpma-uygula" || alt == "kirpma-yerinde" || alt == "kirpma-yeniden")
            {
                Shown += delegate
                {
                    BeginInvoke((Action)delegate
                    {
                        TaramalarAc();
                        if (taramalar != null && !taramalar.IsDisposed) taramalar.OnizlemeKirpma(alt);
                    });
                };
            }
            else if (alt == "alansec")
            {
                Shown += delegate
                {
                    BeginInvoke((Action)delegate
                    {
                        TaramalarAc();
                        if (taramalar != null && !taramalar.IsDisposed) taramalar.OnizlemeAlanSec();
                    });
                };
            }
            else if (alt == "arama" || alt == "yazifiligran" || alt == "listeayarlari" || alt == "yaziciayari" || alt == "gizlilik")
            {
                HazirListeler.Ayarla(OnizlemeListeleri(), OnizlemeKitapligi());
                Shown += delegate
                {
                    BeginInvoke((Action)delegate
                    {
                        TaramalarAc();
                        if (taramalar != null && !taramalar.IsDisposed) taramalar.OnizlemePenceresiAc(alt);
                    });
                };
            }
            else if (alt == "eksik")
            {
                HazirListeler.Ayarla(OnizlemeListeleri(), OnizlemeKitapligi());
                Shown += delegate
                {
                    BeginInvoke((Action)delegate
                    {
                        TaramalarAc();
                        if (taramalar != null && !taramalar.IsDisposed) taramalar.OnizlemeListeli();
                    });
                };
            }
            else if (alt == "duzenle" || alt == "yerlesim" || alt == "sablonlar" || alt == "sablonsecici")
            {
                HazirListeler.Ayarla(OnizlemeListeleri(), OnizlemeKitapligi());
                Shown += delegate
                {
                    BeginInvoke((Action)delegate
                    {
                        TaramalarAc();
                        if (taramalar == null || taramalar.IsDisposed) return;
                        if (alt == "sablonlar") { taramalar.OnizlemeSablonlar(); return; }
                        if (alt == "sablonsecici") { taramalar.OnizlemeSablonSecici(); return; }
                        taramalar.OnizlemeDuzenle();
                    });
                };
            }
            else if (alt == "gelenbelge")
            {
                Shown += delegate
                {
                    BeginInvoke((Action)delegate
                    {
                        // Cards stay up for ten minutes in this preview so they can be inspected.
                        GelenBelgeBildirimi.SureMs = 600000;
                        GelenBelgeBildirimi.Goster("Belge · 2 sayfa · 17:24", false,
                            delegate { TaramalarAc(); }, delegate { TaramalarAc(); }, -1);
                        GelenBelgeBildirimi.Goster("Kimlik kartı · 1 sayfa · 17:25", true,
                            delegate { TaramalarAc(); }, delegate { TaramalarAc(); }, -1);
                        GelenBelgeBildirimi.Goster("Dosya · Araç satışı · 3 sayfa · 17:27", false,
                            delegate { TaramalarAc(); }, delegate { TaramalarAc(); }, -1);
                    });
                };
            }
            else if (alt == "gelenbelgeayari" || alt == "yazicisecimi")
            {
                Shown += delegate
                {
                    BeginInvoke((Action)delegate
                    {
                        Form pencere;
                        if (alt == "yazicisecimi") pencere = new YaziciAyarPenceresi(ayarlar);
                        else pencere = new GelenBelgeAyarPenceresi(ayarlar);
                        using (pencere)
                            pencere.ShowDialog(this);
                    });
                };
            }
            else if (alt == "ayarlar")
            {
                altEkran = "settings";
            }
            else if (alt.Length > 0)
            {
                // Any other suffix is taken as a sub-screen name; `Ciz` falls back to main if it
                // is unknown.
                altEkran = alt;
            }

            // Replaces the readings with three fixed entries ending at 14:32:08 today, including
            // one blocked-key result.
            okumalar.Clear();
            DateTime zaman = DateTime.Today.AddHours(14).AddMinutes(32).AddSeconds(8);
            okumalar.Add(OnizlemeOkuma("Ruhsat", "DataMatrix", zaman, "yazildi"));
            okumalar.Add(OnizlemeOkuma("Fatura", "Karekod", zaman.AddSeconds(-137), "yazildi"));
            okumalar.Add(OnizlemeOkuma("Kargo", "Code 128", zaman.AddSeconds(-631), "tus_izinsiz"));
            Ciz();
        }

        static List<HazirListe> OnizlemeListeleri()
        {
            // Three fixed ready lists. The first is linked to library template 1001 so both views
            // show the same layout.
            HazirListe arac = OnizlemeListesi(1, "Araç satışı · şahıs");
            arac.Ogeler.Add(OnizlemeOgesi("Kimlik kartı", "kimlik", true, null, null));
            arac.Ogeler.Add(OnizlemeOgesi("Ruhsat", "kart", false, new[] { 85.6, 54 }, null));
            arac.Ogeler.Add(OnizlemeOgesi("Vekalet", "belge", false, null, "yarim"));
            arac.SablonId = 1001;
            HazirListe kimlik = OnizlemeListesi(2, "Kimlik ve sürücü belgesi");
            kimlik.Ogeler.Add(OnizlemeOgesi("Kimlik kartı", "kimlik", true, null, null));
            kimlik.Ogeler.Add(OnizlemeOgesi("Sürücü belgesi", "kart", true, new[] { 85.6, 54 }, null));
            HazirListe deneme = OnizlemeListesi(3, "Deneme · iki kart");
            deneme.Ogeler.Add(OnizlemeOgesi("Birinci kart", "kimlik", true, null, null));
            deneme.Ogeler.Add(OnizlemeOgesi("İkinci kart", "kimlik", true, null, null));
            deneme.Ogeler.Add(OnizlemeOgesi("Ek belge", "belge", false, null, "yarim"));
            deneme.Ogeler.Add(OnizlemeOgesi("Vekalet", "belge", false, null, "tam"));
            return new List<HazirListe> { arac, kimlik, deneme };
        }

        static List<KitaplikSablonu> OnizlemeKitapligi()
        {
            List<KitaplikSablonu> liste = new List<KitaplikSablonu>();
            // Five fixed templates with face positions. The first is marked public and the fourth
            // ready, to show both badges.
            Sablon s = OnizlemeSablonu("alt", "kimlik", "kart", "belge:yarim");
            s.Yuzler.Add(OnizlemeYuzu(1, "on", 62.2, 12));
            s.Yuzler.Add(OnizlemeYuzu(0, "on", 16.4, 80));
            s.Yuzler.Add(OnizlemeYuzu(0, "arka", 108, 80));
            s.Yuzler.Add(OnizlemeYuzu(2, "sayfa", 8, 150));
            liste.Add(OnizlemeKitapOgesi(1001, "Araç satışı · şahıs", s, 2));

            s = OnizlemeSablonu("alt", "kimlik");
            s.Yuzler.Add(OnizlemeYuzu(0, "on", 62.2, 40));
            s.Yuzler.Add(OnizlemeYuzu(0, "arka", 62.2, 110));
            liste.Add(OnizlemeKitapOgesi(1002, "Kimlik ön-arka tek sayfa", s, 5));

            s = OnizlemeSablonu("alt", "kart", "kart");
            s.Yuzler.Add(OnizlemeYuzu(0, "on", 12, 20));
            s.Yuzler.Add(OnizlemeYuzu(1, "on", 112.4, 20));
            liste.Add(OnizlemeKitapOgesi(1003, "İki kart yan yana", s, 8));

            s = OnizlemeSablonu("alt", "belge:tam");
            s.Yuzler.Add(OnizlemeYuzu(0, "sayfa", 8, 8));
            liste.Add(OnizlemeKitapOgesi(1004, "Belge tam sayfa", s, 6));

            s = OnizlemeSablonu("alt", "belge:yarim", "kimlik");
            s.Yuzler.Add(OnizlemeYuzu(0, "sayfa", 8, 8));
            s.Yuzler.Add(OnizlemeYuzu(1, "on", 16.4, 160));
            s.Yuzler.Add(OnizlemeYuzu(1, "arka", 108, 160));
            liste.Add(OnizlemeKitapOgesi(1005, "Vekalet + kimlik", s, 3));

            liste[0].HerkeseAcik = true;
            liste[3].Hazir = true;
            return liste;
        }

        /// <summary>
        /// Slot strings are "type" or "type:size". "kimlik" gets a back side, "kart" gets 85.6 ×
        /// 54, and "belge" without a size becomes "tam".
        /// </summary>
        static Sablon OnizlemeSablonu(string yerlesim, params string[] yuvalar)
        {
            Sablon s = new Sablon();
            s.Yerlesim = yerlesim;
            foreach (string y in yuvalar)
            {
                SablonYuvasi yuva = new SablonYuvasi();
                string[] parcalar = y.Split(':');
                yuva.Tur = parcalar[0];
                if (yuva.Tur == "kimlik") yuva.Arka = true;
                else if (yuva.Tur == "kart") yuva.KartBoyut = new[] { 85.6, 54 };
                else yuva.BelgeBoyut = parcalar.Length > 1 ? parcalar[1] : "tam";
                s.Yuvalar.Add(yuva);
            }
            return s;
        }

        static KitaplikSablonu OnizlemeKitapOgesi(long id, string ad, Sablon s, int gunOnce)
        {
            return new KitaplikSablonu { Id = id, Ad = ad, Sablon = s, Guncelleme = DateTime.UtcNow.AddDays(-gunOnce) };
        }

        static HazirListe OnizlemeListesi(long id, string ad)
        {
            return new HazirListe { Id = id, Ad = ad };
        }

        static HazirListeOgesi OnizlemeOgesi(string ad, string tur, bool arka, double[] kart, string belge)
        {
            // An item without a document size is marked required.
            return new HazirListeOgesi { Ad = ad, Tur = tur, Arka = arka, KartBoyut = kart, BelgeBoyut = belge, Zorunlu = belge == null };
        }

        static SablonYuzu OnizlemeYuzu(int oge, string yuz, double x, double y)
        {
            // Faces are placed on page 0 at the given X and Y, at scale 1 and without rotation.
            return new SablonYuzu { Oge = oge, Yuz = yuz, Sayfa = 0, X = x, Y = y, Olcek = 1, Aci = 0 };
        }

        static OkumaBilgisi OnizlemeOkuma(string tanim, string bicim, DateTime zaman, string sonuc)
        {
            return new OkumaBilgisi { Tanim = tanim, Bicim = bicim, Zaman = zaman, Sonuc = sonuc };
        }

        // ----- Dış istekler -----
        bool SistemeYazilir
        {
            // System-wide changes (registry, hotkey shell menu, desktop shortcuts) are made only
            // for real typing and when no data folder was passed to the program.
            get { return !yazici.Kuru && !Program.KlasorVerildi; }
        }

        public void DisIstekGeldi()
        {
            // Collects every request waiting in the data folder at this moment and queues each
            // one.
            foreach (DisIstek i in DisIstek.HepsiniAl(Ayarlar.Klasor, DateTime.UtcNow))
                IstekAl(i);
        }

        void IstekBaslat()
        {
            // The incoming folder path is published before any requests are handled, since
            // handling them may refer to it.
            GelenKlasoru.Etkin = GelenKlasorYolu();
            DisIstekGeldi();
            IstekleriIsle();
            // The taskbar menu and the temp cleanup start once, after the first request pass.
            if (SistemeYazilir) GorevCubuguMenusu.Kur(Application.ExecutablePath);
            GeciciWordKlasorleriniSil();
        }

        void IstekSaati()
        {
            // The module integrations are applied once, on the first tick where the module is
            // present.
            if (!kopyaHazir && (KopyaVar() || onizleme)) KopyaHazir();
            if (bekleyenIstekler.Count > 0) IstekleriIsle();
        }

        void IstekleriIsle()
        {
            // A disposed form does nothing. An empty queue returns at once.
            if (bekleyenIstekler.Count == 0 || IsDisposed) return;
            DateTime simdi = DateTime.UtcNow;
            // Loops over a copy because handled requests are removed from the queue inside the
            // loop.
            foreach (BekleyenIstek b in new List<BekleyenIstek>(bekleyenIstekler))
            {
                DisIstek i = b.Istek;
                // Phone and panel requests need no module and run at once; the phone request needs
                // a live connection to start pairing.
                if (i.Komut == "telefon")
                {
                    bekleyenIstekler.Remove(b);
                    GeriGetir();
                    if (motor.Durum == MotorDurumu.Bagli) TelefonBaglaAc();
                }
                else if (i.Komut == "panel")
                {
                    bekleyenIstekler.Remove(b);
                    PaneliAc();
                }
                else if (KopyaVar() || onizleme)
                {
                    bekleyenIstekler.Remove(b);
                    IstekUygula(i);
                }
                else if (motor.Abonelik != null)
                {
                    // A known subscription without the module means the request can never run; it
                    // is dropped with a notice.
                    bekleyenIstekler.Remove(b);
                    GeriGetir();
                    BildirimGoster("wa", KopyaYokMetni, "");
                }
                else if (simdi - b.Zaman > IstekEnUzun)
                {
                    // Requests still waiting for the subscription after ten minutes are dropped
                    // silently.
                    bekleyenIstekler.Remove(b);
                }
                else if (!b.Gosterildi)
                {
                    // The window is raised once: at once while a QR waits, since the user must log
                    // in; otherwise only after eight seconds without a subscription.
                    if (motor.Durum != MotorDurumu.QrBekliyor
                     && (simdi - b.Zaman).TotalMilliseconds <= AbonelikBeklemeMs)
                        continue;
                    b.Gosterildi = true;
                    GeriGetir();
                }
            }
        }

        void IstekUygula(DisIstek i)
        {
            // Missing paths are reported one toast per file and left out; later steps get full
            // paths only.
            List<string> dosyalar = VarOlanlar(i.Dosyalar);
            switch (i.Komut)
            {
                case "taramalar":
                    TaramalarAc();
                    return;
                // Each "ac" request adds its files, without duplicates, and restarts the 700 ms
                // timer. A burst of requests is therefore opened together after the last one.
                case "ac":
                    foreach (string d in dosyalar)
                        if (!acToplanan.Contains(d)) acToplanan.Add(d);
                    if (acSaati == null)
                    {
                        acSaati = new Timer();
                        acSaati.Interval = AcToplamaMs;
                        acSaati.Tick += delegate
                        {
                            acSaati.Stop();
                            AcCalistir();
                        };
                    }
                    acSaati.Stop();
                    acSaati.Start();
                    return;
                case "word":
                case "aranabilir":
                    // Conversion to Word or to a searchable PDF needs at least one existing file.
                    if (dosyalar.Count == 0) return;
                    TaramalarAc();
                    taramalar.DonusturIste(dosyalar, i.Komut == "word");
                    return;
                case "pdf":
                    // PDF conversions go into the queue; `WordSiradaki` starts one only if none is
                    // running.
                    foreach (string d in dosyalar) wordSirasi.Enqueue(d);
                    WordSiradaki();
                    return;
            }
        }

        List<string> VarOlanlar(List<string> liste)
        {
            List<string> varOlanlar = new List<string>();
            foreach (string yol in liste)
            {
                string tam;
                try { tam = Path.GetFullPath(yol); }
                catch (Exception) { continue; }
                // Existing files are kept as full paths; a path that cannot be resolved is skipped
                // without a toast.
                if (File.Exists(tam)) varOlanlar.Add(tam);
                else BildirimGoster("wa", "Dosya bulunamadı", Path.GetFileName(yol));
            }
            return varOlanlar;
        }

        static bool WordDosyasiMi(string yol)
        {
            // The extension check ignores case, so ".DOCX" counts.
            string uzanti = (Path.GetExtension(yol) ?? "").ToLowerInvariant();
            return uzanti == ".doc" || uzanti == ".docx";
        }

        void AcCalistir()
        {
            // Takes and clears the batch first, so requests arriving during conversion start a new
            // batch.
            List<string> liste = new List<string>(acToplanan);
            acToplanan.Clear();
            if (liste.Count == 0) return;
            // Sorted by name, ignoring case, so files open in a predictable order.
            liste.Sort(StringComparer.CurrentCultureIgnoreCase);
            List<string> word = liste.FindAll(WordDosyasiMi);
            if (word.Count == 0)
            {
                TaramalarAc();
                taramalar.DisDosyalariAc(liste);
                return;
            }
            // Word files are converted to temporary PDFs on a worker, and the batch then opens in
            // the sorted order. Files whose conversion failed are left out, and only the last
            // error is shown.
            BildirimGoster("pr", WordPdfAciliyorMetni, word.Count == 1 ? Path.GetFileName(word[0]) : word.Count + " dosya");
            System.Threading.Tasks.Task.Run(delegate
            {
                Dictionary<string, string> pdfler = new Dictionary<string, string>();
                string hata = null;
                foreach (string kaynak in word)
                {
                    try
                    {
                        // Each conversion gets its own random folder so same-named sources never
                        // overwrite each other. `GeciciWordKlasorleriniSil` removes these folders
                        // later.
                        string klasor = Path.Combine(Path.Combine(Path.GetTempPath(), "SeldeTor"), "word-" + Guid.NewGuid().ToString("N"));
                        Directory.CreateDirectory(klasor);
                        string cikti = Path.Combine(klasor, Path.GetFileNameWithoutExtension(kaynak) + ".pdf");
                        WordDonusturucu.PdfYap(kaynak, cikti);
                        pdfler[kaynak] = cikti;
                    }
                    catch (Exception ex)
                    {
                        hata = Path.GetFileName(kaynak) + " · " + ex.Message;
                    }
                }
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        if (hata != null) BildirimGoster("er", WordPdfOlmadiMetni, hata);
                        List<string> acilacak = new List<string>();
                        foreach (string yol in liste)
                        {
                            string pdf;
                            if (!WordDosyasiMi(yol)) acilacak.Add(yol);
                            else if (pdfler.TryGetValue(yol, out pdf)) acilacak.Add(pdf);
                        }
                        // If every file was a failed Word file, nothing opens.
                        if (acilacak.Count == 0) return;
                        TaramalarAc();
                        taramalar.DisDosyalariAc(acilacak);
                    });
                }
                catch (Exception) { }
            });
        }

        void WordSiradaki()
        {
            // One conversion at a time; each completion calls this again to start the next one.
            if (wordCalisiyor || wordSirasi.Count == 0) return;
            string kaynak = wordSirasi.Dequeue();
            // Non-Word files in the queue are skipped without a notice.
            if (!WordDosyasiMi(kaynak))
            {
                WordSiradaki();
                return;
            }
            wordCalisiyor = true;
            BildirimGoster("pr", WordPdfAciliyorMetni, Path.GetFileName(kaynak));
            System.Threading.Tasks.Task.Run(delegate
            {
                string hedef = null;
                string hata = null;
                try
                {
                    // The PDF is written next to the source under a name that does not collide
                    // with an existing file.
                    hedef = Baski.BenzersizYol(Path.GetDirectoryName(kaynak), Path.GetFileNameWithoutExtension(kaynak), "pdf");
                    WordDonusturucu.PdfYap(kaynak, hedef);
                }
                catch (Exception ex)
                {
                    hata = ex.Message;
                }
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        // The busy flag is cleared on the UI thread before the next file starts,
                        // so the chain continues after failures too.
                        wordCalisiyor = false;
                        if (hata == null)
                        {
                            BildirimGoster("ok", "PDF kaydedildi", TaramalarPenceresi.KisaYol(hedef), 6000);
                            // With the open-after-saving setting on, the new PDF is opened with
                            // its default handler and the process handle is released.
                            if (ayarlar.KaydedinceAc)
                            {
                                try
                                {
                                    System.Diagnostics.Process p = System.Diagnostics.Process.Start(hedef);
                                    if (p != null) p.Dispose();
                                }
                                catch { }
                            }
                        }
                        else
                        {
                            BildirimGoster("er", WordPdfOlmadiMetni, Path.GetFileName(kaynak) + " · " + hata, 6000);
                        }
                        WordSiradaki();
                    });
                }
                catch (Exception) { }
            });
        }

        static void GeciciWordKlasorleriniSil()
        {
            System.Threading.Tasks.Task.Run(delegate
            {
                try
                {
                    // Runs on a worker at startup. Only "word-*" folders older than one day are
                    // deleted, so folders still in use are left alone. Each deletion error is
                    // swallowed.
                    string kok = Path.Combine(Path.GetTempPath(), "SeldeTor");
                    if (!Directory.Exists(kok)) return;
                    foreach (string klasor in Directory.GetDirectories(kok, "word-*"))
                    {
                        try
                        {
                            if (DateTime.UtcNow - Directory.GetCreationTimeUtc(klasor) > TimeSpan.FromDays(1))
                                Directory.Delete(klasor, true);
                        }
                        catch (Exception) { }
                    }
                }
                catch (Exception) { }
            });
        }

        void KopyaHazir()
        {
            // The flag is set first so the timer does not call this again, then right-click,
            // hotkey, incoming folder and first-run shortcuts are applied.
            kopyaHazir = true;
            SagTikUygula();
            KisayolUygula(false);
            GelenKlasoruAyarla();
            TaramalarKisayoluIlkKez();
            TepsiGuncelle();
        }

        internal void ProgramAyarlariniUygula(bool ekran)
        {
            // Applies autostart and, once the module integrations are active, re-applies them. The
            // settings screen is redrawn only when asked and visible.
            if (!yazici.Kuru)
            {
                try { ayarlar.WindowsIleBaslatUygula(); }
                catch { }
            }
            if (kopyaHazir)
            {
                SagTikUygula();
                KisayolUygula(true);
                GelenKlasoruAyarla();
            }
            TepsiGuncelle();
            if (ekran && altEkran == "settings" && Visible) Ciz();
        }

        void SagTikUygula()
        {
            // Nothing is registered for dry runs or when a data folder was passed in.
            if (!SistemeYazilir) return;
            System.Threading.Tasks.Task.Run(delegate
            {
                try
                {
                    IKayitDefteri kd = new HkcuKayitDefteri();
                    string hedef = KaliciKlasor.KisayolHedefi(Ayarlar.ProgramYolu(), KaliciKlasor.VarsayilanKlasor());
                    if (ayarlar.SagTikAcik)
                    {
                        bool word = WordDonusturucu.Var();
                        // The registry is written only when the existing entries differ. The shell
                        // is notified only after a real change.
                        if (SagTikMenusu.Guncel(kd, hedef, word)) return;
                        SagTikMenusu.Kaydet(kd, hedef, word);
                    }
                    else
                    {
                        if (!SagTikMenusu.KayitliMi(kd)) return;
                        SagTikMenusu.Sil(kd);
                    }
                    SagTikMenusu.KabugaBildir();
                }
                catch (Exception) { }
            });
        }

        void KisayolUygula(bool uyar)
        {
            // Created on first use. Pressing the hotkey queues a "taramalar" request, which goes
            // through the same module checks as external requests.
            if (kisayolTusu == null)
            {
                kisayolTusu = new KisayolTusu(
                    delegate { IstekAl(new DisIstek("taramalar")); });
                FormClosed += delegate { kisayolTusu.Dispose(); };
            }
            // A warning is shown only when the user has just changed the setting and registration
            // failed, not on every re-apply.
            bool degisti = kisayolAyariSon != ayarlar.KisayolTusuAcik;
            kisayolAyariSon = ayarlar.KisayolTusuAcik;
            bool kayitli = kisayolTusu.Ayarla(ayarlar.KisayolTusuAcik);
            if (!kayitli && uyar && degisti)
                BildirimGoster("wa", "Ctrl+Shift+K başka bir programda kullanılıyor.", "");
        }

        string GelenKlasorYolu()
        {
            // Without system changes, the incoming folder is a "Gelen" subfolder of the data
            // folder instead of the default location.
            if (!SistemeYazilir) return Path.Combine(Ayarlar.Klasor, "Gelen");
            return GelenKlasoru.VarsayilanKlasor();
        }

        string TaramalarTusu()
        {
            if (kisayolTusu == null || !kisayolTusu.Kayitli) return null;
            return "Ctrl+Shift+K";
        }

        void GelenKlasoruAyarla()
        {
            // Watching needs both the setting and the module, or preview.
            bool izle = ayarlar.GelenKlasoruIzle && (KopyaVar() || onizleme);
            if (izle && gelenKlasoru == null)
            {
                GelenKlasoru.Etkin = GelenKlasorYolu();
                gelenKlasoru = new GelenKlasoru(GelenKlasoru.Etkin, GelenDosyaHazir);
                // If the watcher cannot start, it is disposed and cleared so a later call can try
                // again.
                if (!gelenKlasoru.Baslat())
                {
                    gelenKlasoru.Dispose();
                    gelenKlasoru = null;
                    return;
                }
                // The close handler checks for null because the watcher may have been turned off
                // and cleared since.
                FormClosed += delegate { if (gelenKlasoru != null) gelenKlasoru.Dispose(); };
                return;
            }
            // Turning watching off disposes the running watcher.
            if (!izle && gelenKlasoru != null)
            {
                gelenKlasoru.Dispose();
                gelenKlasoru = null;
            }
        }

        void GelenDosyaHazir(string yol)
        {
            // Files are ignored if the module was lost after the watcher started.
            if (!KopyaVar() && !onizleme) return;
            string kok = Ayarlar.Klasor;
            // The watcher is captured now so the worker releases the file on the same watcher even
            // if the field changes meanwhile.
            GelenKlasoru izleyici = gelenKlasoru;
            System.Threading.Tasks.Task.Run(delegate
            {
                TaramaKaydi k = null;
                string hata = null;
                bool tasindi = false;
                try
                {
                    bool pdf = string.Equals(Path.GetExtension(yol), ".pdf", StringComparison.OrdinalIgnoreCase);
                    long boyut = new FileInfo(yol).Length;
                    // Size limits are checked before reading: `PdfOkuyucu.DosyaEnCokBayt` for PDFs
                    // and 50 MB for images.
                    if (boyut > (pdf ? PdfOkuyucu.DosyaEnCokBayt : 50L * 1024 * 1024))
                        throw new IOException("dosya çok büyük");
                    byte[] veri = File.ReadAllBytes(yol);
                    List<byte[]> sayfalar;
                    HashSet<byte[]> pdfSayfalari = null;
                    if (pdf)
                    {
                        string pdfHata;
                        sayfalar = PdfOkuyucu.SayfalariJpeg(veri, PdfOkuyucu.EnCokSayfa, PdfOkuyucu.UzunKenar, null, null, out pdfHata);
                        if (sayfalar == null) throw new IOException(pdfHata ?? "PDF açılamadı.");
                        // The set records which page buffers came from PDF rendering, matched by
                        // array reference.
                        pdfSayfalari = new HashSet<byte[]>(sayfalar);
                    }
                    else
                    {
                        sayfalar = new List<byte[]> { veri };
                    }
                    k = TaramaDeposu.YeniBelge(kok, Path.GetFileNameWithoutExtension(yol), "belge", "tam", sayfalar, !pdf, pdfSayfalari);
                    try
                    {
                        // The original is moved to the "opened" path so it is not picked up again.
                        // If the move fails, the record still exists and the file is released
                        // below.
                        string acilan = GelenKlasoru.AcilanYolu(yol);
                        Directory.CreateDirectory(Path.GetDirectoryName(acilan));
                        File.Move(yol, acilan);
                        tasindi = true;
                    }
                    catch (Exception) { }
                }
                catch (Exception ex)
                {
                    hata = ex.Message;
                }
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        if (k == null)
                        {
                            // On failure the file is released so the watcher can offer it again,
                            // and the error names the file.
                            if (izleyici != null) izleyici.Birak(yol);
                            BildirimGoster("er", GelenAcilamadiMetni, Path.GetFileName(yol) + " · " + hata, 6000);
                            return;
                        }
                        if (!tasindi && izleyici != null) izleyici.Birak(yol);
                        GelenBelgeKarsila(k, true, GelenBelgeMetni.KlasorOzeti(Path.GetFileName(yol), k));
                    });
                }
                catch (Exception) { }
            });
        }

        void TaramalarKisayoluIlkKez()
        {
            // Runs once per settings: the version marker is set after the attempt even if writing
            // failed.
            if (!SistemeYazilir || ayarlar.TaramalarKisayoluSurumu >= 1) return;
            if (TaramalarKisayollariniYaz())
                BildirimGoster("ok", TaramalarKisayoluBaslik, TaramalarKisayoluAyrinti, OnemliBildirimMs);
            ayarlar.TaramalarKisayoluSurumu = 1;
            Kaydet();
        }

        bool TaramalarKisayollariniYaz()
        {
            // The desktop shortcut is required for success. The Start menu copy is attempted as
            // well, and its failure is ignored.
            try
            {
                string hedef = KaliciKlasor.KisayolHedefi(Ayarlar.ProgramYolu(), KaliciKlasor.VarsayilanKlasor());
                string simge = TaramalarSimgesi.Yaz(Kurulum.VeriKlasoru(), UygulamaSimgeVerisi());
                KaliciKlasor.TaramalarKisayoluOlustur(KaliciKlasor.MasaustuKlasoru(), hedef, ayarlar.SunucuAdresi, Ayarlar.VarsayilanSunucu, simge);
                try
                {
                    KaliciKlasor.TaramalarKisayoluOlustur(Kurulum.BaslatMenusuKlasoru(), hedef, ayarlar.SunucuAdresi, Ayarlar.VarsayilanSunucu, simge);
                }
                catch (Exception) { }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static byte[] UygulamaSimgeVerisi()
        {
            // Loads the icon once only to fill the byte cache. The result can still be null when
            // the resource is missing.
            if (simgeVerisi == null)
            {
                Icon i = UygulamaSimgesi(Size.Empty);
                if (i != null) i.Dispose();
            }
            return simgeVerisi;
        }

        // "Cep" ve "Kopi" iki renkte çizilen marka yazısı.
        sealed class MarkaYazisi : Control
        {
            /// <summary>
            /// Single line without padding, so the two measured widths add up exactly to the drawn
            /// width.
            /// </summary>
            const TextFormatFlags Bicim = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;

            public MarkaYazisi(Font f)
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor
                       | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Color.Transparent;
                Font = f;
                TabStop = false;
                AccessibleName = "SeldeTor";
                AccessibleRole = AccessibleRole.StaticText;
                // The control is sized to both words side by side, plus 1 px, and the height of
                // the taller word.
                Size cep = TextRenderer.MeasureText("Cep", f, Size.Empty, Bicim);
                Size kopi = TextRenderer.MeasureText("Kopi", f, Size.Empty, Bicim);
                Size = new Size(cep.Width + kopi.Width + 1, Math.Max(cep.Height, kopi.Height));
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                // The second word starts where the first one's measured width ends; each word is
                // drawn in its own brand colour.
                int cepGen = TextRenderer.MeasureText(e.Graphics, "Cep", Font, Size.Empty, Bicim).Width;
                TextRenderer.DrawText(e.Graphics, "Cep", Font, new Point(0, 0), Tasarim.MarkaCep, Bicim);
                TextRenderer.DrawText(e.Graphics, "Kopi", Font, new Point(cepGen, 0), Tasarim.MarkaKopi, Bicim);
            }
        }
    }
}
