/*
 * Builds a minimal .docx package in memory from plain text, from a list of DocxParagraf or from a
 * list of DocxBlok. Each input goes through a BelgeXml overload that produces document.xml as a
 * string, and all text passes through Temizle for escaping. Paket then zips the content types, the
 * package relationships and the document. Only the block path collects PNG images: Resim appends
 * each image to a shared list and uses its 1-based position as both the relationship id and the
 * media file number. Paket rebuilds those same numbers when it writes the image relationships and
 * files, so the two must stay in step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace SeldeTor
{
    /// <summary>
    /// Düz paragraf: metin, hiza, ilk satır girintisi ya da açık sayfa sonu.
    /// </summary>
    internal sealed class DocxParagraf
    {
        /// <summary>
        /// Girinti adds a 709-twip first-line indent through PPr. SayfaSonu makes BelgeXml emit a
        /// page break and ignore the text.
        /// </summary>
        public bool Girinti;
        public bool SayfaSonu;
        public string Metin = "";
        /// <summary>
        /// PPr recognises "iki", "orta" and "sag"; "sol" or any other value emits no alignment,
        /// which leaves Word's default left alignment.
        /// </summary>
        public string Hiza = "sol";
        public DocxParagraf() { }
        public DocxParagraf(string metin) { Metin = metin ?? ""; }
    }

    /// <summary>Paragraf içinde biçimli bir metin parçası (Kalın/İtalik/Altı Çizili).</summary>
    internal sealed class DocxParca
    {
        public bool Kalin;
        public bool Italik;
        public bool AltiCizili;
        public string Metin = "";
        public DocxParca() { }
        public DocxParca(string metin) { Metin = metin ?? ""; }
        public DocxParca(string metin, bool kalin, bool italik, bool altiCizili)
        {
            Metin = metin ?? "";
            Kalin = kalin;
            Italik = italik;
            AltiCizili = altiCizili;
        }
    }

    /// <summary>
    /// Belge bloğu: paragraf (parçalar, hiza, girinti, önceki boşluk), tablo, PNG resim ya da açık sayfa sonu.
    /// </summary>
    internal sealed class DocxBlok
    {
        /// <summary>
        /// BelgeXml treats a null Tur as "paragraf" and skips any block whose type is not one of
        /// these four.
        /// </summary>
        public string Tur = "paragraf";            // paragraf | tablo | resim | sayfaSonu
        public string Hiza = "sol";
        public bool Girinti;
        /// <summary>
        /// The spacing is converted by Twip, which turns zero, negative or NaN values into no
        /// spacing and caps large values at the text height.
        /// </summary>
        public double OnceBoslukMm;
        public List<DocxParca> Parcalar = new List<DocxParca>();   // paragraf
        public List<string[]> Satirlar = new List<string[]>();     // tablo: hücreleriyle satırlar
        public byte[] Png;            // resim
        /// <summary>
        /// A width of zero or less makes Resim derive the width from the pixel width at 96 dpi.
        /// </summary>
        public double GenislikMm;      // resim
        public static DocxBlok Paragraf(string hiza, bool girinti, double onceBoslukMm, params DocxParca[] parcalar)
        {
            DocxBlok x = new DocxBlok();
            x.Hiza = hiza ?? "sol";
            x.Girinti = girinti;
            x.OnceBoslukMm = onceBoslukMm;
            if (parcalar != null)
            {
                x.Parcalar.AddRange(parcalar);
            }
            return x;
        }
        public static DocxBlok Tablo(IEnumerable<string[]> satirlar)
        {
            DocxBlok x = new DocxBlok();
            x.Tur = "tablo";
            if (satirlar != null)
            {
                x.Satirlar.AddRange(satirlar);
            }
            return x;
        }
        public static DocxBlok Resim(byte[] png, double genislikMm)
        {
            return new DocxBlok() { Tur = "resim", Png = png, GenislikMm = genislikMm };
        }
        public static DocxBlok SayfaSonu()
        {
            return new DocxBlok() { Tur = "sayfaSonu" };
        }
    }

    /// <summary>
    /// Düz metin, paragraf ya da bloklardan (tablo, PNG resim, sayfa sonu) WordprocessingML .docx paketi yazar.
    /// </summary>
    internal static class DocxYazici
    {
        /// <summary>
        /// When images are present, Paket inserts the PNG default entry just before "&lt;Override "
        /// in this text.
        /// </summary>
        internal const string Turler =
            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\r\n" +
            "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
            "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
            "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
            "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>";

        /// <summary>
        /// The package-level rId1 does not clash with the image rId1 that Paket writes, because
        /// that one lives in the separate word/_rels/document.xml.rels part.
        /// </summary>
        internal const string Iliskiler =
            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\r\n" +
            "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" " +
            "Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>";

        private const string XmlBasi = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\r\n";
        private const string PngTuru = "<Default Extension=\"png\" ContentType=\"image/png\"/>";
        private const string ResimAdAlanlari =
            " xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"" +
            " xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\"";
        private const string DrawingMl = "http://schemas.openxmlformats.org/drawingml/2006/main";
        private const string PicAdAlani = "http://schemas.openxmlformats.org/drawingml/2006/picture";
        private const string SayfaSonuXml = "<w:p><w:r><w:br w:type=\"page\"/></w:r></w:p>";
        /// <summary>
        /// A4 page size and 1417-twip (about 2.5 cm) margins. This constant also closes body and
        /// document, so it must be the last thing appended.
        /// </summary>
        private const string BolumSonu =
            "<w:sectPr><w:pgSz w:w=\"11906\" w:h=\"16838\"/><w:pgMar w:top=\"1417\" w:right=\"1417\" w:bottom=\"1417\" " +
            "w:left=\"1417\" w:header=\"708\" w:footer=\"708\" w:gutter=\"0\"/></w:sectPr></w:body></w:document>";

        // A4, 2,5 cm kenar boşluğu: yazı alanı 160 x 247 mm = 9072 x 14004 twip.
        private const int YaziAlani = 9072;
        /// <summary>
        /// 247 mm times 56.7 twip per mm gives 14004.
        /// </summary>
        private const int YaziYuksekligi = 14004;
        /// <summary>
        /// 567 twip is 10 mm, the narrowest a column may be before the final proportional shrink.
        /// </summary>
        private const int SutunEnAz = 567;
        private const double YaziGenisligiMm = 160.0;
        private const double YaziYuksekligiMm = 247.0;
        /// <summary>
        /// 1440 twip per inch divided by 25.4 mm per inch, rounded to 56.7.
        /// </summary>
        private const double MmTwip = 56.7;
        /// <summary>
        /// 914400 EMU per inch divided by 25.4 gives exactly 36000 EMU per mm.
        /// </summary>
        private const double MmEmu = 36000.0;

        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
        /// <summary>
        /// Zip entries store DOS-style dates, whose earliest value is the start of 1980. Every
        /// entry gets this same fixed time.
        /// </summary>
        private static readonly DateTimeOffset GirdiZamani = new DateTimeOffset(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);

        /// <summary>
        /// The text and paragraph overloads pass null images, so their packages never contain media
        /// or document relationships.
        /// </summary>
        public static byte[] Yaz(string metin)
        {
            return Paket(BelgeXml(metin), null);
        }

        public static byte[] Yaz(IList<DocxParagraf> paragraflar)
        {
            return Paket(BelgeXml(paragraflar), null);
        }

        public static byte[] Yaz(IList<DocxBlok> bloklar)
        {
            List<byte[]> resimler = new List<byte[]>();
            string belge = BelgeXml(bloklar, resimler);
            return Paket(belge, resimler);
        }

        /// <summary>
        /// Zip paketini kurar; resim varsa PNG türü, word/media/resim(i).png ve document.xml.rels eklenir.
        /// </summary>
        private static byte[] Paket(string belge, IList<byte[]> resimler)
        {
            int n = resimler == null ? 0 : resimler.Count;
            using (MemoryStream bellek = new MemoryStream())
            {
                // leaveOpen is true so the stream survives after the archive is disposed. The
                // archive must be disposed, which writes the zip's central directory, before
                // ToArray is called.
                using (ZipArchive zip = new ZipArchive(bellek, ZipArchiveMode.Create, true))
                {
                    Girdi(zip, "[Content_Types].xml", n == 0 ? Turler : Turler.Replace(
                        "<Override ", PngTuru + "<Override "));
                    Girdi(zip, "_rels/.rels", Iliskiler);
                    Girdi(zip, "word/document.xml", belge);
                    if (n > 0)
                    {
                        StringBuilder rels = new StringBuilder(XmlBasi);
                        rels.Append("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
                        // Relationship rId i points at media/resim i.png for i from 1 to n,
                        // matching the id that Resim embedded for the i-th image it added.
                        for (int i = 1; i <= n; i++)
                        {
                            rels.Append("<Relationship Id=\"rId").Append(i)
                                .Append("\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\"")
                                .Append(" Target=\"media/resim").Append(i).Append(".png\"/>");
                        }
                        Girdi(zip, "word/_rels/document.xml.rels", rels.Append("</Relationships>").ToString());
                        for (int i = 0; i < n; i++)
                        {
                            Girdi(zip, "word/media/resim" + (i + 1) + ".png", resimler[i]);
                        }
                    }
                }
                return bellek.ToArray();
            }
        }

        /// <summary>Ham metin: her satır bir paragraf, form feed karakteri sayfa sonu.</summary>
        internal static string BelgeXml(string metin)
        {
            List<DocxParagraf> p = new List<DocxParagraf>();
            // Line endings are normalised first, then the text is cut at form feeds. For example,
            // "a\nb\fc" gives paragraphs a and b, a page break, and then c.
            string[] sayfalar = (metin ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\u000C');
            for (int s = 0; s < sayfalar.Length; s++)
            {
                if (s > 0)
                {
                    p.Add(new DocxParagraf() { SayfaSonu = true });
                }
                foreach (string satir in sayfalar[s].Split('\n'))
                {
                    p.Add(new DocxParagraf(satir));
                }
            }
            return BelgeXml(p);
        }

        /// <summary>
        /// Paragraf listesi: sekmeli ardışık satırlar tabloya, sayfa sonu bayrağı açık sayfa sonuna çevrilir.
        /// </summary>
        internal static string BelgeXml(IList<DocxParagraf> paragraflar)
        {
            StringBuilder s = new StringBuilder();
            Bas(s, false);
            int n = paragraflar == null ? 0 : paragraflar.Count;
            // An empty or null list still yields one empty paragraph, so the body is never empty.
            if (n == 0)
            {
                s.Append("<w:p/>");
            }
            for (int i = 0; i < n; i++)
            {
                DocxParagraf p = paragraflar[i];
                if (p == null)
                {
                    s.Append("<w:p/>");
                }
                else if (p.SayfaSonu)
                {
                    s.Append(SayfaSonuXml);
                }
                else if (Sekmeli(p))
                {
                    // Consecutive tab-containing paragraphs become one table. In the lines "x\ty",
                    // "p\tq", "plain", j stops at index 2, so the table covers rows 0 and 1.
                    int j = i;
                    while (j < n && Sekmeli(paragraflar[j]))
                    {
                        j++;
                    }
                    Tablo(s, paragraflar, i, j);
                    // An empty paragraph follows the table when the table would otherwise be last
                    // in the body or come directly before a page break.
                    if (j == n || (paragraflar[j] != null && paragraflar[j].SayfaSonu))
                    {
                        s.Append("<w:p/>");
                    }
                    // Setting i to j - 1 makes the loop's increment resume at the first paragraph
                    // after the table.
                    i = j - 1;
                }
                else
                {
                    Paragraf(s, Temizle(p.Metin ?? ""), p.Hiza, p.Girinti);
                }
            }
            return s.Append(BolumSonu).ToString();
        }

        /// <summary>
        /// Bloklu belge: paragraflar, tablolar, PNG resimler ve sayfa sonları tek document.xml'de akar.
        /// </summary>
        internal static string BelgeXml(IList<DocxBlok> bloklar)
        {
            return BelgeXml(bloklar, new List<byte[]>());
        }

        private static string BelgeXml(IList<DocxBlok> bloklar, List<byte[]> resimler)
        {
            StringBuilder body = new StringBuilder();
            // bosAlindi stays true until something is emitted. sonTablo records whether the last
            // emitted element was a table, which decides where separating empty paragraphs are
            // needed.
            bool bosAlindi = true;
            bool sonTablo = false;
            int n = bloklar == null ? 0 : bloklar.Count;
            for (int i = 0; i < n; i++)
            {
                DocxBlok b = bloklar[i];
                // A null block gets a null type and is skipped by the final else branch.
                string tur = b == null ? null : (b.Tur ?? "paragraf");
                if (tur == "tablo")
                {
                    // Hucreler returns null for a missing row list or one with no cells at all;
                    // such a table is dropped without changing either flag.
                    List<string[]> h = Hucreler(b.Satirlar);
                    if (h != null)
                    {
                        // With positive spacing, the gap comes from a paragraph with an exact
                        // 20-twip line and before-spacing. Otherwise two tables in a row are still
                        // separated by an empty paragraph.
                        int once = Twip(b.OnceBoslukMm);
                        if (once > 0)
                        {
                            body.Append("<w:p><w:pPr><w:spacing w:before=\"" + once + "\" w:after=\"0\" w:line=\"20\" " +
                                        "w:lineRule=\"exact\"/></w:pPr></w:p>");
                        }
                        else if (sonTablo)
                        {
                            body.Append("<w:p/>");
                        }
                        Tablo(body, h);
                        bosAlindi = false;
                        sonTablo = true;
                    }
                    continue;
                }
                if (tur == "paragraf")
                {
                    BlokParagrafi(body, b);
                }
                else if (tur == "resim")
                {
                    // An unreadable PNG is skipped entirely: no paragraph is written, no image is
                    // recorded and the flags are unchanged.
                    if (!Resim(body, b, resimler))
                    {
                        continue;
                    }
                }
                else if (tur == "sayfaSonu")
                {
                    if (sonTablo)
                    {
                        body.Append("<w:p/>");
                    }
                    body.Append(SayfaSonuXml);
                }
                else
                {
                    continue;
                }
                bosAlindi = false;
                sonTablo = false;
            }
            // The body ends with an empty paragraph when nothing was emitted or when the last
            // element was a table.
            if (bosAlindi || sonTablo)
            {
                body.Append("<w:p/>");
            }
            StringBuilder belge = new StringBuilder();
            // The header is written after the body because only then is it known whether any image
            // was added and whether the r and wp namespaces are needed.
            Bas(belge, resimler.Count > 0);
            return belge.Append(body).Append(BolumSonu).ToString();
        }

        private static void Bas(StringBuilder s, bool resimli)
        {
            s.Append(XmlBasi).Append("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"");
            if (resimli)
            {
                s.Append(ResimAdAlanlari);
            }
            s.Append("><w:body>");
        }

        /// <summary>İçinde sekme olan paragraf tablo satırıdır.</summary>
        private static bool Sekmeli(DocxParagraf p)
        {
            // Page-break paragraphs never count as table rows, even if their text contains a tab.
            return p != null && !p.SayfaSonu && p.Metin != null && p.Metin.IndexOf('\t') >= 0;
        }

        private static void Paragraf(StringBuilder s, string t)
        {
            Paragraf(s, t, "sol", false);
        }

        private static void Paragraf(StringBuilder s, string t, string hiza, bool girinti)
        {
            // The caller has already escaped t, so an empty string here means nothing printable
            // was left.
            if (t.Length == 0)
            {
                s.Append("<w:p/>");
                return;
            }
            s.Append("<w:p>").Append(PPr(0, girinti, hiza)).Append("<w:r><w:t xml:space=\"preserve\">")
                .Append(t).Append("</w:t></w:r></w:p>");
        }

        /// <summary>Paragraf özellikleri: önceki boşluk, ilk satır girintisi, hiza.</summary>
        private static string PPr(int onceTwip, bool girinti, string hiza)
        {
            // PPr(120, true, "orta") gives before-spacing 120, a 709 first-line indent and center
            // alignment. With no spacing, no indent and no recognised alignment it returns "" so
            // the paragraph has no pPr element.
            string jc = hiza == "iki" ? "both" : hiza == "orta" ? "center" : hiza == "sag" ? "right" : null;
            if (onceTwip <= 0 && !girinti && jc == null)
            {
                return "";
            }
            StringBuilder p = new StringBuilder("<w:pPr>");
            if (onceTwip > 0)
            {
                p.Append("<w:spacing w:before=\"").Append(onceTwip).Append("\"/>");
            }
            if (girinti)
            {
                p.Append("<w:ind w:firstLine=\"709\"/>");
            }
            if (jc != null)
            {
                p.Append("<w:jc w:val=\"").Append(jc).Append("\"/>");
            }
            return p.Append("</w:pPr>").ToString();
        }

        /// <summary>Milimetreyi twip'e çevirir; yazı alanı yüksekliğiyle sınırlıdır.</summary>
        private static int Twip(double mm)
        {
            // The negated test also catches NaN. For example, 10 mm rounds to 567 twip, while 300
            // mm would be 17010 and is capped at 14004.
            return !(mm > 0) ? 0 : (int)Math.Min(YaziYuksekligi, Math.Round(mm * MmTwip, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// Runs are built first so an all-empty paragraph can be detected. Such a paragraph keeps
        /// only its spacing and drops indent and alignment.
        /// </summary>
        private static void BlokParagrafi(StringBuilder s, DocxBlok b)
        {
            StringBuilder icerik = new StringBuilder();
            if (b.Parcalar != null)
            {
                foreach (DocxParca p in b.Parcalar)
                {
                    Parca(icerik, p);
                }
            }
            int once = Twip(b.OnceBoslukMm);
            if (icerik.Length == 0)
            {
                if (once > 0)
                {
                    s.Append("<w:p>").Append(PPr(once, false, null)).Append("</w:p>");
                }
                else
                {
                    s.Append("<w:p/>");
                }
                return;
            }
            s.Append("<w:p>").Append(PPr(once, b.Girinti, b.Hiza)).Append(icerik).Append("</w:p>");
        }

        private static void Parca(StringBuilder s, DocxParca p)
        {
            if (p == null || string.IsNullOrEmpty(p.Metin))
            {
                return;
            }
            // Line breaks inside a part become w:br elements within one run, so "a\n\nb" gives
            // text a, two breaks and text b; empty lines still add their break.
            string[] satirlar = p.Metin.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            StringBuilder icerik = new StringBuilder();
            for (int k = 0; k < satirlar.Length; k++)
            {
                if (k > 0)
                {
                    icerik.Append("<w:br/>");
                }
                string satir = Temizle(satirlar[k]);
                if (satir.Length > 0)
                {
                    icerik.Append("<w:t xml:space=\"preserve\">").Append(satir).Append("</w:t>");
                }
            }
            // The run is omitted only for a single line that became empty after Temizle, such as
            // text made only of control characters.
            if (icerik.Length == 0)
            {
                return;
            }
            s.Append("<w:r>");
            // rPr is written only when at least one flag is set, and the flags can combine.
            if (p.Kalin || p.Italik || p.AltiCizili)
            {
                s.Append("<w:rPr>");
                if (p.Kalin)
                {
                    s.Append("<w:b/>");
                }
                if (p.Italik)
                {
                    s.Append("<w:i/>");
                }
                if (p.AltiCizili)
                {
                    s.Append("<w:u w:val=\"single\"/>");
                }
                s.Append("</w:rPr>");
            }
            s.Append(icerik).Append("</w:r>");
        }

        /// <summary>
        /// PNG'yi yazı alanına sığacak şekilde ölçekleyip satır içi resim olarak ekler; PNG okunamazsa false döner.
        /// </summary>
        private static bool Resim(StringBuilder s, DocxBlok b, List<byte[]> resimler)
        {
            int gen, yuk;
            if (!PngBoyu(b.Png, out gen, out yuk))
            {
                return false;
            }
            // Without a given width, pixels are read at 96 dpi, so 96 px becomes 25.4 mm. For 1200
            // x 2400 px: 317.5 mm is clamped to 160, the height becomes 320 and exceeds 247, so
            // the width becomes 123.5 mm and the height 247 mm, giving 4446000 x 8892000 EMU.
            double gw = b.GenislikMm > 0 ? b.GenislikMm : gen * 25.4 / 96.0;
            gw = Math.Min(gw, YaziGenisligiMm);
            double gy = gw * yuk / gen;
            if (gy > YaziYuksekligiMm)
            {
                gw = gw * YaziYuksekligiMm / gy;
                gy = YaziYuksekligiMm;
            }
            long cx = Math.Max(1L, (long)Math.Round(gw * MmEmu, MidpointRounding.AwayFromZero));
            long cy = Math.Max(1L, (long)Math.Round(gy * MmEmu, MidpointRounding.AwayFromZero));
            // The image is added before its id is read, so the id is its 1-based position, which
            // Paket reuses for rId and the file name. The id also serves as the drawing's docPr
            // id, keeping it distinct for each image.
            resimler.Add(b.Png);
            int id = resimler.Count;
            // The image paragraph uses the block's spacing and alignment but never its first-line
            // indent.
            s.Append("<w:p>").Append(PPr(Twip(b.OnceBoslukMm), false, b.Hiza))
                .Append("<w:r><w:drawing>")
                .Append("<wp:inline distT=\"0\" distB=\"0\" distL=\"0\" distR=\"0\"><wp:extent cx=\"").Append(cx)
                .Append("\" cy=\"").Append(cy).Append("\"/>")
                .Append("<wp:effectExtent l=\"0\" t=\"0\" r=\"0\" b=\"0\"/><wp:docPr id=\"").Append(id)
                .Append("\" name=\"Resim ").Append(id).Append("\"/>")
                .Append("<wp:cNvGraphicFramePr><a:graphicFrameLocks xmlns:a=\"").Append(DrawingMl)
                .Append("\" noChangeAspect=\"1\"/></wp:cNvGraphicFramePr>")
                .Append("<a:graphic xmlns:a=\"").Append(DrawingMl)
                .Append("\"><a:graphicData uri=\"").Append(PicAdAlani).Append("\">")
                .Append("<pic:pic xmlns:pic=\"").Append(PicAdAlani).Append("\"><pic:nvPicPr><pic:cNvPr id=\"0\" name=\"resim")
                .Append(id).Append(".png\"/><pic:cNvPicPr/></pic:nvPicPr><pic:blipFill><a:blip r:embed=\"rId")
                .Append(id).Append("\"/><a:stretch><a:fillRect/></a:stretch></pic:blipFill><pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/>")
                .Append("<a:ext cx=\"").Append(cx).Append("\" cy=\"").Append(cy).Append("\"/></a:xfrm><a:prstGeom prst=\"rect\">")
                .Append("<a:avLst/></a:prstGeom></pic:spPr></pic:pic></a:graphicData></a:graphic></wp:inline>")
                .Append("</w:drawing></w:r></w:p>");
            return true;
        }

        /// <summary>PNG boyutlarını IHDR bölümünden okur.</summary>
        internal static bool PngBoyu(byte[] png, out int genislik, out int yukseklik)
        {
            genislik = yukseklik = 0;
            byte[] imza = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // 33 bytes cover the 8-byte signature plus the first chunk's 4-byte length, 4-byte
            // type, 13-byte data and 4-byte CRC. Width and height are the big-endian values at
            // offsets 16 and 20.
            if (png == null || png.Length < 33)
            {
                return false;
            }
            for (int i = 0; i < imza.Length; i++)
            {
                if (png[i] != imza[i])
                {
                    return false;
                }
            }
            if (png[12] != 73 || png[13] != 72 || png[14] != 68 || png[15] != 82)
            {
                return false;
            }
            long x = BuyukUc(png, 16);
            long y = BuyukUc(png, 20);
            // Reading as long keeps values with the top bit set positive, so they are rejected by
            // the range check instead of becoming negative ints.
            if (x <= 0 || y <= 0 || x > int.MaxValue || y > int.MaxValue)
            {
                return false;
            }
            genislik = (int)x;
            yukseklik = (int)y;
            return true;
        }

        private static long BuyukUc(byte[] b, int i)
        {
            // Combines four bytes most significant first.
            return ((long)b[i] << 24) | ((long)b[i + 1] << 16) | ((long)b[i + 2] << 8) | b[i + 3];
        }

        /// <summary>
        /// Covers paragraphs bas to son - 1. Each cell is trimmed and escaped, and the tab split
        /// means every row has at least two cells.
        /// </summary>
        private static void Tablo(StringBuilder s, IList<DocxParagraf> satirlar, int bas, int son)
        {
            List<string[]> hucreler = new List<string[]>();
            for (int i = bas; i < son; i++)
            {
                string[] parcalar = satirlar[i].Metin.Split('\t');
                for (int k = 0; k < parcalar.Length; k++)
                {
                    parcalar[k] = Temizle(parcalar[k].Trim());
                }
                hucreler.Add(parcalar);
            }
            Tablo(s, hucreler);
        }

        /// <summary>
        /// Each cell is trimmed and has its line endings normalised, then each line is trimmed and
        /// escaped and the lines are rejoined with \n so Tablo can turn them into separate
        /// paragraphs. Null rows become empty rows and null cells become empty text.
        /// </summary>
        private static List<string[]> Hucreler(List<string[]> satirlar)
        {
            if (satirlar == null)
            {
                return null;
            }
            List<string[]> hucreler = new List<string[]>();
            int sutun = 0;
            foreach (string[] satir in satirlar)
            {
                string[] yeni = new string[satir == null ? 0 : satir.Length];
                for (int k = 0; k < yeni.Length; k++)
                {
                    string[] icerik = (satir[k] ?? "").Trim().Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                    for (int j = 0; j < icerik.Length; j++)
                    {
                        icerik[j] = Temizle(icerik[j].Trim());
                    }
                    yeni[k] = string.Join("\n", icerik);
                }
                hucreler.Add(yeni);
                sutun = Math.Max(sutun, yeni.Length);
            }
            return sutun > 0 ? hucreler : null;
        }

        private static void Tablo(StringBuilder s, List<string[]> hucreler)
        {
            // The column count is the longest row's length; shorter rows are padded with empty
            // cells when written.
            int sutun = 0;
            foreach (string[] k in hucreler)
            {
                sutun = Math.Max(sutun, k.Length);
            }
            int[] genislik = new int[sutun];
            foreach (string[] satir in hucreler)
            {
                for (int k = 0; k < satir.Length; k++)
                {
                    // A column's weight is the character length of its longest cell line, with a
                    // minimum of 3, so the total below is never zero.
                    genislik[k] = Math.Max(genislik[k], Math.Max(3, EnUzunSatir(satir[k])));
                }
            }
            int toplam = 0;
            foreach (int u in genislik)
            {
                toplam += u;
            }
            int atanan = 0;
            for (int k = 0; k < sutun; k++)
            {
                // Weights 3, 10 and 50 (total 63) give 432 raised to 567, then 1440 and 7200, for
                // a sum of 9207. That exceeds 9072, so the scaling below gives 558, 1418 and 7094,
                // summing to 9070. After scaling, a column can fall below the 567 minimum.
                genislik[k] = Math.Max(SutunEnAz, (int)((long)YaziAlani * genislik[k] / toplam));
                atanan += genislik[k];
            }
            if (atanan > YaziAlani)
            {
                int fazla = atanan;
                atanan = 0;
                for (int k = 0; k < sutun; k++)
                {
                    genislik[k] = (int)((long)genislik[k] * YaziAlani / fazla);
                    atanan += genislik[k];
                }
            }
            // The table width is the sum actually assigned. Layout is fixed, all borders are thin
            // grey single lines, and cells have 85-twip left and right margins.
            s.Append("<w:tbl><w:tblPr><w:tblW w:w=\"").Append(atanan).Append("\" w:type=\"dxa\"/><w:tblBorders>")
                .Append("<w:top").Append(" w:val=\"single\" w:sz=\"4\" w:space=\"0\" w:color=\"808080\"/>")
                .Append("<w:left").Append(" w:val=\"single\" w:sz=\"4\" w:space=\"0\" w:color=\"808080\"/>")
                .Append("<w:bottom").Append(" w:val=\"single\" w:sz=\"4\" w:space=\"0\" w:color=\"808080\"/>")
                .Append("<w:right").Append(" w:val=\"single\" w:sz=\"4\" w:space=\"0\" w:color=\"808080\"/>")
                .Append("<w:insideH").Append(" w:val=\"single\" w:sz=\"4\" w:space=\"0\" w:color=\"808080\"/>")
                .Append("<w:insideV").Append(" w:val=\"single\" w:sz=\"4\" w:space=\"0\" w:color=\"808080\"/>")
                .Append("</w:tblBorders><w:tblLayout w:type=\"fixed\"/><w:tblCellMar><w:left w:w=\"85\" w:type=\"dxa\"/>")
                .Append("<w:right w:w=\"85\" w:type=\"dxa\"/></w:tblCellMar></w:tblPr><w:tblGrid>");
            for (int k = 0; k < sutun; k++)
            {
                s.Append("<w:gridCol w:w=\"").Append(genislik[k]).Append("\"/>");
            }
            s.Append("</w:tblGrid>");
            foreach (string[] satir in hucreler)
            {
                s.Append("<w:tr>");
                for (int k = 0; k < sutun; k++)
                {
                    s.Append("<w:tc><w:tcPr><w:tcW w:w=\"").Append(genislik[k]).Append("\" w:type=\"dxa\"/></w:tcPr>");
                    string icerik = k < satir.Length ? satir[k] : "";
                    // Each line of a cell becomes its own paragraph, so an empty cell still holds
                    // one empty paragraph.
                    foreach (string alt in icerik.Split('\n'))
                    {
                        Paragraf(s, alt);
                    }
                    s.Append("</w:tc>");
                }
                s.Append("</w:tr>");
            }
            s.Append("</w:tbl>");
        }

        /// <summary>Bir hücre içindeki en uzun satırın uzunluğu.</summary>
        private static int EnUzunSatir(string hucre)
        {
            int en = 0;
            foreach (string satir in hucre.Split('\n'))
            {
                en = Math.Max(en, satir.Length);
            }
            return en;
        }

        /// <summary>
        /// XML için kaçış uygular, sekmeyi boşluğa çevirir ve diğer denetim karakterlerini atar.
        /// </summary>
        private static string Temizle(string satir)
        {
            // Characters below space are dropped, except tab, which becomes a space; U+FFFE and
            // U+FFFF are dropped too. Ampersand and angle brackets are escaped, while quotes pass
            // through unchanged.
            StringBuilder s = new StringBuilder(satir.Length);
            foreach (char c in satir)
            {
                if (c >= ' ' && c != '\uFFFE' && c != '\uFFFF')
                {
                    if (c == '&')
                    {
                        s.Append("&amp;");
                    }
                    else if (c == '<')
                    {
                        s.Append("&lt;");
                    }
                    else if (c == '>')
                    {
                        s.Append("&gt;");
                    }
                    else
                    {
                        s.Append(c);
                    }
                }
                else if (c == '\t')
                {
                    s.Append(' ');
                }
            }
            return s.ToString();
        }

        private static void Girdi(ZipArchive z, string ad, string xml)
        {
            // XML parts are encoded as UTF-8 without a byte order mark.
            Girdi(z, ad, Utf8.GetBytes(xml));
        }

        private static void Girdi(ZipArchive z, string ad, byte[] b)
        {
            // Every entry is compressed at the optimal level and stamped with the same fixed time.
            ZipArchiveEntry g = z.CreateEntry(ad, CompressionLevel.Optimal);
            g.LastWriteTime = GirdiZamani;
            using (Stream yaz = g.Open())
            {
                yaz.Write(b, 0, b.Length);
            }
        }
    }
}
