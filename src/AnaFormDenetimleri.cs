/*
 * Provides small WinForms pieces for the main form: a ring that shows a remaining count as a
 * sweeping arc with the number in its centre, a borderless corner notice that appears without
 * taking focus and closes itself on a timer, a dark menu colour table, a link label clickable
 * across its whole text, and a trackbar that passes wheel scrolling to its scrolling container.
 * Halka keeps a denominator separate from the count, so the arc shrinks as Ayarla reports less
 * time. Bildirim must be shown through Goster for its timer to start, and hovering pauses that
 * timer. TusCevirme only holds four public fields.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SeldeTor
{
    // === Kalan süreyi halka ve ortasındaki sayıyla gösterir ===
    public sealed class Halka : Control
    {
        /// <summary>
        /// Current count, drawn as the centre number and as the numerator of the arc fraction.
        /// </summary>
        private int sn = 60;
        /// <summary>
        /// Denominator of the arc fraction; Ayarla only changes it when the total grows or the
        /// count rises.
        /// </summary>
        private int enCok = 60;
        public Color Ileri = Color.Cyan;
        public Color Geri = Color.Gray;
        public Color Yazi = Color.White;

        public Halka()
        {
            DoubleBuffered = true;
            BackColor = Tasarim.BG;
        }

        /// <summary>
        /// A non-positive total falls back to 60, and a count above the total raises it. The scale
        /// resets when t exceeds enCok or the count goes up, which marks a new countdown. Example:
        /// enCok 60 and sn 10, then Ayarla(5, 20): t=20, neither test passes, so enCok stays 60 and
        /// the arc shows 5/60. From sn 5, Ayarla(10, 20) instead sets enCok to 20.
        /// </summary>
        public void Ayarla(int kalan, int toplam)
        {
            int t = toplam > 0 ? toplam : 60;
            if (kalan > t)
                t = kalan;
            if (t > enCok || kalan > sn)
                enCok = t;
            sn = kalan;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            int pay = 6;
            // A 6 px inset keeps the 5 px pens inside the control bounds.
            Rectangle ic = new Rectangle(pay, pay, Width - 2 * pay, Height - 2 * pay);

            using (Pen arka = new Pen(Geri, 5))
            {
                g.DrawEllipse(arka, ic);
            }

            // The fraction is clamped to 0..1 so a count above the scale never overdraws the
            // circle. Example: sn 15, enCok 60 gives 0.25, a 90 degree arc.
            float oran = enCok > 0 ? (float)sn / enCok : 0;
            if (oran < 0) oran = 0;
            if (oran > 1) oran = 1;

            using (Pen ileri = new Pen(Ileri, 5))
            {
                ileri.StartCap = LineCap.Round;
                ileri.EndCap = LineCap.Round;
                // The arc starts at -90, the top of the circle, and sweeps clockwise by the
                // fraction of 360 degrees.
                g.DrawArc(ileri, ic, -90, 360 * oran);
            }

            using (SolidBrush firca = new SolidBrush(Yazi))
            using (StringFormat bicim = new StringFormat())
            using (Font yazit = (Font)AnaForm.Yazi(13, true).Clone())
            {
                bicim.Alignment = StringAlignment.Center;
                bicim.LineAlignment = StringAlignment.Center;
                g.DrawString(sn.ToString(), yazit, firca, new RectangleF(0, 0, Width, Height), bicim);
            }
        }
    }

    // === Köşede açılan, etkileşimi çalmayan uygulama içi bildirim ===
    public sealed class Bildirim : Form
    {
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_EX_TOPMOST = 0x00000008;

        private readonly Timer sayac;

        public Bildirim(string baslik, string ayrinti, Color renk, Color arka, Color yazi, Color mu)
            : this(baslik, ayrinti, renk, arka, yazi, mu, 2800) { }

        // sureMs: bildirimin görünür kalma süresi (en az 1 sn).
        public Bildirim(string baslik, string ayrinti, Color renk, Color arka, Color yazi, Color mu, int sureMs)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = arka;

            // The width is 50 plus the wider of the two measured texts, then clamped to 300..460.
            // Example: texts 200 and 180 px wide give 250, which is raised to 300.
            int gen = 50 + Math.Max(TextRenderer.MeasureText(baslik ?? "", AnaForm.Yazi(9.5f, true)).Width, TextRenderer.MeasureText(ayrinti ?? "", AnaForm.Yazi(8.5f, false)).Width);
            Size = new Size(Math.Min(460, Math.Max(300, gen)), 78);

            Rectangle sinir = Screen.PrimaryScreen.WorkingArea;
            // Places the box in the bottom-right of the primary screen's working area with a 12 px
            // margin.
            Location = new Point(sinir.Right - Width - 12, sinir.Bottom - Height - 12);

            Panel serit = new Panel();
            serit.BackColor = renk;
            serit.Dock = DockStyle.Left;
            serit.Width = 4;
            Controls.Add(serit);

            Panel nokta = new Panel();
            nokta.BackColor = renk;
            nokta.Size = new Size(10, 10);
            nokta.Location = new Point(16, 16);
            Controls.Add(nokta);

            Label ust = new Label();
            ust.AutoSize = false;
            ust.Text = baslik;
            ust.ForeColor = yazi;
            ust.Font = AnaForm.Yazi(9.5f, true);
            ust.Location = new Point(36, 12);
            ust.Size = new Size(Width - 50, 20);
            ust.AutoEllipsis = true;
            Controls.Add(ust);

            Label alt = new Label();
            alt.AutoSize = false;
            alt.Text = ayrinti;
            alt.ForeColor = mu;
            alt.Font = AnaForm.Yazi(8.5f, false);
            alt.Location = new Point(36, 34);
            alt.Size = new Size(Width - 48, 34);
            alt.AutoEllipsis = true;
            Controls.Add(alt);

            Panel altcizgi = new Panel();
            altcizgi.BackColor = renk;
            altcizgi.Dock = DockStyle.Bottom;
            altcizgi.Height = 2;
            Controls.Add(altcizgi);

            sayac = new Timer();
            // The first tick closes the form, so the interval is the display time, with a floor of
            // one second.
            sayac.Interval = Math.Max(1000, sureMs);
            sayac.Tick += delegate { Kapat(); };

            // Fare kutunun ya da alt denetimlerinden birinin üzerindeyken sayaç durur;
            // fare kutudan çıkınca sayaç baştan başlar.
            EventHandler goster = delegate
            {
                try { sayac.Stop(); } catch { }
            };
            EventHandler gizle = delegate
            {
                try
                {
                    // Leaving one child often means entering the form or another child. The timer
                    // restarts only when the cursor is truly outside the client area, and Stop
                    // before Start makes the full interval run again.
                    if (!ClientRectangle.Contains(PointToClient(Cursor.Position)))
                    {
                        sayac.Stop();
                        sayac.Start();
                    }
                }
                catch { }
            };
            MouseEnter += goster;
            MouseLeave += gizle;
            // Covers only the direct children added above.
            foreach (Control c in Controls)
            {
                c.MouseEnter += goster;
                c.MouseLeave += gizle;
            }
        }

        public void Goster()
        {
            Show();
            sayac.Start();
        }

        public void Kapat()
        {
            try { sayac.Stop(); } catch { }
            try { Close(); } catch { }
        }

        /// <summary>
        /// Together with WS_EX_NOACTIVATE, this keeps keyboard focus in whatever window was active
        /// when the notice appears.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams p = base.CreateParams;
                p.ExStyle |= WS_EX_NOACTIVATE;
                // A tool window stays off the taskbar and out of Alt+Tab, and the topmost style
                // keeps it above normal windows.
                p.ExStyle |= WS_EX_TOOLWINDOW;
                p.ExStyle |= WS_EX_TOPMOST;
                return p;
            }
        }
    }

    /// <summary>
    /// Dark colours for ToolStrip drop-downs: one background for the menu and image margin, one for
    /// the selected item, one for borders and separators.
    /// </summary>
    internal sealed class KoyuMenuRenkleri : ProfessionalColorTable
    {
        private readonly Color arka;
        private readonly Color secili;
        private readonly Color cizgi;

        public KoyuMenuRenkleri(Color arka, Color secili, Color cizgi)
        {
            this.arka = arka;
            this.secili = secili;
            this.cizgi = cizgi;
        }

        public override Color ToolStripDropDownBackground { get { return arka; } }
        public override Color ImageMarginGradientBegin { get { return arka; } }
        public override Color ImageMarginGradientMiddle { get { return arka; } }
        public override Color ImageMarginGradientEnd { get { return arka; } }
        public override Color MenuBorder { get { return cizgi; } }
        // Seçili öğenin arkası ve çerçevesi aynı renkte çizilir.
        public override Color MenuItemBorder { get { return secili; } }
        public override Color MenuItemSelected { get { return secili; } }
        public override Color MenuItemSelectedGradientBegin { get { return secili; } }
        public override Color MenuItemSelectedGradientEnd { get { return secili; } }
        public override Color SeparatorDark { get { return cizgi; } }
        public override Color SeparatorLight { get { return cizgi; } }
    }

    public sealed class LinkButton : LinkLabel
    {
        public LinkButton()
        {
            // Üzerine gelince altı çizilir; metnin tamamı tıklanır.
            LinkBehavior = LinkBehavior.HoverUnderline;
            // Normal, pressed and visited states all use one colour, so the link never changes
            // colour after a click.
            LinkColor = AnaForm.LinkRengi;
            ActiveLinkColor = AnaForm.LinkRengi;
            VisitedLinkColor = AnaForm.LinkRengi;
            Links.Add(0, int.MaxValue);
        }
    }

    // Tekerlek kaydırıcının değerini değiştirmez; bunun yerine otomatik kaydırmalı
    // üst kap kaydırılır.
    internal sealed class TekerleksizKaydirici : TrackBar
    {
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // The base handler is never called, so the value cannot change; marking the event
            // handled stops it from being passed on.
            HandledMouseEventArgs hb = e as HandledMouseEventArgs;
            if (hb != null)
                hb.Handled = true;

            // Otomatik kaydırmalı ilk üst kap bulunur.
            Control ust = Parent;
            // Walks up the parent chain until it finds a ScrollableControl with AutoScroll on;
            // with none, the wheel does nothing.
            while (ust != null && !(ust is ScrollableControl && ((ScrollableControl)ust).AutoScroll))
                ust = ust.Parent;

            if (ust == null)
                return;

            ScrollableControl kap = (ScrollableControl)ust;
            // One notch (Delta 120) at 3 scroll lines gives 48 px. Wheel-up gives a positive step,
            // which moves the view up.
            int adim = e.Delta * Math.Max(1, SystemInformation.MouseWheelScrollLines) * 16 / 120;
            // AutoScrollPosition reads back negative offsets but is set with positive ones, hence
            // the negations; Math.Max stops the scroll at the top.
            kap.AutoScrollPosition = new Point(-kap.AutoScrollPosition.X, Math.Max(0, -kap.AutoScrollPosition.Y - adim));
        }
    }

    /// <summary>
    /// Has no logic of its own; it only holds its four public fields.
    /// </summary>
    public sealed class TusCevirme
    {
        public string PencereIcerir;
        public string Kaynak;
        public string Hedef;
        public bool Acik;
    }
}
