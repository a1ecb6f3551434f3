/*
 * Passes a command-line request from a new launch to an already running instance through a folder
 * of queued request files and a named event. The sender builds a request, and Gonder writes it
 * with Yaz, then sets the running instance's event if that event exists. The receiver calls
 * HepsiniAl, which reads the files oldest first, drops any older than two minutes, parses each
 * with Coz and deletes it. The text format is one signature line, one command line and then one
 * file path per line, each ending in a newline.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SeldeTor
{
    /// <summary>
    /// Zaten açık bir SeldeTor penceresine gönderilen istek: komut satırının çalışan örneğe iletilmiş hâli.
    /// </summary>
    internal sealed class DisIstek
    {
        /// <summary>
        /// These seven names are the only commands KomutGecerli accepts; Ac, Word, Aranabilir and
        /// Pdf are the ones that carry file paths.
        /// </summary>
        public const string Taramalar = "taramalar";
        public const string Telefon = "telefon";
        public const string Panel = "panel";
        public const string Ac = "ac";
        public const string Word = "word";
        public const string Aranabilir = "aranabilir";
        public const string Pdf = "pdf";
        /// <summary>
        /// The "Local\" prefix places the event in the current session's namespace; Gonder only
        /// opens it and never creates it.
        /// </summary>
        public const string OlayAd = "Local\\SeldeTor_Istek";
        public const string KlasorAdi = "istekler";
        public const string Uzanti = ".istek";

        /// <summary>
        /// Coz rejects any text whose first line is not exactly this signature.
        /// </summary>
        private const string Imza = "SeldeTor istek 1";

        // Bir isteğin bu kadardan eski olanı dikkate alınmaz.
        private static readonly TimeSpan EnUzun = TimeSpan.FromMinutes(2);

        /// <summary>
        /// The constructor does not check the command, so a request built directly can be invalid
        /// until Gecerli is consulted.
        /// </summary>
        public readonly string Komut;

        /// <summary>
        /// Coz fills this only for file-carrying commands and drops blank lines, so each entry is a
        /// non-empty trimmed path.
        /// </summary>
        public readonly List<string> Dosyalar = new List<string>();

        // Çalışan örneğin penceresini öne getirebilmesi için her sürece izin verilir.
        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int surec);

        public DisIstek(string komut)
        {
            Komut = komut;
        }

        /// <summary>Bilinen bir komut mu.</summary>
        public static bool KomutGecerli(string k)
        {
            return k == Taramalar || k == Telefon || k == Panel || k == Ac || k == Word || k == Aranabilir || k == Pdf;
        }

        /// <summary>Komutun komut satırında dosyası vardır.</summary>
        public static bool DosyaliMi(string k)
        {
            return k == Ac || k == Word || k == Aranabilir || k == Pdf;
        }

        /// <summary>telefon ve panel dışındaki komutlar kopya ister.</summary>
        public bool KopyaIster
        {
            // Any command other than these two, including an unknown one, counts as wanting a
            // copy.
            get { return Komut != Telefon && Komut != Panel; }
        }

        /// <summary>Komut satırı argümanı (--pdf dosya.pdf) istek komutuna; tanınmazsa null.</summary>
        public static string ArgumanKomutu(string arguman)
        {
            // The prefix test and the later lookup are case-sensitive: "--pdf" gives "pdf", while
            // "--PDF", "-pdf" and "--xyz" all give null.
            if (arguman == null || !arguman.StartsWith("--", StringComparison.Ordinal))
            {
                return null;
            }
            string k = arguman.Substring(2);
            return KomutGecerli(k) ? k : null;
        }

        /// <summary>İsteği komut satırı argümanlarına çevirir.</summary>
        public string Argumanlar()
        {
            // A command without files becomes a single flag such as "--panel". A file command
            // repeats the flag for each path, so the files a.pdf and b.pdf give "--pdf a.pdf --pdf
            // b.pdf" with each path passed through ArgumanTirnakla, and an empty list gives "".
            if (!DosyaliMi(Komut))
            {
                return "--" + Komut;
            }
            StringBuilder s = new StringBuilder();
            foreach (string d in Dosyalar)
            {
                if (s.Length > 0)
                {
                    s.Append(' ');
                }
                s.Append("--").Append(Komut).Append(' ').Append(KaliciKlasor.ArgumanTirnakla(d));
            }
            return s.ToString();
        }

        /// <summary>Dosyalı istek dosya adı olmadan geçerli değildir (açacak bir şeyi yok).</summary>
        public bool Gecerli
        {
            // Examples: "panel" with no files is valid, "pdf" with no files is invalid, and any
            // unknown command is invalid.
            get { return KomutGecerli(Komut) && (!DosyaliMi(Komut) || Dosyalar.Count > 0); }
        }

        public string Metin()
        {
            StringBuilder s = new StringBuilder();
            s.Append(Imza).Append('\n').Append(Komut).Append('\n');
            foreach (string d in Dosyalar)
            {
                s.Append(d).Append('\n');
            }
            return s.ToString();
        }

        /// <summary>İstek metnini çözer; imza, komut ya da dosya eksikse null.</summary>
        public static DisIstek Coz(string metin)
        {
            if (string.IsNullOrEmpty(metin))
            {
                return null;
            }
            // Removing carriage returns lets CRLF text parse the same as LF text. The trailing
            // newline written by Metin leaves a final empty element, which the length test below
            // skips.
            string[] satirlar = metin.Replace("\r", "").Split('\n');
            if (satirlar.Length < 2 || satirlar[0] != Imza || !KomutGecerli(satirlar[1]))
            {
                return null;
            }
            DisIstek i = new DisIstek(satirlar[1]);
            for (int n = 2; n < satirlar.Length; n++)
            {
                // Lines after the command are ignored completely for commands that take no files.
                string d = satirlar[n].Trim();
                if (d.Length > 0 && DosyaliMi(i.Komut))
                {
                    i.Dosyalar.Add(d);
                }
            }
            // A file command whose lines were all blank fails Gecerli here and returns null.
            return i.Gecerli ? i : null;
        }

        internal static string SiraKlasoru(string veriKlasoru)
        {
            return Path.Combine(veriKlasoru, KlasorAdi);
        }

        /// <summary>Dosyayı yazar (önce geçici, sonra taşı: okuyan yarım görmez). Tarih adın başı: sıra FIFO.</summary>
        internal static string Yaz(string veriKlasoru, DisIstek i, DateTime simdiUtc)
        {
            string klasor = SiraKlasoru(veriKlasoru);
            Directory.CreateDirectory(klasor);
            // The UTC tick count is zero-padded to 19 digits so that an ordinal sort of the names
            // is also a time sort. The GUID keeps two requests written in the same tick from
            // sharing a name.
            string ad = simdiUtc.Ticks.ToString("D19", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N") + Uzanti;
            string hedef = Path.Combine(klasor, ad);
            // The temporary name ends in ".yeni", so the reader's "*.istek" filter only sees the
            // file once Move has given it its final name with the complete contents.
            File.WriteAllText(hedef + ".yeni", i.Metin(), new UTF8Encoding(false));
            File.Move(hedef + ".yeni", hedef);
            return hedef;
        }

        /// <summary>Bekleyen istekleri zaman sırasıyla alır ve dosyaları siler.</summary>
        internal static List<DisIstek> HepsiniAl(string veriKlasoru, DateTime simdiUtc)
        {
            List<DisIstek> liste = new List<DisIstek>();
            string klasor = SiraKlasoru(veriKlasoru);
            string[] dosyalar;
            try
            {
                if (!Directory.Exists(klasor))
                {
                    return liste;
                }
                dosyalar = Directory.GetFiles(klasor, "*" + Uzanti);
            }
            catch (Exception)
            {
                return liste;
            }
            // The ordinal sort on the padded tick prefix makes the loop process requests first in,
            // first out.
            Array.Sort(dosyalar, StringComparer.Ordinal);
            foreach (string d in dosyalar)
            {
                DisIstek okunan = null;
                try
                {
                    // Age is measured from the file's last write time. A stale file is not read,
                    // and a read or parse failure also leaves okunan null; both cases still go on
                    // to deletion.
                    if (simdiUtc - File.GetLastWriteTimeUtc(d) <= EnUzun)
                    {
                        okunan = Coz(File.ReadAllText(d, Encoding.UTF8));
                    }
                }
                catch (Exception)
                {
                    okunan = null;
                }
                try
                {
                    // A request is returned only when its file could be deleted, so a file that
                    // cannot be removed is never handed out here even if it parsed.
                    File.Delete(d);
                }
                catch (Exception)
                {
                    continue;
                }
                if (okunan != null)
                {
                    liste.Add(okunan);
                }
            }
            return liste;
        }

        /// <summary>
        /// İsteği sıraya yazar ve çalışan örneğin olayını tetikler; istek dosyası yazılamazsa false döner.
        /// </summary>
        internal static bool Gonder(string veriKlasoru, DisIstek i)
        {
            try
            {
                // Only a failure to write the request file makes Gonder report false.
                Yaz(veriKlasoru, i, DateTime.UtcNow);
            }
            catch (Exception)
            {
                return false;
            }
            try
            {
                // Failures in this call and in signalling the event are swallowed, because the
                // request is already on disk by this point.
                AllowSetForegroundWindow(-1);
            }
            catch (Exception) { }
            try
            {
                // OpenExisting throws when no running instance has created the event; the catch
                // then leaves the queued file in place and the method still returns true.
                using (EventWaitHandle olay = EventWaitHandle.OpenExisting(OlayAd))
                {
                    olay.Set();
                }
            }
            catch (Exception) { }
            return true;
        }
    }
}
