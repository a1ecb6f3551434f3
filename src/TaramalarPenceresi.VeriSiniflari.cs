/*
 * Defines the scans window's private data holders, a flat menu colour table, shared static lookup
 * tables and the thin event handlers that forward to command methods. The holders cover pending
 * requests, per-page OCR results, crop requests, undo and redo snapshots, text-page sessions, PDF
 * import jobs, in-place crop state and batch jobs. The batch PDF path starts in TopluPdfYaz, which
 * picks the save target on the calling thread and copies the job's prints and layers. A worker
 * task then builds and writes the merged PDF. The result goes back through Don, whose callbacks
 * report it and release the job with TopluBirak.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SeldeTor {
internal sealed partial class TaramalarPenceresi : Form {
    private static readonly Color MsMavi = Color.FromArgb(47, 128, 237);
    /// <summary>
    /// MsTutX and MsTutY are read together by index. They give the eight neighbours of a cell,
    /// starting top-left and going clockwise in screen coordinates where y grows downward: (-1,-1),
    /// (0,-1), (1,-1), (1,0), (1,1), (0,1), (-1,1), (-1,0).
    /// </summary>
    private static readonly int[] MsTutX = { -1, 0, 1, 1, 1, 0, -1, -1 };
    private static readonly int[] MsTutY = { -1, -1, -1, 0, 1, 1, 1, 0 };
    /// <summary>
    /// Static, so every window instance shares this one cache. It is a list of pairs rather than a
    /// dictionary, so lookups scan it and nothing in its type stops the same page being added
    /// twice.
    /// </summary>
    private static readonly List<KeyValuePair<TaramaSayfasi, Bitmap>> okumaOnbellegi = new List<KeyValuePair<TaramaSayfasi, Bitmap>>();
    internal static readonly string[] TurSirasi = { "kimlik", "belge", "dosya", "metin", "coklu" };
    private static readonly string[] FiltreKodlari = { "otomatik", "orijinal", "gri", "siyah-beyaz", "fotokopi" };
    /// <summary>
    /// A CR LF pair built from characters, used as the line break in text this window produces.
    /// </summary>
    private static readonly string Sl = new string(new [] { '\r', '\n' });
    /// <summary>
    /// Computed once, when the type is first initialised, not each time a window opens.
    /// </summary>
    private static readonly DateTime ProgramBasi = ProgramBasiniBul();

    private sealed class CekBekleme {
        public string Istek;
        public string Klasor;
        public string Ad;
        public string Metin;
        public Color Renk;
        public bool Acildi;
        public bool KapaliGoruldu;
        public long ListeId;
        public string Tur;
        public bool Arka;
        public object Boyut;
    }

    /// <summary>
    /// Gives the border, the plain fill and both gradient ends of a selected item the same colour,
    /// so the highlight draws flat. The image margin also uses the card background, so no separate
    /// strip shows beside menu items.
    /// </summary>
    private sealed class MenuRenkleri : ProfessionalColorTable {
        private static Color Secili { get { return Tasarim.MENUSECILI; } }
        public override Color ToolStripDropDownBackground { get { return Tasarim.CARD; } }
        public override Color MenuBorder { get { return Tasarim.AYRAC; } }
        public override Color MenuItemBorder { get { return Secili; } }
        public override Color MenuItemSelected { get { return Secili; } }
        public override Color MenuItemSelectedGradientBegin { get { return Secili; } }
        public override Color MenuItemSelectedGradientEnd { get { return Secili; } }
        public override Color ImageMarginGradientBegin { get { return Tasarim.CARD; } }
        public override Color ImageMarginGradientMiddle { get { return Tasarim.CARD; } }
        public override Color ImageMarginGradientEnd { get { return Tasarim.CARD; } }
        public override Color SeparatorDark { get { return Tasarim.AYRAC; } }
        public override Color SeparatorLight { get { return Tasarim.CARD; } }
    }

    private sealed class OkunanParca {
        public int Sayfa;
        public int Genislik, Yukseklik;
        public List<OcrSatiri> Satirlar = new List<OcrSatiri>();
        public List<OcrParagrafi> Paragraflar = new List<OcrParagrafi>();
        /// <summary>
        /// Starts as an empty string, not null, so callers can append or measure it without a null
        /// check.
        /// </summary>
        public string Metin = "";
    }

    private sealed class KirpikIstegi {
        public TaramaSayfasi Sayfa;
        public Rectangle Alan;
        public int G, Y, Donus;
        public double PayX, PayY;
        public Bitmap Kirpik;
    }

    private sealed class OkumaKirpigi {
        public Bitmap Resim;
        public RectangleF Tutulan;
    }

    private sealed class KayitHedefi {
        public string Klasor, Ad, Uzanti;
        /// <summary>
        /// CreateDirectory returns without error when the folder already exists, so this is safe to
        /// call every time a path is needed. The unique-name step then avoids overwriting an
        /// existing file.
        /// </summary>
        public string Yol() {
            Directory.CreateDirectory(Klasor);
            return Baski.BenzersizYol(Klasor, Ad, Uzanti);
        }
    }

    private sealed class Donusum {
        public string Kaynak;
        public bool Word;
        public string Kimlik;
        public bool Basladi;
        public DateTime KayitZamani;
    }

    private sealed class DuzAnlik {
        public List<YerlesimKutusu> Kutular;
        public int SayfaSayisi;
        public List<BaskiYazisi> Yazilar;
        public Sablon Ozel;
        public bool SablonVar; public long SablonId;
        public SigdirSonuc Yerlesim;
        public string SablonAdi;
        public List<SigdirOge> Ogeler;
        public HashSet<int> Cikarilan;
        public string Ad;
        public KopyaBaskisi Baski;
        public string Filtre;
        public int Koyuluk;
        public bool Temizle;
        public bool Filigran;
        public BaskiFiligran FiligranAyar;

        public List<TaramaOgesi> Ogeleri;
        public string Tur;
        public string IcerikImza;
    }

    /// <summary>
    /// Geri and Ileri hold DuzAnlik snapshots for stepping back and forward; SimdiAd sits beside
    /// them as the current name.
    /// </summary>
    private sealed class KayitGecmisi {
        public List<DuzAnlik> Geri;
        public List<DuzAnlik> Ileri;
        public string SimdiAd;
    }

    private sealed class MdSayfa {
        public MetinSayfasi Sayfa;
        public Bitmap Gorsel;
        public int G, Y;
        public SayfaOkumasi Okuma;
        public bool Okunuyor;
        public string Hata;
        public string Anahtar;
        public int Yon;
        public List<MetinAlani> Alanlar = new List<MetinAlani>();
        /// <summary>
        /// These dictionaries are readonly, so their references stay fixed for the page's lifetime,
        /// though their contents can still change.
        /// </summary>
        public readonly Dictionary<string, string> DuzA = new Dictionary<string, string>();
        public readonly Dictionary<string, string> DuzM = new Dictionary<string, string>();
        public readonly Dictionary<string, Dictionary<string, object>> Hazir = new Dictionary<string, Dictionary<string, object>>();
        public readonly Dictionary<string, MdKelimeler> Kelimeler = new Dictionary<string, MdKelimeler>();
    }

    private sealed class MdKelimeler {
        public RectangleF Kutu;
        public string Tur, Sira;
        public bool Hazir;
        public SayfaOkumasi Okuma;
        public List<OcrParagrafi> Paragraflar;
        public List<object> Json;
    }

    private sealed class MdOturum {
        public int No;
        public string Klasor;
        public List<MdSayfa> Sayfalar;
        public Dictionary<string, MetinKayitSayfasi> Eski;
        public bool Kirli;
        public int YazimNo;
        public int Yazilan;
    }

    private sealed class PdfIsi {
        public string Ad;
        public long Bayt;
        public bool Yeni;
        public HazirListeOgesi Oneri;
        public TaramaKaydi Kayit;
        public bool PencereAcildi;
        public bool Bitti;
        public List<byte[]> Sayfalar;
        public string Hata, Uyari;
        public PdfSecim Secim;
    }

    private sealed class PdfSecim {
        public string Ad, Tur, Yer;
        public object Boyut;
        public bool Arka, ArkaPdf, ListeyeEkle;
        public byte[] ArkaVeri;
        public long ListeId;
    }

    private sealed class OgeTurleri {
        public readonly List<string> Turler = new List<string>();
        public readonly List<int> Yuzler = new List<int>();
    }

    private sealed class YerindeKirpma {
        public YerlesimKutusu Kutu;
        public string Klasor;
        public int I = -1;
        public int Oge, SayfaNo, Donus;
        public float Px = 1;
        public string Arac;
        public Bitmap Foto;
        public float FotoOlcek;
        public Size Boy;
        public double[] T, Ti;
        public PointF C;
        public double W, H, A;
        public PointF[] F;
        public bool Degisti;

        public string Is;
        public PointF BasMm;
        public Point EkranSon;
        /// <summary>
        /// C0, W0, H0, A0 and F0 have the same types as C, W, H, A and F above.
        /// </summary>
        public PointF C0;
        public double W0, H0, A0;
        public PointF[] F0;

        public float Ox, Oy;
        public YuzenSerit Serit;
    }

    private sealed class TopluIs {
        public bool Pdf;
        public readonly List<TaramaKaydi> Kayitlar = new List<TaramaKaydi>();
        public readonly List<TaramaKaydi> Hazirlanan = new List<TaramaKaydi>();
        public readonly List<KopyaBaskisi> Baskilar = new List<KopyaBaskisi>();
        public readonly List<BaskiKatmani> Katmanlar = new List<BaskiKatmani>();
        public int Sira, Basilan, Atlanan, Sayfa;
        public string Yazici;
        public bool YaziciSecildi;
        public string GorunenKimlik, GorunenFiltre;
        public int GorunenKoyuluk;
        public BaskiAyari GorunenBaski;
    }

    private void DisSaat_Tick(object sender, EventArgs e) {
        DisSaatTik();
    }

    private void Pencere_Kapandi(object sender, FormClosedEventArgs e) {
        // The timer is stopped before it is disposed, once the form has closed.
        disSaat.Stop(); disSaat.Dispose();
    }

    private void TopluPdfYaz(TopluIs t) {
        KayitHedefi hedef;
        try {
            // The target name comes from the first prepared record. An empty Hazirlanan throws
            // here, and the catch below then releases the job and reports the error.
            hedef = KayitYolu(t.Hazirlanan[0], "pdf");
            // Adds the record count to the name, so three records give " (3 kayıt)".
            hedef.Ad += " (" + t.Hazirlanan.Count.ToString(CultureInfo.InvariantCulture) + " kayıt)";
        } catch (Exception e) {
            TopluBirak(t);
            Durum("PDF kaydedilemedi: " + KisaNeden(e), Tasarim.ER);
            Bildir("PDF kaydedilemedi", KisaNeden(e), null, true);
            // Restores the buttons and asks for preparation again so the window is usable after
            // the failure.
            Dugmeler(); HazirlikIste(); return;
        }
        // The configured resolution is normalised before use; the same dpi is later passed to
        // SinirNotu.
        int dpi = PdfCozunurluk.Duzelt(ayarlar.PdfCozunurluk);
        // The worker gets its own copies of the print and layer lists, because TopluBirak clears
        // the job's lists, possibly while the task is still running.
        List<KopyaBaskisi> baskilar = new List<KopyaBaskisi>(t.Baskilar);
        List<BaskiKatmani> katmanlar = new List<BaskiKatmani>(t.Katmanlar);
        Task.Run(() => {
            Exception hata = null; string yol = null; long bayt = 0; int sinir = 0;
            try {
                // sinir comes back from building the PDF and is used only in the note appended to
                // the success message.
                byte[] bytes = KopyaCikti.BirlesikPdf(baskilar, katmanlar, dpi, PdfIlerleme, out sinir);
                // The path is resolved only after the PDF bytes exist, so a failed build creates
                // no folder or file.
                yol = hedef.Yol();
                File.WriteAllBytes(yol, bytes);
                bayt = bytes.LongLength;
            } catch (Exception e) { hata = e; }
            // Don receives two callbacks. The first reports the result; the second only releases
            // the job.
            Don(delegate {
                List<TaramaKaydi> h = new List<TaramaKaydi>(t.Hazirlanan);
                TopluBirak(t);
                // The job is released before this check, so a closed window still gets its prints
                // disposed but shows nothing.
                if (kapandi) return;
                // With two skipped records the note is " · 2" followed by AtlananMetni; with none
                // it is empty.
                string not = t.Atlanan > 0 ? " · " + t.Atlanan.ToString(CultureInfo.InvariantCulture) + AtlananMetni : "";
                if (hata == null) {
                    // Each prepared record has its status updated with false and 0 once the file
                    // is written.
                    foreach (TaramaKaydi k in h) DurumuIsle(k, false, 0);
                    string ayn = h.Count.ToString(CultureInfo.InvariantCulture) + " kayıt · " + t.Sayfa.ToString(CultureInfo.InvariantCulture)
                        + " sayfa · " + PdfCozunurluk.Boyut(bayt) + PdfCozunurluk.SinirNotu(dpi, sinir);
                    string m = "PDF kaydedildi: " + KisaYol(yol) + " · " + ayn + not;
                    // A partial success, with some records skipped, uses the warning colour
                    // instead of the success colour.
                    Durum(m, t.Atlanan > 0 ? Tasarim.WA : Tasarim.OK);
                    Bildir("PDF kaydedildi", Path.GetFileName(yol) + " · " + ayn + not, yol, false);
                    KaydedinceAcIste(yol);
                } else {
                    Durum("PDF kaydedilemedi: " + KisaNeden(hata), Tasarim.ER);
                    Bildir("PDF kaydedilemedi", KisaNeden(hata), null, true);
                }
                Dugmeler(); HazirlikIste(); }, delegate { TopluBirak(t); });
        });
    }

    private void TopluBirak(TopluIs t) {
        // Each print is disposed before the lists are cleared, so none keeps its resources.
        foreach (KopyaBaskisi b in t.Baskilar) b.Dispose();
        t.Baskilar.Clear(); t.Katmanlar.Clear();
        // The shared field is cleared only if it still points to this job, but the busy and
        // printing flags are always reset.
        if (topluIs == t) topluIs = null;
        isVar = false; yazdiriliyor = false;
    }

    private BaskiAyari KayitBaskisi(TaramaKaydi k, TopluIs t) {
        // For the record currently shown, the visible settings object itself is returned, not a
        // copy.
        if (k.Kimlik == t.GorunenKimlik && t.GorunenBaski != null) return t.GorunenBaski;
        BaskiAyari s = ListeBaskisi(k);
        BaskiAyari b = new BaskiAyari();
        // The copy count is clamped to between 1 and Baski.EnCokNusha, so 0 becomes 1 and anything
        // above the limit becomes the limit.
        b.DosyaAdi = s.DosyaAdi; b.Nusha = Math.Max(1, Math.Min(Baski.EnCokNusha, s.Nusha)); b.Filigran = FiligranKopya(s.Filigran);
        List<BaskiYazisi> y;
        kayitYazilari.TryGetValue(k.Kimlik, out y);
        // Per-record texts win over the list's texts, with an empty list as the last fallback. A
        // new list is always made, so the result never shares a list with its source.
        b.Yazilar = new List<BaskiYazisi>(y ?? s.Yazilar ?? new List<BaskiYazisi>());
        return b;
    }

    private void UstYerlesimOlayi(object sender, EventArgs e) {
        UstYerlesim();
    }

    private void YazdirOlayi(object sender, EventArgs e) {
        YazdirKomutu();
    }

    private void PdfOlayi(object sender, EventArgs e) {
        PdfKomutu();
    }

    private void YaziciAyariOlayi(object sender, EventArgs e) {
        YaziciAyari();
    }

    private void SolSutun_Paint(object o, PaintEventArgs pe) {
        SutunAyraci(pe.Graphics, solSutun.ClientSize.Width - 1, solSutun.ClientSize.Height);
    }

    private void Suzgecler_Degisti(object sender, EventArgs e) {
        suzgec = suzgecler.Secili;
        // Refills the list while keeping the selected record by its Kimlik, or with no selection
        // if none was selected.
        ListeyiDoldur(liste.SeciliKayit != null ? liste.SeciliKayit.Kimlik : null);
    }

    private void Liste_SecimDegisti(object sender, EventArgs e) {
        SecimDegisti();
    }

    private void DugmelerOlayi(object sender, EventArgs e) {
        Dugmeler();
    }

    private void Goruntuleyici_SayfaDegisti(object sender, EventArgs e) {
        // A negative current page is stored as 0.
        yuzSira = Math.Max(0, goruntuleyici.GecerliSayfa);
    }

    private void AlanSecOlayi(object sender, EventArgs e) {
        AlanSecAc();
    }

    private void SagSutun_Paint(object o, PaintEventArgs pe) {
        // The left column draws its separator at its right edge, while the right column draws it
        // at x = 0.
        SutunAyraci(pe.Graphics, 0, sagSutun.ClientSize.Height);
    }

    private void SagKap_TemaOlayi(object sender, EventArgs e) {
        BelgeGoruntuleyici.KoyuTema(sagKap);
    }

    private void Sag_Paint(object o, PaintEventArgs pe) {
        // Draws one horizontal separator at each stored y, inset by SagKenar from both sides of
        // the panel.
        using (Pen p = new Pen(Tasarim.AYRAC))
            foreach (int y in ayraclar) pe.Graphics.DrawLine(p, SagKenar, y, sag.ClientSize.Width - SagKenar, y);
    }

    private void SagYerlesimOlayi(object sender, EventArgs e) {
        SagYerlesim();
    }

    private void YazdirDugmesi_Click(object sender, EventArgs e) {
        YazdirKomutu();
    }

    private void PdfDugmesi_Click(object sender, EventArgs e) {
        PdfKomutu();
    }

    private void MetinPdfDugmesi_Click(object sender, EventArgs e) {
        // The PDF text button passes false and the Word button passes true to the same save
        // method.
        MetinKaydet(false);
    }

    private void WordDugmesi_Click(object sender, EventArgs e) {
        MetinKaydet(true);
    }

    private void AlanSecDugmesi_Click(object sender, EventArgs e) {
        AlanSecAc();
    }

    private void SutunGenislikleriOlayi(object sender, EventArgs e) {
        SutunGenislikleri();
    }
}
}
