// Stand-in for Chromely.ChromelyBasicApp and the native host (Chromely.NativeHost), which would
// create the Win32 frame window. This stand-in creates no native window: on Windows its handle is
// the process's console window (kernel32 GetConsoleWindow), elsewhere zero.
using Chromely.Core;
using Chromely.Core.Host;
using Chromely.Interop;

namespace Chromely
{
    public class ChromelyBasicApp : ChromelyApp
    {
    }

    public class ChromelyNativeHost : IChromelyNativeHost
    {
        public IntPtr Handle { get; } = OperatingSystem.IsWindows() ? Kernel32.GetConsoleWindow() : IntPtr.Zero;
    }
}
