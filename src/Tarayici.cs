using System;
using System.Diagnostics;

namespace SeldeTor
{
    internal static class Tarayici
    {
        public static bool Ac(string adres)
        {
            Uri u;
            if (string.IsNullOrEmpty(adres) || !Uri.TryCreate(adres, UriKind.Absolute, out u)
                || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps))
                return false;
            try
            {
                using (Process p = Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true })) { }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static string YardimAdresi(string kok)
        {
            string k = (kok ?? "").Trim().TrimEnd('/');
            if (k.Length == 0) k = Ayarlar.VarsayilanSunucu;
            return k + "/yardim/";
        }
    }
}
