/*
 * Drag handler that returns true from OnDragEnter for every drag, which tells CEF to cancel the
 * drag event instead of handling it.
 */
using Xilium.CefGlue;
using Chromely.Browser;
using Chromely.Core.Configuration;

namespace ATMain
{
    public class DragHandler : DefaultDragHandler
    {
        public DragHandler(IChromelyConfiguration config) : base(config)
        {
            
        }

        protected override bool OnDragEnter(CefBrowser browser, CefDragData dragData, CefDragOperationsMask mask)
        {
            return true;
        }

    }
}
