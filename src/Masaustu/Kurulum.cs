using System;
using System.Globalization;
using System.IO;
using Microsoft.Win32;

namespace SeldeTor
{
    internal static class Kurulum
    {
        internal static string VeriKlasoru()
        {
            Directory.CreateDirectory(Ayarlar.Klasor);
            return Ayarlar.Klasor;
        }

        internal static string BaslatMenusuKlasoru()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        }
    }

    internal sealed class HkcuKayitDefteri : IKayitDefteri
    {
        public object Oku(string anahtar, string ad)
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(anahtar))
                return k == null ? null : k.GetValue(ad);
        }

        public void Yaz(string anahtar, string ad, object deger, RegistryValueKind tur)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(anahtar))
                k.SetValue(ad, deger, tur);
        }

        public void DegerSil(string anahtar, string ad)
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(anahtar, true))
                if (k != null) k.DeleteValue(ad, false);
        }

        public void AnahtarSil(string anahtar)
        {
            Registry.CurrentUser.DeleteSubKeyTree(anahtar, false);
        }

        public void BossaSil(string anahtar)
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(anahtar))
            {
                if (k == null || k.SubKeyCount > 0 || k.ValueCount > 0) return;
            }
            Registry.CurrentUser.DeleteSubKey(anahtar, false);
        }
    }

    internal static class GelenBelgeMetni
    {
        internal static string Ozet(TaramaKaydi k)
        {
            string ad = TaramalarPenceresi.TurAdi(k.Tur);
            if (!string.IsNullOrEmpty(k.ListeAdi)) ad += " · " + k.ListeAdi;
            return ad + " · " + SayfaSaat(k);
        }

        internal static string KlasorOzeti(string dosyaAdi, TaramaKaydi k)
        {
            return dosyaAdi + " · " + SayfaSaat(k);
        }

        internal static string Ad(string gelenBelge)
        {
            switch (gelenBelge)
            {
                case Ayarlar.GelenBelgeAc: return "Taramalarda aç";
                case Ayarlar.GelenBelgeYazdir: return "Yazdır";
            }
            return "Bildirim göster";
        }

        static string SayfaSaat(TaramaKaydi k)
        {
            DateTime yerel = k.Zaman.Kind == DateTimeKind.Utc ? k.Zaman.ToLocalTime() : k.Zaman;
            return Math.Max(1, k.SayfaSayisi) + " sayfa · " + yerel.ToString("HH:mm", CultureInfo.InvariantCulture);
        }
    }
}
