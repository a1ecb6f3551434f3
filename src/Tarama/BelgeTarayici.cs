using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SeldeTor
{
    // Belge tarayıcısı (WIA) yerine: bu bilgisayarda tarayıcı bulunmaz.
    internal sealed class TarayiciBilgisi
    {
        public string Kimlik;
        public string Ad;
    }

    internal static class BelgeTarayici
    {
        public static List<TarayiciBilgisi> Tarayicilar()
        {
            return new List<TarayiciBilgisi>();
        }

        public static void TaraArkada(string kimlik, Action<List<byte[]>, string> bitti)
        {
            Task.Run(delegate { bitti(null, "Tarayıcı bulunamadı."); });
        }
    }
}
