/*
 * Declares three enums, the one-method ICalistirKaydi contract and a COM import of the Windows
 * shell ICustomDestinationList interface, which builds taskbar jump lists. Callers of the COM
 * methods must follow the shell's order: BeginList, then appends, then CommitList or AbortList.
 */
using System;
using System.Runtime.InteropServices;

namespace SeldeTor
{
    enum DugmeBicimi { Ikincil, Birincil, Dolu, Ikon, Baglanti, Menu, Satir, Geri, Serit, Cip }
    enum GorselBicimi { Jpeg, Png, Ccitt, Katman }
    enum HalkaDurumu { Hazir, Bekle, Kapali, Yok, Baglaniyor }

    interface ICalistirKaydi
    {
        void Yaz(string komut);
    }

    /// <summary>
    /// The Guid is the interface's IID, and the methods must stay in this exact vtable order for
    /// COM calls to reach the right slots.
    /// </summary>
    [ComImport]
    [Guid("6332DEBF-87B5-4670-90C0-5E57B408A49E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface ICustomDestinationList
    {
        void SetAppID([MarshalAs(UnmanagedType.LPWStr)] string uygulama);
        /// <summary>
        /// PreserveSig returns the HRESULT as the int result so the caller can test it. Methods
        /// without it throw when the HRESULT reports failure.
        /// </summary>
        [PreserveSig]
        int BeginList(out uint enAzYer, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out object nesne);
        [PreserveSig]
        int AppendCategory([MarshalAs(UnmanagedType.LPWStr)] string bolum, [MarshalAs(UnmanagedType.Interface)] IObjectArray dizi);
        void AppendKnownCategory(int bolum);
        [PreserveSig]
        int AddUserTasks([MarshalAs(UnmanagedType.Interface)] IObjectArray dizi);
        void CommitList();
        void GetRemovedDestinations(ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out object nesne);
        void DeleteList([MarshalAs(UnmanagedType.LPWStr)] string uygulama);
        void AbortList();
    }
}
