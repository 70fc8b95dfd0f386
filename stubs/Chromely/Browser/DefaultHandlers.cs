// Stand-in for Chromely.Browser.DefaultLifeSpanHandler, DefaultDisplayHandler and DefaultDragHandler.
using Chromely.Core.Configuration;
using Chromely.Core.Host;
using Chromely.Core.Network;
using Xilium.CefGlue;

namespace Chromely.Browser
{
    public class DefaultLifeSpanHandler : CefLifeSpanHandler
    {
        protected readonly IChromelyConfiguration _config;
        protected readonly ChromiumBrowser _browser;

        public DefaultLifeSpanHandler(IChromelyConfiguration config, IChromelyCommandTaskRunner commandTaskRunner, IChromelyWindow window)
        {
            _config = config;
            _browser = window as ChromiumBrowser;
        }

        protected override void OnAfterCreated(CefBrowser browser)
        {
            _browser?.OnBrowserAfterCreated(browser);
        }
    }

    public class DefaultDisplayHandler : CefDisplayHandler
    {
        public DefaultDisplayHandler(IChromelyConfiguration config, IChromelyWindow window)
        {
        }
    }

    /// <summary>
    /// Overrides nothing in this stub, unlike Chromely's drag handler, which tracks draggable
    /// regions for frameless windows.
    /// </summary>
    public class DefaultDragHandler : CefDragHandler
    {
        public DefaultDragHandler(IChromelyConfiguration config)
        {
        }
    }
}
