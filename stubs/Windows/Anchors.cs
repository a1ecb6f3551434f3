// Stands in for WinRT namespaces that the code only imports (no members used): each needs one type to exist.
namespace Windows.Media.Capture
{
    internal static class AdAlani
    {
    }
}

namespace Windows.Media.MediaProperties
{
    internal static class AdAlani
    {
    }
}

namespace System.Runtime.WindowsRuntime
{
    internal static class AdAlani
    {
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
    }
}
