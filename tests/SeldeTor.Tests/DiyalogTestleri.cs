using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using SeldeTor;
using Xunit;

namespace SeldeTor.Tests
{
    public class DiyalogTestleri
    {
        private static T Bul<T>(Control kok, Func<T, bool> uygun) where T : Control
        {
            foreach (Control c in kok.Controls)
            {
                T t = c as T;
                if (t != null && uygun(t)) return t;
                T ic = Bul(c, uygun);
                if (ic != null) return ic;
            }
            return null;
        }

        private static void Bas(Control kok, string metin)
        {
            Bul<Button>(kok, b => b.Text == metin || b.AccessibleName == metin).PerformClick();
        }

        private static void Tikla(Control c)
        {
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { EventArgs.Empty });
        }

        private static TaramaKaydi Kayit(string kimlik, DateTime zaman)
        {
            return new TaramaKaydi { Kimlik = kimlik, Tur = "belge", Zaman = zaman, SayfaSayisi = 1, Klasor = kimlik };
        }

        [Fact]
        public void BelgeEkle_kartta_on_ve_arka_yuz_belgede_butun_goruntuler_alinir()
        {
            var veriler = new List<byte[]> { new byte[] { 1 }, new byte[] { 2 }, new byte[] { 3 } };
            using (var f = new BelgeEklePenceresi(veriler, null, "tapu.jpg", false, null, false))
            {
                f.Show();
                Bas(f, "Kart");
                Bul<CheckBox>(f, c => c.Text == "Arka yüzü de var").Checked = true;
                Bas(f, "Ekle");
                Assert.Equal(DialogResult.OK, f.DialogResult);
                Assert.Equal("tapu", f.Ad);
                Assert.Equal("kart", f.Tur);
                Assert.Equal(new double[] { 85.6, 54 }, (double[])f.Boyut);
                Assert.True(f.Arka);
                Assert.Equal(new List<byte[]> { veriler[0], veriler[1] }, f.Goruntuler);

                Bas(f, "Belge");
                Bas(f, "Yarım sayfa");
                Assert.Equal("yarim", f.Boyut);
                Assert.False(f.Arka);
                Assert.Equal(veriler, f.Goruntuler);
            }
        }

        [Fact]
        public void BelgeEkle_listede_olan_ad_listeye_yeniden_eklenmez_yeni_belgede_yer_sorulmaz()
        {
            var oneri = new HazirListeOgesi { Ad = "Tapu", Tur = "belge", BelgeBoyut = "ceyrek" };
            using (var f = new BelgeEklePenceresi(new List<byte[]> { new byte[] { 1 } }, oneri, "x", true, new List<string> { "Tapu" }, false))
            {
                f.SayfaSecenekleri = true;
                f.Show();
                var liste = Bul<CheckBox>(f, c => c.Text == "Listeye de ekle");
                Assert.False(liste.Enabled);
                Bul<ComboBox>(f, c => c.AccessibleName == "Ad").Text = "Ek sayfa";
                liste.Checked = true;
                Bas(f, "Yeni sayfaya");
                Assert.Equal("ceyrek", f.Boyut);
                Assert.True(f.ListeyeEkle);
                Assert.Equal("yeni", f.Yer);

                f.YeniBelgeKipi = true;
                Assert.False(f.ListeyeEkle);
                Assert.Null(f.Yer);
            }
        }

        [Fact]
        public void BelgeEkle_adsiz_eklenmez()
        {
            using (var f = BelgeEklePenceresi.Telefon(null, false, null))
            {
                f.Show();
                Bul<ComboBox>(f, c => c.AccessibleName == "Ad").Text = "   ";
                Bas(f, "Telefona gönder");
                Assert.NotEqual(DialogResult.OK, f.DialogResult);
            }
        }

        [Fact]
        public void KayitSec_secilen_kaydi_verir()
        {
            var kayitlar = new List<TaramaKaydi> { Kayit("a", DateTime.Now), Kayit("b", DateTime.Now), Kayit("c", DateTime.Now) };
            using (var f = new KayitSecPenceresi(kayitlar, "Not"))
            {
                f.Show();
                Bul<ListBox>(f, l => true).SelectedIndex = 2;
                Bas(f, "Seç");
                Assert.Equal(DialogResult.OK, f.DialogResult);
                Assert.Same(kayitlar[2], f.Secilen);
            }
        }

        [Fact]
        public void KayitTemizle_secilen_gunden_eskileri_verir()
        {
            DateTime simdi = new DateTime(2026, 3, 20, 12, 0, 0, DateTimeKind.Local);
            var bugun = Kayit("bugun", simdi.AddHours(-11));
            var dun = Kayit("dun", simdi.AddDays(-1));
            var hafta = Kayit("hafta", simdi.AddDays(-10));
            var ay = Kayit("ay", simdi.AddDays(-40));
            var kayitlar = new List<TaramaKaydi> { bugun, dun, hafta, ay };
            using (var f = new KayitTemizlePenceresi(kayitlar, 10, simdi))
            {
                f.Show();
                Assert.Equal(new[] { hafta, ay }, f.Secilenler);
                Tikla(Bul<GelenSecenek>(f, s => s.AccessibleName == "Son 30 günden öncekiler"));
                Assert.Equal(new[] { ay }, f.Secilenler);
                Tikla(Bul<GelenSecenek>(f, s => s.AccessibleName == "Bugünden öncekiler"));
                Assert.Equal(new[] { dun, hafta, ay }, f.Secilenler);
                Tikla(Bul<GelenSecenek>(f, s => s.AccessibleName == "Listedekilerin tümü"));
                Bas(f, "Çöpe taşı");
                Assert.Equal(DialogResult.OK, f.DialogResult);
                Assert.Equal(kayitlar, f.Secilenler);
            }
        }

        [Fact]
        public void GelenBelgeAyar_secimi_ayarlara_kaydeder()
        {
            string eski = Ayarlar.Klasor;
            string klasor = Path.Combine(Path.GetTempPath(), "diyalog-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(klasor);
            Ayarlar.Klasor = klasor;
            try
            {
                var ayarlar = new Ayarlar();
                using (var f = new GelenBelgeAyarPenceresi(ayarlar))
                {
                    f.Show();
                    Tikla(Bul<GelenSecenek>(f, s => s.AccessibleName == "Hemen yazdır"));
                    Bas(f, "30 saniye");
                    Bas(f, "Kaydet");
                    Assert.Equal(DialogResult.OK, f.DialogResult);
                }
                Assert.Equal(Ayarlar.GelenBelgeYazdir, ayarlar.GelenBelge);
                Assert.Equal(Ayarlar.BildirimSuresi30, ayarlar.BildirimSuresi);
                Assert.Contains("\"GelenBelge\": \"yazdir\"", File.ReadAllText(Path.Combine(klasor, "ayarlar.json")));
            }
            finally
            {
                Ayarlar.Klasor = eski;
                Directory.Delete(klasor, true);
            }
        }

        [Fact]
        public void MetinTuvali_silme_isaretine_basilan_bolgeyi_bildirir()
        {
            using (var gorsel = new Bitmap(100, 100))
            using (var t = new MetinTuvali())
            {
                var bolgeler = new List<MetinBolgesi>
                {
                    new MetinBolgesi { Sayfa = 1, Kutu = new RectangleF(10, 10, 40, 20) },
                    new MetinBolgesi { Sayfa = 0, Kutu = new RectangleF(10, 10, 40, 20) }
                };
                t.Size = new Size(148, 148);
                t.Gorsel = gorsel;
                t.Sayfa = 0;
                t.Bolgeler = bolgeler;
                t.CizimAcik = true;
                int silinen = -1;
                t.BolgeSilindi += i => silinen = i;
                typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(t, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 24 + 50, 24 + 10, 0) });
                Assert.Equal(1, silinen);
            }
        }
    }
}
