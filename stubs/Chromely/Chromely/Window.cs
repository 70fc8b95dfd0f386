// Stand-in for Chromely.Window: the main window holding the browser. No native window is made;
// Create makes the browser, tells the life-span handler and loads the start URL; Close closes it.
using Chromely.Browser;
using Chromely.Core;
using Chromely.Core.Configuration;
using Chromely.Core.Host;
using Chromely.Interop;
using Xilium.CefGlue;

namespace Chromely
{
    public class Window : ChromiumBrowser, IChromelyWindow
    {
        public Window(IChromelyNativeHost nativeHost, IChromelyConfiguration config, ChromelyHandlersResolver handlersResolver)
            : base(nativeHost, config, handlersResolver)
        {
        }

        public bool IsClosed { get; private set; }

        public virtual void Create(IntPtr hostHandle, IntPtr winXID)
        {
            Browser = new CefBrowser(this, isPopup: false, frameName: string.Empty);
            GetHandler<CefLifeSpanHandler>()?.AfterCreated(Browser);
            Browser.GetMainFrame().LoadUrl(_config.StartUrl);
        }

        public virtual void Minimize()
        {
            if (OperatingSystem.IsWindows() && NativeHost.Handle != IntPtr.Zero)
            {
                User32.ShowWindow(NativeHost.Handle, User32.SW.SW_MINIMIZE);
            }
        }

        public virtual void Close()
        {
            Browser?.GetHost().CloseBrowser(true);
            IsClosed = true;
        }
    }
}
