/*
 * Describes the three supported browsers and checks their presence through an ISystemSettings
 * store. BrowserInfo derives every key, channel and process name from the browser's display name.
 * Each subclass adds only the registry location that proves installation, plus any name override.
 * BrowserState wraps one IBrowserInfo, forwards its strings, and carries running, installed and
 * protected flags that IsBrowserInstalled and outside callers update. GetDefaultBrowser maps the
 * user's http URL association to a BrowserID.
 */
namespace ElnoVan;

using GarreDex.interfaces;





public class BrowserInfo : IBrowserInfo
{
    /// <summary>
    /// Stays empty for Chrome and Edge; only the Firefox subclass names a registry value to read.
    /// </summary>
    public string browserRegName { get; protected set; } = "";
    protected BrowserInfo(BrowserID id)
    {
        if (!IsSupportedBrowser(id))
        {
            throw new System.InvalidOperationException($"Attempt to create rowser Info for unsupported browse (id = {id})");
        }
        this.browser = BrowserName(id);
        // For Chrome this gives "heartbeat_chrome", "channel: Chrome", "extension_state_chrome"
        // and "chrome_installed", and the process name starts as "Chrome" until a subclass
        // replaces it.
        this.browserInfoKey = "heartbeat_" + browser.ToLower();
        this.ipcChannel = "channel: " + browser;
        this.protectedStateKey = "extension_state_" + browser.ToLower();
        this.installedStateKey = browser.ToLower() + "_installed";
        this.processName = browser;
    }

    public string browser { get; }
    public string processName { get; protected set; }
    public string browserInfoKey { get; protected set; }
    public string ipcChannel { get; protected set; }
    public string browserRegKey { get; protected set; }
    public string protectedStateKey { get; protected set; }
    public string installedStateKey { get; protected set; }

    // getters / constants
    public static string BrowserName(BrowserID id)
    {
        // The enum's numeric value indexes the array, so the order of _browserNames must follow
        // the order of BrowserID from chrome to firefox.
        return !IsSupportedBrowser(id) ? "" : _browserNames[(int)id];
    }
    public static bool IsSupportedBrowser(BrowserID id)
    {
        // Accepts only ids in the inclusive range from chrome to firefox.
        return id >= BrowserID.chrome && !(id > BrowserID.firefox);
    }
    static string[] _browserNames = { "Chrome", "Edge", "Firefox" };
}

public class BrowserInfoChrome : BrowserInfo
{
    public BrowserInfoChrome() : base(BrowserID.chrome)
    {
        this.browserRegKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Clients\\StartMenuInternet\\Google Chrome\\shell\\open\\command";
    }
}

public class BrowserInfoFirefox : BrowserInfo
{
    public BrowserInfoFirefox() : base(BrowserID.firefox)
    {
        this.browserRegKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Mozilla\\Mozilla Firefox";
        this.browserRegName = "CurrentVersion";
    }
}
public class BrowserInfoEdge : BrowserInfo
{
    public BrowserInfoEdge() : base(BrowserID.edge)
    {
        this.browserRegKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Clients\\StartMenuInternet\\Microsoft Edge\\shell\\open\\command";
        // Replaces the default process name "Edge" taken from the display name.
        this.processName = "MSEdge";
    }
}


public class BrowserState : IBrowser
{
    public IBrowserInfo _info { get; set; }
    public string browserName => _info.browser;
    public string protectedStateKey => _info.protectedStateKey;
    public string installedStateKey => _info.installedStateKey;
    public string processName => _info.processName;
    public string browserString => _info.browser.ToLower();
    public string ipcChannelKey => _info.ipcChannel;
    public string browserInfoKey => _info.browserInfoKey;

    public bool isRunning { get; set; }
    public bool isInstalled { get; set; }
    public bool isProtected { get; set; }

    public BrowserState(IBrowserInfo info)
    {
        _info = info;
    }


    public bool IsBrowserInstalled(ISystemSettings settings)
    {
        bool installed = false;
        // "unknown" marks a missing value: if the normal view lacks it, the 64-bit view is tried,
        // and any other string found in either view counts as installed and also sets isInstalled.
        string state = settings.GetValue<string>(_info.browserRegKey, _info.browserRegName, "unknown");
        if ("unknown" == state) state = settings.GetValue64<string>(_info.browserRegKey, _info.browserRegName, "unknown");
        if ("unknown" != state)
        {
            installed = true;
        }
        isInstalled = installed;

        return installed;
    }

    public static BrowserID GetDefaultBrowser(ISystemSettings settings)
    {
        // Checks run firefox, chrome, then edge, and the first substring match wins; the "unknown"
        // fallback matches none of them, so a missing association yields unsupported.
        BrowserID id = BrowserID.unsupported;
        string r = settings.GetValue<string>(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice", "Progid", "unknown");
        if (r.Contains("firefox", StringComparison.OrdinalIgnoreCase))
        {
            id = BrowserID.firefox;
        }
        else if (r.Contains("chrome", StringComparison.OrdinalIgnoreCase))
        {
            id = BrowserID.chrome;
        }
        else if (r.Contains("edge", StringComparison.OrdinalIgnoreCase))
        {
            id = BrowserID.edge;
        }
        return id;
    }
}
