using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace SeldeTor
{
    // Belge tarayıcısı, WIA'nın otomasyon nesneleriyle: aygıt yöneticisi → tarayıcılar → bağlan → öğenin görüntüsünü aktar → dosyanın baytları.
    internal sealed class TarayiciBilgisi
    {
        public string Kimlik;
        public string Ad;
    }

    internal static class BelgeTarayici
    {
        private const string BicimPng = "{B96B3CAF-0728-11D3-9D7B-0000F81EF32E}";
        private const int KagitYok = unchecked((int)0x80210003);

        public static List<TarayiciBilgisi> Tarayicilar()
        {
            var bulunan = new List<TarayiciBilgisi>();
            var yonetici = new WIA.DeviceManager();
            foreach (WIA.DeviceInfo d in yonetici.DeviceInfos)
            {
                if (d.Type != WIA.WiaDeviceType.ScannerDeviceType) continue;
                object ad = "Name";
                bulunan.Add(new TarayiciBilgisi { Kimlik = d.DeviceID, Ad = Convert.ToString(d.Properties.get_Item(ref ad).get_Value()) });
            }
            return bulunan;
        }

        // Besleyicide kâğıt varsa tüm sayfaları, yoksa camdan bir sayfa tarar.
        public static void TaraArkada(string kimlik, Action<List<byte[]>, string> bitti)
        {
            var arka = new Thread(delegate()
            {
                var sayfalar = new List<byte[]>();
                string hata = null;
                try
                {
                    hata = Tara(kimlik, sayfalar);
                }
                catch (COMException ex)
                {
                    if (ex.ErrorCode != KagitYok || sayfalar.Count == 0) hata = Neden(ex.ErrorCode, ex.Message);
                }
                catch (Exception ex)
                {
                    hata = "Taranamadı: " + ex.Message;
                }
                bitti(sayfalar, hata);
            });
            arka.IsBackground = true;
            arka.SetApartmentState(ApartmentState.STA);
            arka.Start();
        }

        private static string Tara(string kimlik, List<byte[]> sayfalar)
        {
            WIA.Device aygit = null;
            foreach (WIA.DeviceInfo d in new WIA.DeviceManager().DeviceInfos)
                if (aygit == null && d.DeviceID == kimlik) aygit = d.Connect();
            if (aygit == null) return "Tarayıcı bulunamadı. Tarayıcının açık ve bağlı olduğunu denetleyin.";
            bool besleyici = false;
            try { besleyici = (Convert.ToInt32(Ozellik(aygit.Properties, "3087").get_Value()) & 1) != 0; }
            catch (Exception) { }
            if (besleyici) Ayarla(aygit.Properties, "3088", 1);
            WIA.Item oge = aygit.Items[1];
            Ayarla(oge.Properties, "6146", 1);
            Ayarla(oge.Properties, "6147", 300);
            Ayarla(oge.Properties, "6148", 300);
            do
            {
                var dosya = (WIA.ImageFile)oge.Transfer(BicimPng);
                sayfalar.Add((byte[])dosya.FileData.get_BinaryData());
            }
            while (besleyici);
            return null;
        }

        private static WIA.Property Ozellik(WIA.Properties ozellikler, object kimlik)
        {
            return ozellikler.get_Item(ref kimlik);
        }

        private static void Ayarla(WIA.Properties ozellikler, string kimlik, object deger)
        {
            try { Ozellik(ozellikler, kimlik).set_Value(ref deger); }
            catch (Exception) { }
        }

        private static string Neden(int kod, string ileti)
        {
            switch (kod)
            {
                case KagitYok: return "Besleyicide kâğıt yok.";
                case unchecked((int)0x80210002): return "Kâğıt sıkıştı.";
                case unchecked((int)0x80210006): return "Tarayıcı meşgul.";
                case unchecked((int)0x80210005): return "Tarayıcı kapalı ya da bağlı değil.";
                default: return "Taranamadı: " + ileti;
            }
        }
    }
}
