// Test doubles for the service host's silent update (tests/SilentUpdate only): a loopback update
// feed, the status-file lock without Windows ACLs, the main-UI check, product info; telemetry goes
// to a loopback listener.
using System.Collections.Concurrent;
using ATServiceHost.SilentUpdate;
using ATTray.Win;
using GarreDex.interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Telemetry;
using Tests.Common;

namespace Tests.SilentUpdate
{
    /// <summary>Update feed on the loopback server: path -> (status, body); unknown paths answer 404.</summary>
    public sealed class LoopbackFeed : IDisposable
    {
        private readonly LoopbackServer _server;
        /// <summary>
        /// Keyed by request path, as Publish writes them, for example
        /// "/feed/nat_2.0.0_alllanguages.json"; concurrent because the server's handler reads while
        /// a test may still add entries.
        /// </summary>
        public readonly ConcurrentDictionary<string, (int, byte[])> Files = new();
        /// <summary>
        /// Paths of every request the server recorded, which tests count and search.
        /// </summary>
        public IEnumerable<string> Requests => _server.Requests.Select(r => r.Path);
        /// <summary>
        /// The feed's base address; Publish keys its files under /feed/ to match the requests made
        /// beneath it.
        /// </summary>
        public string Url => _server.Http + "feed";

        public LoopbackFeed()
        {
            _server = new LoopbackServer((request, response) =>
            {
                // A path without an entry answers 404 with an empty body, which is how a channel's
                // manifest is made missing.
                var (status, body) = Files.TryGetValue(request.Path, out var f) ? f : (404, Array.Empty<byte>());
                response.StatusCode = status;
                return body;
            });
        }

        public void Dispose() => _server.Dispose();
    }

    /// <summary>The status-file lock of 008 TPSFileLocker without its ACLs: main file and .bak, .bak written first.</summary>
    public sealed class PlainFileLocker : ITPSFileLocker, ITPSLockedFile, ITPSFileWriter
    {
        /// <summary>
        /// Both streams stay open from LockAsync until Unlock, which is what holds the lock.
        /// </summary>
        private FileStream _main, _bak;
        public string Folder { get; private set; }
        public string FileName { get; private set; }
        public ITPSFileWriter Writer => this;

        public Task<ITPSLockedFile> LockAsync(string folder, string fileName, CancellationToken ct)
        {
            Folder = folder;
            FileName = fileName;
            var path = Path.Combine(folder, fileName);
            // The .bak is opened first and shared with no one; the main file allows readers, so
            // Status can read it while a pass holds the lock.
            _bak = File.Open(path + ".bak", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            _main = File.Open(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            return Task.FromResult<ITPSLockedFile>(this);
        }

        public async Task WriteAsync(byte[] bits, CancellationToken ct)
        {
            // The .bak gets the new bytes before the main file does; between SetLength(0) and the
            // write a reader sees an empty main file, which the tests' WaitUntil tolerates.
            foreach (var s in new[] { _bak, _main })
            {
                s.SetLength(0);
                await s.WriteAsync(bits, ct);
                await s.FlushAsync(ct);
            }
        }

        /// <summary>
        /// Null-conditional disposal makes a second call, or a call before LockAsync, harmless;
        /// Dispose runs it, so a using on the locked file releases both streams.
        /// </summary>
        public void Unlock() { _main?.Dispose(); _bak?.Dispose(); _main = _bak = null; }
        public void Dispose() => Unlock();
    }

    internal sealed class UiDouble : ILaunchConditions
    {
        public bool Running;
        /// <summary>
        /// Read by the launch-condition wait; a test sets Running to make that wait fail.
        /// </summary>
        public bool IsMainUIRunning() => Running;
    }

    /// <summary>The real downloader; the main-UI check is the double.</summary>
    internal sealed class FactoriesDouble : IProductUpdateFactories
    {
        private readonly IServiceProvider _sp;
        public readonly UiDouble Ui = new();
        public FactoriesDouble(IServiceProvider sp) { _sp = sp; }
        /// <summary>
        /// Builds the real factories over the same provider on each call, so only the launch
        /// conditions are replaced.
        /// </summary>
        public IUpdateDownloader CreateUpdateDownloader() => new ProductUpdateFactories(_sp).CreateUpdateDownloader();
        public ILaunchConditions CreateLaunchConditions() => Ui;
    }

    public sealed class ProductInfoDouble : IProductInfo
    {
        public string ProductName => "AntiTrack";
        /// <summary>
        /// Matches PRODUCTVERSION in the host's configuration; a feed offering this same version
        /// brings no update.
        /// </summary>
        public string ProductVersionString => "1.9.0.999";
        public string ProductLanguage => "en";
        public string Sku => "";
        public string MID => "";
    }

    /// <summary>The service host's update services over a loopback feed and a temporary folder.</summary>
    internal sealed class SilentUpdateHost : IDisposable
    {
        public readonly LoopbackFeed Feed = new();
        /// <summary>
        /// A new temporary folder for each host, removed with its contents in Dispose.
        /// </summary>
        public readonly string Dir = Directory.CreateTempSubdirectory("silentupdate").FullName;
        public readonly FixedVerifyTrust Signature = new();
        public readonly RecordingLauncher Launcher = new();
        /// <summary>
        /// Answers every event with an empty body; Posted picks from what it recorded with Single,
        /// which throws when the event is missing or was sent more than once.
        /// </summary>
        public readonly LoopbackServer Telemetry = new((request, response) => "");
        public readonly PlainFileLocker Locker = new();
        public ServiceProvider Services { get; }
        /// <summary>
        /// The cast holds because the interface is registered as a FactoriesDouble singleton; the
        /// same instance is returned each time, so a test's Ui setting reaches the pass.
        /// </summary>
        public FactoriesDouble Factories => (FactoriesDouble)Services.GetRequiredService<IProductUpdateFactories>();

        /// <summary>
        /// A feedUrl replaces the feed address, for example with a port nobody listens on; settings
        /// entries replace or add configuration keys.
        /// </summary>
        public SilentUpdateHost(string feedUrl = null, Dictionary<string, string> settings = null)
        {
            var values = new Dictionary<string, string>
            {
                ["PRODUCTVERSION"] = "1.9.0.999",
                ["BRANDNAME"] = "Selsarex",
                ["ProductUpdate:URL"] = feedUrl ?? Feed.Url,
                ["Telemetry:Url"] = Telemetry.Http,
                ["ProductUpdate:PVL:AntiTrackIcarus"] = "nat_2.0.0_alllanguages",
                ["ProductUpdate:PVL:AntiTrack"] = "nat_1.0.0_alllanguages",
                ["ProductUpdate:MaxAttemptsManifestDownload"] = "2",
                ["ProductUpdate:MaxAttemptsProductDownload"] = "2",
                ["ProductUpdate:WaitForLaunchConditionsTimeoutInMS"] = "150",
                ["ProductUpdate:WaitForLaunchConditionsPollIntervalInMS"] = "50",
                ["ProductUpdate:IntervalInMinutes"] = "480",
                ["ProductUpdate:IntervalInMinutesNetworkError"] = "10",
                ["ProductUpdate:IntervalInMinutesServerError"] = "5",
            };
            // Applied after the defaults, so an override wins.
            foreach (var kv in settings ?? new()) values[kv.Key] = kv.Value;
            var config = new ConfigurationBuilder().AddInMemoryCollection(values).Build();
            var services = new ServiceCollection()
                .AddSingleton<IConfiguration>(config)
                .AddLogging()
                .AddSingleton<ICommonClient>(new FolderClient(Dir))
                .AddSingleton<IProductInfo, ProductInfoDouble>()
                .AddSingleton<System.IO.Abstractions.IFileSystem, System.IO.Abstractions.FileSystem>()
                .AddSingleton<IProductUpdateTelemetry, ProductUpdateTelemetry>()
                .AddTransient<IHerpHttpClient, HerpHttpClient>()
                .AddSingleton<IVerifyTrust>(Signature)
                .AddSingleton<ILauncher>(Launcher)
                .AddTransient<ISecureLauncher, SecureLauncher>()
                .AddSingleton<ITPSFileLocker>(Locker)
                .AddTransient<ITPSFileReader, TPSFileReader>()
                .AddTransient<IProductUpdateFlow, ProductUpdateFlow>()
                .AddTransient<IProductUpdateRoutines, ProductUpdateRoutines>()
                .AddSingleton<IProductUpdateFactories, FactoriesDouble>();
            // Registers the IHttpClientFactory services in the collection.
            services.AddHttpClient();
            Services = services.BuildServiceProvider();
        }

        public string InstallerPath => Path.Combine(Dir, "Selsarex_AntiTrack_Installer.exe");

        /// <summary>Serves {pvl}.json and the installer it names.</summary>
        public void Publish(string pvl, string manifest, byte[] installer = null)
        {
            // Manifests sit under /feed/{pvl}.json; the default url in a manifest, installer.exe,
            // names the entry set below.
            Feed.Files["/feed/" + pvl + ".json"] = (200, System.Text.Encoding.UTF8.GetBytes(manifest));
            if (installer != null) Feed.Files["/feed/installer.exe"] = (200, installer);
        }

        /// <summary>One silent pass, as the service runs it, with the status file locked.</summary>
        public async Task<IProductUpdateResult> RunOnceAsync()
        {
            // The lock is taken before the flow is built and released by the using once the pass
            // returns.
            using var locked = await Locker.LockAsync(Dir, ProductUpdateService.StatusUpdateFileName, default);
            var flow = Services.GetRequiredService<IProductUpdateFlow>();
            flow.LockedStatusUpdateFile = locked;
            // No cancellation token: the pass runs to its end.
            return await flow.ProductUpdateTask(Dir, true, default);
        }

        /// <summary>The fields of the one product-update event of that name the telemetry listener received.</summary>
        public JToken Posted(string name) =>
            Telemetry.Requests.Select(r => JObject.Parse(r.Body)).Single(e => (string)e["name"] == name)["fields"];

        /// <summary>The status file as the tray reads it: (state, success).</summary>
        public (int, int) Status()
        {
            // Reads synchronously; an empty file caught mid-rewrite makes the JSON parse throw,
            // which WaitUntil in the tests treats as not yet true.
            var bytes = new TPSFileReader(new System.IO.Abstractions.FileSystem())
                .ReadAsync(Dir, ProductUpdateService.StatusUpdateFileName, default).GetAwaiter().GetResult();
            var json = Newtonsoft.Json.Linq.JObject.Parse(System.Text.Encoding.UTF8.GetString(bytes));
            return ((int)json["state"], (int)json["success"]);
        }

        public void Dispose()
        {
            // The provider goes first, then the servers, and the folder last.
            Services.Dispose();
            Feed.Dispose();
            Telemetry.Dispose();
            Directory.Delete(Dir, true);
        }
    }
}
