/*
 * Display handler that, when CEF reports an auto-resize, moves and resizes embedded popup windows
 * to the rectangle stored for them in the popup manager, scaled by the window's DPI factor.
 */
using Xilium.CefGlue;
using Chromely.Browser;
using Chromely.Core.Configuration;
using Chromely.Core.Host;
using Chromely.Interop;
using ATMain.Utils;

namespace ATMain
{
    public class DisplayHandler : DefaultDisplayHandler
    {
        private readonly IEmbeddedPopupManager _popupManager;
        public DisplayHandler(IChromelyConfiguration config, IChromelyWindow window, IEmbeddedPopupManager popupManager) : base(config, window)
        {
            _popupManager = popupManager;
        }

        protected override bool OnAutoResize(CefBrowser browser, ref CefSize newSize)
        {
            // Only browsers that are registered as popup children and have a stored rectangle are
            // moved. The stored values are unscaled, so each coordinate goes through the scaling
            // factor of that window's handle.
            if (_popupManager.isChild(browser) && _popupManager.getSize(browser, out var size))
            {
                // Resize the popup window.
                var handle = browser.GetHost().GetWindowHandle();
                var scaling = DpiAwareness.getScalingFactor(handle);
                User32.SetWindowPos(handle, User32.HWND_TOP,
                    scaling.ScaleX(size.X),
                    scaling.ScaleY(size.Y),
                    scaling.ScaleX(size.Width),
                    scaling.ScaleY(size.Height),
                    User32.SWP.SWP_FRAMECHANGED);
            }

            // Returning true for every browser tells CEF the resize was handled, so CEF's default
            // handling never runs.
            return true;
        }
    }
}
