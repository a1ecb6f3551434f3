using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SeldeTor
{
    [ComImport]
    [Guid("92CA9DCD-5622-4BBA-A805-5E9F541BD8C9")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IObjectArray
    {
    }

    [ComImport]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder yol, int boy, IntPtr bulunan, uint bayrak);
        void GetIDList(out IntPtr liste);
        void SetIDList(IntPtr liste);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder ad, int boy);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string ad);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder klasor, int boy);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string klasor);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder arguman, int boy);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguman);
        void GetHotkey(out short tus);
        void SetHotkey(short tus);
        void GetShowCmd(out int kip);
        void SetShowCmd(int kip);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder yol, int boy, out int sira);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string yol, int sira);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string yol, uint ayrilmis);
        void Resolve(IntPtr pencere, uint bayrak);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string yol);
    }

    [ComImport]
    [Guid("886D8EEB-8CF2-4446-8D02-CDBA1DBDCF99")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IPropertyStore
    {
        void GetCount(out uint sayi);
        void GetAt(uint sira, out OzellikAnahtari anahtar);
        void GetValue(ref OzellikAnahtari anahtar, out OzellikDegeri deger);
        void SetValue(ref OzellikAnahtari anahtar, ref OzellikDegeri deger);
        void Commit();
    }

    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    class ShellLinkNesnesi
    {
    }

    [ComImport]
    [Guid("77F10CF0-3DB5-4966-B520-B7C54FD35ED6")]
    class DestinationListNesnesi
    {
    }

    [ComImport]
    [Guid("2D3468C1-36A7-43B6-AC24-D3F02FD9607A")]
    class NesneDizisiNesnesi
    {
    }
}
