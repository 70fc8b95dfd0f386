/*
 * Hosts the main browser window and ties its lifetime to a single-instance guard and to every
 * registered IHostedService. In the first instance, Create starts all hosted services in parallel
 * and waits for them before building the native window, then posts a notification whose key comes
 * from configuration; any later instance only activates the running one and closes itself. Close
 * reverses this: it cancels the start token, stops all services, waits, and ends the process.
 * After each main-frame load a stored launch page is opened once, and popup browsers known to the
 * popup manager get focus plus a scaling script from embedded resources.
 */
using Chromely.Core;
using Chromely.Core.Configuration;
using Chromely.Core.Host;
using Chromely.Browser;
using Xilium.CefGlue;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;
using GarreDex.interfaces;
using System.Reflection;

namespace ATMain
{
    using ATMain.Utils;

    public class MainWindow : Chromely.Window
    {
        private readonly ISingleInstanceGuiApp _singleInstanceGuiApp;
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<MainWindow> _logger;
        private readonly IEmbeddedPopupManager _popupManager;
        private readonly IAppUtils _appUtils;
        /// <summary>
        /// Token passed to each hosted service's StartAsync; created in Create and cancelled then
        /// disposed in Close, in the first instance only.
        /// </summary>
        private CancellationTokenSource? _hostCts;

        public MainWindow(
            IChromelyNativeHost nativeHost,
            IChromelyConfiguration config,
            ChromelyHandlersResolver handlersResolver,
            ISingleInstanceGuiApp? singleInstanceGuiApp,
            IServiceProvider? serviceProvider,
            IEmbeddedPopupManager popupManager,
            ILogger<MainWindow> logger,
            IAppUtils appUtils)
            : base(nativeHost, config, handlersResolver)
        {
            _popupManager = popupManager;
            _singleInstanceGuiApp = singleInstanceGuiApp;
            _serviceProvider = serviceProvider;
            _logger = logger;
            _appUtils= appUtils;
            // Of these subscriptions only FrameLoadEnd has a body; the other handlers are empty.
            this.FrameLoadStart += this.AtMain_FrameLoadStart;
            this.FrameLoadEnd += this.AtMain_FrameLoadEnd;
            this.LoadingStateChanged += this.AtMain_LoadingStateChanged;
            this.ConsoleMessage += this.AtMain_ConsoleMessage;
            this.AddressChanged += this.AtMain_AddressChanged;
            this.LoadError += this.AtMain_LoadError;
        }

        public override void Create(nint hostHandle, nint winXID)
        {
            // FirstInstance selects the whole path, either full startup or hand-off to the running
            // instance.
            if (_singleInstanceGuiApp!.FirstInstance)
            {
                var services = _serviceProvider!.GetServices<IHostedService>();
                var tasks = new List<Task>();

                _hostCts = new CancellationTokenSource();
                foreach (var hostedService in services)
                {
                    // Each service starts on its own thread-pool task so slow starts overlap;
                    // foreach gives each lambda its own hostedService.
                    tasks.Add(Task.Run(async () =>
                    {
                        _logger.LogInformation($"starting {hostedService.GetType()} ...");
                        await hostedService.StartAsync(_hostCts.Token).ConfigureAwait(false);
                        _logger.LogInformation($"finished starting {hostedService.GetType()}");
                    }));
                }
                // Blocks until every service has started; if any StartAsync throws, WaitAll raises
                // an AggregateException and the window is never created.
                Task.WaitAll(tasks.ToArray());

                // The handle is recorded before the native window is built and before
                // ActivateRunningInstance runs on this first instance.
                _singleInstanceGuiApp.MainWindowHandle = hostHandle;
                base.Create(hostHandle, winXID);
                _singleInstanceGuiApp.ActivateRunningInstance();

                IATNotifications atNotifications = _serviceProvider!.GetRequiredService<IATNotifications>();
                IConfiguration configuration = _serviceProvider!.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>();
                // The notification key is read from configuration; a missing key yields null,
                // which is passed on unchanged.
                atNotifications.Post(configuration["Notifications:App:ReRegisterNMH"], true);
            }
            else
            {
                _logger.LogWarning($"Activating the running instance ...");
                // A second launch hands control to the running instance; its Close call below
                // skips service shutdown because FirstInstance is false and only reaches
                // base.Close.
                _singleInstanceGuiApp.ActivateRunningInstance();

                this.Close();
            }
        }

        /// <summary>
        /// The window is closing
        /// </summary>
        public override void Close()
        {
            if (_singleInstanceGuiApp?.FirstInstance == true)
            {
                // Cancelling first lets any StartAsync still watching the token end, while
                // StopAsync gets CancellationToken.None so shutdown is not cut short.
                _hostCts!.Cancel();

                var services = _serviceProvider!.GetServices<IHostedService>();
                var tasks = new List<Task>();

                foreach (var hostedService in services)
                {
                    tasks.Add(Task.Run(async () =>
                    {
                        _logger.LogInformation($"stopping {hostedService.GetType()} ...");
                        await hostedService.StopAsync(CancellationToken.None).ConfigureAwait(false);
                        _logger.LogInformation($"finished stopping {hostedService.GetType()}");
                    }));
                }
                // All services must finish stopping before the process is ended below.
                Task.WaitAll(tasks.ToArray());

                _hostCts.Dispose();
                _logger.LogWarning($"ending the process to bypass CEF exception on exit ...");
                // Exit ends the process here, so in the first instance neither the next log call
                // nor base.Close runs; base.Close is reached only by a later instance.
                System.Environment.Exit(0);                     // This avoids an access violation due to CefRuntime.ShutDown() being called on other than the main thread.
                _logger.LogError($"!!You will never get here!!");
            }
            base.Close();
        }

        /// <summary>
        /// Reads a resource file
        /// </summary>
        /// <param name="filename">filename to read</param>
        /// <returns>string containing the file contents</returns>
        private static string ReadResourceFile(string filename)
        {
            // Read file from assembly resources: 
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(filename))
            using (var reader = new StreamReader(stream))
            {
                // The filename must be the full manifest resource name, namespace included, such
                // as the popup scaling script read below.
                return reader.ReadToEnd();
            }
        }

        #region Event handlers
        private void AtMain_AddressChanged(object sender, AddressChangedEventArgs e)
        {
        }

        private void AtMain_ConsoleMessage(object sender, ConsoleMessageEventArgs e)
        {
        }

        private void AtMain_LoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
        {
        }

        private void AtMain_LoadError(object sender, LoadErrorEventArgs e)
        {
        }

        private void AtMain_FrameLoadStart(object sender, FrameLoadStartEventArgs e)
        {
        }

        private void AtMain_FrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            // Only main-frame loads check for a launch page; subframe loads fall straight through
            // to the popup setup.
            if (e.Frame.IsMain == true)
            {
                ILocalStorage localStorageSvc = _serviceProvider.GetRequiredService<ILocalStorage>();
                string launchpage = "";
                // getValue fills launchpage through ref and returns whether the key exists, with
                // "" as the default.
                bool retValue = localStorageSvc.getValue("mainui.launchpage", ref launchpage, "");
                if (true == retValue)
                {
                    _logger.LogInformation("NavigateTo: " + launchpage);

                    // NavigateTo prefixes "/" and calls window.pushNextRoute, so a stored
                    // "settings" becomes the route "/settings".
                    _appUtils.NavigateTo(_config.JavaScriptExecutor, launchpage);

                    // Deleting the key after navigating makes the launch page one-shot; later
                    // main-frame loads will not navigate again.
                    localStorageSvc.deleteValue("mainui.launchpage");
                }
            }

            //----------------
            // embedded popup setup:
            CefBrowser browserLive = e.Frame.Browser;
            // isChild is true only when the browser is a popup and its main frame's name was
            // registered with the popup manager.
            if (_popupManager.isChild(browserLive) == true)   // Our browser is of the popup type.
            {
                //---------------
                // Pushes focus to the popup at time of rendering, so that its inputs
                // become visible without the user needing to click on it first.
                browserLive.InvokeAsyncIfPossible(() => browserLive.GetHost().SetFocus(true));

                //===========================
                //  setting transform for Popup Browser via script
                try
                {
                    // Read script from assembly resources and execute it in frame context
                    var script = ReadResourceFile("ATMain.app.transformScale.js");
                    // The script runs in the popup's frame through InvokeAsyncIfPossible; the
                    // catch below covers reading the resource and scheduling, not errors raised
                    // later while the script runs.
                    browserLive.InvokeAsyncIfPossible(() => e.Frame.ExecuteJavaScript(script, null, 0));
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to execute script.");
                }

            }
        }
        #endregion Event handlers
    }
}
