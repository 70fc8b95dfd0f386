/*
 * Builds the main UI's service graph for tests. MainUIHost creates a loopback configuration and
 * writes a tracker list into the client's data folder. It then hands itself to MainUITestApp,
 * whose ConfigureServices registers the product's services beside the host's doubles for settings,
 * notifications, single instance, extension state and processes. The Chromely builder uses
 * WindowDouble as the window, which counts Minimize and Close before passing them on. Tests
 * resolve services through Get and send page-style request lines through Call, which routes them
 * by ChromelyRequestRouter and parses the reply.
 */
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
using GarreDex.Helpers;
using GarreDex.interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Tests.Common;
using Xilium.CefGlue;

namespace Tests.MainUI
{
    /// <summary>
    /// Claims to be the first instance and only counts relaunch requests in Relaunches, so tests
    /// can check that nothing asked for a restart.
    /// </summary>
    internal sealed class SingleInstanceDouble : ISingleInstanceGuiApp
    {
        public int Relaunches { get; private set; }
        public bool FirstInstance => true;
        public IntPtr MainWindowHandle { get; set; }
        public void ActivateRunningInstance() { }
        public bool Relaunch() { Relaunches++; return true; }
        public void Dispose() { }
    }

    /// <summary>The stand-in window, counting what reaches it.</summary>
    internal class WindowDouble : Window
    {
        public WindowDouble(IChromelyNativeHost nativeHost, IChromelyConfiguration config, ChromelyHandlersResolver handlersResolver)
            : base(nativeHost, config, handlersResolver) { }
        public int Minimized { get; private set; }
        public int Closed { get; private set; }
        /// <summary>
        /// Each override counts first and then calls the base, so the count rises even if the base
        /// call throws.
        /// </summary>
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
            // The host's doubles are registered as fixed instances. A test that changes
            // host.Registry or host.Extensions therefore changes what the resolved services see.
            // The global storage is built on first resolve from the same CommonClient.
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
                .AddSingleton<IProcessAbstractions>(_host.Processes)
                .AddSingleton<IUriLauncher, UriLauncher>()
                .AddSingleton<IPrivateEmailStatesAccessor, PrivateEmailStatesAccessor>()
                .AddSingleton<IPrivateEmailOnboardHelper, PrivateEmailOnboardHelper>();
            // Makes the controllers in MainWindow's assembly available to the router that Call
            // sends request lines to.
            RegisterControllerAssembly(services, typeof(MainWindow).Assembly);
        }
    }

    /// <summary>
    /// The main UI built by the Chromely stand-in, without a licence. Every server address of the
    /// configuration points at this machine; telemetry goes to <see cref="TelemetryUrl"/>.
    /// </summary>
    internal sealed class MainUIHost : IDisposable
    {
        public FolderClient CommonClient { get; } = new();
        public DictionarySettings Registry { get; } = new();
        public NotificationsDouble Notifications { get; } = new();
        public SingleInstanceDouble SingleInstance { get; } = new();
        public ExtensionReaderDouble Extensions { get; } = new();
        public ProcessDouble Processes { get; } = new();
        public IConfiguration Configuration { get; }
        /// <summary>
        /// The port is picked once per host. The telemetry test later listens on this same URL to
        /// receive what the product posts.
        /// </summary>
        public string TelemetryUrl { get; } = $"http://127.0.0.1:{Loopback.FreePort()}/herp/";
        public IServiceProvider Services { get; }
        /// <summary>
        /// Request id counter; Call pre-increments it, so one host's requests carry ids "1", "2",
        /// "3" in call order.
        /// </summary>
        private int _id;

        public MainUIHost()
        {
            // TelemetryUrl is already set here because property initializers run before the
            // constructor body. PID 71 and PUID 72 are what the product summary test expects back.
            Configuration = Loopback.Configuration(new Dictionary<string, string>
            {
                ["Telemetry:Url"] = TelemetryUrl,
                ["ProductInfo:PID"] = "71",
                ["ProductInfo:PUID"] = "72",
            });
            // Tracker list the stats store loads at start: tracker -> [.., .., level 2 (high), type 1 (soc)]
            File.WriteAllText(Path.Combine(CommonClient.ApplicationDataFolder, "TL.dat"), "{\"tracker.example\": [0, 0, 2, 1]}");
            // Configuration must be assigned before Build, since Build calls
            // MainUITestApp.ConfigureServices, which registers _host.Configuration.
            Services = AppBuilder.Create()
                .UseConfig<BrowserConfiguration>()
                .UseWindow<WindowDouble>()
                .UseApp(new MainUITestApp(this))
                .Build()
                .ServiceProvider;
        }

        /// <summary>
        /// GetRequiredService throws for an unregistered type instead of returning null.
        /// </summary>
        public T Get<T>() => Services.GetRequiredService<T>();

        /// <summary>One request line as the page sends it; the response line parsed.</summary>
        public JObject Call(string url, JToken postData = null)
        {
            // The line is compact JSON holding the id, the URL and postData, the same shape the
            // page sends; the router's reply string is parsed into a JObject.
            var line = new JObject { ["id"] = (++_id).ToString(), ["url"] = url, ["postData"] = postData }.ToString(Newtonsoft.Json.Formatting.None);
            return JObject.Parse(Get<ChromelyRequestRouter>().Route(line));
        }

        public void Dispose()
        {
            (Services as IDisposable)?.Dispose();
            CommonClient.Dispose();
        }
    }
}
