using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using SeldeTor;
using Xunit;

namespace SeldeTor.Tests
{
    public class TasarimTestleri
    {
        private static void Cagir(Control c, string ad, EventArgs e)
        {
            c.GetType().GetMethod(ad, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { e });
        }

        private static TaramaIcerigi KartliFoto()
        {
            using (Bitmap b = new Bitmap(200, 120))
            using (Graphics g = Graphics.FromImage(b))
            using (MemoryStream ms = new MemoryStream())
            {
                g.Clear(Color.White);
                g.FillRectangle(Brushes.DarkBlue, 60, 30, 80, 60);
                b.Save(ms, ImageFormat.Png);
                return new TaramaIcerigi { Ogeler = new List<TaramaOgesi>(), Dosyalar = new List<byte[]> { ms.ToArray() } };
            }
        }

        [Fact]
        public void Tema_secilince_renkler_degisir_ve_TemaDegisti_bir_kez_cagrilir()
        {
            Tasarim.TemaSec("acik");
            Color acikBg = Tasarim.BG, acikTx = Tasarim.TX;
            int sayi = 0;
            Action say = delegate { sayi++; };
            Tasarim.TemaDegisti += say;
            try
            {
                Tasarim.TemaSec("koyu");
                Tasarim.TemaSec("koyu");
                Assert.Equal(1, sayi);
                Assert.False(Tasarim.Acik);
                Assert.NotEqual(acikBg, Tasarim.BG);
                Assert.Equal(Tasarim.TX, Tasarim.Guncel(acikTx));

                Tasarim.TemaSec("sistem");
                Assert.Equal(Tasarim.WindowsAcikMi(), Tasarim.Acik);
                Assert.Equal(Tasarim.Acik ? 2 : 1, sayi);
            }
            finally
            {
                Tasarim.TemaDegisti -= say;
                Tasarim.TemaSec("acik");
            }
        }

        [Fact]
        public void Makas_tiklanan_nesneyi_keser_geri_alir_ve_yineler()
        {
            using (MakasPaneli m = new MakasPaneli(KartliFoto(), "serbest"))
            {
                int degisti = 0;
                m.Degisti += delegate { degisti++; };
                m.OnizlemeTikla(0, new PointF(100, 60));
                Assert.Equal(1, m.Taslak.Sayi);
                RectangleF r = new RectangleF(55, 25, 90, 70);
                foreach (PointF p in m.Taslak.Cerceveler[0][0].P) Assert.True(r.Contains(p), p.ToString());
                Assert.True(m.DegistiMi);
                Assert.NotNull(m.GeriAlAdi);

                m.GeriAl();
                Assert.Equal(0, m.Taslak.Sayi);
                Assert.False(m.DegistiMi);
                Assert.NotNull(m.YineleAdi);

                Assert.True(m.Tus(Keys.Control | Keys.Y));
                Assert.Equal(1, m.Taslak.Sayi);
                Assert.Null(m.YineleAdi);

                Assert.True(m.Tus(Keys.Tab));
                Assert.True(m.Tus(Keys.Delete));
                Assert.Equal(0, m.Taslak.Sayi);
                Assert.True(degisti >= 5);
            }
        }

        [Fact]
        public void Anahtar_tiklama_ve_bosluk_ile_degisir_ve_bildirir()
        {
            using (AnahtarKutusu a = new AnahtarKutusu(false))
            {
                List<bool> olan = new List<bool>();
                a.Degisti += olan.Add;
                Cagir(a, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
                Cagir(a, "OnKeyDown", new KeyEventArgs(Keys.Space));
                Cagir(a, "OnMouseDown", new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0));
                Assert.Equal(new List<bool> { true, false }, olan);
                Assert.False(a.Acik);
            }
        }

        [Fact]
        public void AdKutusu_Enter_kaydeder_Esc_vazgecer_ve_bir_kez_biter()
        {
            List<string> olan = new List<string>();
            using (AdKutusu k = new AdKutusu("Eski"))
            {
                k.Bitti += (kutu, kaydet) => olan.Add(kutu.Text + ":" + kaydet);
                k.Text = "Yeni";
                Cagir(k, "OnKeyDown", new KeyEventArgs(Keys.Return));
                Cagir(k, "OnLostFocus", EventArgs.Empty);
            }
            using (AdKutusu k = new AdKutusu("Eski"))
            {
                k.Bitti += (kutu, kaydet) => olan.Add(kutu.Text + ":" + kaydet);
                Cagir(k, "OnKeyDown", new KeyEventArgs(Keys.Escape));
            }
            using (AdKutusu k = new AdKutusu("Eski"))
            {
                k.Bitti += (kutu, kaydet) => olan.Add(kutu.Text + ":" + kaydet);
                Cagir(k, "OnLostFocus", EventArgs.Empty);
            }
            Assert.Equal(new List<string> { "Yeni:True", "Eski:False", "Eski:True" }, olan);
        }
    }
}
