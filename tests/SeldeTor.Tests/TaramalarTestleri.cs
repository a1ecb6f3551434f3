using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SeldeTor.Tests
{
    public class TaramalarTestleri : IDisposable
    {
        private readonly string kok = Path.Combine(Path.GetTempPath(), "taramalar-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(kok))
            {
                Directory.Delete(kok, true);
            }
        }

        private static byte[] Jpeg(params string[] satirlar)
        {
            using (var bmp = new Bitmap(856, 540))
            using (var yazi = new Font(FontFamily.GenericSansSerif, 30f, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var ms = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    for (int i = 0; i < satirlar.Length; i++)
                    {
                        g.DrawString(satirlar[i], yazi, Brushes.Black, 40, 300 + i * 48);
                    }
                }
                bmp.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }

        private TaramaKaydi Kaydet(string ad, long zamanMs)
        {
            return Kaydet(ad, zamanMs, DepoTestleri.Jpeg(Color.Red), DepoTestleri.Jpeg(Color.Blue));
        }

        private static string Koseler(byte[] jpeg, int pay)
        {
            using (var img = Image.FromStream(new MemoryStream(jpeg)))
            {
                int w = img.Width - pay, h = img.Height - pay;
                return "[" + pay + "," + pay + "," + w + "," + pay + "," + w + "," + h + "," + pay + "," + h + "]";
            }
        }

        private TaramaKaydi Kaydet(string ad, long zamanMs, byte[] on, byte[] arka)
        {
            string koseler = Koseler(on, 1), arkaKoseler = Koseler(arka, 2);
            byte[] json = Encoding.UTF8.GetBytes("{\"tur\":\"kimlik\",\"ad\":\"" + ad + "\",\"ogeler\":[{\"ad\":\"Kimlik\",\"tur\":\"kimlik\",\"sayfalar\":["
                + "{\"dosya\":0,\"rol\":\"on\",\"koseler\":" + koseler + "},{\"dosya\":1,\"rol\":\"arka\",\"koseler\":" + arkaKoseler + "}]}],"
                + "\"dosyalar\":[" + on.Length + "," + arka.Length + "]}");
            var paket = new MemoryStream();
            paket.Write(new[] { (byte)(json.Length >> 24), (byte)(json.Length >> 16), (byte)(json.Length >> 8), (byte)json.Length }, 0, 4);
            paket.Write(json, 0, json.Length);
            paket.Write(on, 0, on.Length);
            paket.Write(arka, 0, arka.Length);
            return TaramaDeposu.Kaydet(kok, TaramaDeposu.Coz(paket.ToArray(), zamanMs), Guid.NewGuid().ToByteArray());
        }

        private static T Denetim<T>(Control c) where T : Control
        {
            foreach (Control alt in c.Controls)
            {
                T bulunan = alt as T ?? Denetim<T>(alt);
                if (bulunan != null)
                {
                    return bulunan;
                }
            }
            return null;
        }

        private static bool Bekle(Func<bool> kosul)
        {
            DateTime son = DateTime.Now.AddSeconds(30);
            while (!kosul() && DateTime.Now < son)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            return kosul();
        }

        private static ToolStripMenuItem MenuOgesi(Form f, string ust, string metin)
        {
            foreach (ToolStripItem o in f.MainMenuStrip.Items)
            {
                var m = o as ToolStripMenuItem;
                if (m == null || m.Text != ust)
                {
                    continue;
                }
                foreach (ToolStripItem a in m.DropDownItems)
                {
                    if (a.Text == metin)
                    {
                        return (ToolStripMenuItem)a;
                    }
                }
            }
            return null;
        }

        private static object Alan(object o, string ad)
        {
            return o.GetType().GetField(ad, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        private static object Cagir(object o, string ad, params object[] args)
        {
            return o.GetType().GetMethod(ad, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
        }

        private static bool Tus(Form f, Keys tus)
        {
            var m = new Message();
            return (bool)typeof(TaramalarPenceresi).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(f, new object[] { m, tus });
        }

        private static SkButon Dugme(Control c, string ad)
        {
            foreach (Control alt in c.Controls)
            {
                var b = alt as SkButon;
                if (b != null && (b.Text == ad || b.AccessibleName == ad))
                {
                    return b;
                }
                SkButon bulunan = Dugme(alt, ad);
                if (bulunan != null)
                {
                    return bulunan;
                }
            }
            return null;
        }

        private TaramalarPenceresi Ac(Ayarlar ayarlar, TaramaKaydi kayit)
        {
            var pencere = new TaramalarPenceresi(ayarlar, kok);
            pencere.Show();
            pencere.KayitGoster(kayit.Kimlik);
            if (!Hazir(pencere))
            {
                pencere.Dispose();
                throw new TimeoutException("Önizleme hazırlanmadı.");
            }
            return pencere;
        }

        private static bool Hazir(Form pencere)
        {
            return Bekle(() => Alan(pencere, "baski") != null && !(bool)Alan(pencere, "isVarDeger"));
        }

        private static Label DurumSatiri(Form f)
        {
            return (Label)Alan(f, "lDurum");
        }

        [Fact]
        public void PencereKlasordekiKayitlariListeler()
        {
            TaramaKaydi ayse = Kaydet("Ayşe", 1700000000000L);
            TaramaKaydi ali = Kaydet("Ali", 1700000100000L);
            using (var pencere = new TaramalarPenceresi(new Ayarlar(), kok))
            {
                List<TaramaKaydi> listede = Denetim<TaramaListesi>(pencere).ListedekiKayitlar();

                Assert.Equal(2, listede.Count);
                Assert.Contains(listede, k => k.Kimlik == ayse.Kimlik && k.Ad == "Ayşe");
                Assert.Contains(listede, k => k.Kimlik == ali.Kimlik && k.Ad == "Ali");
            }
        }

        [Fact]
        public void SilinenKayitDuzenMenusuyleGeriGelir()
        {
            TaramaKaydi ayse = Kaydet("Ayşe", 1700000000000L);
            Kaydet("Ali", 1700000100000L);
            using (var pencere = new TaramalarPenceresi(new Ayarlar(), kok))
            {
                TaramaListesi liste = Denetim<TaramaListesi>(pencere);
                typeof(TaramalarPenceresi).GetMethod("KayitlariSil", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(pencere, new object[] { new List<string> { ayse.Kimlik } });

                Assert.Single(liste.ListedekiKayitlar());
                Assert.Single(TaramaDeposu.Liste(kok));

                MenuOgesi(pencere, "Dü&zen", "Geri al").PerformClick();

                Assert.Equal(2, liste.ListedekiKayitlar().Count);
                Assert.Contains(TaramaDeposu.Liste(kok), k => k.Kimlik == ayse.Kimlik);
            }
        }

        [Fact]
        public void PdfKaydetMenusuSeciliKaydiKayitYerineYazar()
        {
            TaramaKaydi ayse = Kaydet("Ayşe", 1700000000000L);
            string hedef = Path.Combine(kok, "pdf");
            var ayarlar = new Ayarlar();
            ayarlar.KaydedinceAc = false;
            ayarlar.KayitYeriAyarla(1, hedef);
            ayarlar.KayitYeriSecili = 1;
            using (var pencere = new TaramalarPenceresi(ayarlar, kok))
            {
                pencere.Show();
                pencere.KayitGoster(ayse.Kimlik);
                ToolStripMenuItem pdf = MenuOgesi(pencere, "&Dosya", "PDF kaydet");
                Assert.True(Bekle(() => typeof(TaramalarPenceresi).GetField("baski", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pencere) != null));

                pdf.PerformClick();

                Assert.True(Bekle(() => Directory.Exists(hedef) && Directory.GetFiles(hedef, "*.pdf").Length == 1));
                byte[] veri = File.ReadAllBytes(Directory.GetFiles(hedef, "*.pdf")[0]);
                Assert.Equal("%PDF", Encoding.ASCII.GetString(veri, 0, 4));
            }
        }

        [Fact]
        public void SeciliKaydinSayfasiGoruntuleyicideCizilir()
        {
            TaramaKaydi ayse = Kaydet("Ayşe", 1700000000000L);
            using (TaramalarPenceresi pencere = Ac(new Ayarlar(), ayse))
            {
                BelgeGoruntuleyici v = Denetim<BelgeGoruntuleyici>(pencere);
                Assert.True(v.Visible);
                Assert.Equal(1, v.SayfaSayisi);
                using (var bmp = new Bitmap(v.Width, v.Height))
                {
                    v.DrawToBitmap(bmp, new Rectangle(0, 0, v.Width, v.Height));
                    int kirmizi = 0, mavi = 0;
                    for (int y = 0; y < bmp.Height; y += 2)
                    {
                        for (int x = 0; x < bmp.Width; x += 2)
                        {
                            Color c = bmp.GetPixel(x, y);
                            if (c.R > 180 && c.G < 80 && c.B < 80) kirmizi++;
                            if (c.B > 180 && c.R < 80 && c.G < 80) mavi++;
                        }
                    }
                    Assert.True(kirmizi > 50 && mavi > 50, kirmizi + " / " + mavi);
                }
            }
        }

        [Fact]
        public void KirpmaUygulanirVeGeriAlinir()
        {
            TaramaKaydi ayse = Kaydet("Ayşe", 1700000000000L);
            using (TaramalarPenceresi pencere = Ac(new Ayarlar(), ayse))
            {
                BelgeGoruntuleyici v = Denetim<BelgeGoruntuleyici>(pencere);
                MenuOgesi(pencere, "&Araçlar", "Kırp").PerformClick();
                MakasPaneli makas = v.Kirp;
                Assert.NotNull(makas);

                makas.OnizlemeTikla(0, new PointF(20, 12));
                Dugme(makas, "Bitti").PerformClick();

                Assert.Null(v.Kirp);
                Assert.Equal(2, TaramaDeposu.BaslikOku(ayse.Klasor).Ogeler.Count);
                Assert.True(Hazir(pencere));

                Assert.True(Tus(pencere, Keys.Control | Keys.Z));

                Assert.True(Bekle(() => TaramaDeposu.BaslikOku(ayse.Klasor).Ogeler.Count == 1));
            }
        }

        [Fact]
        public void OnizlemedenKirpmaUygulanir()
        {
            TaramaKaydi ayse = Kaydet("Ayşe", 1700000000000L);
            using (TaramalarPenceresi pencere = Ac(new Ayarlar(), ayse))
            {
                pencere.OnizlemeKirpma("kirpma-uygula");
                Assert.True(Bekle(() => TaramaDeposu.BaslikOku(ayse.Klasor).Ogeler.Count == 2));
            }
        }

        [Fact]
        public void BolgeSecilinceYazisiOkunur()
        {
            TaramaKaydi kayit = Kaydet("Fatura", 1700000000000L, Jpeg("Tarih: 12.03.2026", "Tutar: 1.250,00 TL"), DepoTestleri.Jpeg(Color.Blue));
            using (TaramalarPenceresi pencere = Ac(new Ayarlar(), kayit))
            {
                BelgeGoruntuleyici v = Denetim<BelgeGoruntuleyici>(pencere);
                MenuOgesi(pencere, "&Araçlar", "Bölge seç").PerformClick();
                Assert.Equal("bolge", Alan(pencere, "arac"));

                PointF s0 = v.NoktaSayfaMm(0, Point.Empty), s1 = v.NoktaSayfaMm(0, new Point(1000, 1000));
                Func<float, float, Point> nokta = (x, y) => new Point((int)((x - s0.X) * 1000 / (s1.X - s0.X)), (int)((y - s0.Y) * 1000 / (s1.Y - s0.Y)));
                MethodInfo asagi = typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance);
                MethodInfo hareket = typeof(Control).GetMethod("OnMouseMove", BindingFlags.NonPublic | BindingFlags.Instance);
                MethodInfo yukari = typeof(Control).GetMethod("OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance);
                Point a = nokta(1, 1), b = nokta(209, 296);
                asagi.Invoke(v, new object[] { new MouseEventArgs(MouseButtons.Left, 1, a.X, a.Y, 0) });
                hareket.Invoke(v, new object[] { new MouseEventArgs(MouseButtons.Left, 0, b.X, b.Y, 0) });
                yukari.Invoke(v, new object[] { new MouseEventArgs(MouseButtons.Left, 1, b.X, b.Y, 0) });

                TextBox metin = (TextBox)Alan(pencere, "bMetin");
                Assert.True(Bekle(() => metin.Text.Contains("12.03.2026")), metin.Text);
            }
        }

        [Fact]
        public void AramaKutusuListeyiSuzer()
        {
            Kaydet("Ayşe", 1700000000000L);
            TaramaKaydi ali = Kaydet("Ali", 1700000100000L);
            using (var pencere = new TaramalarPenceresi(new Ayarlar(), kok))
            {
                pencere.Show();
                TaramaListesi liste = Denetim<TaramaListesi>(pencere);
                AramaKutusu arama = (AramaKutusu)Alan(pencere, "ustAramaKutusu");

                arama.Kutu.Text = "Ali";

                Assert.True(Bekle(() => liste.ListedekiKayitlar().Count == 1));
                Assert.Equal(ali.Kimlik, liste.ListedekiKayitlar()[0].Kimlik);
            }
        }

        [Fact]
        public void KatmanPaneliSayfaninBelgeleriniListeler()
        {
            TaramaKaydi ayse = Kaydet("Ayşe", 1700000000000L);
            using (TaramalarPenceresi pencere = Ac(new Ayarlar(), ayse))
            {
                KatmanPaneli panel = Denetim<KatmanPaneli>(pencere);
                var gruplar = (List<KatmanGrubu>)Alan(panel, "gruplar");

                Assert.True(panel.Visible);
                Assert.Single(gruplar);
                Assert.Single(gruplar[0].Satirlar);
                Assert.Equal("Kimlik", gruplar[0].Satirlar[0].Ad);
                Assert.Equal(2, gruplar[0].Satirlar[0].Yuzler.Count);
            }
        }

        [Fact]
        public void KimlikAraciArkaYuzdekiMrzyiOkur()
        {
            byte[] arka = Jpeg("I<TURA12B34567510000000146<<<<", "9001011M3001019TUR<<<<<<<<<<<4", "YILMAZ<<AYSE<GUL<<<<<<<<<<<<<<");
            TaramaKaydi kayit = Kaydet("Ayşe", 1700000000000L, DepoTestleri.Jpeg(Color.Red), arka);
            using (TaramalarPenceresi pencere = Ac(new Ayarlar(), kayit))
            {
                MenuOgesi(pencere, "&Araçlar", "Kimlik bilgisi").PerformClick();

                var degerler = (Label[])Alan(pencere, "kDeger");
                Assert.True(Bekle(() => degerler[2].Text != "—"), ((Label)Alan(pencere, "kDurum")).Text);
                Assert.Equal("10000000146", degerler[2].Text);
            }
        }

        [Fact]
        public void SablonSecicidenSecilenSablonYerlesimiDegistirir()
        {
            var sablon = new Sablon { Yerlesim = "ayri" };
            sablon.Yuvalar.Add(new SablonYuvasi { Tur = "kimlik", Arka = true });
            sablon.Yuzler.Add(new SablonYuzu { Oge = 0, Yuz = "on", Sayfa = 0, X = 20, Y = 30, Olcek = 1 });
            sablon.Yuzler.Add(new SablonYuzu { Oge = 0, Yuz = "arka", Sayfa = 1, X = 20, Y = 30, Olcek = 1 });
            HazirListeler.KitaplikGuncelle(new KitaplikSablonu { Id = 987654, Ad = "Deneme şablonu", Sablon = sablon, Hazir = true });
            TaramaKaydi ayse = Kaydet("Ayşe", 1700000000000L);
            try
            {
                using (TaramalarPenceresi pencere = Ac(new Ayarlar(), ayse))
                {
                    Assert.Single(((KopyaBaskisi)Alan(pencere, "baski")).Yerlesim.Yuzler);
                    Dugme(pencere, "Kendiliğinden ▾").PerformClick();
                    var menu = (ContextMenuStrip)Alan(pencere, "sablonMenusu");
                    foreach (ToolStripItem o in menu.Items)
                    {
                        if (o.Text == "Deneme şablonu")
                        {
                            o.PerformClick();
                        }
                    }
                    menu.Close();

                    Assert.True(Bekle(() => Alan(pencere, "baski") != null && ((KopyaBaskisi)Alan(pencere, "baski")).Yerlesim.Yuzler.Count == 2));
                    SigdirYerlesim on = ((KopyaBaskisi)Alan(pencere, "baski")).Yerlesim.Yuzler[0].Yerlesimler[0];
                    Assert.Equal(20.0, on.XMm, 1);
                    Assert.Equal(30.0, on.YMm, 1);
                }
            }
            finally
            {
                HazirListeler.KitaplikSil(987654);
            }
        }

        [Fact]
        public void OkTusuSeciliBelgeyiBaskidaKaydirir()
        {
            TaramaKaydi ayse = Kaydet("Ayşe", 1700000000000L);
            using (TaramalarPenceresi pencere = Ac(new Ayarlar(), ayse))
            {
                Func<double> x = () => ((KopyaBaskisi)Alan(pencere, "baski")).Yerlesim.Yuzler[0].Yerlesimler[0].XMm;
                double once = x();

                Assert.True(Tus(pencere, Keys.Control | Keys.A));
                Assert.True(Tus(pencere, Keys.Right));
                Assert.True(Tus(pencere, Keys.Right));

                Assert.Equal(once + 2, x(), 3);
            }
        }

        [Fact]
        public void WordeAktarOkunanMetniDocxOlarakKaydeder()
        {
            TaramaKaydi kayit = Kaydet("Fatura", 1700000000000L, Jpeg("Tarih: 12.03.2026", "Tutar: 1.250,00 TL"), DepoTestleri.Jpeg(Color.Blue));
            string hedef = Path.Combine(kok, "word");
            var ayarlar = new Ayarlar();
            ayarlar.KaydedinceAc = false;
            ayarlar.KayitYeriAyarla(1, hedef);
            ayarlar.KayitYeriSecili = 1;
            using (TaramalarPenceresi pencere = Ac(ayarlar, kayit))
            {
                MenuOgesi(pencere, "&Dosya", "Word’e aktar").PerformClick();

                Assert.True(Bekle(() => Directory.Exists(hedef) && Directory.GetFiles(hedef, "*.docx").Length == 1), DurumSatiri(pencere).Text);
                using (var zip = new System.IO.Compression.ZipArchive(File.OpenRead(Directory.GetFiles(hedef, "*.docx")[0])))
                using (var okuyucu = new StreamReader(zip.GetEntry("word/document.xml").Open()))
                {
                    Assert.Contains("12.03.2026", okuyucu.ReadToEnd());
                }
            }
        }

        [Fact]
        public void YazdirKopyaSayisiylaYaziciIsiniBaslatir()
        {
            TaramaKaydi ayse = Kaydet("Ayşe", 1700000000000L);
            using (TaramalarPenceresi pencere = Ac(new Ayarlar(), ayse))
            {
                Dugme(pencere, "Kopya sayısını artır").PerformClick();

                Assert.True(Tus(pencere, Keys.Control | Keys.P));

                Assert.True((bool)Alan(pencere, "yazdiriliyor"));
                Assert.Equal(2, Alan(pencere, "isNusha"));
                Assert.True(Bekle(() => !(bool)Alan(pencere, "yazdiriliyor")));
                Assert.Contains(DurumSatiri(pencere).Text, new[] { "Yazdırıldı: Ayşe · 1 sayfa · 2 kopya", "Yazdırılamadı: yazıcı bulunamadı" });
            }
        }

        [Fact]
        public void KopyalananSayfaBaskaKayidaYapistirilir()
        {
            TaramaKaydi ayse = Kaydet("Ayşe", 1700000000000L);
            TaramaKaydi ali = Kaydet("Ali", 1700000100000L);
            using (TaramalarPenceresi pencere = Ac(new Ayarlar(), ayse))
            {
                MenuOgesi(pencere, "Dü&zen", "Kopyala").PerformClick();
                pencere.KayitGoster(ali.Kimlik);
                Assert.True(Hazir(pencere));

                MenuOgesi(pencere, "Dü&zen", "Yapıştır").PerformClick();

                Assert.True(Bekle(() => TaramaDeposu.BaslikOku(ali.Klasor).Ogeler.Count == 2), DurumSatiri(pencere).Text);
            }
        }

        [Fact]
        public void BilgisayardanSecilenResimKayidaBelgeOlarakEklenir()
        {
            TaramaKaydi ayse = Kaydet("Ayşe", 1700000000000L);
            string resim = Path.Combine(kok, "ek.jpg");
            File.WriteAllBytes(resim, DepoTestleri.Jpeg(Color.Green));
            using (TaramalarPenceresi pencere = Ac(new Ayarlar(), ayse))
            using (var zaman = new Timer())
            {
                zaman.Interval = 100;
                zaman.Tick += delegate
                {
                    foreach (Form f in Application.OpenForms)
                    {
                        if (f is BelgeEklePenceresi)
                        {
                            zaman.Stop();
                            ((Button)f.AcceptButton).PerformClick();
                            return;
                        }
                    }
                };
                zaman.Start();

                Cagir(pencere, "DosyalariAl", new List<string> { resim }, null);

                Assert.True(Bekle(() => TaramaDeposu.BaslikOku(ayse.Klasor).Ogeler.Count == 2), DurumSatiri(pencere).Text);
            }
        }

        [Fact]
        public void BilgisayardanSecilenPdfdenVazgecilinceYenisiEklenir()
        {
            TaramaKaydi ayse = Kaydet("Ayşe", 1700000000000L);
            int acilan = 0;
            using (TaramalarPenceresi pencere = Ac(new Ayarlar(), ayse))
            using (var zaman = new Timer())
            {
                string pdf = Path.Combine(kok, "ek.pdf");
                var sayfa = new PdfSayfa();
                sayfa.Gorseller.Add(new PdfGorsel { Jpeg = DepoTestleri.Jpeg(Color.Green), XMm = 10, YMm = 10, GenislikMm = 100, YukseklikMm = 60 });
                File.WriteAllBytes(pdf, PdfYazici.Yaz(new List<PdfSayfa> { sayfa }, "Ek"));
                zaman.Interval = 100;
                zaman.Tick += delegate
                {
                    foreach (Form f in Application.OpenForms)
                    {
                        if (f is BelgeEklePenceresi && f.Visible)
                        {
                            ((Button)(++acilan == 1 ? f.CancelButton : f.AcceptButton)).PerformClick();
                            return;
                        }
                    }
                };
                zaman.Start();

                Cagir(pencere, "DosyalariAl", new List<string> { pdf }, null);
                Assert.True(Bekle(() => acilan == 1 && !(bool)Alan(pencere, "pdfIsliyor")), DurumSatiri(pencere).Text);
                Cagir(pencere, "DosyalariAl", new List<string> { pdf }, null);

                Assert.True(Bekle(() => TaramaDeposu.BaslikOku(ayse.Klasor).Ogeler.Count == 2), DurumSatiri(pencere).Text);
            }
        }

        // Sayfa kırpma, pencere kısayolları ve kesim panelinde geri alma
        private TaramaKaydi SayfaKaydet()
        {
            byte[] jpeg;
            using (var bmp = new Bitmap(1240, 1754))
            using (var ms = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    g.FillRectangle(Brushes.Navy, 150, 500, 850, 400);
                }
                bmp.Save(ms, ImageFormat.Jpeg);
                jpeg = ms.ToArray();
            }
            byte[] json = Encoding.UTF8.GetBytes("{\"tur\":\"belge\",\"ad\":\"Sayfa\",\"ogeler\":[{\"ad\":\"Sayfa\",\"tur\":\"belge\",\"boyut\":\"tam\",\"sayfalar\":["
                + "{\"dosya\":0,\"rol\":\"sayfa\",\"koseler\":null,\"isaretli\":true}]}],\"dosyalar\":[" + jpeg.Length + "]}");
            var paket = new MemoryStream();
            paket.Write(new[] { (byte)(json.Length >> 24), (byte)(json.Length >> 16), (byte)(json.Length >> 8), (byte)json.Length }, 0, 4);
            paket.Write(json, 0, json.Length);
            paket.Write(jpeg, 0, jpeg.Length);
            return TaramaDeposu.Kaydet(kok, TaramaDeposu.Coz(paket.ToArray(), 1700000200000L), Guid.NewGuid().ToByteArray());
        }

        private static void Fare(Control c, string olay, PointF p)
        {
            typeof(Control).GetMethod(olay, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, (int)p.X, (int)p.Y, 0) });
        }

        [Fact]
        public void SerbestKesimTekSayfaBirakirVeFotoIcindeKalir()
        {
            TaramaKaydi sayfa = SayfaKaydet();
            using (TaramalarPenceresi pencere = Ac(new Ayarlar(), sayfa))
            {
                Assert.True(Tus(pencere, Keys.F));
                MakasPaneli makas = Denetim<BelgeGoruntuleyici>(pencere).Kirp;
                RectangleF r = (RectangleF)typeof(MakasPaneli).GetProperty("ResimAlani", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(makas);
                Fare(makas, "OnMouseDown", new PointF(r.Left + r.Width * 0.5f, r.Top + r.Height * 0.3f));
                Fare(makas, "OnMouseMove", new PointF(r.Left + r.Width * 0.7f, r.Top + r.Height * 0.4f));
                Fare(makas, "OnMouseMove", new PointF(r.Right + 40, r.Top + r.Height * 0.5f));
                Fare(makas, "OnMouseUp", new PointF(r.Right + 40, r.Top + r.Height * 0.5f));
                makas.KesimSil(1);

                Assert.True(Tus(pencere, Keys.Enter));

                TaramaIcerigi ic = TaramaDeposu.BaslikOku(sayfa.Klasor);
                TaramaSayfasi kesim = Assert.Single(Assert.Single(ic.Ogeler).Sayfalar);
                Assert.NotNull(kesim.Koseler);
                for (int i = 0; i < 8; i += 2)
                {
                    Assert.InRange(kesim.Koseler[i], 0, 1240);
                    Assert.InRange(kesim.Koseler[i + 1], 0, 1754);
                }
            }
        }

        [Fact]
        public void CtrlTabSonrakiSekmeyeCtrlSifirYuzdeYuzeGecer()
        {
            TaramaKaydi ayse = Kaydet("Ayşe", 1700000000000L);
            TaramaKaydi ali = Kaydet("Ali", 1700000100000L);
            using (TaramalarPenceresi pencere = Ac(new Ayarlar(), ayse))
            {
                pencere.KayitGoster(ali.Kimlik);
                Assert.True(Hazir(pencere));
                SekmeHesap d = SekmeHesap.Depo;
                Assert.Equal(ali.Kimlik, d.Etkin);
                int sonraki = (d.Yer(ali.Kimlik) + 1) % d.Sayi;

                Assert.True(Tus(pencere, Keys.Control | Keys.Tab));

                Assert.Equal(sonraki, d.Yer(d.Etkin));
                Assert.True(Bekle(() => Denetim<TaramaListesi>(pencere).SeciliKayit.Kimlik == d.Etkin));
                BelgeGoruntuleyici v = Denetim<BelgeGoruntuleyici>(pencere);
                Assert.True(Hazir(pencere));
                Assert.True(Tus(pencere, Keys.Control | Keys.D0));
                Assert.Equal(100, v.Zoom);
            }
        }

        [Fact]
        public void KesimKaydirmasiGeriAlininCerceveYerineDoner()
        {
            TaramaKaydi ayse = Kaydet("Ayşe", 1700000000000L);
            using (TaramalarPenceresi pencere = Ac(new Ayarlar(), ayse))
            {
                MenuOgesi(pencere, "&Araçlar", "Kırp").PerformClick();
                MakasPaneli makas = Denetim<BelgeGoruntuleyici>(pencere).Kirp;
                PointF once = makas.Taslak.Cerceveler[0][0].P[0];
                for (int tur = 0; tur < 2; tur++)
                {
                    makas.SecimSec(makas.Taslak.Cerceveler[0][0].No);
                    Tus(pencere, Keys.Right);
                    Tus(pencere, Keys.Down);
                    Assert.NotEqual(once, makas.Taslak.Cerceveler[0][0].P[0]);

                    Assert.True(Tus(pencere, Keys.Control | Keys.Z));

                    Assert.Equal(once, makas.Taslak.Cerceveler[0][0].P[0]);
                }
            }
        }

        [Fact]
        public void AranabilirPdfYazilincaIlerlemeKartiKapanir()
        {
            TaramaKaydi kayit = Kaydet("Fatura", 1700000000000L, Jpeg("Tarih: 12.03.2026"), DepoTestleri.Jpeg(Color.Blue));
            string hedef = Path.Combine(kok, "pdf");
            var ayarlar = new Ayarlar();
            ayarlar.KaydedinceAc = false;
            ayarlar.KayitYeriAyarla(1, hedef);
            ayarlar.KayitYeriSecili = 1;
            using (TaramalarPenceresi pencere = Ac(ayarlar, kayit))
            {
                Dugme(pencere, "Aranabilir PDF").PerformClick();

                Assert.True(Bekle(() => Directory.Exists(hedef) && Directory.GetFiles(hedef, "*.pdf").Length == 1 && Hazir(pencere)), DurumSatiri(pencere).Text);
                var kart = (Control)Alan(pencere, "kart");
                Assert.False(kart != null && kart.Visible);
            }
        }

        [Fact]
        public void CanliKoyuTemayaGecinceAcikPencereninPanelleriKoyuOlur()
        {
            TaramaKaydi ayse = Kaydet("Ayşe", 1700000000000L);
            Tasarim.TemaSec("acik");
            var acikRenkler = new HashSet<int>();
            foreach (Color c in new[] { Tasarim.BG, Tasarim.CARD, Tasarim.HALKA, Tasarim.MENU, Tasarim.SERIT, Tasarim.ORTA, Tasarim.UZER, Tasarim.TX, Tasarim.TX2, Tasarim.MU })
            {
                acikRenkler.Add(c.ToArgb());
            }
            try
            {
                using (TaramalarPenceresi pencere = Ac(new Ayarlar(), ayse))
                {
                    Cagir(pencere, "TemaSecimi", "koyu");

                    var kalan = new List<string>();
                    var sira = new Stack<Control>();
                    sira.Push(pencere);
                    while (sira.Count > 0)
                    {
                        Control c = sira.Pop();
                        foreach (Control alt in c.Controls) sira.Push(alt);
                        if (!c.BackColor.IsKnownColor && acikRenkler.Contains(c.BackColor.ToArgb())) kalan.Add(c.GetType().Name + " arka " + c.Text);
                        if (!c.ForeColor.IsKnownColor && acikRenkler.Contains(c.ForeColor.ToArgb())) kalan.Add(c.GetType().Name + " yazı " + c.Text);
                    }
                    Assert.True(kalan.Count == 0, string.Join(", ", kalan));
                    Assert.Equal(Tasarim.BG.ToArgb(), pencere.BackColor.ToArgb());
                }
            }
            finally
            {
                Tasarim.TemaSec("acik");
            }
        }

        [Fact]
        public void PdfBoyutTahminiGorsellerePencereninIsParcacigindanErisir()
        {
            TaramaKaydi ayse = Kaydet("Ayşe", 1700000000000L);
            using (TaramalarPenceresi pencere = Ac(new Ayarlar(), ayse))
            {
                Assert.True(Bekle(() => Alan(pencere, "tahminBoyutlari") != null && !(bool)Alan(pencere, "tahminCalisiyor")));
                var baski = (KopyaBaskisi)Alan(pencere, "baski");
                YerlesimGorseli asil = baski.Gorsel;
                var iplikler = new HashSet<int>();
                baski.Gorsel = y =>
                {
                    lock (iplikler) iplikler.Add(System.Threading.Thread.CurrentThread.ManagedThreadId);
                    return asil(y);
                };
                lock (baski.PdfJpegleri) baski.PdfJpegleri.Clear();
                typeof(TaramalarPenceresi).GetField("tahminBoyutlari", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(pencere, null);

                Cagir(pencere, "PdfTahminBaslat", Alan(pencere, "tahminImza"));

                Assert.True(Bekle(() => Alan(pencere, "tahminBoyutlari") != null && !(bool)Alan(pencere, "tahminCalisiyor")));
                Assert.All((long[])Alan(pencere, "tahminBoyutlari"), b => Assert.True(b > 0));
                Assert.Equal(new[] { System.Threading.Thread.CurrentThread.ManagedThreadId }, iplikler);
            }
        }

        [Fact]
        public void SayfaUstuCizimiGoruntuleyicininOlceginde()
        {
            TaramaKaydi ayse = Kaydet("Ayşe", 1700000000000L);
            using (TaramalarPenceresi pencere = Ac(new Ayarlar(), ayse))
            {
                BelgeGoruntuleyici v = Denetim<BelgeGoruntuleyici>(pencere);
                Assert.True(Bekle(() => Alan(pencere, "duzKutular") != null));
                v.Zoom = 50;
                using (var bmp = new Bitmap(v.Width, v.Height))
                {
                    v.DrawToBitmap(bmp, new Rectangle(0, 0, v.Width, v.Height));
                }

                Assert.Equal(GoruntuleyiciHesap.SayfaGenisligi(50) / 210f, (float)Alan(pencere, "duzPxMm"), 2);
            }
        }

        [Fact]
        public void TarayiciSecilipTarananSayfalarKayidaEklenir()
        {
            string sane = Path.Combine(kok, "sane");
            Directory.CreateDirectory(sane);
            File.WriteAllText(Path.Combine(sane, "dll.conf"), "test\n");
            string eskiSane = Environment.GetEnvironmentVariable("SANE_CONFIG_DIR"), eskiKlasor = Ayarlar.Klasor;
            Environment.SetEnvironmentVariable("SANE_CONFIG_DIR", sane);
            Ayarlar.Klasor = kok;
            TaramaKaydi ayse = Kaydet("Ayşe", 1700000000000L);
            try
            {
                using (TaramalarPenceresi pencere = Ac(new Ayarlar(), ayse))
                using (var zaman = new Timer())
                {
                    DateTime son = DateTime.Now.AddSeconds(30);
                    zaman.Interval = 100;
                    zaman.Tick += delegate
                    {
                        foreach (Form f in Application.OpenForms)
                        {
                            var tamam = f.AcceptButton as Button;
                            if (f is BelgeEklePenceresi) Denetim<ComboBox>(f).Text = "Tarama";
                            if ((f is TarayiciSecPenceresi || f is BelgeEklePenceresi) && (tamam.Enabled || DateTime.Now > son))
                            {
                                if (tamam.Enabled) tamam.PerformClick();
                                else f.Close();
                                return;
                            }
                        }
                    };
                    zaman.Start();
                    foreach (ToolStripItem o in ((ContextMenuStrip)Alan(pencere, "beMenu")).Items)
                    {
                        if (o.Text == "Tarayıcıdan")
                        {
                            o.PerformClick();
                        }
                    }

                    Assert.True(Bekle(() => TaramaDeposu.BaslikOku(ayse.Klasor).Ogeler.Count == 2), DurumSatiri(pencere).Text);
                    Assert.Equal(10, TaramaDeposu.BaslikOku(ayse.Klasor).Ogeler[1].Sayfalar.Count);
                    Assert.True(Hazir(pencere));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("SANE_CONFIG_DIR", eskiSane);
                Ayarlar.Klasor = eskiKlasor;
            }
        }
    }
}
