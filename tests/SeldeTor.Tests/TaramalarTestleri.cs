using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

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

        private static byte[] Jpeg(Color renk)
        {
            using (var bmp = new Bitmap(40, 25))
            using (var ms = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(renk);
                }
                bmp.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }

        private TaramaKaydi Kaydet(string ad, long zamanMs)
        {
            byte[] on = Jpeg(Color.Red), arka = Jpeg(Color.Blue);
            byte[] json = Encoding.UTF8.GetBytes("{\"tur\":\"kimlik\",\"ad\":\"" + ad + "\",\"ogeler\":[{\"ad\":\"Kimlik\",\"tur\":\"kimlik\",\"sayfalar\":["
                + "{\"dosya\":0,\"rol\":\"on\",\"koseler\":[1,1,39,1,39,24,1,24]},{\"dosya\":1,\"rol\":\"arka\",\"koseler\":[2,2,38,2,38,23,2,23]}]}],"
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

        private static void Dok(StringBuilder sb, ToolStripItemCollection ogeler, string on)
        {
            foreach (ToolStripItem o in ogeler)
            {
                sb.AppendLine(on + "[" + o.GetType().Name + "] " + o.Text + " | " + (o as ToolStripMenuItem == null ? "" : ((ToolStripMenuItem)o).ShortcutKeyDisplayString) + " en=" + o.Enabled);
                var m = o as ToolStripMenuItem;
                if (m != null && m.DropDown != null) Dok(sb, m.DropDownItems, on + "  ");
            }
        }

        private static void DokD(StringBuilder sb, Control c, string on)
        {
            foreach (Control a in c.Controls)
            {
                sb.AppendLine(on + a.GetType().Name + " '" + a.Text + "' an=" + a.AccessibleName + " vis=" + a.Visible + " " + a.Bounds);
                DokD(sb, a, on + "  ");
            }
        }

        [Fact]
        public void ZDokum()
        {
            TaramaKaydi ayse = Kaydet("Ayşe", 1700000000000L);
            using (var pencere = new TaramalarPenceresi(new Ayarlar(), kok))
            {
                pencere.Show();
                pencere.KayitGoster(ayse.Kimlik);
                for (int i = 0; i < 100; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
                var sb = new StringBuilder();
                foreach (ToolStripItem o in pencere.MainMenuStrip.Items)
                {
                    var m = (ToolStripMenuItem)o;
                    m.ShowDropDown();
                    Application.DoEvents();
                    sb.AppendLine(m.Text);
                    Dok(sb, m.DropDownItems, "  ");
                    m.HideDropDown();
                }
                DokD(sb, pencere, "");
                File.WriteAllText("/tmp/taramatest/dokum.txt", sb.ToString());
            }
        }
    }
}
