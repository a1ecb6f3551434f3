using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace SeldeTor
{
    internal static class TaramaDeposu
    {
        private const string BaslikDosyasi = "baslik.json";
        private const string DurumDosyasi = "durum.json";
        private const string CopKlasoru = ".cop";
        private const string KayitOnEki = "tarama-";
        private const long JpegKalite = 90L;

        private static readonly object kilit = new object();
        private static readonly DateTime Epok = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static List<TaramaKaydi> Liste(string kok)
        {
            var sonuc = new List<TaramaKaydi>();
            if (string.IsNullOrEmpty(kok) || !Directory.Exists(kok))
            {
                return sonuc;
            }
            foreach (string klasor in Directory.GetDirectories(kok))
            {
                if (Path.GetFileName(klasor).StartsWith(".", StringComparison.Ordinal) || !File.Exists(Path.Combine(klasor, BaslikDosyasi)))
                {
                    continue;
                }
                try
                {
                    int dosyaSayisi;
                    TaramaKaydi k = KayitBilgisi(klasor, BaslikOku(klasor, out dosyaSayisi));
                    k.DosyaSayisi = dosyaSayisi;
                    sonuc.Add(k);
                }
                catch (IcerikHatasi)
                {
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            sonuc.Sort(delegate(TaramaKaydi a, TaramaKaydi b) { return b.Zaman.CompareTo(a.Zaman); });
            return sonuc;
        }

        public static TaramaIcerigi BaslikOku(string klasor)
        {
            int dosyaSayisi;
            return BaslikOku(klasor, out dosyaSayisi);
        }

        private static TaramaIcerigi BaslikOku(string klasor, out int dosyaSayisi)
        {
            string yol = Path.Combine(klasor, BaslikDosyasi);
            if (!File.Exists(yol))
            {
                throw new IcerikHatasi("Kayıt bulunamadı ya da eksik.");
            }
            string json;
            IDictionary<string, object> s = JsonCoz(File.ReadAllBytes(yol), out json);
            List<long> boylar = Boylar(s);
            dosyaSayisi = boylar != null ? boylar.Count : 0;
            TaramaIcerigi ic = IcerikKur(s, dosyaSayisi);
            object zaman;
            if (!s.TryGetValue("zaman", out zaman) || !Sayi(zaman))
            {
                throw new IcerikHatasi("Zaman geçersiz.");
            }
            ic.ZamanMs = Convert.ToInt64(zaman, CultureInfo.InvariantCulture);
            ic.BaslikJson = json;
            return ic;
        }

        public static TaramaIcerigi Coz(byte[] veri, long zamanMs)
        {
            if (veri == null || veri.Length < 4)
            {
                throw new IcerikHatasi("İçerik eksik.");
            }
            long n = ((long)veri[0] << 24) | ((long)veri[1] << 16) | ((long)veri[2] << 8) | veri[3];
            if (n < 2 || 4 + n > veri.Length)
            {
                throw new IcerikHatasi("Başlık eksik.");
            }
            byte[] jsonVeri = new byte[n];
            Buffer.BlockCopy(veri, 4, jsonVeri, 0, (int)n);
            string json;
            IDictionary<string, object> s = JsonCoz(jsonVeri, out json);
            List<long> boylar = Boylar(s) ?? new List<long>();
            long kalan = veri.Length - 4 - n;
            long toplam = 0;
            foreach (long b in boylar)
            {
                toplam += b;
            }
            if (toplam != kalan)
            {
                throw new IcerikHatasi("Dosya boyları tutmuyor.");
            }
            var dosyalar = new List<byte[]>(boylar.Count);
            long yer = 4 + n;
            foreach (long b in boylar)
            {
                byte[] d = new byte[b];
                Buffer.BlockCopy(veri, (int)yer, d, 0, (int)b);
                dosyalar.Add(d);
                yer += b;
            }
            TaramaIcerigi ic = IcerikKur(s, dosyalar.Count);
            for (int i = 0; i < dosyalar.Count; i++)
            {
                if (ic.Tur == "pdf" ? !PdfMi(dosyalar[i]) : !JpegMi(dosyalar[i]))
                {
                    throw new IcerikHatasi("Dosya " + i.ToString(CultureInfo.InvariantCulture) + (ic.Tur == "pdf" ? " PDF değil." : " JPEG değil."));
                }
            }
            if (ic.Tur == "pdf" && dosyalar.Count != 1)
            {
                throw new IcerikHatasi("PDF tek dosya olmalı.");
            }
            ic.ZamanMs = zamanMs;
            ic.Dosyalar = dosyalar;
            ic.BaslikJson = json;
            return ic;
        }

        public static TaramaKaydi KayitBilgisi(string klasor, TaramaIcerigi ic)
        {
            var k = new TaramaKaydi();
            k.Klasor = klasor;
            k.Kimlik = Path.GetFileName(klasor.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            k.Tur = ic.Tur;
            k.Ad = ic.Ad;
            k.Filtre = ic.Filtre;
            k.Zaman = Epok.AddMilliseconds(ic.ZamanMs);
            k.ListeAdi = ic.ListeAdi;
            k.IsaretlenecekVar = ic.IsaretlenecekVar;
            if (ic.Ogeler != null)
            {
                k.OgeSayisi = ic.Ogeler.Count;
                foreach (TaramaOgesi og in ic.Ogeler)
                {
                    k.SayfaSayisi += og.Sayfalar != null ? og.Sayfalar.Count : 0;
                }
            }
            k.DosyaSayisi = ic.Dosyalar != null ? ic.Dosyalar.Count : DiskteDosyaSayisi(klasor);
            DurumOku(k);
            return k;
        }

        public static TaramaKaydi Kaydet(string kok, TaramaIcerigi ic, byte[] gonderi)
        {
            string ad = gonderi != null && gonderi.Length > 0 ? KayitOnEki + GoruntuAktarim.Hex(gonderi, 0, gonderi.Length) : YeniAd();
            lock (kilit)
            {
                string klasor = Path.Combine(kok, ad);
                if (File.Exists(Path.Combine(klasor, BaslikDosyasi)))
                {
                    return KayitBilgisi(klasor, BaslikOku(klasor));
                }
                return YeniYaz(kok, ad, ic, ic.Dosyalar);
            }
        }

        public static TaramaKaydi YeniBelge(string kok, string ad, string tur, object boyut, List<byte[]> goruntuler, bool koseAra, ICollection<byte[]> hazirJpegler)
        {
            var dosyalar = new List<byte[]>();
            TaramaOgesi og = OgeKur(ad, tur, boyut, goruntuler, koseAra, hazirJpegler, dosyalar);
            TaramaIcerigi ic = YerelIcerik(ad, new List<TaramaOgesi> { og });
            lock (kilit)
            {
                return YeniYaz(kok, YeniAd(), ic, dosyalar);
            }
        }

        public static TaramaKaydi BosBelge(string kok, string ad)
        {
            return YerelKayit(kok, ad, new List<byte[]> { BosSayfa() });
        }

        public static TaramaKaydi YerelKayit(string kok, string ad, List<byte[]> sayfalar)
        {
            var og = new TaramaOgesi { Ad = ad, Tur = "belge", BelgeBoyut = "tam", Sayfalar = new List<TaramaSayfasi>() };
            for (int i = 0; i < sayfalar.Count; i++)
            {
                og.Sayfalar.Add(new TaramaSayfasi { Dosya = i, Rol = "sayfa", Isaretli = true });
            }
            TaramaIcerigi ic = YerelIcerik(ad, new List<TaramaOgesi> { og });
            lock (kilit)
            {
                return YeniYaz(kok, YeniAd(), ic, sayfalar);
            }
        }

        public static TaramaKaydi YeniKayit(string kok, string ad, PanoOgeleri veri)
        {
            TaramaIcerigi ic = YerelIcerik(ad, OgeKopyalari(veri.Ogeler, 0));
            lock (kilit)
            {
                return YeniYaz(kok, YeniAd(), ic, veri.Dosyalar ?? new List<byte[]>());
            }
        }

        public static TaramaKaydi KayittanYeni(string kok, string kaynak, string ad)
        {
            TaramaIcerigi ic = IcerikOku(kaynak);
            ic.Ad = ad;
            ic.ZamanMs = SifreliIleti.SimdiMs();
            ic.EkIstek = null;
            lock (kilit)
            {
                return YeniYaz(kok, YeniAd(), ic, ic.Dosyalar);
            }
        }

        public static TaramaIcerigi OgeEkle(string klasor, string ad, string tur, object boyut, List<byte[]> goruntuler, bool koseAra, ICollection<byte[]> hazirJpegler)
        {
            var dosyalar = new List<byte[]>();
            TaramaOgesi og = OgeKur(ad, tur, boyut, goruntuler, koseAra, hazirJpegler, dosyalar);
            return Ekle(klasor, new List<TaramaOgesi> { og }, dosyalar);
        }

        public static TaramaIcerigi KayittanEkle(string klasor, string kaynak)
        {
            TaramaIcerigi ic = IcerikOku(kaynak);
            return Ekle(klasor, ic.Ogeler, ic.Dosyalar);
        }

        public static TaramaIcerigi PanodanEkle(string klasor, PanoOgeleri veri)
        {
            return Ekle(klasor, veri.Ogeler, veri.Dosyalar ?? new List<byte[]>());
        }

        public static TaramaIcerigi IcerikEkle(string klasor, TaramaIcerigi icerik, List<byte[]> dosyalar)
        {
            return Ekle(klasor, icerik.Ogeler, dosyalar ?? new List<byte[]>());
        }

        public static PanoOgeleri OgeleriAl(string klasor, List<OgeParcasi> parcalar)
        {
            TaramaIcerigi ic = IcerikOku(klasor);
            var veri = new PanoOgeleri { Ogeler = new List<TaramaOgesi>(), Dosyalar = new List<byte[]>() };
            var yeniNo = new Dictionary<int, int>();
            foreach (OgeParcasi p in parcalar)
            {
                TaramaOgesi kaynak = ic.Ogeler[p.KayitOgesi];
                TaramaOgesi og = OgeKopyasi(kaynak, 0);
                if (p.Sayfalar != null)
                {
                    og.Sayfalar = new List<TaramaSayfasi>();
                    foreach (int s in p.Sayfalar)
                    {
                        og.Sayfalar.Add(SayfaKopyasi(kaynak.Sayfalar[s], 0));
                    }
                }
                foreach (TaramaSayfasi sy in og.Sayfalar)
                {
                    int no;
                    if (!yeniNo.TryGetValue(sy.Dosya, out no))
                    {
                        no = veri.Dosyalar.Count;
                        veri.Dosyalar.Add(ic.Dosyalar[sy.Dosya]);
                        yeniNo[sy.Dosya] = no;
                    }
                    sy.Dosya = no;
                }
                veri.Ogeler.Add(og);
            }
            return veri;
        }

        public static void OgeleriYaz(string klasor, List<TaramaOgesi> ogeler, string tur)
        {
            IcerikGeriYaz(klasor, ogeler, tur);
        }

        public static void IcerikGeriYaz(string klasor, List<TaramaOgesi> ogeler, string tur)
        {
            lock (kilit)
            {
                int dosyaSayisi;
                TaramaIcerigi ic = BaslikOku(klasor, out dosyaSayisi);
                DosyalariDenetle(ogeler, dosyaSayisi);
                ic.Ogeler = OgeKopyalari(ogeler, 0);
                ic.Tur = tur ?? ic.Tur;
                BaslikYaz(klasor, ic, dosyaSayisi);
            }
        }

        public static void KoseleriYaz(string klasor, List<KoseGuncellemesi> guncellemeler)
        {
            KoseleriYaz(klasor, guncellemeler, null);
        }

        public static void KoseleriYaz(string klasor, List<KoseGuncellemesi> guncellemeler, List<TaramaOgesi> yeniOgeler)
        {
            lock (kilit)
            {
                int dosyaSayisi;
                TaramaIcerigi ic = BaslikOku(klasor, out dosyaSayisi);
                if (guncellemeler != null)
                {
                    foreach (KoseGuncellemesi g in guncellemeler)
                    {
                        TaramaSayfasi sy = ic.Ogeler[g.OgeNo].Sayfalar[g.SayfaNo];
                        sy.Koseler = g.Koseler != null ? (double[])g.Koseler.Clone() : null;
                        sy.Isaretli = g.Isaretli;
                    }
                }
                if (yeniOgeler != null)
                {
                    DosyalariDenetle(yeniOgeler, dosyaSayisi);
                    ic.Ogeler.AddRange(OgeKopyalari(yeniOgeler, 0));
                }
                BaslikYaz(klasor, ic, dosyaSayisi);
            }
        }

        public static TaramaIcerigi YuzuDegistir(string klasor, int ogeNo, int sayfaNo, byte[] jpeg, TaramaSayfasi yeni)
        {
            lock (kilit)
            {
                int dosyaSayisi;
                TaramaIcerigi ic = BaslikOku(klasor, out dosyaSayisi);
                DosyaYaz(klasor, dosyaSayisi, jpeg);
                TaramaSayfasi sy = SayfaKopyasi(yeni, 0);
                sy.Dosya = dosyaSayisi;
                sy.Rol = ic.Ogeler[ogeNo].Sayfalar[sayfaNo].Rol;
                ic.Ogeler[ogeNo].Sayfalar[sayfaNo] = sy;
                BaslikYaz(klasor, ic, dosyaSayisi + 1);
                return ic;
            }
        }

        public static void DurumYaz(TaramaKaydi k)
        {
            var s = new Dictionary<string, object>();
            s["ad"] = string.IsNullOrEmpty(k.VerilenAd) ? null : k.VerilenAd;
            s["yazdirma"] = k.YazdirmaZamani != DateTime.MinValue ? (object)Ms(k.YazdirmaZamani) : null;
            s["nusha"] = k.YazdirmaNusha;
            s["pdf"] = k.PdfZamani != DateTime.MinValue ? (object)Ms(k.PdfZamani) : null;
            lock (kilit)
            {
                AtomikYaz(Path.Combine(k.Klasor, DurumDosyasi), new UTF8Encoding(false).GetBytes(new JavaScriptSerializer().Serialize(s)));
            }
        }

        public static List<string> CopeTasi(string kok, List<string> kimlikler)
        {
            var tasinan = new List<string>();
            string cop = Path.Combine(kok, CopKlasoru);
            lock (kilit)
            {
                foreach (string kimlik in kimlikler)
                {
                    if (!KimlikGecerli(kimlik) || !Directory.Exists(Path.Combine(kok, kimlik)))
                    {
                        continue;
                    }
                    try
                    {
                        Directory.CreateDirectory(cop);
                        string hedef = Path.Combine(cop, kimlik);
                        if (Directory.Exists(hedef))
                        {
                            Directory.Delete(hedef, true);
                        }
                        Directory.Move(Path.Combine(kok, kimlik), hedef);
                        tasinan.Add(kimlik);
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
            return tasinan;
        }

        public static List<string> CoptenGeriAl(string kok, List<string> kimlikler)
        {
            var geri = new List<string>();
            string cop = Path.Combine(kok, CopKlasoru);
            lock (kilit)
            {
                foreach (string kimlik in kimlikler)
                {
                    if (!KimlikGecerli(kimlik) || !Directory.Exists(Path.Combine(cop, kimlik)) || Directory.Exists(Path.Combine(kok, kimlik)))
                    {
                        continue;
                    }
                    try
                    {
                        Directory.Move(Path.Combine(cop, kimlik), Path.Combine(kok, kimlik));
                        geri.Add(kimlik);
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
            return geri;
        }

        public static void CopuBosalt(string kok)
        {
            if (string.IsNullOrEmpty(kok))
            {
                return;
            }
            lock (kilit)
            {
                KlasorSil(Path.Combine(kok, CopKlasoru));
            }
        }

        public static void HepsiniSil(string kok, string[] kimlikler)
        {
            lock (kilit)
            {
                foreach (string kimlik in kimlikler)
                {
                    if (KimlikGecerli(kimlik))
                    {
                        KlasorSil(Path.Combine(kok, kimlik));
                    }
                }
            }
        }

        public static int Temizle(string kok, int gun, DateTime simdiUtc)
        {
            if (gun <= 0 || string.IsNullOrEmpty(kok))
            {
                return 0;
            }
            DateTime sinir = simdiUtc.AddDays(-gun);
            int silinen = 0;
            foreach (TaramaKaydi k in Liste(kok))
            {
                if (k.Zaman >= sinir)
                {
                    continue;
                }
                lock (kilit)
                {
                    if (KlasorSil(k.Klasor))
                    {
                        silinen++;
                    }
                }
            }
            return silinen;
        }

        public static void GruplariAc(TaramaIcerigi ic)
        {
            if (ic == null || ic.Ogeler == null)
            {
                return;
            }
            var sonuc = new List<TaramaOgesi>();
            foreach (TaramaOgesi og in ic.Ogeler)
            {
                if ((og.Tur != "kimlik" && og.Tur != "kart") || og.Sayfalar.FindAll(delegate(TaramaSayfasi s) { return s.Rol != "arka"; }).Count < 2)
                {
                    sonuc.Add(og);
                    continue;
                }
                TaramaOgesi grup = null;
                int sira = 0;
                foreach (TaramaSayfasi sy in og.Sayfalar)
                {
                    if (grup == null || sy.Rol != "arka")
                    {
                        sira++;
                        string ad = og.Ad;
                        if (sira > 1)
                        {
                            ad = (string.IsNullOrEmpty(og.Ad) ? (og.Tur == "kimlik" ? "Kimlik kartı" : "Kart") : og.Ad) + " " + sira.ToString(CultureInfo.InvariantCulture);
                        }
                        grup = new TaramaOgesi { Ad = ad, Tur = og.Tur, KartBoyut = og.KartBoyut, BelgeBoyut = og.BelgeBoyut, Sayfalar = new List<TaramaSayfasi>() };
                        sonuc.Add(grup);
                    }
                    grup.Sayfalar.Add(sy);
                }
                ic.Toplu = true;
            }
            ic.Ogeler = sonuc;
        }

        public static void KoseleriBul(TaramaIcerigi ic, List<TaramaSayfasi> bulunamayan)
        {
            if (ic == null || ic.Ogeler == null)
            {
                return;
            }
            foreach (TaramaOgesi og in ic.Ogeler)
            {
                foreach (TaramaSayfasi sy in og.Sayfalar)
                {
                    if (sy.Koseler != null)
                    {
                        continue;
                    }
                    if (og.Tur == "belge")
                    {
                        double[] k = KagitKoseleri(ic.Dosyalar[sy.Dosya]);
                        if (k != null)
                        {
                            sy.Koseler = k;
                            sy.Isaretli = true;
                        }
                    }
                    else if (!sy.Isaretli && bulunamayan != null)
                    {
                        bulunamayan.Add(sy);
                    }
                }
            }
            ic.IsaretlenecekVar = IsaretlenecekVar(ic.Ogeler);
        }

        public static double[] Yatayla(double[] k)
        {
            if (k == null || k.Length != 8)
            {
                return k;
            }
            var x = new double[4];
            var y = new double[4];
            for (int i = 0; i < 4; i++)
            {
                x[i] = k[i * 2];
                y[i] = k[i * 2 + 1];
            }
            double alan = 0;
            for (int i = 0; i < 4; i++)
            {
                alan += x[i] * y[(i + 1) % 4] - x[(i + 1) % 4] * y[i];
            }
            if (alan < 0)
            {
                Array.Reverse(x);
                Array.Reverse(y);
            }
            Func<int, double> kenar = delegate(int i)
            {
                int j = (i + 1) % 4;
                return Math.Sqrt((x[j] - x[i]) * (x[j] - x[i]) + (y[j] - y[i]) * (y[j] - y[i]));
            };
            int bas = kenar(0) + kenar(2) >= kenar(1) + kenar(3) ? 0 : 1;
            int karsi = bas + 2;
            double ustBas = y[bas] + y[(bas + 1) % 4];
            double ustKarsi = y[karsi % 4] + y[(karsi + 1) % 4];
            if (ustKarsi < ustBas)
            {
                bas = karsi % 4;
            }
            var r = new double[8];
            for (int i = 0; i < 4; i++)
            {
                r[i * 2] = x[(bas + i) % 4];
                r[i * 2 + 1] = y[(bas + i) % 4];
            }
            return r;
        }

        private static TaramaIcerigi Ekle(string klasor, List<TaramaOgesi> ogeler, List<byte[]> dosyalar)
        {
            lock (kilit)
            {
                int dosyaSayisi;
                TaramaIcerigi ic = BaslikOku(klasor, out dosyaSayisi);
                DosyalariDenetle(ogeler, dosyalar.Count);
                for (int i = 0; i < dosyalar.Count; i++)
                {
                    DosyaYaz(klasor, dosyaSayisi + i, dosyalar[i]);
                }
                bool bostu = ic.Ogeler.Count == 0;
                ic.Ogeler.AddRange(OgeKopyalari(ogeler, dosyaSayisi));
                if (!(bostu && ic.Ogeler.Count == 1 && ic.Ogeler[0].Tur == ic.Tur))
                {
                    ic.Tur = "dosya";
                }
                BaslikYaz(klasor, ic, dosyaSayisi + dosyalar.Count);
                return ic;
            }
        }

        private static TaramaKaydi YeniYaz(string kok, string ad, TaramaIcerigi ic, List<byte[]> dosyalar)
        {
            DosyalariDenetle(ic.Ogeler, dosyalar.Count);
            Directory.CreateDirectory(kok);
            string gecici = Path.Combine(kok, ".yeni-" + Guid.NewGuid().ToString("N"));
            string klasor = Path.Combine(kok, ad);
            Directory.CreateDirectory(gecici);
            try
            {
                for (int i = 0; i < dosyalar.Count; i++)
                {
                    DosyaYaz(gecici, i, dosyalar[i]);
                }
                BaslikYaz(gecici, ic, dosyalar.Count);
                Directory.Move(gecici, klasor);
            }
            catch
            {
                KlasorSil(gecici);
                throw;
            }
            TaramaKaydi k = KayitBilgisi(klasor, ic);
            k.DosyaSayisi = dosyalar.Count;
            return k;
        }

        private static TaramaIcerigi YerelIcerik(string ad, List<TaramaOgesi> ogeler)
        {
            var ic = new TaramaIcerigi();
            ic.Ad = ad;
            ic.Ogeler = ogeler;
            ic.Tur = ogeler.Count == 1 && (ogeler[0].Tur == "kimlik" || ogeler[0].Tur == "belge") ? ogeler[0].Tur : "dosya";
            ic.ZamanMs = SifreliIleti.SimdiMs();
            ic.IsaretlenecekVar = IsaretlenecekVar(ogeler);
            return ic;
        }

        private static TaramaOgesi OgeKur(string ad, string tur, object boyut, List<byte[]> goruntuler, bool koseAra, ICollection<byte[]> hazirJpegler, List<byte[]> dosyalar)
        {
            var og = new TaramaOgesi { Ad = ad, Tur = tur, Sayfalar = new List<TaramaSayfasi>() };
            if (tur == "kart")
            {
                double[] b = boyut as double[];
                og.KartBoyut = b != null && b.Length == 2 ? new double[] { b[0], b[1] } : new double[] { KirpmaVeri.KimlikG, KirpmaVeri.KimlikY };
            }
            else if (tur == "belge")
            {
                og.BelgeBoyut = boyut as string ?? "tam";
            }
            for (int i = 0; i < goruntuler.Count; i++)
            {
                byte[] jpeg = hazirJpegler != null && hazirJpegler.Contains(goruntuler[i]) ? goruntuler[i] : Jpeg(goruntuler[i]);
                var sy = new TaramaSayfasi { Dosya = dosyalar.Count, Isaretli = true };
                sy.Rol = tur == "belge" ? "sayfa" : (i == 0 ? "on" : "arka");
                if (koseAra && tur == "belge")
                {
                    sy.Koseler = KagitKoseleri(jpeg);
                }
                dosyalar.Add(jpeg);
                og.Sayfalar.Add(sy);
            }
            return og;
        }

        private static TaramaIcerigi IcerikKur(IDictionary<string, object> s, int dosyaSayisi)
        {
            var ic = new TaramaIcerigi();
            ic.Tur = Metin(s, "tur");
            if (string.IsNullOrEmpty(ic.Tur))
            {
                throw new IcerikHatasi("Tür geçersiz.");
            }
            ic.Ad = Metin(s, "ad");
            ic.Filtre = Metin(s, "filtre");
            ic.EkIstek = Metin(s, "istek");
            object o;
            if (s.TryGetValue("liste", out o) && o != null)
            {
                var liste = o as IDictionary<string, object>;
                object id;
                if (liste == null || !liste.TryGetValue("id", out id) || !Sayi(id))
                {
                    throw new IcerikHatasi("Liste geçersiz.");
                }
                ic.ListeId = Convert.ToInt64(id, CultureInfo.InvariantCulture);
                ic.ListeAdi = Metin(liste, "ad");
            }
            ic.Toplu = s.TryGetValue("toplu", out o) && o is bool && (bool)o;
            ic.Ogeler = new List<TaramaOgesi>();
            if (s.TryGetValue("ogeler", out o) && o != null)
            {
                var ogeler = o as IList;
                if (ogeler == null)
                {
                    throw new IcerikHatasi("Öğeler geçersiz.");
                }
                foreach (object oo in ogeler)
                {
                    ic.Ogeler.Add(OgeCoz(oo as IDictionary<string, object>, dosyaSayisi));
                }
            }
            ic.IsaretlenecekVar = IsaretlenecekVar(ic.Ogeler);
            return ic;
        }

        private static TaramaOgesi OgeCoz(IDictionary<string, object> s, int dosyaSayisi)
        {
            if (s == null)
            {
                throw new IcerikHatasi("Öğe geçersiz.");
            }
            var og = new TaramaOgesi { Ad = Metin(s, "ad"), Tur = Metin(s, "tur"), Sayfalar = new List<TaramaSayfasi>() };
            if (og.Tur != "kimlik" && og.Tur != "kart" && og.Tur != "belge")
            {
                throw new IcerikHatasi("Öğe türü geçersiz.");
            }
            object o;
            if (s.TryGetValue("boyut", out o) && o != null)
            {
                if (og.Tur == "belge")
                {
                    og.BelgeBoyut = o as string;
                }
                else if (og.Tur == "kart")
                {
                    og.KartBoyut = Dizi(o, 2);
                }
            }
            var sayfalar = s.TryGetValue("sayfalar", out o) ? o as IList : null;
            if (sayfalar == null)
            {
                throw new IcerikHatasi("Sayfalar geçersiz.");
            }
            foreach (object so in sayfalar)
            {
                var ss = so as IDictionary<string, object>;
                object d;
                if (ss == null || !ss.TryGetValue("dosya", out d) || !Sayi(d))
                {
                    throw new IcerikHatasi("Sayfa geçersiz.");
                }
                var sy = new TaramaSayfasi();
                sy.Dosya = Convert.ToInt32(d, CultureInfo.InvariantCulture);
                if (sy.Dosya < 0 || sy.Dosya >= dosyaSayisi)
                {
                    throw new IcerikHatasi("Sayfanın dosyası yok.");
                }
                sy.Rol = Metin(ss, "rol") ?? (og.Tur == "belge" ? "sayfa" : "on");
                if (ss.TryGetValue("koseler", out o) && o != null)
                {
                    sy.Koseler = Dizi(o, 8);
                }
                if (ss.TryGetValue("dondur", out o) && Sayi(o))
                {
                    sy.Dondur = Convert.ToInt32(o, CultureInfo.InvariantCulture);
                }
                if (ss.TryGetValue("egim", out o) && Sayi(o))
                {
                    sy.CekimEgimi = Convert.ToDouble(o, CultureInfo.InvariantCulture);
                }
                sy.Isaretli = ss.TryGetValue("isaretli", out o) && o is bool ? (bool)o : sy.Koseler != null || og.Tur == "belge";
                og.Sayfalar.Add(sy);
            }
            return og;
        }

        private static void BaslikYaz(string klasor, TaramaIcerigi ic, int dosyaSayisi)
        {
            var s = new Dictionary<string, object>();
            s["v"] = 1;
            s["tur"] = ic.Tur;
            s["ad"] = ic.Ad;
            s["filtre"] = ic.Filtre;
            s["zaman"] = ic.ZamanMs;
            if (ic.ListeId > 0)
            {
                s["liste"] = new Dictionary<string, object> { { "id", ic.ListeId }, { "ad", ic.ListeAdi } };
            }
            else
            {
                s["liste"] = null;
            }
            s["toplu"] = ic.Toplu;
            var ogeler = new List<object>();
            foreach (TaramaOgesi og in ic.Ogeler)
            {
                var o = new Dictionary<string, object>();
                o["ad"] = og.Ad;
                o["tur"] = og.Tur;
                o["boyut"] = og.Tur == "belge" ? (object)og.BelgeBoyut : og.Tur == "kart" ? og.KartBoyut : null;
                var sayfalar = new List<object>();
                foreach (TaramaSayfasi sy in og.Sayfalar)
                {
                    var p = new Dictionary<string, object>();
                    p["dosya"] = sy.Dosya;
                    p["rol"] = sy.Rol;
                    p["koseler"] = sy.Koseler;
                    p["dondur"] = sy.Dondur;
                    p["isaretli"] = sy.Isaretli;
                    if (!double.IsNaN(sy.CekimEgimi) && !double.IsInfinity(sy.CekimEgimi))
                    {
                        p["egim"] = sy.CekimEgimi;
                    }
                    sayfalar.Add(p);
                }
                o["sayfalar"] = sayfalar;
                ogeler.Add(o);
            }
            s["ogeler"] = ogeler;
            var boylar = new List<long>();
            for (int i = 0; i < dosyaSayisi; i++)
            {
                boylar.Add(new FileInfo(DosyaYolu(klasor, i)).Length);
            }
            s["dosyalar"] = boylar;
            var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            AtomikYaz(Path.Combine(klasor, BaslikDosyasi), new UTF8Encoding(false).GetBytes(js.Serialize(s)));
        }

        private static IDictionary<string, object> JsonCoz(byte[] veri, out string metin)
        {
            IDictionary<string, object> s;
            try
            {
                metin = new UTF8Encoding(false, true).GetString(veri);
                s = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(metin) as IDictionary<string, object>;
            }
            catch (Exception)
            {
                throw new IcerikHatasi("Başlık JSON değil.");
            }
            if (s == null)
            {
                throw new IcerikHatasi("Başlık JSON değil.");
            }
            return s;
        }

        private static List<long> Boylar(IDictionary<string, object> s)
        {
            object o;
            if (!s.TryGetValue("dosyalar", out o) || o == null)
            {
                return null;
            }
            var l = o as IList;
            if (l == null)
            {
                throw new IcerikHatasi("Dosya listesi geçersiz.");
            }
            var boylar = new List<long>(l.Count);
            foreach (object b in l)
            {
                if (!Sayi(b) || Convert.ToDouble(b, CultureInfo.InvariantCulture) < 0 || Convert.ToDouble(b, CultureInfo.InvariantCulture) > int.MaxValue)
                {
                    throw new IcerikHatasi("Dosya boyu geçersiz.");
                }
                boylar.Add(Convert.ToInt64(b, CultureInfo.InvariantCulture));
            }
            return boylar;
        }

        private static bool Sayi(object o)
        {
            return o is int || o is long || o is decimal || o is double;
        }

        private static string Metin(IDictionary<string, object> s, string ad)
        {
            object o;
            if (!s.TryGetValue(ad, out o) || o == null)
            {
                return null;
            }
            string m = o as string;
            if (m == null)
            {
                throw new IcerikHatasi("\"" + ad + "\" metin değil.");
            }
            return m;
        }

        private static double[] Dizi(object o, int uzunluk)
        {
            var l = o as IList;
            if (l == null || l.Count != uzunluk)
            {
                throw new IcerikHatasi("Sayı dizisi geçersiz.");
            }
            var d = new double[uzunluk];
            for (int i = 0; i < uzunluk; i++)
            {
                if (!Sayi(l[i]))
                {
                    throw new IcerikHatasi("Sayı dizisi geçersiz.");
                }
                d[i] = Convert.ToDouble(l[i], CultureInfo.InvariantCulture);
            }
            return d;
        }

        private static void DosyalariDenetle(List<TaramaOgesi> ogeler, int dosyaSayisi)
        {
            foreach (TaramaOgesi og in ogeler)
            {
                foreach (TaramaSayfasi sy in og.Sayfalar)
                {
                    if (sy.Dosya < 0 || sy.Dosya >= dosyaSayisi)
                    {
                        throw new IcerikHatasi("Dosya bulunamadı.");
                    }
                }
            }
        }

        private static TaramaIcerigi IcerikOku(string klasor)
        {
            int dosyaSayisi;
            TaramaIcerigi ic = BaslikOku(klasor, out dosyaSayisi);
            ic.Dosyalar = new List<byte[]>(dosyaSayisi);
            for (int i = 0; i < dosyaSayisi; i++)
            {
                ic.Dosyalar.Add(File.ReadAllBytes(DosyaYolu(klasor, i)));
            }
            return ic;
        }

        private static bool IsaretlenecekVar(List<TaramaOgesi> ogeler)
        {
            foreach (TaramaOgesi og in ogeler)
            {
                foreach (TaramaSayfasi sy in og.Sayfalar)
                {
                    if (!sy.Isaretli)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static List<TaramaOgesi> OgeKopyalari(List<TaramaOgesi> ogeler, int kaydir)
        {
            var l = new List<TaramaOgesi>(ogeler.Count);
            foreach (TaramaOgesi og in ogeler)
            {
                l.Add(OgeKopyasi(og, kaydir));
            }
            return l;
        }

        private static TaramaOgesi OgeKopyasi(TaramaOgesi og, int kaydir)
        {
            var k = new TaramaOgesi { Ad = og.Ad, Tur = og.Tur, BelgeBoyut = og.BelgeBoyut, Sayfalar = new List<TaramaSayfasi>() };
            k.KartBoyut = og.KartBoyut != null ? (double[])og.KartBoyut.Clone() : null;
            if (og.Sayfalar != null)
            {
                foreach (TaramaSayfasi sy in og.Sayfalar)
                {
                    k.Sayfalar.Add(SayfaKopyasi(sy, kaydir));
                }
            }
            return k;
        }

        private static TaramaSayfasi SayfaKopyasi(TaramaSayfasi sy, int kaydir)
        {
            return new TaramaSayfasi
            {
                Dosya = sy.Dosya + kaydir, Rol = sy.Rol, Dondur = sy.Dondur, Isaretli = sy.Isaretli, CekimEgimi = sy.CekimEgimi,
                Koseler = sy.Koseler != null ? (double[])sy.Koseler.Clone() : null
            };
        }

        private static int DiskteDosyaSayisi(string klasor)
        {
            int n = 0;
            while (File.Exists(DosyaYolu(klasor, n)))
            {
                n++;
            }
            return n;
        }

        private static void DurumOku(TaramaKaydi k)
        {
            string yol = Path.Combine(k.Klasor, DurumDosyasi);
            if (!File.Exists(yol))
            {
                return;
            }
            try
            {
                var s = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(yol, Encoding.UTF8)) as IDictionary<string, object>;
                if (s == null)
                {
                    return;
                }
                object o;
                k.VerilenAd = s.TryGetValue("ad", out o) ? o as string : null;
                if (s.TryGetValue("yazdirma", out o) && Sayi(o))
                {
                    k.YazdirmaZamani = Epok.AddMilliseconds(Convert.ToInt64(o, CultureInfo.InvariantCulture));
                }
                if (s.TryGetValue("nusha", out o) && Sayi(o))
                {
                    k.YazdirmaNusha = Convert.ToInt32(o, CultureInfo.InvariantCulture);
                }
                if (s.TryGetValue("pdf", out o) && Sayi(o))
                {
                    k.PdfZamani = Epok.AddMilliseconds(Convert.ToInt64(o, CultureInfo.InvariantCulture));
                }
            }
            catch (ArgumentException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        private static double[] KagitKoseleri(byte[] jpeg)
        {
            try
            {
                using (var ms = new MemoryStream(jpeg))
                using (var bmp = new Bitmap(ms))
                {
                    return KenarInceltme.KagitBul(Goruntu.BitmapOku(bmp), null);
                }
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        private static byte[] Jpeg(byte[] veri)
        {
            try
            {
                using (var ms = new MemoryStream(veri))
                using (var kaynak = Image.FromStream(ms))
                using (var bmp = new Bitmap(kaynak.Width, kaynak.Height, PixelFormat.Format24bppRgb))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.Clear(Color.White);
                        g.DrawImage(kaynak, 0, 0, kaynak.Width, kaynak.Height);
                    }
                    return JpegKodla(bmp);
                }
            }
            catch (ArgumentException)
            {
                throw new IcerikHatasi("Görüntü açılamadı.");
            }
        }

        private static byte[] BosSayfa()
        {
            using (var bmp = new Bitmap(827, 1170, PixelFormat.Format24bppRgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                }
                bmp.SetResolution(100, 100);
                return JpegKodla(bmp);
            }
        }

        private static byte[] JpegKodla(Bitmap bmp)
        {
            ImageCodecInfo kodek = null;
            foreach (ImageCodecInfo c in ImageCodecInfo.GetImageEncoders())
            {
                if (c.FormatID == ImageFormat.Jpeg.Guid)
                {
                    kodek = c;
                }
            }
            using (var ms = new MemoryStream())
            using (var p = new EncoderParameters(1))
            {
                p.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, JpegKalite);
                bmp.Save(ms, kodek, p);
                return ms.ToArray();
            }
        }

        private static bool JpegMi(byte[] d)
        {
            return d != null && d.Length >= 3 && d[0] == 0xFF && d[1] == 0xD8 && d[2] == 0xFF;
        }

        private static bool PdfMi(byte[] d)
        {
            return d != null && d.Length >= 5 && d[0] == '%' && d[1] == 'P' && d[2] == 'D' && d[3] == 'F' && d[4] == '-';
        }

        private static string DosyaYolu(string klasor, int no)
        {
            return Path.Combine(klasor, "dosya-" + no.ToString(CultureInfo.InvariantCulture) + ".jpg");
        }

        private static void DosyaYaz(string klasor, int no, byte[] veri)
        {
            File.WriteAllBytes(DosyaYolu(klasor, no), veri);
        }

        internal static void AtomikYaz(string yol, byte[] veri)
        {
            string gecici = yol + ".yeni";
            File.WriteAllBytes(gecici, veri);
            if (File.Exists(yol))
            {
                File.Replace(gecici, yol, null);
            }
            else
            {
                File.Move(gecici, yol);
            }
        }

        private static bool KlasorSil(string klasor)
        {
            try
            {
                if (!Directory.Exists(klasor))
                {
                    return false;
                }
                Directory.Delete(klasor, true);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        private static bool KimlikGecerli(string kimlik)
        {
            return !string.IsNullOrEmpty(kimlik) && !kimlik.StartsWith(".", StringComparison.Ordinal)
                && kimlik.IndexOfAny(new[] { '/', '\\', ':' }) < 0;
        }

        private static string YeniAd()
        {
            return KayitOnEki + Guid.NewGuid().ToString("N");
        }

        private static long Ms(DateTime utc)
        {
            return (long)(utc.ToUniversalTime() - Epok).TotalMilliseconds;
        }
    }
}
