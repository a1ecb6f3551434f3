using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using SeldeTor;

namespace SeldeTor
{
    internal sealed class BelgeGoruntuleyici : Control
    {
        private const int CubukTek = 40;
        private const int CubukIkinci = 36;
        private const int OnbellekEnCok = 6;
        private const int CetvelK = 20;
        private const int BilgiEnAz = 120;
        private const long OnbellekPxSiniri = 4000000L;
        public const string GeriYokMetni = "Geri alınacak bir şey yok";
        public const string YineleYokMetni = "Yinelenecek bir şey yok";
        public const string MetinSecIpucu = "Metin seç (T): fareyle alan çizin";
        public const string MetinSecMetni = "Metin seç";
        public const string MetinEtiketi = "METİN";
        public const string SayfaEtiketi = "SAYFA";
        private const int SayfaSatiriY = 54;
        public const string KirpEtiketi = "KIRP";

        private CubukPanel cubuk;
        private KucukSerit serit;
        private SkButon bOnceki, bSonraki, bUzak, bYakin, bSayfaya, bGenislige, bMetinSec, bGeriAl, bYinele;
        private bool metinSecKipi;
        private bool metinSecVar;
        private SkButon bKimlik, bSerbest, bEgik, bSecim;
        private Rectangle rMetinEtiket;
        private CubukPanel sayfaSatiri;
        private Rectangle rSayfaNo, rZoom, rBilgi;
        private int sayfaSayisi;
        private int kayX, kayY;
        private Action<Graphics, int> sayfaCiz;
        private Action<Graphics, int> ustCiz;
        private RectangleF vurguMm;
        private string kirpVurgu;
        private bool sayfaNoKisa;
        public Func<List<int>, System.Windows.Forms.IDataObject> SurukleVerisiIste;
        private readonly System.Windows.Forms.Timer kucukSaat = new System.Windows.Forms.Timer();
        private int zoom = 100;
        private int gecerli = -1;
        private int vurguSayfa = -1;
        private SigdirKipi kip = SigdirKipi.Sayfa;
        private bool cetvel = true;
        private bool kucukResimler = true;
        private int kucukHedef = -1;
        private readonly List<int> kucukSecim = new List<int>();
        private int kucukCapa = -1;

        private static Color Zemin { get { return Tasarim.ORTA; } }
        private static Color Cizgi { get { return Tasarim.KENAR; } }
        private static Color CetvelSayfa
        {
            get { return Tasarim.Acik ? Color.FromArgb(213, 218, 228) : Color.FromArgb(36, 41, 55); }
        }

        public BelgeGoruntuleyici()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Zemin;
            TabStop = true;

            cubuk = new CubukPanel();
            cubuk.Dock = DockStyle.Top;
            cubuk.Height = CubukY;
            cubuk.BackColor = Tasarim.MENU;
            cubuk.Paint += CubukBoya;

            bOnceki = Dugme(Karakter(8249), true);
            bSonraki = Dugme(Karakter(8250), true);
            bGeriAl = Dugme(Karakter(8630), true);
            bYinele = Dugme(Karakter(8631), true);
            bGeriAl.Visible = false;
            bYinele.Visible = false;
            bGeriAl.AccessibleName = "Geri al";
            bYinele.AccessibleName = "Yinele";
            bGeriAl.Click += delegate { if (kirp != null) { kirp.GeriAl(); kirp.Focus(); } else { Olay(GeriAlIstendi); Focus(); } };
            bYinele.Click += delegate { if (kirp != null) { kirp.Yinele(); kirp.Focus(); } else { Olay(YineleIstendi); Focus(); } };
            bUzak = Dugme(Karakter(0x2212), true);
            bYakin = Dugme("+", true);
            bSayfaya = Dugme(Karakter(8597), true);       // tüm sayfa (iki ok)
            bGenislige = Dugme(Karakter(8596), true);     // geniş (yatay iki ok)
            bSayfaya.AccessibleName = "Sayfaya sığdır";
            bGenislige.AccessibleName = "Genişliğe sığdır";
            ipucu.SetToolTip(bSayfaya, bSayfaya.AccessibleName);
            ipucu.SetToolTip(bGenislige, bGenislige.AccessibleName);
            bMetinSec = Dugme("", true);
            bMetinSec.SimgeAdi = "beam";
            bMetinSec.AccessibleName = MetinSecMetni;
            bMetinSec.Visible = false;
            bMetinSec.Click += delegate
            {
                metinSecKipi = !metinSecKipi;
                MetinSecBoya();
                Olay(metinSecKipiDegisti);
                Focus();
            };
            ipucu.SetToolTip(bMetinSec, MetinSecIpucu);

            bKimlik = KirpDugmesi("Kimlik çerçevesi", "kimlik",
                "Kimlik çerçevesi (K): kartın üstüne gelin; çerçeve kartın boyuna, yerine ve eğimine oturur. Tıklayınca kesilir.", "kimlik");
            bSerbest = KirpDugmesi("Serbest kırp", "kirp",
                "Serbest kırp (S): nesnenin üstüne gelin ve tıklayın. Bir bölüm için sürükleyip çizin.", "serbest");
            bEgik = KirpDugmesi("Köşeden düzelt", "egik",
                "Köşeden düzelt (E): nesnenin üstüne gelin ve tıklayın. Dört köşe oturur, eğiklik düzelir.", "egik");
            bSecim = KirpDugmesi("Serbest seç", "secim",
                "Serbest seç (F): sürükleyip dikdörtgen çizin; köşeleri tek tek çekin. Hiçbir şey kendiliğinden oturmaz.", "secim");

            bOnceki.Click += delegate { if (kirp != null) { kirp.Komsu(-1); kirp.Focus(); } else { Komsu(-1); Focus(); } };
            bSonraki.Click += delegate { if (kirp != null) { kirp.Komsu(1); kirp.Focus(); } else { Komsu(1); Focus(); } };
            bUzak.Click += delegate
            {
                if (kirp != null) { kirp.Yakinlas(1 / 1.25f); kirp.Focus(); }
                else { kip = SigdirKipi.Yok; ZoomUygula(GoruntuleyiciHesap.ZoomAdim(zoom, -1), AlanOrtasi()); Focus(); }
            };
            bYakin.Click += delegate
            {
                if (kirp != null) { kirp.Yakinlas(1.25f); kirp.Focus(); }
                else { kip = SigdirKipi.Yok; ZoomUygula(GoruntuleyiciHesap.ZoomAdim(zoom, 1), AlanOrtasi()); Focus(); }
            };
            bSayfaya.Click += delegate
            {
                if (kirp != null) { kirp.Sigdir(false); kirp.Focus(); } else { SigdirKip = SigdirKipi.Sayfa; Focus(); }
            };
            bGenislige.Click += delegate
            {
                if (kirp != null) { kirp.Sigdir(true); kirp.Focus(); } else { SigdirKip = SigdirKipi.Genislik; Focus(); }
            };

            dikey.SmallChange = CubukTek;
            yatay.SmallChange = CubukTek;
            yatay.Visible = false;      // görünüm veya zoom değişince Yerlesim açar/kapatır
            dikey.ValueChanged += delegate
            {
                if (kaydirmaGuncelleniyor) return;
                kayY = dikey.Value; GecerliGuncelle(); Invalidate();
            };
            yatay.ValueChanged += delegate
            {
                if (kaydirmaGuncelleniyor) return;
                kayX = yatay.Value; Invalidate();
            };
            dikey.HandleCreated += delegate { KoyuTema(dikey); };
            yatay.HandleCreated += delegate { KoyuTema(yatay); };

            kucukSaat.Interval = 160;
            kucukSaat.Tick += delegate
            {
                kucukSaat.Stop();
                if (serit != null)
                {
                    serit.ResimleriAt(); serit.Invalidate();
                }
            };

            serit = new KucukSerit(this);
            serit.Visible = kucukResimler;
            Controls.Add(dikey);
            Controls.Add(yatay);
            Controls.Add(serit);
            Controls.Add(cubuk);
            sayfaSatiri = new CubukPanel();
            sayfaSatiri.BackColor = Tasarim.MENU;
            sayfaSatiri.Visible = false;
            sayfaSatiri.Paint += SayfaSatiriBoya;
            Controls.Add(sayfaSatiri);
            Duzenle(false);
        }
        public void Ayarla(int sayfaSayisi, Action<Graphics, int> sayfaCiz)
        {
            this.sayfaSayisi = Math.Max(0, sayfaSayisi);
            this.sayfaCiz = sayfaCiz;
            OnbellekTemizle();
            kayX = 0; kayY = 0;
            gecerli = -2;            // bir sonraki Duzenle() geçerli sayfayı yeniden bildirsin
            basilanSayfa = -1;
            if (serit != null)
            {
                kucukSaat.Stop(); serit.ResimleriAt(); serit.Tazele();
            }
            Duzenle(true);
            KucukSecimSinirla();
        }
        // Sayfa sayısı değişti: kaydırma ve geçerli sayfa korunur.
        public void SayfaSayisiDegisti(int sayfaSayisi)
        {
            if (sayfaCiz == null) return;       // belge daha açılmadı
            this.sayfaSayisi = Math.Max(0, sayfaSayisi);
            OnbellekTemizle();
            basilanSayfa = -1;
            if (serit != null)
            {
                kucukSaat.Stop(); serit.ResimleriAt(); serit.Tazele();
            }
            Duzenle(false);
            KucukSecimSinirla();
        }
        public void Temizle() { Ayarla(0, null); }
        // Çizim içeriğinin değiştiğini duyurur: önbellek atılır, küçük resimler kısa bir beklemeden sonra yeniden çizilir.
        // Sayfa sayısı ve kaydırma aynı kalır.
        public void Gecersiz()
        {
            OnbellekTemizle();
            if (serit != null)
            {
                if (serit.Visible) { kucukSaat.Stop(); kucukSaat.Start(); }
                else serit.ResimleriAt();
            }
            Invalidate();
        }
        public void SayfayaGit(int i)
        {
            if (sayfaSayisi <= 0) return;
            i = Math.Max(0, Math.Min(sayfaSayisi - 1, i));
            kayY = GoruntuleyiciHesap.SayfaUstKaydirma(dik, i);
            KaydirmaCubuklari();
            SayfaAyarla(i);
            Invalidate();
        }
        public int SayfaSayisi { get { return sayfaSayisi; } }
        public int GecerliSayfa { get { return gecerli >= 0 ? gecerli : -1; } }
        public int Zoom
        {
            get { return zoom; }
            set { kip = SigdirKipi.Yok; ZoomUygula(value, AlanOrtasi()); }
        }
        public System.Drawing.Point Kaydirma
        {
            get { return new System.Drawing.Point(kayX, kayY); }
            set
            {
                kayX = value.X;
                kayY = value.Y;
                KaydirmaCubuklari();
                GecerliGuncelle();
                Invalidate();
            }
        }
        public void ZoomAdimla(int yon)
        {
            if (sayfaSayisi <= 0) return;
            kip = SigdirKipi.Yok;
            ZoomUygula(GoruntuleyiciHesap.ZoomAdim(zoom, yon), AlanOrtasi());
        }
        public SigdirKipi SigdirKip
        {
            get { return kip; }
            set
            {
                kip = value;
                if (value == SigdirKipi.Yok || cubuk == null) return;
                int g = gecerli;
                Duzenle(true);
                if (value == SigdirKipi.Sayfa && g >= 0) SayfayaGit(g);
            }
        }

        private int CubukY = CubukTek;      // araç çubuğu yüksekliği; dar pencerede 2 satır olur
        private string bilgi = "";
        public string Bilgi { get { return bilgi; } set { bilgi = value ?? ""; if (cubuk != null) cubuk.Invalidate(); } }
        // Görüntülenen sayfanın üzerine, sayfa koordinatında (mm) çağıranın kendi çizimi.
        public Action<Graphics, int> UstCiz
        {
            get { return ustCiz; }
            set { ustCiz = value; Invalidate(); }
        }
        private readonly VScrollBar dikey = new VScrollBar();
        private readonly HScrollBar yatay = new HScrollBar();
        private Rectangle[] dik = new Rectangle[0];
        public bool MetinSecVar
        {
            get { return metinSecVar; }
            set
            {
                if (value == metinSecVar) return;
                metinSecVar = value;
                bMetinSec.Visible = value;
                foreach (SkButon b in metinEk) b.Visible = value;
                Duzenle(false);
            }
        }

        public bool MetinSecKipi
        {
            get { return metinSecKipi; }
            set
            {
                if (value == metinSecKipi) return;
                metinSecKipi = value;
                MetinSecBoya();
            }
        }
        private EventHandler metinSecKipiDegisti;
        public event EventHandler MetinSecKipiDegisti
        {
            add { EventHandler d = metinSecKipiDegisti; EventHandler t; do { t = d; d = Interlocked.CompareExchange(ref metinSecKipiDegisti, (EventHandler)Delegate.Combine(t, value), t); } while (d != t); }
            remove { EventHandler d = metinSecKipiDegisti; EventHandler t; do { t = d; d = Interlocked.CompareExchange(ref metinSecKipiDegisti, (EventHandler)Delegate.Remove(t, value), t); } while (d != t); }
        }
        private void MetinSecBoya()
        {
            if (bMetinSec == null) return;
            bMetinSec.Bicim = metinSecKipi ? DugmeBicimi.Birincil : DugmeBicimi.Ikincil;
            bMetinSec.Invalidate();
        }

        private readonly List<SkButon> metinEk = new List<SkButon>();
        public void MetinDugmesiEkle(SkButon b, string kisa, string simge)
        {
            if (b == null) throw new ArgumentNullException("b");
            b.Bicim = DugmeBicimi.Ikincil;
            b.TabStop = false;
            b.Yaricap = 7f;
            b.Font = Tasarim.Metin(9.25f, true);
            b.Tag = b.Text;
            b.Visible = metinSecVar;
            if (simge != null)
            {
                b.SimgeAdi = simge;
                b.Text = "";
                b.Width = 30;
                b.Height = 28;
                if (string.IsNullOrEmpty(b.AccessibleName)) b.AccessibleName = (string)b.Tag;
            }
            else
            {
                b.SimgeAdi = null;
                b.Sigdir();
                b.Height = 28;
            }
            metinEk.Add(b);
            cubuk.Controls.Add(b);
            metinSeviye = -1;
            Duzenle(false);
        }
        // Ek düğmeler için genişlik hesabı; Yerlesim tarafından çağrılır.
        private int MetinGenisligi(int seviye)
        {
            if (!metinSecVar) return 0;
            int w = (seviye == 0 ? TextRenderer.MeasureText(MetinEtiketi, Tasarim.Metin(7.5f, true)).Width + 6 : 0) + bMetinSec.Width + 4;
            foreach (SkButon b in metinEk) w += b.Width + 4;
            return w;
        }
        private int metinSeviye = -1;
        private void MetinSeviyesi(int seviye) { metinSeviye = seviye; }
        private readonly List<SkButon> sayfaDugmeleri = new List<SkButon>();
        public void SayfaDugmeleri(params SkButon[] dugmeler)
        {
            foreach (SkButon d in dugmeler)
            {
                if (d == null) continue;
                sayfaSatiri.Controls.Add(d);
                d.Visible = true;
                sayfaDugmeleri.Add(d);
            }
            Duzenle(false);
        }
        private int SayfaSatiriH { get { return kucukResimler && sayfaDugmeleri.Count > 0 ? SayfaSatiriY : 0; } }
        private void SayfaSatiriBoya(object s, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            int w = sayfaSatiri.ClientSize.Width;
            int h = sayfaSatiri.ClientSize.Height;
            using (Pen p = new Pen(Cizgi))
            {
                g.DrawLine(p, w - 1, 0, w - 1, h);
                g.DrawLine(p, 0, h - 1, w, h - 1);
            }
            TextRenderer.DrawText(g, SayfaEtiketi, Tasarim.Metin(7.5f, true), new Point(10, 5),
                Tasarim.MU, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }

        private bool kirpVar;
        private MakasPaneli kirp;
        public bool KirpVar
        {
            get { return kirpVar; }
            set
            {
                if (value == kirpVar) return;
                kirpVar = value;
                bKimlik.Visible = value;
                bSerbest.Visible = value;
                bEgik.Visible = value;
                bSecim.Visible = value;
                Duzenle(false);
            }
        }
        public event Action<string> KirpIstendi;
        public MakasPaneli Kirp { get { return kirp; } }
        public Rectangle YuzerAlan
        {
            get
            {
                int sag = kirp != null ? 0 : dikey.Width;
                int alt = kirp == null && yatay.Visible ? yatay.Height : 0;
                return new Rectangle(0, CubukY, Math.Max(0, ClientSize.Width - sag), Math.Max(0, ClientSize.Height - CubukY - alt));
            }
        }
        public string KirpVurgu
        {
            get { return kirpVurgu; }
            set
            {
                if (value == kirpVurgu) return;
                kirpVurgu = value;
                KirpBoya();
                cubuk.Invalidate();
            }
        }
        public void KirpAc(MakasPaneli p)
        {
            if (p == null) throw new ArgumentNullException("p");
            if (kirp != null) KirpKapat();
            if (metinSecKipi)
            {
                metinSecKipi = false;
                MetinSecBoya();
                Olay(metinSecKipiDegisti);
            }
            kirp = p;
            kirp.Degisti += KirpDegisti;
            Controls.Add(kirp);
            kirp.Bounds = new Rectangle(0, CubukY, ClientSize.Width, Math.Max(0, ClientSize.Height - CubukY));
            kirp.BringToFront();
            bMetinSec.Enabled = false;
            DugmeDurumu();
            KirpBoya();
            cubuk.Invalidate();
            kirp.Focus();
        }
        public void KirpKapat()
        {
            if (kirp == null) return;
            MakasPaneli p = kirp;
            kirp = null;
            p.Degisti -= KirpDegisti;
            if (p.ContainsFocus) Focus();
            Controls.Remove(p);
            p.Dispose();
            bMetinSec.Enabled = true;
            DugmeDurumu();
            KirpBoya();
            cubuk.Invalidate();
            Invalidate();
        }
        private SkButon KirpDugmesi(string metin, string simge, string ip, string arac)
        {
            SkButon b = Dugme("", true);
            b.Tag = metin;
            b.SimgeAdi = simge;
            b.AccessibleName = metin;
            b.Visible = false;
            ipucu.SetToolTip(b, ip);
            b.Click += delegate { KirpTikla(arac); };
            return b;
        }
        private void KirpTikla(string arac)
        {
            if (kirp != null) { kirp.AracBas(arac); return; }
            Action<string> h = KirpIstendi;
            if (h != null) h(arac);
        }
        private void KirpDegisti(object o, EventArgs e)
        {
            DugmeDurumu();
            KirpBoya();
            cubuk.Invalidate();
        }
        private void KirpBoya()
        {
            if (bKimlik == null) return;
            string arac = kirp != null ? kirp.Arac : kirpVurgu;
            bKimlik.Bicim = arac == "kimlik" ? DugmeBicimi.Birincil : DugmeBicimi.Ikincil;
            bSerbest.Bicim = arac == "serbest" ? DugmeBicimi.Birincil : DugmeBicimi.Ikincil;
            bEgik.Bicim = arac == "egik" ? DugmeBicimi.Birincil : DugmeBicimi.Ikincil;
            bSecim.Bicim = arac == "secim" ? DugmeBicimi.Birincil : DugmeBicimi.Ikincil;
            bKimlik.Invalidate();
            bSerbest.Invalidate();
            bEgik.Invalidate();
            bSecim.Invalidate();
        }
        private int KirpGenisligi(int seviye)
        {
            int g = 9 + (seviye == 0 ? TextRenderer.MeasureText(KirpEtiketi, Tasarim.Metin(7.5f, true)).Width + 6 : 0);
            foreach (SkButon b in new[] { bKimlik, bSerbest, bEgik, bSecim }) g += b.Width + 4;
            return g;
        }
        private int kirpSeviye = -1;        // KIRP etiket/araç seviyesi (-1 yok, 0 tam, 1 sade)
        private void KirpSeviyesi(int seviye) { kirpSeviye = seviye; }

        private bool geriYineleVar;
        private string geriAd, ileriAd;
        private Rectangle rAyrac0;
        public bool GeriYineleVar
        {
            get { return geriYineleVar; }
            set
            {
                if (value == geriYineleVar) return;
                geriYineleVar = value;
                bGeriAl.Visible = value; bYinele.Visible = value;
                GeriYineleBoya(); Yerlesim(); cubuk.Invalidate();
            }
        }
        public void GeriYineleDurumu(string geri, string ileri)
        {
            geriAd = geri; ileriAd = ileri; GeriYineleBoya();
        }
        private void GeriYineleBoya()
        {
            if (bGeriAl == null) return;
            string g = kirp != null ? kirp.GeriAlAdi : geriAd, i = kirp != null ? kirp.YineleAdi : ileriAd;
            bGeriAl.Pasif = g == null; bYinele.Pasif = i == null;
            ipucu.SetToolTip(bGeriAl, g != null ? "Geri al: " + g + " (Ctrl+Z)" : GeriYokMetni);
            ipucu.SetToolTip(bYinele, i != null ? "Yinele: " + i + " (Ctrl+Y)" : YineleYokMetni);
        }

        private readonly ToolTip ipucu = new ToolTip();

        public event EventHandler SayfaDegisti, ZoomDegisti;
        public event SayfaFareIsleyici FareAsagi, FareHareket, FareYukari, FareCiftTik;
        public event EventHandler GorunumDegisti;

        public event EventHandler GeriAlIstendi, YineleIstendi;

        public event SayfaSirasiIsleyici SayfaSirasiDegisti;
        private Action<int, Point> sagTik;
        private Action<Point> bosSagTik;
        public event Action<int, Point> KucukResimSagTik
        {
            add { Action<int, Point> d = sagTik; Action<int, Point> t; do { t = d; d = Interlocked.CompareExchange(ref sagTik, (Action<int, Point>)Delegate.Combine(t, value), t); } while (d != t); }
            remove { Action<int, Point> d = sagTik; Action<int, Point> t; do { t = d; d = Interlocked.CompareExchange(ref sagTik, (Action<int, Point>)Delegate.Remove(t, value), t); } while (d != t); }
        }
        public event Action<Point> KucukResimBosSagTik
        {
            add { Action<Point> d = bosSagTik; Action<Point> t; do { t = d; d = Interlocked.CompareExchange(ref bosSagTik, (Action<Point>)Delegate.Combine(t, value), t); } while (d != t); }
            remove { Action<Point> d = bosSagTik; Action<Point> t; do { t = d; d = Interlocked.CompareExchange(ref bosSagTik, (Action<Point>)Delegate.Remove(t, value), t); } while (d != t); }
        }
        private void BosSagTikOlayi(Point ekran)
        {
            Action<Point> h = bosSagTik;
            if (h == null) return;
            try { h(ekran); }
            catch (Exception) { }
        }
        private void SagTikOlayi(int i, Point ekran)
        {
            Action<int, Point> h = sagTik;
            if (h == null) return;
            try { h(i, ekran); }
            catch (Exception) { }
        }

        public event EventHandler SayfaSecimiDegisti;
        private Action<List<int>, int> sayfalarTasindi;
        public event Action<List<int>, int> SayfalarTasindi
        {
            add { Action<List<int>, int> d = sayfalarTasindi; Action<List<int>, int> t; do { t = d; d = Interlocked.CompareExchange(ref sayfalarTasindi, (Action<List<int>, int>)Delegate.Combine(t, value), t); } while (d != t); }
            remove { Action<List<int>, int> d = sayfalarTasindi; Action<List<int>, int> t; do { t = d; d = Interlocked.CompareExchange(ref sayfalarTasindi, (Action<List<int>, int>)Delegate.Remove(t, value), t); } while (d != t); }
        }
        private Action<DragDropEffects> disariSurukleBitti;
        public event Action<DragDropEffects> DisariSurukleBitti
        {
            add { Action<DragDropEffects> d = disariSurukleBitti; Action<DragDropEffects> t; do { t = d; d = Interlocked.CompareExchange(ref disariSurukleBitti, (Action<DragDropEffects>)Delegate.Combine(t, value), t); } while (d != t); }
            remove { Action<DragDropEffects> d = disariSurukleBitti; Action<DragDropEffects> t; do { t = d; d = Interlocked.CompareExchange(ref disariSurukleBitti, (Action<DragDropEffects>)Delegate.Remove(t, value), t); } while (d != t); }
        }
        private void DisariSurukleBittiOlayi(DragDropEffects son)
        {
            Action<DragDropEffects> h = disariSurukleBitti;
            if (h == null) return;
            try { h(son); } catch (Exception) { }
        }

        // Seçili küçük resimlerin numaraları, artan sırada; seçim yoksa geçerli sayfa.
        public List<int> SeciliSayfalar
        {
            get
            {
                if (kucukSecim.Count > 0) return new List<int>(kucukSecim);
                List<int> s = new List<int>();
                if (gecerli >= 0 && gecerli < sayfaSayisi) s.Add(gecerli);
                return s;
            }
        }

        public int SeciliSayi { get { return kucukSecim.Count; } }

        public void SayfaSeciminiAyarla(IEnumerable<int> sayfalar) { KucukSecimDegistir(sayfalar, -1); }
        public void SayfaSeciminiTemizle() { KucukSecimDegistir(null, -1); }
        public void TumSayfalariSec() { KucukSecimDegistir(GoruntuleyiciHesap.AralikSec(0, sayfaSayisi - 1), -1); }

        private void KucukSecimDegistir(IEnumerable<int> sayfalar, int capa)
        {
            List<int> temiz = GoruntuleyiciHesap.SecimDuzelt(sayfalar, sayfaSayisi);
            kucukCapa = capa >= 0 && capa < sayfaSayisi ? capa : -1;
            if (temiz.Count == kucukSecim.Count)
            {
                bool ayni = true;
                for (int i = 0; i < temiz.Count && ayni; i++) ayni = temiz[i] == kucukSecim[i];
                if (ayni) return;
            }
            kucukSecim.Clear();
            kucukSecim.AddRange(temiz);
            KucukSecimOlayi();
        }

        private void KucukSecimOlayi()
        {
            if (serit != null && serit.Visible) serit.Invalidate();
            EventHandler h = SayfaSecimiDegisti;
            if (h == null) return;
            try { h(this, EventArgs.Empty); } catch (Exception) { }
        }

        // Küçülen belgede artık olmayan numara seçimde kalmasın.
        private void KucukSecimSinirla()
        {
            int n = sayfaSayisi;
            if (kucukCapa >= n) kucukCapa = -1;
            if (kucukSecim.Count == 0 || kucukSecim[kucukSecim.Count - 1] < n) return;
            kucukSecim.RemoveAll(delegate (int x) { return x >= n; });
            KucukSecimOlayi();
        }

        private void KucukTik(int i, bool ctrl, bool shift)
        {
            int capa = kucukCapa >= 0 && kucukCapa < sayfaSayisi ? kucukCapa
                : gecerli >= 0 && gecerli < sayfaSayisi ? gecerli : i;
            KucukSecimDegistir(GoruntuleyiciHesap.TikSecimi(kucukSecim, capa, i, ctrl, shift), shift ? capa : i);
        }
        private void SayfalarTasindiOlayi(List<int> secili, int yer)
        {
            Action<List<int>, int> h = sayfalarTasindi;
            if (h == null) return;
            try { h(new List<int>(secili), yer); }
            catch (Exception) { }
        }

        private readonly Dictionary<int, Bitmap> onbellek = new Dictionary<int, Bitmap>();
        private readonly List<int> kullanimSirasi = new List<int>();
        private Size onbellekBoyu;
        private bool kaydirmaGuncelleniyor;
        // Basılan sayfanın numarası: sayfa dışına çıkılınca da aynı sayfada kalınır.
        private int basilanSayfa = -1;
        private bool ikiSayfa, siralanabilir;
        private Rectangle rAyrac, rAyrac2, rAyrac3, rKirpEtiket;

        public bool Cetvel
        {
            get { return cetvel; }
            set
            {
                if (value == cetvel) return;
                cetvel = value;
                GorunumUygula(false);
            }
        }
        public bool IkiSayfa
        {
            get { return ikiSayfa; }
            set
            {
                if (value == ikiSayfa) return;
                ikiSayfa = value;
                GorunumUygula(true);
            }
        }
        public bool KucukResimler
        {
            get { return kucukResimler; }
            set
            {
                if (value == kucukResimler) return;
                kucukResimler = value;
                GorunumUygula(false);
            }
        }
        // Kenarın dışında kalan içerik yazıcının basamadığı içeriktir.
        private RectangleF? yazdirmaKenari;
        public RectangleF? YazdirmaKenari
        {
            get { return yazdirmaKenari; }
            set { yazdirmaKenari = value; Invalidate(); }
        }

        private int cetvelSayfasi = -1;
        public int CetvelSayfasi
        {
            get { return cetvelSayfasi; }
            set
            {
                if (value == cetvelSayfasi) return;
                cetvelSayfasi = value;
                if (cetvel) CetvelleriGecersiz();
            }
        }
        public void CetvelVurgu(int sayfa, RectangleF? mm)
        {
            bool var = mm.HasValue && sayfa >= 0 && mm.Value.Width > 0f && mm.Value.Height > 0f;
            int s = var ? sayfa : -1;
            RectangleF r = var ? mm.Value : RectangleF.Empty;
            if (s == vurguSayfa && r == vurguMm) return;
            vurguSayfa = s;
            vurguMm = r;
            if (cetvel) CetvelleriGecersiz();
        }
        public bool SayfaSiralanabilir
        {
            get { return siralanabilir; }
            set { siralanabilir = value; }
        }

        private bool Cift { get { return ikiSayfa && sayfaSayisi > 1; } }
        private int SolSerit { get { return kucukResimler ? GoruntuleyiciHesap.SeritG : 0; } }
        private int CetvelP { get { return cetvel ? CetvelK : 0; } }
        private int AlanX0 { get { return SolSerit + CetvelP; } }
        private int AlanY0 { get { return CubukY + CetvelP; } }
        private int AlanG { get { return Math.Max(1, ClientSize.Width - dikey.Width - AlanX0); } }
        private int AlanY { get { return Math.Max(1, ClientSize.Height - AlanY0 - (yatay.Visible ? yatay.Height : 0)); } }
        private Rectangle Alan { get { return new Rectangle(AlanX0, AlanY0, AlanG, AlanY); } }
        private Point AlanOrtasi() { return new Point(AlanG / 2, AlanY / 2); }

        private SkButon Dugme(string metin, bool ikon)
        {
            SkButon b = new SkButon();
            b.Text = metin;
            b.Bicim = DugmeBicimi.Ikincil;
            b.Height = 28;
            b.TabStop = false;
            b.Yaricap = 7f;
            if (ikon) b.Width = 30;
            else { b.Sigdir(); b.Height = 28; }
            cubuk.Controls.Add(b);
            return b;
        }

        // Araç çubuğu yerleşimi; metin ve kırpma araçları sığmazsa ikinci satıra iner.
        private void Yerlesim()
        {
            int w = ClientSize.Width;
            int h = ClientSize.Height;
            int y = 6;
            int x = 10;
            Font f = Tasarim.Metin(9.5f, false);
            int sayfaNoUzun = TextRenderer.MeasureText("Sayfa 888/888", f).Width;
            int sayfaNoDar = TextRenderer.MeasureText("888/888", f).Width;
            int gerek = 10 + (geriYineleVar ? bGeriAl.Width + 4 + bYinele.Width + 8 + 9 : 0)
                + bOnceki.Width + 4 + 4 + bSonraki.Width + 8 + 9
                + bUzak.Width + 2 + 52 + bYakin.Width + 8
                + bSayfaya.Width + 4 + bGenislige.Width + 8 + 9;
            int[] metinSev = { 0, 1 };
            int[] kirpSev = { 0, 1 };
            int kalan = w - 8 - gerek - sayfaNoDar;
            int sec = -1;
            for (int i = 0; i < metinSev.Length && sec < 0; i++)
                if (MetinGenisligi(metinSev[i]) + (kirpVar ? KirpGenisligi(kirpSev[i]) : 0) <= kalan) sec = i;
            bool ikiSatir = sec < 0 && (metinSecVar || kirpVar);
            if (ikiSatir)
            {
                for (int i = 0; i < metinSev.Length && sec < 0; i++)
                    if (MetinGenisligi(metinSev[i]) + (kirpVar ? KirpGenisligi(kirpSev[i]) : 0) <= w - 20) sec = i;
            }
            if (sec < 0) sec = metinSev.Length - 1;
            MetinSeviyesi(metinSev[sec]);
            if (kirpVar) KirpSeviyesi(kirpSev[sec]);
            if (!ikiSatir) gerek += MetinGenisligi(metinSev[sec]) + (kirpVar ? KirpGenisligi(kirpSev[sec]) : 0);
            int yeniY = ikiSatir ? CubukTek + CubukIkinci : CubukTek;
            if (yeniY != CubukY)
            {
                CubukY = yeniY;
                cubuk.Height = yeniY;
            }
            sayfaNoKisa = gerek + sayfaNoUzun > w - 8;
            int sayfaNoG = sayfaNoKisa ? sayfaNoDar : sayfaNoUzun;

            rAyrac0 = Rectangle.Empty;
            if (geriYineleVar)
            {
                bGeriAl.Location = new Point(x, y);
                x += bGeriAl.Width + 4;
                bYinele.Location = new Point(x, y);
                x += bYinele.Width + 8;
                rAyrac0 = new Rectangle(x, 10, 1, 20);
                x += 9;
            }
            bOnceki.Location = new Point(x, y);
            x += bOnceki.Width + 4;
            rSayfaNo = new Rectangle(x, 0, sayfaNoG, CubukTek);
            x += sayfaNoG + 4;
            bSonraki.Location = new Point(x, y);
            x += bSonraki.Width + 8;
            rAyrac = new Rectangle(x, 10, 1, 20);
            x += 9;
            bUzak.Location = new Point(x, y);
            x += bUzak.Width + 2;
            rZoom = new Rectangle(x, 0, 50, CubukTek);
            x += 52;
            bYakin.Location = new Point(x, y);
            x += bYakin.Width + 8;
            bSayfaya.Location = new Point(x, y);
            x += bSayfaya.Width + 4;
            bGenislige.Location = new Point(x, y);
            x += bGenislige.Width + 8;
            int sagUc = x;
            int satirY = 0;
            int satirH = CubukTek;
            rAyrac2 = Rectangle.Empty;
            if (ikiSatir)
            {
                x = 10;
                satirY = CubukTek;
                satirH = CubukIkinci;
                y = satirY + (satirH - 28) / 2;
            }
            else
            {
                rAyrac2 = new Rectangle(x, 10, 1, 20);
                x += 9;
            }
            rMetinEtiket = Rectangle.Empty;
            if (metinSecVar)
            {
                if (metinSeviye == 0)
                {
                    int ew = TextRenderer.MeasureText(MetinEtiketi, Tasarim.Metin(7.5f, true)).Width;
                    rMetinEtiket = new Rectangle(x, satirY, ew, satirH);
                    x += ew + 6;
                }
                bMetinSec.Location = new Point(x, y);
                x += bMetinSec.Width + 4;
                foreach (SkButon b in metinEk)
                {
                    b.Location = new Point(x, y);
                    x += b.Width + 4;
                }
            }
            rAyrac3 = Rectangle.Empty;
            rKirpEtiket = Rectangle.Empty;
            if (kirpVar)
            {
                if (metinSecVar || !ikiSatir)
                {
                    rAyrac3 = new Rectangle(x, satirY + (satirH - 20) / 2, 1, 20);
                    x += 9;
                }
                if (kirpSeviye == 0)
                {
                    int ew = TextRenderer.MeasureText(KirpEtiketi, Tasarim.Metin(7.5f, true)).Width;
                    rKirpEtiket = new Rectangle(x, satirY, ew, satirH);
                    x += ew + 6;
                }
                bKimlik.Location = new Point(x, y);
                x += bKimlik.Width + 4;
                bSerbest.Location = new Point(x, y);
                x += bSerbest.Width + 4;
                bEgik.Location = new Point(x, y);
                x += bEgik.Width + 4;
                bSecim.Location = new Point(x, y);
                x += bSecim.Width + 4;
            }
            if (ikiSatir) x = sagUc;
            rBilgi = new Rectangle(x, 0, Math.Max(0, w - 12 - x), CubukTek);
            if (kirp != null) kirp.Bounds = new Rectangle(0, CubukY, w, Math.Max(0, h - CubukY));
            yatay.Visible = sayfaSayisi > 0 && GoruntuleyiciHesap.ToplamGenislik(zoom, Cift) > AlanG;
            dikey.Bounds = new Rectangle(w - dikey.Width, CubukY, dikey.Width, Math.Max(0, h - CubukY - (yatay.Visible ? yatay.Height : 0)));
            yatay.Bounds = new Rectangle(SolSerit, h - yatay.Height, Math.Max(0, w - dikey.Width - SolSerit), yatay.Height);
            int satirS = SayfaSatiriH;
            if (sayfaSatiri != null)
            {
                sayfaSatiri.Visible = satirS > 0;
                if (satirS > 0)
                {
                    sayfaSatiri.Bounds = new Rectangle(0, CubukY, GoruntuleyiciHesap.SeritG, satirS);
                    int bx = 8;
                    foreach (SkButon b in sayfaDugmeleri)
                    {
                        b.Location = new Point(bx, 21);
                        bx += b.Width + 2;
                    }
                }
            }
            if (serit != null) serit.Bounds = new Rectangle(0, CubukY + satirS, GoruntuleyiciHesap.SeritG, Math.Max(0, h - CubukY - satirS));
        }

        private void Duzenle(bool kipUygula)
        {
            if (cubuk == null || serit == null) return;
            int eskiZoom = zoom;
            int eskiToplam = GoruntuleyiciHesap.ToplamYukseklik(sayfaSayisi, zoom, Cift);
            if (kipUygula && kip != SigdirKipi.Yok && sayfaSayisi > 0)
                zoom = kip == SigdirKipi.Sayfa
                    ? GoruntuleyiciHesap.SayfayaSigdir(AlanG, Math.Max(1, ClientSize.Height - AlanY0), Cift)
                    : GoruntuleyiciHesap.GenisligeSigdir(AlanG, Cift);
            int eskiCubukY = CubukY;
            Yerlesim();
            if (CubukY != eskiCubukY && kipUygula && kip != SigdirKipi.Yok && sayfaSayisi > 0)
            {
                zoom = kip == SigdirKipi.Sayfa
                    ? GoruntuleyiciHesap.SayfayaSigdir(AlanG, Math.Max(1, ClientSize.Height - AlanY0), Cift)
                    : GoruntuleyiciHesap.GenisligeSigdir(AlanG, Cift);
                Yerlesim();
            }
            dik = GoruntuleyiciHesap.SayfaDikdortgenleri(sayfaSayisi, zoom, AlanG, Cift);
            if (zoom != eskiZoom)
            {
                OnbellekTemizle();
                int yeniToplam = GoruntuleyiciHesap.ToplamYukseklik(sayfaSayisi, zoom, Cift);
                if (eskiToplam > 0) kayY = (int)Math.Round((double)kayY * yeniToplam / eskiToplam);
            }
            KaydirmaCubuklari();
            GecerliGuncelle();
            DugmeDurumu();
            Invalidate();
            cubuk.Invalidate();
            if (zoom != eskiZoom) Olay(ZoomDegisti);
        }

        private void GorunumUygula(bool ikili)
        {
            if (serit == null) return;
            int g = gecerli;
            serit.Visible = kucukResimler;
            if (kucukResimler) serit.Tazele();
            Duzenle(true);
            if (ikili && g >= 0) SayfayaGit(g);
            if (kucukResimler) serit.GorunurYap(gecerli);
            Invalidate();
            cubuk.Invalidate();
            Olay(GorunumDegisti);
        }

        private void ZoomUygula(int yeni, Point imlec)
        {
            yeni = GoruntuleyiciHesap.ZoomSinirla(yeni);
            if (yeni == zoom || cubuk == null) return;
            Point kay = GoruntuleyiciHesap.ImlecAltiKaydirma(sayfaSayisi, zoom, yeni, AlanG, AlanY, imlec, new Point(kayX, kayY), Cift);
            zoom = yeni;
            Yerlesim();
            dik = GoruntuleyiciHesap.SayfaDikdortgenleri(sayfaSayisi, zoom, AlanG, Cift);
            kayX = kay.X;
            kayY = kay.Y;
            OnbellekTemizle();
            KaydirmaCubuklari();
            GecerliGuncelle();
            DugmeDurumu();
            Invalidate();
            cubuk.Invalidate();
            Olay(ZoomDegisti);
        }

        private void KaydirmaCubuklari()
        {
            Point k = GoruntuleyiciHesap.KaydirmaSinirla(new Point(kayX, kayY), sayfaSayisi, zoom, AlanG, AlanY, Cift);
            kayX = k.X;
            kayY = k.Y;
            kaydirmaGuncelleniyor = true;
            try
            {
                CubukAyarla(dikey, GoruntuleyiciHesap.ToplamYukseklik(sayfaSayisi, zoom, Cift), AlanY, kayY);
                CubukAyarla(yatay, sayfaSayisi > 0 ? GoruntuleyiciHesap.ToplamGenislik(zoom, Cift) : 0, AlanG, kayX);
            }
            finally
            {
                kaydirmaGuncelleniyor = false;
            }
        }

        private static void CubukAyarla(ScrollBar c, int toplam, int gorunen, int deger)
        {
            if (toplam <= gorunen)
            {
                c.Value = 0;
                c.Maximum = 0;
                c.LargeChange = 1;
                c.Enabled = false;
                return;
            }
            c.Enabled = true;
            c.Minimum = 0;
            c.Maximum = toplam - 1;
            c.LargeChange = Math.Max(1, gorunen);
            c.Value = Math.Max(0, Math.Min(deger, toplam - gorunen));
        }

        private void Kaydir(int dx, int dy)
        {
            kayX += dx;
            kayY += dy;
            KaydirmaCubuklari();
            GecerliGuncelle();
            Invalidate();
        }

        private void Komsu(int yon)
        {
            int s = GoruntuleyiciHesap.KomsuSayfa(gecerli, sayfaSayisi, Cift, yon);
            if (s >= 0) SayfayaGit(s);
        }

        private void GecerliGuncelle()
        {
            SayfaAyarla(GoruntuleyiciHesap.GecerliSayfa(dik, kayY, AlanY));
        }

        private void SayfaAyarla(int g)
        {
            if (g == gecerli) return;
            gecerli = g;
            DugmeDurumu();
            if (cubuk != null) cubuk.Invalidate();
            if (serit != null && serit.Visible)
            {
                serit.GorunurYap(g);
                serit.Invalidate();
            }
            if (cetvel) CetvelleriGecersiz();
            Olay(SayfaDegisti);
        }

        private void DugmeDurumu()
        {
            if (bGenislige == null) return;
            GeriYineleBoya();
            if (kirp != null)
            {
                bOnceki.Enabled = kirp.Aktif > 0;
                bSonraki.Enabled = kirp.Aktif < kirp.FotoSayisi - 1;
                bUzak.Enabled = true;
                bYakin.Enabled = true;
                bSayfaya.Enabled = true;
                bGenislige.Enabled = true;
                return;
            }
            bool var = sayfaSayisi > 0;
            bOnceki.Enabled = var && GoruntuleyiciHesap.KomsuSayfa(gecerli, sayfaSayisi, Cift, -1) >= 0;
            bSonraki.Enabled = var && GoruntuleyiciHesap.KomsuSayfa(gecerli, sayfaSayisi, Cift, 1) >= 0;
            bUzak.Enabled = var && zoom > GoruntuleyiciHesap.ZoomEnAz;
            bYakin.Enabled = var && zoom < GoruntuleyiciHesap.ZoomEnCok;
            bSayfaya.Enabled = var;
            bGenislige.Enabled = var;
        }

        private void Olay(EventHandler h)
        {
            if (h != null) h(this, EventArgs.Empty);
        }

        private void SiraOlayi(int eski, int yeni)
        {
            SayfaSirasiIsleyici h = SayfaSirasiDegisti;
            if (h == null) return;
            try { h(eski, yeni); }
            catch (Exception) { }
        }

        private void CetvelleriGecersiz()
        {
            int sol = SolSerit;
            Invalidate(new Rectangle(sol, CubukY, Math.Max(0, ClientSize.Width - sol), CetvelK));
            Invalidate(new Rectangle(sol, CubukY, CetvelK, Math.Max(0, ClientSize.Height - CubukY)));
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            Duzenle(true);
        }

        private void CubukBoya(object s, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (Pen p = new Pen(Cizgi))
                g.DrawLine(p, 0, CubukY - 1, cubuk.Width, CubukY - 1);
            using (SolidBrush b = new SolidBrush(Cizgi))
            {
                g.FillRectangle(b, rAyrac);
                g.FillRectangle(b, rAyrac2);
                if (!rAyrac3.IsEmpty) g.FillRectangle(b, rAyrac3);
                if (!rAyrac0.IsEmpty) g.FillRectangle(b, rAyrac0);
            }
            Font f = Tasarim.Metin(9.5f, false);
            Font kalin = Tasarim.Metin(9.5f, true);
            TextFormatFlags orta = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            string sayfaNo = kirp != null ? kirp.FotoMetni(sayfaNoKisa)
                : (sayfaNoKisa ? "" : "Sayfa ") + (sayfaSayisi > 0 ? Math.Max(0, gecerli) + 1 : 0) + "/" + sayfaSayisi;
            TextRenderer.DrawText(g, sayfaNo, f, rSayfaNo, Tasarim.TX2, orta);
            TextRenderer.DrawText(g, kirp != null ? kirp.ZoomMetni : "%" + zoom, kalin, rZoom,
                kirp != null || sayfaSayisi > 0 ? Tasarim.TX : Tasarim.MU, orta);
            if (!rKirpEtiket.IsEmpty)
                TextRenderer.DrawText(g, KirpEtiketi, Tasarim.Metin(7.5f, true), rKirpEtiket, Tasarim.MU, orta);
            if (!rMetinEtiket.IsEmpty)
                TextRenderer.DrawText(g, MetinEtiketi, Tasarim.Metin(7.5f, true), rMetinEtiket, Tasarim.MU, orta);
            string metin = kirp != null ? kirp.BilgiMetni : bilgi;
            if (metin.Length > 0 && rBilgi.Width > 10)
                TextRenderer.DrawText(g, metin, f, rBilgi, Tasarim.MU,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Rectangle alan = Alan;
            if (yatay.Visible)
            {
                using (SolidBrush b = new SolidBrush(Tasarim.MENU))
                    g.FillRectangle(b, ClientSize.Width - dikey.Width, ClientSize.Height - yatay.Height, dikey.Width, yatay.Height);
            }
            if (cetvel) CetvelBoya(g);
            if (!e.ClipRectangle.IntersectsWith(alan)) return;
            GraphicsState durum = g.Save();
            try
            {
                g.SetClip(alan, CombineMode.Intersect);
                using (SolidBrush b = new SolidBrush(Zemin)) g.FillRectangle(b, alan);
                if (sayfaSayisi <= 0)
                {
                    TextRenderer.DrawText(g, "Bir tarama seçin.", Tasarim.Metin(10.5f, false), alan, Tasarim.MU,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                    return;
                }
                List<int> gorunen = new List<int>();
                for (int i = 0; i < dik.Length; i++)
                {
                    Rectangle r = Ekranda(dik[i]);
                    Rectangle genis = new Rectangle(r.X - 10, r.Y - 10, r.Width + 20, r.Height + 40);
                    if (genis.Bottom < alan.Top) continue;
                    if (genis.Top > alan.Bottom) break;
                    if (genis.IntersectsWith(e.ClipRectangle)) gorunen.Add(i);
                }
                Font f = Tasarim.Metin(8.5f, false);
                foreach (int i in gorunen)
                {
                    Rectangle r = Ekranda(dik[i]);
                    GolgeCiz(g, r);
                    SayfaBoya(g, i, r, alan, gorunen);
                    if (yazdirmaKenari.HasValue) KenarBoya(g, r, yazdirmaKenari.Value);
                    TextRenderer.DrawText(g, (i + 1).ToString(CultureInfo.InvariantCulture), f,
                        new Rectangle(r.X, r.Bottom + 3, r.Width, 16), Tasarim.MU, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
                    if (ustCiz != null) MmCiz(g, r, alan, i, ustCiz, false);
                }
            }
            finally
            {
                g.Restore(durum);
            }
        }

        private Rectangle Ekranda(Rectangle r)
        {
            return new Rectangle(r.X - kayX + AlanX0, r.Y - kayY + AlanY0, r.Width, r.Height);
        }

        private static void GolgeCiz(Graphics g, Rectangle r)
        {
            for (int i = 1; i <= 8; i++)
            {
                using (Pen p = new Pen(Color.FromArgb(Math.Max(0, 54 - i * 6), 0, 0, 0)))
                    g.DrawRectangle(p, r.X - i, r.Y - i + 3, r.Width + 2 * i - 1, r.Height + 2 * i - 1);
            }
        }

        private static void KenarBoya(Graphics g, Rectangle r, RectangleF k)
        {
            float sx = r.Width / GoruntuleyiciHesap.A4G;
            float sy = r.Height / GoruntuleyiciHesap.A4Y;
            Rectangle ic = Rectangle.Intersect(Rectangle.Round(new RectangleF(r.X + k.X * sx, r.Y + k.Y * sy, k.Width * sx, k.Height * sy)), r);
            using (Region bolge = new Region(r))
            {
                if (!ic.IsEmpty) bolge.Exclude(ic);
                using (SolidBrush b = new SolidBrush(Color.FromArgb(34, Tasarim.ER)))
                    g.FillRegion(b, bolge);
            }
            if (ic.Width < 2 || ic.Height < 2) return;
            using (Pen p = new Pen(Color.FromArgb(153, Tasarim.ER)))
            {
                p.DashPattern = new float[] { 4f, 3f };
                g.DrawRectangle(p, ic.X, ic.Y, ic.Width - 1, ic.Height - 1);
            }
        }

        private void CetvelBoya(Graphics g)
        {
            int sol = SolSerit;
            int sag = ClientSize.Width - dikey.Width;
            int alt = AlanY0 + AlanY;
            Rectangle ust = new Rectangle(sol + CetvelK, CubukY, Math.Max(0, sag - sol - CetvelK), CetvelK);
            Rectangle yan = new Rectangle(sol, AlanY0, CetvelK, Math.Max(0, alt - AlanY0));
            Rectangle kose = new Rectangle(sol, CubukY, CetvelK, CetvelK);
            using (SolidBrush b = new SolidBrush(Tasarim.MENU))
            {
                g.FillRectangle(b, ust);
                g.FillRectangle(b, yan);
                g.FillRectangle(b, kose);
            }
            TextRenderer.DrawText(g, "mm", Tasarim.Metin(6.5f, false), kose, Tasarim.MU,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            int s = cetvelSayfasi >= 0 && cetvelSayfasi < dik.Length ? cetvelSayfasi
                : vurguSayfa >= 0 && vurguSayfa < dik.Length ? vurguSayfa : GecerliSayfa;
            if (s >= 0 && s < dik.Length)
            {
                Rectangle r = Ekranda(dik[s]);
                bool vurgu = vurguSayfa >= 0 && vurguSayfa < dik.Length;
                float x1 = 0f, x2 = 0f, y1 = 0f, y2 = 0f;
                if (vurgu)
                {
                    Rectangle v = Ekranda(dik[vurguSayfa]);
                    x1 = v.X + vurguMm.Left * v.Width / GoruntuleyiciHesap.A4G;
                    x2 = v.X + vurguMm.Right * v.Width / GoruntuleyiciHesap.A4G;
                    y1 = v.Y + vurguMm.Top * v.Height / GoruntuleyiciHesap.A4Y;
                    y2 = v.Y + vurguMm.Bottom * v.Height / GoruntuleyiciHesap.A4Y;
                }
                GraphicsState durum = g.Save();
                try
                {
                    g.SetClip(ust, CombineMode.Intersect);
                    CetvelSeridi(g, ust, true, r.X, r.Width, r.Width / 210d, GoruntuleyiciHesap.A4G, vurgu, x1, x2);
                    g.Restore(durum);
                    durum = g.Save();
                    g.SetClip(yan, CombineMode.Intersect);
                    CetvelSeridi(g, yan, false, r.Y, r.Height, r.Height / 297d, GoruntuleyiciHesap.A4Y, vurgu, y1, y2);
                }
                finally
                {
                    g.Restore(durum);
                }
            }
            using (Pen p = new Pen(Cizgi))
            {
                g.DrawLine(p, sol, AlanY0 - 1, sag - 1, AlanY0 - 1);
                g.DrawLine(p, sol + CetvelK - 1, CubukY, sol + CetvelK - 1, alt - 1);
            }
        }

        private static void CetvelSeridi(Graphics g, Rectangle c, bool yatayMi, int bas, int boy, double pxMm, float mmBoy, bool vurgu, float v1, float v2)
        {
            using (SolidBrush b = new SolidBrush(CetvelSayfa))
            {
                if (yatayMi) g.FillRectangle(b, bas, c.Y, boy, c.Height);
                else g.FillRectangle(b, c.X, bas, c.Width, boy);
            }
            if (vurgu && v2 > v1)
            {
                using (SolidBrush b = new SolidBrush(Color.FromArgb(96, Tasarim.PR)))
                {
                    if (yatayMi) g.FillRectangle(b, v1, (float)c.Y, v2 - v1, (float)c.Height);
                    else g.FillRectangle(b, (float)c.X, v1, (float)c.Width, v2 - v1);
                }
                using (Pen p = new Pen(Tasarim.PR))
                {
                    if (yatayMi)
                    {
                        g.DrawLine(p, v1, (float)c.Y, v1, (float)(c.Bottom - 1));
                        g.DrawLine(p, v2, (float)c.Y, v2, (float)(c.Bottom - 1));
                    }
                    else
                    {
                        g.DrawLine(p, (float)c.X, v1, (float)(c.Right - 1), v1);
                        g.DrawLine(p, (float)c.X, v2, (float)(c.Right - 1), v2);
                    }
                }
            }
            if (pxMm <= 0d) return;
            int centik = GoruntuleyiciHesap.CetvelCentik(pxMm);
            int sayiAraligi = GoruntuleyiciHesap.CetvelSayiAraligi(pxMm);
            int ilk = Math.Max(0, (int)Math.Ceiling(((yatayMi ? c.Left : c.Top) - bas) / pxMm / centik)) * centik;
            int son = yatayMi ? c.Right : c.Bottom;
            Font f = Tasarim.Metin(6.5f, false);
            using (Pen p = new Pen(Tasarim.MU))
            using (SolidBrush yazi = new SolidBrush(Tasarim.MU))
            using (StringFormat sf = new StringFormat())
            {
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Center;
                for (int mm = ilk; mm <= mmBoy; mm += centik)
                {
                    int o = bas + (int)Math.Round(mm * pxMm);
                    if (o > son) break;
                    int uz = mm % 10 == 0 ? 8 : mm % 5 == 0 ? 5 : 3;
                    if (yatayMi) g.DrawLine(p, o, c.Bottom - uz, o, c.Bottom - 1);
                    else g.DrawLine(p, c.Right - uz, o, c.Right - 1, o);
                    if (mm % sayiAraligi != 0) continue;
                    string sayi = mm.ToString(CultureInfo.InvariantCulture);
                    if (yatayMi)
                    {
                        TextRenderer.DrawText(g, sayi, f, new Rectangle(o - 16, c.Y + 1, 32, 11), Tasarim.MU,
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    }
                    else
                    {
                        GraphicsState durum = g.Save();
                        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                        g.TranslateTransform(c.X + 6.5f, (float)o);
                        g.RotateTransform(-90f);
                        g.DrawString(sayi, f, yazi, 0f, 0f, sf);
                        g.Restore(durum);
                    }
                }
            }
        }

        private void SayfaBoya(Graphics g, int i, Rectangle r, Rectangle alan, List<int> gorunen)
        {
            if (sayfaCiz == null || (long)r.Width * r.Height > OnbellekPxSiniri)
            {
                g.FillRectangle(Brushes.White, r);
                if (sayfaCiz != null) MmCiz(g, r, alan, i, sayfaCiz, false);
                return;
            }
            Bitmap bmp = OnbellekAl(i, r.Size, gorunen);
            if (bmp == null)
            {
                g.FillRectangle(Brushes.White, r);
                MmCiz(g, r, alan, i, sayfaCiz, false);
                return;
            }
            GraphicsState durum = g.Save();
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.CompositingMode = CompositingMode.SourceCopy;
            g.DrawImage(bmp, new Rectangle(r.X, r.Y, bmp.Width, bmp.Height), 0, 0, bmp.Width, bmp.Height, GraphicsUnit.Pixel);
            g.CompositingMode = CompositingMode.SourceOver;
            g.Restore(durum);
        }

        // En fazla OnbellekEnCok sayfa tutulur; yer açılırken o an görünen sayfalar atılmaz.
        private Bitmap OnbellekAl(int i, Size boy, List<int> gorunen)
        {
            if (boy != onbellekBoyu)
            {
                OnbellekTemizle();
                onbellekBoyu = boy;
            }
            Bitmap bmp;
            if (onbellek.TryGetValue(i, out bmp))
            {
                kullanimSirasi.Remove(i);
                kullanimSirasi.Add(i);
                return bmp;
            }
            while (onbellek.Count >= OnbellekEnCok)
            {
                int at = -1;
                foreach (int k in kullanimSirasi)
                {
                    if (!gorunen.Contains(k)) { at = k; break; }
                }
                if (at < 0) return null;
                onbellek[at].Dispose();
                onbellek.Remove(at);
                kullanimSirasi.Remove(at);
            }
            bmp = new Bitmap(Math.Max(1, boy.Width), Math.Max(1, boy.Height), PixelFormat.Format32bppPArgb);
            bmp.SetResolution(96f, 96f);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                Rectangle r = new Rectangle(0, 0, bmp.Width, bmp.Height);
                MmCiz(g, r, r, i, sayfaCiz, true);
            }
            onbellek[i] = bmp;
            kullanimSirasi.Add(i);
            return bmp;
        }

        private void OnbellekTemizle()
        {
            foreach (Bitmap b in onbellek.Values) b.Dispose();
            onbellek.Clear();
            kullanimSirasi.Clear();
        }

        // Sayfayı A4 (210 × 297 mm) koordinatında çizdirir.
        private static void MmCiz(Graphics g, Rectangle r, Rectangle alan, int i, Action<Graphics, int> fn, bool kalite)
        {
            Rectangle kesit = Rectangle.Intersect(r, alan);
            if (kesit.IsEmpty || fn == null) return;
            GraphicsState durum = g.Save();
            try
            {
                try
                {
                    g.SetClip(kesit, CombineMode.Intersect);
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.InterpolationMode = kalite ? InterpolationMode.HighQualityBicubic : InterpolationMode.Bilinear;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                    float mx = 25.4f / g.DpiX;
                    float my = 25.4f / g.DpiY;
                    g.PageUnit = GraphicsUnit.Millimeter;
                    g.PageScale = 1f;
                    g.TranslateTransform(r.X * mx, r.Y * my);
                    g.ScaleTransform(r.Width * mx / GoruntuleyiciHesap.A4G, r.Height * my / GoruntuleyiciHesap.A4Y);
                    g.IntersectClip(new RectangleF(0f, 0f, GoruntuleyiciHesap.A4G, GoruntuleyiciHesap.A4Y));
                    fn(g, i);
                }
                catch (Exception) { }
            }
            finally
            {
                g.Restore(durum);
            }
        }

        private int Isabet(Point p, out PointF mm)
        {
            return GoruntuleyiciHesap.IstemcidekiSayfa(dik, Alan, p, new Point(kayX, kayY), out mm);
        }
        private PointF SayfaMm(int s, Point p)
        {
            return GoruntuleyiciHesap.IstemcidenMm(dik, s, new Point(AlanX0, AlanY0), p, new Point(kayX, kayY));
        }

        public PointF NoktaSayfaMm(int sayfa, Point istemciNoktasi)
        {
            return SayfaMm(sayfa, istemciNoktasi);
        }

        public int NoktadakiSayfa(Point istemciNoktasi)
        {
            PointF mm;
            return Isabet(istemciNoktasi, out mm);
        }

        public int NoktadakiKucukResim(Point istemci)
        {
            if (serit == null || !serit.Visible || sayfaSayisi <= 0 || !serit.Bounds.Contains(istemci)) return -1;
            return serit.Isabet(istemci.X - serit.Left, istemci.Y - serit.Top);
        }

        public void KucukResimHedef(int sayfa)
        {
            int h = sayfa >= 0 && sayfa < sayfaSayisi ? sayfa : -1;
            if (h == kucukHedef) return;
            kucukHedef = h;
            if (serit != null && serit.Visible) serit.Invalidate();
        }

        public void SeritKenarKaydir(Point istemci)
        {
            if (serit == null || !serit.Visible || sayfaSayisi <= 0 || istemci.X < serit.Left || istemci.X >= serit.Right)
            {
                SeritKenarKaydirDur();
                return;
            }
            serit.KenarKaydir(new Point(istemci.X - serit.Left, istemci.Y - serit.Top), true);
        }
        public void SeritKenarKaydirDur()
        {
            if (serit != null) serit.KenarDur();
        }

        private void FareHareketiYinele()
        {
            Point p = PointToClient(Control.MousePosition);
            FareHareketVer(new MouseEventArgs(Control.MouseButtons, 0, p.X, p.Y, 0));
        }

        private static void FareOlay(SayfaFareIsleyici h, int s, PointF mm, MouseEventArgs e)
        {
            if (h == null) return;
            try { h(s, mm, e); }
            catch (Exception) { }
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (!Focused) Focus();
            PointF mm; int s = Isabet(e.Location, out mm);
            basilanSayfa = s;
            if (Alan.Contains(e.Location)) Capture = true;
            FareOlay(FareAsagi, s, mm, e);
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            FareHareketVer(e);
        }
        private void FareHareketVer(MouseEventArgs e)
        {
            PointF mm; int s;
            if (e.Button != MouseButtons.None && basilanSayfa >= 0) { s = basilanSayfa; mm = SayfaMm(s, e.Location); }
            else s = Isabet(e.Location, out mm);
            FareOlay(FareHareket, s, mm, e);
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            PointF mm; int s;
            if (basilanSayfa >= 0) { s = basilanSayfa; mm = SayfaMm(s, e.Location); }
            else s = Isabet(e.Location, out mm);
            basilanSayfa = -1;
            Capture = false;
            SeritKenarKaydirDur();
            FareOlay(FareYukari, s, mm, e);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            PointF mm; int s = Isabet(e.Location, out mm);
            FareOlay(FareCiftTik, s, mm, e);
        }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (sayfaSayisi <= 0) return;
            if ((ModifierKeys & Keys.Control) != 0)
            {
                kip = SigdirKipi.Yok;
                ZoomUygula(GoruntuleyiciHesap.ZoomAdim(zoom, e.Delta > 0 ? 1 : -1), new Point(e.X - AlanX0, e.Y - AlanY0));
                return;
            }
            int tekerSatir = SystemInformation.MouseWheelScrollLines;
            if (tekerSatir <= 0) tekerSatir = 3;
            int dy = e.Delta * tekerSatir * 30 / 120;
            if ((ModifierKeys & Keys.Shift) != 0) Kaydir(-dy, 0);
            else Kaydir(0, -dy);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData & Keys.KeyCode)
            {
                case Keys.PageUp: case Keys.PageDown: case Keys.Home: case Keys.End:
                case Keys.Left: case Keys.Up: case Keys.Right: case Keys.Down:
                    return true;
                default: return base.IsInputKey(keyData);
            }
        }

        // Escape küçük resim sürüklemesini iptal eder.
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape && serit != null && serit.SurukIptal()) return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }


        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled || sayfaSayisi <= 0) return;
            bool sigar = GoruntuleyiciHesap.SayfaYuksekligi(zoom) <= AlanY;
            int sayfaEtki = Math.Max(CubukTek, AlanY - CubukTek);
            switch (e.KeyCode)
            {
                case Keys.PageDown:
                    if (sigar) Komsu(1); else Kaydir(0, sayfaEtki);
                    break;
                case Keys.PageUp:
                    if (sigar) Komsu(-1); else Kaydir(0, -sayfaEtki);
                    break;
                case Keys.Home: SayfayaGit(0); break;
                case Keys.End: SayfayaGit(sayfaSayisi - 1); break;
                case Keys.Up: Kaydir(0, -40); break;
                case Keys.Down: Kaydir(0, CubukTek); break;
                case Keys.Left: Kaydir(-40, 0); break;
                case Keys.Right: Kaydir(CubukTek, 0); break;
                case Keys.Add:
                case Keys.Oemplus:
                    if (!e.Control) return;
                    kip = SigdirKipi.Yok;
                    ZoomUygula(GoruntuleyiciHesap.ZoomAdim(zoom, 1), AlanOrtasi());
                    break;
                case Keys.Subtract:
                case Keys.OemMinus:
                    if (!e.Control) return;
                    kip = SigdirKipi.Yok;
                    ZoomUygula(GoruntuleyiciHesap.ZoomAdim(zoom, -1), AlanOrtasi());
                    break;
                case Keys.Separator: case Keys.Oemcomma:
                    return;
                default: return;
            }
            e.Handled = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                OnbellekTemizle();
                kucukSaat.Dispose();
                ipucu.Dispose();
            }
            base.Dispose(disposing);
        }

        internal static void KoyuTema(Control c)
        {
            Tasarim.KaydirmaTemasi(c);
        }

        private static string Karakter(int c) { return ((char)c).ToString(); }

        // Örnek sayfalarla görüntüleyiciyi deneme penceresi.
        internal static void OnizlemeAc(IWin32Window sahip)
        {
            using (Form f = new Form())
            {
                f.Text = "Belge görüntüleyici " + Karakter(183) + " önizleme";
                f.ClientSize = new Size(1100, 760);
                f.StartPosition = sahip != null ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
                f.BackColor = Tasarim.BG;
                f.ShowIcon = false;
                f.ShowInTaskbar = sahip == null;
                BelgeGoruntuleyici v = new BelgeGoruntuleyici();
                v.Dock = DockStyle.Fill;
                var sira = new List<int> { 0, 1, 2, 3 };
                string ozet = "4 sayfa · 2 kağıt (arkalı önlü)";
                RectangleF secim = new RectangleF(20f, 30f, 85.6f, 54f);
                int secimSayfa = 0;
                v.Bilgi = ozet;
                v.FareHareket += delegate (int s, PointF mm, MouseEventArgs e)
                {
                    v.Bilgi = s < 0 ? ozet : "Sayfa " + (s + 1) + " " + Karakter(183) + " "
                        + mm.X.ToString("0", CultureInfo.InvariantCulture) + " " + Karakter(215) + " "
                        + mm.Y.ToString("0", CultureInfo.InvariantCulture) + " mm";
                };
                v.FareAsagi += delegate (int s, PointF mm, MouseEventArgs e)
                {
                    if (s < 0) return;
                    secimSayfa = s;
                    secim = new RectangleF(mm.X - 20f, mm.Y - 12f, 40f, 24f);
                    v.CetvelVurgu(s, secim);
                    v.Invalidate();
                };
                v.UstCiz = delegate (Graphics g, int i)
                {
                    if (i != secimSayfa) return;
                    using (Pen p = new Pen(Tasarim.PR, 0.6f))
                        g.DrawRectangle(p, secim.X, secim.Y, secim.Width, secim.Height);
                };
                v.SayfaSirasiDegisti += delegate (int eski, int yeni)
                {
                    int x = sira[eski];
                    sira.RemoveAt(eski);
                    sira.Insert(yeni, x);
                    ozet = "Sıra: " + string.Join(" ", sira.ConvertAll<string>(
                        delegate (int s) { return (s + 1).ToString(CultureInfo.InvariantCulture); }).ToArray());
                    v.Bilgi = ozet;
                    v.Gecersiz();
                    v.SayfayaGit(yeni);
                };
                v.Cetvel = true;
                v.IkiSayfa = true;
                v.KucukResimler = true;
                v.YazdirmaKenari = new RectangleF(4.2f, 4.2f, 201.6f, 288.6f);
                v.SayfaSiralanabilir = true;
                v.Ayarla(4, delegate (Graphics g, int i) { OrnekSayfaCiz(g, sira[i]); });
                v.CetvelVurgu(secimSayfa, secim);
                f.Controls.Add(v);
                f.Load += delegate { Tasarim.KoyuBaslik(f); };
                f.Shown += delegate { v.Focus(); };
                f.ShowDialog(sahip);
            }
        }

        private static void OrnekSayfaCiz(Graphics g, int i)
        {
            Color kagit = Color.FromArgb(217, 221, 229), koyu = Color.FromArgb(180, 186, 198),
                cizgi = Color.FromArgb(200, 205, 214);
            using (Pen p = new Pen(cizgi, 0.6f), b = new Pen(Color.White, 1.2f))
            using (SolidBrush buyuk = new SolidBrush(koyu))
            using (Font f = new Font("Segoe UI", 5, FontStyle.Bold, GraphicsUnit.World))
            {
                g.DrawString("Örnek sayfa " + (i + 1), f, buyuk, 20, 14);
                if (i == 0)
                {
                    Tasarim.YuvarlakDoldur(g, new RectangleF(20, 30, 85.6f, 54), 3, kagit);
                    Tasarim.YuvarlakDoldur(g, new RectangleF(20, 94, 85.6f, 54), 3, kagit);
                    Tasarim.YuvarlakDoldur(g, new RectangleF(25, 36, 22, 28), 1.5f, koyu);
                    for (int k = 0; k < 4; k++) g.DrawLine(b, 53f, 40f + k * 7f, 98f, 40f + k * 7f);
                    for (int k = 0; k < 4; k++) g.DrawLine(b, 26f, 104f + k * 9f, 98f, 104f + k * 9f);
                    for (int k = 0; k < 10; k++) g.DrawLine(p, 20f, 170f + k * 9f, k % 4 == 3 ? 120f : 190f, 170f + k * 9f);
                }
                else if (i == 1)
                {
                    Tasarim.YuvarlakDoldur(g, new RectangleF(20, 30, 170, 240), 2, kagit);
                    for (int k = 0; k < 22; k++) g.DrawLine(b, 30f, 45f + k * 10f, k % 5 == 4 ? 120f : 180f, 45f + k * 10f);
                }
                else if (i == 2)
                {
                    Tasarim.YuvarlakDoldur(g, new RectangleF(20, 30, 148, 105), 3, kagit);
                    for (int k = 0; k < 12; k++) g.DrawLine(p, 20f, 160f + k * 9f, k % 4 == 3 ? 110f : 190f, 160f + k * 9f);
                }
                else
                {
                    Tasarim.YuvarlakDoldur(g, new RectangleF(15, 30, 85.6f, 54), 3, kagit);
                    Tasarim.YuvarlakDoldur(g, new RectangleF(109.4f, 30, 85.6f, 54), 3, kagit);
                    Tasarim.YuvarlakDoldur(g, new RectangleF(15, 94, 85.6f, 54), 3, kagit);
                    for (int k = 0; k < 14; k++) g.DrawLine(p, 20f, 170f + k * 8f, k % 5 == 4 ? 100f : 190f, 170f + k * 8f);
                }
            }
        }

        private sealed class CubukPanel : Panel
        {
            public CubukPanel()
            {
                DoubleBuffered = true;
                ResizeRedraw = true;
            }
        }

        // Sol taraftaki küçük resim şeridi: seçim, sıralama ve dışarı sürükleme.
        private sealed class KucukSerit : Control
        {
            private readonly BelgeGoruntuleyici v;
            private int kay;
            private Point basNokta;
            private bool surukleniyor;
            private bool basCtrl;
            private bool basShift;
            private bool disariYok;
            private bool kenarDis;
            private readonly VScrollBar kd = new VScrollBar();
            private readonly Dictionary<int, Bitmap> resimler = new Dictionary<int, Bitmap>();
            private int basilan = -1;
            private int uzerinde = -1;
            private int yer = -1;
            private readonly List<int> tasinan = new List<int>();
            private readonly System.Windows.Forms.Timer kenarSaat = new System.Windows.Forms.Timer();

            public KucukSerit(BelgeGoruntuleyici v)
            {
                this.v = v;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Tasarim.MENU;
                kd.SmallChange = 40;
                kd.Visible = false;
                kd.ValueChanged += delegate { kay = kd.Value; Invalidate(); };
                kd.HandleCreated += delegate { KoyuTema(kd); };
                Controls.Add(kd);
                kenarSaat.Interval = GoruntuleyiciHesap.KenarSure;
                kenarSaat.Tick += delegate { KenarTik(); };
            }

            private int IcG { get { return Math.Max(1, ClientSize.Width - (kd.Visible ? kd.Width : 0)); } }
            private int Toplam { get { return GoruntuleyiciHesap.KucukToplamYukseklik(v.sayfaSayisi); } }
            private bool SiraSurukle { get { return v.siralanabilir && v.sayfaSayisi > 1; } }

            public int Isabet(int x, int y)
            {
                return GoruntuleyiciHesap.KucukIsabet(x, y + kay, v.sayfaSayisi, IcG);
            }

            public void Tazele()
            {
                int h = ClientSize.Height;
                kd.Bounds = new Rectangle(ClientSize.Width - kd.Width, 0, kd.Width, h);
                kd.Visible = Toplam > h;
                CubukAyarla(kd, Toplam, h, kay);
                kay = kd.Visible ? kd.Value : 0;
                Invalidate();
            }

            public void ResimleriAt()
            {
                foreach (Bitmap b in resimler.Values) b.Dispose();
                resimler.Clear();
            }

            public void GorunurYap(int i)
            {
                if (i < 0 || !kd.Visible) return;
                int ust = i * GoruntuleyiciHesap.KucukAdim;
                int alt = GoruntuleyiciHesap.KucukUst + (i + 1) * GoruntuleyiciHesap.KucukAdim;
                int h = ClientSize.Height;
                int yeni = kay;
                if (ust < kay) yeni = ust;
                else if (alt > kay + h) yeni = alt - h;
                if (yeni != kay) CubukAyarla(kd, Toplam, h, yeni);
            }

            private void Kaydir(int dy)
            {
                if (kd.Visible) CubukAyarla(kd, Toplam, ClientSize.Height, kay + dy);
            }

            public void KenarKaydir(Point p, bool dis)
            {
                if (!kd.Visible || GoruntuleyiciHesap.SeritKenarAdimi(p.Y, ClientSize.Height) == 0)
                {
                    KenarDur();
                    return;
                }
                kenarDis = dis;
                if (!kenarSaat.Enabled) kenarSaat.Start();
            }

            public void KenarDur()
            {
                if (kenarSaat.Enabled) kenarSaat.Stop();
            }

            private void KenarTik()
            {
                if (IsDisposed || !IsHandleCreated || !Visible || !kd.Visible
                    || (Control.MouseButtons & MouseButtons.Left) == 0 || !kenarDis && !surukleniyor)
                {
                    KenarDur();
                    return;
                }
                Point p = PointToClient(Control.MousePosition);
                int adim = kenarDis && (p.X < 0 || p.X >= Width) ? 0 : GoruntuleyiciHesap.SeritKenarAdimi(p.Y, ClientSize.Height);
                if (adim == 0)
                {
                    KenarDur();
                    return;
                }
                int eski = kay;
                Kaydir(adim);
                if (kay == eski) return;
                if (kenarDis)
                {
                    v.FareHareketiYinele();
                    return;
                }
                if (!SiraSurukle) return;
                int y = GoruntuleyiciHesap.BirakmaYeri(p.Y + kay, v.sayfaSayisi);
                if (y != yer)
                {
                    yer = y;
                    Invalidate();
                }
            }

            public bool SurukIptal()
            {
                if (!surukleniyor) return false;
                surukleniyor = false;
                basilan = -1;
                yer = -1;
                KenarDur();
                Capture = false;
                Invalidate();
                return true;
            }

            private Bitmap Resim(int i)
            {
                Bitmap b;
                if (resimler.TryGetValue(i, out b)) return b;
                if (v.sayfaCiz == null) return null;
                b = new Bitmap(GoruntuleyiciHesap.KucukG, GoruntuleyiciHesap.KucukY, PixelFormat.Format32bppPArgb);
                b.SetResolution(96f, 96f);
                using (Graphics g = Graphics.FromImage(b))
                {
                    g.Clear(Color.White);
                    Rectangle r = new Rectangle(0, 0, b.Width, b.Height);
                    MmCiz(g, r, r, i, v.sayfaCiz, true);
                }
                resimler[i] = b;
                return b;
            }

            protected override void OnSizeChanged(EventArgs e)
            {
                base.OnSizeChanged(e);
                Tazele();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                int w = IcG;
                int n = v.sayfaSayisi;
                int gec = v.GecerliSayfa;
                List<int> secim = v.kucukSecim;
                using (Pen p = new Pen(Cizgi))
                    g.DrawLine(p, ClientSize.Width - 1, 0, ClientSize.Width - 1, ClientSize.Height);
                Font f = Tasarim.Metin(8.5f, false);
                for (int i = 0; i < n; i++)
                {
                    Rectangle r = GoruntuleyiciHesap.KucukDikdortgen(i, w);
                    r.Y -= kay;
                    if (r.Bottom + 22 < e.ClipRectangle.Top) continue;
                    if (r.Top - 8 > e.ClipRectangle.Bottom) break;
                    bool hedef = i == v.kucukHedef;
                    bool secili = secim.Count > 0 && secim.BinarySearch(i) >= 0;
                    int kalin = hedef || secili ? 5 : i == gec ? 3 : i == uzerinde ? 2 : 1;
                    Color renk = hedef || secili || i == gec ? Tasarim.PR
                        : i == uzerinde ? (Tasarim.Acik ? Color.FromArgb(169, 177, 193) : Color.FromArgb(90, 99, 120))
                        : Cizgi;
                    using (SolidBrush b = new SolidBrush(renk))
                        g.FillRectangle(b, Rectangle.Inflate(r, kalin, kalin));
                    if (secili && !hedef)
                    {
                        using (SolidBrush b = new SolidBrush(BackColor))
                            g.FillRectangle(b, Rectangle.Inflate(r, 2, 2));
                    }
                    Bitmap resim = Resim(i);
                    if (resim != null) g.DrawImage(resim, r, 0, 0, resim.Width, resim.Height, GraphicsUnit.Pixel);
                    else g.FillRectangle(Brushes.White, r);
                    if (surukleniyor && tasinan.BinarySearch(i) >= 0)
                    {
                        using (SolidBrush b = new SolidBrush(Color.FromArgb(160, Tasarim.MENU)))
                            g.FillRectangle(b, r);
                    }
                    if (hedef)
                    {
                        using (SolidBrush b = new SolidBrush(Color.FromArgb(56, Tasarim.PR)))
                            g.FillRectangle(b, r);
                    }
                    if (secili) SecimIsareti(g, r);
                    TextRenderer.DrawText(g, (i + 1).ToString(CultureInfo.InvariantCulture), f,
                        new Rectangle(r.X - 10, r.Bottom + 4, r.Width + 20, 14), i == gec ? Tasarim.TX : Tasarim.MU,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
                }
                if (surukleniyor && yer >= 0)
                {
                    int y = GoruntuleyiciHesap.BirakmaCizgisiY(yer) - kay;
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    using (SolidBrush b = new SolidBrush(Tasarim.PR))
                    {
                        g.FillRectangle(b, 14, y - 1, Math.Max(0, w - 28), 3);
                        g.FillEllipse(b, 8, y - 4, 8, 8);
                        g.FillEllipse(b, w - 16, y - 4, 8, 8);
                    }
                }
                if (secim.Count >= 2 && !surukleniyor) SeciliSayiCiz(g, w, secim.Count);
            }

            private void SecimIsareti(Graphics g, Rectangle r)
            {
                SmoothingMode eski = g.SmoothingMode;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                RectangleF c = new RectangleF(r.Right - 13f, r.Y - 5f, 18f, 18f);
                using (SolidBrush b = new SolidBrush(BackColor))
                    g.FillEllipse(b, c.X - 2f, c.Y - 2f, c.Width + 4f, c.Height + 4f);
                using (SolidBrush b = new SolidBrush(Tasarim.PR))
                    g.FillEllipse(b, c);
                using (Pen p = new Pen(Color.White, 2f))
                {
                    p.StartCap = LineCap.Round;
                    p.EndCap = LineCap.Round;
                    p.LineJoin = LineJoin.Round;
                    g.DrawLines(p, new PointF[]
                    {
                        new PointF(c.X + 4.5f, c.Y + 9.5f),
                        new PointF(c.X + 7.5f, c.Y + 12.5f),
                        new PointF(c.X + 13.5f, c.Y + 6f)
                    });
                }
                g.SmoothingMode = eski;
            }

            private void SeciliSayiCiz(Graphics g, int w, int sayi)
            {
                string metin = sayi.ToString(CultureInfo.InvariantCulture) + " sayfa seçili";
                Font f = Tasarim.Metin(8f, true);
                Size olcu = TextRenderer.MeasureText(g, metin, f, Size.Empty, TextFormatFlags.NoPadding);
                int h = olcu.Height + 6;
                int bw = Math.Max(h, Math.Min(w - 8, olcu.Width + 18));
                Rectangle r = new Rectangle((w - bw) / 2, Math.Max(4, ClientSize.Height - h - 8), bw, h);
                SmoothingMode eski = g.SmoothingMode;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (GraphicsPath yol = Tasarim.Yuvarlak(r, h / 2f))
                using (SolidBrush b = new SolidBrush(Tasarim.PR))
                    g.FillPath(b, yol);
                g.SmoothingMode = eski;
                TextRenderer.DrawText(g, metin, f, r, Color.White,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                if (e.Button == MouseButtons.Right)
                {
                    int i = GoruntuleyiciHesap.KucukIsabet(e.X, e.Y + kay, v.sayfaSayisi, IcG);
                    if (i < 0)
                    {
                        v.BosSagTikOlayi(PointToScreen(e.Location));
                        return;
                    }
                    if (v.kucukSecim.BinarySearch(i) < 0) v.KucukSecimDegistir(new int[] { i }, i);
                    v.SagTikOlayi(i, PointToScreen(e.Location));
                    return;
                }
                if (e.Button != MouseButtons.Left) return;
                basilan = GoruntuleyiciHesap.KucukIsabet(e.X, e.Y + kay, v.sayfaSayisi, IcG);
                basNokta = e.Location;
                surukleniyor = false;
                yer = -1;
                basCtrl = (ModifierKeys & Keys.Control) != 0;
                basShift = (ModifierKeys & Keys.Shift) != 0;
                if (basilan >= 0) Capture = true;
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                if (basilan >= 0 && (e.Button & MouseButtons.Left) != 0)
                {
                    Size esik = SystemInformation.DragSize;
                    if (!surukleniyor && (SiraSurukle || v.SurukleVerisiIste != null)
                        && (Math.Abs(e.X - basNokta.X) > esik.Width || Math.Abs(e.Y - basNokta.Y) > esik.Height))
                        SurukBasla();
                    if (!surukleniyor) return;
                    if (!disariYok && GoruntuleyiciHesap.SeritDisinda(e.Location, ClientSize, GoruntuleyiciHesap.DisariPay) && DisariSurukle()) return;
                    KenarKaydir(e.Location, false);
                    if (!SiraSurukle) return;
                    int y = GoruntuleyiciHesap.BirakmaYeri(e.Y + kay, v.sayfaSayisi);
                    if (y != yer)
                    {
                        yer = y;
                        Invalidate();
                    }
                    return;
                }
                int i = GoruntuleyiciHesap.KucukIsabet(e.X, e.Y + kay, v.sayfaSayisi, IcG);
                if (i == uzerinde) return;
                uzerinde = i;
                Cursor = i >= 0 ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }

            private void SurukBasla()
            {
                if (v.kucukSecim.BinarySearch(basilan) < 0) v.KucukSecimDegistir(new int[] { basilan }, basilan);
                tasinan.Clear();
                tasinan.AddRange(v.kucukSecim);
                if (tasinan.Count == 0) tasinan.Add(basilan);
                surukleniyor = true;
                disariYok = false;
                Invalidate();
                if (!v.Focused) v.Focus();
            }

            // Sayfaları şeridin dışına sürükler; veri verilmezse şerit içi sürükleme sürer.
            private bool DisariSurukle()
            {
                Func<List<int>, System.Windows.Forms.IDataObject> iste = v.SurukleVerisiIste;
                System.Windows.Forms.IDataObject veri = null;
                if (iste != null)
                {
                    try { veri = iste(new List<int>(tasinan)); }
                    catch (Exception) { veri = null; }
                }
                if (veri == null)
                {
                    disariYok = true;
                    return false;
                }
                surukleniyor = false;
                basilan = -1;
                yer = -1;
                KenarDur();
                Capture = false;
                Invalidate();
                DragDropEffects son = DragDropEffects.None;
                try { son = DoDragDrop(veri, DragDropEffects.Copy | DragDropEffects.Move); }
                catch (Exception) { son = DragDropEffects.None; }
                v.DisariSurukleBittiOlayi(son);
                return true;
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);
                int bas = basilan;
                int birak = yer;
                bool surukluydu = surukleniyor;
                basilan = -1;
                yer = -1;
                surukleniyor = false;
                KenarDur();
                Capture = false;
                if (bas < 0) return;
                if (surukluydu)
                {
                    Invalidate();
                    if (!SiraSurukle || birak < 0) return;
                    if (tasinan.Count >= 2)
                    {
                        BlokBirak(birak);
                        return;
                    }
                    int yeni = GoruntuleyiciHesap.BirakmaSirasi(bas, birak, v.sayfaSayisi);
                    if (yeni >= 0 && yeni != bas)
                    {
                        v.KucukSecimDegistir(new int[] { yeni }, yeni);
                        v.SiraOlayi(bas, yeni);
                    }
                    return;
                }
                if (GoruntuleyiciHesap.KucukIsabet(e.X, e.Y + kay, v.sayfaSayisi, IcG) == bas)
                {
                    v.KucukTik(bas, basCtrl, basShift);
                    v.SayfayaGit(bas);
                    v.Focus();
                }
            }

            private void BlokBirak(int hedef)
            {
                int n = v.sayfaSayisi;
                int[] sira = GoruntuleyiciHesap.BlokTasi(n, tasinan, hedef);
                bool degisti = false;
                for (int k = 0; k < sira.Length && !degisti; k++) degisti = sira[k] != k;
                if (!degisti) return;
                List<int> secili = new List<int>(tasinan);
                List<int> yeniYerler = GoruntuleyiciHesap.BlokYeniYerleri(n, secili, hedef);
                v.KucukSecimDegistir(yeniYerler, yeniYerler.Count > 0 ? yeniYerler[0] : -1);
                v.SayfalarTasindiOlayi(secili, hedef);
            }

            protected override void OnMouseCaptureChanged(EventArgs e)
            {
                base.OnMouseCaptureChanged(e);
                if (Capture || !surukleniyor) return;
                surukleniyor = false;
                basilan = -1;
                yer = -1;
                KenarDur();
                Invalidate();
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                base.OnMouseLeave(e);
                if (uzerinde < 0) return;
                uzerinde = -1;
                Cursor = Cursors.Default;
                Invalidate();
            }

            protected override void OnMouseWheel(MouseEventArgs e)
            {
                base.OnMouseWheel(e);
                Kaydir(-e.Delta * 72 / 120);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    kenarSaat.Dispose();
                    ResimleriAt();
                }
                base.Dispose(disposing);
            }
        }
    }
}
