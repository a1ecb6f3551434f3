// Stands in for a person's phone and server console: hosts the stand-in server and drives the stand-in phone from stdin.
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace SeldeTor.Sunucu
{
    internal static class Program
    {
        private static int Main()
        {
            using (SahteSunucu sunucu = new SahteSunucu())
            using (SahteTelefon telefon = new SahteTelefon())
            {
                sunucu.Gunluk += iz => Console.Error.WriteLine("  " + iz);
                Console.WriteLine(sunucu.Kok);
                Console.WriteLine("Komutlar: esle <karekod metni> | oku <metin> | belge [dosya] | cek [dosya] | duyuru <başlık> | <metin> | cikis");
                string satir;
                while ((satir = Console.ReadLine()) != null)
                {
                    string[] p = satir.Trim().Split(new[] { ' ' }, 2);
                    string arg = p.Length > 1 ? p[1].Trim() : "";
                    try
                    {
                        switch (p[0])
                        {
                            case "esle":
                                telefon.Esle(arg);
                                Console.WriteLine(telefon.Bagli ? "Eşlendi, aktarıcıya bağlı." : "Eşlendi; aktarıcıya bağlanılamadı (abonelik?).");
                                break;
                            case "oku":
                                if (!telefon.Bagli) telefon.Baglan();
                                Dictionary<string, object> sonuc = telefon.SonucBekle(telefon.Yaz(arg), 15000);
                                Console.WriteLine(sonuc != null ? new JavaScriptSerializer().Serialize(sonuc) : "Yanıt gelmedi.");
                                break;
                            case "belge":
                                if (!telefon.Bagli) telefon.Baglan();
                                byte[] belge = arg.Length == 0 ? SahteTelefon.BelgeYap("Deneme belgesi", SahteTelefon.OrnekJpeg("SeldeTor deneme belgesi"))
                                    : arg.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || arg.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)
                                    ? SahteTelefon.BelgeYap(Path.GetFileNameWithoutExtension(arg), File.ReadAllBytes(arg)) : File.ReadAllBytes(arg);
                                SkaOnayi a = telefon.SkaBekle(telefon.BelgeGonder(belge), 30000);
                                Console.WriteLine(a == null ? "Yanıt gelmedi." : a.Durum == 1 ? "Belge alındı." : "Belge reddedildi (kod " + a.Kod + ").");
                                break;
                            case "cek":
                                if (!telefon.Bagli) telefon.Baglan();
                                byte[] gonderi = telefon.Cek(arg.Length == 0 ? null : File.ReadAllBytes(arg), 0);
                                SkaOnayi c = gonderi != null ? telefon.SkaBekle(gonderi, 30000) : null;
                                Console.WriteLine(gonderi == null ? "Açık çekim isteği yok." : c == null ? "Yanıt gelmedi." : c.Durum == 1 ? "Çekim alındı." : "Çekim reddedildi (kod " + c.Kod + ").");
                                break;
                            case "duyuru":
                                string[] d = arg.Split(new[] { '|' }, 2);
                                Console.WriteLine("Duyuru " + sunucu.DuyuruEkle(d[0].Trim(), d.Length > 1 ? d[1].Trim() : "") + " eklendi.");
                                break;
                            case "cikis":
                                return 0;
                            case "":
                                break;
                            default:
                                Console.WriteLine("Bilinmeyen komut.");
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Hata: " + e.Message);
                    }
                }
            }
            return 0;
        }
    }
}
