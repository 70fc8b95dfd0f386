using System.Net;
using System.Net.Sockets;
using System.Diagnostics.Abstractions;
using ATCore.Components.BrowserProtection;
using ATCore.Components.Licensing;
using ATCore.Components.PrivateEmail;
using ATMain;
using ATMain.Configuration;
using ATMain.Utils;
using ATStorage;
using ATTray.Components;
using ATTray.Components.Storage;
using Chromely;
using Chromely.Core;
using Chromely.Core.Configuration;
using Chromely.Core.Host;
using Chromely.Core.Network;
using GarreDex.Extensions.Configuration;
using GarreDex.Helpers;
using GarreDex.interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xilium.CefGlue;

namespace Tests.MainUI
{
    /// <summary>Folders of a fresh temp directory.</summary>
    internal sealed class MainUICommonClient : ICommonClient, IDisposable
    {
        public string Root { get; } = Directory.CreateTempSubdirectory("mainui-").FullName;
        public string ExpandEnvironmentVariables(string name) => Environment.ExpandEnvironmentVariables(name);
        public string ApplicationDataFolder => Root;
        public string UserDataFolder => Root;
        public string UserAppDataFolder => Root;
        public string UserName => Environment.UserName;
        public string UserNameHash => Hash(UserName);
        public string Hash(string source) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(source)));
        public string OsName => "Linux";
        public string OsPlatform => "x64";
        public string OsVersionString => Environment.OSVersion.VersionString;
        public string OsLanguage => "en";
        public Guid CreateGuid() => Guid.NewGuid();
        public bool IsProcessRunning(string name, bool foreground) => false;
        public DateTime GetCurrentTime => DateTime.UtcNow;
        public void Dispose() => Directory.Delete(Root, true);
    }

    /// <summary>A registry of the values a test puts in it (key\name -> value).</summary>
    internal sealed class RegistryDouble : ISystemSettings
    {
        public Dictionary<string, object> Values { get; } = new(StringComparer.OrdinalIgnoreCase);
        public void SetValue(string key, string name, object value) => Values[key + "\\" + name] = value;
        public void SetVolatileValue(string key, string name, object value) => SetValue(key, name, value);
        public T GetValue<T>(string keyName, string valueName, T defaultValue = default) =>
            Values.TryGetValue(keyName + "\\" + valueName, out var value) ? (T)value : defaultValue;
        public T GetValue64<T>(string keyName, string valueName, T defaultValue = default) => GetValue(keyName, valueName, defaultValue);
        public void DeleteKeyTree(string keyName) { }
        public void DeleteValue(string keyName) { }
        public void DeleteValue(string keyName, string value) => Values.Remove(keyName + "\\" + value);
    }

    /// <summary>The machine store opened with the static key (DPAPI is Windows-only).</summary>
    internal sealed class StaticKeyGlobalStorage : Impl, IGlobalStorage
    {
        public StaticKeyGlobalStorage(ICommonClient commonClient)
            : base(Path.Combine(commonClient.ApplicationDataFolder, "mainui-global.db"), commonClient, new RegistryDouble(), StorageConnection.Encryption.Static)
        {
        }
    }

    /// <summary>Keeps registrations and posts in memory; a post runs the callback registered under its name.</summary>
    internal sealed class NotificationsDouble : IATNotifications
    {
        private readonly Dictionary<string, Action<string>> _callbacks = new();
        public List<string> Posted { get; } = new();
        public bool Register(string name, Action<string> callback, bool global = false) => _callbacks.TryAdd(name, callback);
        public bool Unregister(string name, bool global = false) => _callbacks.Remove(name);
        public void Post(string name, bool global = false)
        {
            lock (Posted) Posted.Add(name);
            if (_callbacks.TryGetValue(name, out var callback)) callback(name);
        }
        public bool Register(ATEventChannel channel, Action<ATEvent> callback) => false;
        public bool Unregister(ATEventChannel channel) => false;
        public void Post(ATEvent atEvent) { }
        public void Dispose() { }
    }

    internal sealed class SingleInstanceDouble : ISingleInstanceGuiApp
    {
        public int Relaunches { get; private set; }
        public bool FirstInstance => true;
        public IntPtr MainWindowHandle { get; set; }
        public void ActivateRunningInstance() { }
        public bool Relaunch() { Relaunches++; return true; }
        public void Dispose() { }
    }

    internal sealed class ExtensionReaderDouble : IExtensionStateReader
    {
        public HashSet<BrowserID> Protected { get; } = new();
        public ICollection<BrowserID> SupportedBrowsers => new List<BrowserID> { BrowserID.chrome, BrowserID.edge, BrowserID.firefox };
        public bool ExtensionRunningStateOf(BrowserID id) => Protected.Contains(id);
        public bool BrowserProtectedStateOf(BrowserID id) => Protected.Contains(id);
        public IBrowser BrowserInfoOf(BrowserID id) => null;
        public bool BrowserInstalledStateOf(BrowserID id) => false;
        public bool BrowserRunningStateOf(BrowserID id) => false;
        public BrowserID BrowserUUIDToId(string browserUUID) => BrowserID.unsupported;
        public bool AppProtectedState => Protected.Count > 0;
    }

    /// <summary>The stand-in window, counting what reaches it.</summary>
    internal class WindowDouble : Window
    {
        public WindowDouble(IChromelyNativeHost nativeHost, IChromelyConfiguration config, ChromelyHandlersResolver handlersResolver)
            : base(nativeHost, config, handlersResolver) { }
        public int Minimized { get; private set; }
        public int Closed { get; private set; }
        public override void Minimize() { Minimized++; base.Minimize(); }
        public override void Close() { Closed++; base.Close(); }
    }

    /// <summary>The main UI's registrations, with doubles for the Windows host services.</summary>
    internal sealed class MainUITestApp : ChromelyBasicApp
    {
        private readonly MainUIHost _host;
        public MainUITestApp(MainUIHost host) { _host = host; }

        public override void ConfigureServices(IServiceCollection services)
        {
            base.ConfigureServices(services);
            services.AddSingleton<CefResourceRequestHandler, ResourceRequestHandler>()
                .AddSingleton<CefLifeSpanHandler, LifeSpanHandler>()
                .AddSingleton<IEmbeddedPopupManager, EmbeddedPopupManager>()
                .AddSingleton(_host.Configuration)
                .AddSingleton<ICommonClient>(_host.CommonClient)
                .AddSingleton<ISystemSettings>(_host.Registry)
                .AddSingleton<IGlobalStorage>(sp => new StaticKeyGlobalStorage(_host.CommonClient))
                .AddSingleton<ILocalStorage, ImplLocal>()
                .AddSingleton<IStatsStorage, StatsStorage>()
                .AddSingleton<IATNotifications>(_host.Notifications)
                .AddSingleton<ISingleInstanceGuiApp>(_host.SingleInstance)
                .AddSingleton<IExtensionStateReader>(_host.Extensions)
                .AddSingleton<IAppUtils, AppUtils>()
                .AddSingleton<ICefRuntimeAbstractions, CefRuntimeAbstractions>()
                .AddAntiTrackLicensing(_host.Configuration, noSilentActivation: true)
                .AddAntiTrackTelemetry()
                .AddHostedService<ATMainNotificationsHandler>()
                .AddSingleton<IMainUIManager, MainUIManager>()
                .AddSingleton<IProcessAbstractions, ProcessAbstractions>()
                .AddSingleton<IUriLauncher, UriLauncher>()
                .AddSingleton<IPrivateEmailStatesAccessor, PrivateEmailStatesAccessor>()
                .AddSingleton<IPrivateEmailOnboardHelper, PrivateEmailOnboardHelper>();
            RegisterControllerAssembly(services, typeof(MainWindow).Assembly);
        }
    }

    /// <summary>
    /// The main UI built by the Chromely stand-in, without a licence. Every server address of the
    /// configuration points at this machine; telemetry goes to <see cref="TelemetryUrl"/>.
    /// </summary>
    internal sealed class MainUIHost : IDisposable
    {
        public MainUICommonClient CommonClient { get; } = new();
        public RegistryDouble Registry { get; } = new();
        public NotificationsDouble Notifications { get; } = new();
        public SingleInstanceDouble SingleInstance { get; } = new();
        public ExtensionReaderDouble Extensions { get; } = new();
        public IConfiguration Configuration { get; }
        public string TelemetryUrl { get; } = $"http://127.0.0.1:{FreePort()}/herp/";
        public IServiceProvider Services { get; }
        private int _id;

        public MainUIHost()
        {
            var defaults = new ConfigurationBuilder().AddAntiTrackDefaultValues().Build();
            var local = defaults.AsEnumerable()
                .Where(pair => pair.Value != null && pair.Value.StartsWith("http"))
                .ToDictionary(pair => pair.Key, pair => "http://127.0.0.1:9/");
            local["Telemetry:Url"] = TelemetryUrl;
            local["ProductInfo:PID"] = "71";
            local["ProductInfo:PUID"] = "72";
            local["Licensing:NSL:Url"] = "https://127.0.0.1:9/";
            Configuration = new ConfigurationBuilder().AddAntiTrackDefaultValues().AddInMemoryCollection(local).Build();
            // Tracker list the stats store loads at start: tracker -> [.., .., level 2 (high), type 1 (soc)]
            File.WriteAllText(Path.Combine(CommonClient.ApplicationDataFolder, "TL.dat"), "{\"tracker.example\": [0, 0, 2, 1]}");
            Services = AppBuilder.Create()
                .UseConfig<BrowserConfiguration>()
                .UseWindow<WindowDouble>()
                .UseApp(new MainUITestApp(this))
                .Build()
                .ServiceProvider;
        }

        public T Get<T>() => Services.GetRequiredService<T>();

        /// <summary>One request line as the page sends it; the response line parsed.</summary>
        public JObject Call(string url, JToken postData = null)
        {
            var line = new JObject { ["id"] = (++_id).ToString(), ["url"] = url, ["postData"] = postData }.ToString(Newtonsoft.Json.Formatting.None);
            return JObject.Parse(Get<ChromelyRequestRouter>().Route(line));
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            (Services as IDisposable)?.Dispose();
            CommonClient.Dispose();
        }
    }
}
