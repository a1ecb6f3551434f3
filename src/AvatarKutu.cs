/*
 * Draws a fixed-size square control that shows one text, normally a single letter, centred on a
 * filled and outlined circle. The constructor sets the size, styles and accessibility once, and
 * OnPaint repaints the whole surface from those values every time.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SeldeTor
{
    // Liste satırı avatarı: illüstrasyon yok, daire içinde kişinin adının baş harfi.
    internal sealed class AvatarKutu : Control
    {
        private readonly string harf;

        public AvatarKutu(string harf, int boy)
        {
            // Double buffering with all painting done in WM_PAINT avoids flicker, and ResizeRedraw
            // repaints the control whenever its size changes.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Turning off Selectable and TabStop means keyboard focus never stops on the avatar.
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            // A null text is drawn as a question mark, and an empty one leaves the circle bare.
            this.harf = harf ?? "?";
            Size = new Size(boy, boy);
            Margin = new Padding(0);
            // Ad ve baş harf satırın kendi metninden okunuyor; avatar ayrıca söylemesin.
            AccessibleRole = AccessibleRole.Graphic;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clearing first fills the corners outside the circle with the colour from
            // Tasarim.ArkaRenk.
            g.Clear(Tasarim.ArkaRenk(this));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The fill and the ring are inset by a pixel because an ellipse exactly Width by
            // Height would lose its right and bottom edge.
            using (SolidBrush zemin = new SolidBrush(Color.FromArgb(42, 37, 88)))
                g.FillEllipse(zemin, 0, 0, Width - 1, Height - 1);
            using (Pen halka = new Pen(Tasarim.Kar(Tasarim.PR, Color.FromArgb(42, 37, 88), 0.55f), 1f))
                g.DrawEllipse(halka, 0.5f, 0.5f, Width - 2f, Height - 2f);
            // The font size switches at 30 pixels wide: a 32-pixel avatar gets 10pt and a 24-pixel
            // one gets 7.5pt; NoPrefix draws an ampersand literally.
            TextRenderer.DrawText(g, harf, Tasarim.Baslik(Width > 30 ? 10f : 7.5f, true),
                new Rectangle(0, 0, Width, Height), Color.FromArgb(214, 208, 255),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }
}
