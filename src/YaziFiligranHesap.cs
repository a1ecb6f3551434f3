/*
 * Handles geometry and list edits for text overlays on an A4 print page, all measured in
 * millimetres. Olcu sizes a box from the displayed text, and Kutu and Kistir keep that box on the
 * page. Isabet and Surukle turn pointer positions into a hit index and a new position, with the
 * px/mm helpers converting between preview and page. Ekle and Kaldir edit a BaskiAyari's text
 * list, matching entries by trimmed text and stamp flag through SayfadaIndeks. Kopya builds
 * independent copies, so SablonHatasi can validate without altering the caller's settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SeldeTor
{
    // Filigran ve baskı yazılarının tek hesabı: yazı kutularının mm ölçüsü, sayfadaki yeri,
    // fareyle isabet ve sürükleme, ekleme ve kaldırma.
    internal static class YaziFiligranHesap
    {
        /// <summary>
        /// Starting positions used by IlkYer: stamps begin at DamgaX, DamgaY, and plain texts begin
        /// at YaziX, YaziY and step down by YaziAralik.
        /// </summary>
        public const double DamgaX = 118.0, DamgaY = 236.0;
        public const double YaziX = 120.0;
        public const double YaziY = 252.0;
        public const double YaziAralik = 10.0;   // art arda eklenen yazıların satır aralığı
        // Önizlemedeki etiketler: sayfaya konmuş öğenin başına tik, konmamış olana artı.
        public const string Arti = "+ ";
        public const string Tik = "✓ ";

        /// <summary>
        /// Turkish culture, so uppercasing a stamp turns i into İ rather than I.
        /// </summary>
        private static readonly CultureInfo Tr = new CultureInfo("tr-TR");

        /// <summary>
        /// Copies field by field into a new object. Texts are rebuilt through Yazi so edits to the
        /// copy never reach the source, and null entries are dropped. A null source gives a default
        /// instance.
        /// </summary>
        public static BaskiAyari Kopya(BaskiAyari a)
        {
            BaskiAyari b = new BaskiAyari();
            if (a == null) return b;
            b.Nusha = a.Nusha;
            b.DosyaAdi = a.DosyaAdi;
            if (a.Filigran != null)
            {
                b.Filigran.Acik = a.Filigran.Acik;
                b.Filigran.Yazi = a.Filigran.Yazi ?? "";
                b.Filigran.Saydam = a.Filigran.Saydam;
                b.Filigran.Aci = a.Filigran.Aci;
                b.Filigran.Boyut = a.Filigran.Boyut;
            }
            if (a.Yazilar != null)
                foreach (BaskiYazisi y in a.Yazilar)
                    if (y != null) b.Yazilar.Add(Yazi(y.Metin, y.Damga, y.X, y.Y));
            return b;
        }

        /// <summary>
        /// A null list gives an empty list; null items are skipped.
        /// </summary>
        public static List<HazirYazi> Kopya(List<HazirYazi> l)
        {
            List<HazirYazi> c = new List<HazirYazi>();
            if (l != null)
                foreach (HazirYazi h in l)
                    if (h != null) c.Add(new HazirYazi { Metin = h.Metin, Damga = h.Damga });
            return c;
        }

        public static BaskiYazisi Yazi(string metin, bool damga, double x, double y)
        {
            return new BaskiYazisi { Metin = metin, Damga = damga, X = x, Y = y };
        }

        private static string Tarihli(string metin, DateTime simdi)
        {
            // Trims the text and replaces every {tarih} marker with the given moment as two-digit
            // day, two-digit month and four-digit year joined by dots; null text becomes empty.
            return (metin ?? "").Trim().Replace("{tarih}", simdi.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture));
        }

        // Damga yazıları büyük harfle basılır.
        public static string GorunenMetin(string metin, bool damga, DateTime simdi)
        {
            string t = Tarihli(metin, simdi);
            return damga ? t.ToUpper(Tr) : t;
        }

        public static string CipMetni(HazirYazi h, bool sayfada, DateTime simdi)
        {
            // Chip labels use the dated text without uppercasing, even for stamps.
            return (sayfada ? Tik : Arti) + (h == null ? "" : Tarihli(h.Metin, simdi));
        }

        // Yazı kutusunun mm cinsinden genişliği ve yüksekliği.
        public static void Olcu(BaskiYazisi y, DateTime simdi, out double w, out double h)
        {
            // Fixed font size plus padding: the height is 1.3 × 6.72 + 1.26 ≈ 10.0 for every text,
            // and only the width depends on content. A null entry measures as an empty plain text.
            double fs = 6.72;
            w = BaskiCizim.Genislik(GorunenMetin(y == null ? "" : y.Metin, y != null && y.Damga, simdi), fs) + 3.78;
            h = 1.3 * fs + 1.26;
        }

        // Önizlemedeki kutu (sol üst, genişlik, yükseklik, mm); A4 sayfanın içine sıkıştırılır.
        public static void Kutu(BaskiYazisi y, DateTime simdi, out double x, out double ust, out double w, out double h)
        {
            Olcu(y, simdi, out w, out h);
            // Each axis is clamped to [0, page size - box size]; a box wider than the page is
            // pinned at 0.
            x = Kistir(y == null ? 0.0 : y.X, Baski.SayfaGenisligi - w);
            ust = Kistir(y == null ? 0.0 : y.Y, Baski.SayfaYuksekligi - h);
        }

        public static double Kistir(double v, double enCok)
        {
            // NaN becomes 0 and a negative limit is raised to 0, so the result always lies in [0,
            // max(enCok, 0)].
            if (double.IsNaN(v)) v = 0.0;
            if (enCok < 0.0) enCok = 0.0;
            if (v < 0.0) return 0.0;
            return v > enCok ? enCok : v;
        }

        // Noktadaki en üstteki yazının sırası; yoksa -1.
        public static int Isabet(List<BaskiYazisi> liste, double xMm, double yMm, DateTime simdi)
        {
            if (liste == null) return -1;
            // Scans from the end so the latest entry, drawn last, wins where boxes overlap; blank
            // texts cannot be hit, and the box edges count as inside.
            for (int i = liste.Count - 1; i >= 0; i--)
            {
                BaskiYazisi y = liste[i];
                if (y != null && y.Metin != null && y.Metin.Trim().Length != 0)
                {
                    double x, ust, w, h;
                    Kutu(y, simdi, out x, out ust, out w, out h);
                    if (xMm >= x && xMm <= x + w && yMm >= ust && yMm <= ust + h) return i;
                }
            }
            return -1;
        }

        public static void Surukle(double basX, double basY, double dxMm, double dyMm, double w, double h, out double x, out double y)
        {
            // The new position is the drag start plus the mm offset, rounded to 0.1 mm and kept
            // inside the page for the given box size.
            x = Yuvarla(basX + dxMm, Baski.SayfaGenisligi - w);
            y = Yuvarla(basY + dyMm, Baski.SayfaYuksekligi - h);
        }

        // Bir ondalığa yuvarlar; üst sınır da aşağı doğru bir ondalığa indirilir.
        private static double Yuvarla(double v, double enCok)
        {
            // The limit is floored to one decimal with a tiny epsilon, so a limit stored just
            // under an exact tenth is not pushed a tenth lower. A limit of 190.04 becomes 190.0,
            // and a value that rounds to 190.1 is clamped to it.
            double sinir = Math.Max(0.0, Math.Floor(enCok * 10.0 + 1e-9) / 10.0);
            return Kistir(Math.Round(v, 1, MidpointRounding.AwayFromZero), sinir);
        }

        public static double Olcek(double sayfaGenislikPx) { return sayfaGenislikPx / Baski.SayfaGenisligi; }

        public static double PxdenMm(double px, double solPx, double olcek)
        {
            // A non-positive scale returns 0 instead of dividing.
            return olcek > 0.0 ? (px - solPx) / olcek : 0.0;
        }

        public static double MmdenPx(double mm, double solPx, double olcek) { return solPx + mm * olcek; }

        // A4 oranını koruyarak alana sığdırır.
        public static void SayfaSigdir(int alanW, int alanH, out int w, out int h)
        {
            // The scale is the smaller pixels-per-mm ratio: an 800×600 area gives min(3.81, 2.02)
            // = 2.02 and a 424×600 page.
            double olcek = Math.Max(0.0, Math.Min(alanW / 210.0, alanH / 297.0));
            w = Math.Min(alanW, (int)Math.Round(210.0 * olcek));
            h = Math.Min(alanH, (int)Math.Round(297.0 * olcek));
        }

        // Yeni yazının ilk yeri; yazılar sırayla alt alta, damgalar sağ altta.
        public static void IlkYer(bool damga, int sira, out double x, out double y)
        {
            if (damga) { x = DamgaX; y = DamgaY; return; }
            x = YaziX;
            // A negative slot counts as 0; slot 2 places a plain text at 252 + 20 = 272.
            y = YaziY + YaziAralik * Math.Max(0, sira);
        }

        // Aynı metin ve türdeki yazının sayfadaki sırası; yoksa -1.
        public static int SayfadaIndeks(BaskiAyari a, HazirYazi h)
        {
            if (a == null || a.Yazilar == null || h == null) return -1;
            // Matching needs the same stamp flag and ordinal equality after trimming, so texts
            // differing only in case are distinct; the first match is returned.
            string metin = (h.Metin ?? "").Trim();
            for (int i = 0; i < a.Yazilar.Count; i++)
            {
                BaskiYazisi y = a.Yazilar[i];
                if (y != null && y.Damga == h.Damga
                    && string.Equals((y.Metin ?? "").Trim(), metin, StringComparison.Ordinal))
                    return i;
            }
            return -1;
        }

        // Aynı metin zaten sayfadaysa elle verilmiş yeri kaybolmasın diye dokunulmaz.
        // Damgalar üst üste binmesin diye her biri bir öncekinin üstüne konur.
        public static bool Ekle(BaskiAyari a, HazirYazi h, DateTime simdi)
        {
            if (a == null || h == null || !YeniYaziGecerli(h.Metin)) return false;
            if (a.Yazilar == null) a.Yazilar = new List<BaskiYazisi>();
            // A text already present counts as success and is not moved; this is checked before
            // capacity, so it also succeeds on a full list.
            if (SayfadaIndeks(a, h) >= 0) return true;
            if (a.Yazilar.Count >= Baski.EnCokYazi) return false;
            // Only plain texts advance the vertical slot, so stamps never push later texts down.
            int sira = 0;
            foreach (BaskiYazisi y in a.Yazilar)
                if (y != null && !y.Damga) sira++;
            double x, yy;
            IlkYer(h.Damga, sira, out x, out yy);
            double w, h2;
            BaskiYazisi yeni = Yazi(Baski.PhpTrim(h.Metin), h.Damga, 0.0, 0.0);
            Olcu(yeni, simdi, out w, out h2);
            if (h.Damga)
            {
                int alt = 0;
                foreach (BaskiYazisi o in a.Yazilar)
                    if (o != null && o.Damga) alt++;
                // With two stamps already present and a height near 10, the new stamp starts about
                // 2 × 14 = 28 mm higher.
                yy -= alt * (h2 + 4.0);
            }
            // The stored position is rounded to 0.1 mm and kept on the page using the measured
            // size.
            yeni.X = Yuvarla(x, Baski.SayfaGenisligi - w);
            yeni.Y = Yuvarla(yy, Baski.SayfaYuksekligi - h2);
            a.Yazilar.Add(yeni);
            return true;
        }

        // Aynı metin ve türdeki bütün kayıtlar atılır.
        public static int Kaldir(BaskiAyari a, HazirYazi h)
        {
            int n = 0;
            // Searches again after each removal because indices shift; null settings or a null
            // text find nothing and return 0.
            for (int i = SayfadaIndeks(a, h); i >= 0; i = SayfadaIndeks(a, h))
            {
                a.Yazilar.RemoveAt(i);
                n++;
            }
            return n;
        }

        // 1..60 kod noktası, denetim karakteri yok.
        public static bool YeniYaziGecerli(string metin)
        {
            if (metin == null) return false;
            string t = Baski.PhpTrim(metin);
            // Length is counted in code points after trimming, as Baski.KodNoktasi reports them.
            int k = Baski.KodNoktasi(t);
            return k >= 1 && k <= Baski.YaziUzunlugu && !Baski.DenetimKarakteriVar(t);
        }

        public static string Ornek(string sablon, string adSoyad, string liste, DateTime zaman)
        {
            return "Örnek: " + Baski.DosyaAdi(sablon, adSoyad, liste, zaman) + ".pdf";
        }

        // Nüsha, dosya adı şablonu ve filigran seçimi uygulanmış bir kopya üzerinde doğrulama.
        public static string SablonHatasi(BaskiAyari b, int nusha, string sablon, bool filigranAcik)
        {
            // Works on a copy, so the caller's settings stay unchanged; the result is whatever
            // Baski.Dogrula returns for that copy.
            BaskiAyari a = Kopya(b);
            a.Nusha = nusha;
            a.DosyaAdi = Baski.PhpTrim(sablon ?? "");
            a.Filigran.Acik = filigranAcik;
            return Baski.Dogrula(a);
        }

        // 1..99
        public static int NushaSinirla(int n) { return Math.Max(1, Math.Min(Baski.EnCokNusha, n)); }

        // 5'in katına yuvarlanır, 10..80 aralığında kalır.
        public static int SaydamAdim(int v)
        {
            // Rounds to the nearest multiple of 5, e.g. 12 to 10 and 13 to 15, then clamps to the
            // Baski limits.
            int a = (int)Math.Round(v / 5.0, MidpointRounding.AwayFromZero) * 5;
            return Math.Max(Baski.SaydamEnAz, Math.Min(Baski.SaydamEnCok, a));
        }
    }
}
