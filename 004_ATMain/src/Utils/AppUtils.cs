/*
 * Routes the web UI to a path by calling window.pushNextRoute, only if the page defines it;
 * returns false when the executor or path is null.
 */
using Chromely.Core;
using System.Text.Json;

namespace ATMain.Utils
{
    public class AppUtils : IAppUtils
    {
        public bool NavigateTo(IChromelyJavaScriptExecutor jsExecutor, string? path)
        {
            if ((jsExecutor != null) && (path != null))
            {
                jsExecutor.ExecuteScript("window.pushNextRoute && window.pushNextRoute(" + JsonSerializer.Serialize("/" + path) + ");"); 
                return true;
            }
            return false;
        }
    }
}
