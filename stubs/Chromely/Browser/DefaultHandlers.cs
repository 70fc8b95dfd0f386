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
        protected readonly IChromelyCommandTaskRunner _commandTaskRunner;
        protected readonly ChromiumBrowser _browser;

        public DefaultLifeSpanHandler(IChromelyConfiguration config, IChromelyCommandTaskRunner commandTaskRunner, IChromelyWindow window)
        {
            _config = config;
            _commandTaskRunner = commandTaskRunner;
            _browser = window as ChromiumBrowser;
        }

        protected override void OnAfterCreated(CefBrowser browser)
        {
            _browser?.OnBrowserAfterCreated(browser);
        }
    }

    public class DefaultDisplayHandler : CefDisplayHandler
    {
        protected readonly IChromelyConfiguration _config;
        protected readonly IChromelyWindow _window;

        public DefaultDisplayHandler(IChromelyConfiguration config, IChromelyWindow window)
        {
            _config = config;
            _window = window;
        }
    }

    public class DefaultDragHandler : CefDragHandler
    {
        protected readonly IChromelyConfiguration _config;

        public DefaultDragHandler(IChromelyConfiguration config)
        {
            _config = config;
        }
    }
}
