using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace SeldeTor.Tests
{
    public class SablonTestleri
    {
        private static SigdirYerlesim Yer(SigdirSonuc s, int yuz, SigdirOge o, string ad)
        {
            return s.Yuzler[yuz].Yerlesimler.Single(y => y.Oge == o && y.Yuz == ad);
        }

        private static Sablon KimlikVeBelgeSablonu()
        {
            var s = new Sablon { Yerlesim = "ayri" };
            s.Yuvalar.Add(new SablonYuvasi { Tur = "kimlik", Arka = true });
            s.Yuvalar.Add(new SablonYuvasi { Tur = "belge", BelgeBoyut = "yarim" });
            s.Yuzler.Add(new SablonYuzu { Oge = 0, Yuz = "on", Sayfa = 0, X = 20, Y = 30, Olcek = 1 });
            s.Yuzler.Add(new SablonYuzu { Oge = 0, Yuz = "arka", Sayfa = 1, X = 20, Y = 30, Olcek = 1 });
            s.Yuzler.Add(new SablonYuzu { Oge = 1, Yuz = "sayfa", Sayfa = 0, X = 8, Y = 150, Olcek = 1 });
            return s;
        }

        [Fact]
        public void KimliklerOnVeArkaYanYanaSatirSatirSigar()
        {
            var a = new SigdirOge { Tur = "kimlik" };
            var b = new SigdirOge { Tur = "kimlik" };

            SigdirSonuc s = Sigdir.Yerlestir(new[] { a, b }, SigdirDuzen.Alt);

            Assert.Equal(1, s.Kagit);
            Assert.Equal(1, s.Sayfa);
            Assert.Equal(8.0, Yer(s, 0, a, "on").XMm, 6);
            Assert.Equal(8.0 + 85.6 + 4.0, Yer(s, 0, a, "arka").XMm, 6);
            Assert.Equal(8.0 + 54.0 + 6.0, Yer(s, 0, b, "on").YMm, 6);
        }

        [Fact]
        public void SeritteKartinArkasiSonrakiYuzeAyniYereGelirVeBirlikteOrtalanir()
        {
            var kart = new SigdirOge { Tur = "kart", ArkaVar = true, GenislikMm = 100, YukseklikMm = 60 };
            var belge = new SigdirOge { Tur = "belge", Boy = "ceyrek" };

            SigdirSonuc s = Sigdir.Yerlestir(new[] { kart, belge }, SigdirDuzen.Serit);

            Assert.Equal(2, s.Yuzler.Count);
            Assert.Equal(1, s.Kagit);
            Assert.Equal(8.0 + 60 + 6, Yer(s, 1, belge, "belge").YMm, 6);
            Sigdir.Ortala(s, SigdirDuzen.Serit);
            Assert.Equal(Yer(s, 0, kart, "on").XMm, Yer(s, 1, kart, "arka").XMm, 6);
            Assert.Equal(Yer(s, 0, kart, "on").YMm, Yer(s, 1, kart, "arka").YMm, 6);
        }

        [Fact]
        public void TopluDuzendeBelgeKendiYuzundeKartlarOrtada()
        {
            var k1 = new SigdirOge { Tur = "kart", GenislikMm = 100, YukseklikMm = 60 };
            var belge = new SigdirOge { Tur = "belge", Boy = "yarim" };
            var k2 = new SigdirOge { Tur = "kart", GenislikMm = 100, YukseklikMm = 60 };

            SigdirSonuc s = Sigdir.Yerlestir(new[] { k1, belge, k2 }, SigdirDuzen.Toplu);

            Assert.Equal(3, s.Yuzler.Count);
            Assert.Equal(new SigdirOge[] { belge }, s.Yuzler[1].Yerlesimler.Select(y => y.Oge));
            Assert.Equal(8.0 + (194 - 100) / 2.0, Yer(s, 2, k2, "on").XMm, 6);
        }

        [Fact]
        public void KagidaSigmayanKartReddedilir()
        {
            var kart = new SigdirOge { Ad = "Pano", Tur = "kart", GenislikMm = 250, YukseklikMm = 100 };

            var h = Assert.Throws<ArgumentException>(() => Sigdir.Yerlestir(new[] { kart }, SigdirDuzen.Alt));
            Assert.Contains("sığmıyor", h.Message);
        }

        [Fact]
        public void SablonYuvalariSablondakiYerlereKonur()
        {
            Sablon sablon = KimlikVeBelgeSablonu();
            List<SigdirOge> ogeler = YerlesimHesap.YuvaOgeleri(sablon);

            SigdirSonuc s = YerlesimHesap.SablonYerlesimi(sablon, ogeler);

            Assert.Null(Sablon.Dogrula(sablon));
            Assert.Equal(2, s.Yuzler.Count);
            SigdirYerlesim on = Yer(s, 0, ogeler[0], "on");
            Assert.Equal(new[] { 20.0, 30.0, 85.6, 54.0 }, new[] { on.XMm, on.YMm, on.GenislikMm, on.YukseklikMm });
            Assert.Equal(30.0, Yer(s, 1, ogeler[0], "arka").YMm);
            Assert.Equal(150.0, Yer(s, 0, ogeler[1], "belge").YMm);
        }

        [Fact]
        public void YuvasiOlmayanOgeSablonSayfalarindanSonraSigar()
        {
            Sablon sablon = KimlikVeBelgeSablonu();
            int[] esleme = Sablon.Esle(sablon, new List<string> { "kimlik", "kart" });
            var kimlik = new SigdirOge { Tur = "kimlik", SablonOge = esleme[0] };
            var kart = new SigdirOge { Tur = "kart", SablonOge = esleme[1] };
            var ogeler = new List<SigdirOge> { kimlik, kart };

            SigdirSonuc s = Sablon.Uygula(Sigdir.Yerlestir(ogeler, sablon.Duzen), ogeler, sablon);

            Assert.Equal(new[] { 0, -1 }, esleme);
            Assert.Equal(3, s.Yuzler.Count);
            Assert.Equal(8.0, Yer(s, 2, kart, "on").XMm);
            Assert.Equal(2, s.Kagit);
        }

        [Fact]
        public void BelgeSayfalariTekrarlananBelgeYerlerineDagitilir()
        {
            var sablon = new Sablon();
            sablon.Yuvalar.Add(new SablonYuvasi { Tur = "belge", BelgeBoyut = "ceyrek" });
            sablon.Yuzler.Add(new SablonYuzu { Oge = 0, Yuz = "sayfa", Sayfa = 0, X = 8, Y = 8, Olcek = 1 });
            sablon.Yuzler.Add(new SablonYuzu { Oge = 0, Yuz = "sayfa", Sayfa = 0, X = 108, Y = 8, Olcek = 1 });
            var sayfalar = Enumerable.Range(0, 3).Select(i => new SigdirOge { Tur = "belge", Boy = "ceyrek" }).ToList();

            Assert.True(Sablon.BelgeTekrari(sablon));
            Sablon.BelgeleriDagit(sablon, sayfalar);
            SigdirSonuc s = Sablon.Uygula(Sigdir.Yerlestir(sayfalar, sablon.Duzen), sayfalar, sablon);

            Assert.Equal(new[] { 0, 0, -1 }, sayfalar.Select(o => o.SablonOge));
            Assert.Equal(108.0, Yer(s, 0, sayfalar[1], "belge").XMm);
            Assert.Equal(2, Sablon.DolanYerSayisi(sablon, new List<string> { "belge" }, new List<int> { 3 }));
        }

        [Fact]
        public void BozukSablonReddedilir()
        {
            Action<Sablon>[] bozucular =
            {
                s => s.Yuzler[2].Yuz = "arka",
                s => s.Yuvalar[0].Arka = false,
                s => s.Yuzler[0].Oge = 5,
                s => s.Yuzler[0].Olcek = 5,
                s => s.Yuzler[1].Sayfa = 20,
                s => s.Yuzler.Add(new SablonYuzu { Oge = 0, Yuz = "on", Olcek = 1 }),
                s => s.Yuvalar[1].BelgeBoyut = "dev",
                s => s.Yerlesim = "yan",
            };
            foreach (Action<Sablon> boz in bozucular)
            {
                Sablon s = KimlikVeBelgeSablonu();
                boz(s);
                Assert.NotNull(Sablon.Dogrula(s));
                string hata;
                Assert.Null(Sablon.Coz(Sablon.Yaz(s), out hata));
                Assert.NotNull(hata);
            }
        }

        [Fact]
        public void KitaplikSablonuSunucuYanitindanAyniOkunur()
        {
            Sablon s = KimlikVeBelgeSablonu();
            s.Yuvalar.Add(new SablonYuvasi { Tur = "kart", Arka = true, KartBoyut = new[] { 148.0, 105.5 } });
            s.Yuzler.Add(new SablonYuzu { Oge = 2, Yuz = "on", Sayfa = 2, X = 12.25, Y = -3, Olcek = 0.5, Aci = 90 });
            object yanit = KatiJson.Coz("{\"id\":7,\"ad\":\"Kimlik ve belge\",\"sablon\":" + Sablon.Yaz(s) + "}");

            KitaplikSablonu k = HazirListeler.KitaplikOgesi((IDictionary<string, object>)yanit);
            Sablon okunan = k.Sablon;

            Assert.Equal(Sablon.Yaz(s), Sablon.Yaz(okunan));
            Assert.Equal(SigdirDuzen.Ayri, okunan.Duzen);
            Assert.Equal(3, Sablon.SayfaSayisi(okunan));
        }

        [Fact]
        public void KayitDuzeniYazilipGeriOkunur()
        {
            string klasor = Path.Combine(Path.GetTempPath(), "sablon-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(klasor);
            try
            {
                var ogeler = new List<SigdirOge> { new SigdirOge { Tur = "kimlik" }, new SigdirOge { Tur = "belge" } };
                var d = new KayitDuzeni { SablonSecildi = true, SablonId = 42, TemizleKapali = true };
                d.Yerlesim = YerlesimHesap.SirayaCevir(YerlesimHesap.Kutular(Sigdir.Yerlestir(ogeler, SigdirDuzen.Ayri)), ogeler, "ayri");
                d.Cikarilan.UnionWith(new[] { 3, 1 });
                d.OgeFiltreleri[2] = "gri";
                d.Yazilar = new List<BaskiYazisi> { new BaskiYazisi { Metin = "Aslı gibidir", Damga = true, X = 150, Y = 20.5 } };

                KayitDuzeni.Yaz(klasor, KayitDuzeni.Json(d));
                KayitDuzeni o = KayitDuzeni.Oku(klasor);

                Assert.Equal(KayitDuzeni.Json(d), KayitDuzeni.Json(o));
                Assert.Equal(42, o.SablonId);
                Assert.Equal(new[] { 1, 3 }, o.Cikarilan.OrderBy(i => i));
                Assert.Equal("gri", o.OgeFiltreleri[2]);
                Assert.Equal(20.5, o.Yazilar[0].Y);
                Assert.Equal(3, YerlesimHesap.SirayaUygula(ogeler, o.Yerlesim).Yuzler.Sum(y => y.Yerlesimler.Count));

                KayitDuzeni.Yaz(klasor, "{\"v\":1,\"cikarilan\":[0]}");
                Assert.Equal(new[] { 0 }, KayitDuzeni.Oku(klasor).Cikarilan);
                File.WriteAllText(Path.Combine(klasor, KayitDuzeni.DosyaAdi), "{bozuk");
                Assert.Null(KayitDuzeni.Oku(klasor));
            }
            finally
            {
                Directory.Delete(klasor, true);
            }
        }

        [Fact]
        public void MetinDuzeltmeleriYazilipGeriOkunur()
        {
            string klasor = Path.Combine(Path.GetTempPath(), "sablon-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(klasor);
            try
            {
                var sayfa = new MetinKayitSayfasi { Yon = 90, G = 1000, Y = 1400 };
                sayfa.Alanlar.Add(new Dictionary<string, object>
                {
                    { "id", "a1" }, { "tur", "metin" }, { "kutu", new[] { 0.1, 0.2, 0.5, 0.25 } },
                    { "sira", 2 }, { "okundu", true }, { "duzA", "<p>Merhaba</p>" }
                });
                string anahtar = MetinDuzenleyiciKayit.Anahtar(0, 1, 0);

                MetinDuzenleyiciKayit.Yaz(klasor, MetinDuzenleyiciKayit.Json(
                    new Dictionary<string, MetinKayitSayfasi> { { anahtar, sayfa } }));
                MetinKayitSayfasi o = MetinDuzenleyiciKayit.Oku(klasor)[anahtar];

                Assert.Equal(new[] { 0.1, 0.2, 0.5, 0.25 }, (double[])o.Alanlar[0]["kutu"]);
                Assert.Equal(2, (int)o.Alanlar[0]["sira"]);
                Assert.True(MetinDuzenleyiciKayit.Uyar(o, 90, 500, 700));
                Assert.False(MetinDuzenleyiciKayit.Uyar(o, 0, 1000, 1400));
                Assert.False(MetinDuzenleyiciKayit.Uyar(o, 90, 1400, 1000));
                File.WriteAllText(Path.Combine(klasor, MetinDuzenleyiciKayit.DosyaAdi), "{\"v\":1}");
                Assert.ThrowsAny<Exception>(() => MetinDuzenleyiciKayit.Oku(klasor));
            }
            finally
            {
                Directory.Delete(klasor, true);
            }
        }

        [Fact]
        public void KirpmadaNesneninKoseleriVeBenzerlikBulunur()
        {
            var koseler = new[] { new PointF(60, 40), new PointF(160, 60), new PointF(150, 110), new PointF(50, 90) };
            var fo = new OlcumFotografi { En = 200, Boy = 150, Olcek = 1, Rgba = new byte[200 * 150 * 4] };
            for (int y = 0; y < 150; y++)
                for (int x = 0; x < 200; x++)
                {
                    bool ic = true;
                    for (int i = 0; i < 4; i++)
                    {
                        PointF p = koseler[i], q = koseler[(i + 1) % 4];
                        ic &= (q.X - p.X) * (y - p.Y) - (q.Y - p.Y) * (x - p.X) >= 0;
                    }
                    byte v = ic ? (byte)40 : (byte)230;
                    int k = (y * 200 + x) * 4;
                    fo.Rgba[k] = fo.Rgba[k + 1] = fo.Rgba[k + 2] = v;
                    fo.Rgba[k + 3] = 255;
                }

            PointF[] bulunan = KirpmaOlcum.Nesne(fo, new PointF(105, 75), true);

            for (int i = 0; i < 4; i++)
            {
                Assert.InRange(bulunan[i].X, koseler[i].X - 3, koseler[i].X + 3);
                Assert.InRange(bulunan[i].Y, koseler[i].Y - 3, koseler[i].Y + 3);
            }
            Assert.False(KirpmaOlcum.Disbukey(new[] { koseler[0], koseler[2], koseler[1], koseler[3] }));
            double[] t = KirpmaOlcum.Benzerlik(koseler, koseler.Select(p => new PointF(-p.Y * 2 + 5, p.X * 2 - 7)).ToArray());
            Assert.Equal(new[] { 0.0, 2.0, -2.0, 0.0, 5.0, -7.0 }, t.Select(v => Math.Round(v, 4)));
        }
    }
}
