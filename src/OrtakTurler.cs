/*
 * Declares shared contracts for the rest of the program: a registry access interface, interop
 * structs and a COM collection interface whose layouts must match native memory, and the enums and
 * delegates passed between components. No code runs here, so changes matter for binary layout and
 * for callers that switch on these values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
namespace SeldeTor
{
    interface IKayitDefteri
    {
        object Oku(string anahtar, string ad);
        /// <summary>
        /// Omitting the kind writes a string value.
        /// </summary>
        void Yaz(string anahtar, string ad, object deger, RegistryValueKind tur = RegistryValueKind.String);
        void DegerSil(string anahtar, string ad);
        void AnahtarSil(string anahtar);
        void BossaSil(string anahtar);
    }
    /// <summary>
    /// The 4-byte packing puts Kimlik right after the 16-byte GUID, giving a 20-byte key.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    struct OzellikAnahtari
    {
        public Guid Bicim;
        public uint Kimlik;
    }
    /// <summary>
    /// The type tag at offset 0 and the pointer at offset 8, within 24 bytes, must stay where they
    /// are because the native value is read at those positions.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    struct OzellikDegeri
    {
        [FieldOffset(0)] public ushort Tur;
        [FieldOffset(8)] public IntPtr Isaretci;
    }
    /// <summary>
    /// Methods follow the native vtable order, so reordering them would call the wrong slot.
    /// </summary>
    [ComImport]
    [Guid("5632B1A4-E38A-400A-928A-D4CD63230295")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IObjectCollection
    {
        void GetCount(out uint sayi);
        void GetAt(uint sira, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out object nesne);
        void AddObject([MarshalAs(UnmanagedType.Interface)] object nesne);
        void AddFromArray([MarshalAs(UnmanagedType.Interface)] IObjectArray kaynak);
        void RemoveObjectAt(uint sira);
        void Clear();
    }
    public enum YazmaSonucu { Yazildi, Yazilamadi, TusIzinsiz }
    public interface IYazici { YazmaSonucu Yaz(IList<Parca> parcalar); }
    enum SekmeSonucu { Yok, Eklendi, Vardi, EskiKapandi, Dolu }
    delegate void SayfaFareIsleyici(int sayfa, PointF mm, MouseEventArgs e);
    delegate void SayfaSirasiIsleyici(int eski, int yeni);
    public enum MotorDurumu {
        Baslangic,
        Baslatiliyor,
        QrBekliyor,
        TelefonOnayiBekleniyor,
        Bagli,
        SunucuYok,
        AbonelikKapali,
        BaskaCihazdaAcildi,
        OturumKapandi
    }
    enum SigdirKipi { Yok, Sayfa, Genislik }
    enum SigdirDuzen { Fotokopi, Siki, Toplu, Alt, Ayri, Otomatik, Serit }
    enum YerlesmeKarari { Yok, Kur, KaliciyiAc }
    delegate Image YerlesimGorseli(SigdirYerlesim y);
}
