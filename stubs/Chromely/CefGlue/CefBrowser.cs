// Stand-in for Xilium.CefGlue's browser, host and frame. There is no renderer: a frame records the
// URL it loads (asking the resource-request handler first) and writes script it is given to the
// page's output line.
using System.Collections.Specialized;
using Chromely.Browser;

namespace Xilium.CefGlue
{
    public sealed class CefBrowser
    {
        private readonly CefBrowserHost _host;
        private readonly CefFrame _mainFrame;

        internal CefBrowser(ChromiumBrowser owner, bool isPopup, string frameName)
        {
            Owner = owner;
            IsPopup = isPopup;
            _host = new CefBrowserHost(this);
            _mainFrame = new CefFrame(this, frameName, isMain: true);
        }

        internal ChromiumBrowser Owner { get; }

        public bool IsPopup { get; }

        public CefBrowserHost GetHost() => _host;

        public CefFrame GetMainFrame() => _mainFrame;
    }

    public sealed class CefBrowserHost
    {
        private readonly CefBrowser _browser;

        internal CefBrowserHost(CefBrowser browser)
        {
            _browser = browser;
        }

        public bool IsClosed { get; private set; }

        /// <summary>No native browser window exists in the stand-in.</summary>
        public IntPtr GetWindowHandle() => IntPtr.Zero;

        /// <summary>No native browser window to focus in the stand-in.</summary>
        public void SetFocus(bool focus)
        {
        }

        /// <summary>No native browser window to resize in the stand-in.</summary>
        public void SetAutoResizeEnabled(bool enabled, CefSize minSize, CefSize maxSize)
        {
        }

        /// <summary>Asks the life-span handler (DoClose), then closes (OnBeforeClose) unless it took over.</summary>
        public void CloseBrowser(bool forceClose)
        {
            if (IsClosed)
            {
                return;
            }
            var lifeSpanHandler = _browser.Owner?.GetHandler<CefLifeSpanHandler>();
            if (lifeSpanHandler != null && lifeSpanHandler.Closing(_browser))
            {
                return;
            }
            IsClosed = true;
            lifeSpanHandler?.BeforeClose(_browser);
        }
    }

    public sealed class CefFrame
    {
        internal CefFrame(CefBrowser browser, string name, bool isMain)
        {
            Browser = browser;
            Name = name;
            IsMain = isMain;
        }

        public CefBrowser Browser { get; }
        public string Name { get; }
        public bool IsMain { get; }
        public string Url { get; private set; }

        public void ExecuteJavaScript(string code, string url, int line)
        {
            Browser.Owner?.OnScript(this, code);
        }

        public void LoadUrl(string url)
        {
            var request = new CefRequest { Url = url, ResourceType = IsMain ? CefResourceType.MainFrame : CefResourceType.SubFrame };
            var handler = Browser.Owner?.GetHandler<CefResourceRequestHandler>();
            if (handler != null && handler.BeforeResourceLoad(Browser, this, request) == CefReturnValue.Cancel)
            {
                return;
            }
            Url = request.Url;
            Browser.Owner?.OnFrameLoad(this);
        }
    }

    public sealed class CefRequest
    {
        private NameValueCollection _headers = new NameValueCollection();

        public string Url { get; set; }

        public CefResourceType ResourceType { get; internal set; }

        public NameValueCollection GetHeaderMap() => new NameValueCollection(_headers);

        public void SetHeaderMap(NameValueCollection headers)
        {
            _headers = new NameValueCollection(headers);
        }
    }
}
