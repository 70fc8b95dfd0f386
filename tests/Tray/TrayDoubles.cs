// Test doubles for the tray tests: the Windows host services that AddCommonClientServices and
// AddTrayIconService register on Windows, a recording launcher and a recording logger.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using ATCore.Components.BrowserProtection;
using ATCore.Components.Licensing;
using ATCore.Components.PrivateEmail;
using ATTray;
using ATTray.Components;
using ATTray.Components.PrivateEmail;
using ATTray.Components.Storage;
using ElnoVan;
using GarreDex.Extensions.Configuration;
using GarreDex.interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using System.Diagnostics.Abstractions;
using System.IO.Abstractions;
using ATTray.Win;
using Telemetry;

namespace Tests.Tray
{
    public sealed class RecordingNotificationManager : INotificationManager
    {
        public readonly ConcurrentQueue<string> Tags = new();
        public INotification Create() => new TextNotification();
        public void Show(string content, string appId, string tag, bool suppressPopup = false, string group = null) => Tags.Enqueue(tag);
        public int GetCount(string appId) => Tags.Count;
        public void Remove(string appId = null, string group = null, string tag = null) { }
        public void RegisterActivator(string commandLine, string CLSID, string appId, string shortcutPath, bool additionalDataOnly) { }
        public void UnregisterActivator(string CLSID) { }
    }

    public sealed class TextNotification : INotification
    {
        private readonly StringBuilder _text = new();
        private INotification Add(string part) { _text.AppendLine(part); return this; }
        public INotification AddTitle(string text) => Add(text);
        public INotification AddContent(string text) => Add(text);
        public INotification AddArguments(string text) => Add(text);
        public INotification AddLogo(Uri uri) => Add(uri.ToString());
        public INotification AddAction(string content, string arguments) => Add(content + " " + arguments);
        public string NativeContent => _text.ToString();
    }

    /// <summary>The global store on the static key, since DPAPI (its machine key) is Windows only.</summary>
    public sealed class StaticKeyGlobalStorage : Impl, IGlobalStorage
    {
        public StaticKeyGlobalStorage(ICommonClient commonClient, ISystemSettings settings)
            : base(Path.Combine(commonClient.ApplicationDataFolder, "global.db"), commonClient, settings, ATStorage.StorageConnection.Encryption.Static) { }
    }

    public sealed class DictionarySystemSettings : ISystemSettings
    {
        private readonly ConcurrentDictionary<string, object> _values = new();
        public void SetValue(string key, string name, object value) => _values[key + "\\" + name] = value;
        public void SetVolatileValue(string key, string name, object value) => SetValue(key, name, value);
        public T GetValue<T>(string keyName, string valueName, T defaultValue = default) =>
            _values.TryGetValue(keyName + "\\" + valueName, out var v) ? (T)v : defaultValue;
        public T GetValue64<T>(string keyName, string valueName, T defaultValue = default) => GetValue(keyName, valueName, defaultValue);
        public void DeleteKeyTree(string keyName) { foreach (var k in _values.Keys.Where(k => k.StartsWith(keyName + "\\"))) _values.TryRemove(k, out _); }
        public void DeleteValue(string keyName) => DeleteKeyTree(keyName);
        public void DeleteValue(string keyName, string value) => _values.TryRemove(keyName + "\\" + value, out _);
    }

    public sealed class FolderCommonClient : ICommonClient
    {
        private readonly string _dir;
        public FolderCommonClient(string dir) { _dir = dir; }
        public string ExpandEnvironmentVariables(string name) => Environment.ExpandEnvironmentVariables(name);
        public string ApplicationDataFolder => _dir;
        public string UserDataFolder => _dir;
        public string UserAppDataFolder => _dir;
        public string UserName => Environment.UserName;
        public string UserNameHash => Hash(UserName);
        public string Hash(string source) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)));
        public string OsName => "linux";
        public string OsPlatform => "unknown";
        public string OsVersionString => Environment.OSVersion.VersionString;
        public string OsLanguage => "en-US";
        public Guid CreateGuid() => Guid.NewGuid();
        public bool IsProcessRunning(string name, bool foreground) => false;
        public DateTime GetCurrentTime => DateTime.Now;
    }

    public sealed class FixedVerifyTrust : IVerifyTrust
    {
        public SignatureType Signature = SignatureType.eUnsigned;
        public SignatureType VerifyFile(string path) => Signature;
    }

    public sealed class RecordingLauncher : ILauncher
    {
        public readonly ConcurrentQueue<string> Launched = new();
        public bool Launch(string path, string commandLineArgs) { Launched.Enqueue(path); return true; }
    }

    /// <summary>In-process notifications: Post calls the callback registered for the name.</summary>
    public sealed class DirectNotifications : IATNotifications
    {
        private readonly ConcurrentDictionary<(string, bool), Action<string>> _callbacks = new();
        public bool Register(string name, Action<string> callback, bool global = false) => _callbacks.TryAdd((name, global), callback);
        public bool Unregister(string name, bool global = false) => _callbacks.TryRemove((name, global), out _);
        public void Post(string name, bool global = false) { if (_callbacks.TryGetValue((name, global), out var c)) c(name); }
        public bool Register(ATEventChannel channel, Action<ATEvent> callback) => throw new NotSupportedException();
        public bool Unregister(ATEventChannel channel) => throw new NotSupportedException();
        public void Post(ATEvent atEvent) => throw new NotSupportedException();
        public void Dispose() { }
    }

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

    public sealed class RecordingLoggerProvider : ILoggerProvider, ILogger
    {
        public readonly ConcurrentQueue<string> Messages = new();
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable BeginScope<TState>(TState state) => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) =>
            Messages.Enqueue(formatter(state, exception));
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
        public readonly RecordingNotificationManager Toasts = new();
        public readonly FixedVerifyTrust Trust = new();
        public readonly RecordingLauncher Launcher = new();
        public readonly RecordingLoggerProvider Log = new();
        public ServiceProvider Provider;
        public IServiceCollection Services;

        public TrayServices(IDictionary<string, string> settings = null, Action<IServiceCollection> extra = null)
        {
            var configuration = new ConfigurationBuilder().AddAntiTrackDefaultValues()
                .AddInMemoryCollection(settings ?? new Dictionary<string, string>()).Build();
            var services = new ServiceCollection()
                .AddSingleton<IConfiguration>(configuration)
                .AddLogging(b => b.AddProvider(Log))
                .AddSingleton<Microsoft.Extensions.Hosting.IHostApplicationLifetime, Microsoft.Extensions.Hosting.Internal.ApplicationLifetime>();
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
                .AddSingleton<ICommonClient>(new FolderCommonClient(Dir))
                .AddSingleton<IVerifyTrust>(Trust)
                .AddSingleton<ISystemSettings, DictionarySystemSettings>()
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
            services.AddSingleton(typeof(IProductUpdateService), updateType)
                .AddSingleton<Microsoft.Extensions.Hosting.IHostedService>(sp => (Microsoft.Extensions.Hosting.IHostedService)sp.GetRequiredService<IProductUpdateService>());
            // ATNotifications watches a \\?\ path and the global store's key is kept with DPAPI:
            // both exist only on Windows.
            if (!OperatingSystem.IsWindows())
                services.Replace(ServiceDescriptor.Singleton<IATNotifications, DirectNotifications>())
                    .Replace(ServiceDescriptor.Singleton<IGlobalStorage, StaticKeyGlobalStorage>());
            extra?.Invoke(services);
            Services = services;
            Provider = services.BuildServiceProvider();
        }

        public void Dispose()
        {
            Provider.Dispose();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
