using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Xunit;

namespace SeldeTor.Tests
{
    public class BaskiTestleri
    {
        private static SigdirSonuc Sonuc(SigdirOge oge, params bool[] dolu)
        {
            var s = new SigdirSonuc();
            foreach (bool d in dolu)
            {
                var yuz = new SigdirYuz();
                if (d) yuz.Yerlesimler.Add(new SigdirYerlesim { Oge = oge, Yuz = "on", XMm = 0, YMm = 0, GenislikMm = 10, YukseklikMm = 10 });
                s.Yuzler.Add(yuz);
            }
            return s;
        }

        private static List<Bitmap> Sayfalar(SigdirSonuc s, List<int> yuzler, bool ciftYuz, int nusha, BaskiKatmani katman)
        {
            var gorsel = new Bitmap(40, 40);
            using (Graphics g = Graphics.FromImage(gorsel)) g.Clear(Color.Green);
            var belge = (KopyaYazdirma.YuzBelgesi)KopyaYazdirma.BelgeHazirla("", s, yuzler, y => gorsel, ciftYuz, "Deneme", nusha, katman, 1.0);
            var sonuc = new List<Bitmap>();
            bool devam = true;
            while (devam)
            {
                var sayfa = new Bitmap(840, 1188);
                sayfa.SetResolution(101.6f, 101.6f);
                using (Graphics g = Graphics.FromImage(sayfa))
                {
                    g.Clear(Color.White);
                    devam = belge.Bas(g, 0, 0);
                }
                sonuc.Add(sayfa);
            }
            return sonuc;
        }

        private static int Say(Bitmap b, double x, double y, double w, double h, Func<Color, bool> kosul)
        {
            int n = 0;
            for (int py = (int)(y * 4); py < (int)((y + h) * 4); py++)
                for (int px = (int)(x * 4); px < (int)((x + w) * 4); px++)
                    if (kosul(b.GetPixel(px, py))) n++;
            return n;
        }

        private static bool Mavi(Color c) { return c.B > c.R + 40; }
        private static bool Gri(Color c) { return c.R < 235 && Math.Abs(c.R - c.G) < 12 && Math.Abs(c.G - c.B) < 12; }

        [Fact]
        public void PdfCiktisiListeBaskiAyarininFiligranVeDamgasiniTasir()
        {
            string hata;
            BaskiAyari ayar = Baski.Coz("{\"v\":1,\"nusha\":1,\"dosya_adi\":\"{liste}\",\"filigran\":{\"acik\":true,\"yazi\":\"Yalnız başvuru için\",\"saydam\":50,\"aci\":0,\"boyut\":\"orta\"},"
                + "\"yazilar\":[{\"metin\":\"Aslı gibidir\",\"damga\":true,\"x\":120,\"y\":240}]}", out hata);
            Assert.Null(hata);
            var oge = new SigdirOge { Tur = "kimlik" };
            var kimlik = new Bitmap(428, 270);
            using (Graphics g = Graphics.FromImage(kimlik)) g.Clear(Color.FromArgb(0, 150, 0));
            using (var b = new KopyaBaskisi { Baslik = "Deneme" })
            {
                b.Gorseller[oge] = new Dictionary<string, Bitmap> { { "on", kimlik } };
                b.Yerlesim = Sonuc(oge, true);
                b.Yerlesim.Yuzler[0].Yerlesimler[0] = new SigdirYerlesim { Oge = oge, Yuz = "on", XMm = 62.2, YMm = 30, GenislikMm = 85.6, YukseklikMm = 54 };

                byte[] pdf = KopyaCikti.Pdf(b, null, BaskiCizim.Duzen(ayar, new DateTime(2026, 1, 2)));

                string yol = Path.Combine(Path.GetTempPath(), "baski-" + Guid.NewGuid().ToString("N") + ".pdf");
                File.WriteAllBytes(yol, pdf);
                try
                {
                    var p = Process.Start(new ProcessStartInfo("pdftotext", "\"" + yol + "\" -") { UseShellExecute = false, RedirectStandardOutput = true });
                    string metin = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    Assert.Contains("ASLI GİBİDİR", metin);
                    Assert.Contains("başvuru", metin);
                }
                finally { File.Delete(yol); }
                List<byte[]> sayfalar = PdfOkuyucu.SayfalariJpeg(pdf, 1, 1188, out hata);
                using (var sayfa = new Bitmap(new MemoryStream(sayfalar[0])))
                {
                    Color yesil = sayfa.GetPixel((int)(70 * 4), (int)(35 * 4));
                    Assert.True(yesil.G > 100 && yesil.R < 60, yesil.ToString());
                    Assert.True(Say(sayfa, 121, 241, 40, 8, Mavi) > 20);
                }
            }
        }

        [Fact]
        public void PlanArkaliOnluIslerYaziciyaGoreAyrilir()
        {
            SigdirSonuc s = Sonuc(new SigdirOge(), true, false, true, true, false);

            YazdirmaPlani cift = KopyaYazdirma.Planla(s, true, true);
            YazdirmaPlani elle = KopyaYazdirma.Planla(s, false, true);
            YazdirmaPlani tek = KopyaYazdirma.Planla(s, true, false);
            YazdirmaPlani arkasiz = KopyaYazdirma.Planla(Sonuc(new SigdirOge(), true, false, true), true, true);

            Assert.True(cift.CiftYuz && !cift.CevirmeGerekir);
            Assert.Equal(new[] { 0, 1, 2, 3 }, cift.Isler[0]);
            Assert.Single(cift.Isler);
            Assert.True(elle.CiftYuz && elle.CevirmeGerekir);
            Assert.Equal(new[] { 0, 2 }, elle.Isler[0]);
            Assert.Equal(new[] { 1, 3 }, elle.Isler[1]);
            Assert.False(tek.CiftYuz);
            Assert.Equal(new[] { 0, 2, 3 }, tek.Isler[0]);
            Assert.False(arkasiz.CiftYuz);
            Assert.Equal(new[] { 0, 2 }, arkasiz.Isler[0]);
            Assert.Empty(KopyaYazdirma.Planla(Sonuc(new SigdirOge(), false, false), true, true).Isler);
        }

        [Fact]
        public void NushalarCiftYuzdeYeniKagittanBaslar()
        {
            SigdirSonuc s = Sonuc(new SigdirOge(), true, true, true);

            List<Bitmap> cift = Sayfalar(s, new List<int> { 0, 1, 2 }, true, 2, null);
            List<Bitmap> onler = Sayfalar(s, new List<int> { 0, 2 }, true, 2, null);

            Assert.Equal(7, cift.Count);
            for (int i = 0; i < cift.Count; i++)
                Assert.Equal(i != 3, Say(cift[i], 2, 2, 6, 6, c => c.G > 100 && c.R < 60) > 0);
            Assert.Equal(4, onler.Count);
        }

        [Fact]
        public void FiligranVeDamgaAyardakiYereCizilir()
        {
            var ayar = new BaskiAyari();
            ayar.Filigran.Acik = true;
            ayar.Filigran.Yazi = "FİLİGRAN DENEME YAZISI";
            ayar.Filigran.Aci = 0;
            ayar.Yazilar.Add(new BaskiYazisi { Metin = "Aslı gibidir", Damga = true, X = 20, Y = 30 });
            SigdirSonuc s = Sonuc(new SigdirOge(), true);
            DateTime simdi = new DateTime(2026, 1, 2);

            Bitmap duz = Sayfalar(s, new List<int> { 0 }, false, 1, BaskiCizim.Duzen(ayar, simdi))[0];
            ayar.Filigran.Aci = 45;
            Bitmap egik = Sayfalar(s, new List<int> { 0 }, false, 1, BaskiCizim.Duzen(ayar, simdi))[0];

            Assert.True(Say(duz, 20, 30, 45, 10, Mavi) > 50);
            Assert.Equal(0, Say(duz, 20, 60, 60, 40, Mavi));
            Assert.True(Say(duz, 30, 140, 150, 17, Gri) > 100);
            Assert.Equal(0, Say(duz, 30, 170, 150, 40, Gri));
            Assert.True(Say(egik, 50, 180, 25, 25, Gri) > 20);
        }
    }
}
