/*
 * Provides three pieces of UI and shell support. ListeAtaPenceresi is a dialog that lets the user
 * tick which ready-made lists use a given library template. SagTikMenusu writes, checks and
 * removes Explorer right-click menu and "open with" registry entries through an IKayitDefteri.
 * SekmeHesap models an ordered set of at most ten tabs, with pinned tabs kept at the front and one
 * active tab, and raises Degisti after changes that need a redraw. Sekme is the per-tab record
 * that SekmeHesap reorders, evicts and activates.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SeldeTor
{
    /// <summary>
    /// Modal dialog with one checkbox per list from HazirListeler.SablonListeleri, beside a status
    /// label showing what saving would change; the caller reads Secilen after an OK result.
    /// </summary>
    internal sealed class ListeAtaPenceresi : Form
    {
        private readonly KitaplikSablonu sablon;
        private readonly List<HazirListe> listeler;
        private readonly List<CheckBox> kutular = new List<CheckBox>();
        private readonly List<Label> durumlar = new List<Label>();
        /// <summary>
        /// Stays empty unless Kaydet is clicked; it then holds the Ids of the ticked lists, in the
        /// sorted display order.
        /// </summary>
        public List<long> Secilen = new List<long>();
        public ListeAtaPenceresi(KitaplikSablonu sablon)
        {
            this.sablon = sablon;
            listeler = HazirListeler.SablonListeleri();
            // Sorts by name with Turkish culture rules, ignoring case.
            listeler.Sort((a, b) => StringComparer.Create(new CultureInfo("tr-TR"), true).Compare(a.Ad, b.Ad));
            Text = "Listelere ata";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;

            // n is at least 1 so an empty list still reserves one row for the "no lists" label.
            // The panel is capped at 360 pixels and scrolls beyond that: 3 lists give 3*34+8 =
            // 110, while 12 lists would give 416 and are capped to 360.
            int n = Math.Max(1, listeler.Count);
            int panoH = Math.Min(360, n * 34 + 8);
            ClientSize = new Size(520, 110 + panoH + 60);
            BackColor = Tasarim.BG;
            ForeColor = Tasarim.TX;
            Font = Tasarim.Metin(9.75f);

            Label baslik = SablonlarPenceresi.Etiket("Listelere ata: " + sablon.Ad, 0f, Tasarim.TX, true);
            baslik.Font = Tasarim.Baslik(13f, true);
            baslik.Bounds = new Rectangle(20, 14, 480, 28);
            Label not = SablonlarPenceresi.Etiket("İşaretli listeler bu şablonla gelir. Bir listenin tek şablonu olur.", 9.25f, Tasarim.MU, false);
            not.Bounds = new Rectangle(20, 48, 480, 36);

            Panel pano = new Panel();
            pano.Bounds = new Rectangle(20, 92, 480, panoH);
            pano.AutoScroll = true;
            pano.BackColor = Tasarim.CARD;
            if (listeler.Count == 0)
            {
                Label yok = SablonlarPenceresi.Etiket("Henüz hazır liste yok. Hazır listeleri ana kullanıcı panelde kurar.", 9.5f, Tasarim.MU, false);
                yok.Bounds = new Rectangle(12, 8, 450, 24);
                pano.Controls.Add(yok);
            }
            for (int i = 0; i < listeler.Count; i++)
            {
                HazirListe liste = listeler[i];
                CheckBox kutu = new CheckBox();
                kutu.Text = liste.Ad;
                // A box starts ticked only when the list already points at this template, so an
                // unchanged tick means "no change".
                kutu.Checked = liste.SablonId == sablon.Id;
                kutu.AutoSize = false;
                kutu.UseMnemonic = false;
                kutu.AutoEllipsis = true;
                kutu.ForeColor = Tasarim.TX;
                kutu.BackColor = Tasarim.CARD;
                kutu.Font = Tasarim.Metin(9.5f);
                kutu.Bounds = new Rectangle(12, 6 + i * 34, 250, 26);
                Label durum = SablonlarPenceresi.Etiket("", 8.75f, Tasarim.MU, false);
                durum.Bounds = new Rectangle(268, 6 + i * 34, 196, 26);
                durum.TextAlign = ContentAlignment.MiddleRight;
                // Copies the loop index so each handler keeps its own row; a lambda capturing i
                // directly would see the final value of the shared for-loop variable.
                int ii = i;
                kutu.CheckedChanged += delegate { DurumYaz(ii); };
                kutular.Add(kutu);
                durumlar.Add(durum);
                pano.Controls.Add(kutu);
                pano.Controls.Add(durum);
                // Runs only after the box and label are added, because DurumYaz indexes kutular
                // and durumlar with i.
                DurumYaz(i);
            }

            SkButon vazgec = SablonlarPenceresi.Dugme("Vazgeç", DugmeBicimi.Ikincil);
            vazgec.DialogResult = DialogResult.Cancel;
            SkButon tamam = SablonlarPenceresi.Dugme("Kaydet", DugmeBicimi.Birincil);
            tamam.Location = new Point(500 - tamam.Width, ClientSize.Height - 34 - 16);
            vazgec.Location = new Point(tamam.Left - 8 - vazgec.Width, tamam.Top);
            // Rebuilds Secilen from scratch, pairing each checkbox with listeler by index, since
            // both lists were filled in the same order.
            tamam.Click += delegate
            {
                Secilen = new List<long>();
                for (int i = 0; i < listeler.Count; i++)
                {
                    if (kutular[i].Checked)
                        Secilen.Add(listeler[i].Id);
                }
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.AddRange(new Control[] { baslik, not, pano, vazgec, tamam });
            // Escape closes the dialog as Cancel, leaving Secilen untouched.
            CancelButton = vazgec;
        }
        /// <summary>
        /// Describes the pending effect of row i by comparing the tick with the saved SablonId.
        /// Ticked but linked elsewhere means "will move to this template". Unticked but linked here
        /// means it reverts to automatic placement. Otherwise nothing changes, and the current
        /// template is shown by name ("?" if SablonBul finds none), or automatic placement if
        /// SablonId is not positive. Rows whose tick differs from the saved state get the accent
        /// colour.
        /// </summary>
        private void DurumYaz(int i)
        {
            HazirListe l = listeler[i];
            bool buSablon = l.SablonId == sablon.Id;
            bool isaretli = kutular[i].Checked;
            string metin;
            if (isaretli && !buSablon)
                metin = "bu şablona geçer";
            else if (!isaretli && buSablon)
                metin = "Kendiliğinden yerleşime döner";
            else if (l.SablonId > 0)
            {
                KitaplikSablonu baska = HazirListeler.SablonBul(l.SablonId);
                metin = "Şablon: " + (baska != null ? baska.Ad : "?");
            }
            else
                metin = "Kendiliğinden yerleşim";
            durumlar[i].Text = metin;
            durumlar[i].ForeColor = isaretli != buSablon ? Tasarim.AC : Tasarim.MU;
        }
        /// <summary>
        /// Calls base first so the native window exists before Tasarim.KoyuBaslik styles it.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Tasarim.KoyuBaslik(this);
        }
    }
    /// <summary>
    /// Registry paths are built relative to Software\Classes; the hive is chosen by the
    /// IKayitDefteri implementation.
    /// </summary>
    internal static class SagTikMenusu
    {
        public const string MenuAdi = "SeldeTor";
        public const string AcMetni = "SeldeTor ile aç";
        public const string WordMetni = "Word’e dönüştür";
        public const string AranabilirMetni = "Aranabilir PDF yap";
        public const string PdfMetni = "PDF’e dönüştür";
        public const string ProgId = "SeldeTor.Dosya";
        public const string TurAdi = "SeldeTor belgesi";
        public const string AyarMetni = "Sağ tık menüsünde SeldeTor";
        public const string AyarIpucu = "Dosyaya sağ tıklayınca: SeldeTor ile aç, Word’e dönüştür, Aranabilir PDF yap.";
        /// <summary>
        /// Image and PDF extensions get open, to-Word and searchable-PDF commands; Word extensions
        /// get open and to-PDF, and only when wordVar is true.
        /// </summary>
        internal static readonly string[] GoruntuUzantilari = { ".pdf", ".jpg", ".jpeg", ".png" };
        internal static readonly string[] WordUzantilari = { ".doc", ".docx" };
        private const string Siniflar = @"Software\Classes";
        private const string Ayrac = @"\";
        /// <summary>
        /// Joins with a backslash, e.g. Yol("a", "b", "c") gives a\b\c.
        /// </summary>
        internal static string Yol(params string[] parcalar)
        {
            return string.Join(Ayrac, parcalar);
        }
        /// <summary>
        /// For ".pdf" this yields Software\Classes\SystemFileAssociations\.pdf\shell\SeldeTor.
        /// </summary>
        internal static string MenuAnahtari(string uzanti)
        {
            return Yol(Siniflar, "SystemFileAssociations", uzanti, "shell", MenuAdi);
        }
        internal static string UygulamaAnahtari()
        {
            return Yol(Siniflar, "Applications", "SeldeTor.exe");
        }
        internal static string ProgIdAnahtari()
        {
            return Yol(Siniflar, ProgId);
        }
        internal static string BirlikteAcAnahtari(string uzanti)
        {
            return Yol(Siniflar, uzanti, "OpenWithProgids");
        }
        /// <summary>
        /// For exe app.exe and komut "word" the result is "app.exe" --word "%1", quoted; the shell
        /// substitutes the clicked file's path for %1.
        /// </summary>
        internal static string Komut(string exe, string komut)
        {
            return "\"" + exe + "\" --" + komut + " \"%1\"";
        }
        /// <summary>
        /// Writes the cascading menu for each supported extension and, when Word is absent, clears
        /// the Word extensions instead. It then writes the ProgId and Applications entries.
        /// birlikte collects only the extensions that actually received a menu, so SupportedTypes
        /// and OpenWithProgids list just those.
        /// </summary>
        internal static void Kaydet(IKayitDefteri kayit, string exe, bool wordVar)
        {
            // The ",0" suffix is the Windows icon-location syntax selecting the executable's first
            // icon.
            string simge = exe + ",0";
            List<string> birlikte = new List<string>();
            foreach (string u in GoruntuUzantilari)
            {
                // Each row is key name, label and command switch; the numeric prefixes keep the
                // key names in the intended order.
                MenuYaz(kayit, u, simge, new[,]
                {
                    { "1ac", AcMetni, "ac" },
                    { "2word", WordMetni, "word" },
                    { "3aranabilir", AranabilirMetni, "aranabilir" }
                }, exe);
                birlikte.Add(u);
            }
            foreach (string u in WordUzantilari)
            {
                if (!wordVar)
                {
                    UzantiSil(kayit, u);
                    continue;
                }
                MenuYaz(kayit, u, simge, new[,]
                {
                    { "1ac", AcMetni, "ac" },
                    { "2pdf", PdfMetni, "pdf" }
                }, exe);
                birlikte.Add(u);
            }
            string progId = ProgIdAnahtari();
            kayit.Yaz(progId, "", TurAdi);
            kayit.Yaz(Yol(progId, "DefaultIcon"), "", simge);
            kayit.Yaz(Yol(progId, "shell", "open"), "FriendlyAppName", MenuAdi);
            kayit.Yaz(Yol(progId, "shell", "open", "command"), "", Komut(exe, "ac"));
            string uygulama = UygulamaAnahtari();
            // Deletes SupportedTypes before rewriting it, so an extension dropped since the last
            // run (Word when wordVar turns false) does not linger.
            kayit.AnahtarSil(Yol(uygulama, "SupportedTypes"));
            kayit.Yaz(uygulama, "FriendlyAppName", MenuAdi);
            kayit.Yaz(Yol(uygulama, "shell", "open", "command"), "", Komut(exe, "ac"));
            foreach (string uzanti in birlikte)
            {
                kayit.Yaz(Yol(uygulama, "SupportedTypes"), uzanti, "");
                kayit.Yaz(BirlikteAcAnahtari(uzanti), ProgId, "");
            }
        }
        /// <summary>
        /// Deletes the whole menu key first, so subcommands from an earlier layout disappear. It
        /// then marks the key as a cascading menu (empty SubCommands with items under its shell
        /// subkey). Each row of ogeler becomes one submenu item with its own command line.
        /// </summary>
        private static void MenuYaz(IKayitDefteri kayit, string uzanti, string simge, string[,] ogeler, string exe)
        {
            string anahtar = MenuAnahtari(uzanti);
            kayit.AnahtarSil(anahtar);
            kayit.Yaz(anahtar, "MUIVerb", MenuAdi);
            kayit.Yaz(anahtar, "Icon", simge);
            kayit.Yaz(anahtar, "SubCommands", "");
            for (int i = 0; i < ogeler.GetLength(0); i++)
            {
                string oge = Yol(anahtar, "shell", ogeler[i, 0]);
                kayit.Yaz(oge, "MUIVerb", ogeler[i, 1]);
                kayit.Yaz(oge, "MultiSelectModel", "Player");
                kayit.Yaz(Yol(oge, "command"), "", Komut(exe, ogeler[i, 2]));
            }
        }
        /// <summary>
        /// Removes the menu key, then calls BossaSil from the innermost key outward so children are
        /// handled before their parents. It also drops this program's ProgId value from
        /// OpenWithProgids.
        /// </summary>
        private static void UzantiSil(IKayitDefteri kayit, string uzanti)
        {
            kayit.AnahtarSil(MenuAnahtari(uzanti));
            kayit.BossaSil(Yol(Siniflar, "SystemFileAssociations", uzanti, "shell"));
            kayit.BossaSil(Yol(Siniflar, "SystemFileAssociations", uzanti));
            kayit.DegerSil(BirlikteAcAnahtari(uzanti), ProgId);
            kayit.BossaSil(BirlikteAcAnahtari(uzanti));
            kayit.BossaSil(Yol(Siniflar, uzanti));
        }
        /// <summary>
        /// Compares only three representative commands with what Kaydet would write now: the .pdf
        /// searchable-PDF item, the ProgId open command and the .docx PDF item. Without Word the
        /// .docx item must be absent. A moved exe changes every command string, so this returns
        /// false. Any read error also counts as out of date.
        /// </summary>
        internal static bool Guncel(IKayitDefteri kayit, string exe, bool wordVar)
        {
            try
            {
                string aranabilir = kayit.Oku(Yol(MenuAnahtari(".pdf"), "shell", "3aranabilir", "command"), "") as string;
                string pdf = kayit.Oku(Yol(MenuAnahtari(".docx"), "shell", "2pdf", "command"), "") as string;
                string ac = kayit.Oku(Yol(ProgIdAnahtari(), "shell", "open", "command"), "") as string;
                return aranabilir == Komut(exe, "aranabilir")
                    && ac == Komut(exe, "ac")
                    && (wordVar ? pdf == Komut(exe, "pdf") : pdf == null);
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Treats either the .pdf menu or the ProgId as evidence of registration; read errors count
        /// as not registered.
        /// </summary>
        internal static bool KayitliMi(IKayitDefteri kayit)
        {
            try
            {
                return kayit.Oku(MenuAnahtari(".pdf"), "MUIVerb") != null
                    || kayit.Oku(ProgIdAnahtari(), "") != null;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Clears every extension, including Word ones regardless of wordVar, then both
        /// application-level keys.
        /// </summary>
        internal static void Sil(IKayitDefteri kayit)
        {
            foreach (string u in GoruntuUzantilari) UzantiSil(kayit, u);
            foreach (string u in WordUzantilari) UzantiSil(kayit, u);
            kayit.AnahtarSil(ProgIdAnahtari());
            kayit.AnahtarSil(UygulamaAnahtari());
        }
        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int olay, int bayrak, IntPtr a, IntPtr b);
        /// <summary>
        /// Notifies the shell through SHChangeNotify after registry edits; any exception is
        /// swallowed so callers carry on.
        /// </summary>
        internal static void KabugaBildir()
        {
            try { SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero); }
            catch (Exception) { }
        }
    }
    /// <summary>
    /// Mutable state of one tab. Kimlik is its key, Sabit marks it pinned, and Gorulmedi marks a
    /// tab added in the background and not yet viewed. SonBakis is a SekmeHesap counter value used
    /// to pick eviction victims. The view fields are stored here for the caller and are not read by
    /// SekmeHesap.
    /// </summary>
    internal sealed class Sekme
    {
        public string Kimlik;
        public bool Sabit;
        public bool Gorulmedi;
        public long SonBakis;
        public bool GorunumVar;
        public int Zoom;
        public int Kip;
        public int KaydirmaX;
        public int KaydirmaY;
    }
    /// <summary>
    /// Keeps pinned tabs as a prefix of sekmeler: new tabs are appended unpinned, Sabitle inserts
    /// at the boundary, and Tasi clamps moves to the tab's own group. Ac and Gelen keep the count
    /// at or below Sinir by evicting the least recently viewed tab that is neither pinned nor
    /// active. Degisti fires synchronously and only after a visible change.
    /// </summary>
    internal sealed class SekmeHesap
    {
        public const int Sinir = 10;
        public const string EskiKapandiMetni = "En eski sekme kapandı (10 sekme sınırı)";
        public const string DoluMetni = "10 sekme dolu. Önce bir sekmeyi kapatın.";
        public static readonly SekmeHesap Depo = new SekmeHesap();
        private readonly List<Sekme> sekmeler = new List<Sekme>();
        /// <summary>
        /// Every id ever opened or received; nothing here removes from it, so Bilinir stays true
        /// after a tab closes.
        /// </summary>
        private readonly HashSet<string> bilinen = new HashSet<string>(StringComparer.Ordinal);
        private string etkin;
        /// <summary>
        /// Monotonic counter; a larger SonBakis means viewed more recently.
        /// </summary>
        private long sayac;
        public event EventHandler Degisti;
        public ReadOnlyCollection<Sekme> Liste { get { return sekmeler.AsReadOnly(); } }
        public int Sayi { get { return sekmeler.Count; } }
        public string Etkin { get { return etkin; } }
        public int SabitSayisi
        {
            get { int n = 0; foreach (Sekme s in sekmeler) if (s.Sabit) n++; return n; }
        }
        public Sekme Bul(string kimlik)
        {
            int i = Yer(kimlik);
            return i < 0 ? null : sekmeler[i];
        }
        public int Yer(string kimlik)
        {
            if (kimlik == null) return -1;
            for (int i = 0; i < sekmeler.Count; i++)
                if (sekmeler[i].Kimlik == kimlik) return i;
            return -1;
        }
        public bool Bilinir(string kimlik)
        {
            return kimlik != null && bilinen.Contains(kimlik);
        }
        /// <summary>
        /// An existing tab is activated and returns Vardi, notifying only if the active tab changed
        /// or the tab was unseen. Otherwise YerAc may evict one tab. On Dolu nothing is added; on
        /// Eklendi or EskiKapandi the new tab is appended and made active, and that result goes to
        /// Ileti.
        /// </summary>
        public SekmeSonucu Ac(string kimlik)
        {
            if (string.IsNullOrEmpty(kimlik)) return SekmeSonucu.Yok;
            bilinen.Add(kimlik);
            Sekme s = Bul(kimlik);
            if (s != null)
            {
                bool degisti = etkin != kimlik || s.Gorulmedi;
                Etkinlestir(s);
                if (degisti) Bildir();
                return SekmeSonucu.Vardi;
            }
            SekmeSonucu sonuc = YerAc();
            if (sonuc == SekmeSonucu.Dolu) return sonuc;
            s = new Sekme();
            s.Kimlik = kimlik;
            sekmeler.Add(s);
            Etkinlestir(s);
            Bildir();
            return sonuc;
        }
        /// <summary>
        /// Adds a tab in the background, marked unseen. It gets a fresh SonBakis so eviction treats
        /// it as just touched. It becomes active only when no tab is active; an existing tab
        /// returns Vardi with no change or notification.
        /// </summary>
        public SekmeSonucu Gelen(string kimlik)
        {
            if (string.IsNullOrEmpty(kimlik)) return SekmeSonucu.Yok;
            bilinen.Add(kimlik);
            if (Bul(kimlik) != null) return SekmeSonucu.Vardi;
            SekmeSonucu sonuc = YerAc();
            if (sonuc == SekmeSonucu.Dolu) return sonuc;
            Sekme s = new Sekme();
            s.Kimlik = kimlik;
            s.Gorulmedi = true;
            s.SonBakis = ++sayac;
            sekmeler.Add(s);
            if (etkin == null) etkin = kimlik;
            Bildir();
            return sonuc;
        }
        public void Gor(string kimlik)
        {
            Sekme s = Bul(kimlik);
            if (s == null || !s.Gorulmedi) return;
            s.Gorulmedi = false;
            Bildir();
        }
        public bool Kapat(string kimlik)
        {
            int i = Yer(kimlik);
            if (i < 0) return false;
            Cikar(i);
            Bildir();
            return true;
        }
        public void DigerleriniKapat(string kimlik)
        {
            Sekme asil = Bul(kimlik);
            if (asil == null) return;
            int onceki = sekmeler.Count;
            // Pinned tabs survive, and the kept tabs keep their order.
            sekmeler.RemoveAll(delegate(Sekme s) { return s != asil && !s.Sabit; });
            bool degisti = sekmeler.Count != onceki || etkin != kimlik;
            Etkinlestir(asil);
            if (degisti) Bildir();
        }
        /// <summary>
        /// Walks from the end towards asil so each RemoveAt shifts no index still to be visited,
        /// and asil itself stays valid. If the active tab was removed, asil becomes active.
        /// </summary>
        public void SagdakileriKapat(string kimlik)
        {
            int asil = Yer(kimlik);
            if (asil < 0) return;
            int onceki = sekmeler.Count;
            for (int i = sekmeler.Count - 1; i > asil; i--)
            {
                if (!sekmeler[i].Sabit)
                    sekmeler.RemoveAt(i);
            }
            if (sekmeler.Count == onceki) return;
            if (Yer(etkin) < 0) Etkinlestir(sekmeler[asil]);
            Bildir();
        }
        /// <summary>
        /// Gives the same answer as whether DigerleriniKapat would remove anything, e.g. for
        /// enabling a menu item.
        /// </summary>
        public bool DigerleriKapanir(string kimlik)
        {
            if (Yer(kimlik) < 0) return false;
            foreach (Sekme s in sekmeler)
                if (s.Kimlik != kimlik && !s.Sabit) return true;
            return false;
        }
        public bool SagdakilerKapanir(string kimlik)
        {
            int asil = Yer(kimlik);
            if (asil < 0) return false;
            for (int i = asil + 1; i < sekmeler.Count; i++)
                if (!sekmeler[i].Sabit) return true;
            return false;
        }
        /// <summary>
        /// Removes every tab whose id fails varMi, going backwards so indices stay valid. Cikar
        /// moves the active tab as needed, and one notification covers the whole batch.
        /// </summary>
        public int Ayikla(Predicate<string> varMi)
        {
            int sayi = 0;
            for (int i = sekmeler.Count - 1; i >= 0; i--)
            {
                if (!varMi(sekmeler[i].Kimlik))
                {
                    Cikar(i);
                    sayi++;
                }
            }
            if (sayi > 0) Bildir();
            return sayi;
        }
        /// <summary>
        /// Removes the tab before counting, then inserts it at SabitSayisi. Pinning lands it at the
        /// end of the pinned block, and unpinning lands it first among the unpinned. With pinned
        /// A,B and unpinned C,D: pinning D gives A,B,D,C, and unpinning A gives B,A,C,D.
        /// </summary>
        public void Sabitle(string kimlik, bool sabit)
        {
            Sekme s = Bul(kimlik);
            if (s == null || s.Sabit == sabit) return;
            sekmeler.Remove(s);
            s.Sabit = sabit;
            sekmeler.Insert(SabitSayisi, s);
            Bildir();
        }
        /// <summary>
        /// Clamps the target to the tab's own group: with 2 pinned of 5 tabs, moving the unpinned
        /// tab at 4 to 0 lands it at 2. ust is computed before removal, but inserting at index
        /// Count-1 after removal is still the valid end position.
        /// </summary>
        public bool Tasi(int eski, int yeni)
        {
            if (eski < 0 || eski >= sekmeler.Count) return false;
            Sekme s = sekmeler[eski];
            int sabitSon = SabitSayisi;
            int alt = s.Sabit ? 0 : sabitSon;
            int ust = s.Sabit ? sabitSon - 1 : sekmeler.Count - 1;
            yeni = Math.Max(alt, Math.Min(ust, yeni));
            if (yeni == eski) return false;
            sekmeler.RemoveAt(eski);
            sekmeler.Insert(yeni, s);
            Bildir();
            return true;
        }
        public string Sonraki()
        {
            return Gec(1);
        }
        public string Onceki()
        {
            return Gec(-1);
        }
        /// <summary>
        /// Ctrl+1 to Ctrl+8 pick that position and Ctrl+9 always picks the last tab. With 5 tabs,
        /// n=9 selects index 4 and n=7 returns null.
        /// </summary>
        public string Sira(int n)
        {
            int say = sekmeler.Count;
            if (n < 1 || n > 9 || say == 0) return null;
            int i = n == 9 ? say - 1 : n - 1;
            if (i >= say) return null;
            Sekme s = sekmeler[i];
            bool degisti = etkin != s.Kimlik || s.Gorulmedi;
            Etkinlestir(s);
            if (degisti) Bildir();
            return s.Kimlik;
        }
        public static string Ileti(SekmeSonucu s)
        {
            if (s == SekmeSonucu.EskiKapandi) return EskiKapandiMetni;
            if (s == SekmeSonucu.Dolu) return DoluMetni;
            return null;
        }
        /// <summary>
        /// Mirrors Sira: with 12 tabs, index 11 shows Ctrl+9 and index 9 shows nothing; with 3
        /// tabs, index 2 shows Ctrl+3 because the i &lt; 8 test comes first.
        /// </summary>
        public static string Kisayol(int i, int n)
        {
            if (i < 0 || i >= n) return "";
            if (i < 8) return "Ctrl+" + (i + 1).ToString(CultureInfo.InvariantCulture);
            return i == n - 1 ? "Ctrl+9" : "";
        }
        /// <summary>
        /// E.g. ("a", "PDF", 3, true, false, "Ctrl+2") gives "a · PDF · 3 sayfa · henüz bakılmadı ·
        /// Ctrl+2".
        /// </summary>
        public static string Ipucu(string ad, string tur, int sayfa, bool gorulmedi, bool sabit, string kisayol)
        {
            string metin = ad + " · " + tur + " · " + sayfa.ToString(CultureInfo.InvariantCulture) + " sayfa";
            if (gorulmedi) metin += " · henüz bakılmadı";
            if (sabit) metin += " · sabitli";
            if (!string.IsNullOrEmpty(kisayol)) metin += " · " + kisayol;
            return metin;
        }
        /// <summary>
        /// Does not raise Degisti; each caller decides whether anything visible changed.
        /// </summary>
        private void Etkinlestir(Sekme s)
        {
            etkin = s.Kimlik;
            s.SonBakis = ++sayac;
            s.Gorulmedi = false;
        }
        /// <summary>
        /// Wraps in both directions: from index 0 with yon -1 and 4 tabs, ((0-1)%4+4)%4 = 3. A null
        /// or missing active tab starts from index 0. With fewer than two tabs it returns null.
        /// </summary>
        private string Gec(int yon)
        {
            int say = sekmeler.Count;
            if (say < 2) return null;
            int i = Math.Max(0, Yer(etkin));
            Sekme s = sekmeler[((i + yon) % say + say) % say];
            Etkinlestir(s);
            Bildir();
            return s.Kimlik;
        }
        /// <summary>
        /// Removes the victim without notifying; the caller notifies once after adding the new tab.
        /// Dolu means every tab is pinned or active.
        /// </summary>
        private SekmeSonucu YerAc()
        {
            if (sekmeler.Count < Sinir) return SekmeSonucu.Eklendi;
            Sekme aday = null;
            foreach (Sekme s in sekmeler)
            {
                if (s.Sabit || s.Kimlik == etkin) continue;
                if (aday == null || s.SonBakis < aday.SonBakis) aday = s;
            }
            if (aday == null) return SekmeSonucu.Dolu;
            sekmeler.Remove(aday);
            return SekmeSonucu.EskiKapandi;
        }
        /// <summary>
        /// When the active tab is removed, the tab that slid into its index becomes active, or the
        /// new last tab if it was at the end. Removing index 2 of 3 activates index 1, and an empty
        /// list leaves etkin null.
        /// </summary>
        private void Cikar(int i)
        {
            Sekme s = sekmeler[i];
            sekmeler.RemoveAt(i);
            if (s.Kimlik != etkin) return;
            etkin = null;
            if (sekmeler.Count > 0)
                Etkinlestir(sekmeler[Math.Min(i, sekmeler.Count - 1)]);
        }
        /// <summary>
        /// Copies the handler to a local before the null check, so a subscriber removed between the
        /// check and the call cannot cause a null invocation.
        /// </summary>
        private void Bildir()
        {
            EventHandler g = Degisti;
            if (g != null) g(this, EventArgs.Empty);
        }
    }
}
