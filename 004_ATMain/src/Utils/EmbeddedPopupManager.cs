/*
 * Keeps a table of embedded popup browsers keyed by name, holding each popup's rectangle and, once
 * known, its native window handle. Entries are created with Add and filled in later with
 * setWindowHandle; a browser is matched to its entry through its main frame's name, and either
 * Remove overload drops it.
 */
using Xilium.CefGlue;

namespace ATMain.Utils
{
    using System.Collections.Generic;

    public class PopupItem
    {
        public CefRectangle rect { get; set; }
        public IntPtr windowHandle { get; set; }
    }

    public class EmbeddedPopupManager : IEmbeddedPopupManager, IDisposable
    {
        /// <summary>
        /// Keys are popup names, which must equal the popup browser's main frame name for isChild
        /// and getSize to match; Add uses TryAdd, so a duplicate name keeps the first rectangle.
        /// </summary>
        protected Dictionary<string, PopupItem> _childPopupSizeLookup;
        public EmbeddedPopupManager()
        {
            _childPopupSizeLookup = new Dictionary<string, PopupItem>();
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
        
        public bool isChild(CefBrowser browser)
        {
            CefFrame frm = browser.GetMainFrame();
            return browser.IsPopup && _childPopupSizeLookup.ContainsKey(frm.Name);
        }

        public bool getSize(CefBrowser browser, out CefRectangle childRect)
        {
            CefFrame frm = browser.GetMainFrame();
            bool retValue = _childPopupSizeLookup.TryGetValue(frm.Name, out PopupItem? popupItem);
            // When the name is not found, childRect is the default all-zero rectangle and false is
            // returned.
            childRect = popupItem?.rect ?? default;
            return retValue;
        }

        public bool getWindowHandle(string name, out IntPtr windowHandle)
        {
            windowHandle = IntPtr.Zero;
            bool retValue = _childPopupSizeLookup.TryGetValue(name, out PopupItem popupItem);
            if(popupItem != null)
            {
                windowHandle = popupItem.windowHandle;
            }

            return retValue;
        }

        public void Add(string name, CefRectangle childRect)
        {
            PopupItem popupItem = new PopupItem { rect = childRect };
            _childPopupSizeLookup.TryAdd(name, popupItem);
        }

        public bool Remove(string name)
        {
            return _childPopupSizeLookup.Remove(name);
        }

        public bool Remove(CefBrowser browser)
        {
            CefFrame frm = browser.GetMainFrame();
            return _childPopupSizeLookup.Remove(frm.Name);
        }

        /// <summary>
        /// Only updates entries already added; an unknown name is ignored. PopupItem is a class, so
        /// the reassignment stores the same object again.
        /// </summary>
        public void setWindowHandle(string name, IntPtr windowHandle)
        {
            _childPopupSizeLookup.TryGetValue(name, out PopupItem? popupItem);
            if (popupItem != null)
            {
                popupItem.windowHandle = windowHandle;
                _childPopupSizeLookup[name] = popupItem;
            }
        }
    }
}
