using System.IO;
using System.IO.Compression;
using Xunit;

namespace SeldeTor.Tests
{
    public class DocxYaziciTestleri
    {
        [Fact]
        public void WordBelgesiYazar()
        {
            byte[] docx = DocxYazici.Yaz("Sayın Öğretmen\r\nAd\tSoyad\r\nAyşe\tYılmaz");

            using (var zip = new ZipArchive(new MemoryStream(docx), ZipArchiveMode.Read))
            {
                Assert.NotNull(zip.GetEntry("[Content_Types].xml"));
                Assert.NotNull(zip.GetEntry("_rels/.rels"));
                string belge;
                using (var okuyucu = new StreamReader(zip.GetEntry("word/document.xml").Open()))
                    belge = okuyucu.ReadToEnd();
                Assert.Contains("<w:t xml:space=\"preserve\">Sayın Öğretmen</w:t>", belge);
                Assert.Contains("<w:tbl>", belge);
                Assert.Contains(">Yılmaz</w:t>", belge);
            }
        }
    }
}
