using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace SeldeTor
{
    // E-posta programı (MAPI) yerine: dosyayı sistemin e-posta komutuna (xdg-email) verir.
    internal static class Eposta
    {
        public static void Ac(string yol, IntPtr sahip, Action<bool> bitti)
        {
            Task.Run(delegate
            {
                bool tamam = false;
                try
                {
                    ProcessStartInfo p = new ProcessStartInfo("xdg-email", "--attach \"" + yol + "\"");
                    p.UseShellExecute = false;
                    using (Process s = Process.Start(p))
                    {
                        s.WaitForExit();
                        tamam = s.ExitCode == 0;
                    }
                }
                catch (Exception)
                {
                    tamam = false;
                }
                bitti(tamam);
            });
        }
    }
}
