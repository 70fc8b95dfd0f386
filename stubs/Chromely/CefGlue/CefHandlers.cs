// Stand-in for the Xilium.CefGlue handler base classes the app overrides.
namespace Xilium.CefGlue
{
    public abstract class CefLifeSpanHandler
    {
        internal void AfterCreated(CefBrowser browser) => OnAfterCreated(browser);
        internal bool Closing(CefBrowser browser) => DoClose(browser);
        internal void BeforeClose(CefBrowser browser) => OnBeforeClose(browser);

        protected virtual void OnAfterCreated(CefBrowser browser)
        {
        }

        protected virtual bool DoClose(CefBrowser browser)
        {
            return false;
        }

        protected virtual void OnBeforeClose(CefBrowser browser)
        {
        }

        /// <summary>
        /// Nothing calls this in the stub because no popups are opened; in CEF it runs before a
        /// popup browser is created.
        /// </summary>
        protected virtual bool OnBeforePopup(CefBrowser browser, CefFrame frame, string targetUrl, string targetFrameName,
            CefWindowOpenDisposition targetDisposition, bool userGesture, CefPopupFeatures popupFeatures, CefWindowInfo windowInfo,
            ref CefClient client, CefBrowserSettings settings, ref CefDictionaryValue extraInfo, ref bool noJavascriptAccess)
        {
            return false;
        }
    }

    public abstract class CefDisplayHandler
    {
        protected virtual bool OnAutoResize(CefBrowser browser, ref CefSize newSize)
        {
            return false;
        }
    }

    public abstract class CefDragHandler
    {
        protected virtual bool OnDragEnter(CefBrowser browser, CefDragData dragData, CefDragOperationsMask mask)
        {
            return false;
        }
    }

    public abstract class CefResourceRequestHandler
    {
        /// <summary>
        /// Passes a null callback, unlike CEF, which supplies one so the request can be continued
        /// later, so a handler here must answer at once.
        /// </summary>
        internal CefReturnValue BeforeResourceLoad(CefBrowser browser, CefFrame frame, CefRequest request)
            => OnBeforeResourceLoad(browser, frame, request, null);

        protected virtual CefReturnValue OnBeforeResourceLoad(CefBrowser browser, CefFrame frame, CefRequest request, CefRequestCallback callback)
        {
            return CefReturnValue.Continue;
        }

        protected abstract CefCookieAccessFilter GetCookieAccessFilter(CefBrowser browser, CefFrame frame, CefRequest request);
    }
}
