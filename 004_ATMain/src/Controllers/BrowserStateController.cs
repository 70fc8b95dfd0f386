/*
 * Reports browser state to the Chromely UI through two routes. getBrowserData returns one
 * BrowserInfo per browser in the fixed order Chrome, Firefox, Edge. Each entry combines a display
 * string and an install check from the BrowserState entries in _browsers with the extension state
 * from IExtensionStateReader. getDefaultBrowser asks BrowserState for the system default and
 * returns its display string under the key defaultBrowser. A browser missing from _browsers is
 * reported as "unsupported" and not installed instead of failing the request.
 */
using System;
using System.Collections.Generic;
using ATCore.Components.BrowserProtection;
using GarreDex.interfaces;
using ElnoVan;
using Chromely.Core.Network;
using Microsoft.Extensions.Logging;

namespace ATMain.Controllers
{
    /// <summary>
    /// One row of the getBrowserData reply. Browser holds the display string, or "unsupported" when
    /// the ID has no entry in _browsers.
    /// </summary>
    public class BrowserInfo
    {
        public string? Browser { get; set; }
        public bool IsBrowserInstalled { get; set; }
        public bool IsExtensionEnabled { get; set; }
    }

    [ControllerProperty(Name = "BrowserStateController")]
    class BrowserStateController : ChromelyController
    {
        /// <summary>
        /// Built once per controller, and only these three IDs resolve to a BrowserState. The
        /// lookup helpers below turn a KeyNotFoundException for any other ID into a default value.
        /// </summary>
        private readonly Dictionary<BrowserID, IBrowser> _browsers = new()
        {
            { BrowserID.chrome,   new BrowserState(new BrowserInfoChrome())   },
            { BrowserID.edge,     new BrowserState(new BrowserInfoEdge())     },
            { BrowserID.firefox,  new BrowserState(new BrowserInfoFirefox())  },
        };

        private readonly ISystemSettings _settings;
        private readonly IExtensionStateReader _extStateReader;
        private readonly ILogger<BrowserStateController> _logger;

        public BrowserStateController(ISystemSettings settings, IExtensionStateReader extStateReader, ILogger<BrowserStateController> logger)
        {
            _settings = settings;
            _extStateReader = extStateReader;
            _logger = logger;

            RegisterRequest("/browserStateController/getBrowserData", GetBrowserData);
            RegisterRequest("/browserStateController/getDefaultBrowser", GetDefaultBrowser);
        }

        /// <summary>
        /// The default comes from the static BrowserState.GetDefaultBrowser using the injected
        /// settings and then passes through browserString, so an ID outside _browsers is sent as
        /// "unsupported".
        /// </summary>
        IChromelyResponse GetDefaultBrowser(IChromelyRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            _logger.LogInformation("Received GetDefaultBrowser REQUEST: " + request.RouteUrl);

            return new ChromelyResponse(request.Id)
            {
                Data = new Dictionary<string, object?>
                {
                    { "defaultBrowser", browserString(BrowserState.GetDefaultBrowser(_settings)) }
                },
                Status = 200
            };
        }

        IChromelyResponse GetBrowserData(IChromelyRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            _logger.LogInformation("Received GetBrowserData REQUEST: " + request.RouteUrl);

            return new ChromelyResponse(request.Id)
            {
                Data = GetBrowserDataJson(),
                Status = 200
            };
        }

        private List<BrowserInfo> GetBrowserDataJson()
        {
            // The order of this list, not the order of the dictionary, sets the order the UI
            // receives: Chrome, Firefox, Edge.
            return new List<BrowserInfo>
            {
                new BrowserInfo
                {
                    Browser = browserString(BrowserID.chrome),
                    IsBrowserInstalled = IsBrowserInstalled(BrowserID.chrome),
                    IsExtensionEnabled = IsExtensionEnabled(BrowserID.chrome),
                },
                new BrowserInfo
                {
                    Browser = browserString(BrowserID.firefox),
                    IsBrowserInstalled = IsBrowserInstalled(BrowserID.firefox),
                    IsExtensionEnabled = IsExtensionEnabled(BrowserID.firefox),
                },
                new BrowserInfo
                {
                    Browser = browserString(BrowserID.edge),
                    IsBrowserInstalled = IsBrowserInstalled(BrowserID.edge),
                    IsExtensionEnabled = IsExtensionEnabled(BrowserID.edge),
                },
            };
        }

        /// <summary>
        /// The lookup uses the indexer, so an unknown ID throws and is mapped to "unsupported";
        /// callers never see the exception.
        /// </summary>
        private string browserString(BrowserID browser)
        {
            try
            {
                return _browsers[browser].browserString;
            }
            catch (KeyNotFoundException)
            {
                return "unsupported";

            }
        }

        private bool IsBrowserInstalled(BrowserID browser)
        {
            try
            {
                // Checked through the BrowserState entry using the injected settings; an ID
                // without an entry yields false instead of an exception.
                return _browsers[browser].IsBrowserInstalled(_settings);
            }
            catch (KeyNotFoundException)
            {
                return false;
            }
        }

        private bool IsExtensionEnabled(BrowserID browser)
        {
            // Unlike the two helpers above, this does not consult _browsers, so any ID is passed
            // straight to the reader.
            return _extStateReader.BrowserProtectedStateOf(browser);
        }
    }
}
