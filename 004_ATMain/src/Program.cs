using ATCore.Components.BrowserProtection;
using ATCore.Components.Licensing;
using ATCore.Components.PrivateEmail;
using GarreDex.Extensions.Service;
using GarreDex.Helpers;
using GarreDex.interfaces;
using ATMain.Configuration;
using ATMain.Utils;
using ATTray.Components;
using ATTray.Components.Storage;
using Chromely;
using Chromely.Core;
using Chromely.Core.Host;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Sentry;
using System.Diagnostics.Abstractions;
using System.IO.Abstractions;
using System.Security.Cryptography;
using System.Text;
using Xilium.CefGlue;

namespace ATMain
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (AtMainApp.IsCefMainProcess())
            {
                // Configuration is built only in the main process; render processes start without
                // it.
                var configuration = Extensions.CreateAntiTrackConfigurationForChromely(args);

                // Sentry is set up before the app is built so exceptions raised during service
                // construction get reported.
                using (SentrySdk.Init(options =>
                {
                    options.Environment = configuration["Sentry:Environment"];
                    options.Dsn = configuration["Sentry:ATMainURL"];
                })) // Has to be before building services to catch any service exceptions
                {

                    // This is supposed to be a UUID, not sure what the use case is here.
                    // But Sentry assumes a string and coolly converts over to the correct UUID
                    // in the backend.
                    var mid = configuration["Identifiers:MID"];
                    // Only a SHA-256 hex digest of MID goes to Sentry as the user id, never the
                    // raw value; a missing MID makes GetBytes throw.
                    var hashedMid = "";
                    using (SHA256 hashFunction = SHA256.Create())
                    {
                        var hashed = hashFunction.ComputeHash(Encoding.UTF8.GetBytes(mid));
                        hashedMid = Convert.ToHexString(hashed);
                    }

                    SentrySdk.ConfigureScope(scope =>
                    {
                            scope.User = new SentryUser
                            {
                                // Sentry uses the current UUID of the server as a unique
                                // user ID, but it might be useful to set MID here so
                                // we can push this info back to the user.
                                Id = hashedMid,
                            };
                    });

                    AppBuilder
                    .Create()
                    .UseConfig<BrowserConfiguration>()
                    .UseWindow<MainWindow>()
                    .UseApp(new AtMainApp(configuration))
                    .Build()
                    .Run(args);
                }
            }
            else
            {
                // Every non-main CEF process runs the basic app with the render configuration and
                // none of the services.
                AppBuilder
                .Create()
                .UseConfig<RenderConfiguration>()
                .UseApp<ChromelyBasicApp>()
                .Build()
                .Run(args);
            }
        }
    }

    /// <summary>
    /// Chromely app for the main process: registers services, CEF handlers and the controller
    /// assembly.
    /// </summary>
    class AtMainApp : ChromelyBasicApp
    {
        private readonly IConfigurationRoot _configuration;
        public AtMainApp(IConfigurationRoot configuration)
        {
            _configuration = configuration;
        }

        // We have 2-nd level process (launching CEF) that starts 3-rd level processes needed for rendering and display.
        // All processes start from CefMainProcess executable.
        // As we want our service logic to be compiled in a single component (exe or dll) - we need to make sure
        // our business logic runs on a single CEF process (where rendering surface was created).
        // This function decides which process is Main (i.e. - the original one you started).
        public static bool IsCefMainProcess()
        {
            // The first process finds no variable and records its own PID; child processes inherit
            // it and compare against it. For example, a main process with PID 4120 sets 4120, and
            // a renderer with PID 5300 sees 4120 and returns false.
            var chromelyMainPIDString = Environment.GetEnvironmentVariable("CHROMELY_MAIN_PID");
            
            if(chromelyMainPIDString is null)
            {
                chromelyMainPIDString = Environment.ProcessId.ToString();
            }

            // int.Parse throws if the inherited variable is not a number.
            var chromelyMainPID = int.Parse(chromelyMainPIDString);
            Environment.SetEnvironmentVariable("CHROMELY_MAIN_PID", chromelyMainPID.ToString());
            return chromelyMainPID == Environment.ProcessId;
        }

        public override void ConfigureServices(IServiceCollection services)
        {
            base.ConfigureServices(services);

            // These handlers are singletons, so a single instance is shared by every browser,
            // popups included.
            services.AddSingleton<CefResourceRequestHandler, ResourceRequestHandler>()
.AddSingleton<CefLifeSpanHandler, LifeSpanHandler>()
.AddSingleton<CefDisplayHandler, DisplayHandler>()
.AddSingleton<CefDragHandler, DragHandler>()
.AddSingleton<IEmbeddedPopupManager, EmbeddedPopupManager>()
.AddSingleton<IConfiguration>(_configuration)
                // Important to process Cosole.Write outputs from underlying code.
                // Otherwise cannot see them.
.AddAntiTrackLoggingForChromely()
.AddSingleton<ISingleInstanceGuiApp, SingleInstanceGuiApp>()
.AddSingleton<IAppUtils, AppUtils>()
.AddCommonClientServices()
.AddSingleton<IHostApplicationLifetime, AtMainAppLifetime>()
.AddSingleton<IFileSystem, FileSystem>()
.AddSingleton<IATNotifications, ATNotifications>()
.AddAntiTrackStorage()
.AddAntiTrackLicensing(_configuration, noSilentActivation: true)
.AddAntiTrackTelemetry()
.AddHostedService<ATMainNotificationsHandler>()
.AddSingleton<IMainUIManager, MainUIManager>()
.AddSingleton<IATHeartbeatMonitor, ATHeartbeatMonitor>()
.AddSingleton<IExtensionStateReader, ExtensionStateReader>()
.AddSingleton<ICefRuntimeAbstractions, CefRuntimeAbstractions>()
.AddSingleton<IProcessAbstractions, ProcessAbstractions>()
.AddSingleton<IUriLauncher, UriLauncher>()
.AddSingleton<IPrivateEmailStatesAccessor, PrivateEmailStatesAccessor>()
.AddSingleton<IPrivateEmailOnboardHelper, PrivateEmailOnboardHelper>();

            // Lets pages from the licensing domain make cross-origin https requests to the CDN
            // domain and its subdomains.
            CefRuntime.AddCrossOriginWhitelistEntry($@"https://{_configuration["Licensing:CCT:Domain"]}",
                "https",
                _configuration["Licensing:CCT:CdnDomain"],
                true);

            // Add our API controller hook for javascript callbacks
            RegisterControllerAssembly(services, typeof(AtMainApp).Assembly);
        }
    }

    /// <summary>
    /// AntiTrack Main app lifetime
    /// </summary>
    class AtMainAppLifetime : IHostApplicationLifetime
    {
        private readonly IChromelyWindow _window;
        /// <summary>
        /// Only StopApplication is supported; reading any of these tokens throws.
        /// </summary>
        public CancellationToken ApplicationStarted => throw new NotSupportedException();

        public CancellationToken ApplicationStopping => throw new NotSupportedException();

        public CancellationToken ApplicationStopped => throw new NotSupportedException();

        public AtMainAppLifetime(IChromelyWindow window)
        {
            _window = window;
        }
        /// <summary>
        /// A hosted service asking the app to stop closes the main window, which stops the services
        /// and ends the process.
        /// </summary>
        public void StopApplication()
        {
            _window.Close();
        }
    }



}
