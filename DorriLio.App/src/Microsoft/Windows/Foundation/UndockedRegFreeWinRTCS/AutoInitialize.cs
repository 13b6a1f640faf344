/*
 * Before other code in the assembly runs, this sets the Windows App runtime base directory to the
 * app folder and then ensures that runtime is loaded.
 */
using System;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal class AutoInitialize
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void AccessWindowsAppSDK()
        {
            Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);
            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }
}
