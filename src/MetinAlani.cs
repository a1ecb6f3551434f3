/*
 * Plain mutable record for one rectangular region: an id, bounds, an order number, a kind string
 * defaulting to "metin", OCR paragraphs, PNG bytes and table rows, with no behavior of its own.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;

namespace SeldeTor
{
    internal sealed class MetinAlani
    {
        public string Id = "";
        public RectangleF Kutu;
        public int Sira;
        public string Tur = "metin";
        public List<OcrParagrafi> Paragraflar = new List<OcrParagrafi>();
        public bool Okundu;
        public byte[] Png;
        /// <summary>
        /// Each row is a string array, and nothing here forces rows to the same length.
        /// </summary>
        public List<string[]> Tablo = new List<string[]>();
        internal int Surum;
        internal bool Oturt;
    }
}
