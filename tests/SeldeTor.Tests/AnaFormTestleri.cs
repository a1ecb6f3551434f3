using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SeldeTor.Sunucu;
using Xunit;

namespace SeldeTor.Tests
{
    [CollectionDefinition("AnaForm", DisableParallelization = true)]
    public class AnaFormKumesi
    {
    }

    [Collection("AnaForm")]
    public class AnaFormTestleri : IDisposable
    {
        private readonly string eskiKlasor = Ayarlar.Klasor;
        private readonly bool eskiKlasorVerildi = Program.KlasorVerildi;
        private readonly SynchronizationContext eskiBaglam = SynchronizationContext.Current;
        private readonly List<Form> acikFormlar = new List<Form>();
        private readonly string klasor = Path.Combine(Path.GetTempPath(), "SeldeTorAnaForm" + Guid.NewGuid().ToString("N"));
        private readonly SahteSunucu s = new SahteSunucu();
        private readonly List<string> yazilan = new List<string>();
        private Motor motor;
        private AnaForm form;
        private Control baglamDenetimi;

        // Mono'nun WindowsFormsSynchronizationContext'i ilk kurulduğu iş parçacığına gönderir; Motor'un olayları bu testin iş parçacığına gelsin.
        private sealed class DenetimBaglami : SynchronizationContext
        {
            private readonly Control hedef;

            public DenetimBaglami(Control hedef)
            {
                this.hedef = hedef;
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                hedef.BeginInvoke(d, state);
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                hedef.Invoke(d, state);
            }
        }

        public AnaFormTestleri()
        {
            foreach (Form f in Application.OpenForms) acikFormlar.Add(f);
            Directory.CreateDirectory(klasor);
            Ayarlar.Klasor = klasor;
            Program.KlasorVerildi = true;
        }

        public void Dispose()
        {
            if (form != null)
            {
                form.Close();
                form.Dispose();
            }
            List<Form> formlar = new List<Form>();
            foreach (Form f in Application.OpenForms) formlar.Add(f);
            foreach (Form f in formlar)
                if (!acikFormlar.Contains(f) && !f.InvokeRequired) f.Dispose();
            if (motor != null) motor.Dispose();
            if (baglamDenetimi != null) baglamDenetimi.Dispose();
            s.Dispose();
            SynchronizationContext.SetSynchronizationContext(eskiBaglam);
            Ayarlar.Klasor = eskiKlasor;
            Program.KlasorVerildi = eskiKlasorVerildi;
            for (int i = 0; i < 10 && Directory.Exists(klasor); i++)
            {
                try { Directory.Delete(klasor, true); }
                catch (IOException) { Thread.Sleep(300); }
            }
        }

        private void Ac()
        {
            baglamDenetimi = new Control();
            baglamDenetimi.CreateControl();
            SynchronizationContext.SetSynchronizationContext(new DenetimBaglami(baglamDenetimi));
            Ayarlar ayarlar = new Ayarlar();
            ayarlar.SunucuAdresi = s.Kok;
            ayarlar.KapatincaTepsiye = false;
            Yazici yazici = new Yazici(ayarlar);
            yazici.Gonderici = metin => { lock (yazilan) yazilan.Add(metin); };
            motor = new Motor(ayarlar, yazici);
            form = new AnaForm(ayarlar, motor, yazici, false);
            form.Show();
            motor.Baslat();
        }

        private static bool Bekle(Func<bool> kosul)
        {
            Stopwatch sure = Stopwatch.StartNew();
            while (!kosul())
            {
                if (sure.ElapsedMilliseconds > 30000) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        private static T Arkada<T>(Func<T> islem)
        {
            Task<T> g = Task.Run(islem);
            Assert.True(Bekle(() => g.IsCompleted));
            return g.Result;
        }

        private T Bul<T>(string metin) where T : Control
        {
            List<T> bulunan = Hepsi<T>(form, metin, new List<T>());
            return bulunan.Count > 0 ? bulunan[0] : null;
        }

        private static List<T> Hepsi<T>(Control kok, string metin, List<T> bulunan) where T : Control
        {
            foreach (Control c in kok.Controls)
            {
                T t = c as T;
                if (t != null && (metin == null || t.Text == metin) && t.Visible) bulunan.Add(t);
                Hepsi(c, metin, bulunan);
            }
            return bulunan;
        }

        private void Esle(SahteTelefon t)
        {
            Assert.True(Bekle(() => motor.QrAdresi != null));
            string qr = motor.QrAdresi;
            Arkada(() => { t.Esle(qr); return true; });
        }

        [Fact]
        public void Oturum_yokken_karekod_ekrani_gosterilir()
        {
            Ac();
            Assert.True(Bekle(KarekodGorunur));
        }

        private bool KarekodGorunur()
        {
            PictureBox karekod = Bul<PictureBox>(null);
            return Bul<Label>("Telefonunuzun kamerasıyla okutun") != null && karekod != null && karekod.Image != null;
        }

        [Fact]
        public void Yanlis_sifrede_sunucunun_hatasi_gosterilir()
        {
            Ac();
            Assert.True(Bekle(KarekodGorunur));
            Tikla(Bul<LinkButton>("Kullanıcı adı ve şifreyle giriş"));
            List<TextBox> kutular = null;
            Assert.True(Bekle(() => (kutular = Hepsi(form, null, new List<TextBox>())).Count == 2));
            kutular[0].Text = SahteSunucu.Eposta;
            kutular[1].Text = "yanlis";
            Bul<Button>("Giriş yap").PerformClick();
            Assert.True(Bekle(() => Bul<Label>("E-posta ya da şifre yanlış.") != null));
        }

        [Fact]
        public void Abonelik_yokken_abonelik_bitti_ekrani_gosterilir()
        {
            Ac();
            using (SahteTelefon t = new SahteTelefon())
            {
                Esle(t);
                Assert.True(Bekle(() => Bul<Label>("Aboneliğiniz sona erdi") != null));
                Assert.NotNull(Bul<Button>("Paneli aç"));
                Assert.NotNull(Bul<Label>("Deneme Kullanıcı · Deneme Firması"));
            }
        }

        [Fact]
        public void Okuma_yazilir_ve_son_okumalarda_listelenir()
        {
            s.AbonelikAc("barkod");
            Ac();
            using (SahteTelefon t = new SahteTelefon())
            {
                Esle(t);
                Assert.True(Arkada(() => t.BilgisayarBekle(15000)));
                string id = t.Yaz("abc");
                Assert.Equal("yazildi", Arkada(() => t.SonucBekle(id, 15000))["tur"]);
                lock (yazilan) Assert.Equal(new[] { "abc" }, yazilan.ToArray());
                FieldInfo satirlar = typeof(BilgiKarti).GetField("satirlar", BindingFlags.NonPublic | BindingFlags.Instance);
                Assert.True(Bekle(() =>
                {
                    BilgiKarti kart = Bul<BilgiKarti>(null);
                    return kart != null && ((List<OkumaSatirVerisi>)satirlar.GetValue(kart)).Exists(v => v.Sonuc == "yazıldı");
                }));
            }
        }

        [Fact]
        public void Gelen_klasorune_konan_pdf_kayit_olur()
        {
            s.AbonelikAc("kopya");
            Ac();
            motor.SifreyleGiris(SahteSunucu.Eposta, SahteSunucu.Sifre, delegate { });
            string gelen = Path.Combine(klasor, GelenKlasoru.KlasorAdi);
            Assert.True(Bekle(() => Directory.Exists(gelen)));
            PdfSayfa sayfa = new PdfSayfa();
            sayfa.Gorseller.Add(new PdfGorsel { Jpeg = SahteTelefon.OrnekJpeg("Gelen"), XMm = 10, YMm = 10, GenislikMm = 100, YukseklikMm = 140 });
            File.WriteAllBytes(Path.Combine(gelen, "Fatura.pdf"), PdfYazici.Yaz(new List<PdfSayfa> { sayfa }, "Fatura"));
            Assert.True(Bekle(() => TaramaDeposu.Liste(klasor).Count == 1));
            TaramaKaydi k = TaramaDeposu.Liste(klasor)[0];
            Assert.Equal("Fatura", k.Ad);
            Assert.Equal(1, k.SayfaSayisi);
            Assert.True(Bekle(() => File.Exists(Path.Combine(gelen, GelenKlasoru.AcilanlarAdi, "Fatura.pdf"))));
        }

        [Fact]
        public void Ikinci_acilistaki_dosya_istegi_ilk_ornekte_acilir()
        {
            s.AbonelikAc("kopya");
            Motor giris = new Motor(new Ayarlar { SunucuAdresi = s.Kok }, new Yazici(new Ayarlar()));
            giris.SifreyleGiris(SahteSunucu.Eposta, SahteSunucu.Sifre, delegate { });
            Assert.True(Bekle(() => giris.Durum == MotorDurumu.Bagli));
            giris.Dispose();
            int benIstekleri = 0;
            s.Gunluk += satir => { if (satir.Contains("ben.php")) Interlocked.Increment(ref benIstekleri); };
            string jpeg = Path.Combine(Directory.CreateDirectory(Path.Combine(klasor, "kaynak")).FullName, "Belge.jpg");
            File.WriteAllBytes(jpeg, SahteTelefon.OrnekJpeg("Belge"));

            StringBuilder cikti = new StringBuilder();
            Process ilk = SeldeTorBaslat("--sunucu " + s.Kok, cikti);
            try
            {
                Assert.True(Bekle(() => benIstekleri > 0 && File.Exists(Path.Combine(klasor, "calisiyor.kilit"))), cikti.ToString());
                using (Process ikinci = SeldeTorBaslat("--aranabilir \"" + jpeg + "\"", cikti))
                {
                    Assert.True(ikinci.WaitForExit(20000), cikti.ToString());
                    Assert.Equal(0, ikinci.ExitCode);
                }
                Assert.True(Bekle(() => TaramaDeposu.Liste(klasor).Count == 1), cikti.ToString());
                Assert.Equal("Belge", TaramaDeposu.Liste(klasor)[0].Ad);
                Assert.Empty(Directory.GetFiles(DisIstek.SiraKlasoru(klasor)));
                Assert.False(ilk.HasExited);
            }
            finally
            {
                if (!ilk.HasExited) ilk.Kill();
                ilk.WaitForExit(5000);
                ilk.Dispose();
            }
        }

        [Fact]
        public void Telefon_istegi_eslesme_karekodunu_gosterir()
        {
            s.AbonelikAc("barkod");
            Ac();
            using (SahteTelefon t = new SahteTelefon())
            {
                Esle(t);
                Assert.True(Bekle(() => motor.Durum == MotorDurumu.Bagli && !KarekodGorunur()));
                Assert.True(DisIstek.Gonder(klasor, new DisIstek(DisIstek.Telefon)));
                form.DisIstekGeldi();
                Assert.True(Bekle(() => KarekodGorunur() && motor.QrAdresi != null));
            }
        }

        [Fact]
        public void Duyuru_ana_ekranda_gosterilir_ve_kapatilinca_okundu_bildirilir()
        {
            s.AbonelikAc("barkod");
            s.DuyuruEkle("Bakım", "Cumartesi 22:00'de sunucu bakımı yapılacak.");
            int okundu = 0;
            s.Gunluk += satir => { if (satir == "POST duyuru-okundu.php → 200") Interlocked.Increment(ref okundu); };
            Ac();
            using (SahteTelefon t = new SahteTelefon())
            {
                Esle(t);
                Assert.True(Bekle(() => Bul<Label>("Bakım") != null));
                Bul<Button>("×").PerformClick();
                Assert.True(Bekle(() => Volatile.Read(ref okundu) == 1 && Bul<Label>("Bakım") == null));
            }
        }

        [Fact]
        public void Bilgisayarin_yeni_adi_ust_satirda_gosterilir()
        {
            s.AbonelikAc("barkod");
            Ac();
            using (SahteTelefon t = new SahteTelefon())
            using (System.Windows.Forms.Timer zaman = new System.Windows.Forms.Timer())
            {
                Esle(t);
                Assert.True(Bekle(() => motor.Durum == MotorDurumu.Bagli && motor.BuCihaz.Id != 0));
                typeof(AnaForm).GetMethod("Git", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { "cihazlar" });
                zaman.Interval = 100;
                zaman.Tick += delegate
                {
                    foreach (Form f in Application.OpenForms)
                    {
                        if (!(f is AdPenceresi)) continue;
                        zaman.Stop();
                        Hepsi(f, null, new List<TextBox>())[0].Text = "Kasa 2";
                        ((Button)f.AcceptButton).PerformClick();
                        return;
                    }
                };
                zaman.Start();
                Bul<SkButon>("Adı değiştir").PerformClick();
                UstSatir ust = Bul<UstSatir>(null);
                Assert.True(Bekle(() => ust.AccessibleName.EndsWith("Bu bilgisayar: Kasa 2", StringComparison.Ordinal)), ust.AccessibleName);
            }
        }

        // Sol tuş basılıp bırakılır: Mono'da tıklama ve LinkLabel.OnMouseUp aynı iletide çalışır.
        private static void Tikla(Control c)
        {
            MethodInfo wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
            IntPtr konum = (IntPtr)((c.Height / 2 << 16) | (c.Width / 2));
            foreach (int ileti in new[] { 0x201, 0x202 })
                wndProc.Invoke(c, new object[] { Message.Create(c.Handle, ileti, (IntPtr)(ileti == 0x201 ? 1 : 0), konum) });
        }

        [Fact]
        public void Ekli_destek_talebi_gonderilir_ve_basari_ekrani_gosterilir()
        {
            s.AbonelikAc("barkod");
            Ac();
            motor.SifreyleGiris(SahteSunucu.Eposta, SahteSunucu.Sifre, delegate { });
            Assert.True(Bekle(() => motor.Durum == MotorDurumu.Bagli));
            string ek = Path.Combine(klasor, "ek.jpg");
            File.WriteAllBytes(ek, SahteTelefon.OrnekJpeg("Ek"));
            DestekPenceresi pencere = new DestekPenceresi(motor, form, null);
            pencere.Show();
            List<TextBox> kutular = Hepsi(pencere, null, new List<TextBox>());
            kutular.Find(k => !k.Multiline).Text = "Yazma durdu";
            kutular.Find(k => k.Multiline).Text = "Okunan kod yazılmıyor.";
            typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(pencere, new object[]
            {
                new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { ek }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy)
            });
            Assert.True(Bekle(() => Hepsi(pencere, null, new List<PictureBox>()).Exists(r => r.Image != null)));
            Hepsi(pencere, "Gönder", new List<Button>())[0].PerformClick();
            Assert.True(Bekle(() => Hepsi(pencere, "Talebiniz alındı (T-1)", new List<Label>()).Count == 1));
            Stopwatch sure = Stopwatch.StartNew();
            Bekle(() => sure.ElapsedMilliseconds > 1500);
            Assert.False(pencere.IsDisposed);
        }

        private static HashSet<string> GorunenPencereler()
        {
            ProcessStartInfo b = new ProcessStartInfo("xdotool", "search --onlyvisible --name \"^SeldeTor$\"");
            b.UseShellExecute = false;
            b.RedirectStandardOutput = true;
            using (Process p = Process.Start(b))
            {
                string cikti = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return new HashSet<string>(cikti.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
            }
        }

        // Tepside başlayan ilk örnek: sunucuya ilk isteği geldikten sonra pencere gösterilmiş olurdu.
        private Process TepsideBaslat(StringBuilder cikti)
        {
            int istekler = 0;
            s.Gunluk += satir => Interlocked.Increment(ref istekler);
            Process ilk = SeldeTorBaslat("--sunucu " + s.Kok + " --tepsi", cikti);
            if (Bekle(() => istekler > 0)) Thread.Sleep(2000);
            return ilk;
        }

        private static void Durdur(Process p)
        {
            if (!p.HasExited) p.Kill();
            p.WaitForExit(5000);
            p.Dispose();
        }

        [Fact]
        public void Istegsiz_ikinci_acilis_gizli_pencereyi_geri_getirir()
        {
            HashSet<string> once = GorunenPencereler();
            StringBuilder cikti = new StringBuilder();
            Process ilk = TepsideBaslat(cikti);
            try
            {
                Assert.False(ilk.HasExited, cikti.ToString());
                Assert.True(once.IsSupersetOf(GorunenPencereler()), cikti.ToString());
                using (Process ikinci = SeldeTorBaslat("", cikti))
                {
                    Assert.True(ikinci.WaitForExit(20000), cikti.ToString());
                    Assert.Equal(0, ikinci.ExitCode);
                }
                Assert.True(Bekle(() => !once.IsSupersetOf(GorunenPencereler())), cikti.ToString());
            }
            finally
            {
                Durdur(ilk);
            }
        }

        private Process SeldeTorBaslat(string argumanlar, StringBuilder cikti)
        {
            string exe = Path.Combine(Path.GetDirectoryName(new Uri(typeof(AnaForm).Assembly.CodeBase).LocalPath), "SeldeTor.exe");
            ProcessStartInfo b = new ProcessStartInfo("mono", "\"" + exe + "\" --klasor \"" + klasor + "\" " + argumanlar);
            b.UseShellExecute = false;
            b.RedirectStandardOutput = true;
            b.RedirectStandardError = true;
            Process p = Process.Start(b);
            DataReceivedEventHandler yaz = (o, e) => { if (e.Data != null) lock (cikti) cikti.AppendLine(e.Data); };
            p.OutputDataReceived += yaz;
            p.ErrorDataReceived += yaz;
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }
    }
}
