// Test doubles for the 001 licensing tests: in-memory storage, a recording main UI, a host lifetime
// the test starts, and the service provider that wires them (with the shared loopback server,
// telemetry and notifications of Tests.Common) to AddAntiTrackLicensing.
using System.Collections.Concurrent;
using System.Net;
using ATCore.Components.Licensing;
using GarreDex.interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Linq;
using Tests.Common;

namespace Tests.Core2;

/// <summary>Lets configured https URLs reach the plain-http loopback server.</summary>
public sealed class LoopbackSchemeHandler : DelegatingHandler
{
    /// <summary>
    /// Rewrites only https requests aimed at a loopback host, keeping the host, port, path and
    /// query and changing only the scheme. Configuration can therefore hold Server.Https while the
    /// HttpListener serves plain http on that port. Every other request passes through unchanged.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        if (request.RequestUri.Scheme == Uri.UriSchemeHttps && request.RequestUri.IsLoopback)
            request.RequestUri = new UriBuilder(request.RequestUri) { Scheme = Uri.UriSchemeHttp }.Uri;
        return base.SendAsync(request, ct);
    }
}

/// <summary>
/// Stands in for both global and local storage with one concurrent dictionary. Every set succeeds
/// and overwrites whatever was stored under that name.
/// </summary>
public sealed class MemoryStorage : IGlobalStorage, ILocalStorage
{
    /// <summary>
    /// Tests seed and inspect entries directly; for example, StoredJson parses the string kept
    /// under Identity.
    /// </summary>
    public ConcurrentDictionary<string, object> Values { get; } = new();
    public string SystemProductName => "AntiTrackTest";
    public string LocaleName => "en-US";
    public string GetAppVersion() => "1.0.0.1";

    public bool setValue(string name, int value) => Set(name, value);
    public bool setValue(string name, long value) => Set(name, value);
    public bool setValue(string name, string value) => Set(name, value);
    public bool setValue(string name, object value) => Set(name, value);
    public bool setValue<T>(string name, T value) => Set(name, value);
    /// <summary>
    /// Stores the value boxed and always reports success.
    /// </summary>
    private bool Set(string name, object value) { Values[name] = value; return true; }

    public bool getValue(string name, ref int value, int defv) => Get(name, ref value, defv);
    public bool getValue(string name, ref long value, int defv) => Get(name, ref value, defv);
    public bool getValue(string name, ref long value, long defv) => Get(name, ref value, defv);
    public bool getValue(string name, ref string value, string defv) => Get(name, ref value, defv);
    public bool getValue(string name, ref object value, object defv) => Get(name, ref value, defv);
    /// <summary>
    /// Returns whether the name was present; on a miss the ref value receives defv.
    /// </summary>
    private bool Get<T>(string name, ref T value, T defv) { var (ok, v) = tryGetValue<T>(name); value = ok ? v : defv; return ok; }

    /// <summary>
    /// A missing name gives default(T) instead of an exception.
    /// </summary>
    public T getValue<T>(string name) => tryGetValue<T>(name).Item2;
    /// <summary>
    /// A stored value that is already a T is returned as is; otherwise Convert.ChangeType converts
    /// it. For example, an int 5 stored by setValue is read as 5L through a long overload. A value
    /// that cannot be converted throws. A missing name yields (false, default).
    /// </summary>
    public (bool, T) tryGetValue<T>(string name) =>
        Values.TryGetValue(name, out var v) ? (true, v is T t ? t : (T)Convert.ChangeType(v, typeof(T))) : (false, default);
    public T tryGetValue<T>(string name, T defv) { var (ok, v) = tryGetValue<T>(name); return ok ? v : defv; }
    /// <summary>
    /// Returns false when the name was not stored.
    /// </summary>
    public bool deleteValue(string name) => Values.TryRemove(name, out _);
    /// <summary>
    /// Clears every entry of this instance only; Global and Local are separate instances.
    /// </summary>
    public bool deleteStorage() { Values.Clear(); return true; }
    public void Dispose() { }
}

public sealed class RecordingMainUI : IMainUIManager
{
    /// <summary>
    /// Completes with the first page passed to Show. RunContinuationsAsynchronously keeps a test
    /// awaiting Task from resuming inline on the thread that called Show.
    /// </summary>
    public TaskCompletionSource<string> Shown { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// TrySetResult ignores later calls, so tests only ever see the first page shown, and a null
    /// page completes with null.
    /// </summary>
    public void Show(string page = null) => Shown.TrySetResult(page);
    public void Close() { }
}

public sealed class TestLifetime : IHostApplicationLifetime
{
    private readonly CancellationTokenSource _started = new();
    /// <summary>
    /// Cancelled only when the test calls Start, so services waiting on it do nothing until the
    /// test has run StartAsync.
    /// </summary>
    public CancellationToken ApplicationStarted => _started.Token;
    /// <summary>
    /// Stopping and stopped never fire, because both are CancellationToken.None.
    /// </summary>
    public CancellationToken ApplicationStopping => CancellationToken.None;
    public CancellationToken ApplicationStopped => CancellationToken.None;
    public void Start() => _started.Cancel();
    public void StopApplication() { }
}

/// <summary>The licensing services of 001 over the doubles, every server URL pointing at one loopback server.</summary>
public sealed class Core2Host : IDisposable
{
    public LoopbackServer Server { get; }
    public MemoryStorage Global { get; } = new();
    public MemoryStorage Local { get; } = new();
    public RecordingTelemetry Telemetry { get; } = new();
    public RecordingMainUI MainUI { get; } = new();
    public NotificationsDouble Notifications { get; } = new();
    public TestLifetime Lifetime { get; } = new();
    public ServiceProvider Services { get; }

    /// <summary>
    /// Every server URL in the defaults points at one loopback server on a free port. Entries in
    /// settings, added after the defaults, replace defaults with the same key or add new ones.
    /// </summary>
    public Core2Host(Func<LoopbackRequest, HttpListenerResponse, string> handler, Dictionary<string, string> settings = null)
    {
        Server = new LoopbackServer(handler);
        var values = new Dictionary<string, string>
        {
            ["Licensing:NSL:Url"] = Server.Https,
            ["Licensing:NSL:UserAgent"] = "nsl-agent",
            ["Licensing:NSL:ClientId"] = "client1",
            ["Licensing:NSL:RedirectUri"] = "https://redirect.test",
            ["Licensing:NSL:TokensRefreshIntervalInHours"] = "1",
            ["Licensing:CCT:CCTUrl"] = Server.Http + "cloudconnect",
            ["Licensing:CCT:UserAgent"] = "cct-agent",
            ["Licensing:OLP:LicenseServiceUrl"] = Server.Http,
            ["Licensing:OLP:VendorUrl"] = "vnd.test",
            ["Licensing:OLP:SubSyncMaxRetry"] = "1",
            ["Licensing:OLP:CheckInterval"] = "00:00:01",
            ["Licensing:OLP:ActiveSubSyncSeconds"] = "300",
            ["Licensing:OLP:ExpiredSubSyncSeconds"] = "60",
            ["SPOC:Domain"] = Server.Http,
            ["SPOC:RetryInterval"] = "00:00:00.050",
            ["Registration:Domain"] = Server.Http,
            ["Registration:RedirectUri"] = "https://rs.test",
            ["Datastore:Domain"] = Server.Http,
            ["Identifiers:MID"] = "mid1",
            ["ProductInfo:PMVID"] = "1384",
            ["ProductInfo:XSKU"] = "2928",
            ["ProductInfo:PUID"] = "5039",
            ["ProductInfo:TenantId"] = "tenant1",
            ["Notifications:Licensing:StatusChanged"] = "status-changed",
            ["Notifications:Licensing:BindOxygen"] = "bind-oxygen",
        };
        // Overrides are applied after the defaults, so a test can replace any key or add new ones
        // such as OTTOKEN or CCTOKEN.
        foreach (var kv in settings ?? new())
            values[kv.Key] = kv.Value;
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(values).Build();

        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddLogging();
        services.AddHttpClient();
        // Puts LoopbackSchemeHandler into every client built by the factory, so each configured
        // https loopback URL reaches the http listener.
        services.ConfigureHttpClientDefaults(b => b.AddHttpMessageHandler(() => new LoopbackSchemeHandler()));
        services.AddSingleton<IGlobalStorage>(Global);
        services.AddSingleton<ILocalStorage>(Local);
        services.AddSingleton<IHerpTelemetry>(Telemetry);
        services.AddSingleton<IMainUIManager>(MainUI);
        services.AddSingleton<IATNotifications>(Notifications);
        services.AddSingleton<IHostApplicationLifetime>(Lifetime);
        // Called after the doubles are registered, with the same configuration instance that the
        // container holds.
        services.AddAntiTrackLicensing(configuration);
        Services = services.BuildServiceProvider();
    }

    /// <summary>
    /// Throws if T is not registered.
    /// </summary>
    public T Get<T>() => Services.GetRequiredService<T>();

    /// <summary>
    /// Single throws unless exactly one hosted service of type T is registered.
    /// </summary>
    public T Hosted<T>() => Services.GetServices<IHostedService>().OfType<T>().Single();

    /// <summary>An unsigned JWT-shaped string; nothing in the product accepts it as a licence.</summary>
    public static string UnsignedJwt(JObject payload) =>
        Base64UrlEncoder.Encode("""{"alg":"none","typ":"JWT"}""") + "." + Base64UrlEncoder.Encode(payload.ToString()) + ".";

    public void Dispose()
    {
        // The provider is disposed before the listener closes, so the singletons it built are torn
        // down while the server still exists.
        Services.Dispose();
        Server.Dispose();
    }
}
