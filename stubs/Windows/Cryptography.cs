// Stands in for Windows.Security.Cryptography.CryptographicBuffer (WinRT): bytes into an IBuffer.
using Windows.Storage.Streams;

namespace Windows.Security.Cryptography
{
    public static class CryptographicBuffer
    {
        public static IBuffer CreateFromByteArray(byte[] value)
        {
            return new Tampon((byte[])value.Clone());
        }
    }
}
