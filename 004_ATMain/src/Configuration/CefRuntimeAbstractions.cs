/*
 * Forwards the DPI-support request to CefRuntime.EnableHighDpiSupport behind a replaceable
 * interface.
 */
using Xilium.CefGlue;

namespace ATMain.Configuration
{
    public class CefRuntimeAbstractions : ICefRuntimeAbstractions
    {
        public void GetEnableDpiSupport()
        {
            CefRuntime.EnableHighDpiSupport();
        }
    }
}
