// Stand-in for the Windows App Runtime loader (Microsoft.WindowsAppRuntime.dll's
// WindowsAppRuntime_EnsureIsLoaded), which is not served here. Uno's WinUI runs in-process from
// the app's own packages, so there is no runtime to load and the call reports success (S_OK).
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

internal static class NativeMethods
{
    internal static int WindowsAppRuntime_EnsureIsLoaded() => 0;
}
