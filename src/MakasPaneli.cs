using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace SeldeTor
{
    internal sealed class MakasPaneli : Control
    {
        private const float Tutamac = 9f;
        private const int AltBoy = 52;

        private readonly TaramaIcerigi icerik;
        private readonly Bitmap[] fotolar;
        private readonly OlcumFotografi[] olcumler;
        private readonly KirpmaTaslagi taslak;
        private readonly MakasGecmisi<List<KirpmaCercevesi>> gecmis =
            new MakasGecmisi<List<KirpmaCercevesi>>(l => l.ConvertAll(c => c.Kopya()));
        private readonly SkButon bitti, vazgec;
        private readonly Timer bildiriSaati = new Timer();

        private string arac;
        private int aktif;
        private float zoom = 1f;
        private PointF kayma;
        private KirpmaCercevesi secili;
        private string bildiri;

        private Point basNokta;
        private bool basildi, suruklendi;
        private int kose = -1;
        private bool tasiniyor, kaydiriliyor;
        private PointF[] onceki;
        private PointF kaymaBas;
        private RectangleF cizim = RectangleF.Empty;

        public event EventHandler Degisti, Uygulandi, Vazgecildi;

        public MakasPaneli(TaramaIcerigi ic, string arac)
        {
            if (ic == null) throw new ArgumentNullException("ic");
            if (ic.Dosyalar == null || ic.Dosyalar.Count == 0) throw new InvalidDataException("Taramada fotoğraf yok.");
            icerik = ic;
            fotolar = new Bitmap[ic.Dosyalar.Count];
            olcumler = new OlcumFotografi[fotolar.Length];
            Size[] boylar = new Size[fotolar.Length];
            for (int i = 0; i < fotolar.Length; i++)
            {
                using (MemoryStream ms = new MemoryStream(ic.Dosyalar[i]))
                using (Image img = Image.FromStream(ms))
                    fotolar[i] = new Bitmap(img);
                boylar[i] = fotolar[i].Size;
            }
            taslak = KirpmaVeri.Oku(ic, boylar);
            this.arac = AracAdi(arac);

            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Tasarim.ORTA;
            AccessibleRole = AccessibleRole.Graphic;
            AccessibleName = "Kesim";

            vazgec = Dugme("Vazgeç", DugmeBicimi.Ikincil, null);
            vazgec.Click += delegate { Olay(Vazgecildi); };
            bitti = Dugme("Bitti", DugmeBicimi.Birincil, "check");
            bitti.Click += delegate { UygulaIste(); };

            bildiriSaati.Interval = 5000;
            bildiriSaati.Tick += delegate
            {
                bildiriSaati.Stop();
                bildiri = null;
                Invalidate();
                Olay(Degisti);
            };
        }

        private SkButon Dugme(string metin, DugmeBicimi bicim, string simge)
        {
            SkButon b = new SkButon();
            b.Text = metin;
            b.Bicim = bicim;
            b.SimgeAdi = simge;
            b.Height = 32;
            b.TabStop = false;
            b.Sigdir();
            b.Width = Math.Max(b.Width, 96);
            Controls.Add(b);
            return b;
        }

        public TaramaIcerigi Icerik { get { return icerik; } }
        public KirpmaTaslagi Taslak { get { return taslak; } }
        public string Arac { get { return arac; } }
        public int Aktif { get { return aktif; } }
        public int FotoSayisi { get { return fotolar.Length; } }
        public bool DegistiMi { get { return gecmis.GeriSayisi > 0; } }
        public string GeriAlAdi { get { return gecmis.GeriAlAdi; } }
        public string YineleAdi { get { return gecmis.YineleAdi; } }

        public string FotoMetni(bool kisa)
        {
            return (kisa ? "" : "Foto ") + (aktif + 1) + "/" + fotolar.Length;
        }

        public string ZoomMetni
        {
            get { return "%" + (int)Math.Round(Olcek * 100); }
        }

        public string BilgiMetni
        {
            get
            {
                if (bildiri != null) return bildiri;
                int n = taslak.Sayi;
                string s = n == 0 ? "Kesim yok" : n + " kesim";
                if (secili != null) s += " · seçili: " + Ad(secili);
                return s;
            }
        }

        public string AracCumlesi
        {
            get
            {
                switch (arac)
                {
                    case "kimlik": return "Kimlik çerçevesi: kartın üstüne tıklayın ya da sürükleyip çizin.";
                    case "egik": return "Köşeden düzelt: nesnenin üstüne tıklayın; köşeleri tek tek çekin.";
                    case "secim": return "Serbest seç: sürükleyip dikdörtgen çizin; köşeleri tek tek çekin.";
                    default: return "Serbest kırp: nesnenin üstüne tıklayın; bir bölüm için sürükleyip çizin.";
                }
            }
        }

        public string AracKisayollari
        {
            get { return "K kimlik · S serbest · E köşeden · F seç · Del sil · Ctrl+Z geri al · Enter bitti · Esc vazgeç"; }
        }

        private static string AracAdi(string a)
        {
            return a == "serbest" || a == "egik" || a == "secim" ? a : "kimlik";
        }

        private static string Ad(KirpmaCercevesi c)
        {
            return (c.Tur == "kimlik" ? "Kimlik " : "Kesim ") + c.No;
        }

        private void Olay(EventHandler h)
        {
            if (h != null) h(this, EventArgs.Empty);
        }

        private void Yenile()
        {
            Invalidate();
            Olay(Degisti);
        }

        public void AracBas(string arac)
        {
            this.arac = AracAdi(arac);
            Yenile();
        }

        public void Bildir(string metin)
        {
            bildiri = metin;
            bildiriSaati.Stop();
            if (metin != null) bildiriSaati.Start();
            Yenile();
        }

        public void UygulaIste()
        {
            for (int i = 0; i < fotolar.Length; i++)
                foreach (KirpmaCercevesi c in taslak.Cerceveler[i])
                    for (int j = 0; j < 4; j++)
                        c.P[j] = new PointF(Math.Max(0f, Math.Min(fotolar[i].Width, c.P[j].X)), Math.Max(0f, Math.Min(fotolar[i].Height, c.P[j].Y)));
            Olay(Uygulandi);
        }

        public void GeriAl()
        {
            List<List<KirpmaCercevesi>> l = Liste();
            string ad;
            if (gecmis.GeriAl(l, out ad)) Geri(l);
        }

        public void Yinele()
        {
            List<List<KirpmaCercevesi>> l = Liste();
            string ad;
            if (gecmis.Yinele(l, out ad)) Geri(l);
        }

        private List<List<KirpmaCercevesi>> Liste()
        {
            return new List<List<KirpmaCercevesi>>(taslak.Cerceveler);
        }

        private void Geri(List<List<KirpmaCercevesi>> l)
        {
            taslak.Cerceveler = l.ToArray();
            secili = null;
            Yenile();
        }

        private void Kaydet(string ad, string anahtar)
        {
            gecmis.Kaydet(ad, taslak.Cerceveler, anahtar);
        }

        public void Komsu(int yon)
        {
            int yeni = Math.Max(0, Math.Min(fotolar.Length - 1, aktif + yon));
            if (yeni == aktif) return;
            aktif = yeni;
            secili = null;
            zoom = 1f;
            kayma = PointF.Empty;
            Yenile();
        }

        public void Yakinlas(float carpan)
        {
            zoom = Math.Max(0.2f, Math.Min(12f, zoom * carpan));
            Yenile();
        }

        public void Sigdir(bool genislik)
        {
            kayma = PointF.Empty;
            zoom = genislik ? Math.Max(1f, SigmaOlcegi(true) / SigmaOlcegi(false)) : 1f;
            Yenile();
        }

        public void SecimSec(int anahtar)
        {
            int foto = anahtar >> 16, no = anahtar & 0xFFFF;
            if (foto < 0 || foto >= fotolar.Length) return;
            KirpmaCercevesi c = KirpmaVeri.Bul(taslak.Cerceveler[foto], no);
            if (c == null) return;
            if (foto != aktif)
            {
                aktif = foto;
                zoom = 1f;
                kayma = PointF.Empty;
            }
            secili = c;
            Yenile();
        }

        public void KesimSil(int anahtar)
        {
            int foto = anahtar >> 16, no = anahtar & 0xFFFF;
            if (foto < 0 || foto >= fotolar.Length) return;
            KirpmaCercevesi c = KirpmaVeri.Bul(taslak.Cerceveler[foto], no);
            if (c == null) return;
            Kaydet("Kesimi sil", null);
            taslak.Cerceveler[foto].Remove(c);
            if (secili == c) secili = null;
            Yenile();
        }

        public void OnizlemeTikla(int foto, PointF nokta)
        {
            if (foto < 0 || foto >= fotolar.Length) return;
            aktif = foto;
            Tikla(nokta);
        }

        public void OnizlemeYenidenSec(int sira)
        {
            List<KirpmaCercevesi> l = taslak.Cerceveler[aktif];
            if (sira < 0 || sira >= l.Count) return;
            KirpmaCercevesi c = l[sira];
            PointF m; double w, h, a;
            KirpmaVeri.Olcu(c.P, out m, out w, out h, out a);
            PointF[] p = Bul(m, !c.Egik);
            secili = c;
            if (p != null)
            {
                Kaydet("Yeniden seç", null);
                c.P = p;
                c.Egik = !KirpmaVeri.DikMi(p);
            }
            Yenile();
        }

        public List<KatmanGrubu> Katmanlar(out string ozet)
        {
            List<KatmanGrubu> gruplar = new List<KatmanGrubu>();
            for (int i = 0; i < fotolar.Length; i++)
            {
                KatmanGrubu g = new KatmanGrubu();
                g.Baslik = "Foto " + (i + 1);
                g.Ek = KirpmaVeri.FotoRolu(icerik, i) == "arka" ? "arka" : "ön";
                g.Sayfa = i;
                g.Etkin = i == aktif;
                foreach (KirpmaCercevesi c in taslak.Cerceveler[i])
                {
                    KatmanSatiri s = new KatmanSatiri();
                    s.No = c.No;
                    s.Sayfa = i;
                    s.Ad = Ad(c);
                    s.Tur = c.Tur;
                    s.Alt = c.Egik ? "köşeden düzeltilir" : c.Tur == "kimlik" ? "kimlik kartı" : "dikdörtgen";
                    s.Secili = c == secili;
                    s.Simge = c.Tur == "kimlik" ? "kimlik" : "kirp";
                    s.Anahtar = (i << 16) | c.No;
                    PointF m; double w, h, a;
                    KirpmaVeri.Olcu(c.P, out m, out w, out h, out a);
                    s.SiraX = m.X;
                    s.SiraY = m.Y;
                    g.Satirlar.Add(s);
                }
                gruplar.Add(g);
            }
            int n = taslak.Sayi;
            ozet = n == 0 ? "kesim yok" : n + " kesim";
            return gruplar;
        }

        public bool Tus(Keys tus)
        {
            Keys k = tus & Keys.KeyCode;
            bool ctrl = (tus & Keys.Control) != 0, shift = (tus & Keys.Shift) != 0;
            if (ctrl && k == Keys.Z) { if (shift) Yinele(); else GeriAl(); return true; }
            if (ctrl && k == Keys.Y) { Yinele(); return true; }
            if (ctrl || (tus & Keys.Alt) != 0) return false;
            switch (k)
            {
                case Keys.Escape:
                    if (secili != null) { secili = null; Yenile(); }
                    else Olay(Vazgecildi);
                    return true;
                case Keys.Return:
                    UygulaIste();
                    return true;
                case Keys.Delete:
                case Keys.Back:
                    if (secili == null) return false;
                    KesimSil((aktif << 16) | secili.No);
                    return true;
                case Keys.K: AracBas("kimlik"); return true;
                case Keys.S: AracBas("serbest"); return true;
                case Keys.E: AracBas("egik"); return true;
                case Keys.F: AracBas("secim"); return true;
                case Keys.PageUp: Komsu(-1); return true;
                case Keys.PageDown: Komsu(1); return true;
                case Keys.Tab:
                    List<KirpmaCercevesi> l = taslak.Cerceveler[aktif];
                    if (l.Count == 0) return false;
                    secili = l[(l.IndexOf(secili) + 1) % l.Count];
                    Yenile();
                    return true;
                case Keys.Left:
                case Keys.Right:
                case Keys.Up:
                case Keys.Down:
                    if (secili == null)
                    {
                        if (k == Keys.Left || k == Keys.Right) { Komsu(k == Keys.Left ? -1 : 1); return true; }
                        return false;
                    }
                    float adim = (shift ? 10f : 1f) / Olcek;
                    float dx = k == Keys.Left ? -adim : k == Keys.Right ? adim : 0;
                    float dy = k == Keys.Up ? -adim : k == Keys.Down ? adim : 0;
                    Kaydet("Kesimi kaydır", "kaydir:" + aktif + ":" + secili.No);
                    for (int i = 0; i < 4; i++) secili.P[i] = new PointF(secili.P[i].X + dx, secili.P[i].Y + dy);
                    Yenile();
                    return true;
            }
            return false;
        }

        private PointF[] Bul(PointF nokta, bool dikdortgen)
        {
            try
            {
                if (olcumler[aktif] == null) olcumler[aktif] = OlcumFotografi.Yap(Goruntu.BitmapOku(fotolar[aktif]));
                return KirpmaOlcum.Nesne(olcumler[aktif], nokta, dikdortgen);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void Tikla(PointF nokta)
        {
            if (arac == "secim") return;
            Size boy = fotolar[aktif].Size;
            PointF[] p = Bul(nokta, arac != "egik");
            if (p == null)
            {
                if (arac == "kimlik")
                {
                    double w = boy.Width * 0.45;
                    p = KirpmaVeri.Dikdortgen(nokta, w, w / KirpmaVeri.Oran, 0);
                }
                else p = KirpmaVeri.Tam(boy);
            }
            Ekle(p, arac == "egik" || !KirpmaVeri.DikMi(p), arac == "kimlik" ? "Kimlik çerçevesi" : "Kesim");
        }

        private void Ekle(PointF[] p, bool egik, string ad)
        {
            Kaydet(ad, null);
            List<KirpmaCercevesi> l = taslak.Cerceveler[aktif];
            KirpmaCercevesi c = new KirpmaCercevesi();
            c.No = KirpmaVeri.YeniNo(l);
            c.Tur = arac == "kimlik" ? "kimlik" : "serbest";
            c.Egik = egik;
            c.P = p;
            l.Add(c);
            secili = c;
            Yenile();
        }

        private Rectangle Alan
        {
            get { return new Rectangle(12, 12, Math.Max(1, Width - 24), Math.Max(1, Height - 24 - AltBoy)); }
        }

        private float SigmaOlcegi(bool genislik)
        {
            Size b = fotolar[aktif].Size;
            Rectangle a = Alan;
            float ox = (float)a.Width / b.Width, oy = (float)a.Height / b.Height;
            return genislik ? ox : Math.Min(ox, oy);
        }

        private float Olcek { get { return SigmaOlcegi(false) * zoom; } }

        private RectangleF ResimAlani
        {
            get
            {
                Size b = fotolar[aktif].Size;
                Rectangle a = Alan;
                float o = Olcek;
                float w = b.Width * o, h = b.Height * o;
                return new RectangleF(a.X + (a.Width - w) / 2f + kayma.X, a.Y + (a.Height - h) / 2f + kayma.Y, w, h);
            }
        }

        private PointF Ekrana(PointF p)
        {
            RectangleF r = ResimAlani;
            float o = Olcek;
            return new PointF(r.X + p.X * o, r.Y + p.Y * o);
        }

        private PointF Resme(Point p)
        {
            RectangleF r = ResimAlani;
            float o = Olcek;
            return new PointF((p.X - r.X) / o, (p.Y - r.Y) / o);
        }

        private PointF[] Ekrana(PointF[] p)
        {
            PointF[] e = new PointF[p.Length];
            for (int i = 0; i < p.Length; i++) e[i] = Ekrana(p[i]);
            return e;
        }

        private KirpmaCercevesi Isabet(Point p)
        {
            List<KirpmaCercevesi> l = taslak.Cerceveler[aktif];
            if (secili != null && l.Contains(secili) && Icinde(secili, p)) return secili;
            for (int i = l.Count - 1; i >= 0; i--)
                if (Icinde(l[i], p)) return l[i];
            return null;
        }

        private bool Icinde(KirpmaCercevesi c, Point p)
        {
            using (GraphicsPath yol = new GraphicsPath())
            {
                yol.AddPolygon(Ekrana(c.P));
                return yol.IsVisible(p);
            }
        }

        private int KoseIsabet(Point p)
        {
            if (secili == null) return -1;
            PointF[] e = Ekrana(secili.P);
            for (int i = 0; i < 4; i++)
                if (Math.Abs(e[i].X - p.X) <= Tutamac && Math.Abs(e[i].Y - p.Y) <= Tutamac) return i;
            return -1;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            basNokta = e.Location;
            suruklendi = false;
            if (e.Button == MouseButtons.Right || e.Button == MouseButtons.Middle)
            {
                kaydiriliyor = true;
                kaymaBas = kayma;
                return;
            }
            if (e.Button != MouseButtons.Left) return;
            basildi = true;
            kose = KoseIsabet(e.Location);
            tasiniyor = false;
            if (kose < 0)
            {
                KirpmaCercevesi c = Isabet(e.Location);
                if (c != null)
                {
                    secili = c;
                    tasiniyor = arac != "secim";
                    Yenile();
                }
            }
            if (secili != null) onceki = (PointF[])secili.P.Clone();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (kaydiriliyor)
            {
                kayma = new PointF(kaymaBas.X + e.X - basNokta.X, kaymaBas.Y + e.Y - basNokta.Y);
                Invalidate();
                return;
            }
            if (!basildi)
            {
                Cursor = KoseIsabet(e.Location) >= 0 ? Cursors.SizeAll : Isabet(e.Location) != null ? Cursors.Hand : Cursors.Cross;
                return;
            }
            if (!suruklendi && Math.Abs(e.X - basNokta.X) < 4 && Math.Abs(e.Y - basNokta.Y) < 4) return;
            if (!suruklendi && (kose >= 0 || tasiniyor))
                Kaydet(kose >= 0 ? "Köşeyi çek" : "Kesimi taşı", null);
            suruklendi = true;
            PointF a = Resme(basNokta), b = Resme(e.Location);
            if (kose >= 0)
            {
                secili.P[kose] = b;
                secili.Egik = !KirpmaVeri.DikMi(secili.P);
            }
            else if (tasiniyor)
            {
                for (int i = 0; i < 4; i++) secili.P[i] = new PointF(onceki[i].X + b.X - a.X, onceki[i].Y + b.Y - a.Y);
            }
            else
            {
                float w = Math.Abs(b.X - a.X), h = Math.Abs(b.Y - a.Y);
                if (arac == "kimlik") h = w / (float)KirpmaVeri.Oran;
                cizim = new RectangleF(b.X < a.X ? a.X - w : a.X, b.Y < a.Y ? a.Y - h : a.Y, w, h);
            }
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (kaydiriliyor)
            {
                kaydiriliyor = false;
                return;
            }
            if (!basildi) return;
            basildi = false;
            if (!suruklendi)
            {
                if (kose < 0 && !tasiniyor) Tikla(Resme(e.Location));
                return;
            }
            if (kose >= 0 || tasiniyor)
            {
                Yenile();
                return;
            }
            RectangleF r = cizim;
            cizim = RectangleF.Empty;
            if (r.Width * Olcek < 6 || r.Height * Olcek < 6)
            {
                Invalidate();
                return;
            }
            Ekle(new[] { new PointF(r.Left, r.Top), new PointF(r.Right, r.Top), new PointF(r.Right, r.Bottom), new PointF(r.Left, r.Bottom) },
                false, arac == "kimlik" ? "Kimlik çerçevesi" : "Kesim");
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            Yakinlas(e.Delta > 0 ? 1.1f : 1 / 1.1f);
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            if (bitti == null) return;
            int y = Height - AltBoy + (AltBoy - 32) / 2 - 6;
            bitti.Location = new Point(Width - 16 - bitti.Width, y);
            vazgec.Location = new Point(bitti.Left - 8 - vazgec.Width, y);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Tasarim.ORTA);
            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
            RectangleF r = ResimAlani;
            g.DrawImage(fotolar[aktif], r);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            foreach (KirpmaCercevesi c in taslak.Cerceveler[aktif])
            {
                bool s = c == secili;
                Color renk = c.Tur == "kimlik" ? Tasarim.AC : Tasarim.PR;
                PointF[] p = Ekrana(c.P);
                using (SolidBrush f = new SolidBrush(Tasarim.A(renk, s ? .18f : .1f))) g.FillPolygon(f, p);
                using (Pen k = new Pen(renk, s ? 2.5f : 1.75f)) g.DrawPolygon(k, p);
                RectangleF rz = new RectangleF(p[0].X + 4, p[0].Y + 4, 20, 20);
                using (SolidBrush f = new SolidBrush(renk)) g.FillEllipse(f, rz);
                TextRenderer.DrawText(g, c.No.ToString(), Tasarim.Metin(8.5f, true), Rectangle.Round(rz), Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
                if (!s) continue;
                foreach (PointF q in p)
                {
                    RectangleF t = new RectangleF(q.X - 5, q.Y - 5, 10, 10);
                    using (SolidBrush f = new SolidBrush(Color.White)) g.FillRectangle(f, t);
                    using (Pen k = new Pen(renk, 1.5f)) g.DrawRectangle(k, t.X, t.Y, t.Width, t.Height);
                }
            }
            if (!cizim.IsEmpty)
            {
                PointF a = Ekrana(cizim.Location);
                using (Pen k = new Pen(Tasarim.PR, 1.5f))
                {
                    k.DashStyle = DashStyle.Dash;
                    g.DrawRectangle(k, a.X, a.Y, cizim.Width * Olcek, cizim.Height * Olcek);
                }
            }
            TextFormatFlags tek = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                                  | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            Rectangle alt = new Rectangle(16, Height - AltBoy - 6, Math.Max(0, vazgec.Left - 32), AltBoy);
            TextRenderer.DrawText(g, AracCumlesi, Tasarim.Metin(9.5f), alt, Tasarim.TX2, tek);
            if (bildiri != null)
            {
                Font f = Tasarim.Metin(9.5f, true);
                int w = Math.Min(Width - 32, Tasarim.Olc(bildiri, f) + 32);
                RectangleF b = new RectangleF((Width - w) / 2f, 16, w, 34);
                Tasarim.YuvarlakDoldur(g, b, 10, Tasarim.CARD);
                Tasarim.YuvarlakCiz(g, b, 10, Tasarim.WA, 1f);
                TextRenderer.DrawText(g, bildiri, f, Rectangle.Round(b), Tasarim.TX, tek | TextFormatFlags.HorizontalCenter);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                bildiriSaati.Dispose();
                foreach (Bitmap b in fotolar) if (b != null) b.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
