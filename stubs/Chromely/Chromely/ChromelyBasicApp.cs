// Stand-in for Chromely.ChromelyBasicApp and the native host (Chromely.NativeHost), which would
// create the Win32 frame window. This stand-in creates no native window: its handle is zero.
using Chromely.Core;
using Chromely.Core.Host;

namespace Chromely
{
    public class ChromelyBasicApp : ChromelyApp
    {
    }

    public class ChromelyNativeHost : IChromelyNativeHost
    {
        public IntPtr Handle { get; } = IntPtr.Zero;
    }
}
