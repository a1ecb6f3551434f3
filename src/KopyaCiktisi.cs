/*
 * Turns a saved scan folder into a printable copy: each marked page is rendered to a bitmap,
 * collected as SigdirOge items, laid out, and written as PDF pages. Oku packs the folder into one
 * buffer for TaramaDeposu.Coz, and Hazirla then fills a KopyaBaskisi with bitmaps, names, numbers
 * and the layout that the PDF methods read afterwards. Rendering goes through Isle, which reuses a
 * process-wide least-recently-used bitmap cache keyed by a SHA1 of the source file plus every
 * render parameter; belge pages may be pre-rendered in parallel and handed over under the same
 * key. Hazir does the pixel work: perspective or skew correction, optional margin, rotation,
 * filter and whitening around cards. The PDF side keeps a per-baskı JPEG cache keyed by image and
 * target pixel size, re-renders through Hazir for high DPI, and estimates file sizes from cached
 * JPEGs plus one sample encode.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace SeldeTor
{
    // kopyadan geçen belgeyi Sığdır akışına sokar: öbekler birer alan olarak
    // yerleştirilir, sonuç PDF olarak yazılır.
    internal static class KopyaCikti
    {
        /// <summary>
        /// Render resolution for every bitmap Isle produces; it is also part of the cache key, so
        /// all cached bitmaps share it. At 200 dpi one millimetre is about 7.87 pixels, so 85.6 mm
        /// becomes 674 pixels.
        /// </summary>
        public const int Dpi = 200;

        /// <summary>
        /// Margin in millimetres that SayfaPayi grants to skewed card and kimlik captures, so the
        /// rendered face carries a strip of surrounding photo that BeyazZemin can then whiten.
        /// </summary>
        internal const double KartPayiMm = 2.5;

        // İşlenen sayfanın görsel önbelleği: parametreler birebir aynıysa aynı görsel
        // yeniden işlenmeden kullanılır.
        private const long JpegKalite = 85L;
        /// <summary>
        /// Byte budget for the bitmap cache, counted as width × height × 4. OnbellegeKoy refuses
        /// any single image over a quarter of it (78,643,200 bytes, about 19.7 million pixels) and
        /// evicts older entries once the total passes it.
        /// </summary>
        private const long OnbellekEnCok = 300L * 1024 * 1024;
        /// <summary>
        /// Corner radius used by BeyazZemin for items whose size matches KimlikMi, and the minimum
        /// radius for its second pass over the inner corners.
        /// </summary>
        internal const double KimlikKoseYaricapiMm = 3.18;
        /// <summary>
        /// Band kept untouched outside the card edge when a refined edge was found; BeyazGecisMm is
        /// the fade from that band to full white, and BeyazKenarYedekMm is the wider band used when
        /// only the raw corners are known.
        /// </summary>
        internal const double BeyazKenarMm = 0.5;
        internal const double BeyazGecisMm = 0.3;
        internal const double BeyazKenarYedekMm = 1.5;

        /// <summary>
        /// Widens each measured background percentile range by this many levels on both sides
        /// before pixels are compared against it.
        /// </summary>
        internal const int ZeminPayi = 8;
        /// <summary>
        /// Pixels that fall outside the background range by less than this many levels are only
        /// partly whitened, linearly from 1 down to 0.
        /// </summary>
        internal const int ZeminYumusak = 12;

        /// <summary>
        /// With golge set, pixels farther than GolgeMm outside the edge may be up to GolgeKoyu
        /// levels darker than the measured background and still count as background.
        /// </summary>
        internal const double GolgeMm = 0.3;
        internal const int GolgeKoyu = 80;

        /// <summary>
        /// Pixel cap for the sample render in YuksekTahmin; larger samples are cut to their centre
        /// so that about this many pixels get encoded.
        /// </summary>
        private const long OlcuSiniri = 12000000L;
        /// <summary>
        /// Number of pages the last BelgeSayfalariniHazirla call rendered in parallel; reset to 0
        /// at the start of each call.
        /// </summary>
        internal static int SonParalelSayfa;
        /// <summary>
        /// Running total of Bayt over all cache entries; it is only changed while onbellekKilidi is
        /// held.
        /// </summary>
        private static long onbellekBayt;

        // ─── kayıtlı taramayı oku ───

        public static TaramaIcerigi Oku(string klasor)
        {
            // Builds one buffer for TaramaDeposu.Coz: a 4-byte big-endian length of the header
            // JSON, the JSON bytes, then every dosya-N.jpg appended back to back without
            // separators.
            if (klasor == null)
            {
                throw new ArgumentNullException("klasor");
            }
            string jsonYolu = Path.Combine(klasor, "baslik.json");
            if (!File.Exists(jsonYolu))
            {
                throw new IcerikHatasi("Kayıt bulunamadı ya da eksik.");
            }
            // The raw bytes are kept as they are, since they go into the buffer unchanged after
            // parsing.
            byte[] jsonVeri = File.ReadAllBytes(jsonYolu);
            long zaman;
            // -1 means the file count is unknown; the read loop then runs until the first missing
            // dosya file.
            int beklenen = -1;
            try
            {
                // The decoder throws on invalid UTF-8, and that failure reaches the general catch
                // and is reported as a header that is not JSON.
                string metin = new UTF8Encoding(false, true).GetString(jsonVeri);
                var sozluk = new JavaScriptSerializer().DeserializeObject(metin) as IDictionary<string, object>;
                object zamanDegeri;
                if (sozluk == null || !sozluk.TryGetValue("zaman", out zamanDegeri) || zamanDegeri == null)
                {
                    throw new IcerikHatasi("Zaman geçersiz.");
                }
                // A zaman value that cannot be converted to Int64 throws here and also ends up as
                // the generic header error.
                zaman = Convert.ToInt64(zamanDegeri, System.Globalization.CultureInfo.InvariantCulture);
                object dosyalar;
                // Only a collection-valued "dosyalar" sets the expected count; its elements are
                // counted but not read.
                if (sozluk.TryGetValue("dosyalar", out dosyalar) && dosyalar is System.Collections.ICollection)
                {
                    beklenen = ((System.Collections.ICollection)dosyalar).Count;
                }
            }
            catch (IcerikHatasi)
            {
                // Rethrown as is so the specific message survives instead of being replaced by the
                // generic one below.
                throw;
            }
            catch (Exception)
            {
                throw new IcerikHatasi("Başlık JSON değil.");
            }
            var akis = new MemoryStream();
            int n = jsonVeri.Length;
            // Length written most significant byte first; for a 300-byte header the bytes are 0,
            // 0, 1, 44.
            akis.WriteByte((byte)(n >> 24));
            akis.WriteByte((byte)(n >> 16));
            akis.WriteByte((byte)(n >> 8));
            akis.WriteByte((byte)n);
            akis.Write(jsonVeri, 0, n);
            // With beklenen 3 it reads dosya-0 to dosya-2, and it stops at the first missing file
            // in either mode without raising an error.
            for (int i = 0; beklenen < 0 || i < beklenen; i++)
            {
                string yol = Path.Combine(klasor, "dosya-" + i.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".jpg");
                if (!File.Exists(yol))
                {
                    break;
                }
                byte[] veri = File.ReadAllBytes(yol);
                akis.Write(veri, 0, veri.Length);
            }
            return TaramaDeposu.Coz(akis.ToArray(), zaman);
        }

        // ─── tazele: yerleşimi kur, PDF sonucunu hazırla ───

        public static KopyaBaskisi Hazirla(TaramaIcerigi ic, SigdirDuzen duzen, string filtre)
        {
            // Runs without a template; the next overload looks up a HazirListe only when both a
            // template and content are given.
            return Hazirla(ic, duzen, filtre, null);
        }

        // Şablon verilirse düzen şablondan gelir; işaretli sayfalar şablonun
        // yuvalarına yerleştirilir.
        public static KopyaBaskisi Hazirla(TaramaIcerigi ic, SigdirDuzen duzen, string filtre, Sablon sablon)
        {
            return Hazirla(ic, duzen, filtre, sablon, sablon != null && ic != null ? HazirListeler.Bul(ic.ListeId) : null);
        }

        internal static KopyaBaskisi Hazirla(TaramaIcerigi ic, SigdirDuzen duzen, string filtre, Sablon sablon, HazirListe liste)
        {
            // Defaults: no per-item filters, nothing removed, brightness 0 and background cleaning
            // on.
            return Hazirla(ic, duzen, filtre, sablon, liste, null, null, 0, true);
        }

        // ogeFiltreleri: öğe başına renk düzeltmesi; anahtar öğe sırası
        // (önizlemenin öbek no'suyla eşleşir).
        // cikarilan: kaldırılan öğelerin sıralı numaraları; bunlar yerleşime girmez.
        // parlaklik: çekim geneline uygulanan aydınlatma.
        internal static KopyaBaskisi Hazirla(TaramaIcerigi ic, SigdirDuzen duzen, string filtre, Sablon sablon, HazirListe liste, IDictionary<int, string> ogeFiltreleri, ICollection<int> cikarilan, int parlaklik = 0, bool temizle = true)
        {
            if (ic == null)
            {
                throw new ArgumentNullException("ic");
            }
            // A null filtre falls back to the content's own filter, then to "orijinal".
            if (filtre == null)
            {
                // süzgecin geçerli değeri
                filtre = ic.Filtre ?? "orijinal";
            }
            // Şablon düzeni belirler.
            if (sablon != null)
            {
                duzen = sablon.Duzen;
            }
            // Order decides the layout: the template's duzen first, then kimlik or belge content
            // forces Siki even over a template, and Toplu applies only without one. Example:
            // template present and Tur "kimlik" gives Siki.
            if (ic.Tur == "kimlik" || ic.Tur == "belge")
            {
                duzen = SigdirDuzen.Siki;
            }
            if (ic.Toplu && sablon == null)
            {
                duzen = SigdirDuzen.Toplu;
            }
            // ZamanMs counts milliseconds since the Unix epoch in UTC; it is shown in local time
            // with a fixed invariant pattern.
            DateTime yerel = Epok.AddMilliseconds(ic.ZamanMs).ToLocalTime();
            string baslikTarih = yerel.ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);

            // Set when any item is a kimlik or kart; it is reported even for a scan still waiting
            // for area selection.
            bool kartVar = false;
            if (ic.Ogeler != null)
            {
                foreach (TaramaOgesi og in ic.Ogeler)
                {
                    if (og.Tur == "kimlik" || og.Tur == "kart")
                    {
                        kartVar = true;
                    }
                }
            }
            // This early result has no Yerlesim, and PdfYerleri throws for it, so areas must be
            // chosen and Hazirla run again before output.
            if (ic.IsaretlenecekVar)
            {
                // alan seçimi bekleyen tarama: yerleşim kurulmaz
                return new KopyaBaskisi { Isaretlenecek = true, KartVar = kartVar, Baslik = (ic.Ad ?? "") + " · " + baslikTarih };
            }

            // b owns every bitmap added from here on; the catch at the end disposes it if any step
            // fails.
            var b = new KopyaBaskisi { Parlaklik = parlaklik, ArkaPlaniTemizle = temizle, KartVar = kartVar, Icerik = ic };
            var ogeler = new List<SigdirOge>();
            // Running number over every produced item, where each marked belge page counts as one
            // and a whole card as one. ogeFiltreleri, cikarilan and TumuCikarilmis all use this
            // numbering.
            int no = 0;
            try
            {
                int[] sablonEsleme = null;
                if (sablon != null)
                {
                    // Removed items are dropped before matching, so Sablon.Esle only sees included
                    // types. Example: [belge, kimlik, kart] with item 0 fully removed gives tipler
                    // [kimlik, kart], esleme [1, 2], and sablonEsleme [-1, yuzler[0], yuzler[1]].
                    bool[] disarda = TumuCikarilmis(ic.Ogeler, cikarilan);
                    var tipler = new List<string>();
                    var esleme = new List<int>();
                    for (int t = 0; t < ic.Ogeler.Count; t++)
                    {
                        if (disarda[t])
                        {
                            continue;
                        }
                        TaramaOgesi o = ic.Ogeler[t];
                        tipler.Add(o.Tur == "kimlik" || o.Tur == "kart" ? o.Tur : "belge");
                        esleme.Add(t);
                    }
                    int[] yuzler = Sablon.Esle(sablon, tipler);
                    sablonEsleme = new int[ic.Ogeler.Count];
                    for (int t = 0; t < sablonEsleme.Length; t++)
                    {
                        sablonEsleme[t] = -1;
                    }
                    for (int j = 0; j < esleme.Count; j++)
                    {
                        sablonEsleme[esleme[j]] = yuzler[j];
                    }
                }
                // Index of the item in ic.Ogeler, stored as KayitOgesi; it is later used to count
                // items the template has no place for.
                int tekNo = -1;
                foreach (TaramaOgesi og in ic.Ogeler)
                {
                    tekNo++;
                    // <0: öğenin şablonda yeri yok
                    int sablonOge = sablonEsleme != null ? sablonEsleme[tekNo] : -1;
                    if (og.Tur == "belge")
                    {
                        // belgenin her işaretli sayfası ayrı öğedir
                        int toplam = 0;
                        // Counts pages produced so far so that multi-page documents get a "· N.
                        // sayfa" suffix on each name.
                        int uretildi = 0;
                        foreach (TaramaSayfasi sy in og.Sayfalar)
                        {
                            if (sy.Isaretli)
                            {
                                toplam++;
                            }
                        }
                        {
                        // paralel ön-hazırlık: belge sayfalarının pahalı işlemi yerleştirmeden
                        // önce paralel yapılır; ardışık döngü sonuçları buradan alır
                        Dictionary<string, OnHazir> ondanHazir = BelgeSayfalariniHazirla(b, ic, og, no, ogeFiltreleri, filtre);
                        // Isle removes every pre-rendered bitmap it takes over, so the finally
                        // disposes only those left unused, for example after an exception.
                        try
                        {
                            // Position in og.Sayfalar counting unmarked pages too, so KayitSayfasi
                            // points back at the stored page.
                            int kayitSayfasi = -1;
                            foreach (TaramaSayfasi sy in og.Sayfalar)
                            {
                                kayitSayfasi++;
                                if (!sy.Isaretli)
                                {
                                    continue;
                                }
                                // Boy falls back to "tam" when the document has no size set.
                                var o = new SigdirOge { Ad = og.Ad, Tur = "belge", SablonOge = sablonOge, KayitOgesi = tekNo, KayitSayfasi = kayitSayfasi, Boy = string.IsNullOrEmpty(og.BelgeBoyut) ? "tam" : og.BelgeBoyut };
                                var yuzler = new Dictionary<string, Bitmap>();
                                // Each page is fitted into the printable page area in its own
                                // aspect ratio. Its filter uses the current no, which
                                // BelgeSayfalariniHazirla reproduces with no plus sayfaSirasi, so
                                // both produce the same cache key.
                                Bitmap mevcut = IsleOranli(b, ic, sy, Baski.SayfaGenisligi, Baski.SayfaYuksekligi, OgeFiltresi(ogeFiltreleri, no, filtre), ondanHazir);
                                yuzler["belge"] = mevcut;
                                // The aspect ratio comes from the rendered bitmap, so rotation and
                                // fitting are already included in it.
                                o.Oran = (double)mevcut.Width / mevcut.Height;
                                b.Gorseller[o] = yuzler;
                                uretildi++;
                                // no++ gives the next page its own number; the first page of a
                                // three-page document named "Fatura" is shown as "Fatura · 1.
                                // sayfa".
                                OgeKaydet(b, o, no++, toplam > 1 ? (og.Ad ?? "") + " · " + uretildi + ". sayfa" : og.Ad, cikarilan, ogeler);
                            }
                        }
                        finally
                        {
                            foreach (OnHazir o in ondanHazir.Values)
                            {
                                if (o.Gorsel != null)
                                {
                                    o.Gorsel.Dispose();
                                }
                            }
                        }
                        // Skips the card handling below; the belge branch has already recorded its
                        // own items.
                        continue;
                        }
                    }
                    bool kimlik = og.Tur == "kimlik";
                    // A kimlik uses the KirpmaVeri size; other cards use KartBoyut only when it
                    // has exactly two values, otherwise 148 × 105 mm.
                    double kW = kimlik ? KirpmaVeri.KimlikG : (og.KartBoyut != null && og.KartBoyut.Length == 2 ? og.KartBoyut[0] : 148);
                    double kH = kimlik ? KirpmaVeri.KimlikY : (og.KartBoyut != null && og.KartBoyut.Length == 2 ? og.KartBoyut[1] : 105);
                    var sig = new SigdirOge { Ad = og.Ad, Tur = kimlik ? "kimlik" : "kart", SablonOge = sablonOge, KayitOgesi = tekNo };
                    // Only non-kimlik items carry explicit millimetre sizes on the SigdirOge.
                    if (!kimlik)
                    {
                        sig.GenislikMm = kW;
                        sig.YukseklikMm = kH;
                    }
                    var gorseller = new Dictionary<string, Bitmap>();
                    // One filter for the whole card, because all its faces share one no.
                    string filtreyi = OgeFiltresi(ogeFiltreleri, no, filtre);
                    foreach (TaramaSayfasi sy in og.Sayfalar)
                    {
                        if (!sy.Isaretli)
                        {
                            continue;
                        }
                        // "arka" olmayan ilk sayfa ön yüzdür, sonrakiler arka
                        string yuz = sy.Rol != "arka" && !gorseller.ContainsKey("on") ? "on" : "arka";
                        if (!gorseller.ContainsKey(yuz))
                        {
                            // SayfaPayi decides the margin, so skewed captures are rendered with
                            // KartPayiMm of surrounding photo for whitening.
                            gorseller[yuz] = Isle(b, ic, sy, kW, kH, kimlik, filtreyi, SayfaPayi(sig.Tur, sy, kW, kH));
                        }
                    }
                    // A kart always reports a back side; a kimlik reports one only when a back
                    // face was actually rendered.
                    sig.ArkaVar = !kimlik || gorseller.ContainsKey("arka");
                    b.Gorseller[sig] = gorseller;
                    OgeKaydet(b, sig, no++, og.Ad, cikarilan, ogeler);
                }
                // belge tekrarlı şablon: belge öbekleri yuvalara dağıtılır
                if (sablon != null && Sablon.BelgeTekrari(sablon))
                {
                    Sablon.BelgeleriDagit(sablon, ogeler);
                }
                // Only items that were not removed reach the layout; removed ones sit in
                // b.Cikarilan with their bitmaps still in b.Gorseller.
                b.Yerlesim = Sigdir.Yerlestir(ogeler, duzen);
                if (sablon != null)
                {
                    // SablondaYok counts distinct record items, not pages, that were included but
                    // got no template slot.
                    b.Yerlesim = Sablon.Uygula(b.Yerlesim, ogeler, sablon);
                    var sablondaYok = new HashSet<int>();
                    foreach (SigdirOge o in ogeler)
                    {
                        if (o.SablonOge < 0 && o.KayitOgesi >= 0)
                        {
                            sablondaYok.Add(o.KayitOgesi);
                        }
                    }
                    b.SablondaYok = sablondaYok.Count;
                }
                else
                {
                    // Ortala runs only without a template.
                    Sigdir.Ortala(b.Yerlesim, duzen);
                }

                b.Baslik = (ic.Ad ?? "") + " · " + baslikTarih;
                return b;
            }
            catch
            {
                // Releases the bitmaps collected so far before the exception continues, because
                // the caller never receives b.
                b.Dispose();
                throw;
            }
        }

        // Öbek başına renk düzeltmesi: seçilmediyse aktif süzgeç.
        private static string OgeFiltresi(IDictionary<int, string> ogeFiltreleri, int no, string filtre)
        {
            string secili;
            // A null or empty per-item entry counts as no choice and falls back to the shared
            // filter.
            return ogeFiltreleri != null && ogeFiltreleri.TryGetValue(no, out secili) && !string.IsNullOrEmpty(secili) ? secili : filtre;
        }

        // Her kayıt öğesi için bütün sayfalarının çıkarılıp çıkarılmadığını belirler
        // (belge öbeğinde en az bir işaretli sayfa olmalı ve hepsi listede olmalı).
        internal static bool[] TumuCikarilmis(IList<TaramaOgesi> ogeler, ICollection<int> cikarilan)
        {
            // Positions follow the no numbering: a belge takes one slot per marked page and any
            // other item one slot. Example: [belge with 2 marked pages, kart] gives slots 0, 1 and
            // 2; cikarilan {0, 1} yields [true, false], while {0} alone yields [false, false].
            var sonuc = new bool[ogeler != null ? ogeler.Count : 0];
            if (ogeler == null || cikarilan == null || cikarilan.Count == 0)
            {
                return sonuc;
            }
            int yer = 0;
            for (int i = 0; i < ogeler.Count; i++)
            {
                TaramaOgesi og = ogeler[i];
                int g = 0;
                if (og.Tur == "belge")
                {
                    if (og.Sayfalar != null)
                    {
                        foreach (TaramaSayfasi sy in og.Sayfalar)
                        {
                            if (sy.Isaretli)
                            {
                                g++;
                            }
                        }
                    }
                }
                else
                {
                    g = 1;
                }
                // A belge with no marked pages takes no slot and is never reported as fully
                // removed.
                bool hepsi = g > 0;
                for (int s = 0; s < g && hepsi; s++)
                {
                    if (!cikarilan.Contains(yer + s))
                    {
                        hepsi = false;
                    }
                }
                sonuc[i] = hepsi;
                yer += g;
            }
            return sonuc;
        }

        private static void OgeKaydet(KopyaBaskisi b, SigdirOge o, int no, string ad, ICollection<int> cikarilan, List<SigdirOge> ogeler)
        {
            // The display name defaults to a one-based "Belge N", so no 0 becomes "Belge 1".
            b.OgeNolari[o] = no;
            b.OgeAdlari[o] = string.IsNullOrEmpty(ad) ? "Belge " + (no + 1) : ad;
            // A removed item keeps its number and name in b but goes to b.Cikarilan instead of the
            // layout list.
            if (cikarilan != null && cikarilan.Contains(no))
            {
                b.Cikarilan.Add(o);
            }
            else
            {
                ogeler.Add(o);
            }
        }

        // ─── ölçekleme ───

        private static int Piksel(double mm)
        {
            return Piksel(mm, Dpi);
        }

        internal static int Piksel(double mm, int dpi)
        {
            // Converts millimetres to pixels with half-away rounding and at least 1 pixel; 85.6 mm
            // at 200 dpi is 674.02, giving 674.
            return Math.Max(1, (int)Math.Round(mm * dpi / 25.4, MidpointRounding.AwayFromZero));
        }

        private static Bitmap IsleOranli(KopyaBaskisi b, TaramaIcerigi ic, TaramaSayfasi sy, double kutuW, double kutuH, string filtre, IDictionary<string, OnHazir> onHazir = null)
        {
            // öğe kendi oranında, kutuya sığacak kadar küçültülür
            double w, h;
            // The fitted size is rendered as a scaled belge image without margin, and a
            // pre-rendered bitmap is used if one matches.
            OranliBoy(ic, sy, kutuW, kutuH, out w, out h);
            return Isle(b, ic, sy, w, h, true, filtre, 0, true, onHazir);
        }

        // öğenin gerçek çekim oranı (4 köşeden): döndürme sonrası w,h takası + sığdır
        private static void OranliBoy(TaramaIcerigi ic, TaramaSayfasi sy, double kutuW, double kutuH, out double w, out double h)
        {
            double en, boy;
            // Corners are four x,y pairs in order 0 to 3; en averages edges 0–1 and 3–2, and boy
            // averages edges 0–3 and 1–2. Without corners the decoded image size is used, read
            // without validating the image data.
            double[] kose = DuzCekim.Koseler(sy);
            if (kose != null && kose.Length == 8)
            {
                // çarpık çekimin kenar uzunlukları (karşılıklı kenarların ortalaması)
                en = (Uzaklik(kose[0], kose[1], kose[2], kose[3]) + Uzaklik(kose[6], kose[7], kose[4], kose[5])) / 2;
                boy = (Uzaklik(kose[0], kose[1], kose[6], kose[7]) + Uzaklik(kose[2], kose[3], kose[4], kose[5])) / 2;
            }
            else
            {
                using (var ms = new MemoryStream(ic.Dosyalar[sy.Dosya]))
                using (Image img = Image.FromStream(ms, false, false))
                {
                    en = img.Width;
                    boy = img.Height;
                }
            }
            if (en > 0 && boy > 0)
            {
                // A 90 or 270 rotation swaps the sides before fitting. Example: 3000 × 2000 into
                // 210 × 297 mm gives factor 0.07, so 210 × 140; rotated 90 it gives min(0.105,
                // 0.099) = 0.099, so 198 × 297.
                bool d = sy.Dondur == 90 || sy.Dondur == 270;
                double katsayi = d ? Math.Min(kutuW / boy, kutuH / en) : Math.Min(kutuW / en, kutuH / boy);
                w = (d ? boy : en) * katsayi;
                h = (d ? en : boy) * katsayi;
            }
            else
            {
                // A zero-sized source falls back to filling the whole box.
                w = kutuW;
                h = kutuH;
            }
        }

        private static int ParalelSayisi
        {
            // One core is left free and at most four workers run, with at least one: 8 cores give
            // 4, 3 cores give 2, and 1 or 2 cores give 1.
            get { return Math.Min(Environment.ProcessorCount - 1, 4) < 1 ? 1 : Math.Min(Environment.ProcessorCount - 1, 4); }
        }

        // önbellekteki görselleri bırakır
        internal static void OnbellegiBosalt()
        {
            // Entries are disposed only here and on eviction; callers were handed Clone results,
            // so bitmaps they hold are separate objects.
            lock (onbellekKilidi)
            {
                foreach (LinkedListNode<OnbellekGirdisi> dugum in onbellek.Values)
                {
                    dugum.Value.Gorsel.Dispose();
                }
                onbellek.Clear();
                onbellekSira.Clear();
                onbellekBayt = 0L;
            }
        }

        // belgenin önbellekte olmayan işaretli sayfaları paralel hazırlanır; sonuçlar
        // önbellekle aynı anahtarla döner.
        private static Dictionary<string, OnHazir> BelgeSayfalariniHazirla(KopyaBaskisi b, TaramaIcerigi ic, TaramaOgesi og, int no, IDictionary<int, string> ogeFiltreleri, string filtre)
        {
            var sonuc = new Dictionary<string, OnHazir>();
            SonParalelSayfa = 0;
            // Switching ParalelHazirlik off makes every page render in the sequential loop
            // instead.
            if (!ParalelHazirlik)
            {
                return sonuc;
            }
            var isler = new List<KeyValuePair<string, GorselKaynagi>>();
            var gorulen = new HashSet<string>();
            try
            {
                // Counts marked pages only, so no + sayfaSirasi equals the number each page gets
                // in Hazirla and the same per-item filter is chosen.
                int sayfaSirasi = 0;
                foreach (TaramaSayfasi sy in og.Sayfalar)
                {
                    if (!sy.Isaretli)
                    {
                        continue;
                    }
                    double w, h;
                    // Same fitting as IsleOranli, so the key built here matches the one Isle
                    // builds later.
                    OranliBoy(ic, sy, Baski.SayfaGenisligi, Baski.SayfaYuksekligi, out w, out h);
                    GorselKaynagi k = Kaynak(b, sy, w, h, true, OgeFiltresi(ogeFiltreleri, no + sayfaSirasi, filtre), 0, true);
                    sayfaSirasi++;
                    // The "|belge" suffix mirrors Isle with belge set; without it Isle would never
                    // find these results.
                    string anahtar = OnbellekAnahtari(ic, k) + "|belge";
                    // Identical pages are queued once, and pages already in the cache are left to
                    // the sequential loop.
                    if (gorulen.Add(anahtar) && !OnbellekteVar(anahtar))
                    {
                        isler.Add(new KeyValuePair<string, GorselKaynagi>(anahtar, k));
                    }
                }
            }
            catch (Exception)
            {
                // Any failure while building keys, such as an unreadable image, gives up on
                // parallel work; the sequential loop then meets the same page and reports its own
                // error.
                return sonuc;
            }
            int paralel = Math.Min(isler.Count, ParalelSayisi);
            // Fewer than two jobs, or a single allowed worker, is not worth running in parallel.
            if (paralel < 2)
            {
                return sonuc;
            }
            // Each worker writes only its own slot, so no lock is needed; a failed page leaves its
            // slot null.
            var hazir = new OnHazir[isler.Count];
            var paralelSecenek = new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = paralel };
            try
            {
                System.Threading.Tasks.Parallel.For(0, isler.Count, paralelSecenek, delegate(int i)
                {
                    GorselKaynagi ks = isler[i].Value;
                    try
                    {
                        // Full render at the cache resolution with kesir 1, so the bitmap matches
                        // what Isle would produce itself.
                        Bitmap cikti = Hazir(ic, ks, Dpi, 1);
                        hazir[i] = new OnHazir { Gorsel = cikti, FotoGenislik = ks.FotoGenislik, FotoYukseklik = ks.FotoYukseklik, Egim = ks.Egim };
                    }
                    catch (Exception)
                    {
                        // bu sayfa ardışık döngüde yeniden hazırlanır
                    }
                });
            }
            catch (AggregateException)
            {
            }
            // Only successful results are returned, keyed for Isle; SonParalelSayfa reports how
            // many there were.
            for (int i = 0; i < isler.Count; i++)
            {
                if (hazir[i] != null)
                {
                    sonuc[isler[i].Key] = hazir[i];
                }
            }
            SonParalelSayfa = sonuc.Count;
            return sonuc;
        }

        private static bool OnbellekteVar(string anahtar)
        {
            lock (onbellekKilidi)
            {
                return onbellek.ContainsKey(anahtar);
            }
        }

        private static GorselKaynagi Kaynak(KopyaBaskisi b, TaramaSayfasi sy, double wMm, double hMm, bool olcekle, string filtre, double payMm, bool belge)
        {
            // Brightness and background cleaning are taken from b, so they become part of the
            // cache key and the PDF re-render parameters.
            return new GorselKaynagi { Sayfa = sy, GenislikMm = wMm, YukseklikMm = hMm, Olcekle = olcekle, Filtre = filtre, PayMm = payMm, Parlaklik = b.Parlaklik, Belge = belge, ArkaPlaniTemizle = b.ArkaPlaniTemizle };
        }

        private static double Uzaklik(double x1, double y1, double x2, double y2)
        {
            double dx = x2 - x1, dy = y2 - y1;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static Bitmap Isle(KopyaBaskisi b, TaramaIcerigi ic, TaramaSayfasi sy, double wMm, double hMm, bool olcekle, string filtre, double payMm, bool belge = false, IDictionary<string, OnHazir> onHazir = null)
        {
            var k = Kaynak(b, sy, wMm, hMm, olcekle, filtre, payMm, belge);
            // Belge renders get a separate key because Hazir treats them differently, with skew
            // correction and the belge flag passed to FiltreUygula.
            string anahtar = OnbellekAnahtari(ic, k) + (k.Belge ? "|belge" : "");
            // önceden hazırlanmış görsel varsa önbelleğe konup kullanılır
            Bitmap sonuc = null;
            OnHazir once;
            // The pre-rendered bitmap is removed from the dictionary so the caller's finally does
            // not dispose it; b owns it, and the cache keeps its own clone.
            if (onHazir != null && onHazir.TryGetValue(anahtar, out once))
            {
                onHazir.Remove(anahtar);
                sonuc = once.Gorsel;
                k.FotoGenislik = once.FotoGenislik;
                k.FotoYukseklik = once.FotoYukseklik;
                k.Egim = once.Egim;
                OnbellegeKoy(anahtar, sonuc, k);
            }
            if (sonuc == null)
            {
                // A cache hit also restores the photo size and skew into k, which later PDF
                // re-renders and GorselFotoDpi read.
                sonuc = OnbellektenAl(anahtar, k);
            }
            if (sonuc == null)
            {
                sonuc = Hazir(ic, k, Dpi, 1);
                OnbellegeKoy(anahtar, sonuc, k);
            }
            // b keeps each bitmap for disposal, and Kaynaklar maps it back to its parameters so
            // PDF output can render it again at another resolution.
            b.Bitmapler.Add(sonuc);
            b.Kaynaklar[sonuc] = k;
            if (k.PayMm > 0)
            {
                // Tag carries the margin and target size for bitmaps that have one, for later
                // placement code.
                sonuc.Tag = new GorselPayi(k.PayMm, wMm, hMm);
            }
            return sonuc;
        }

        private static string OnbellekAnahtari(TaramaIcerigi ic, GorselKaynagi k)
        {
            TaramaSayfasi sy = k.Sayfa;
            string ozet;
            using (var sha = SHA1.Create())
            {
                // The hash runs over the whole source file on every call, so identical photos
                // share entries even across different scans.
                ozet = Convert.ToBase64String(sha.ComputeHash(ic.Dosyalar[sy.Dosya]));
            }
            var sb = new StringBuilder(ozet);
            // The key holds the rotation, any corner values in round-trip form, size, scaling
            // flag, filter, Dpi and margin. Brightness is added only when non-zero, and "|beyaz"
            // when the margin will be whitened.
            sb.Append('|').Append(sy.Dondur.ToString(System.Globalization.CultureInfo.InvariantCulture));
            double[] kose = DuzCekim.Koseler(sy);
            if (kose != null)
            {
                foreach (double v in kose)
                {
                    sb.Append(',').Append(v.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            sb.Append('|').Append(k.GenislikMm.ToString("R", System.Globalization.CultureInfo.InvariantCulture))
                .Append('x').Append(k.YukseklikMm.ToString("R", System.Globalization.CultureInfo.InvariantCulture))
                .Append('|').Append(k.Olcekle ? '1' : '0')
                .Append('|').Append(k.Filtre ?? "")
                .Append('|').Append(Dpi)
                .Append('|').Append(k.PayMm.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            if (k.Parlaklik != 0)
            {
                sb.Append("|p").Append(k.Parlaklik.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            if (BeyazZeminli(k))
            {
                sb.Append("|beyaz");
            }
            return sb.ToString();
        }

        private static Bitmap OnbellektenAl(string anahtar, GorselKaynagi k)
        {
            lock (onbellekKilidi)
            {
                LinkedListNode<OnbellekGirdisi> dugum;
                if (!onbellek.TryGetValue(anahtar, out dugum))
                {
                    return null;
                }
                // Moving the node to the front marks it most recently used; eviction takes from
                // the back.
                onbellekSira.Remove(dugum);
                onbellekSira.AddFirst(dugum);
                k.FotoGenislik = dugum.Value.FotoGenislik;
                k.FotoYukseklik = dugum.Value.FotoYukseklik;
                k.Egim = dugum.Value.Egim;
                Bitmap g = dugum.Value.Gorsel;
                // A clone is returned so the caller can dispose it without touching the cached
                // entry.
                return g.Clone(new Rectangle(0, 0, g.Width, g.Height), g.PixelFormat);
            }
        }

        private static void OnbellegeKoy(string anahtar, Bitmap sonuc, GorselKaynagi k)
        {
            // Estimates 4 bytes per pixel whatever the pixel format; 5000 × 4000 gives 80,000,000
            // bytes, above the quarter limit, so it is not cached.
            long bayt = (long)sonuc.Width * sonuc.Height * 4;
            if (bayt > OnbellekEnCok / 4)
            {
                return; // tek başına önbelleği dolduracak büyüklük
            }
            lock (onbellekKilidi)
            {
                // The first insert for a key wins; a later identical render is simply not stored.
                if (onbellek.ContainsKey(anahtar))
                {
                    return; // paralel işçiler aynı anahtarı yarışıyordu
                }
                // The cache stores its own clone, so the caller keeps ownership of sonuc.
                var girdi = new OnbellekGirdisi
                {
                    Anahtar = anahtar,
                    Gorsel = sonuc.Clone(new Rectangle(0, 0, sonuc.Width, sonuc.Height), sonuc.PixelFormat),
                    FotoGenislik = k.FotoGenislik,
                    FotoYukseklik = k.FotoYukseklik,
                    Egim = k.Egim,
                    Bayt = bayt
                };
                onbellek[anahtar] = onbellekSira.AddFirst(girdi);
                onbellekBayt += bayt;
                // Evicts from the least recent end until the total fits, but never the entry just
                // inserted.
                while (onbellekBayt > OnbellekEnCok && onbellekSira.Last != null && onbellekSira.Last.Value != girdi)
                {
                    OnbellekGirdisi eskisi = onbellekSira.Last.Value;
                    onbellekSira.RemoveLast();
                    onbellek.Remove(eskisi.Anahtar);
                    onbellekBayt -= eskisi.Bayt;
                    eskisi.Gorsel.Dispose();
                }
            }
        }

        internal static Bitmap Hazir(TaramaIcerigi ic, GorselKaynagi k, int dpi, double kesir)
        {
            TaramaSayfasi sy = k.Sayfa;
            RgbaGoruntu kaynak;
            try
            {
                // Decoding errors from the Bitmap constructor become IcerikHatasi carrying the
                // file number.
                using (var ms = new MemoryStream(ic.Dosyalar[sy.Dosya]))
                using (var bmp = new Bitmap(ms))
                {
                    kaynak = Goruntu.BitmapOku(bmp);
                }
            }
            catch (ArgumentException)
            {
                throw new IcerikHatasi("Dosya " + sy.Dosya + " açılamadı.");
            }
            // The photo size is recorded on k so it travels into the cache entry and
            // GorselFotoDpi.
            k.FotoGenislik = kaynak.Genislik;
            k.FotoYukseklik = kaynak.Yukseklik;
            // Warping happens before rotation, so the target size is taken in the unrotated
            // orientation.
            bool d = sy.Dondur == 90 || sy.Dondur == 270;
            double wMm = d ? k.YukseklikMm : k.GenislikMm;
            double hMm = d ? k.GenislikMm : k.YukseklikMm;
            double[] kose = DuzCekim.Koseler(sy);
            bool perspektif = kose != null && kose.Length == 8;
            // A kesir between 0 and 1 renders only the centre fraction for size sampling, and
            // whitening is then skipped.
            bool kesilmis = kesir > 0 && kesir < 1;
            bool beyazZemin = perspektif && !kesilmis && BeyazZeminli(k);
            // Edge refinement tries KartKenari first and falls back to CizgiKenari.
            double[] kenar = beyazZemin ? KenarInceltme.KartKenari(kaynak, kose) : null;
            if (beyazZemin && kenar == null)
            {
                kenar = KenarInceltme.CizgiKenari(kaynak, kose);
            }
            kenar = DuzCekim.Duzle(sy, kenar);
            // When the refined edge gives no valid margin quad, the raw corners are tried, and
            // only when a margin was asked for.
            double[] payli = kenar != null ? PayliKoseler(kenar, wMm, hMm, k.PayMm) : null;
            if (payli == null)
            {
                kenar = null;
                payli = perspektif && k.PayMm > 0 ? PayliKoseler(kose, wMm, hMm, k.PayMm) : null;
            }
            // Without a margin quad the image is rendered without margin, even if k.PayMm is set.
            double payi = payli != null ? k.PayMm : 0;
            // Example: an 85.6 × 54 mm card with 2.5 mm margin at 200 dpi becomes 90.6 × 59 mm,
            // that is 713 × 465 pixels.
            int g = Piksel(wMm + 2 * payi, dpi);
            int h = Piksel(hMm + 2 * payi, dpi);
            // düz çekilmiş belgelerde yazı eğimi ölçülüp düzeltilir
            double egim = 0;
            // Skew is measured only for flat scaled belge pages, and only while k.Egim is NaN; the
            // measured value stays on k and goes into the cache entry.
            if (!perspektif && k.Belge && k.Olcekle)
            {
                if (double.IsNaN(k.Egim))
                {
                    k.Egim = YaziEgimi.Bul(ic.Dosyalar[sy.Dosya], kaynak);
                }
                egim = k.Egim;
            }
            double[] hedef = null;
            // Target choice in order: perspective quad (with margin if available), then the skewed
            // quad, then the full image rectangle when resizing is needed.
            if (perspektif)
            {
                hedef = payli ?? kose;
            }
            else if (egim != 0)
            {
                hedef = YaziEgimi.Dortgen(kaynak.Genislik, kaynak.Yukseklik, egim);
            }
            else if (k.Olcekle)
            {
                // When the source already has the exact output size, no resampling happens.
                bool birebir = kaynak.Genislik == g && kaynak.Yukseklik == h;
                if (!birebir)
                {
                    hedef = new[] { 0.0, 0.0, (double)kaynak.Genislik, 0.0, (double)kaynak.Genislik, (double)kaynak.Yukseklik, 0.0, (double)kaynak.Yukseklik };
                }
            }
            // The sample crop keeps the centre quad and scales the output size. Example: kesir 0.5
            // on 1000 × 800 pixels gives 500 × 400.
            if (hedef != null && kesilmis)
            {
                hedef = OrtaBolum(hedef, kesir);
                g = Math.Max(1, (int)Math.Round(g * kesir));
                h = Math.Max(1, (int)Math.Round(h * kesir));
            }

            if (egim != 0)
            {
                // Skew-corrected pages are resampled with an edge colour taken from the source, so
                // uncovered corners are filled with that colour.
                kaynak = YaziEgimi.Ornekle(kaynak, hedef, g, h, YaziEgimi.KenarRengi(kaynak));
            }
            else if (hedef != null)
            {
                kaynak = Goruntu.Duzelt(kaynak, hedef, g, h, true);
            }
            // Rotation comes after warping and before the filter.
            if (sy.Dondur != 0)
            {
                kaynak = Goruntu.Dondur(kaynak, sy.Dondur);
            }
            kaynak = Goruntu.FiltreUygula(kaynak, k.Filtre, k.Parlaklik, 0, k.Belge);
            // Only perspective captures with a real margin get whitened; the kimlik corner radius
            // applies when the size matches, and the narrow band with shadow tolerance is used
            // only when a refined edge was found.
            if (beyazZemin && payi > 0)
            {
                // kartın çevresindeki pay beyaza çekilir
                bool kart = KimlikMi(k);
                BeyazZemin(kaynak, k.GenislikMm, k.YukseklikMm, payi, kart ? KimlikKoseYaricapiMm : 0, kenar != null ? BeyazKenarMm : BeyazKenarYedekMm, kenar != null);
            }
            return Goruntu.BitmapYap(kaynak);
        }

        // Düz çekilmiş belge sayfasında yazı eğimi düzeltilmiş görüntü; başka durumda
        // görüntü olduğu gibi döner.
        internal static RgbaGoruntu OkumaEgimi(TaramaIcerigi ic, TaramaSayfasi sy, RgbaGoruntu g)
        {
            // Perspective pages and pages outside any belge item are returned unchanged, as are
            // pages whose file index is out of range.
            if (ic == null || sy == null || g == null || (sy.Koseler != null && sy.Koseler.Length == 8) || !BelgeSayfasi(ic, sy))
            {
                return g;
            }
            if (sy.Dosya < 0 || ic.Dosyalar == null || sy.Dosya >= ic.Dosyalar.Count)
            {
                return g;
            }
            return YaziEgimi.Duzlestir(g, YaziEgimi.Bul(ic.Dosyalar[sy.Dosya], g));
        }

        internal static bool BelgeSayfasi(TaramaIcerigi ic, TaramaSayfasi sy)
        {
            // True when the page object itself belongs to a belge item. If it belongs to another
            // item type the answer is false; otherwise it is true when some belge page elsewhere
            // uses the same file without corners.
            if (ic == null || ic.Ogeler == null || sy == null)
            {
                return false;
            }
            bool baskaOgede = false;
            bool duzBelgeVar = false;
            foreach (TaramaOgesi og in ic.Ogeler)
            {
                if (og == null || og.Sayfalar == null)
                {
                    continue;
                }
                foreach (TaramaSayfasi s in og.Sayfalar)
                {
                    if (ReferenceEquals(s, sy))
                    {
                        if (og.Tur == "belge")
                        {
                            return true;
                        }
                        baskaOgede = true;
                    }
                    else if (og.Tur == "belge" && s != null && s.Dosya == sy.Dosya)
                    {
                        if (s.Koseler == null || s.Koseler.Length != 8)
                        {
                            duzBelgeVar = true;
                        }
                    }
                }
            }
            return !baskaOgede && duzBelgeVar;
        }

        private static bool BeyazZeminli(GorselKaynagi k)
        {
            // Whitening needs background cleaning on, a positive margin and a filter listed in
            // Goruntu.Filtreler.
            return k.ArkaPlaniTemizle && k.PayMm > 0 && k.Filtre != null && Array.IndexOf(Goruntu.Filtreler, k.Filtre) >= 0;
        }

        private static bool KimlikMi(GorselKaynagi k)
        {
            // Matches kimlik size within 0.01 mm on both sides, and only for scaled renders.
            return k.Olcekle && Math.Abs(k.GenislikMm - KirpmaVeri.KimlikG) < 0.01 && Math.Abs(k.YukseklikMm - KirpmaVeri.KimlikY) < 0.01;
        }

        internal static void BeyazZemin(RgbaGoruntu g, double wMm, double hMm, double payMm, double yaricapMm, double kenarMm)
        {
            BeyazZemin(g, wMm, hMm, payMm, yaricapMm, kenarMm, false);
        }

        // Kartın dışında kalan pay, zemin rengine benzeyen pikseller beyaza çekilerek
        // temizlenir; zemin rengi kart kenarından uzak piksellerin yüzdeliklerinden ölçülür.
        internal static void BeyazZemin(RgbaGoruntu g, double wMm, double hMm, double payMm, double yaricapMm, double kenarMm, bool golge)
        {
            // Pixels per millimetre on each axis; the card occupies the centre, with payMm on
            // every side.
            double pikselX = g.Genislik / (wMm + 2 * payMm);
            double pikselY = g.Yukseklik / (hMm + 2 * payMm);
            double merkezX = payMm + wMm / 2;
            double merkezY = payMm + hMm / 2;
            double yariW = wMm / 2;
            double yariH = hMm / 2;
            // kimlikYaricap is at least the kimlik radius, and the second pass uses it to reach
            // into the corners of a sharper shape.
            double yaricap = Math.Max(0, yaricapMm);
            double kimlikYaricap = Math.Max(yaricap, KimlikKoseYaricapiMm);
            int genislik = g.Genislik;
            int yukseklik = g.Yukseklik;
            byte[] veri = g.Veri;
            // Histograms of brightness (0–255) and of red-minus-green and blue-minus-green, offset
            // by 255 into 0–510.
            var parlak = new int[256];
            var kirmizi = new int[511];
            var mavi = new int[511];
            int sayi = 0;
            for (int y = 0; y < yukseklik; y++)
            {
                double dy = Math.Abs((y + 0.5) / pikselY - merkezY);
                for (int x = 0; x < genislik; x++)
                {
                    // Only pixels beyond the edge band plus the fade are sampled, so the card and
                    // its soft edge never shape the background estimate.
                    if (!(KoseliUzaklik(Math.Abs((x + 0.5) / pikselX - merkezX), dy, yariW, yariH, yaricap) < kenarMm + BeyazGecisMm))
                    {
                        int j = (y * genislik + x) * 4;
                        parlak[Parlaklik(veri, j)]++;
                        kirmizi[veri[j] - veri[j + 1] + 255]++;
                        mavi[veri[j + 2] - veri[j + 1] + 255]++;
                        sayi++;
                    }
                }
            }
            // Fewer than 100 samples means no colour-based whitening; only the distance fade
            // applies.
            bool olcumVar = sayi >= 100;
            var esikler = new int[6];
            if (olcumVar)
            {
                // esikler holds low/high pairs: 0–1 brightness, 2–3 red difference, 4–5 blue
                // difference.
                Yuzdelik(parlak, sayi, esikler, 0);
                Yuzdelik(kirmizi, sayi, esikler, 2);
                Yuzdelik(mavi, sayi, esikler, 4);
            }
            for (int y = 0; y < yukseklik; y++)
            {
                double dy = Math.Abs((y + 0.5) / pikselY - merkezY);
                for (int x = 0; x < genislik; x++)
                {
                    double dx = Math.Abs((x + 0.5) / pikselX - merkezX);
                    double uzaklik = KoseliUzaklik(dx, dy, yariW, yariH, yaricap);
                    double oran;
                    int j = (y * genislik + x) * 4;
                    // Outside the card: kept within kenarMm, then faded to white over
                    // BeyazGecisMm. Example with kenarMm 0.5: at 0.65 mm the weight is 0.15 / 0.3
                    // = 0.5.
                    if (uzaklik > 0)
                    {
                        oran = uzaklik <= kenarMm ? 0 : Math.Min(1, (uzaklik - kenarMm) / BeyazGecisMm);
                        if (oran < 1 && olcumVar)
                        {
                            // Background-coloured pixels may be whitened more than distance alone
                            // allows, never less.
                            oran = Math.Max(oran, ZeminPayiOrani(veri, j, esikler, golge && uzaklik > GolgeMm ? GolgeKoyu : 0));
                        }
                    }
                    else
                    {
                        // Inside the card only the corner strip between the actual radius and the
                        // larger kimlik radius is handled, and only background-coloured pixels
                        // there.
                        if (!olcumVar || !(kimlikYaricap > yaricap) || !(KoseliUzaklik(dx, dy, yariW, yariH, kimlikYaricap) > 0))
                        {
                            continue;
                        }
                        oran = ZeminPayiOrani(veri, j, esikler);
                    }
                    if (!(oran <= 0))
                    {
                        for (int c = 0; c < 3; c++)
                        {
                            // Blends RGB toward white and leaves alpha alone. Example: value 100
                            // at weight 0.5 becomes 100 + 155 × 0.5 = 177.5, rounded to 178.
                            veri[j + c] = (byte)Math.Round(veri[j + c] + (255 - veri[j + c]) * oran);
                        }
                    }
                }
            }
        }

        // yuvarlatılmış köşeli dikdörtgenin kenarına işaretli uzaklık (içeride negatif)
        private static double KoseliUzaklik(double px, double py, double hw, double hh, double r)
        {
            // Shrinks the half-extents by r. Beside a straight side the distance is max(dx, dy) −
            // r, and in a corner it is the distance to the corner circle minus r. Example: hw 10,
            // hh 5, r 2 at (12, 6) gives dx 4, dy 3 and distance 3; at (9, 2) it gives −1, inside.
            double dx = px - (hw - r);
            double dy = py - (hh - r);
            if (!(dx > 0) || !(dy > 0))
            {
                return Math.Max(dx, dy) - r;
            }
            return Math.Sqrt(dx * dx + dy * dy) - r;
        }

        private static int Parlaklik(byte[] v, int j)
        {
            // Integer luma with weights 30/59/11, staying within 0–255.
            return (v[j] * 30 + v[j + 1] * 59 + v[j + 2] * 11) / 100;
        }

        // %2 ve %98 yüzdelikleri, ZeminPayi kadar genişletilerek
        private static void Yuzdelik(int[] h, int n, int[] ar, int i)
        {
            // alt is the first bin where the running count reaches 2 % of n and ust the first
            // where it reaches 98 %. With n = 1000 those are the counts 20 and 980; each bound is
            // then widened by ZeminPayi and may leave the histogram range.
            int alt = -1;
            int ust = -1;
            int toplam = 0;
            for (int d = 0; d < h.Length; d++)
            {
                toplam += h[d];
                if (alt < 0 && toplam * 50L >= n)
                {
                    alt = d;
                }
                if (ust < 0 && toplam * 50L >= n * 49L)
                {
                    ust = d;
                    break;
                }
            }
            ar[i] = (alt < 0 ? 0 : alt) - ZeminPayi;
            ar[i + 1] = (ust < 0 ? h.Length - 1 : ust) + ZeminPayi;
        }

        private static double ZeminPayiOrani(byte[] v, int j, int[] ar)
        {
            return ZeminPayiOrani(v, j, ar, 0);
        }

        private static double ZeminPayiOrani(byte[] v, int j, int[] ar, int koyu)
        {
            int parlak = Parlaklik(v, j);
            int kirmizi = v[j] - v[j + 1] + 255;
            int mavi = v[j + 2] - v[j + 1] + 255;
            // asim is how far the pixel lies outside the widest-violated range over all three
            // measures; koyu lowers only the dark brightness bound.
            int asim = Math.Max(Math.Max(Math.Max(ar[0] - koyu - parlak, parlak - ar[1]), Math.Max(ar[2] - kirmizi, kirmizi - ar[3])), Math.Max(ar[4] - mavi, mavi - ar[5]));
            // Inside every range the pixel counts as full background; an excess of 3 gives 1 −
            // 3/12 = 0.75, and 12 or more gives 0.
            if (asim <= 0)
            {
                return 1;
            }
            if (asim < ZeminYumusak)
            {
                return 1 - asim / (double)ZeminYumusak;
            }
            return 0;
        }

        // Çarpık çekilmiş kart/kimlikte kenar payı verilebiliyorsa KartPayiMm, yoksa 0.
        internal static double SayfaPayi(string tur, TaramaSayfasi sy, double wMm, double hMm)
        {
            // Only kart or kimlik items with four corner points can get a margin, and only when
            // PayliKoseler finds a valid quad for the rotation-adjusted size.
            if ((tur != "kimlik" && tur != "kart") || sy == null || sy.Koseler == null || sy.Koseler.Length != 8)
            {
                return 0;
            }
            bool d = sy.Dondur == 90 || sy.Dondur == 270;
            double[] ham = PayliKoseler(DuzCekim.Koseler(sy), d ? hMm : wMm, d ? wMm : hMm, KartPayiMm);
            return ham != null ? KartPayiMm : 0;
        }

        // Hedef dikdörtgenin kenarından payMm kadar dışarı taşan dörtgenin çekimdeki
        // köşeleri; homografi tekilse ya da sonuç geçersizse null.
        internal static double[] PayliKoseler(double[] kose, double wMm, double hMm, double payMm)
        {
            // NaN sizes or margins fail these checks too, since they use negated greater-than
            // tests.
            if (kose == null || kose.Length != 8 || !(wMm > 0) || !(hMm > 0) || !(payMm > 0))
            {
                return null;
            }
            var kaynak = new double[8] { 0, 0, wMm, 0, wMm, hMm, 0, hMm };
            // Maps the millimetre rectangle onto the photo corners; h is read as a 3 × 3 matrix in
            // row order.
            double[] h = Goruntu.Homografi(kaynak, kose);
            if (h == null)
            {
                return null;
            }
            var disari = new double[] { -payMm, -payMm, wMm + payMm, -payMm, wMm + payMm, hMm + payMm, -payMm, hMm + payMm };
            var sinir = new double[8];
            for (int i = 0; i < 8; i += 2)
            {
                double u = disari[i], v = disari[i + 1];
                // A non-positive homogeneous weight means the outward point projects behind the
                // image plane, so no usable quad exists.
                double pay = h[6] * u + h[7] * v + h[8];
                if (!(pay > 0))
                {
                    return null;
                }
                sinir[i] = (h[0] * u + h[1] * v + h[2]) / pay;
                sinir[i + 1] = (h[3] * u + h[4] * v + h[5]) / pay;
                if (double.IsNaN(sinir[i]) || double.IsInfinity(sinir[i]) || double.IsNaN(sinir[i + 1]) || double.IsInfinity(sinir[i + 1]))
                {
                    return null;
                }
            }
            return sinir;
        }

        // ─── çıktı ───

        public static byte[] Pdf(KopyaBaskisi b)
        {
            return Pdf(b, null);
        }

        public static byte[] Pdf(KopyaBaskisi b, IDictionary<Image, List<PdfKelime>> kelimeler)
        {
            return Pdf(b, kelimeler, null);
        }

        public static byte[] Pdf(KopyaBaskisi b, IDictionary<Image, List<PdfKelime>> kelimeler, BaskiKatmani katman)
        {
            return Pdf(b, kelimeler, katman, 0);
        }

        // dpi: 0 = görsellerin hazır önizleme çözünürlüğü.
        public static byte[] Pdf(KopyaBaskisi b, IDictionary<Image, List<PdfKelime>> kelimeler, BaskiKatmani katman, int dpi)
        {
            int enDusuk;
            // The lowest-DPI output is discarded by this overload.
            return Pdf(b, kelimeler, katman, dpi, null, out enDusuk);
        }

        // ilerleme: uzun süren yüksek çözünürlüklü çıktılar için
        public static byte[] Pdf(KopyaBaskisi b, IDictionary<Image, List<PdfKelime>> kelimeler, BaskiKatmani katman, int dpi, Action<int, int> ilerleme, out int enDusuk)
        {
            List<PdfSayfa> sayfalar = PdfSayfalari(b, kelimeler, katman, dpi, ilerleme, out enDusuk);
            return PdfYazici.Yaz(sayfalar, b.Baslik);
        }

        // Birden çok baskının sayfaları tek PDF'te birleştirilir.
        public static byte[] BirlesikPdf(IList<KopyaBaskisi> baskilar, IList<BaskiKatmani> katmanlar, int dpi, Action<int, int> ilerleme, out int enDusuk)
        {
            if (baskilar == null || baskilar.Count == 0)
            {
                throw new ArgumentException("Baskı yok.");
            }
            // enDusuk ends as the lowest non-zero reduced DPI over all baskılar, or 0 when none
            // was reduced.
            enDusuk = 0;
            var tum = new List<PdfSayfa>();
            for (int s = 0; s < baskilar.Count; s++)
            {
                if (ilerleme != null)
                {
                    ilerleme(s + 1, baskilar.Count);
                }
                int enAz;
                // Word boxes are not passed for combined output; each baskı gets the katman at its
                // index, or none.
                tum.AddRange(PdfSayfalari(baskilar[s], null, katmanlar != null && s < katmanlar.Count ? katmanlar[s] : null, dpi, null, out enAz));
                if (enAz > 0 && (enDusuk == 0 || enAz < enDusuk))
                {
                    enDusuk = enAz;
                }
            }
            // The combined PDF takes its title from the first baskı.
            return PdfYazici.Yaz(tum, baskilar[0].Baslik);
        }

        internal static List<PdfSayfa> PdfSayfalari(KopyaBaskisi b, IDictionary<Image, List<PdfKelime>> kelimeler, BaskiKatmani katman, int dpi, Action<int, int> ilerleme, out int enDusuk)
        {
            enDusuk = 0;
            List<List<PdfYer>> yerler = PdfYerleri(b);
            // Below the high threshold, the preview bitmaps are encoded (possibly scaled down by
            // PdfCozunurluk.Kucult) instead of being rendered again.
            if (!PdfCozunurluk.Yuksek(dpi))
            {
                // önbellekteki önizleme JPEG'i kullanılır
                return PdfSayfaListesi(b, yerler, kelimeler, katman, dpi, false);
            }
            // Yüksek DPI: her görsel istenen çözünürlükte yeniden hazırlanır.
            var ilkBoylar = new Dictionary<Image, Size>();
            // ilkBoylar keeps preview pixel sizes, boylar the re-rendered ones; both are needed to
            // rescale word boxes.
            var boylar = new Dictionary<Image, Size>();
            List<Image> tekler = TekGorseller(yerler, ilkBoylar);
            // analiz is a throwaway baskı whose PdfJpegleri holds the new JPEGs under the own-size
            // key, so PdfSayfaListesi with dpi 0 and cache-only mode uses them without encoding
            // again.
            using (var analiz = new KopyaBaskisi())
            {
                for (int s = 0; s < tekler.Count; s++)
                {
                    Image gorsel = tekler[s];
                    if (ilerleme != null)
                    {
                        ilerleme(s + 1, tekler.Count);
                    }
                    GorselKaynagi k = Kaynak(b, gorsel);
                    byte[] jpeg;
                    // Images without a re-renderable source keep their preview JPEG and preview
                    // size.
                    if (k == null)
                    {
                        jpeg = YerJpeg(b, gorsel, null, 0, 0, false);
                        boylar[gorsel] = ilkBoylar[gorsel];
                    }
                    else
                    {
                        // The DPI is capped by pixel count, and enDusuk records the lowest capped
                        // value.
                        int eDpi = SinirliDpi(k.GorselGenislikMm, k.GorselYukseklikMm, dpi);
                        if (eDpi < dpi && (enDusuk == 0 || eDpi < enDusuk))
                        {
                            enDusuk = eDpi;
                        }
                        using (Bitmap bmp = Hazir(b.Icerik, k, eDpi, 1.0))
                        {
                            boylar[gorsel] = bmp.Size;
                            jpeg = PdfCozunurluk.Kodla(bmp);
                            // Belge pages with the "otomatik" filter may use KatmanliPdf output; a
                            // null result keeps the plain JPEG.
                            if (KatmanliMi(k))
                            {
                                jpeg = KatmanliPdf.Kodla(bmp, eDpi, jpeg.LongLength) ?? jpeg;
                            }
                        }
                    }
                    var sozluk = new Dictionary<long, byte[]>();
                    // Key 0 means own size, which is what PdfSayfaListesi asks for with dpi 0.
                    sozluk[OnbellekAnahtari(0, 0)] = jpeg;
                    analiz.PdfJpegleri[gorsel] = sozluk;
                }
                IDictionary<Image, List<PdfKelime>> olcekliKelimeler = null;
                if (kelimeler != null)
                {
                    olcekliKelimeler = new Dictionary<Image, List<PdfKelime>>();
                    foreach (Image gorsel in tekler)
                    {
                        List<PdfKelime> liste;
                        if (!kelimeler.TryGetValue(gorsel, out liste))
                        {
                            continue;
                        }
                        Size pikselden = ilkBoylar[gorsel];
                        Size yeniden = boylar[gorsel];
                        // Word boxes scale with the size change; a preview 1000 pixels wide
                        // rendered at 2500 gives a factor of 2.5.
                        olcekliKelimeler[gorsel] = pikselden == yeniden ? liste
                            : Olcekli(liste, (double)yeniden.Width / pikselden.Width, (double)yeniden.Height / pikselden.Height);
                    }
                }
                foreach (List<PdfYer> yuz in yerler)
                {
                    foreach (PdfYer y in yuz)
                    {
                        // Placements keep their millimetre positions but report the new pixel
                        // sizes.
                        Size boy = boylar[y.Gorsel];
                        y.PikselGenislik = boy.Width;
                        y.PikselYukseklik = boy.Height;
                    }
                }
                return PdfSayfaListesi(analiz, yerler, olcekliKelimeler, katman, 0, true);
            }
        }

        public static long Tahmin(KopyaBaskisi b, int dpi)
        {
            return Tahmin(b, null, dpi);
        }

        public static long Tahmin(KopyaBaskisi b, BaskiKatmani katman, int dpi)
        {
            // Estimates by building the full PDF and returning its length.
            return Pdf(b, null, katman, dpi).LongLength;
        }

        internal static List<List<PdfYer>> PdfYerleri(KopyaBaskisi b)
        {
            // The area-selection state is checked before the null checks, so such a baskı gets the
            // more specific message.
            if (b != null && b.Isaretlenecek)
            {
                throw new InvalidOperationException("Önce alanları seçin.");
            }
            if (b == null || b.Yerlesim == null)
            {
                throw new ArgumentNullException("b");
            }
            var sonuc = new List<List<PdfYer>>();
            foreach (SigdirYuz yuz in b.Yerlesim.Yuzler)
            {
                var sayfaYerleri = new List<PdfYer>();
                foreach (SigdirYerlesim y in yuz.Yerlesimler)
                {
                    // Placements without an image, or with a non-positive size, are dropped from
                    // the page.
                    Image gorsel = b.Gorsel != null ? b.Gorsel(y) : null;
                    if (gorsel == null || y.GenislikMm <= 0 || y.YukseklikMm <= 0)
                    {
                        continue;
                    }
                    int gd = gorsel.Width, gy = gorsel.Height;
                    var yer = new PdfYer { Gorsel = gorsel, PikselGenislik = gd, PikselYukseklik = gy };
                    double x, yp, wMm, hMm;
                    // When KopyaYazdirma.PayliYer returns true, its position and size are used as
                    // they are.
                    if (KopyaYazdirma.PayliYer(gorsel, y.XMm, y.YMm, y.GenislikMm, y.YukseklikMm, out x, out yp, out wMm, out hMm))
                    {
                        yer.XMm = x;
                        yer.YMm = yp;
                        yer.GenislikMm = wMm;
                        yer.YukseklikMm = hMm;
                    }
                    else
                    {
                        // görsel kendi oranıyla alana sığdırılıp ortalanır
                        double katsayi = Math.Min(y.GenislikMm / gd, y.YukseklikMm / gy);
                        yer.GenislikMm = gd * katsayi;
                        yer.YukseklikMm = gy * katsayi;
                        yer.XMm = y.XMm + (y.GenislikMm - yer.GenislikMm) / 2;
                        yer.YMm = y.YMm + (y.YukseklikMm - yer.YukseklikMm) / 2;
                    }
                    yer.Aci = y.Aci;
                    sayfaYerleri.Add(yer);
                }
                sonuc.Add(sayfaYerleri);
            }
            return sonuc;
        }

        internal static byte[] PdfYaz(KopyaBaskisi b, List<List<PdfYer>> yerler, string baslik, IDictionary<Image, List<PdfKelime>> kelimeler, BaskiKatmani katman, int dpi, bool yalnizOnbellek)
        {
            return PdfYazici.Yaz(PdfSayfaListesi(b, yerler, kelimeler, katman, dpi, yalnizOnbellek), baslik);
        }

        private static List<PdfSayfa> PdfSayfaListesi(KopyaBaskisi b, List<List<PdfYer>> yerler, IDictionary<Image, List<PdfKelime>> kelimeler, BaskiKatmani katman, int dpi, bool yalnizOnbellek)
        {
            var sayfalar = new List<PdfSayfa>();
            foreach (List<PdfYer> sayfaYerleri in yerler)
            {
                var sayfa = new PdfSayfa();
                foreach (PdfYer y in sayfaYerleri)
                {
                    int hdGenislik, hdYukseklik;
                    // When Kucult returns true, its pixel size becomes the JPEG cache key and word
                    // boxes are scaled to it; otherwise key 0 requests the image at its own size.
                    bool indirildi = PdfCozunurluk.Kucult(y.PikselGenislik, y.PikselYukseklik,
                        y.GenislikMm, y.YukseklikMm, dpi, out hdGenislik, out hdYukseklik);
                    var g = new PdfGorsel
                    {
                        Jpeg = YerJpeg(b, y.Gorsel, null, indirildi ? hdGenislik : 0, indirildi ? hdYukseklik : 0, yalnizOnbellek),
                        GenislikMm = y.GenislikMm,
                        YukseklikMm = y.YukseklikMm,
                        XMm = y.XMm,
                        YMm = y.YMm,
                        Aci = y.Aci
                    };
                    List<PdfKelime> kelimeListesi;
                    if (kelimeler != null && kelimeler.TryGetValue(y.Gorsel, out kelimeListesi))
                    {
                        g.Kelimeler = indirildi
                            ? Olcekli(kelimeListesi, (double)hdGenislik / y.PikselGenislik, (double)hdYukseklik / y.PikselYukseklik)
                            : kelimeListesi;
                    }
                    sayfa.Gorseller.Add(g);
                }
                // Every page of one baskı carries the same katman.
                sayfa.Katman = katman;
                sayfalar.Add(sayfa);
            }
            return sayfalar;
        }

        internal static long[] Tahminler(KopyaBaskisi b, List<List<PdfYer>> yerler, string baslik, BaskiKatmani katman, int[] dpiler, Func<Image, Bitmap> kopyala)
        {
            return Tahminler(b, yerler, baslik, katman, dpiler, kopyala, null);
        }

        // Her dpi için PDF boyutu tahmini; görselin kopyası alınamazsa null.
        // ara: yüksek çözünürlük tahminlerinden önce bilinen değerler bildirilir.
        internal static long[] Tahminler(KopyaBaskisi b, List<List<PdfYer>> yerler, string baslik, BaskiKatmani katman, int[] dpiler, Func<Image, Bitmap> kopyala, Action<long[]> ara)
        {
            if (b == null || yerler == null || dpiler == null)
            {
                // Every null argument is reported under the name "b".
                throw new ArgumentNullException("b");
            }
            // Distinct images in first-seen order, compared by reference.
            var gorseller = new List<Image>();
            foreach (List<PdfYer> yuz in yerler)
            {
                foreach (PdfYer y in yuz)
                {
                    if (!gorseller.Contains(y.Gorsel))
                    {
                        gorseller.Add(y.Gorsel);
                    }
                }
            }
            foreach (Image gorsel in gorseller)
            {
                Bitmap kopya = null;
                try
                {
                    foreach (int dpi in dpiler)
                    {
                        // High DPIs are pre-encoded as dpi 0, which fills the own-size JPEGs that
                        // the pdf0 step below needs.
                        int hedefDpi = PdfCozunurluk.Yuksek(dpi) ? 0 : dpi;
                        foreach (List<PdfYer> yuz in yerler)
                        {
                            foreach (PdfYer y in yuz)
                            {
                                if (y.Gorsel != gorsel)
                                {
                                    continue;
                                }
                                int gw, gh;
                                if (!PdfCozunurluk.Kucult(y.PikselGenislik, y.PikselYukseklik, y.GenislikMm, y.YukseklikMm, hedefDpi, out gw, out gh))
                                {
                                    gw = 0;
                                    gh = 0;
                                }
                                // Sizes already in the JPEG cache are skipped, so repeated calls
                                // only encode what is new.
                                if (Onbellekte(b, gorsel, gw, gh))
                                {
                                    continue;
                                }
                                // The copy is made at most once per image and disposed in the
                                // finally; if it cannot be made, the whole estimate is null.
                                if (kopya == null)
                                {
                                    kopya = kopyala != null ? kopyala(gorsel) : PdfCozunurluk.Kopya(gorsel);
                                    if (kopya == null)
                                    {
                                        return null;
                                    }
                                }
                                // Called only to fill the cache; the JPEG itself is read back
                                // later through PdfYaz.
                                YerJpeg(b, gorsel, kopya, gw, gh, false);
                            }
                        }
                    }
                }
                finally
                {
                    if (kopya != null)
                    {
                        kopya.Dispose();
                    }
                }
            }
            var sonuc = new long[dpiler.Length];
            bool yuksekVar = false;
            for (int p = 0; p < dpiler.Length; p++)
            {
                if (PdfCozunurluk.Yuksek(dpiler[p]))
                {
                    yuksekVar = true;
                }
                else
                {
                    // Lower DPIs are measured by writing the real PDF from cache only, so they are
                    // exact.
                    sonuc[p] = PdfYaz(b, yerler, baslik, null, katman, dpiler[p], true).LongLength;
                }
            }
            if (!yuksekVar)
            {
                return sonuc;
            }
            if (ara != null)
            {
                // ara receives a copy in which the high-DPI entries are still 0.
                ara((long[])sonuc.Clone());
            }
            // pdf0 is the PDF size with every image at its preview resolution, the base for each
            // high estimate.
            long pdf0 = PdfYaz(b, yerler, baslik, null, katman, 0, true).LongLength;
            for (int r = 0; r < dpiler.Length; r++)
            {
                if (PdfCozunurluk.Yuksek(dpiler[r]))
                {
                    try
                    {
                        sonuc[r] = YuksekTahmin(b, yerler, pdf0, dpiler[r]);
                    }
                    catch (Exception)
                    {
                        // A failed estimate is reported as −1 and leaves the others intact.
                        sonuc[r] = -1L;
                    }
                }
            }
            return sonuc;
        }

        // Yüksek çözünürlükte PDF boyutu: en küçük görsel örnek olarak kodlanıp piksel
        // başına bayt bütün görsellere uygulanır.
        internal static long YuksekTahmin(KopyaBaskisi b, List<List<PdfYer>> yerler, long pdf0, int dpi)
        {
            var boylar = new Dictionary<Image, Size>();
            var pikseller = new List<long>();
            // Starts from pdf0, removes each re-renderable image's preview JPEG and adds an
            // estimate for it at the new DPI; other images keep their preview bytes.
            long kalan = pdf0;
            long enAz = long.MaxValue;
            GorselKaynagi ornek = null;
            int ornekDpi = 0;
            foreach (Image gorsel in TekGorseller(yerler, boylar))
            {
                GorselKaynagi k = Kaynak(b, gorsel);
                if (k == null)
                {
                    continue;
                }
                kalan -= YerJpeg(b, gorsel, null, 0, 0, true).LongLength;
                int eDpi = SinirliDpi(k.GorselGenislikMm, k.GorselYukseklikMm, dpi);
                // Pixel count at the DPI that Hazir would really use after the cap.
                long piksel = (long)Piksel(k.GorselGenislikMm, eDpi) * Piksel(k.GorselYukseklikMm, eDpi);
                pikseller.Add(piksel);
                // The smallest image becomes the sample, keeping the single test encode cheap.
                if (piksel < enAz)
                {
                    enAz = piksel;
                    ornek = k;
                    ornekDpi = eDpi;
                }
            }
            if (ornek == null)
            {
                return pdf0;
            }
            // Caps the sample by cutting its centre. Example: 48 million pixels gives kesir
            // √(12/48) = 0.5, so a quarter of the area is encoded.
            double kesir = enAz > OlcuSiniri ? Math.Sqrt((double)OlcuSiniri / enAz) : 1;
            double baytPiksel;
            using (Bitmap bmp = Hazir(b.Icerik, ornek, ornekDpi, kesir))
            {
                byte[] jpeg = PdfCozunurluk.Kodla(bmp);
                if (KatmanliMi(ornek))
                {
                    jpeg = KatmanliPdf.Kodla(bmp, ornekDpi, jpeg.LongLength) ?? jpeg;
                }
                // Bytes per pixel of the sample, including the layered encoding when that applies.
                baytPiksel = jpeg.LongLength / ((double)bmp.Width * bmp.Height);
            }
            double toplam = kalan;
            foreach (long p in pikseller)
            {
                toplam += baytPiksel * p;
            }
            // Example: pdf0 1,000,000 with 600,000 of preview JPEGs gives 400,000; two images of
            // 10 million pixels at 0.1 byte per pixel add 2,000,000, for 2,400,000.
            return (long)Math.Round(toplam);
        }

        internal static bool KatmanliMi(GorselKaynagi k)
        {
            // Layered encoding applies only to belge renders with the "otomatik" filter.
            return k != null && k.Belge && k.Filtre == "otomatik";
        }

        internal static bool KatmanliMi(KopyaBaskisi b, Image gorsel)
        {
            GorselKaynagi k;
            return b != null && gorsel != null && b.Kaynaklar.TryGetValue(gorsel, out k) && KatmanliMi(k);
        }

        internal static GorselKaynagi Kaynak(KopyaBaskisi b, Image img)
        {
            GorselKaynagi k;
            // Images not recorded in Kaynaklar, or without a page, cannot be rendered again and
            // give null.
            if (b == null || b.Icerik == null || img == null || !b.Kaynaklar.TryGetValue(img, out k) || k == null || k.Sayfa == null)
            {
                return null;
            }
            bool perspektif = k.Sayfa.Koseler != null && k.Sayfa.Koseler.Length == 8;
            if (!perspektif && !k.Olcekle)
            {
                return null; // ham tam çözünürlük görseller yeniden hazırlanmaz
            }
            return k;
        }

        // Görsel 60 MP'yi aşmayacak en yüksek dpi'ye düşürülür.
        internal static int SinirliDpi(double wMm, double hMm, int dpi)
        {
            // Pixel counts use the same Piksel rounding as Hazir, so the check matches the real
            // render.
            long maks = (long)Piksel(wMm, dpi) * Piksel(hMm, dpi);
            if (maks <= PdfCozunurluk.PikselSiniri)
            {
                return dpi;
            }
            // The square-root ratio gives a first guess; if the pixel count at dpi is four times
            // the limit it starts at half the dpi. The loops then correct rounding, stepping down
            // until it fits and up while dpi + 1 still fits below the request.
            int s = (int)Math.Floor(dpi * Math.Sqrt((double)PdfCozunurluk.PikselSiniri / maks));
            while (s > 1 && (long)Piksel(wMm, s) * Piksel(hMm, s) > PdfCozunurluk.PikselSiniri)
            {
                s--;
            }
            while (s + 1 < dpi && (long)Piksel(wMm, s + 1) * Piksel(hMm, s + 1) <= PdfCozunurluk.PikselSiniri)
            {
                s++;
            }
            return Math.Max(1, s);
        }

        // görselin kaynak fotoğraftaki gerçek dpi'si
        internal static double GorselFotoDpi(GorselKaynagi k)
        {
            // Source pixels per millimetre times 25.4; 3000 pixels over 150 mm gives 508 dpi.
            if (k == null || k.Sayfa == null)
            {
                return 0;
            }
            double[] kose = DuzCekim.Koseler(k.Sayfa);
            bool perspektif = kose != null && kose.Length == 8;
            double en = perspektif
                ? (Uzaklik(kose[0], kose[1], kose[2], kose[3]) + Uzaklik(kose[6], kose[7], kose[4], kose[5])) / 2
                : k.FotoGenislik;
            double boy = perspektif
                ? (Uzaklik(kose[0], kose[1], kose[6], kose[7]) + Uzaklik(kose[2], kose[3], kose[4], kose[5])) / 2
                : k.FotoYukseklik;
            // Rotation swaps the millimetre sides so they line up with the unrotated photo axes.
            bool d = k.Sayfa.Dondur == 90 || k.Sayfa.Dondur == 270;
            double wMm = d ? k.YukseklikMm : k.GenislikMm;
            double hMm = d ? k.GenislikMm : k.YukseklikMm;
            if (en <= 0 || boy <= 0 || wMm <= 0 || hMm <= 0)
            {
                return 0;
            }
            // perspektif ve ölçekli görseller sığdırılır, diğerleri taşar
            double dpiX = en / wMm * 25.4, dpiY = boy / hMm * 25.4;
            return perspektif || k.Olcekle ? Math.Min(dpiX, dpiY) : Math.Max(dpiX, dpiY);
        }

        // yerleşimdeki görsellerin en düşük fotoğraf dpi'si
        internal static int FotoDpi(KopyaBaskisi b)
        {
            if (b == null || b.Yerlesim == null || b.Gorsel == null)
            {
                return 0;
            }
            // Keeps the lowest positive value; 0 means no image had a measurable source.
            double min = 0;
            foreach (SigdirYuz yuz in b.Yerlesim.Yuzler)
            {
                foreach (SigdirYerlesim y in yuz.Yerlesimler)
                {
                    Image gorsel = b.Gorsel(y);
                    GorselKaynagi k;
                    if (gorsel == null || !b.Kaynaklar.TryGetValue(gorsel, out k))
                    {
                        continue;
                    }
                    double d = GorselFotoDpi(k);
                    if (d > 0 && (min == 0 || d < min))
                    {
                        min = d;
                    }
                }
            }
            return (int)Math.Round(min, MidpointRounding.AwayFromZero);
        }

        internal static double[] OrtaBolum(double[] k, double kesir)
        {
            // dörtgenin ortadaki kesir kadarlık bölümü (çift doğrusal enterpolasyon)
            double u = (1 - kesir) / 2, v = (1 + kesir) / 2;
            var o = new double[8];
            Nokta(k, u, u, o, 0);
            Nokta(k, v, u, o, 2);
            Nokta(k, v, v, o, 4);
            Nokta(k, u, v, o, 6);
            return o;
        }

        private static void Nokta(double[] k, double u, double v, double[] o, int i)
        {
            for (int x = 0; x < 2; x++)
            {
                // Bilinear blend with corner 0 at (0,0), 1 at (1,0), 2 at (1,1) and 3 at (0,1).
                o[i + x] = k[x] * (1 - u) * (1 - v) + k[2 + x] * u * (1 - v) + k[4 + x] * u * v + k[6 + x] * (1 - u) * v;
            }
        }

        private static List<Image> TekGorseller(List<List<PdfYer>> yerler, Dictionary<Image, Size> boylar)
        {
            var sonuc = new List<Image>();
            foreach (List<PdfYer> yuz in yerler)
            {
                foreach (PdfYer y in yuz)
                {
                    // boylar doubles as the seen set; only the first placement's pixel size is
                    // recorded per image.
                    if (!boylar.ContainsKey(y.Gorsel))
                    {
                        boylar[y.Gorsel] = new Size(y.PikselGenislik, y.PikselYukseklik);
                        sonuc.Add(y.Gorsel);
                    }
                }
            }
            return sonuc;
        }

        private static long OnbellekAnahtari(int g, int h)
        {
            // Packs width into the high 32 bits and height into the low ones as unsigned; (0, 0)
            // is 0, and 1200 × 800 gives 1200 × 2^32 + 800.
            return (long)g << 32 | (uint)h;
        }

        private static bool Onbellekte(KopyaBaskisi b, Image gorsel, int g, int h)
        {
            // The dictionary itself serves as the lock, the same one YerJpeg uses.
            lock (b.PdfJpegleri)
            {
                Dictionary<long, byte[]> boylu;
                return b.PdfJpegleri.TryGetValue(gorsel, out boylu) && boylu.ContainsKey(OnbellekAnahtari(g, h));
            }
        }

        // Görselin verilen boydaki JPEG'i (g <= 0: kendi boyu); önbellekte yoksa kodlanıp saklanır.
        internal static byte[] YerJpeg(KopyaBaskisi b, Image gorsel, Image kaynak, int g, int h, bool yalnizOnbellek)
        {
            // Looks up under the lock, encodes outside it, and inserts under the lock again, so
            // slow encoding never blocks readers.
            long anahtar = OnbellekAnahtari(g, h);
            Dictionary<long, byte[]> boylu;
            byte[] jpeg;
            lock (b.PdfJpegleri)
            {
                if (b.PdfJpegleri.TryGetValue(gorsel, out boylu) && boylu.TryGetValue(anahtar, out jpeg))
                {
                    return jpeg;
                }
            }
            // Estimate paths pass true and must never trigger encoding, so a miss throws instead.
            if (yalnizOnbellek)
            {
                throw new InvalidOperationException("Tahmin için görsel önbellekte yok.");
            }
            // kaynak may be a separate copy to encode from, but the cache entry is still stored
            // under gorsel.
            Image kaynakGorsel = kaynak ?? gorsel;
            if (g <= 0)
            {
                jpeg = PdfCozunurluk.Kodla(kaynakGorsel);
                if (KatmanliMi(b, gorsel))
                {
                    jpeg = KatmanliPdf.Kodla(kaynakGorsel, Dpi, jpeg.LongLength) ?? jpeg;
                }
            }
            else
            {
                using (Bitmap kucuk = PdfCozunurluk.Olcekle(kaynakGorsel, g, h))
                {
                    jpeg = PdfCozunurluk.Kodla(kucuk);
                }
                if (KatmanliMi(b, gorsel))
                {
                    jpeg = KatmanliPdf.Kodla(kaynakGorsel, Dpi, jpeg.LongLength, g, h) ?? jpeg;
                }
            }
            lock (b.PdfJpegleri)
            {
                if (!b.PdfJpegleri.TryGetValue(gorsel, out boylu))
                {
                    boylu = new Dictionary<long, byte[]>();
                    b.PdfJpegleri[gorsel] = boylu;
                }
                byte[] onceki;
                // If another thread stored the same size first, its bytes are returned, so every
                // caller gets the same array.
                if (boylu.TryGetValue(anahtar, out onceki))
                {
                    return onceki;
                }
                boylu[anahtar] = jpeg;
            }
            return jpeg;
        }

        private static List<PdfKelime> Olcekli(List<PdfKelime> l, double sx, double sy)
        {
            // A null list gives null, and null entries are kept so indices still line up.
            if (l == null)
            {
                return null;
            }
            var sonuc = new List<PdfKelime>(l.Count);
            foreach (PdfKelime k in l)
            {
                if (k == null)
                {
                    sonuc.Add(null);
                    continue;
                }
                sonuc.Add(new PdfKelime
                {
                    Metin = k.Metin,
                    X = k.X * sx,
                    Y = k.Y * sy,
                    Genislik = k.Genislik * sx,
                    Yukseklik = k.Yukseklik * sy
                });
            }
            return sonuc;
        }

        private static readonly DateTime Epok = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Turns the parallel pre-rendering of belge pages on or off for all callers.
        /// </summary>
        internal static bool ParalelHazirlik = true;

        /// <summary>
        /// Guards onbellek, onbellekSira and onbellekBayt together; every cache read and write
        /// takes it.
        /// </summary>
        private static readonly object onbellekKilidi = new object();
        /// <summary>
        /// Maps a key to its node in onbellekSira, so a hit can move the node to the front in
        /// constant time.
        /// </summary>
        private static readonly Dictionary<string, LinkedListNode<OnbellekGirdisi>> onbellek = new Dictionary<string, LinkedListNode<OnbellekGirdisi>>();
        /// <summary>
        /// Front is the most recently used entry and back the next one to be evicted.
        /// </summary>
        private static readonly LinkedList<OnbellekGirdisi> onbellekSira = new LinkedList<OnbellekGirdisi>();
        private sealed class OnbellekGirdisi
        {
            /// <summary>
            /// The key is stored so eviction from the list can remove the dictionary entry too.
            /// </summary>
            public string Anahtar;
            public Bitmap Gorsel;
            /// <summary>
            /// The photo size and skew are kept so a cache hit can restore them into the
            /// GorselKaynagi.
            /// </summary>
            public int FotoGenislik, FotoYukseklik;
            public double Egim;
            public long Bayt;
        }

        // ön-hazırlık sonucu
        private sealed class OnHazir
        {
            /// <summary>
            /// Bitmap handed to Isle, which takes ownership; unused ones are disposed by Hazirla.
            /// </summary>
            public Bitmap Gorsel;
            public int FotoGenislik, FotoYukseklik;
            public double Egim;
        }
    }
}
