/*
 * Declares tracking of embedded child popups by name: their rectangles and window handles, lookup
 * from a CEF browser, and removal by name or browser.
 */
using System;
using Xilium.CefGlue;

namespace ATMain.Utils
{
    public interface IEmbeddedPopupManager : IDisposable
    {
        bool isChild(CefBrowser browser);

        bool getSize(CefBrowser browser, out CefRectangle childRect);

        bool getWindowHandle(String name, out IntPtr windowHandle);

        void Add(string name, CefRectangle childRect);

        bool Remove(string name);

        bool Remove(CefBrowser browser);

        void setWindowHandle(String name, IntPtr windowHandle);
    }
}
