/*
 * Lifespan handler that manages embedded popup windows and routes external links. OnBeforePopup
 * records the rectangle requested for embedded-window popups and creates them as DPI-scaled child
 * windows of the native host. OnAfterCreated then fixes their auto-resize size and stores their
 * window handle, and DoClose removes and destroys them. Other popups are either sent to an
 * external browser through IUriLauncher or cancelled, while the main browser keeps the base
 * handling.
 */
using GarreDex.interfaces;
using ATMain.Utils;
using Chromely.Browser;
using Chromely.Core.Configuration;
using Chromely.Core.Host;
using Chromely.Core.Network;
using Chromely.Interop;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xilium.CefGlue;

namespace ATMain
{
    public class LifeSpanHandler : DefaultLifeSpanHandler
    {
        private readonly IEmbeddedPopupManager _popupManager;
        private readonly ILogger<LifeSpanHandler> _logger;
        private readonly IConfiguration _configuration;
        private readonly IUriLauncher _uriLauncher;

        public LifeSpanHandler(IConfiguration config, IChromelyConfiguration chromelyConfig, IChromelyCommandTaskRunner commandTaskRunner, IChromelyWindow window, IEmbeddedPopupManager popupManager, ILogger<LifeSpanHandler> logger, IUriLauncher uriLauncher) : base(chromelyConfig, commandTaskRunner, window)
        {
            _popupManager = popupManager;
            _logger = logger;
            _configuration = config;
            _uriLauncher = uriLauncher;
        }

        protected override bool DoClose(CefBrowser browser)
        {
            // Popup children are torn down here, and returning true tells CEF the close is
            // handled. Only the main browser falls through to the default close.
            if (_popupManager.isChild(browser))
            {
                _popupManager.Remove(browser);
                User32.DestroyWindow(browser.GetHost().GetWindowHandle());
                return true;
            }

            _logger.LogInformation("DoClose called");
            return false /* close the browser window */ ;
        }

        protected override void OnAfterCreated(CefBrowser browser)
        {
            if (_popupManager.isChild(browser))
            {
                // Using the stored size as both minimum and maximum keeps auto-resize at the
                // rectangle recorded in OnBeforePopup; DisplayHandler.OnAutoResize then places the
                // window.
                _popupManager.getSize(browser, out var size);
                var cefSize = new CefSize(size.Width, size.Height);
                browser.GetHost().SetAutoResizeEnabled(true, cefSize, cefSize);

                var name = browser.GetMainFrame().Name;
                var handle = browser.GetHost().GetWindowHandle();

                // The handle is stored under the popup's main frame name so it can be looked up by
                // that name later.
                _popupManager.setWindowHandle(name, handle);
                return;
            }
            
            base.OnAfterCreated(browser);
        }

        protected override void OnBeforeClose(CefBrowser browser)
        {
            _logger.LogInformation("OnBeforeClose called");
            base.OnBeforeClose(browser);
        }

        protected override bool OnBeforePopup(CefBrowser browser,
            CefFrame frame,
            string targetUrl,
            string targetFrameName,
            CefWindowOpenDisposition targetDisposition,
            bool userGesture,
            CefPopupFeatures popupFeatures,
            CefWindowInfo windowInfo,
            ref CefClient client,
            CefBrowserSettings settings,
            ref CefDictionaryValue extraInfo,
            ref bool noJavascriptAccess)
        {

            if (_config?.UrlSchemes?.IsUrlRegisteredExternalBrowserScheme(targetUrl) == true)
            {
                // The browser id is the text after the last "browser=", so ...&browser=X gives X.
                // If that marker is missing, Split returns the whole URL, which does not parse as
                // a BrowserID.
                var browserId = targetUrl.Split("browser=").Last();
                // The lazy group stops at the first & after ssdcat=, so ssdcat=12&browser=X yields
                // 12. If no & follows, the match fails and the id is an empty string.
                var ssdcatId = Regex.Match(targetUrl, "ssdcat=(.+?)&").Groups[1].Value;

                // A specific browser is requested only when the browser id parses and the ssdcat
                // id equals the configured onboarding add-extension id; otherwise the URI is
                // launched without a browser choice.
                if (Enum.TryParse(typeof(BrowserID), browserId, out object id) && ssdcatId == _configuration["SSDCatID:Onboarding:AddExtension"])
                {
                    _uriLauncher.Launch(new Uri(targetUrl), ((BrowserID)id));
                }
                else
                {
                    _uriLauncher.Launch(new Uri(targetUrl));
                }

                // Returning true cancels the CEF popup, since the URL has already gone to the
                // external launcher.
                return true;
            }

            if (!string.IsNullOrEmpty(targetFrameName) && targetFrameName.Contains("embedded-window"))
            {
                // Here we're just storing the embedded window properties so they can be applied once the browser window is created.
                var nativeHost = _browser.NativeHost;
                // Missing popup feature values become 0. The popup manager keeps this unscaled
                // rectangle, and the scaled copy below is used to create the child window.
                var windowProps = new CefRectangle(popupFeatures.X ?? 0, popupFeatures.Y ?? 0, 
                                                    popupFeatures.Width ?? 0, popupFeatures.Height ?? 0);
                _popupManager.Add(targetFrameName, windowProps);

                var scaling = DpiAwareness.getScalingFactor(nativeHost.Handle);
                _logger.LogInformation("DPI Scale  X:{xDPI}  Y:{yDPI}", scaling.xDPI, scaling.yDPI);

                var windowPropsScaled = new CefRectangle(
                    scaling.ScaleX(popupFeatures.X ?? 0),
                    scaling.ScaleY(popupFeatures.Y ?? 0),
                    scaling.ScaleX(popupFeatures.Width ?? 0),
                    scaling.ScaleY(popupFeatures.Height ?? 0));

                windowInfo.SetAsChild(nativeHost.Handle, windowPropsScaled);
                return base.OnBeforePopup(browser, frame, targetUrl, targetFrameName, targetDisposition, userGesture, popupFeatures, windowInfo, ref client, settings, ref extraInfo, ref noJavascriptAccess);
            }

            // Any other popup is cancelled.
            return true;
        }
    }
}
