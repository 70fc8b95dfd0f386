/*
 * Builds and runs the tray host. Configuration comes only from the product's own sources, and
 * several components are registered once and exposed both through an interface and as a hosted
 * service. Main tags Sentry events with a hashed identifier. On Windows, a first argument of
 * /install, /uninstall or /firstrun runs a one-off installer action and returns its exit code
 * instead of starting the host. Otherwise the host runs only in the first instance, and
 * ATTrayNotificationsHandler links named notifications to shutdown and licensing bind/unbind for
 * the host's lifetime.
 */
using ATCore.Components.Licensing;
using GarreDex.Extensions.Configuration;
using GarreDex.Extensions.Logging;
using GarreDex.Extensions.Service;
using GarreDex.interfaces.Extensions;
using GarreDex.interfaces;
using ATTray.Components;
using ATTray.Components.PrivateEmail;
using ATTray.Utils;
using ElnoVan;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.IO.Abstractions;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using ATTray.Components.Storage;
using Telemetry;
using System.Diagnostics.Abstractions;
using ATTray.Win;
using ATCore.Components.PrivateEmail;
using ATCore.Components.BrowserProtection;
using Sentry;
using Microsoft.Extensions.Options;

namespace ATTray
{
    /// <summary>
    /// Subscribes handlers for three notification names read from configuration on start, and
    /// unsubscribes them on stop. Handlers resolve their services from the provider when a
    /// notification arrives, not at construction.
    /// </summary>
    public sealed class ATTrayNotificationsHandler : IHostedService
    {
        private readonly IATNotifications _notifications;
        private readonly IServiceProvider _serviceProvider;
        private readonly IConfiguration _configuration;
        private readonly ILogger<ATTrayNotificationsHandler> _logger;

        public ATTrayNotificationsHandler(IATNotifications notifications, IServiceProvider serviceProvider,
            IConfiguration configuration, ILogger<ATTrayNotificationsHandler> logger)
        {
            _notifications = notifications;
            _serviceProvider = serviceProvider;
            _configuration = configuration;
            _logger = logger;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _notifications.Register(_configuration["Notifications:App:ShutDown"], (path) =>
            {
                _logger.LogInformation("received notification: {path} ...", path);

                // Watch utilities are enabled first, and only then is the host asked to stop.
                // StopApplication only signals shutdown and returns, so the handler finishes
                // normally.
                _serviceProvider.GetRequiredService<IATTrayWatchUtils>().Enable();
                _serviceProvider.GetRequiredService<IHostApplicationLifetime>().StopApplication();
            }, true);

            _notifications.Register(_configuration["Notifications:Licensing:BindOxygen"], (path) =>
            {
                _logger.LogInformation("received notification: {path} ...", path);

                var subsHelper = _serviceProvider.GetRequiredService<ISubscriptionHelper>();
                // .Result blocks the callback until binding finishes; the value is discarded. A
                // faulted bind throws an AggregateException here, so RegisterForSPOCUpdates runs
                // only after a bind that did not throw.
                var unused = subsHelper.BindOxygenAsync(CancellationToken.None).Result;
                subsHelper.RegisterForSPOCUpdates();
            }, true);

            _notifications.Register(_configuration["Notifications:Licensing:UnbindOxygen"], (path) =>
            {
                _logger.LogInformation("received notification: {path} ...", path);

                var subs = _serviceProvider.GetRequiredService<ISubscriptionHelper>();
                // The reverse of the bind handler: update registration is removed before
                // unbinding.
                subs.UnRegisterSPOCUpdates();
                subs.UnbindOxygen();
            }, true);

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // The same configuration keys as in StartAsync are read, so exactly the registered
            // names are removed.
            _notifications.Unregister(_configuration["Notifications:App:ShutDown"], true);
            _notifications.Unregister(_configuration["Notifications:Licensing:BindOxygen"], true);
            _notifications.Unregister(_configuration["Notifications:Licensing:UnbindOxygen"], true);

            return Task.CompletedTask;
        }
    }

    class Program
    {
        static IHostBuilder CreateHostBuilder(string[] args)
        {
            return Host.CreateDefaultBuilder()
                .ConfigureAppConfiguration(config => {
                    // Clearing drops the default builder's providers, such as appsettings files
                    // and environment variables. Only the product's defaults, its configuration
                    // and args remain.
                    config.Sources.Clear();
                    config.AddAntiTrackDefaultValues().AddAntiTrackConfiguration(args); })
                .ConfigureServices((context, services) =>
                {
                    // Each AddHostedService factory resolves the singleton through its interface
                    // and casts it. The instance the host starts is therefore the same one
                    // injected elsewhere; registering the class directly would create a second,
                    // separately scheduled instance.
                    services
                        .AddSingleton<ITaskScheduler, ATTray.Components.TaskScheduler>()
                        .AddHostedService<ATTray.Components.TaskScheduler>(sp => sp.GetRequiredService<ITaskScheduler>() as ATTray.Components.TaskScheduler)
                        .AddSingleton<IATNotifications, GarreDex.Helpers.ATNotifications>()
                        .AddSingleton<IATHeartbeatMonitor, GarreDex.Helpers.ATHeartbeatMonitor>()
                        .AddSingleton<IExtensionStateReader, ExtensionStateReader>()
                        .AddHostedService<ExtensionStateReporter>()
                        .AddSingleton<IMonthlyNotification, MonthlyNotification>()
                        .AddHostedService<MonthlyNotification>(sp => sp.GetRequiredService<IMonthlyNotification>() as MonthlyNotification)
                        .AddSingleton<IExtensionNotification, ExtensionStateNotifications>()
                        .AddHostedService<ExtensionStateNotifications>(sp => sp.GetRequiredService<IExtensionNotification>() as ExtensionStateNotifications)
                        .AddSingleton<IProductHealth, ProductHealth>()
                        .AddHostedService<ProductHealth>(sp => sp.GetRequiredService<IProductHealth>() as ProductHealth)
                        .AddSingleton<IProductUpdateService, ProductUpdateService>()
                        .AddHostedService<ProductUpdateService>(sp => sp.GetRequiredService<IProductUpdateService>() as ProductUpdateService)
                        .AddSingleton<ISubscriptionStateNotification, SubscriptionStateNotification>()
                        .AddHostedService<SubscriptionStateNotification>(sp => sp.GetRequiredService<ISubscriptionStateNotification>() as SubscriptionStateNotification)
                        .AddSingleton<SingleInstanceApp>()
                        .AddTrayIconService()
                        .AddSingleton<IMainUIManager, GarreDex.Helpers.MainUIManager>()
                        .AddTransient<ITPSFileReader, TPSFileReader>()
                        .AddSingleton<IFileSystem, FileSystem>()
                        .AddSingleton<ISecureLauncher, SecureLauncher>()
                        .AddSingleton<ILauncher, Launcher>()
                        .AddSingleton<IProductInfo, ProductInfo>()
                        .AddSingleton<IProductUpdateTelemetry, ProductUpdateTelemetry>()
                        .AddCommonClientServices()
                        .AddAntiTrackStorage()
                        .AddAntiTrackLicensing(context.Configuration)
                        .AddAntiTrackTelemetry()
                        .AddHostedService<ATTrayNotificationsHandler>()
                        .AddSingleton<IProcessAbstractions, ProcessAbstractions>()
                        .AddPrivateEmailToaster(context.Configuration)
                        .AddSingleton<IUriLauncher, ATCore.Components.BrowserProtection.UriLauncher>()
                        .AddSingleton<IPrivateEmailStatesAccessor, PrivateEmailStatesAccessor>()
                        .AddSingleton<IPrivateEmailOnboardHelper, PrivateEmailOnboardHelper>();

                    // Windows-only services. Main resolves CustomInstallActions and IIcarusHelper
                    // only behind the same platform check, since elsewhere GetRequiredService
                    // would throw.
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                        services.AddSingleton<IIcarusHelper, IcarusHelper>().AddSingleton<CustomInstallActions>();

                });
        }

        static int Main(string[] args)
        {
            // Services used below come from this scope. The scope and the host are disposed when
            // Main returns normally.
            using (var host = CreateHostBuilder(args).UseAntiTrackSerilog().Build())
            using (var scope = host.Services.CreateScope())
            {
                var services = scope.ServiceProvider;
                var configuration = services.GetRequiredService<IConfiguration>();

                var logger = services.GetRequiredService<ILogger<Program>>();
                // Sentry is set up from configuration before the install actions and host.Run, and
                // is closed when the returned handle is disposed.
                using (SentrySdk.Init(options => {
                    options.Environment = configuration["Sentry:Environment"];
                    options.Dsn = configuration["Sentry:ATTrayURL"];
                    }))
                {
                    String hashedMid;
                    var mid = configuration["Identifiers:MID"];
                    using (var sha = System.Security.Cryptography.SHA256.Create())
                    {
                        // Only the SHA-256 of the MID, as upper-case hex, becomes the Sentry user
                        // Id, so events can be grouped without sending the raw value.
                        var hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(mid));
                        hashedMid = Convert.ToHexString(hash);
                        SentrySdk.ConfigureScope(scope => {
                        scope.User = new SentryUser
                        {
                            Id = hashedMid
                        };
                        });
                    }


                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && args.Length > 0)
                    {
                        try
                        {
                            var installHelper = services.GetRequiredService<CustomInstallActions>();
                            // Only the first argument is checked. Any other value leaves the
                            // switch and continues to the normal single-instance start.
                            switch (args[0])
                            {
                                case "/install":
                                    return installHelper.RunInstallHelper();

                                case "/uninstall":
                                    return installHelper.RunUninstallHelper();

                                case "/firstrun":
                                    // For the "Selsarex" brand, no IIcarusHelper is resolved and
                                    // null is passed instead.
                                    var icarusHelper = configuration["BRANDNAME"] == "Selsarex" ? null : services.GetRequiredService<IIcarusHelper>();
                                    return installHelper.RunFirstrunHelper(icarusHelper);
                            }
                        }
                        catch (Exception e)
                        {
                            logger.LogError(e, "Uncaught exception in Win.CustomInstallActions!");
                            // FailFast ends the process immediately, so none of the enclosing
                            // using blocks dispose and no later line runs.
                            Environment.FailFast(null, e);
                        }
                    }

                    var singleInstance = services.GetRequiredService<SingleInstanceApp>();
                    // A later instance finds the mutex already taken and skips host.Run, so Main
                    // falls straight through to return.
                    if (singleInstance.FirstInstance)
                        host.Run();
                }
            }
            // Returned whether or not the host ran; it stays 0 unless something sets
            // Environment.ExitCode.
            return Environment.ExitCode;
        }
    }
}
