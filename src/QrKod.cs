using System;
using System.Drawing;
using QRCoder;

namespace SeldeTor
{
    internal static class QrKod
    {
        public static Image Resim(string metin, int boyut)
        {
            if (string.IsNullOrEmpty(metin)) return null;
            using (QRCodeGenerator uretici = new QRCodeGenerator())
            using (QRCodeData veri = uretici.CreateQrCode(metin, QRCodeGenerator.ECCLevel.M))
            using (QRCode kod = new QRCode(veri))
            {
                int modul = Math.Max(1, boyut / veri.ModuleMatrix.Count);
                return kod.GetGraphic(modul, Color.Black, Color.White, true);
            }
        }
    }
}
