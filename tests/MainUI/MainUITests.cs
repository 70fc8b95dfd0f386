/*
 * Drives the main UI's controllers end to end through MainUIHost. Each test builds a fresh host,
 * sets up its registry, extension, storage or notification doubles, and sends request lines by
 * URL. It then checks the parsed response's Status and Data together with what the doubles
 * recorded. The areas covered are about data, browser detection, private email onboarding, product
 * summary and sign-out, report-card statistics, settings, font scale, telemetry, bridge jobs and
 * window commands. The last two tests start ATMainNotificationsHandler themselves before posting
 * notifications to it.
 */
using ATMain;
using ATMain.Controllers;
using Chromely.Core.Configuration;
using Chromely.Core.Host;
using GarreDex.interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using Tests.Common;
using Xunit;

namespace Tests.MainUI
{
    // Every test runs without a licence, with the requests routed by the Chromely stand-in as the
    // page sends them.
    public class MainUITests
    {
        [Fact]
        public void AboutDataComesFromTheConfigurationWithoutASerial()
        {
            using var host = new MainUIHost();
            var data = host.Call("/aboutController/getData")["Data"];
            // Version and endpoint id must equal whatever the loopback configuration holds. Psn is
            // the empty string because no licence was stored.
            Assert.Equal(host.Configuration["PRODUCTVERSION"], (string)data["Version"]);
            Assert.Equal(host.Configuration["Identifiers:MID"], (string)data["EndpointId"]);
            Assert.Equal("", (string)data["Psn"]);
        }

        [Fact]
        public void BrowserDataAndDefaultBrowserFollowTheRegistry()
        {
            using var host = new MainUIHost();
            // Only Chrome gets an open command, so it alone is reported installed. The UserChoice
            // Progid ChromeHTML is what makes getDefaultBrowser answer chrome.
            host.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Clients\StartMenuInternet\Google Chrome\shell\open\command", "", "chrome.exe");
            host.Registry.SetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice", "Progid", "ChromeHTML");
            host.Extensions.Protected.Add(BrowserID.chrome);

            var browsers = (JArray)host.Call("/browserStateController/getBrowserData")["Data"];
            // The controller fixes the order chrome, firefox, edge. IsExtensionEnabled mirrors the
            // Protected set of the extension double.
            Assert.Equal(new[] { "chrome", "firefox", "edge" }, browsers.Select(b => (string)b["Browser"]));
            Assert.Equal(new[] { true, false, false }, browsers.Select(b => (bool)b["IsBrowserInstalled"]));
            Assert.Equal(new[] { true, false, false }, browsers.Select(b => (bool)b["IsExtensionEnabled"]));
            Assert.Equal("chrome", (string)host.Call("/browserStateController/getDefaultBrowser")["Data"]["defaultBrowser"]);
        }

        [Fact]
        public void PrivateEmailStatesAreThoseOfTheAccessor()
        {
            using var host = new MainUIHost();
            // The expected states are read from the same accessor singleton the controller uses.
            // The test therefore checks pass-through, not particular state values.
            var expected = JObject.Parse(host.Get<ATCore.Components.PrivateEmail.IPrivateEmailStatesAccessor>().StatesJson);
            var response = host.Call("/privateEmailController/getStates");
            Assert.Equal(200, (int)response["Status"]);
            Assert.True(JToken.DeepEquals(expected, response["Data"]));
        }

        [Fact]
        public void StartOnboardWithoutSignIn_OpensTheDashboardOrKeepsTheProtectedDefaultBrowserForTheLicencePage()
        {
            using var host = new MainUIHost();
            // No protected browser: the dashboard opens in the default browser.
            Assert.Equal(200, (int)host.Call("/privateEmailController/startOnboard")["Status"]);
            // Exactly one process is started, and its arguments end with the start command for the
            // dashboard address.
            Assert.EndsWith("start https://private-email.example/dashboard", Assert.Single(host.Processes.Started).Arguments);

            // Firefox, the default browser, is protected; the scan of the other browsers would not find it.
            host.Registry.SetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice", "Progid", "FirefoxURL");
            host.Extensions.Protected.Add(BrowserID.firefox);
            Assert.Equal(200, (int)host.Call("/privateEmailController/startOnboard")["Status"]);

            // No sign-in: the licence page is stored and announced, and MainUIManager starts the main UI's
            // executable through Process itself (here the test host's, which exits at once).
            Assert.Single(host.Processes.Started);
            var local = host.Get<ILocalStorage>();
            // The launch page key now holds "license", and the pending blob names Firefox, the
            // protected default browser, for after sign-in.
            Assert.Equal("license", local.tryGetValue("mainui.launchpage", ""));
            Assert.Contains(host.Configuration["Notifications:MainUI:LaunchPage"], host.Notifications.Posted);
            var pending = local.tryGetValue("PrivateEmail_LaunchDashboardAfterLogin", "");
            // The stored value is JSON for LaunchDashboardAfterLoginBlob; only its Browser is
            // checked.
            Assert.Equal(BrowserID.firefox, Newtonsoft.Json.JsonConvert.DeserializeObject<ATCore.Components.PrivateEmail.LaunchDashboardAfterLoginBlob>(pending).Browser);
        }

        [Fact]
        public void ProductSummaryWithoutLicenceAndSignOut()
        {
            using var host = new MainUIHost();
            var summary = host.Call("/productStateController/getProductSummary")["Data"];
            // Without a licence the entitlement state is the literal "unknown" and licensed is
            // false. pid and puid come back as the numbers 71 and 72 from the ProductInfo strings
            // set in MainUIHost.
            Assert.Equal("unknown", (string)summary["entitlementState"]);
            Assert.False((bool)summary["licensed"]);
            Assert.Equal(71, (int)summary["pid"]);
            Assert.Equal(72, (int)summary["puid"]);
            Assert.Equal(host.Configuration["ProductInfo:SKUp"], (string)summary["skup"]);

            // The IDENTITY job stores an Identity entry in global storage, so sign-out has
            // something to remove.
            host.Call("/cctBridgeController/processJobs", new JArray(new JObject { ["Job"] = "IDENTITY", ["Data"] = new JObject { ["accountguid"] = "guid1" } }));
            var global = host.Get<IGlobalStorage>();
            string identity = null;
            Assert.True(global.getValue("Identity", ref identity, null));

            // Sign-out must clear both the Identity and LEAPLicense entries and post both the
            // unbind and the status-changed notifications.
            Assert.True((bool)host.Call("/productStateController/signOut")["Data"]["result"]);
            Assert.False(global.getValue("Identity", ref identity, null));
            string licence = null;
            Assert.False(global.getValue("LEAPLicense", ref licence, null));
            Assert.Contains(host.Configuration["Notifications:Licensing:UnbindOxygen"], host.Notifications.Posted);
            Assert.Contains(host.Configuration["Notifications:Licensing:StatusChanged"], host.Notifications.Posted);
        }

        [Fact]
        public void ReportCardHostDetailAndHostsSummaryFromUpdatedStats()
        {
            using var host = new MainUIHost();
            // The stats line gives tracker.example, which MainUIHost's TL.dat lists, an fp count
            // of 1 on site.example.
            host.Get<ATTray.Components.IStatsStorage>().UpdateStats("{\"version\": 1, \"host\": \"site.example\", \"trackers\": [{\"name\": \"tracker.example\", \"fp\": 1}]}");

            // new JArray(7) is the one-element array [7]. TrackerSummary and HostsSummary each
            // come back as a single JSON string that must be parsed again.
            var card = host.Call("/reportCardController/getReportCard", new JObject { ["TimeSlots"] = new JArray(7), ["MaxHostRecords"] = 5 });
            Assert.Equal(200, (int)card["Status"]);
            Assert.Equal(1, (int)JObject.Parse((string)card["Data"]["TrackerSummary"].Single())["fp"]);
            Assert.Equal("site.example", (string)JObject.Parse((string)card["Data"]["HostsSummary"].Single())["hosts"][0]["host"]);

            var detail = host.Call("/reportCardController/getHostTrackerDetail", new JObject { ["days"] = 7, ["host"] = "site.example" });
            Assert.Equal(1, (int)JObject.Parse((string)detail["Data"])["fp"]);

            // getHostsSummary returns Data as a JSON string: total is 1 host, and that host's tr
            // is 1.
            var hosts = JObject.Parse((string)host.Call("/reportCardController/getHostsSummary", new JObject { ["days"] = 7 })["Data"]);
            Assert.Equal(1, (int)hosts["total"]);
            Assert.Equal(1, (int)hosts["hosts"][0]["tr"]);

            // An empty TimeSlots array makes getReportCard answer status 500 instead of an empty
            // card.
            Assert.Equal(500, (int)host.Call("/reportCardController/getReportCard", new JObject { ["TimeSlots"] = new JArray() })["Status"]);
        }

        [Fact]
        public void SettingsSetGetClearPostsTheOsTrackerBlockingSwitchOnce()
        {
            using var host = new MainUIHost();
            // allowOSTrackerBlocking false is the value that produces the off trigger checked
            // below.
            var settings = new JObject { ["allowNotification"] = false, ["allowOSTrackerBlocking"] = false, ["osTrackerBlockingNotified"] = true };

            // The same settings are set twice, yet Posted holds the off trigger only once, so the
            // second set with an unchanged value posts nothing more.
            Assert.Equal(200, (int)host.Call("/settingsController/setData", settings.ToString())["Status"]);
            Assert.Equal(200, (int)host.Call("/settingsController/setData", settings.ToString())["Status"]);
            var stored = JObject.Parse((string)host.Call("/settingsController/getData")["Data"]);
            Assert.False((bool)stored["allowNotification"]);
            Assert.False((bool)stored["allowOSTrackerBlocking"]);
            Assert.Equal(new[] { NotificationConfiguration.OSTrackerBlockingOffTrigger }, host.Notifications.Posted);

            var cleared = host.Call("/settingsController/clearData");
            Assert.Equal(200, (int)cleared["Status"]);
            // lastCleared, read as a long from the JSON string in Data, must be above zero after
            // clearData.
            Assert.True((long)JObject.Parse((string)cleared["Data"])["lastCleared"] > 0);
        }

        [Fact]
        public void FontScaleIsTheRegistryTextScaleFactor()
        {
            using var host = new MainUIHost();
            // 125 is stored as an integer under the Accessibility key and must come back unchanged
            // as TextScaling.
            host.Registry.SetValue(@"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Accessibility", "TextScaleFactor", 125);
            Assert.Equal(125, (int)host.Call("/SystemInfo/getFontScale")["Data"]["TextScaling"]);
        }

        [Fact]
        public void TelemetryFromThePageReachesTheTelemetryServer()
        {
            using var host = new MainUIHost();
            // The server listens at the host's telemetry URL and answers every request with an
            // empty body.
            using var server = new LoopbackServer((request, response) => "", host.TelemetryUrl);
            var payload = new JObject { ["eventPayload"] = new JObject { ["component"] = "settings", ["eventName"] = "license_facts", ["eventProps"] = "{\"op_name\":\"REFRESH\"}" } };

            Assert.Equal(200, (int)host.Call("/telemetryController/sendTelemetry", payload)["Status"]);
            // Next waits for the first captured request. Its body carries the event name, and
            // op_name from the eventProps JSON string appears under fields.
            var posted = JObject.Parse(server.Next().Result.Body);
            Assert.Equal("license_facts", (string)posted["name"]);
            Assert.Equal("REFRESH", (string)posted["fields"]["op_name"]);

            // With the component emptied, the same call must fail with status 500.
            payload["eventPayload"]["component"] = "";
            Assert.Equal(500, (int)host.Call("/telemetryController/sendTelemetry", payload)["Status"]);
        }

        [Fact]
        public void BridgeElementsActionJobsAndLaunchUri()
        {
            using var host = new MainUIHost();
            // getElements starts with the action Onboard, and setAction replaces it for later
            // reads.
            Assert.Equal("Onboard", (string)host.Call("/cctBridgeController/getElements", "{}")["Data"]["Action"]);
            host.Call("/cctBridgeController/setAction", new JObject { ["action"] = "Renew" });
            Assert.Equal("Renew", (string)host.Call("/cctBridgeController/getElements", "{}")["Data"]["Action"]);

            // The licence is an unsigned JWT: it is refused, the identity is saved.
            var unsigned = "eyJhbGciOiJub25lIn0." + Microsoft.IdentityModel.Tokens.Base64UrlEncoder.Encode("{\"subscription\":{\"psn\":\"psn1\"}}") + ".";
            var jobs = new JArray(
                new JObject { ["Job"] = "IDENTITY", ["Data"] = new JObject { ["accountguid"] = "guid1" } },
                new JObject { ["Job"] = "PROCESSLICENSE", ["Data"] = new JObject { ["License"] = unsigned } });
            var results = (JArray)host.Call("/cctBridgeController/processJobs", jobs)["Data"];
            // Job results come back in request order: IDENTITY succeeds, the licence job fails,
            // and the product stays unlicensed.
            Assert.Equal(new[] { true, false }, results.Select(r => (bool)r["jobStatus"]));
            Assert.False(host.Get<ATCore.Components.Licensing.ICLTLite>().IsProductLicensed);

            // For this file URI, launchUri must answer Status 0 with a null Data.
            var launch = host.Call("/cctBridgeController/launchUri", "file:///etc/passwd");
            Assert.Equal(0, (int)launch["Status"]);
            Assert.Equal(JTokenType.Null, launch["Data"].Type);
        }

        [Fact]
        public void MinimizeAndCloseCommandsReachTheWindow()
        {
            using var host = new MainUIHost();
            // The IChromelyWindow is the WindowDouble chosen by UseWindow, so its counters show
            // what reached the window.
            var window = (WindowDouble)host.Get<IChromelyWindow>();
            // Minimize is sent as an absolute window-command URL and close as a bare path. Each
            // must reach the window exactly once.
            Assert.Equal(200, (int)host.Call("http://window-command.com/minimize")["Status"]);
            Assert.Equal(200, (int)host.Call("/close")["Status"]);
            Assert.Equal((1, 1), (window.Minimized, window.Closed));
        }

        [Fact]
        public void LicenceStatusChangeBeforeTheWindowExistsReloadsNothing()
        {
            using var host = new MainUIHost();
            // The handler is started here so that it reacts to the notification posted below.
            host.Get<IEnumerable<IHostedService>>().OfType<ATMainNotificationsHandler>().Single().StartAsync(CancellationToken.None).Wait();
            var now = DateTime.UtcNow;
            // A disabled licence issued 40 days ago, with its end 10 days ahead and its grace end
            // 20 days ahead.
            var licence = JObject.FromObject(new { issuedTime = now.AddDays(-40), subscription = new { psn = "psn1", enabledState = "DISABLED", endTime = now.AddDays(10), endTimeWithGrace = now.AddDays(20) } });
            Assert.True(host.Get<ATTray.Components.ILicenseDataStore>().SetLEAPLicense(licence, System.Net.HttpStatusCode.OK));

            // No window was created, so this status change must not ask the single-instance double
            // to relaunch.
            host.Notifications.Post(host.Configuration["Notifications:Licensing:StatusChanged"], true);
            Assert.Equal(0, host.SingleInstance.Relaunches);
        }

        [Fact]
        public void LaunchPageNotificationNavigatesToTheStoredPageOnce()
        {
            using var host = new MainUIHost();
            var window = (WindowDouble)host.Get<IChromelyWindow>();
            var page = new StringWriter();
            // Page output goes to a StringWriter, so the navigation script can be read back as
            // JSON.
            window.PageOutput = page;
            // The window is created before the handler starts, so it exists when the notification
            // arrives.
            window.Create(IntPtr.Zero, IntPtr.Zero);
            var handler = host.Get<IEnumerable<IHostedService>>().OfType<ATMainNotificationsHandler>().Single();
            handler.StartAsync(CancellationToken.None).Wait();
            var local = host.Get<ILocalStorage>();
            local.setValue("mainui.launchpage", "settings");

            // The same notification is posted twice. The output must still parse as one JSON
            // object, and the stored key must be gone afterwards.
            host.Notifications.Post(host.Configuration["Notifications:MainUI:LaunchPage"]);
            host.Notifications.Post(host.Configuration["Notifications:MainUI:LaunchPage"]);

            var script = JObject.Parse(page.ToString().Trim());
            // The stored value "settings" becomes the route "/settings" inside a guarded
            // pushNextRoute call.
            Assert.Equal("window.pushNextRoute && window.pushNextRoute(\"/settings\");", (string)script["script"]);
            string stored = null;
            Assert.False(local.getValue("mainui.launchpage", ref stored, null));
        }
    }
}
