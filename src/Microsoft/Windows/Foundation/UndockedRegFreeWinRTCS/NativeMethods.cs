/*
 * Declares a P/Invoke import of WindowsAppRuntime_EnsureIsLoaded from the Windows App Runtime DLL,
 * returning an int result.
 */
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

using System.Runtime.InteropServices;

internal static class NativeMethods
{
    [DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    internal static extern int WindowsAppRuntime_EnsureIsLoaded();
}
