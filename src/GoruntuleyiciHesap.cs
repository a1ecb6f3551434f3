/*
 * Turns a zoom percentage into page pixel sizes at 96 dpi and from these builds the rectangle of
 * each page in one or two columns. Hit tests, current page, nearest page and cursor-anchored zoom
 * all use that same rectangle array in content coordinates, that is, a viewport point plus the
 * scroll offset. Fit-to-page and fit-to-width invert the size formula, and scroll clamping relies
 * on the total content size. The thumbnail helpers work on a fixed vertical strip with a 256-pixel
 * step and turn clicks and drags into sorted, duplicate-free page lists and reorder permutations.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace SeldeTor {
  // Sayfa görüntüleyicinin saf hesapları: yakınlaştırma/milimetre oranı, sayfa yerleşimi, tıklanan sayfa, imleç altını sabit tutma,
  // sayfaya/genişliğe sığdırma, küçük resim şeridi. 96 dpi. Arayüz thread'ine bağlı değildir.
  static class GoruntuleyiciHesap {
    public const float A4G = 210f, A4Y = 297f;
    public const int Ust = 22, Alt = 22, Aralik = 22, Yan = 22, CiftAralik = 12;
    public const int ZoomEnAz = 25, ZoomEnCok = 400, ZoomAdimi = 10;
    /// <summary>
    /// About 3.7795 pixels per millimetre, so at zoom 100 a page is round(793.70) = 794 by
    /// round(1122.52) = 1123 pixels.
    /// </summary>
    public const double PxMm = 96d / 25.4;
    /// <summary>
    /// A 160-wide thumbnail has height 226, close to 160 × 297 / 210 = 226.3, and the 256 step
    /// leaves 30 pixels between thumbnails.
    /// </summary>
    public const int SeritG = 240, KucukG = 160, KucukY = 226, KucukUst = 12, KucukAdim = 256;
    public const int KenarBolge = 28, KenarSure = 60, KenarAdimEnAz = 4, KenarAdimEnCok = 40;
    public const int DisariPay = 16;

    public static int ZoomSinirla(int z) { return Math.Max(ZoomEnAz, Math.Min(ZoomEnCok, z)); }
    public static int SayfaGenisligi(int zoom) { return (int)Math.Round(A4G * zoom / 100.0 * PxMm); }
    public static int SayfaYuksekligi(int zoom) { return (int)Math.Round(A4Y * zoom / 100.0 * PxMm); }

    // İki sayfa modunda satırlara iki sütun dizilir: çift indis sol, tek indis sağ.
    public static int SatirSayisi(int n, bool ikili) { if (n <= 0) return 0; return ikili ? (n + 1) / 2 : n; }
    public static int SatirGenisligi(int zoom, bool ikili) {
      int w = SayfaGenisligi(zoom);
      return ikili ? 2 * w + CiftAralik : w;
    }
    // Her sayfanın dikdörtgeni (indis 0'dan). İkili modda satır başına iki sayfa, aksi halde tek sütun.
    public static Rectangle[] SayfaDikdortgenleri(int n, int zoom, int alanGenisligi) { return SayfaDikdortgenleri(n, zoom, alanGenisligi, false); }
    public static Rectangle[] SayfaDikdortgenleri(int n, int zoom, int alanGenisligi, bool ikili) {
      if (n < 0) n = 0;
      int w = SayfaGenisligi(zoom), h = SayfaYuksekligi(zoom);
      // Rows are centred in the area but never closer than Yan to the left edge. Example: area
      // 1000, zoom 100, one column gives (1000 - 794) / 2 = 103.
      int sol = Math.Max(Yan, (alanGenisligi - SatirGenisligi(zoom, ikili)) / 2);
      Rectangle[] d = new Rectangle[n];
      for (int i = 0; i < n; i++) {
        int satir = ikili ? i / 2 : i, sutun = ikili ? i % 2 : 0;
        d[i] = new Rectangle(sol + sutun * (w + CiftAralik), Ust + satir * (h + Aralik), w, h);
      }
      return d;
    }

    public static int ToplamYukseklik(int n, int zoom) { return ToplamYukseklik(n, zoom, false); }
    public static int ToplamYukseklik(int n, int zoom, bool ikili) {
      int satir = SatirSayisi(n, ikili);
      if (satir <= 0) return 0;
      // Example: three pages at zoom 100 give 22 + 3 × 1123 + 2 × 22 + 22 = 3457 in one column, or
      // 2312 as two rows in two-page mode.
      return Ust + satir * SayfaYuksekligi(zoom) + (satir - 1) * Aralik + Alt;
    }
    public static int ToplamGenislik(int zoom) { return ToplamGenislik(zoom, false); }
    public static int ToplamGenislik(int zoom, bool ikili) { return SatirGenisligi(zoom, ikili) + 2 * Yan; }

    public static int SayfayaSigdir(int alanG, int alanY) { return SayfayaSigdir(alanG, alanY, false); }
    public static int SayfayaSigdir(int alanG, int alanY, bool ikili) {
      // The smaller of the width-fit and height-fit zooms wins. Example: a 1000 × 800 area in one
      // column gives 956 × 100 / 793.7 ≈ 120.4 and 756 × 100 / 1122.5 ≈ 67.3, so the result is 67.
      double zw = GenislikZoomu(alanG, ikili), zh = ((alanY - Ust - Alt) * 100.0) / (A4Y * PxMm);
      // The tiny epsilon keeps a value that is an integer except for rounding error from being
      // floored one step too low.
      return ZoomSinirla((int)Math.Floor(Math.Min(zw, zh) + 1e-9));
    }
    public static int GenisligeSigdir(int alanG) { return GenisligeSigdir(alanG, false); }
    public static int GenisligeSigdir(int alanG, bool ikili) { return ZoomSinirla((int)Math.Floor(GenislikZoomu(alanG, ikili) + 1e-9)); }
    static double GenislikZoomu(int alanG, bool ikili) {
      return ikili ? ((alanG - 2 * Yan - CiftAralik) * 100.0) / (2 * A4G * PxMm) : ((alanG - 2 * Yan) * 100.0) / (A4G * PxMm);
    }

    public static int GecerliSayfa(Rectangle[] d, int kaydirmaY, int alanY) {
      if (d == null || d.Length == 0) return -1;
      // The reference line is a third of the way down the viewport; the last page whose top is at
      // or above it wins, or 0 if no page qualifies.
      int imlec = kaydirmaY + alanY / 3;
      int y = 0;
      // A page whose top equals its predecessor's is skipped, so in two-page mode the left page of
      // a row is reported.
      for (int i = 0; i < d.Length; i++) if (d[i].Top <= imlec) { if (i == 0 || d[i].Top != d[i - 1].Top) y = i; }
      return y;
    }

    public static int NoktaSayfada(Rectangle[] d, Point nokta, Point kaydirma, out PointF mm) {
      mm = PointF.Empty;
      if (d == null) return -1;
      int x = nokta.X + kaydirma.X, y = nokta.Y + kaydirma.Y;
      for (int i = 0; i < d.Length; i++) {
        if (d[i].Contains(x, y)) { mm = PxdenMm(d[i], x, y); return i; }
      }
      return -1;
    }
    public static PointF PxdenMm(Rectangle sayfa, double x, double y) {
      if (sayfa.Width <= 0 || sayfa.Height <= 0) return PointF.Empty;
      // Linear scale into A4 millimetres. Example: a point 397 pixels from the left edge of a
      // 794-pixel page maps to 105 mm.
      return new PointF((float)((x - sayfa.X) * A4G / sayfa.Width), (float)((y - sayfa.Y) * A4Y / sayfa.Height));
    }

    // İstemci noktası → sayfa ölçüsü: istemci koordinatı + kaydırma = alan içi koordinat (NoktaSayfada'nın başlangıcı).
    public static PointF IstemcidenMm(Rectangle[] d, int s, Point alanKokeni, Point istemci, Point kaydirma) {
      if (d == null || s < 0 || s >= d.Length) return PointF.Empty;
      // Nothing checks containment, so a point off the page yields millimetres below 0 or beyond
      // 210 × 297.
      return PxdenMm(d[s], istemci.X - alanKokeni.X + kaydirma.X, istemci.Y - alanKokeni.Y + kaydirma.Y);
    }

    // İstemci noktası hangi sayfada? Alan dışına taşan nokta sayılmaz.
    public static int IstemcidekiSayfa(Rectangle[] d, Rectangle alan, Point istemci, Point kaydirma, out PointF mm) {
      mm = PointF.Empty;
      if (!alan.Contains(istemci)) return -1;
      return NoktaSayfada(d, new Point(istemci.X - alan.X, istemci.Y - alan.Y), kaydirma, out mm);
    }

    // Sayfa dışındaki nokta en yakın sayfaya atfedilir; sınır sayfa aralığının ortasıdır.
    public static int EnYakinSayfa(Rectangle[] d, int y) {
      if (d == null || d.Length == 0) return -1;
      // The boundary lies 11 pixels below a page's bottom, so at zoom 100 any y below 1156 gives
      // page 0. Points above the first page map to 0 and anything past the last boundary maps to
      // the last page.
      for (int i = 0; i < d.Length - 1; i++) if (y < d[i].Bottom + Aralik / 2) return i;
      return d.Length - 1;
    }
    public static int EnYakinSayfa(Rectangle[] d, int x, int y) {
      int satir = EnYakinSayfa(d, y);
      if (satir < 0) return -1;
      int en = satir; long enKisa = long.MaxValue;
      // Within that row the page with the smallest horizontal distance wins, with 0 when x is
      // inside. Right is exclusive, hence the + 1, and on a tie the left page is kept.
      for (int i = 0; i < d.Length; i++) if (d[i].Top == d[satir].Top) {
        long dx = x < d[i].Left ? d[i].Left - x : (x >= d[i].Right ? x - d[i].Right + 1 : 0);
        if (dx < enKisa) { enKisa = dx; en = i; }
      }
      return en;
    }
    public static int SayfaUstKaydirma(Rectangle[] d, int i) {
      if (d == null || d.Length == 0) return 0;
      // An out-of-range index is clamped; the result scrolls that page's top to Ust pixels below
      // the viewport top.
      i = Math.Max(0, Math.Min(d.Length - 1, i));
      return d[i].Top - Ust;
    }

    public static int KomsuSayfa(int gecerli, int n, bool ikili, int yon) {
      if (n <= 0 || yon == 0) return -1;
      int i = Math.Max(0, Math.Min(n - 1, gecerli));
      int dz = yon > 0 ? 1 : -1;
      // In two-page mode the step is a whole row and lands on the left page of the neighbouring
      // row. Example: current 5, forward, gives 6 if n is at least 7, otherwise -1.
      int hedef = ikili ? ((i / 2) + dz) * 2 : i + dz;
      return hedef >= 0 && hedef < n ? hedef : -1;
    }

    public static int ZoomAdim(int z, int yon) {
      z = ZoomSinirla(z);
      // Snaps to the next multiple of 10: 95 goes up to 100 or down to 90, and 100 goes to 110 or
      // 90. Going down from 25 gives 20, which is clamped back to 25, and a zero direction returns
      // the clamped zoom.
      return ZoomSinirla(
        (yon <= 0) ? ((yon >= 0) ? z : ((z + ZoomAdimi - 1) / ZoomAdimi - 1) * ZoomAdimi) : (z / ZoomAdimi + 1) * ZoomAdimi);
    }

    public static Point KaydirmaSinirla(Point k, int n, int zoom, int alanG, int alanY) { return KaydirmaSinirla(k, n, zoom, alanG, alanY, false); }
    public static Point KaydirmaSinirla(Point k, int n, int zoom, int alanG, int alanY, bool ikili) {
      // Each axis is clamped to 0..content minus viewport; with no pages there is no horizontal
      // scroll.
      int mx = n > 0 ? Math.Max(0, ToplamGenislik(zoom, ikili) - alanG) : 0;
      int my = Math.Max(0, ToplamYukseklik(n, zoom, ikili) - alanY);
      return new Point(Math.Max(0, Math.Min(mx, k.X)), Math.Max(0, Math.Min(my, k.Y)));
    }

    // Yakınlaştırırken imleç altındaki sayfa noktasını sabit tutar.
    public static Point ImlecAltiKaydirma(int n, int z0, int z1, int alanG, int alanY, Point imlec, Point kaydirma) { return ImlecAltiKaydirma(n, z0, z1, alanG, alanY, imlec, kaydirma, false); }
    public static Point ImlecAltiKaydirma(int n, int z0, int z1, int alanG, int alanY, Point imlec, Point kaydirma, bool ikili) {
      if (n <= 0) return Point.Empty;
      Rectangle[] d0 = SayfaDikdortgenleri(n, z0, alanG, ikili), d1 = SayfaDikdortgenleri(n, z1, alanG, ikili);
      int x = imlec.X + kaydirma.X, y = imlec.Y + kaydirma.Y;
      // The nearest page is used, so a cursor sitting in a gap still anchors to a page.
      int s = EnYakinSayfa(d0, x, y);
      PointF mm = PxdenMm(d0[s], x, y);
      // The same millimetre point is placed on that page at the new zoom; subtracting the cursor
      // gives the scroll that keeps it under the cursor.
      double nx = d1[s].X + mm.X * d1[s].Width / A4G, ny = d1[s].Y + mm.Y * d1[s].Height / A4Y;
      Point k = new Point((int)Math.Round(nx - imlec.X), (int)Math.Round(ny - imlec.Y));
      return KaydirmaSinirla(k, n, z1, alanG, alanY, ikili);
    }

    // Cetvel: çentik ve sayı aralığı ölçeğe göre seyreltilir.
    public static double MmPx(int zoom) { return zoom / 100.0 * PxMm; }
    /// <summary>
    /// Zoom 100 (3.78 px/mm) gives 1 mm ticks with labels every 10 mm, zoom 50 (1.89) gives 5 and
    /// 20, and zoom 25 (0.945) gives 10 and 50.
    /// </summary>
    public static int CetvelCentik(double mmPx) { return mmPx >= 3 ? 1 : (5 * mmPx >= 8 ? 5 : 10); }
    public static int CetvelSayiAraligi(double mmPx) { return mmPx * 10 >= 22 ? 10 : (mmPx * 20 >= 22 ? 20 : 50); }

    // Küçük resim şeridi dikdörtgenleri; genişlik 160 piksel, ortalı.
    public static Rectangle KucukDikdortgen(int i, int genislik) {
      return new Rectangle(Math.Max(0, (genislik - KucukG) / 2), KucukUst + i * KucukAdim, KucukG, KucukY);
    }
    public static int KucukToplamYukseklik(int n) { return n > 0 ? KucukUst + n * KucukAdim : 0; }
    // Küçük resim isabeti: çevresinde 4 piksel pay, altta etiket payı.
    public static int KucukIsabet(int x, int y, int n, int genislik) {
      if (n <= 0 || y < KucukUst - 4) return -1;
      // The row is found from a top edge 4 pixels above KucukUst. Example: y = 300 gives row 1,
      // whose hit box spans 264..515.
      int i = (y - (KucukUst - 4)) / KucukAdim;
      if (i >= n) return -1;
      System.Drawing.Rectangle r = KucukDikdortgen(i, genislik);

      return new System.Drawing.Rectangle(r.X - 4, r.Y - 4, r.Width + 8, r.Height + 4 + 22).Contains(x, y) ? i : -1;
    }

    // Sürükle-bırak yuvası: küçük resmin ortasına göre en yakın ara yer; sonuç 0..n aralığındadır.
    public static int BirakmaYeri(int y, int n) {
      if (n <= 0) return 0;
      // A thumbnail's midpoint lies at 125 + 256 × i, and the slot rises by one each time y passes
      // a midpoint. Example: y = 100 gives 0 and y = 200 gives 1.
      int yer = (int)Math.Floor((y - KucukUst - KucukY / 2.0) / KucukAdim) + 1;
      return Math.Max(0, Math.Min(n, yer));
    }
    // Bırakma çizgisinin Y konumu.
    public static int BirakmaCizgisiY(int yer) { return KucukUst + yer * KucukAdim - 6; }
    // Sayfa `eski` yerden `yer`'e taşınınca aldığı yeni sıra.
    public static int BirakmaSirasi(int eski, int yer, int n) {
      if (n <= 0 || eski < 0 || eski >= n || yer < 0 || yer > n) return -1;
      // Taking the page out first shifts later slots down by one. Example: moving page 2 to slot 5
      // gives 4 and to slot 1 gives 1, while slots 2 and 3 both leave it at 2.
      return yer <= eski ? yer : yer - 1;
    }

    // Kenara yaklaşınca kaydırma adımı: kenar bölgesinde KenarAdimEnAz ile KenarAdimEnCok arasında doğrusal artar;
    // üst kenarda negatif, alt kenarda pozitif, bölge dışında 0.
    public static int SeritKenarAdimi(int y, int yukseklik) {
      if (yukseklik <= 0) return 0;
      // The zone is 28 pixels deep, or half the height if that is smaller, and at least 1.
      int yarim = Math.Max(1, Math.Min(KenarBolge, yukseklik / 2));
      int yon, gidilenKenar;
      if (y < yarim) { yon = -1; gidilenKenar = y; }
      else if (y >= yukseklik - yarim) { yon = 1; gidilenKenar = yukseklik - 1 - y; }
      else return 0;
      // Depth runs from 1 at the inner edge of the zone to yarim at the outer edge, and a point
      // beyond the edge counts as outermost. Example: height 400, y = 14 gives depth 14 and step
      // -(4 + 36 × 13 / 27) = -21, while y = 0 gives -40.
      int gidilen = yarim - Math.Max(0, gidilenKenar);
      // A one-pixel zone would divide by zero below, so it gets the full step.
      if (yarim == 1) return yon * KenarAdimEnCok;
      return yon * (KenarAdimEnAz + (KenarAdimEnCok - KenarAdimEnAz) * (gidilen - 1) / (yarim - 1));
    }

    public static List<int> SecimDuzelt(IEnumerable<int> sayfalar, int n) {
      List<int> sonuc = new List<int>();
      if (sayfalar == null || n <= 0) return sonuc;
      // Example: {3, 1, 3, 9} with n = 5 gives {1, 3}.
      foreach (int s in sayfalar) if (s >= 0 && s < n) sonuc.Add(s);
      sonuc.Sort();
      for (int i = sonuc.Count - 1; i > 0; i--) if (sonuc[i] == sonuc[i - 1]) sonuc.RemoveAt(i);
      return sonuc;
    }
    public static List<int> AralikSec(int capa, int son) {
      List<int> sonuc = new List<int>();
      int min = Math.Min(capa, son), max = Math.Max(capa, son);
      for (int i = min; i <= max; i++) sonuc.Add(i);
      return sonuc;
    }

    // Küçücük seçimi: salt tıkla tek sayfa; CTRL aç/kapa; shift capayla uçları arası. CTRL+shift mevcut seçimi tutar, üstüne aralığı ekler (Explorer).
    public static List<int> TikSecimi(IList<int> secim, int capa, int tiklanan, bool ctrl, bool shift) {
      List<int> r = new List<int>();
      if (shift) {
        if (ctrl && secim != null) r.AddRange(secim);
        // Without an anchor the range is just the clicked page, and shift without ctrl discards
        // the earlier selection.
        r.AddRange(AralikSec(capa < 0 ? tiklanan : capa, tiklanan));
      } else if (ctrl) {
        if (secim != null) r.AddRange(secim);
        // RemoveAll also clears any duplicates carried in from the old selection.
        if (r.Contains(tiklanan)) r.RemoveAll((delegate (int x) { return x == tiklanan; }));
        else r.Add(tiklanan);
      } else r.Add(tiklanan);
      // With int.MaxValue as the bound, this only drops negatives, sorts and removes duplicates.
      return SecimDuzelt(r, int.MaxValue);
    }

    public static int[] BlokTasi(int n, IList<int> secili, int yer) {
      if (n <= 0) return new int[0];
      List<int> secim = SecimDuzelt(secili, n);
      List<int> kalan = new List<int>();
      bool[] secimli = new bool[n];
      foreach (int i in secim) secimli[i] = true;
      for (int i = 0; i < n; i++) if (!secimli[i]) kalan.Add(i);
      int once = 0;
      // Counts the unselected pages whose original index is below the drop slot; they stay in
      // front of the block.
      foreach (int i in kalan) if (i < yer) once++;
      // The result lists original indices in their new order. Example: n = 5, selection {1, 3},
      // slot 5 gives [0, 2, 4, 1, 3], and slot 0 gives [1, 3, 0, 2, 4].
      int[] sonuc = new int[n];
      int k = 0;
      for (int i = 0; i < once; i++) sonuc[k++] = kalan[i];
      foreach (int i in secim) sonuc[k++] = i;
      for (int i = once; i < kalan.Count; i++) sonuc[k++] = kalan[i];
      return sonuc;
    }

    // Blok taşındıktan sonra seçili sayfaların yeni yerleri.
    public static List<int> BlokYeniYerleri(int n, IList<int> secili, int yer) {
      int[] gr = BlokTasi(n, secili, yer);
      List<int> secim = SecimDuzelt(secili, n);
      List<int> r = new List<int>();
      // Collects the new positions that hold a selected page; for selection {1, 3} dropped at slot
      // 5 this gives [3, 4].
      for (int i = 0; i < gr.Length; i++) if (secim.BinarySearch(gr[i]) >= 0) r.Add(i);
      return r;
    }

    // Nokta, her yönde pay kadar genişletilmiş alanın dışında mı?
    public static bool SeritDisinda(Point p, Size boyut, int pay) {
      // Right and bottom edges are exclusive, as in Rectangle, so a point counts as outside only
      // when it lies at least pay pixels past an edge.
      return p.X < -pay || p.Y < -pay || p.X >= boyut.Width + pay || p.Y >= boyut.Height + pay;
    }
  }
}
