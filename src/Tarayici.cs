using System;
using System.Diagnostics;

namespace SeldeTor
{
    internal static class Tarayici
    {
        public static bool Ac(string adres)
        {
            if (string.IsNullOrEmpty(adres)) return false;
            try
            {
                using (Process.Start(new ProcessStartInfo(adres) { UseShellExecute = true })) { }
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
