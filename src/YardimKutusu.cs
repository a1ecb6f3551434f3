using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SeldeTor
{
    internal sealed class YardimKutusu : Control
    {
        private const int Genislik = 300, KapaliW = 86, KapaliH = 28, Ic = 12;

        private static readonly Dictionary<string, string[]> Yazilar = new Dictionary<string, string[]>
        {
            { "sayfa", new[] { "Sayfa",
                "K kimlik çerçevesi · S serbest kırp · E köşeden düzelt · F serbest seç",
                "Enter ya da Ctrl+P yazdır · Ctrl+Z geri al · Delete sil" } },
            { "kirpma", new[] { "Kırpma",
                "Nesnenin üstüne gelin ve tıklayın; bir bölüm için sürükleyip çizin.",
                "K, S, E, F aracı değiştirir · Esc kapat" } },
            { "secim", new[] { "Serbest seç",
                "Sürükleyip dikdörtgen çizin; köşeleri tek tek çekin. Hiçbir şey kendiliğinden oturmaz.",
                "K, S, E, F aracı değiştirir · Esc kapat" } },
            { "yerinde", new[] { "Yerinde kırpma",
                "Çerçeveyi sürükleyip taşıyın; oklar kaydırır (Shift ile daha çok).",
                "Enter uygula · Esc vazgeç · K, S, E, F aracı değiştirir" } }
        };

        private static bool acik = true;
        private string[] yazi;

        public event EventHandler BoyDegisti;

        public YardimKutusu()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.HelpBalloon;
            Visible = false;
        }

        public void Goster(string anahtar)
        {
            string[] y;
            yazi = anahtar != null && Yazilar.TryGetValue(anahtar, out y) ? y : null;
            Visible = yazi != null;
            Boyutla();
        }

        private void Boyutla()
        {
            Size boy = new Size(KapaliW, KapaliH);
            if (yazi != null && acik)
            {
                int h = Ic + 22;
                for (int i = 1; i < yazi.Length; i++) h += Olc(yazi[i]) + 4;
                boy = new Size(Genislik, h + Ic - 4);
            }
            AccessibleName = yazi == null ? "Yardım" : "Yardım: " + yazi[0];
            AccessibleDescription = yazi == null ? null : string.Join(" ", yazi, 1, yazi.Length - 1);
            if (Size != boy) Size = boy;
            Invalidate();
        }

        private static int Olc(string metin)
        {
            return TextRenderer.MeasureText(metin, Tasarim.Metin(9f, false), new Size(Genislik - 2 * Ic, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            EventHandler olay = BoyDegisti;
            if (olay != null) olay(this, EventArgs.Empty);
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            acik = !acik;
            Boyutla();
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            using (Bitmap zemin = new Bitmap(Width, Height))
            {
                using (Graphics g = Graphics.FromImage(zemin)) base.OnPaintBackground(new PaintEventArgs(g, ClientRectangle));
                e.Graphics.DrawImageUnscaled(zemin, 0, 0);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF kutu = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            Tasarim.YuvarlakDoldur(g, kutu, acik ? 10f : KapaliH / 2f, Tasarim.A(Tasarim.CARD, 0.94f));
            Tasarim.YuvarlakCiz(g, kutu, acik ? 10f : KapaliH / 2f, Tasarim.KENAR, 1f);
            if (yazi == null || !acik)
            {
                TextRenderer.DrawText(g, "? Yardım", Tasarim.Metin(9f, true), ClientRectangle, Tasarim.TX2,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }
            int y = Ic - 2;
            TextRenderer.DrawText(g, yazi[0], Tasarim.Metin(9.5f, true), new Rectangle(Ic, y, Width - 2 * Ic - 16, 20), Tasarim.TX,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(g, "–", Tasarim.Metin(9.5f, true), new Rectangle(Width - Ic - 14, y, 14, 20), Tasarim.MU,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter);
            y += 24;
            for (int i = 1; i < yazi.Length; i++)
            {
                int h = Olc(yazi[i]);
                TextRenderer.DrawText(g, yazi[i], Tasarim.Metin(9f, false), new Rectangle(Ic, y, Width - 2 * Ic, h),
                    i == 1 ? Tasarim.TX2 : Tasarim.MU, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                y += h + 4;
            }
        }
    }
}
