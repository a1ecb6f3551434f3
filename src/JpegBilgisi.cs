/*
 * Plain data holders with no behaviour of their own: one carries an image's bytes, size and flags
 * plus a list of layer pieces, and each piece can link back to its own image record.
 */
using System.Collections.Generic;
using System.IO.Compression;

namespace SeldeTor {
    // Görsel verisi ve ölçüleri.
    internal sealed class JpegBilgisi
    {
        public int Genislik;
        public int Yukseklik;
        public int Bilesen;
        public GorselBicimi Bicim;
        public byte[] Veri;
        public int VeriBasi;
        public int VeriBoyu;
        public bool SiyahBir;
        public bool BitTers;
        public List<KatmanParcasi> Parcalar;
        /// <summary>
        /// Starts at 8 for every new instance.
        /// </summary>
        public int Bit = 8;
    }

    // Bir katmanın tek bir parçası: tür, konum, boyut ve veri.
    internal sealed class KatmanParcasi
    {
        public byte Tur;
        public int X;
        public int Y;
        public int G;
        public int Yk;
        public byte[] Veri;
        public JpegBilgisi Bilgi;
    }
}
