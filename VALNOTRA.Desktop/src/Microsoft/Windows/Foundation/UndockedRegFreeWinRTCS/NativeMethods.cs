/*
 * Declares the native entry into the Windows App Runtime library that makes sure the runtime is
 * loaded, returning its int status.
 */
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal static class NativeMethods
    {
        [global::System.Runtime.InteropServices.DllImport("Microsoft.WindowsAppRuntime.dll", EntryPoint = "WindowsAppRuntime_EnsureIsLoaded", ExactSpelling = true, CharSet = global::System.Runtime.InteropServices.CharSet.Unicode)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
