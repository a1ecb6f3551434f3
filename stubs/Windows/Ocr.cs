// Stands in for Windows.Media.Ocr (WinRT): recognition handed to Debian's tesseract (TSV: words with pixel boxes, by line).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;

namespace Windows.Media.Ocr
{
    public sealed class OcrEngine
    {
        private readonly string tesseractDili;

        private OcrEngine(string tesseractDili)
        {
            this.tesseractDili = tesseractDili;
        }

        public static uint MaxImageDimension
        {
            get { return 10000; }
        }

        public static IReadOnlyList<Language> AvailableRecognizerLanguages
        {
            get
            {
                var diller = new List<Language>();
                foreach (string kod in TesseractDilleri())
                    diller.Add(new Language(Etiket(kod)));
                return diller;
            }
        }

        public static bool IsLanguageSupported(Language language)
        {
            return TesseractDilleri().Contains(TesseractKodu(language.LanguageTag));
        }

        public static OcrEngine TryCreateFromLanguage(Language language)
        {
            return IsLanguageSupported(language) ? new OcrEngine(TesseractKodu(language.LanguageTag)) : null;
        }

        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        {
            return Islem.Calistir(delegate { return Tani(bitmap); });
        }

        private OcrResult Tani(SoftwareBitmap bitmap)
        {
            byte[] png;
            using (var b = new Bitmap(bitmap.PixelWidth, bitmap.PixelHeight, PixelFormat.Format32bppArgb))
            {
                BitmapData veri = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                try
                {
                    for (int y = 0; y < b.Height; y++)
                        Marshal.Copy(bitmap.Pikseller, y * b.Width * 4, new IntPtr(veri.Scan0.ToInt64() + (long)y * veri.Stride), b.Width * 4);
                }
                finally
                {
                    b.UnlockBits(veri);
                }
                using (var ms = new MemoryStream())
                {
                    b.Save(ms, ImageFormat.Png);
                    png = ms.ToArray();
                }
            }

            string hata;
            int kod;
            byte[] cikti = Surec.Calistir("tesseract", "stdin stdout -l " + tesseractDili + " tsv", png, out hata, out kod);
            if (kod != 0) throw new InvalidOperationException("tesseract: " + hata.Trim());

            var satirlar = new List<OcrLine>();
            var anahtarlar = new List<string>();
            foreach (string satir in Encoding.UTF8.GetString(cikti).Split('\n'))
            {
                string[] s = satir.TrimEnd('\r').Split('\t');
                if (s.Length < 12 || s[0] != "5" || s[11].Trim().Length == 0) continue;
                string anahtar = s[2] + "/" + s[3] + "/" + s[4];
                int i = anahtarlar.IndexOf(anahtar);
                if (i < 0)
                {
                    anahtarlar.Add(anahtar);
                    satirlar.Add(new OcrLine());
                    i = satirlar.Count - 1;
                }
                satirlar[i].Kelimeler.Add(new OcrWord(s[11].Trim(), new Rect(
                    Sayi(s[6]), Sayi(s[7]), Sayi(s[8]), Sayi(s[9]))));
            }
            return new OcrResult(satirlar);
        }

        private static double Sayi(string s)
        {
            return double.Parse(s, CultureInfo.InvariantCulture);
        }

        private static List<string> TesseractDilleri()
        {
            var diller = new List<string>();
            byte[] cikti;
            string hata;
            int kod;
            try
            {
                cikti = Surec.Calistir("tesseract", "--list-langs", null, out hata, out kod);
            }
            catch (Exception)
            {
                return diller;
            }
            if (kod != 0) return diller;
            string[] satirlar = Encoding.UTF8.GetString(cikti).Split('\n');
            for (int i = 1; i < satirlar.Length; i++)
            {
                string d = satirlar[i].Trim();
                if (d.Length > 0 && d != "osd") diller.Add(d);
            }
            return diller;
        }

        private static string TesseractKodu(string etiket)
        {
            string ana = (etiket ?? "").Split('-')[0].ToLowerInvariant();
            foreach (CultureInfo k in CultureInfo.GetCultures(CultureTypes.NeutralCultures))
                if (k.TwoLetterISOLanguageName == ana) return k.ThreeLetterISOLanguageName;
            return ana;
        }

        private static string Etiket(string tesseractKodu)
        {
            string ana = tesseractKodu.Split('_')[0];
            foreach (CultureInfo k in CultureInfo.GetCultures(CultureTypes.NeutralCultures))
                if (k.ThreeLetterISOLanguageName == ana && k.TwoLetterISOLanguageName.Length == 2) return k.TwoLetterISOLanguageName;
            return tesseractKodu;
        }
    }

    public sealed class OcrResult
    {
        internal OcrResult(IReadOnlyList<OcrLine> lines)
        {
            Lines = lines;
        }

        public IReadOnlyList<OcrLine> Lines { get; }
    }

    public sealed class OcrLine
    {
        internal readonly List<OcrWord> Kelimeler = new List<OcrWord>();

        public IReadOnlyList<OcrWord> Words
        {
            get { return Kelimeler; }
        }
    }

    public sealed class OcrWord
    {
        internal OcrWord(string text, Rect boundingRect)
        {
            Text = text;
            BoundingRect = boundingRect;
        }

        public string Text { get; }
        public Rect BoundingRect { get; }
    }
}
