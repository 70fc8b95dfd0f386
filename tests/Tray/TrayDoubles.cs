// Test doubles for the tray tests: a recording subscription helper and logger, and the tray's
// services with the shared doubles (Tests.Common) in place of the Windows host services.
using System.Collections.Concurrent;
using ATCore.Components.BrowserProtection;
using ATCore.Components.Licensing;
using ATCore.Components.PrivateEmail;
using ATTray;
using ATTray.Components;
using ATTray.Components.PrivateEmail;
using ATTray.Components.Storage;
using ElnoVan;
using GarreDex.interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using System.Diagnostics.Abstractions;
using System.IO.Abstractions;
using ATTray.Win;
using Telemetry;
using Tests.Common;

namespace Tests.Tray
{
    /// <summary>
    /// Appends the names of the register, unregister and unbind calls to a list the test owns;
    /// every other member returns a fixed value and records nothing.
    /// </summary>
    public sealed class RecordingSubscriptionHelper : ISubscriptionHelper
    {
        private readonly List<string> _calls;
        public RecordingSubscriptionHelper(List<string> calls) { _calls = calls; }
        public Task SubscriptionSyncAsync(CancellationToken ct) => Task.CompletedTask;
        public void RegisterForSPOCUpdates() => _calls.Add(nameof(RegisterForSPOCUpdates));
        public void UnRegisterSPOCUpdates() => _calls.Add(nameof(UnRegisterSPOCUpdates));
        public bool SetOxygenValues() => false;
        public Task<bool> BindOxygenAsync(CancellationToken ct) => Task.FromResult(false);
        public bool UnbindOxygen() { _calls.Add(nameof(UnbindOxygen)); return true; }
        public bool ShouldRunSubSync(string psn, CLT.Defines.LicenseStatusType licenseStatus, double secondsSinceLastSubSync) => false;
    }

    /// <summary>
    /// One instance serves as provider and as logger for every category, so all messages land in
    /// one queue.
    /// </summary>
    public sealed class RecordingLoggerProvider : ILoggerProvider, ILogger
    {
        public readonly ConcurrentQueue<string> Messages = new();
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable BeginScope<TState>(TState state) => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        /// <summary>
        /// Queues the formatted message only; level, event id and exception are not kept
        /// separately.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) =>
            Messages.Enqueue(formatter(state, exception));
        /// <summary>
        /// Spins until some message contains the text or ms elapses, returning false on timeout
        /// instead of throwing.
        /// </summary>
        public bool WaitFor(string text, int ms = 10000) => SpinWait.SpinUntil(() => Messages.Any(m => m.Contains(text)), ms);
        public void Dispose() { }
    }

    /// <summary>
    /// The tray's service collection as Program.CreateHostBuilder builds it, with doubles in place
    /// of AddCommonClientServices and AddTrayIconService (Windows only), on a temporary folder.
    /// </summary>
    public sealed class TrayServices : IDisposable
    {
        public readonly string Dir = Directory.CreateTempSubdirectory("tray").FullName;
        /// <summary>
        /// Created here and registered as instances, so a test reads and sets the very objects the
        /// services use.
        /// </summary>
        public readonly RecordingNotificationManager Toasts = new();
        public readonly FixedVerifyTrust Trust = new();
        public readonly RecordingLauncher Launcher = new();
        public readonly RecordingLoggerProvider Log = new();
        /// <summary>
        /// Built once in the constructor; Services keeps the collection so a test can inspect what
        /// was registered.
        /// </summary>
        public ServiceProvider Provider;
        public IServiceCollection Services;

        public TrayServices(IDictionary<string, string> settings = null, Action<IServiceCollection> extra = null)
        {
            // The product's defaults with every server address on this machine.
            var configuration = Loopback.Configuration(settings);
            // The framework's own ApplicationLifetime stands in for the one a host would supply.
            var services = new ServiceCollection()
                .AddSingleton<IConfiguration>(configuration)
                .AddLogging(b => b.AddProvider(Log))
                .AddSingleton<Microsoft.Extensions.Hosting.IHostApplicationLifetime, Microsoft.Extensions.Hosting.Internal.ApplicationLifetime>();
            // Each hosted-service factory resolves the matching singleton, so the instance that
            // runs is the one injected elsewhere; the common client is given Dir, the folder
            // Dispose removes.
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
                .AddSingleton<ISubscriptionStateNotification, SubscriptionStateNotification>()
                .AddHostedService<SubscriptionStateNotification>(sp => sp.GetRequiredService<ISubscriptionStateNotification>() as SubscriptionStateNotification)
                .AddSingleton<ATTray.Utils.SingleInstanceApp>()
                // AddTrayIconService, less the tray icon and the COM activator
                .AddSingleton<INotificationManager>(Toasts)
                .AddSingleton<IATTrayWatchUtils, ATTrayWatchUtils>()
                .AddHostedService(sp => sp.GetRequiredService<IATTrayWatchUtils>() as ATTrayWatchUtils)
                .AddSingleton<IMainUIManager, GarreDex.Helpers.MainUIManager>()
                .AddTransient<ITPSFileReader, TPSFileReader>()
                .AddSingleton<IFileSystem, FileSystem>()
                .AddSingleton<ISecureLauncher, SecureLauncher>()
                .AddSingleton<ILauncher>(Launcher)
                .AddSingleton<IProductInfo, ProductInfo>()
                .AddSingleton<IProductUpdateTelemetry, ProductUpdateTelemetry>()
                // AddCommonClientServices
                .AddSingleton<ICommonClient>(new FolderClient(Dir))
                .AddSingleton<IVerifyTrust>(Trust)
                .AddSingleton<ISystemSettings, DictionarySettings>()
                .AddAntiTrackStorage()
                .AddAntiTrackLicensing(configuration)
                .AddAntiTrackTelemetry()
                .AddHostedService<ATTrayNotificationsHandler>()
                .AddSingleton<IProcessAbstractions, ProcessAbstractions>()
                .AddPrivateEmailToaster(configuration)
                .AddSingleton<IUriLauncher, UriLauncher>()
                .AddSingleton<IPrivateEmailStatesAccessor, PrivateEmailStatesAccessor>()
                .AddSingleton<IPrivateEmailOnboardHelper, PrivateEmailOnboardHelper>();
            // The tray's ProductUpdateService is internal: it is registered through its interface.
            var updateType = typeof(MonthlyNotification).Assembly.GetType("ATTray.Components.ProductUpdateService");
            // Registered by runtime type for its interface, and the hosted-service factory casts
            // that same singleton, since the class cannot be named here.
            services.AddSingleton(typeof(IProductUpdateService), updateType)
                .AddSingleton<Microsoft.Extensions.Hosting.IHostedService>(sp => (Microsoft.Extensions.Hosting.IHostedService)sp.GetRequiredService<IProductUpdateService>());
            // ATNotifications watches a \\?\ path and the global store's key is kept with DPAPI:
            // both exist only on Windows.
            if (!OperatingSystem.IsWindows())
                services.Replace(ServiceDescriptor.Singleton<IATNotifications, NotificationsDouble>())
                    .Replace(ServiceDescriptor.Singleton<IGlobalStorage, StaticKeyGlobalStorage>());
            // Runs after the off-Windows Replace calls and just before the build, so a test's
            // registrations come last and can add to or replace everything above.
            extra?.Invoke(services);
            Services = services;
            // Building does not start the hosted services; a test starts them when it needs them.
            Provider = services.BuildServiceProvider();
        }

        public void Dispose()
        {
            Provider.Dispose();
            // Only IOException is swallowed, so a folder that cannot be removed at once does not
            // fail the test.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
