/*
 * Data types passed from Ocr to its callers: a word with box and style flags, a styled text piece,
 * a line, a paragraph, a block and the whole result, plus the exception raised when no Turkish
 * recognizer is installed. OcrParagrafi alone has behaviour: ParcalariKur turns its parallel word,
 * spelling and separator lists into runs of same-styled text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.WindowsRuntime;
using System.Text;
using System.Windows.Forms;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using WinRtAsync = System.WindowsRuntimeSystemExtensions;

namespace SeldeTor
{
    /// <summary>
    /// Thrown by Ocr.BolgeKelimeleri when no Turkish engine can be created; the message is the same
    /// text as Ocr.DilYokIletisi.
    /// </summary>
    internal sealed class OcrDilYokHatasi : InvalidOperationException
    {
        public OcrDilYokHatasi() : base("Windows'ta Türkçe yazı okuma paketi yüklü değil. Ayarlar › Zaman ve dil › Dil'den Türkçe'yi ekleyin.") { }
    }

    internal sealed class OcrKelimesi
    {
        public string Metin;
        /// <summary>
        /// In source-image coordinates, after Tani has removed the margin and scale.
        /// </summary>
        public RectangleF Kutu;
        /// <summary>
        /// Read by ParcalariKur to decide which runs of text are bold or underlined.
        /// </summary>
        public bool Kalin, AltiCizili;
    }

    internal sealed class OcrParca
    {
        public string Metin = "";
        public bool Kalin, AltiCizili;
    }

    internal sealed class OcrSatiri
    {
        public string Metin = "";
        public RectangleF Kutu;
        public List<OcrKelimesi> Kelimeler = new List<OcrKelimesi>();
    }

    internal sealed class OcrParagrafi
    {
        // Kelimelerden kalın / altı çizili parçaları kurar; parçaların birleşimi
        // paragraf metniyle tutmazsa metni tek düz parça olarak kullanır.
        internal void ParcalariKur()
        {
            Parcalar = new List<OcrParca>();
            for (int i = 0; i < Kelimeler.Count; i++)
            {
                OcrKelimesi k = Kelimeler[i];
                if (i > 0)
                    ParcaEkle(Ayraclar[i], Kelimeler[i - 1].Kalin && k.Kalin, Kelimeler[i - 1].AltiCizili && k.AltiCizili);
                ParcaEkle(Yazimlar[i], k.Kalin, k.AltiCizili);
            }
            StringBuilder yeni = new StringBuilder();
            foreach (OcrParca p in Parcalar) yeni.Append(p.Metin);
            // A mismatch with Metin, for example a table paragraph with no words, replaces all
            // pieces with one plain piece of the whole text.
            if (yeni.ToString() != Metin)
            {
                Parcalar = new List<OcrParca>();
                ParcaEkle(Metin, false, false);
            }
        }

        void ParcaEkle(string metin, bool kalin, bool altiCizili)
        {
            if (string.IsNullOrEmpty(metin)) return;
            OcrParca s = Parcalar.Count > 0 ? Parcalar[Parcalar.Count - 1] : null;
            // Empty text is skipped, and text with the same style as the last piece is appended to
            // it, so neighbouring pieces always differ in style.
            if (s != null && s.Kalin == kalin && s.AltiCizili == altiCizili) s.Metin += metin;
            else Parcalar.Add(new OcrParca { Metin = metin, Kalin = kalin, AltiCizili = altiCizili });
        }

        public string Metin = "";
        /// <summary>
        /// Paragraf sets "iki" (justified), "orta" (centred) or "sag" (right); otherwise it stays
        /// "sol".
        /// </summary>
        public string Hiza = "sol";
        public bool Girinti, Tablo;
        public List<OcrParca> Parcalar = new List<OcrParca>();
        // Her kelimenin yazımı ve kendinden önceki ayraç.
        internal readonly List<string> Yazimlar = new List<string>();
        internal readonly List<string> Ayraclar = new List<string>();
        internal readonly List<OcrKelimesi> Kelimeler = new List<OcrKelimesi>();
    }

    internal sealed class OcrBlogu
    {
        public RectangleF Kutu;
        /// <summary>
        /// Sirala sets "tablo" for table blocks; others stay "metin".
        /// </summary>
        public string Tur = "metin";
        public List<OcrSatiri> Satirlar = new List<OcrSatiri>();
        public List<OcrParagrafi> Paragraflar = new List<OcrParagrafi>();
    }

    internal sealed class OcrSonucu
    {
        public string Metin = "";
        /// <summary>
        /// Median word height in source pixels, at least 1 once any word was read; it stays 0 for
        /// an empty result.
        /// </summary>
        public float KelimeBoyu;
        public string Sira = "oto";
        public List<OcrSatiri> Satirlar = new List<OcrSatiri>();
        public List<OcrParagrafi> Paragraflar = new List<OcrParagrafi>();
        public List<OcrBlogu> Bloklar = new List<OcrBlogu>();
    }
}
