using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace SeldeTor
{
    internal sealed class AnahtarKutusu : Control
    {
        private bool acik;
        private bool ustte;

        public event Action<bool> Degisti;

        public AnahtarKutusu(bool acik)
        {
            this.acik = acik;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Size = new Size(40, 22);
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.CheckButton;
        }

        public bool Acik { get { return acik; } }

        public void Degistir()
        {
            acik = !acik;
            Invalidate();
            AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
            Action<bool> h = Degisti;
            if (h != null) h(acik);
        }

        protected override AccessibleObject CreateAccessibilityInstance()
        {
            return new Erisim(this);
        }

        protected override bool IsInputKey(Keys k)
        {
            return (k & Keys.KeyCode) == Keys.Space || base.IsInputKey(k);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode != Keys.Space || !Enabled) return;
            e.Handled = true;
            Degistir();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left || !Enabled) return;
            if (TabStop) Focus();
            Degistir();
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); ustte = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); ustte = false; Invalidate(); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Color arka = Tasarim.ArkaRenk(this);
            g.Clear(arka);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF r = new RectangleF(1.5f, 1.5f, Width - 3f, Height - 3f);
            float yari = r.Height / 2f;
            Color zemin = acik ? Tasarim.PR : Tasarim.Kar(Tasarim.KONTRAST, Tasarim.HALKA, ustte ? .16f : .1f);
            if (!Enabled) zemin = Tasarim.Kar(zemin, arka, .5f);
            Tasarim.YuvarlakDoldur(g, r, yari, zemin);
            if (!acik) Tasarim.YuvarlakCiz(g, r, yari, Tasarim.KENAR, 1f);
            float d = r.Height - 6f;
            float x = acik ? r.Right - 3f - d : r.X + 3f;
            using (SolidBrush b = new SolidBrush(Enabled ? Color.White : Tasarim.Kar(Color.White, arka, .6f)))
                g.FillEllipse(b, x, r.Y + 3f, d, d);
            if (Focused && ShowFocusCues)
                Tasarim.YuvarlakCiz(g, new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f), yari + 1f, Tasarim.ODAK, 1f);
        }

        private sealed class Erisim : Control.ControlAccessibleObject
        {
            private readonly AnahtarKutusu a;

            public Erisim(AnahtarKutusu a) : base(a)
            {
                this.a = a;
            }

            public override AccessibleStates State
            {
                get
                {
                    AccessibleStates durum = base.State;
                    if (a.acik) durum |= AccessibleStates.Checked;
                    return durum;
                }
            }

            public override string DefaultAction { get { return a.acik ? "Kapat" : "Aç"; } }

            public override void DoDefaultAction()
            {
                a.Degistir();
            }
        }
    }

    internal sealed class AdKutusu : TextBox
    {
        private bool bitti;

        public event Action<AdKutusu, bool> Bitti;

        public AdKutusu(string ilkAd)
        {
            Text = ilkAd ?? "";
            BorderStyle = BorderStyle.FixedSingle;
            BackColor = Tasarim.HALKA;
            ForeColor = Tasarim.TX;
            Font = Tasarim.Metin(9.75f, true);
            MaxLength = 120;
            AccessibleName = "Ad";
        }

        public void Bitir(bool kaydet)
        {
            if (bitti) return;
            bitti = true;
            Action<AdKutusu, bool> h = Bitti;
            if (h != null) h(this, kaydet);
        }

        public void Kaldir(Control odakDonecek)
        {
            bitti = true;
            if (Parent != null) Parent.Controls.Remove(this);
            if (odakDonecek != null && !odakDonecek.IsDisposed && odakDonecek.CanFocus) odakDonecek.Focus();
            Dispose();
        }

        protected override bool IsInputKey(Keys k)
        {
            Keys tus = k & Keys.KeyCode;
            return tus == Keys.Return || tus == Keys.Escape || base.IsInputKey(k);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Escape)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                Bitir(e.KeyCode == Keys.Return);
                return;
            }
            base.OnKeyDown(e);
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Bitir(true);
        }
    }

    internal sealed class DurumHalkasi : Control
    {
        private const int Cap = 118;
        private HalkaDurumu durum = HalkaDurumu.Baglaniyor;
        private bool yazmaAcik;
        private string baslik = "", alt = "", hedef = "", ipucu = "";
        private float oran = 1f;
        private string parlama;
        private Color parlamaRengi;
        private bool parlamaBasari;
        private readonly Timer parlamaSaati = new Timer();
        private readonly Timer donme = new Timer();
        private int aci;
        private int nabiz = -1;
        private bool halkaUstte;

        public event EventHandler Degistirildi;

        public DurumHalkasi()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Tasarim.CARD;
            AccessibleRole = AccessibleRole.PushButton;
            parlamaSaati.Tick += delegate
            {
                parlamaSaati.Stop();
                parlama = null;
                Invalidate();
            };
            donme.Interval = 40;
            donme.Tick += delegate
            {
                aci = (aci + 12) % 360;
                if (nabiz >= 0 && ++nabiz > 15) nabiz = -1;
                if (nabiz < 0 && durum != HalkaDurumu.Baglaniyor) donme.Stop();
                Invalidate(HalkaAlani(14));
            };
        }

        public void Ayarla(HalkaDurumu durum, bool yazmaAcik, string baslik, string alt, string hedef, string ipucu, float oran)
        {
            this.durum = durum;
            this.yazmaAcik = yazmaAcik;
            this.baslik = baslik ?? "";
            this.alt = alt ?? "";
            this.hedef = hedef ?? "";
            this.ipucu = ipucu ?? "";
            this.oran = Math.Max(0f, Math.Min(1f, oran));
            AccessibleName = this.baslik;
            AccessibleDescription = this.alt + " " + this.ipucu;
            if (durum == HalkaDurumu.Baglaniyor) donme.Start();
            Invalidate();
        }

        public void Parla(string metin, Color renk, bool basari, int sureMs)
        {
            parlama = metin;
            parlamaRengi = renk;
            parlamaBasari = basari;
            parlamaSaati.Stop();
            parlamaSaati.Interval = Math.Max(1, sureMs);
            parlamaSaati.Start();
            Invalidate();
        }

        public void Nabiz()
        {
            nabiz = 0;
            donme.Start();
        }

        private Color Renk
        {
            get
            {
                switch (durum)
                {
                    case HalkaDurumu.Hazir: return Tasarim.OK;
                    case HalkaDurumu.Bekle: return Tasarim.WA;
                    case HalkaDurumu.Yok: return Tasarim.ER;
                    case HalkaDurumu.Baglaniyor: return Tasarim.AC;
                    default: return Tasarim.MU;
                }
            }
        }

        private Rectangle HalkaAlani(int pay)
        {
            return new Rectangle((Width - Cap) / 2 - pay, 16 - pay, Cap + pay * 2, Cap + pay * 2);
        }

        private bool HalkadaMi(Point p)
        {
            Rectangle r = HalkaAlani(0);
            float dx = p.X - (r.X + r.Width / 2f), dy = p.Y - (r.Y + r.Height / 2f);
            return dx * dx + dy * dy <= (Cap / 2f) * (Cap / 2f);
        }

        private void Tetikle()
        {
            EventHandler h = Degistirildi;
            if (h != null) h(this, EventArgs.Empty);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            bool u = HalkadaMi(e.Location);
            if (u == halkaUstte) return;
            halkaUstte = u;
            Cursor = u ? Cursors.Hand : Cursors.Default;
            Invalidate(HalkaAlani(14));
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            halkaUstte = false;
            Invalidate(HalkaAlani(14));
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button == MouseButtons.Left && HalkadaMi(e.Location)) Tetikle();
        }

        protected override bool IsInputKey(Keys k)
        {
            Keys tus = k & Keys.KeyCode;
            return tus == Keys.Space || tus == Keys.Return || base.IsInputKey(k);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode != Keys.Space && e.KeyCode != Keys.Return) return;
            e.Handled = true;
            Tetikle();
        }

        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            BackColor = Tasarim.CARD;
            Tasarim.KartZemini(g, this, 14, Tasarim.Kar(Tasarim.KONTRAST, Tasarim.CARD, .08f));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color renk = Renk;
            Rectangle h = HalkaAlani(0);
            RectangleF ic = new RectangleF(h.X + 5, h.Y + 5, h.Width - 10, h.Height - 10);

            if (nabiz >= 0)
            {
                float b = nabiz * 0.8f;
                using (Pen p = new Pen(Tasarim.A(renk, Math.Max(0f, .5f - nabiz / 30f)), 3f))
                    g.DrawEllipse(p, h.X - b, h.Y - b, h.Width + b * 2, h.Height + b * 2);
            }
            using (SolidBrush f = new SolidBrush(Tasarim.Kar(renk, Tasarim.CARD, halkaUstte ? .2f : .12f)))
                g.FillEllipse(f, ic);
            using (Pen iz = new Pen(Tasarim.Kar(renk, Tasarim.CARD, .25f), 8f))
                g.DrawEllipse(iz, ic);
            using (Pen p = new Pen(renk, 8f))
            {
                p.StartCap = LineCap.Round;
                p.EndCap = LineCap.Round;
                if (durum == HalkaDurumu.Baglaniyor) g.DrawArc(p, ic, aci - 90, 90);
                else if (durum == HalkaDurumu.Yok) { if (oran > 0) g.DrawArc(p, ic, -90, 360 * oran); }
                else g.DrawEllipse(p, ic);
            }

            RectangleF sr = new RectangleF(h.X + (h.Width - 44) / 2f, h.Y + (h.Height - 44) / 2f, 44, 44);
            if (durum == HalkaDurumu.Kapali)
            {
                using (SolidBrush f = new SolidBrush(renk))
                {
                    g.FillRectangle(f, sr.X + 11, sr.Y + 8, 8, 28);
                    g.FillRectangle(f, sr.X + 25, sr.Y + 8, 8, 28);
                }
            }
            else
            {
                string simge = durum == HalkaDurumu.Hazir ? "check" : durum == HalkaDurumu.Bekle ? "dev"
                    : durum == HalkaDurumu.Yok ? "warn" : "clock";
                Simge.Ciz(g, simge, sr, renk, 3f, 24f);
            }

            TextFormatFlags orta = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                                   | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;
            int y = h.Bottom + 10;
            TextRenderer.DrawText(g, baslik, Tasarim.Baslik(13f, true), new Rectangle(12, y, Width - 24, 26), Tasarim.TX, orta);
            y += 28;
            if (parlama != null)
            {
                TextRenderer.DrawText(g, (parlamaBasari ? "✓ " : "") + parlama, Tasarim.Metin(9.75f, true),
                    new Rectangle(12, y, Width - 24, 20), parlamaRengi, orta);
            }
            else
            {
                TextRenderer.DrawText(g, alt, Tasarim.Metin(9.5f), new Rectangle(12, y, Width - 24, 20), Tasarim.MU, orta);
            }
            y += 22;
            if (yazmaAcik && (durum == HalkaDurumu.Hazir || durum == HalkaDurumu.Bekle))
            {
                TextRenderer.DrawText(g, "Hedef: " + hedef, Tasarim.Metin(9f), new Rectangle(12, y, Width - 24, 18), Tasarim.TX2, orta);
            }
            TextRenderer.DrawText(g, ipucu, Tasarim.Metin(8.5f), new Rectangle(12, Height - 26, Width - 24, 18),
                Tasarim.Kar(Tasarim.MU, Tasarim.CARD, .8f), orta);
            if (Focused && ShowFocusCues)
                Tasarim.YuvarlakCiz(g, new RectangleF(2.5f, 2.5f, Width - 5f, Height - 5f), 12, Tasarim.ODAK, 1.5f);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                parlamaSaati.Dispose();
                donme.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    internal sealed class BildirimKarti : Control
    {
        private const int Kose = 12;
        private string baslik = "", alt;
        private bool hata, ilerleme;
        private Action eylem;
        private readonly SkButon eylemDugmesi;
        private readonly SkButon kapat;
        private readonly Timer saat = new Timer();

        public BildirimKarti()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            BackColor = Tasarim.CARD;
            AccessibleRole = AccessibleRole.Alert;

            eylemDugmesi = new SkButon();
            eylemDugmesi.Bicim = DugmeBicimi.Ikincil;
            eylemDugmesi.Height = 30;
            eylemDugmesi.TabStop = false;
            eylemDugmesi.Click += delegate
            {
                Action a = eylem;
                Visible = false;
                if (a != null) a();
            };
            Controls.Add(eylemDugmesi);

            kapat = SkButon.Ikon("x", "Kapat");
            kapat.Size = new Size(28, 28);
            kapat.TabStop = false;
            kapat.Click += delegate { Visible = false; };
            Controls.Add(kapat);

            saat.Interval = 6000;
            saat.Tick += delegate { saat.Stop(); Visible = false; };
        }

        public int Yukseklik
        {
            get { return 16 + 22 + (string.IsNullOrEmpty(alt) ? 0 : 20) + (eylemDugmesi.Visible ? 40 : 0) + 14; }
        }

        public void Goster(string baslik, string alt, string yol, bool hata, bool ilerleme)
        {
            if (ilerleme && string.IsNullOrEmpty(baslik)) { saat.Stop(); Visible = false; return; }
            eylem = null;
            if (!string.IsNullOrEmpty(yol))
            {
                eylem = delegate
                {
                    try
                    {
                        if (File.Exists(yol)) Process.Start("explorer.exe", "/select,\"" + yol + "\"");
                        else Process.Start(yol);
                    }
                    catch (Exception) { }
                };
            }
            Kur(baslik, alt, File.Exists(yol ?? "") ? "Klasörde göster" : "Aç", hata, ilerleme);
        }

        public void GosterEylem(string baslik, string alt, string eylemMetni, Action eylem)
        {
            this.eylem = eylem;
            Kur(baslik, alt, eylemMetni, false, false);
        }

        private void Kur(string baslik, string alt, string eylemMetni, bool hata, bool ilerleme)
        {
            this.baslik = baslik ?? "";
            this.alt = alt;
            this.hata = hata;
            this.ilerleme = ilerleme;
            eylemDugmesi.Visible = eylem != null;
            eylemDugmesi.Text = eylemMetni ?? "";
            eylemDugmesi.Sigdir();
            AccessibleName = this.baslik;
            AccessibleDescription = alt;
            Height = Yukseklik;
            Yerlestir();
            saat.Stop();
            if (!ilerleme) saat.Start();
            Visible = true;
            Invalidate();
        }

        private void Yerlestir()
        {
            kapat.Location = new Point(Width - 8 - kapat.Width, 10);
            eylemDugmesi.Location = new Point(52, Height - 14 - eylemDugmesi.Height);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            Yerlestir();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            BackColor = Tasarim.CARD;
            Tasarim.KartZemini(g, this, Kose, Tasarim.KENAR);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color renk = hata ? Tasarim.ER : ilerleme ? Tasarim.PR : Tasarim.OK;
            RectangleF sr = new RectangleF(16, 16, 22, 22);
            using (SolidBrush f = new SolidBrush(Tasarim.Kar(renk, Tasarim.CARD, .16f))) g.FillEllipse(f, sr);
            if (ilerleme)
                using (Pen p = new Pen(renk, 2f)) g.DrawArc(p, sr.X + 4, sr.Y + 4, sr.Width - 8, sr.Height - 8, -90, 270);
            else
                Simge.Ciz(g, hata ? "warn" : "check", new RectangleF(sr.X + 4, sr.Y + 4, 14, 14), renk, 2f, 24f);
            TextFormatFlags tek = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                                  | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            int metinG = Width - 52 - 44;
            TextRenderer.DrawText(g, baslik, Tasarim.Metin(10f, true), new Rectangle(52, 16, metinG, 22), Tasarim.TX, tek);
            if (!string.IsNullOrEmpty(alt))
                TextRenderer.DrawText(g, alt, Tasarim.Metin(9f), new Rectangle(52, 38, metinG, 20), Tasarim.MU, tek);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) saat.Dispose();
            base.Dispose(disposing);
        }
    }

    internal sealed class GelenBelgeBildirimi : Form
    {
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_EX_TOPMOST = 0x00000008;
        private const int En = 360, Boy = 112, Ara = 10;

        private static readonly List<GelenBelgeBildirimi> acik = new List<GelenBelgeBildirimi>();

        public static int SureMs = 8000;

        private readonly string baslik, ozet;
        private string durum;
        private bool durumSon;
        private readonly Timer sayac = new Timer();

        public static GelenBelgeBildirimi Goster(string ozet, bool yazdirildi, Action ac, Action yazdir, int sureMs, bool klasorden = false)
        {
            int sure = sureMs < 0 ? SureMs : sureMs;
            GelenBelgeBildirimi b = new GelenBelgeBildirimi(ozet, yazdirildi, ac, yazdir, sure, klasorden);
            acik.Add(b);
            Diz();
            b.Show();
            if (sure > 0) b.sayac.Start();
            return b;
        }

        public static int UstKenar()
        {
            int ust = -1;
            foreach (GelenBelgeBildirimi b in acik)
                if (!b.IsDisposed && (ust < 0 || b.Top < ust)) ust = b.Top;
            return ust;
        }

        private static void Diz()
        {
            Rectangle sinir = Screen.PrimaryScreen.WorkingArea;
            int y = sinir.Bottom - 12;
            for (int i = 0; i < acik.Count; i++)
            {
                y -= acik[i].Height;
                acik[i].Location = new Point(sinir.Right - En - 12, y);
                y -= Ara;
            }
        }

        private GelenBelgeBildirimi(string ozet, bool yazdirildi, Action ac, Action yazdir, int sureMs, bool klasorden)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Tasarim.CARD;
            DoubleBuffered = true;
            Size = new Size(En, Boy);
            baslik = klasorden ? "Klasörden belge geldi" : "Telefondan belge geldi";
            this.ozet = ozet ?? "";
            durum = yazdirildi ? "Yazıcıya gönderildi." : null;
            AccessibleName = baslik;
            AccessibleDescription = this.ozet;

            SkButon kapat = SkButon.Ikon("x", "Kapat");
            kapat.Size = new Size(28, 28);
            kapat.Location = new Point(En - 36, 8);
            kapat.Click += delegate { Kapat(); };
            Controls.Add(kapat);

            int x = 54;
            SkButon bAc = Dugme("Aç", DugmeBicimi.Birincil, x);
            bAc.Click += delegate { Kapat(); if (ac != null) ac(); };
            x = bAc.Right + 8;
            if (yazdir != null && !yazdirildi)
            {
                SkButon bYaz = Dugme("Yazdır", DugmeBicimi.Ikincil, x);
                bYaz.SimgeAdi = "yazici";
                bYaz.Sigdir();
                bYaz.Click += delegate { Kapat(); yazdir(); };
            }

            sayac.Interval = Math.Max(1000, sureMs);
            sayac.Tick += delegate { Kapat(); };
            EventHandler dur = delegate { sayac.Stop(); };
            EventHandler surdur = delegate
            {
                if (sureMs > 0 && !IsDisposed && !ClientRectangle.Contains(PointToClient(Cursor.Position)))
                {
                    sayac.Stop();
                    sayac.Start();
                }
            };
            MouseEnter += dur;
            MouseLeave += surdur;
            foreach (Control c in Controls)
            {
                c.MouseEnter += dur;
                c.MouseLeave += surdur;
            }
            FormClosed += delegate
            {
                sayac.Dispose();
                acik.Remove(this);
                Diz();
            };
        }

        private SkButon Dugme(string metin, DugmeBicimi bicim, int x)
        {
            SkButon b = new SkButon();
            b.Text = metin;
            b.Bicim = bicim;
            b.Font = Tasarim.Metin(9f, true);
            b.Height = 28;
            b.Sigdir();
            b.Width = Math.Max(b.Width, 72);
            b.Location = new Point(x, Boy - 14 - 28);
            Controls.Add(b);
            return b;
        }

        public bool DurumYaz(string durum, bool son)
        {
            if (IsDisposed || Disposing) return false;
            if (InvokeRequired)
            {
                try { BeginInvoke((Action)delegate { DurumYaz(durum, son); }); }
                catch (Exception) { return false; }
                return true;
            }
            this.durum = durum;
            durumSon = son;
            Invalidate();
            return true;
        }

        public void Kapat()
        {
            try { sayac.Stop(); } catch (Exception) { }
            try { Close(); } catch (Exception) { }
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams p = base.CreateParams;
                p.ExStyle |= WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST;
                return p;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen p = new Pen(Tasarim.KENAR)) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
            using (SolidBrush f = new SolidBrush(Tasarim.PR)) g.FillRectangle(f, 0, 0, 4, Height);
            RectangleF sr = new RectangleF(16, 16, 26, 26);
            using (SolidBrush f = new SolidBrush(Tasarim.Kar(Tasarim.PR, Tasarim.CARD, .16f))) g.FillEllipse(f, sr);
            Simge.Ciz(g, "doc", new RectangleF(sr.X + 5, sr.Y + 5, 16, 16), Tasarim.PR, 1.8f, 24f);
            TextFormatFlags tek = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                                  | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            TextRenderer.DrawText(g, baslik, Tasarim.Metin(9.75f, true), new Rectangle(54, 12, Width - 98, 20), Tasarim.TX, tek);
            TextRenderer.DrawText(g, ozet, Tasarim.Metin(9f), new Rectangle(54, 32, Width - 70, 18), Tasarim.TX2, tek);
            if (!string.IsNullOrEmpty(durum))
                TextRenderer.DrawText(g, durum, Tasarim.Metin(8.5f), new Rectangle(54, 51, Width - 70, 16),
                    durumSon ? Tasarim.OK : Tasarim.MU, tek);
        }
    }

    internal sealed class YuzenSerit : Control
    {
        private const int Boy = 44, Pay = 7;
        private readonly ToolTip ipucu = new ToolTip();
        private readonly List<Control> sira = new List<Control>();
        private readonly List<int> ayraclar = new List<int>();
        private string yazi = "";

        public YuzenSerit()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            BackColor = Tasarim.CARD;
            Height = Boy;
            Width = Pay * 2;
        }

        public string Yazi
        {
            get { return yazi; }
            set
            {
                yazi = value ?? "";
                Yerlestir();
                Invalidate();
            }
        }

        public void Dugme(string metin, string ipucu, bool birincil, Action tik)
        {
            SkButon b = new SkButon();
            b.Text = metin;
            b.Bicim = birincil ? DugmeBicimi.Birincil : DugmeBicimi.Ikincil;
            b.Font = Tasarim.Metin(9.25f, true);
            b.Height = 30;
            b.Yaricap = 7f;
            b.TabStop = false;
            b.Sigdir();
            Ekle(b, ipucu, tik);
        }

        public void SimgeDugmesi(string simge, string ipucu, Action tik)
        {
            SkButon b = new SkButon();
            b.Bicim = DugmeBicimi.Serit;
            b.SimgeAdi = simge;
            b.Size = new Size(30, 30);
            b.Yaricap = 7f;
            b.TabStop = false;
            b.AccessibleName = ipucu;
            Ekle(b, ipucu, tik);
        }

        public void Ayrac()
        {
            sira.Add(null);
            Yerlestir();
        }

        private void Ekle(SkButon b, string ip, Action tik)
        {
            if (!string.IsNullOrEmpty(ip)) ipucu.SetToolTip(b, ip);
            if (tik != null) b.Click += delegate { tik(); };
            sira.Add(b);
            Controls.Add(b);
            Yerlestir();
        }

        private int YaziGenisligi
        {
            get { return yazi.Length > 0 ? Tasarim.Olc(yazi, Tasarim.Metin(9f)) + 14 : 0; }
        }

        private void Yerlestir()
        {
            int x = Pay + YaziGenisligi;
            ayraclar.Clear();
            foreach (Control c in sira)
            {
                if (c == null)
                {
                    ayraclar.Add(x + 2);
                    x += 9;
                    continue;
                }
                c.Location = new Point(x, (Boy - c.Height) / 2);
                x += c.Width + 4;
            }
            Size = new Size(x - 4 + Pay, Boy);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            BackColor = Tasarim.CARD;
            Tasarim.KartZemini(g, this, 10, Tasarim.KENAR);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (yazi.Length > 0)
                TextRenderer.DrawText(g, yazi, Tasarim.Metin(9f), new Rectangle(Pay + 4, 0, YaziGenisligi - 8, Height), Tasarim.TX2,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            using (Pen p = new Pen(Tasarim.CIZGI))
                foreach (int x in ayraclar)
                    g.DrawLine(p, x, 10, x, Height - 10);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) ipucu.Dispose();
            base.Dispose(disposing);
        }
    }

    internal sealed class KartAkis : FlowLayoutPanel
    {
        public KartAkis()
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Tasarim.KartZemini(e.Graphics, this, 12, Tasarim.Kar(Tasarim.KONTRAST, BackColor, .08f));
        }
    }

    internal sealed class YuvarlakPanel : Panel
    {
        public YuvarlakPanel()
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Tasarim.ArkaRenk(Parent));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Tasarim.YuvarlakDoldur(g, new RectangleF(0, 0, Width, Height), 10, BackColor);
        }
    }

    internal sealed class UyariKutu : Control
    {
        private const TextFormatFlags Bicim = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl;

        public UyariKutu(string metin, int genislik)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            Text = metin ?? "";
            AccessibleRole = AccessibleRole.StaticText;
            AccessibleName = Text;
            int yuk = TextRenderer.MeasureText(Text, Tasarim.Metin(9f), new Size(genislik - 50, 0), Bicim).Height;
            Size = new Size(genislik, Math.Max(40, yuk + 22));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Color arka = Tasarim.ArkaRenk(Parent ?? this);
            g.Clear(arka);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            Tasarim.YuvarlakDoldur(g, r, 10, Tasarim.Kar(Tasarim.WA, arka, .14f));
            Tasarim.YuvarlakCiz(g, r, 10, Tasarim.Kar(Tasarim.WA, arka, .4f), 1f);
            Simge.Ciz(g, "warn", new RectangleF(14, 11, 18, 18), Tasarim.WA, 1.8f, 24f);
            Color yazi = Tasarim.Acik ? Tasarim.Kar(Tasarim.WA, Color.Black, .55f) : Tasarim.Kar(Tasarim.WA, Color.White, .6f);
            TextRenderer.DrawText(g, Text, Tasarim.Metin(9f), new Rectangle(40, 11, Width - 50, Height - 20), yazi, Bicim);
        }
    }

    internal sealed class Yuvarlakcik : Control
    {
        private readonly Color renk;
        private readonly string simge;

        public Yuvarlakcik(Color renk, string simge, int boy)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            this.renk = renk;
            this.simge = simge ?? "";
            Size = new Size(boy, boy);
            AccessibleRole = AccessibleRole.Graphic;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Color arka = Tasarim.ArkaRenk(Parent ?? this);
            g.Clear(arka);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush f = new SolidBrush(Tasarim.Kar(renk, arka, .16f)))
                g.FillEllipse(f, 0.5f, 0.5f, Width - 2f, Height - 2f);
            using (Pen p = new Pen(Tasarim.Kar(renk, arka, .5f), 1.5f))
                g.DrawEllipse(p, 1f, 1f, Width - 3f, Height - 3f);
            TextRenderer.DrawText(g, simge, Tasarim.Baslik(Width / 3f, true), new Rectangle(0, 0, Width, Height), renk,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix
                | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }
    }
}
