/*
 * Holds two shared TextFormatFlags sets for single-line, unpadded text without prefix handling:
 * one centred both ways, and one vertically centred that ends with an ellipsis when cut.
 */
using System.Windows.Forms;

namespace SeldeTor
{
    internal static class AlanSecYazi
    {
        public const TextFormatFlags Orta = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
        public const TextFormatFlags Sol = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
    }
}
