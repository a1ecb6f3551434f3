// Helper of the WinRT stand-ins: runs tesseract and poppler's tools, bytes in, bytes out.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Windows
{
    internal static class Surec
    {
        public static byte[] Calistir(string program, string argumanlar, byte[] girdi, out string hata, out int kod)
        {
            var bilgi = new ProcessStartInfo(program, argumanlar);
            bilgi.UseShellExecute = false;
            bilgi.RedirectStandardInput = true;
            bilgi.RedirectStandardOutput = true;
            bilgi.RedirectStandardError = true;
            bilgi.StandardErrorEncoding = Encoding.UTF8;
            using (Process p = Process.Start(bilgi))
            {
                Task<string> hataOku = p.StandardError.ReadToEndAsync();
                Task yaz = Task.Run(delegate
                {
                    try
                    {
                        if (girdi != null) p.StandardInput.BaseStream.Write(girdi, 0, girdi.Length);
                        p.StandardInput.Close();
                    }
                    catch (IOException)
                    {
                    }
                });
                var cikti = new MemoryStream();
                p.StandardOutput.BaseStream.CopyTo(cikti);
                p.WaitForExit();
                yaz.Wait();
                hata = hataOku.Result;
                kod = p.ExitCode;
                return cikti.ToArray();
            }
        }
    }
}
