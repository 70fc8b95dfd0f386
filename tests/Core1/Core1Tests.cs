/*
 * Tests the tray and core components with an empty licence store. They cover telemetry posted to a
 * loopback server, product health stored and reported once, detection of a first run after an
 * update, a local storage round trip, tracker statistics kept per host, and toast XML built from
 * resource texts. Each test makes its own FolderClient and disposes it through a using
 * declaration. Most tests share the in-memory settings from Config and the registrations from
 * Unlicensed. Requests the loopback server recorded are read back after they were answered, or
 * inspected through its Requests queue.
 */
using System.Xml.Linq;
using ATCore.Components.BrowserProtection;
using ATCore.Components.Licensing;
using ATTray.Components;
using ATTray.Components.Storage;
using ATTray.Exceptions;
using ATTray.Extension;
using GarreDex.interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Tests.Common;
using Xunit;

namespace Tests.Core1
{
    // Every test runs without a licence: the licence store is empty.
    public class Core1Tests
    {
        private static IConfiguration Config(string telemetryUrl = null) => new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string>
            {
                { "Telemetry:Url", telemetryUrl },
                { "Identifiers:MID", "mid-1" },
                { "ProductInfo:TenantId", "tenant-1" },
                { "ProductInfo:SKUm", "sku-1" },
                { "PRODUCTNAME", "Product" },
                { "PRODUCTVERSION", "1.0.0.1" },
            }).Build();

        /// <summary>
        /// Registers licence data and rules over the given FolderClient, with global storage going
        /// through StaticKeyGlobalStorage. Nothing here writes a licence, which keeps every test
        /// unlicensed. The collection is returned unbuilt so each test can add its own services
        /// before calling BuildServiceProvider.
        /// </summary>
        private static ServiceCollection Unlicensed(FolderClient commonClient, IConfiguration config)
        {
            var services = new ServiceCollection();
            services.AddLogging()
                .AddSingleton(config)
                .AddSingleton<ICommonClient>(commonClient)
                .AddSingleton<IGlobalStorage>(new StaticKeyGlobalStorage(commonClient))
                .AddSingleton<ILicenseDataStore, LicenseDataStore>()
                .AddSingleton<ILicenseRules, LicenseRules>();
            return services;
        }

        [Fact]
        public void LicenseFactsAndTrayCtaReachTheTelemetryServerAndUnknownEventsAreNotSent()
        {
            using var commonClient = new FolderClient();
            // The listener is given a /herp/ prefix on a fresh port, and every request gets an
            // empty 200 body. FreePort releases its probe before the listener binds, so the port
            // is free only with high likelihood.
            using var server = new LoopbackServer((request, response) => "", $"http://127.0.0.1:{Loopback.FreePort()}/herp/");
            // Port is parsed from the prefix, so server.Http plus herp/ is the same address the
            // listener was given.
            var url = server.Http + "herp/";
            using var provider = Unlicensed(commonClient, Config(url)).AddAntiTrackTelemetry().BuildServiceProvider();
            var telemetry = provider.GetRequiredService<IHerpTelemetry>();

            // SendEvent returns whether the event went out and the id it created. That id must
            // reappear as event_id in the posted JSON.
            var (sent, eventId) = telemetry.SendEvent("license_facts", new Dictionary<string, string> { { "op_name", "REFRESH" } });

            Assert.True(sent);
            // Next waits (up to 30 s) until the first request has been answered, so the body is
            // complete when it is parsed.
            var request = server.Next().Result;
            var posted = JObject.Parse(request.Body);
            Assert.Equal("POST", request.Method);
            Assert.Equal("license_facts", (string)posted["name"]);
            Assert.Equal(eventId, (string)posted["event_id"]);
            Assert.Equal("mid-1", (string)posted["device_id"]);
            Assert.Equal("sku-1", (string)posted["sku"]);
            Assert.Equal("tenant-1", (string)posted["tenant_id"]);
            Assert.Equal("REFRESH", (string)posted["fields"]["op_name"]);
            // With no licence the test expects the licence fields to be filled as Unknown with -1
            // trial days left.
            Assert.Equal("Unknown", (string)posted["fields"]["subscription_state"]);
            Assert.Equal(-1, (int)posted["fields"]["trial_days_left"]);

            // An unknown event name yields (false, null) and posts nothing, so the next Next call
            // returns the CTA request and not this one.
            Assert.Equal((false, null), telemetry.SendEvent("no_such_event", new Dictionary<string, string>()));

            // A tray CTA names no browser: it is still sent.
            Assert.True(telemetry.SendEvent("ui_cta", new Dictionary<string, string> { { "cta_name", "desktop_uilaunch" }, { "cta_data", "about" } }).Item1);
            // The second answered request, which is the CTA.
            var cta = JObject.Parse(server.Next().Result.Body);
            Assert.Equal("ui_cta", (string)cta["name"]);
            Assert.Equal("desktop_uilaunch", (string)cta["fields"]["cta_name"]);
            Assert.Equal("about", (string)cta["fields"]["cta_data"]);
        }

        [Fact]
        public void ProductHealthWithoutLicenceIsErrorStoredAndSentOnce()
        {
            using var commonClient = new FolderClient();
            var config = Config();
            // RecordingTelemetry keeps events in memory, so the number of app_state events can be
            // counted.
            var telemetry = new RecordingTelemetry();
            using var localStorage = new ImplLocal(commonClient, new DictionarySettings(), config);
            using var provider = Unlicensed(commonClient, config)
                .AddSingleton<ILocalStorage>(localStorage)
                .AddSingleton<IExtensionStateReader, ExtensionReaderDouble>()
                .AddSingleton<ITaskScheduler, ATTray.Components.TaskScheduler>()
                .AddSingleton<IHerpTelemetry>(telemetry)
                .BuildServiceProvider();
            var health = new ProductHealth(provider);

            // The default Initialized is returned only if nothing was stored, so reading Error
            // proves GetHealth wrote its result under product_health.
            Assert.Equal(HealthType.Error, health.GetHealth(true));
            Assert.Equal(HealthType.Error, localStorage.tryGetValue("product_health", HealthType.Initialized));
            // A second call with unchanged health must not add a second app_state event.
            health.GetHealth(true);
            Assert.Equal(new[] { "app_state" }, telemetry.Events.Select(e => e.Name));
        }

        [Fact]
        public async Task SavedUpdateIsAFirstRunOnlyOnceTheVersionChanged()
        {
            using var commonClient = new FolderClient();
            // Every request gets an empty body; the test later checks that none arrived.
            using var server = new LoopbackServer((request, response) => "");
            var config = Config(server.Http);
            using var provider = Unlicensed(commonClient, config)
                .AddTransient<Telemetry.IHerpHttpClient, Telemetry.HerpHttpClient>().AddHttpClient().BuildServiceProvider();
            var telemetry = new Telemetry.ProductUpdateTelemetry(provider);

            // Saves tx-1 while PRODUCTVERSION is still 1.0.0.1.
            await telemetry.SaveCurrentTelemetryData("tx-1", null, true, default);
            Assert.Equal((false, "tx-1", "1.0.0.1", true, true), await telemetry.CheckFirstRunAndGetTxId(default));
            config["PRODUCTVERSION"] = "1.0.0.2";
            // Only the first-run flag flips to true; the saved data still reports tx-1 and
            // 1.0.0.1.
            Assert.Equal((true, "tx-1", "1.0.0.1", true, true), await telemetry.CheckFirstRunAndGetTxId(default));
            // The flow hands a null event after a successful launch: nothing to send.
            await telemetry.SendTelemetry(null, null, true, default);
            // Requests is filled before any response is written, so an empty queue means no
            // request reached the server at all.
            Assert.Empty(server.Requests);
            // Saving again with a null tx id records the current version, so the first-run flag is
            // false again.
            await telemetry.SaveCurrentTelemetryData(null, null, true, default);
            Assert.False((await telemetry.CheckFirstRunAndGetTxId(default)).Item1);
        }

        [Fact]
        public void LocalStorageRoundTripsWithTheStaticKey()
        {
            using var commonClient = new FolderClient();
            using var localStorage = new ImplLocal(commonClient, new DictionarySettings(), Config());

            // A successful set returns true, and getValue<string> reads the same string back.
            Assert.True(localStorage.setValue("name", "value"));
            Assert.Equal("value", localStorage.getValue<string>("name"));
            Assert.True(localStorage.deleteValue("name"));
            Assert.Equal((false, null), localStorage.tryGetValue<string>("name"));
            // After deleteValue the try form reports (false, null), while getValue throws
            // ValueNotFoundException. Callers that can meet a missing key must use tryGetValue.
            Assert.Throws<ValueNotFoundException>(() => localStorage.getValue<string>("name"));

            object blob = null;
            // A byte array goes through the object overload and comes back as equal bytes; the
            // null passed to getValue is the default.
            Assert.True(localStorage.setValue("blob", new byte[] { 1, 2 }));
            Assert.True(localStorage.getValue("blob", ref blob, null));
            Assert.Equal(new byte[] { 1, 2 }, blob);
        }

        [Fact]
        public void TrackerReportOfAHostCountsItsUpdatedStats()
        {
            using var commonClient = new FolderClient();
            // tracker -> [.., .., level 2 (high), type 1 (soc)]
            File.WriteAllText(Path.Combine(commonClient.ApplicationDataFolder, "TL.dat"), "{\"tracker.example\": [0, 0, 2, 1]}");
            // TL.dat is written before the storages are built, so the tracker list is already in
            // place when stats are updated.
            using var localStorage = new ImplLocal(commonClient, new DictionarySettings(), Config());
            using var stats = new StatsStorage(commonClient, localStorage, Config(), new DictionarySettings());

            // One update for site.example naming the listed tracker with fp 1.
            stats.UpdateStats("{\"version\": 1, \"host\": \"site.example\", \"trackers\": [{\"name\": \"tracker.example\", \"fp\": 1}]}");

            // The counted host shows fp 1 and one high-level tracker of the soc type. The same
            // query for another host returns zeros, so stats are kept per host.
            var report = JsonConvert.DeserializeObject<TrackerReport>(stats.GetTrackers(7, "site.example"));
            Assert.Equal(1, report.Fp);
            Assert.Equal(1, report.Trackers.Soc.High);
            var other = JsonConvert.DeserializeObject<TrackerReport>(stats.GetTrackers(7, "other.example"));
            Assert.Equal(0, other.Fp);
            Assert.Equal(0, other.Trackers.Soc.High);
        }

        [Fact]
        public void ToastsAreBuiltFromTheResourceTexts()
        {
            // RecordingNotificationManager adds every toast it builds to Created.
            var manager = new RecordingNotificationManager();

            var update = XDocument.Parse(manager.GetProductUpdateAvailableToaster("Product"));
            var expiring = XDocument.Parse(manager.GetSubscriptionStateExpiringToaster(3, "Product"));

            // Two toaster calls give exactly two created toasts.
            Assert.Equal(2, manager.Created.Count);
            Assert.Equal(new[] { "A new version of Product is available", "Install the update to get the latest protection." },
                update.Descendants("text").Select(t => t.Value));
            Assert.Equal("Update now", (string)update.Descendants("action").Single().Attribute("content"));
            Assert.Equal("update", (string)update.Root.Attribute("launch"));
            // Both the day count 3 and the product name are formatted into the expiring text.
            Assert.Equal("Product will expire in 3 days", expiring.Descendants("text").First().Value);
            Assert.EndsWith("icon-status-dark-alert-48.png", (string)expiring.Descendants("image").Single().Attribute("src"));
        }
    }
}
