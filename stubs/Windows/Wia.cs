// Stands in for WIA's automation objects (Interop.WIA): devices and scans handed to SANE's scanimage (Debian's sane-utils).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Windows;

namespace WIA
{
    public enum WiaDeviceType
    {
        ScannerDeviceType = 1,
        CameraDeviceType = 2
    }

    public sealed class DeviceManager
    {
        public DeviceInfos DeviceInfos
        {
            get
            {
                var bulunan = new List<DeviceInfo>();
                string liste = Encoding.UTF8.GetString(Sane.Calistir("-f \"%d\t%t\t%v %m (%d)%n\""));
                foreach (string satir in liste.Split('\n'))
                {
                    string[] p = satir.Split('\t');
                    if (p.Length == 3) bulunan.Add(new DeviceInfo(p[0], p[1].Contains("camera") ? WiaDeviceType.CameraDeviceType : WiaDeviceType.ScannerDeviceType, p[2]));
                }
                return new DeviceInfos(bulunan);
            }
        }
    }

    public sealed class DeviceInfos : IEnumerable
    {
        private readonly List<DeviceInfo> aygitlar;

        internal DeviceInfos(List<DeviceInfo> aygitlar)
        {
            this.aygitlar = aygitlar;
        }

        public IEnumerator GetEnumerator()
        {
            return aygitlar.GetEnumerator();
        }
    }

    public sealed class DeviceInfo
    {
        private readonly Properties ozellikler = new Properties();

        internal DeviceInfo(string kimlik, WiaDeviceType tur, string ad)
        {
            DeviceID = kimlik;
            Type = tur;
            ozellikler.Ekle("Name", ad);
        }

        public string DeviceID { get; private set; }

        public WiaDeviceType Type { get; private set; }

        public Properties Properties
        {
            get { return ozellikler; }
        }

        public Device Connect()
        {
            return new Device(DeviceID, Encoding.UTF8.GetString(Sane.Calistir("-d " + Sane.Tirnak(DeviceID) + " -A")));
        }
    }

    public sealed class Device
    {
        private readonly Properties ozellikler = new Properties();
        private readonly Item oge;

        // WIA_DPS_DOCUMENT_HANDLING_STATUS (3087): besleyicili aygıtın besleyicisi hazır sayılır; SELECT (3088): 2 cam, 1 besleyici.
        internal Device(string kimlik, string secenekler)
        {
            string besleyici = null;
            foreach (string satir in secenekler.Split('\n'))
            {
                string s = satir.Trim();
                if (!s.StartsWith("--source ")) continue;
                foreach (string kaynak in s.Substring(9).Split('[')[0].Trim().Split('|'))
                    if (kaynak.IndexOf("feeder", StringComparison.OrdinalIgnoreCase) >= 0 || kaynak.StartsWith("ADF")) { besleyici = kaynak; break; }
            }
            ozellikler.Ekle("3087", besleyici != null ? 1 : 2);
            ozellikler.Ekle("3088", 2);
            oge = new Item(kimlik, besleyici, ozellikler);
        }

        public Properties Properties
        {
            get { return ozellikler; }
        }

        public Items Items
        {
            get { return new Items(oge); }
        }
    }

    public sealed class Items
    {
        private readonly Item oge;

        internal Items(Item oge)
        {
            this.oge = oge;
        }

        public Item this[int Index]
        {
            get
            {
                if (Index != 1) throw new ArgumentOutOfRangeException("Index");
                return oge;
            }
        }
    }

    public sealed class Item
    {
        private const string BicimPng = "{B96B3CAF-0728-11D3-9D7B-0000F81EF32E}";
        private static readonly string[] Kipler = { null, "Color", "Gray", null, "Lineart" };
        private readonly string kimlik, besleyici;
        private readonly Properties aygit;
        private readonly Properties ozellikler = new Properties();
        private Queue<byte[]> bekleyen;

        // WIA_IPS_CUR_INTENT (6146): 1 renkli, 2 gri, 4 metin; WIA_IPS_XRES/YRES (6147/6148): dpi.
        internal Item(string kimlik, string besleyici, Properties aygit)
        {
            this.kimlik = kimlik;
            this.besleyici = besleyici;
            this.aygit = aygit;
            ozellikler.Ekle("6146", 0);
            ozellikler.Ekle("6147", 0);
            ozellikler.Ekle("6148", 0);
        }

        public Properties Properties
        {
            get { return ozellikler; }
        }

        public object Transfer(string FormatID)
        {
            if (!string.Equals(FormatID, BicimPng, StringComparison.OrdinalIgnoreCase))
                throw new COMException("Biçim desteklenmiyor: " + FormatID, unchecked((int)0x80070057));
            var a = new StringBuilder("-d " + Sane.Tirnak(kimlik) + " --format=png");
            int kip = Deger("6146"), dpi = Math.Max(Deger("6147"), Deger("6148"));
            if (kip > 0 && kip < Kipler.Length && Kipler[kip] != null) a.Append(" --mode ").Append(Kipler[kip]);
            if (dpi > 0) a.Append(" --resolution ").Append(dpi);
            if (besleyici == null || (Convert.ToInt32(aygit.Deger("3088")) & 1) == 0) return new ImageFile(Sane.Calistir(a.ToString()));
            if (bekleyen == null)
            {
                string klasor = Path.Combine(Path.GetTempPath(), "wia-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(klasor);
                try
                {
                    Sane.Calistir(a.Append(" --source ").Append(Sane.Tirnak(besleyici)).Append(" --batch=").Append(Sane.Tirnak(Path.Combine(klasor, "%d.png"))).ToString());
                    bekleyen = new Queue<byte[]>();
                    for (int i = 1; File.Exists(Path.Combine(klasor, i + ".png")); i++) bekleyen.Enqueue(File.ReadAllBytes(Path.Combine(klasor, i + ".png")));
                }
                finally
                {
                    Directory.Delete(klasor, true);
                }
            }
            if (bekleyen.Count > 0) return new ImageFile(bekleyen.Dequeue());
            bekleyen = null;
            throw new COMException("Besleyicide kâğıt yok.", Sane.KagitYok);
        }

        private int Deger(string ad)
        {
            return Convert.ToInt32(ozellikler.Deger(ad));
        }
    }

    public sealed class Properties
    {
        private readonly Dictionary<string, Property> ozellikler = new Dictionary<string, Property>();

        internal void Ekle(string ad, object deger)
        {
            ozellikler[ad] = new Property(deger);
        }

        internal object Deger(string ad)
        {
            return ozellikler[ad].get_Value();
        }

        public Property get_Item(ref object Index)
        {
            Property p;
            if (!ozellikler.TryGetValue(Convert.ToString(Index), out p)) throw new COMException("Özellik yok: " + Index, unchecked((int)0x80004005));
            return p;
        }
    }

    public sealed class Property
    {
        private object deger;

        internal Property(object deger)
        {
            this.deger = deger;
        }

        public object get_Value()
        {
            return deger;
        }

        public void set_Value(ref object Value)
        {
            deger = Value;
        }
    }

    public sealed class ImageFile
    {
        private readonly Vector veri;

        internal ImageFile(byte[] baytlar)
        {
            veri = new Vector(baytlar);
        }

        public Vector FileData
        {
            get { return veri; }
        }
    }

    public sealed class Vector
    {
        private readonly byte[] baytlar;

        internal Vector(byte[] baytlar)
        {
            this.baytlar = baytlar;
        }

        public object get_BinaryData()
        {
            return baytlar;
        }
    }

    internal static class Sane
    {
        public const int KagitYok = unchecked((int)0x80210003);

        public static string Tirnak(string s)
        {
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        // scanimage'in hatası WIA'nın hata koduna: kâğıt bitti, sıkıştı, meşgul; gerisi genel hata.
        public static byte[] Calistir(string argumanlar)
        {
            string hata;
            int kod;
            byte[] cikti = Surec.Calistir("scanimage", argumanlar, null, out hata, out kod);
            if (kod == 0) return cikti;
            string h = hata.Trim();
            int wia = h.Contains("out of documents") ? KagitYok : h.Contains("jammed") ? unchecked((int)0x80210002)
                : h.Contains("busy") ? unchecked((int)0x80210006) : unchecked((int)0x80004005);
            throw new COMException(h, wia);
        }
    }
}
