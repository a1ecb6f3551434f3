// Stands in for Windows.Graphics.Imaging (WinRT): a BGRA8 bitmap in memory and the PNG encoder id.
using System;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat
    {
        Bgra8 = 87
    }

    public enum BitmapAlphaMode
    {
        Premultiplied = 0
    }

    public sealed class BitmapEncoder
    {
        private BitmapEncoder()
        {
        }

        public static Guid PngEncoderId
        {
            get { return new Guid("27949969-876a-41d7-9447-568f6a35a4dc"); }
        }
    }

    public sealed class SoftwareBitmap : IDisposable
    {
        internal readonly byte[] Pikseller;

        private SoftwareBitmap(byte[] pikseller, int width, int height)
        {
            Pikseller = pikseller;
            PixelWidth = width;
            PixelHeight = height;
        }

        public int PixelWidth { get; }
        public int PixelHeight { get; }

        public static SoftwareBitmap CreateCopyFromBuffer(IBuffer source, BitmapPixelFormat format, int width, int height, BitmapAlphaMode alpha)
        {
            if (format != BitmapPixelFormat.Bgra8) throw new NotSupportedException("Yalnız Bgra8 destekleniyor.");
            byte[] veri = ((Tampon)source).Veri;
            if (veri.Length < width * height * 4) throw new ArgumentException("Tampon küçük.", "source");
            return new SoftwareBitmap((byte[])veri.Clone(), width, height);
        }

        public void Dispose()
        {
        }
    }
}
