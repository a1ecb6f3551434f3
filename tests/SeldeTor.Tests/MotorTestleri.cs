using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using SeldeTor;
using SeldeTor.Sunucu;
using Xunit;

namespace SeldeTor.Tests
{
    public class MotorTestleri
    {
        private static readonly byte[] K = new byte[32] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 27, 28, 29, 30, 31, 32 };
        private const string Okuma = "{\"tur\":\"yaz\",\"zaman\":1,\"kaynak\":{\"tanim\":\"fatura\",\"bicim\":\"qr_code\"},\"parcalar\":[{\"metin\":\"abc\"},{\"tus\":\"Enter\"}]}";

        private sealed class KayitYazici : IYazici
        {
            public readonly List<string> Yazilan = new List<string>();

            public YazmaSonucu Yaz(IList<Parca> parcalar)
            {
                string s = "";
                foreach (Parca p in parcalar) s += p.Tus != null ? "<" + p.Tus + ">" : p.Metin;
                lock (Yazilan) Yazilan.Add(s);
                return YazmaSonucu.Yazildi;
            }
        }

        private static bool Bekle(Func<bool> kosul)
        {
            Stopwatch sure = Stopwatch.StartNew();
            while (!kosul())
            {
                if (sure.ElapsedMilliseconds > 15000) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        private sealed class Kurulum : IDisposable
        {
            private readonly string eski = Ayarlar.Klasor;
            public readonly string Klasor = Path.Combine(Path.GetTempPath(), "SeldeTorMotor" + Guid.NewGuid().ToString("N"));
            public readonly Motor Motor;

            public Kurulum(SahteSunucu s, Func<Ayarlar, IYazici> yazici)
            {
                Directory.CreateDirectory(Klasor);
                Ayarlar.Klasor = Klasor;
                Ayarlar ayarlar = new Ayarlar();
                ayarlar.SunucuAdresi = s.Kok;
                Motor = new Motor(ayarlar, yazici(ayarlar));
                Motor.Baslat();
            }

            public void Dispose()
            {
                Motor.Dispose();
                Ayarlar.Klasor = eski;
                try { Directory.Delete(Klasor, true); } catch (Exception) { }
            }
        }

        private static void Esle(Motor m, SahteTelefon t)
        {
            Assert.True(Bekle(() => m.QrAdresi != null));
            t.Esle(m.QrAdresi);
        }

        private static string Kod(Action a)
        {
            SifreliIletiHatasi h = Assert.Throws<SifreliIletiHatasi>(a);
            return h.Kod + (h.Id != null ? "+id" : "");
        }

        [Fact]
        public void Muhurlenen_okuma_acilir()
        {
            using (Anahtarlar a = new Anahtarlar(K))
            {
                string zarf = SifreliIleti.Muhurle(a, "tb", Okuma, null, null);
                AcilanIleti ileti = SifreliIleti.Ac(a, "tb", zarf, new Defter(), SifreliIleti.SimdiMs(), null);
                Assert.Equal("yaz", ileti.Tur);
                Assert.True(SifreliIleti.IdGecerli(ileti.Id));
                Assert.Equal(1L, ileti.Zaman);
                Assert.Equal("abc", ((Dictionary<string, object>)((List<object>)ileti.Yuk["parcalar"])[0])["metin"]);
            }
        }

        [Fact]
        public void Bozulan_tekrarlanan_eski_ve_ters_yonlu_iletiler_reddedilir()
        {
            using (Anahtarlar a = new Anahtarlar(K))
            {
                long simdi = SifreliIleti.SimdiMs();
                Defter defter = new Defter();
                string zarf = SifreliIleti.Muhurle(a, "tb", Okuma, null, null);
                int c = zarf.IndexOf("\"c\":\"") + 6;
                string bozuk = zarf.Substring(0, c) + (zarf[c] == 'A' ? 'B' : 'A') + zarf.Substring(c + 1);
                Assert.Equal("mac", Kod(() => SifreliIleti.Ac(a, "tb", bozuk, defter, simdi, null)));
                Assert.Equal("mac", Kod(() => SifreliIleti.Ac(a, "tb", SifreliIleti.Muhurle(a, "bt", Okuma, null, null), defter, simdi, null)));
                Assert.Equal("bicim", Kod(() => SifreliIleti.Ac(a, "tb", zarf.Replace("\"v\":1", "\"v\":1,\"x\":0"), defter, simdi, null)));

                SifreliIleti.Ac(a, "tb", zarf, defter, simdi, null);
                Assert.Equal("tekrar+id", Kod(() => SifreliIleti.Ac(a, "tb", zarf, defter, simdi, null)));

                string eski = SifreliIleti.Muhurle(a, "tb", Okuma, null, simdi - 600000);
                Assert.Equal("zaman+id", Kod(() => SifreliIleti.Ac(a, "tb", eski, defter, simdi, null)));
                string bilinmez = SifreliIleti.Muhurle(a, "tb", "{\"tur\":\"sil\"}", null, null);
                Assert.Equal("yuk+id", Kod(() => SifreliIleti.Ac(a, "tb", bilinmez, defter, simdi, null)));
                string izinsizTus = SifreliIleti.Muhurle(a, "tb", Okuma.Replace("Enter", "Delete"), null, null);
                Assert.Equal("yuk+id", Kod(() => SifreliIleti.Ac(a, "tb", izinsizTus, defter, simdi, null)));
            }
        }

        [Fact]
        public void Yazici_ozel_karakterleri_kacirir_tuslari_ve_cevirmeyi_uygular()
        {
            Ayarlar ayarlar = new Ayarlar();
            ayarlar.TusCevirmeleri = new List<TusCevirme> { new TusCevirme { PencereIcerir = "Sicil|ARTES", Kaynak = "F2", Hedef = "F7", Acik = true } };
            ayarlar.IzinliTuslar = new List<string> { "Tab", "F7" };
            Yazici y = new Yazici(ayarlar);
            List<string> giden = new List<string>();
            y.Gonderici = giden.Add;
            y.PencereBasligi = () => "ARTES Araç";
            YazmaSonucu r = y.Yaz(new List<Parca> { new Parca { Metin = "a+b^c%d~e(f)g{h}i[j]" }, new Parca { Tus = "Tab" }, new Parca { Tus = "F2" } });
            Assert.Equal(YazmaSonucu.Yazildi, r);
            Assert.Equal(new[] { "a{+}b{^}c{%}d{~}e{(}f{)}g{{}h{}}i{[}j{]}{TAB}{F7}" }, giden.ToArray());
            Assert.Equal("F2 → F7", y.SonCevirme);
        }

        [Fact]
        public void Izin_verilmeyen_tus_hic_yazilmadan_reddedilir()
        {
            Ayarlar ayarlar = new Ayarlar();
            Yazici y = new Yazici(ayarlar);
            List<string> giden = new List<string>();
            y.Gonderici = giden.Add;
            Assert.Equal(YazmaSonucu.TusIzinsiz, y.Yaz(new List<Parca> { new Parca { Metin = "abc" }, new Parca { Tus = "Esc" } }));
            Assert.Empty(giden);
            y.Kuru = true;
            Assert.Equal(YazmaSonucu.Yazildi, y.Yaz(new List<Parca> { new Parca { Metin = "abc" }, new Parca { Tus = "Enter" } }));
            Assert.Empty(giden);
        }

        [Fact]
        public void Yazici_odaktaki_metin_kutusuna_yazar()
        {
            YazmaSonucu r = YazmaSonucu.Yazilamadi;
            string yazilan = PencereYoneticisiyle(kutu =>
            {
                r = new Yazici(new Ayarlar()).Yaz(new List<Parca> { new Parca { Metin = "Abc 123" }, new Parca { Tus = "Enter" }, new Parca { Metin = "x" } });
            });
            Assert.Equal(YazmaSonucu.Yazildi, r);
            Assert.Equal("Abc 123\nx", yazilan);
        }

        // Mono'da SendKeys yalnız bir pencere yöneticisi varken odaktaki denetime ulaşır: testin süresince openbox açılır.
        internal static string PencereYoneticisiyle(Action<TextBox> yazdir)
        {
            Process wm = null;
            try { wm = Process.Start(new ProcessStartInfo("openbox") { UseShellExecute = false, RedirectStandardError = true }); }
            catch (Exception) { wm = null; }
            try
            {
                Thread.Sleep(1000);
                using (Form f = new Form())
                {
                    TextBox kutu = new TextBox { Multiline = true, Dock = DockStyle.Fill };
                    f.Controls.Add(kutu);
                    f.TopMost = true;
                    f.Shown += delegate
                    {
                        f.Activate();
                        kutu.Focus();
                        Thread t = new Thread(() =>
                        {
                            Thread.Sleep(500);
                            try { yazdir(kutu); }
                            finally
                            {
                                Thread.Sleep(500);
                                f.BeginInvoke((Action)f.Close);
                            }
                        });
                        t.IsBackground = true;
                        t.Start();
                    };
                    Application.Run(f);
                    return kutu.Text.Replace("\r\n", "\n");
                }
            }
            finally
            {
                if (wm != null)
                {
                    try { if (!wm.HasExited) wm.Kill(); } catch (Exception) { }
                    wm.Dispose();
                }
            }
        }

        [Fact]
        public void Telefon_karekodla_eslesir_okuma_odaktaki_kutuya_yazilir()
        {
            using (SahteSunucu s = new SahteSunucu())
            using (SahteTelefon t = new SahteTelefon())
            {
                s.AbonelikAc("barkod");
                using (Kurulum k = new Kurulum(s, a => new Yazici(a)))
                {
                    Motor m = k.Motor;
                    Esle(m, t);
                    Assert.True(t.BilgisayarBekle(15000));
                    Assert.True(Bekle(() => m.Durum == MotorDurumu.Bagli));
                    Assert.True(m.OturumAcik && m.Eslesmis);
                    Dictionary<string, object> son = null;
                    string yazilan = PencereYoneticisiyle(kutu => { son = t.SonucBekle(t.Yaz("Abc 123", "Enter"), 15000); });
                    Assert.Equal("yazildi", son["tur"]);
                    Assert.Equal("Abc 123\n", yazilan);
                }
            }
        }

        [Fact]
        public void Telefonun_gonderdigi_belge_kayit_olur()
        {
            using (SahteSunucu s = new SahteSunucu())
            using (SahteTelefon t = new SahteTelefon())
            {
                s.AbonelikAc("kopya");
                using (Kurulum k = new Kurulum(s, a => new KayitYazici()))
                {
                    Motor m = k.Motor;
                    TaramaKaydi gelen = null;
                    m.TaramaGeldi += (o, r) => gelen = r;
                    Esle(m, t);
                    Assert.True(t.BilgisayarBekle(15000));
                    SkaOnayi onay = t.SkaBekle(t.BelgeGonder(SahteTelefon.BelgeYap("Fatura", SahteTelefon.OrnekJpeg("Fatura"))), 15000);
                    Assert.Equal(1, onay.Durum);
                    Assert.True(Bekle(() => gelen != null));
                    Assert.Equal("Fatura", gelen.Ad);
                    Assert.Contains(TaramaDeposu.Liste(k.Klasor), r => r.Kimlik == gelen.Kimlik);
                }
            }
        }

        [Fact]
        public void Telefonla_cekim_istegi_yanitlaninca_isteyen_kayda_eklenir()
        {
            using (SahteSunucu s = new SahteSunucu())
            using (SahteTelefon t = new SahteTelefon())
            {
                s.AbonelikAc("kopya");
                using (Kurulum k = new Kurulum(s, a => new KayitYazici()))
                {
                    Motor m = k.Motor;
                    TaramaKaydi gelen = null;
                    string acilan = null, eklenen = null;
                    m.TaramaGeldi += (o, r) => gelen = r;
                    m.CekAcildi += i => acilan = i;
                    m.CekGeldi += (klasor, ad) => eklenen = klasor;
                    Esle(m, t);
                    Assert.True(t.BilgisayarBekle(15000));
                    Assert.Equal(1, t.SkaBekle(t.BelgeGonder(SahteTelefon.BelgeYap("Fatura", SahteTelefon.OrnekJpeg("Fatura"))), 15000).Durum);
                    Assert.True(Bekle(() => gelen != null && m.TelefonBagli));
                    string istek, neden;
                    Assert.True(m.CekIstegiGonder(gelen.Klasor, null, null, CekOgesi.Kimlik("Kimlik"), out istek, out neden));
                    Assert.Equal(1, t.SkaBekle(t.Cek(null, 15000), 15000).Durum);
                    Assert.True(Bekle(() => eklenen != null));
                    Assert.Equal(istek, acilan);
                    Assert.Equal(gelen.Klasor, eklenen);
                    TaramaIcerigi ic = TaramaDeposu.BaslikOku(gelen.Klasor);
                    Assert.Equal(new[] { "belge", "kimlik" }, ic.Ogeler.ConvertAll(o => o.Tur).ToArray());
                    Assert.Single(TaramaDeposu.Liste(k.Klasor));
                }
            }
        }

        [Fact]
        public void Abonelik_odenmemisken_bekler_odenince_baglanip_yazar()
        {
            using (SahteSunucu s = new SahteSunucu())
            using (SahteTelefon t = new SahteTelefon())
            {
                KayitYazici y = new KayitYazici();
                using (Kurulum k = new Kurulum(s, a => y))
                {
                    Motor m = k.Motor;
                    Esle(m, t);
                    Assert.True(Bekle(() => m.Durum == MotorDurumu.AbonelikKapali));
                    Assert.False(t.BilgisayarBagli);
                    s.AbonelikAc("barkod");
                    m.AbonelikYenile();
                    Assert.True(Bekle(() => m.Durum == MotorDurumu.Bagli));
                    Assert.True(t.Baglan() && t.BilgisayarBekle(15000));
                    Assert.Equal("yazildi", t.SonucBekle(t.Yaz("abc"), 15000)["tur"]);
                    Assert.Equal(new[] { "abc" }, y.Yazilan.ToArray());
                }
            }
        }

        [Fact]
        public void Modul_yokken_okuma_durdurulur_belge_reddedilir()
        {
            using (SahteSunucu s = new SahteSunucu())
            using (SahteTelefon t = new SahteTelefon())
            {
                s.AbonelikAc();
                KayitYazici y = new KayitYazici();
                using (Kurulum k = new Kurulum(s, a => y))
                {
                    Motor m = k.Motor;
                    Esle(m, t);
                    Assert.True(t.BilgisayarBekle(15000));
                    Dictionary<string, object> son = t.SonucBekle(t.Yaz("abc", "Enter"), 15000);
                    Assert.Equal("hata", son["tur"]);
                    Assert.Equal("durduruldu", son["neden"]);
                    SkaOnayi onay = t.SkaBekle(t.BelgeGonder(SahteTelefon.BelgeYap("Fatura", SahteTelefon.OrnekJpeg("Fatura"))), 15000);
                    Assert.Equal(2, onay.Durum);
                    Assert.Equal(KopyaAlici.KodModulYok, onay.Kod);
                    Assert.Empty(y.Yazilan);
                    Assert.Empty(TaramaDeposu.Liste(k.Klasor));
                }
            }
        }

        [Fact]
        public void Tekrarlanan_bozulan_ve_eski_iletiler_yazilmaz()
        {
            using (SahteSunucu s = new SahteSunucu())
            using (SahteTelefon t = new SahteTelefon())
            {
                s.AbonelikAc("barkod");
                KayitYazici y = new KayitYazici();
                using (Kurulum k = new Kurulum(s, a => y))
                {
                    Motor m = k.Motor;
                    Esle(m, t);
                    Assert.True(t.BilgisayarBekle(15000));
                    Assert.Equal("yazildi", t.SonucBekle(t.Yaz("abc"), 15000)["tur"]);
                    t.MetinGonder(t.SonCerceve);
                    string zarf = t.Muhurle(Okuma, null);
                    int c = zarf.IndexOf("\"c\":\"") + 6;
                    t.MetinGonder(zarf.Substring(0, c) + (zarf[c] == 'A' ? 'B' : 'A') + zarf.Substring(c + 1));
                    string eski = t.Muhurle(Okuma, SifreliIleti.SimdiMs() - 600000);
                    t.MetinGonder(eski);
                    string eskiId = (string)((Dictionary<string, object>)KatiJson.Coz(eski))["id"];
                    Assert.Equal("zaman", t.SonucBekle(eskiId, 15000)["neden"]);
                    Assert.Equal(2, m.AcilamayanIleti);
                    Assert.Equal(new[] { "abc" }, y.Yazilan.ToArray());
                }
            }
        }

        private static void ListeleriYenidenOku()
        {
            bool okundu = false;
            EventHandler h = (o, e) => okundu = true;
            HazirListeler.Degisti += h;
            try
            {
                HazirListeler.Cekici();
                Assert.True(Bekle(() => okundu && HazirListeler.Bul(1) != null));
            }
            finally
            {
                HazirListeler.Degisti -= h;
            }
        }

        [Fact]
        public void Listeye_kaydedilen_baski_ayari_sunucudan_yeniden_okunur()
        {
            using (SahteSunucu s = new SahteSunucu())
            using (SahteTelefon t = new SahteTelefon())
            {
                s.AbonelikAc();
                using (Kurulum k = new Kurulum(s, a => new KayitYazici()))
                {
                    Motor m = k.Motor;
                    Esle(m, t);
                    Assert.True(Bekle(() => m.Durum == MotorDurumu.Bagli));
                    BaskiAyari b = new BaskiAyari();
                    b.Nusha = 3;
                    bool? kaydedildi = null;
                    m.BaskiKaydet(1, b, (ok, hata) => kaydedildi = ok);
                    Assert.True(Bekle(() => kaydedildi.HasValue));
                    Assert.True(kaydedildi.Value);
                    ListeleriYenidenOku();
                    Assert.Equal(3, HazirListeler.Bul(1).Baski.Nusha);
                }
            }
        }

        [Fact]
        public void Listeye_atanan_sablon_listeler_yeniden_okununca_atanmis_kalir()
        {
            using (SahteSunucu s = new SahteSunucu())
            using (SahteTelefon t = new SahteTelefon())
            {
                s.AbonelikAc();
                using (Kurulum k = new Kurulum(s, a => new KayitYazici()))
                {
                    Motor m = k.Motor;
                    Esle(m, t);
                    Assert.True(Bekle(() => m.Durum == MotorDurumu.Bagli));
                    KitaplikSablonu sablon = null;
                    m.SablonKaydet(0, "Kimlik düzeni", new Sablon { Yerlesim = "ayri" }, (ok, hata, y) => sablon = y);
                    Assert.True(Bekle(() => sablon != null));
                    bool? atandi = null;
                    m.SablonAta(sablon.Id, new List<long> { 1 }, (ok, hata) => atandi = ok);
                    Assert.True(Bekle(() => atandi.HasValue));
                    Assert.True(atandi.Value);
                    ListeleriYenidenOku();
                    Assert.Equal(sablon.Id, HazirListeler.Bul(1).SablonId);
                    Assert.Equal(new List<long> { 1 }, HazirListeler.SablonBul(sablon.Id).Listeler);
                }
            }
        }

        [Fact]
        public void Hesap_baska_bilgisayarda_acilinca_durur()
        {
            using (SahteSunucu s = new SahteSunucu())
            using (SahteTelefon t = new SahteTelefon())
            {
                s.AbonelikAc("barkod");
                using (Kurulum k = new Kurulum(s, a => new KayitYazici()))
                {
                    Motor m = k.Motor;
                    Esle(m, t);
                    Assert.True(t.BilgisayarBekle(15000));
                    s.BaskaBilgisayardaAc();
                    Assert.True(Bekle(() => m.Durum == MotorDurumu.BaskaCihazdaAcildi));
                }
            }
        }

        [Fact]
        public void Sifreyle_giris_yanlis_sifrede_sunucunun_hatasini_verir()
        {
            using (SahteSunucu s = new SahteSunucu())
            {
                using (Kurulum k = new Kurulum(s, a => new KayitYazici()))
                {
                    Motor m = k.Motor;
                    string hata = null;
                    m.SifreyleGiris(SahteSunucu.Eposta, "yanlis", h => hata = h);
                    Assert.True(Bekle(() => hata != null));
                    Assert.Equal("E-posta ya da şifre yanlış.", hata);
                    Assert.False(m.OturumAcik);
                    m.SifreyleGiris(SahteSunucu.Eposta, SahteSunucu.Sifre, h => hata = h);
                    Assert.True(Bekle(() => m.OturumAcik));
                    Assert.False(m.Eslesmis);
                }
            }
        }

        [Fact]
        public void Imzali_guncelleme_kurulur_bozulan_reddedilir()
        {
            string klasor = Path.Combine(Path.GetTempPath(), "SeldeTorGuncelleme" + Guid.NewGuid().ToString("N"));
            string exe = Path.Combine(Directory.CreateDirectory(klasor).FullName, "SeldeTor.exe");
            byte[] eski = Encoding.UTF8.GetBytes("eski sürüm");
            byte[] yeni = Encoding.UTF8.GetBytes("yeni sürüm");
            byte[] bozuk = (byte[])yeni.Clone();
            bozuk[0] ^= 1;
            try
            {
                using (RSA anahtar = RSA.Create())
                {
                    anahtar.KeySize = 2048;
                    string imza = Convert.ToBase64String(anahtar.SignData(Encoding.UTF8.GetBytes("SELDETOR-GUNCELLEME-1\n1.0.1\n" + yeni.Length + "\n" + Ozet(yeni)),
                        HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                    string baslatilan = null;
                    File.WriteAllBytes(exe, eski);
                    using (Guncelleyici g = GuncelleyiciKur(exe, anahtar, yeni, imza, (yol, arg) => { baslatilan = arg; return true; }))
                        Assert.Equal(-1, g.Tur());
                    Assert.Equal(yeni, File.ReadAllBytes(exe));
                    Assert.Equal("--guncellendi 1.0.0 --tasindi", baslatilan);

                    baslatilan = null;
                    File.WriteAllBytes(exe, eski);
                    using (Guncelleyici g = GuncelleyiciKur(exe, anahtar, bozuk, imza, (yol, arg) => { baslatilan = arg; return true; }))
                    {
                        Assert.Equal(Guncelleyici.DonguMs, g.Tur());
                        Assert.Equal(Guncelleyici.HataOneki + "doğrulanamadı", g.Durum);
                    }
                    Assert.Equal(eski, File.ReadAllBytes(exe));
                    Assert.Null(baslatilan);
                }
            }
            finally
            {
                try { Directory.Delete(klasor, true); } catch (Exception) { }
            }
        }

        private static Guncelleyici GuncelleyiciKur(string exe, RSA anahtar, byte[] indirilen, string imza, Func<string, string, bool> baslat)
        {
            string json = "{\"program\":{\"surum\":\"1.0.1\",\"sha256\":\"" + Ozet(indirilen) + "\",\"boyut\":" + indirilen.Length + ",\"imza\":\"" + imza + "\"}}";
            return new Guncelleyici(() => "https://seldetor.test", "1.0.0", exe, null, anahtar.ExportParameters(false), baslat, a => indirilen, a => json);
        }

        private static string Ozet(byte[] veri)
        {
            using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(veri)).Replace("-", "").ToLowerInvariant();
        }
    }
}
