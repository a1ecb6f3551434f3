/*
 * Plain holder for one page's OCR words plus float and integer measurements, with no logic of its
 * own.
 */
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;

namespace SeldeTor
{
    internal sealed class SayfaOkumasi
    {
        /// <summary>
        /// Readonly fixes only the reference, so the list itself can still be filled.
        /// </summary>
        public readonly List<OcrKelimesi> Kelimeler = new List<OcrKelimesi>();
        public float KelimeBoyu;
        public float Sol;
        public float Sag;
        public int Genislik;
        public int Yukseklik;
    }
}
