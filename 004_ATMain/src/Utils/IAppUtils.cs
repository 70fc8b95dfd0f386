using Chromely.Core;

namespace ATMain.Utils
{
    /// <summary>
    /// Utility functions related to the Chromely/CEF app
    /// </summary>
    public interface IAppUtils
    {
        /// <summary>
        /// Returns whether navigation to the given path in the web interface was started.
        /// </summary>
        bool NavigateTo(IChromelyJavaScriptExecutor jsExecutor, string path);
    }
}
