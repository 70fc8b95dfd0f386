using System;
using System.Collections.Generic;
using System.Linq;
using ElnoVan;
using GarreDex.interfaces;

namespace ATCore.Components.BrowserProtection
{
    /// <summary>
    /// Reads browser and extension states. A browser's native messaging host keeps a heartbeat
    /// entity under the category named by the browser string ("chrome", "edge", "firefox") while
    /// the extension runs. Protection is the last reported state: a running extension protects
    /// its browser, and the state ExtensionStateReporter stored under the browser's protected
    /// state key keeps it after the browser closes, as long as the browser stays installed.
    /// </summary>
    public class ExtensionStateReader : IExtensionStateReader
    {
        private readonly ISystemSettings _systemSettings;
        private readonly ILocalStorage _localStorage;
        private readonly IATHeartbeatMonitor _hbMonitor;
        private readonly ICommonClient _commonClient;

        private readonly Dictionary<BrowserID, IBrowser> _browsers = new()
        {
            { BrowserID.chrome, new BrowserState(new BrowserInfoChrome()) },
            { BrowserID.edge, new BrowserState(new BrowserInfoEdge()) },
            { BrowserID.firefox, new BrowserState(new BrowserInfoFirefox()) },
        };

        public ExtensionStateReader(ISystemSettings systemSettings, ILocalStorage localStorage, IATHeartbeatMonitor hbMonitor, ICommonClient commonClient)
        {
            _systemSettings = systemSettings;
            _localStorage = localStorage;
            _hbMonitor = hbMonitor;
            _commonClient = commonClient;
        }

        public ICollection<BrowserID> SupportedBrowsers => _browsers.Keys;

        public bool ExtensionRunningStateOf(BrowserID id)
        {
            return _hbMonitor.CountOf(_browsers[id].browserString) > 0;
        }

        public bool BrowserProtectedStateOf(BrowserID id)
        {
            if (!BrowserInstalledStateOf(id))
                return false;
            return ExtensionRunningStateOf(id) ||
                   _localStorage.tryGetValue<int>(_browsers[id].protectedStateKey, (int)ProtectionState.disabled) == (int)ProtectionState.enabled;
        }

        /// <summary>
        /// The browser's entry, with its states read now.
        /// </summary>
        public IBrowser BrowserInfoOf(BrowserID id)
        {
            var browser = _browsers[id];
            browser.isInstalled = BrowserInstalledStateOf(id);
            browser.isRunning = BrowserRunningStateOf(id);
            browser.isProtected = BrowserProtectedStateOf(id);
            return browser;
        }

        public bool BrowserInstalledStateOf(BrowserID id)
        {
            return _browsers[id].IsBrowserInstalled(_systemSettings);
        }

        public bool BrowserRunningStateOf(BrowserID id)
        {
            return _commonClient.IsProcessRunning(_browsers[id].processName, false);
        }

        /// <summary>
        /// The heartbeat category of a browser; any other category is unsupported.
        /// </summary>
        public BrowserID BrowserUUIDToId(string browserUUID)
        {
            return _browsers.FirstOrDefault(b => string.Equals(b.Value.browserString, browserUUID, StringComparison.OrdinalIgnoreCase),
                new KeyValuePair<BrowserID, IBrowser>(BrowserID.unsupported, null)).Key;
        }

        /// <summary>
        /// The application protects the user when at least one browser is protected.
        /// </summary>
        public bool AppProtectedState => SupportedBrowsers.Any(BrowserProtectedStateOf);
    }
}
