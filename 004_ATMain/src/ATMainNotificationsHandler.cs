/*
 * Hosted service that, on start, registers callbacks with IATNotifications for six notification
 * keys read from configuration, and on stop unregisters the same keys with the same flag values.
 * Each callback looks up the services it needs from the service provider when its notification
 * arrives. Two callbacks stop the host application, and one opens a stored launch page in the
 * browser. One reacts to a license status change by relaunching or reloading the start page, and
 * two bind or unbind the subscription through ISubscriptionHelper.
 */
using ATCore.Components.Licensing;
using GarreDex.interfaces;
using CLT.Defines;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Sentry;
using System;
using System.Threading;
using System.Threading.Tasks;
using ATMain.Utils;
using Chromely.Core.Configuration;
using Chromely.Interop;
using Xilium.CefGlue;

namespace ATMain
{
    internal sealed class ATMainNotificationsHandler : IHostedService
    {
        private readonly IATNotifications _notifications;
        private readonly IServiceProvider _serviceProvider;
        private readonly IConfiguration _configuration;
        private readonly ILogger<ATMainNotificationsHandler> _logger;

        /// <summary>
        /// Last license status this handler acted on. It is set in StartAsync before any callback
        /// is registered, so the first StatusChanged notification is compared with the status at
        /// startup. It is updated only when a change to a status other than Unknown is handled.
        /// </summary>
        private LicenseStatusType _oldLicenseStatus;

        public ATMainNotificationsHandler(IATNotifications notifications,
            IServiceProvider serviceProvider,
            IConfiguration configuration,
            ILogger<ATMainNotificationsHandler> logger)
        {
            _notifications = notifications;
            _serviceProvider = serviceProvider;
            _configuration = configuration;
            _logger = logger;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            var licenseMonitorService = _serviceProvider.GetRequiredService<ICLTLite>();
            _oldLicenseStatus = licenseMonitorService.LicenseStatus;

            // Notification keys come from configuration, and StopAsync reads the same keys so each
            // registration here has a matching Unregister.
            _notifications.Register(_configuration["Notifications:MainUI:LaunchPage"], path =>
            {
                _logger.LogInformation("received notification: {path} ...", path);

                var localStorage = _serviceProvider.GetRequiredService<ILocalStorage>();
                var appUtils = _serviceProvider.GetRequiredService<IAppUtils>();
                var chromelyConfiguration = _serviceProvider.GetRequiredService<IChromelyConfiguration>();

                string nextLaunchPage = "";
                // getValue fills nextLaunchPage through the ref argument and returns whether it
                // succeeded; the empty string is the default passed in.
                if (localStorage.getValue("mainui.launchpage", ref nextLaunchPage, ""))
                {
                    _logger.LogInformation("Navigating to {page} ... ", nextLaunchPage);
                    appUtils.NavigateTo(chromelyConfiguration.JavaScriptExecutor, nextLaunchPage);
                    // Deleting the key after navigating makes the stored page a one-time redirect;
                    // a later LaunchPage notification with no new value ends in the error branch.
                    localStorage.deleteValue("mainui.launchpage");
                }
                else
                {
                    _logger.LogError("Failed in localStorage.getValue(\"mainui.launchpage\")");
                }
            });

            _notifications.Register(_configuration["Notifications:MainUI:Close"], path =>
            {
                _logger.LogInformation("received notification: {path} ...", path);
                // Both Close and ShutDown end the host through IHostApplicationLifetime, whose
                // shutdown runs StopAsync and removes these registrations.
                _serviceProvider.GetRequiredService<IHostApplicationLifetime>().StopApplication();
            });

            _notifications.Register(_configuration["Notifications:App:ShutDown"], path =>
            {
                _logger.LogInformation("received notification: {path} ...", path);
                _serviceProvider.GetRequiredService<IHostApplicationLifetime>().StopApplication();
            }, true);

            _notifications.Register(_configuration["Notifications:Licensing:StatusChanged"], path =>
            {
                _logger.LogInformation("received notification: {path} ...", path);
                var licenseMonitorService = _serviceProvider.GetRequiredService<ICLTLite>();
                var newLicenseStatus = licenseMonitorService.LicenseStatus;
                // Notifications that report the status already stored are ignored, so only a real
                // change leads to a relaunch or a reload.
                if (newLicenseStatus != _oldLicenseStatus)
                {
                    switch (newLicenseStatus)
                    {
                        case LicenseStatusType.Unknown:
                            // An Unknown status relaunches the single-instance app instead of
                            // reloading, and _oldLicenseStatus keeps its previous value.
                            _serviceProvider.GetRequiredService<ISingleInstanceGuiApp>().Relaunch();
                            break;
                        default:
                            {
                                _oldLicenseStatus = newLicenseStatus;

                                //License Status Changed. To make sure license page gets displayed, Reload the StartPage.
                                var chromelyConfiguration = _serviceProvider.GetRequiredService<IChromelyConfiguration>();
                                // If the executor, browser or main frame is missing, the
                                // null-conditional chain leaves currentUrl null, and the empty-URL
                                // branch below runs.
                                var browser = chromelyConfiguration.JavaScriptExecutor?.GetBrowser() as CefBrowser;

                                var currentUrl = browser?.GetMainFrame()?.Url;
                                if (string.IsNullOrEmpty(currentUrl))
                                {
                                    SentrySdk.CaptureMessage("Notifications:Licensing:StatusChanged : url is empty.", SentryLevel.Error);
                                    _logger.LogInformation($"Notifications:Licensing:StatusChanged : url is empty.");
                                }

                                var currentUri = !string.IsNullOrEmpty(currentUrl) ? new Uri(currentUrl) : null;
                                if (!string.IsNullOrEmpty(currentUrl) && currentUri.AbsolutePath == "/license")
                                {
                                    _logger.LogInformation("skip reloading license flow: {currentUrl}", currentUri);
                                    return;
                                }

                                var startUrl = chromelyConfiguration.StartUrl;
                                _logger.LogInformation("reloading StartUrl: {startUrl}", startUrl);

                                // Without a browser yet there is nothing to reload; the empty URL
                                // was reported above.
                                browser?.GetMainFrame()?.LoadUrl(startUrl);
                            }
                            break;
                    }
                }
            }, true);

            _notifications.Register(_configuration["Notifications:Licensing:BindOxygen"], path =>
            {
                _logger.LogInformation("received notification: {path} ...", path);

                var subscriptionHelper = _serviceProvider.GetRequiredService<ISubscriptionHelper>();
                // The callback blocks on the task result, so binding completes before
                // RegisterForSPOCUpdates is called.
                _ = subscriptionHelper.BindOxygenAsync(CancellationToken.None).Result;
                subscriptionHelper.RegisterForSPOCUpdates();
            }, true);

            _notifications.Register(_configuration["Notifications:Licensing:UnbindOxygen"], path =>
            {
                _logger.LogInformation("received notification: {path} ...", path);

                var subscriptionHelper = _serviceProvider.GetRequiredService<ISubscriptionHelper>();
                // Unbinding runs in the reverse order of binding: updates are unregistered first,
                // then the binding is removed.
                subscriptionHelper.UnRegisterSPOCUpdates();
                subscriptionHelper.UnbindOxygen();
            }, true);

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Each key is unregistered with the same flag it was registered with in StartAsync: no
            // flag for the two MainUI keys and true for the other four.
            _notifications.Unregister(_configuration["Notifications:MainUI:LaunchPage"]);
            _notifications.Unregister(_configuration["Notifications:MainUI:Close"]);
            _notifications.Unregister(_configuration["Notifications:App:ShutDown"], true);
            _notifications.Unregister(_configuration["Notifications:Licensing:StatusChanged"], true);
            _notifications.Unregister(_configuration["Notifications:Licensing:BindOxygen"], true);
            _notifications.Unregister(_configuration["Notifications:Licensing:UnbindOxygen"], true);

            return Task.CompletedTask;
        }
    }
}
