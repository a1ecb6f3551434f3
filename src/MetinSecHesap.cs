/*
 * Converts a selection on an A4-size page (millimetres, y pointing down) into pixel areas of a
 * placed, possibly rotated image, crops those areas with a margin, and moves crop boxes through
 * right-angle image rotations. GorselAlani maps each corner of the selected region through
 * GorselNoktasi and reports the nearest right angle from DoksaninKati. SozcukPuani scores single
 * words, YonPuani sums them over one orientation candidate, and EnIyi picks the best candidate.
 * The remaining classes are plain data holders. AbonelikBilgisi also derives banner text and a
 * warning level from its stage and day count.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SeldeTor
{
    /// <summary>
    /// Metin seçimi hesapları. Sayfa mm, aşağı Y.
    /// </summary>
    static class MetinSecHesap
    {
        /// <summary>
        /// Page width and height in millimetres; Kutu clamps selection coordinates to these limits.
        /// </summary>
        public const float SayfaG = 210f, SayfaY = 297f;

        /// <summary>
        /// Null becomes an empty string, and only spaces, CR and LF are stripped from the ends, so
        /// edge tabs survive.
        /// </summary>
        public static string MetinKirp(string s)
        {
            return (s ?? "").Trim(' ', '\r', '\n');
        }

        /// <summary>
        /// The two drag points may come in any order. For example, (250, 10) and (100, -5) give
        /// left 100, right 210 (clamped), top 0 (clamped) and bottom 10.
        /// </summary>
        public static RectangleF Kutu(PointF a, PointF b)
        {
            float x1 = Sinir(Math.Min(a.X, b.X), SayfaG), x2 = Sinir(Math.Max(a.X, b.X), SayfaG);
            float y1 = Sinir(Math.Min(a.Y, b.Y), SayfaY), y2 = Sinir(Math.Max(a.Y, b.Y), SayfaY);
            return RectangleF.FromLTRB(x1, y1, x2, y2);
        }

        static float Sinir(float v, float enCok)
        {
            return Math.Max(0f, Math.Min(enCok, v));
        }

        /// <summary>Açıya en yakın dik dönüş: 0/90/180/270.</summary>
        public static int DoksaninKati(double aci)
        {
            double n = YerlesimHesap.Normal(aci);
            // Adding 0.5 before flooring rounds to the nearest quarter turn, and % 4 folds a full
            // turn back to 0. For example, 46 gives 90, 44 gives 0, and 350 gives floor(4.39) = 4,
            // which becomes 0.
            int q = (int)Math.Floor(n / 90.0 + 0.5) % 4;
            return q * 90;
        }

        /// <summary>Döndürülmüş öğenin dik sınırı.</summary>
        public static RectangleF YerlesimSiniri(double x, double y, double w, double h, double aci)
        {
            double cos, sin;
            YerlesimHesap.Donus(aci, out cos, out sin);
            // These are the half-extents of the rotated box's upright bounds. For a 100×50 item,
            // with Donus giving cos 0 and sin 1, a = 25 and b = 50, so the bounds are 50×100
            // around the same centre.
            double a = Math.Abs(w / 2.0 * cos) + Math.Abs(h / 2.0 * sin);
            double b = Math.Abs(w / 2.0 * sin) + Math.Abs(h / 2.0 * cos);
            double cx = x + w / 2.0, cy = y + h / 2.0;
            return new RectangleF((float)(cx - a), (float)(cy - b), (float)(2 * a), (float)(2 * b));
        }

        /// <summary>Sayfa mm noktasını öğenin orantılı görüntüsü pikseline çevirir.</summary>
        public static PointF GorselNoktasi(double x, double y, double w, double h, double aci,
            int gw, int gh, PointF mm)
        {
            double cos, sin;
            YerlesimHesap.Donus(aci, out cos, out sin);
            // The point is taken relative to the item centre, and the next line applies the
            // inverse rotation to reach the item's unrotated frame.
            double ux = mm.X - (x + w / 2.0), uy = mm.Y - (y + h / 2.0);
            double rx = ux * cos + uy * sin, ry = -ux * sin + uy * cos;
            // The image is fitted inside the item box with its aspect ratio kept, so the smaller
            // mm-per-pixel ratio is the scale. A non-positive scale returns Empty.
            double sc = Math.Min(w / gw, h / gh);
            if (sc <= 0) return PointF.Empty;
            // This moves the origin from the centre to the image's top-left corner. For a 100×50
            // mm item showing a 1000×500 image, sc = 0.1, so the item centre maps to pixel (500,
            // 250).
            return new PointF((float)((rx + gw * sc / 2.0) / sc),
                              (float)((ry + gh * sc / 2.0) / sc));
        }

        /// <summary>Sayfadaki bölgenin öğe görselindeki piksel alanı; donus en yakın dik dönüştür.</summary>
        public static bool GorselAlani(double x, double y, double w, double h, double aci,
            int gw, int gh, RectangleF bolge, out Rectangle alan, out int donus)
        {
            alan = Rectangle.Empty;
            donus = DoksaninKati(aci);
            // donus is assigned before this check, so callers receive it even when false is
            // returned.
            if (w <= 0 || h <= 0 || gw <= 0 || gh <= 0 || bolge.Width <= 0 || bolge.Height <= 0)
                return false;
            var kose = new[]
            {
                new PointF(bolge.Left, bolge.Top), new PointF(bolge.Right, bolge.Top),
                new PointF(bolge.Right, bolge.Bottom), new PointF(bolge.Left, bolge.Bottom)
            };
            // Each corner is mapped separately because rotation can skew the region, and the pixel
            // area is the bounding box of the four mapped corners.
            float mnx = float.MaxValue, mny = float.MaxValue, mxx = float.MinValue, mxy = float.MinValue;
            foreach (PointF k in kose)
            {
                PointF g = GorselNoktasi(x, y, w, h, aci, gw, gh, k);
                mnx = Math.Min(mnx, g.X); mny = Math.Min(mny, g.Y);
                mxx = Math.Max(mxx, g.X); mxy = Math.Max(mxy, g.Y);
            }
            // The 0.001 tolerance stops floating error next to an integer from adding an extra
            // pixel row or column. Results are clamped to the image.
            int sol = Math.Max(0, (int)Math.Floor(mnx + 0.001f));
            int ust = Math.Max(0, (int)Math.Floor(mny + 0.001f));
            int sag = Math.Min(gw, (int)Math.Ceiling(mxx - 0.001f));
            int alt = Math.Min(gh, (int)Math.Ceiling(mxy - 0.001f));
            // Areas narrower or shorter than 2 pixels are rejected.
            if (sag - sol < 2 || alt - ust < 2) return false;
            alan = Rectangle.FromLTRB(sol, ust, sag, alt);
            return true;
        }

        /// <summary>Etiket tuvalinde denenecek yerleşim dönüşleri.</summary>
        public static int[] Donusler(string yon)
        {
            // "oto" and any unknown code try 0, 90 and 270; 180 is never tried.
            if (yon == "yatay") return new[] { 0 };
            if (yon == "yukari") return new[] { 90 };
            if (yon == "asagi") return new[] { 270 };
            return new[] { 0, 90, 270 };
        }

        /// <summary>Tek sözcük puanı: harf+rakam sayısı; ikiden azsa ya da sembol
        /// %20'yi aşarsa 0.</summary>
        public static int SozcukPuani(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            int harf = 0, sembol = 0;
            foreach (char c in s)
            {
                if (Char.IsLetterOrDigit(c)) harf++;
                else sembol++;
            }
            // sembol * 5 > total means symbols make up more than 20%. "AB-12" has 4 alphanumerics
            // and 1 symbol, and 5 > 5 is false, so it scores 4. "A-1" has 5 > 3, so it scores 0.
            if (harf < 2 || sembol * 5 > harf + sembol) return 0;
            return harf;
        }

        /// <summary>Bir yön adayının toplam sözcük puanı.</summary>
        public static int YonPuani(OcrSonucu o)
        {
            // A null result, a null line list, null lines, null word lists and null words all
            // count as zero.
            if (o == null || o.Satirlar == null) return 0;
            int toplam = 0;
            foreach (OcrSatiri s in o.Satirlar)
                if (s != null && s.Kelimeler != null)
                    foreach (OcrKelimesi k in s.Kelimeler)
                        if (k != null) toplam += SozcukPuani(k.Metin);
            return toplam;
        }

        /// <summary>En yüksek puanlı adayı seç (eşitlikte ilk sıradaki).</summary>
        public static int EnIyi(int[] puanlar)
        {
            // The strict > keeps the earlier index on ties, and an empty array still returns 0.
            int n = 0;
            for (int i = 1; i < puanlar.Length; i++)
                if (puanlar[i] > puanlar[n]) n = i;
            return n;
        }

        /// <summary>Kutuyu güvenlik payıyla kırpar; tutulan, kutunun kırpık içindeki yeridir.</summary>
        public static bool PayliAlan(RectangleF kutu, int gw, int gh,
            out Rectangle kirpik, out RectangleF tutulan)
        {
            kirpik = Rectangle.Empty;
            tutulan = RectangleF.Empty;
            // The intersection only checks that the box overlaps the image by at least a pixel
            // each way; the crop itself is built from the unclipped box.
            RectangleF f = RectangleF.Intersect(kutu, new RectangleF(0, 0, gw, gh));
            if (gw <= 0 || gh <= 0 || f.Width < 1 || f.Height < 1) return false;
            // The margin is 2% of the longer side, with a floor of 16 pixels; a 2000-pixel side
            // gives 40.
            int pay = Math.Max(16, (int)Math.Round(0.02 * Math.Max(gw, gh)));
            int sol = Math.Max(0, (int)Math.Floor(kutu.Left) - pay);
            int ust = Math.Max(0, (int)Math.Floor(kutu.Top) - pay);
            int sag = Math.Min(gw, (int)Math.Ceiling(kutu.Right) + pay);
            int alt = Math.Min(gh, (int)Math.Ceiling(kutu.Bottom) + pay);
            if (sag - sol < 2 || alt - ust < 2) return false;
            kirpik = Rectangle.FromLTRB(sol, ust, sag, alt);
            // This is the box shifted into crop coordinates. If the box extends past the image, it
            // can extend past the crop too.
            tutulan = RectangleF.FromLTRB(kutu.Left - sol, kutu.Top - ust,
                                          kutu.Right - sol, kutu.Bottom - ust);
            return true;
        }

        /// <summary>Kutunun görselin dik dönüşü sonrası yeri.</summary>
        public static RectangleF DonmusKutu(RectangleF k, int gw, int gh, int derece)
        {
            // Negative angles are normalized first, so -90 is handled as 270.
            int d = ((derece % 360) + 360) % 360;
            // With y pointing down this is a clockwise turn, and the new width is gh. In a 400×300
            // image, box (0,0)-(10,10) becomes (290,0)-(300,10).
            if (d == 90)  return RectangleF.FromLTRB(gh - k.Bottom, k.Left, gh - k.Top, k.Right);
            if (d == 180) return RectangleF.FromLTRB(gw - k.Right, gh - k.Bottom, gw - k.Left, gh - k.Top);
            if (d == 270) return RectangleF.FromLTRB(k.Top, gw - k.Right, k.Bottom, gw - k.Left);
            // Any angle that is not a right angle leaves the box unchanged.
            return k;
        }

        /// <summary>Boş olmayan parçalar kırpılıp aralarına satır sonu konarak birleştirilir.</summary>
        public static string Birlestir(IList<string> parcalar)
        {
            var l = new List<string>();
            foreach (string p in parcalar)
            {
                string t = MetinKirp(p);
                // Pieces that are blank after a full Trim are dropped, but kept pieces keep the
                // edge tabs that MetinKirp leaves.
                if (t.Trim().Length > 0) l.Add(t);
            }
            return String.Join("\r\n", l.ToArray());
        }

        /// <summary>Yerleşim ekranı kodları/karşılıkları.</summary>
        public static readonly string[] YonKodlari = { "oto", "yatay", "yukari", "asagi" };
        /// <summary>
        /// Display names line up by index with YonKodlari, whose codes feed Donusler. SiraAdlari
        /// pairs with SiraKodlari the same way.
        /// </summary>
        public static readonly string[] YonAdlari = { "Otomatik", "Yatay", "Dikey ↑", "Dikey ↓" };
        public static readonly string[] SiraKodlari = { "oto", "satir", "sutun" };
        public static readonly string[] SiraAdlari = { "Otomatik", "Satır satır (tablo)", "Sütun sütun" };
    }
    public sealed class HesapBilgisi
    {
        public string Ad, Eposta, Firma;
        public bool Ana;
    }

    /// <summary>Hesabın bağlı cihazları.</summary>
    public sealed class CihazBilgisi
    {
        public int Id;
        public string Ad;
        public int? Renk;
        public string Tur;
    }

    /// <summary>Abonelik durumu.</summary>
    public sealed class AbonelikBilgisi
    {
        public string Tur, Asama, PaketAd;
        public DateTime? Bitis;
        /// <summary>
        /// When KalanGun is null, SeritMetni and CipDuzeyi decide from Asama alone.
        /// </summary>
        public int? KalanGun;
        public DateTime? EkSureBitis;
        public List<string> Moduller;

        /// <summary>Modül listesi yoksa ya da modül listedeyse true.</summary>
        public bool ModulVar(string modul)
        {
            // A null list means no restriction, so every module counts as present; an empty list
            // allows none.
            return Moduller == null || Moduller.Contains(modul);
        }
        public bool EkSurede { get { return Asama == "ek_sure"; } }
        public bool Kapali { get { return Asama == "kapali"; } }

        /// <summary>Şerit metni + kırmızı + ayrıntı; gösterilecek bir şey yoksa null.</summary>
        public string SeritMetni(bool anaKullanici, out bool kirmizi, out string ayrinti)
        {
            kirmizi = false;
            ayrinti = null;
            string a = Asama ?? "";
            bool ek = EkSurede;
            // A banner is due only outside the grace and closed stages, and then only when the
            // stage is "bitiyor" or 1 to 7 days remain.
            bool b = !ek && !Kapali && (a == "bitiyor"
                                        || (KalanGun.HasValue && KalanGun.Value <= 7 && KalanGun.Value > 0));
            string nasil = anaKullanici ? "Telefondan ya da panelden yenileyin."
                                        : "Aboneliği ana kullanıcı yönetir.";
            // The grace stage is checked first and is always shown in red.
            if (ek)
            {
                kirmizi = true;
                ayrinti = "Ek süre bitince barkod okuma durur. " + nasil;
                return "Aboneliğiniz bitti · ek süre";
            }
            if (!b) return null;
            ayrinti = nasil;
            // Without a day count, or with zero or fewer days, this point is reached only through
            // the "bitiyor" stage.
            if (!KalanGun.HasValue) return "Aboneliğiniz yakında bitiyor";
            if (KalanGun.Value <= 0) return "Aboneliğiniz bugün bitiyor";
            if (KalanGun.Value == 1) return "Aboneliğiniz yarın bitiyor";
            return "Aboneliğiniz " + KalanGun.Value + " gün sonra bitiyor";
        }

        /// <summary>Modüller dışındaki alanlar aynıysa true.</summary>
        public static bool Ayni(AbonelikBilgisi x, AbonelikBilgisi y)
        {
            // Two nulls are equal and one null is not. Because Moduller is left out, a change
            // limited to the module list compares as the same.
            if (x == null || y == null) return ReferenceEquals(x, y);
            return x.Tur == y.Tur && x.Asama == y.Asama && x.PaketAd == y.PaketAd
                && x.Bitis == y.Bitis && x.KalanGun == y.KalanGun
                && x.EkSureBitis == y.EkSureBitis;
        }

        /// <summary>Şerit düzeyi: 0 normal, 1 sarı, 2 kırmızı.</summary>
        public int CipDuzeyi()
        {
            if (EkSurede || Kapali) return 2;
            // Unlike the banner test, any day count of 7 or less, including zero or negative,
            // gives level 1. The closed stage gives level 2 even though SeritMetni returns null
            // for it.
            if (Asama == "bitiyor" || (KalanGun.HasValue && KalanGun.Value <= 7)) return 1;
            return 0;
        }
    }

    /// <summary>Okuma geçmişi satırı.</summary>
    public sealed class OkumaBilgisi
    {
        public string Tanim, Bicim;
        public DateTime Zaman;
        public string Sonuc, Not;
    }

    /// <summary>Duyurular.</summary>
    public sealed class DuyuruBilgisi
    {
        public long Id;
        public string Baslik, Metin, Tur;
        public DateTime? Tarih;
        public DateTime? Bitis;
    }
}
