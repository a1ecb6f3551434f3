// Stands in for Windows.Storage.Streams (WinRT): a memory stream with DataWriter/DataReader, and IBuffer.
using System;
using System.IO;
using Windows.Foundation;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
    }

    public interface IInputStream : IDisposable
    {
    }

    internal sealed class Tampon : IBuffer
    {
        public readonly byte[] Veri;

        public Tampon(byte[] veri)
        {
            Veri = veri;
        }
    }

    public sealed class InMemoryRandomAccessStream : IDisposable
    {
        internal readonly MemoryStream Akis = new MemoryStream();

        public ulong Size
        {
            get { return (ulong)Akis.Length; }
        }

        public void Seek(ulong position)
        {
            Akis.Position = (long)position;
        }

        public IInputStream GetInputStreamAt(ulong position)
        {
            return new Giris(Akis, (long)position);
        }

        public void Dispose()
        {
            Akis.Dispose();
        }

        internal sealed class Giris : IInputStream
        {
            public readonly MemoryStream Akis;
            public long Konum;

            public Giris(MemoryStream akis, long konum)
            {
                Akis = akis;
                Konum = konum;
            }

            public void Dispose()
            {
            }
        }
    }

    public sealed class DataWriter : IDisposable
    {
        private InMemoryRandomAccessStream akis;
        private readonly MemoryStream bekleyen = new MemoryStream();

        public DataWriter(InMemoryRandomAccessStream outputStream)
        {
            akis = outputStream;
        }

        public void WriteBytes(byte[] value)
        {
            bekleyen.Write(value, 0, value.Length);
        }

        public IAsyncOperation<uint> StoreAsync()
        {
            return Islem.Calistir(delegate
            {
                uint n = (uint)bekleyen.Length;
                bekleyen.WriteTo(akis.Akis);
                bekleyen.SetLength(0);
                return n;
            });
        }

        public IAsyncOperation<bool> FlushAsync()
        {
            return Islem.Calistir(delegate { return true; });
        }

        public InMemoryRandomAccessStream DetachStream()
        {
            InMemoryRandomAccessStream a = akis;
            akis = null;
            return a;
        }

        public void Dispose()
        {
            if (akis != null) akis.Dispose();
            akis = null;
        }
    }

    public sealed class DataReader : IDisposable
    {
        private IInputStream akis;
        private readonly MemoryStream yuklu = new MemoryStream();

        public DataReader(IInputStream inputStream)
        {
            akis = inputStream;
        }

        public IAsyncOperation<uint> LoadAsync(uint count)
        {
            return Islem.Calistir(delegate
            {
                var g = (InMemoryRandomAccessStream.Giris)akis;
                byte[] parca = new byte[count];
                g.Akis.Position = g.Konum;
                int n = g.Akis.Read(parca, 0, parca.Length);
                g.Konum += n;
                long konum = yuklu.Position;
                yuklu.Seek(0, SeekOrigin.End);
                yuklu.Write(parca, 0, n);
                yuklu.Position = konum;
                return (uint)n;
            });
        }

        public void ReadBytes(byte[] value)
        {
            if (yuklu.Length - yuklu.Position < value.Length) throw new InvalidOperationException("Yüklenmemiş veri okunamaz.");
            yuklu.Read(value, 0, value.Length);
        }

        public void Dispose()
        {
            if (akis != null) akis.Dispose();
            akis = null;
        }
    }
}
