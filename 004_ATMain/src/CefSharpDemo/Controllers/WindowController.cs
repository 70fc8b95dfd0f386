/*
 * Chromely controller that maps the /minimize and /close command routes to the injected window;
 * the query parameters are accepted but not read.
 */
using System.Collections.Generic;
using Chromely.Core.Configuration;
using Chromely.Core.Host;
using Chromely.Core.Network;

namespace CefSharpDemo.Controllers
{
    [ControllerProperty(Name = "WindowController")]
    public class WindowController : ChromelyController
    {
        private readonly IChromelyConfiguration _config;
        private readonly IChromelyWindow _window;
        public WindowController(IChromelyConfiguration config, IChromelyWindow window)
        {
            _config = config;
            _window = window;
        }

        [CommandAction(RouteKey = "/minimize")]
        public void Minimize(IDictionary<string, string> queryParameters)
        {
            // Because of the null-conditional call, both commands do nothing when no window was
            // supplied.
            _window?.Minimize();
        }

        [CommandAction(RouteKey = "/close")]
        public void Close(IDictionary<string, string> queryParameters)
        {
            _window?.Close();
        }
    }
}
