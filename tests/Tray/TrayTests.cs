/*
 * Tests the tray app's dependency-injection container and its background services end to end,
 * through a TrayServices fixture that exposes the provider, its own directory (Dir), recorded
 * toast tags, log messages, launched installers and a stubbed trust check. Two nested probe
 * subclasses open protected members of the private-email classes so tests can call them directly.
 * The update tests share StartUpdate, which serves a feed from a LoopbackServer, points
 * configuration at it, sets the stubbed signature and starts the hosted update service. Each
 * update test then waits on log text or toast tags and stops the service before its final
 * assertions.
 */
using System.Security.Cryptography;
using System.Text;
using ATCore.Components.BrowserProtection;
using ATCore.Components.Licensing;
using ATCore.Components.PrivateEmail;
using ATTray;
using ATTray.Components;
using ATTray.Components.PrivateEmail;
using GarreDex.interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Tests.Common;
using Xunit;

namespace Tests.Tray
{
    public class TrayTests
    {
        /// <summary>
        /// Exposes the protected CheckToasterCondition so a test can evaluate the private-email
        /// toast on demand.
        /// </summary>
        sealed class PrivateEmailProbe : PrivateEmailNotification
        {
            public PrivateEmailProbe(IServiceProvider sp) : base(sp) { }
            public void Check() => CheckToasterCondition();
        }

        sealed class OnboardProbe : PrivateEmailOnboardHelper
        {
            /// <summary>
            /// The logger comes from the same provider, so the base class gets the services the
            /// container would give it.
            /// </summary>
            public OnboardProbe(IServiceProvider sp) : base(sp, sp.GetRequiredService<ILogger<PrivateEmailOnboardHelper>>()) { }
            public void Suppress() => SuppressFutureNotifications();
        }

        [Fact]
        public void EveryRegistrationResolves()
        {
            using var tray = new TrayServices();
            // Open generic definitions are skipped because GetServices needs a closed type;
            // Distinct resolves each type once even when it has several registrations.
            foreach (var type in tray.Services.Select(d => d.ServiceType).Where(t => !t.IsGenericTypeDefinition).Distinct())
                Assert.NotEmpty(tray.Provider.GetServices(type));
            var hosted = tray.Provider.GetServices<IHostedService>().ToList();
            Assert.DoesNotContain(null, hosted);
            Assert.Contains(hosted, h => h is ATTrayNotificationsHandler);
            Assert.Contains(hosted, h => h is PrivateEmailNotification);
            Assert.Contains(hosted, h => h is IProductUpdateService);
            // The Windows-only parts (tray icon, toast clicks, /install helpers) find their services too.
            ActivatorUtilities.CreateInstance<ATTray.Win.TrayIconService>(tray.Provider);
            // CreateInstance throws if any constructor parameter cannot be resolved from the
            // provider, so getting through these calls is the assertion.
            ActivatorUtilities.CreateInstance<ATTray.Win.Notifications.NotificationActivatorCallback>(tray.Provider);
            ActivatorUtilities.CreateInstance<ATTray.Win.CustomInstallActions>(tray.Provider);
        }

        [Fact]
        public void ToastsWithoutLicenceShowNothing()
        {
            using var tray = new TrayServices();
            var sp = tray.Provider;
            // Precondition: a fresh fixture is unlicensed, otherwise an empty toast list at the
            // end would prove nothing about licence gating.
            Assert.False(sp.GetRequiredService<ICLTLite>().IsProductLicensed);
            sp.GetRequiredService<IExtensionNotification>().FireToaster();
            sp.GetRequiredService<IMonthlyNotification>().Evaluate();
            sp.GetRequiredService<ISubscriptionStateNotification>().TriggerSubscriptionStateToaster();
            // This first check runs before any suppression exists, so only the missing licence can
            // keep it quiet.
            new PrivateEmailProbe(sp).Check();
            // The onboarding's own suppression is what the private-email toast reads.
            new OnboardProbe(sp).Suppress();
            // The flag set by onboarding is visible through the shared states accessor before the
            // second check reads it.
            Assert.True(sp.GetRequiredService<IPrivateEmailStatesAccessor>().States.notificationSuppressed);
            new PrivateEmailProbe(sp).Check();
            // None of the five triggers added a toast tag.
            Assert.Empty(tray.Toasts.Tags);
        }

        // A loopback feed: {pvl}.json with version, url and sha256sum, and the installer file.
        static LoopbackServer Feed(byte[] installer, string sha256sum) => new((request, response) =>
            request.Path.EndsWith(".json")
                ? Encoding.UTF8.GetBytes($"{{\"version\":\"99.0.0.0\",\"url\":\"setup.exe\",\"sha256sum\":\"{sha256sum}\"}}")
                : installer);

        /// <summary>
        /// The caller owns and disposes the returned fixture and feed. A null sha256sum serves the
        /// installer's real hash as uppercase hex; any other value is served as given. before runs
        /// once the fixture exists but before the update service is resolved, so files it writes
        /// into Dir are present when the service starts. A zero loud-update delay starts the loud
        /// update right away.
        /// </summary>
        static (TrayServices, IProductUpdateService, LoopbackServer) StartUpdate(string sha256sum, SignatureType signature, Action<string> before = null)
        {
            var installer = Encoding.ASCII.GetBytes("MZ installer");
            var feed = Feed(installer, sha256sum ?? Convert.ToHexString(SHA256.HashData(installer)));
            var tray = new TrayServices(new Dictionary<string, string>
            {
                ["ProductUpdate:URL"] = feed.Http.TrimEnd('/'),
                ["ProductUpdate:LoudUpdateDelayAfterLaunchMS"] = "0",
                ["ProductUpdate:IntervalInMinutes"] = "10",
            });
            // Sets what the stubbed trust check reports for the downloaded installer.
            tray.Trust.Signature = signature;
            before?.Invoke(tray.Dir);
            var update = tray.Provider.GetRequiredService<IProductUpdateService>();
            ((IHostedService)update).StartAsync(CancellationToken.None).Wait();
            return (tray, update, feed);
        }

        [Fact]
        public void LoudUpdateShowsToastAndLaunchesNoUntrustedInstaller()
        {
            // The hash matches here, so only the unsigned signature can block the launch.
            var (tray, update, feed) = StartUpdate(null, SignatureType.eUnsigned);
            using (tray) using (feed)
            {
                // The update toast still appears, up to 10 s, before any installer is validated.
                Assert.True(SpinWait.SpinUntil(() => tray.Toasts.Tags.Contains("update"), 10000));
                update.Install();
                Assert.True(tray.Log.WaitFor("is not trusted!"));
                ((IHostedService)update).StopAsync(CancellationToken.None).Wait();
                Assert.Empty(tray.Launcher.Launched);
            }
        }

        [Fact]
        public void LoudUpdateLaunchesNoInstallerWithWrongHash()
        {
            // The signature is the one SecureLauncher_ValidatesOwnSignerAndHash shows as accepted,
            // so only the 64-character hash that differs from the installer's can stop the launch.
            var (tray, update, feed) = StartUpdate(new string('0', 64), SignatureType.eCalbeVik);
            using (tray) using (feed)
            {
                // The first mismatch comes from the automatic loud update, with no call from the
                // test.
                Assert.True(tray.Log.WaitFor("sha256sum mismatch!"));
                update.Install();
                // Install validates again, so the message count reaches two.
                Assert.True(SpinWait.SpinUntil(() => tray.Log.Messages.Count(m => m.Contains("sha256sum mismatch!")) >= 2, 10000));
                ((IHostedService)update).StopAsync(CancellationToken.None).Wait();
                Assert.Empty(tray.Launcher.Launched);
                // A download that fails its hash produces no update toast either.
                Assert.Empty(tray.Toasts.Tags);
            }
        }

        [Fact]
        public void UnreadablePackageLeavesTheUpdateCheckRunning()
        {
            // A quote in the checksum leaves the package unreadable JSON.
            var (tray, update, feed) = StartUpdate("\"", SignatureType.eCalbeVik);
            using (tray) using (feed)
            {
                // The unreadable feed is reported as no update instead of ending the service.
                Assert.True(tray.Log.WaitFor("No available update."));
                // A second, manual check logs the same message, which shows the check is still
                // running.
                update.Check();
                Assert.True(SpinWait.SpinUntil(() => tray.Log.Messages.Count(m => m.Contains("No available update.")) >= 2, 10000));
                ((IHostedService)update).StopAsync(CancellationToken.None).Wait();
            }
        }

        [Fact]
        public void FreshSuccessfulSilentUpdateSkipsLoudUpdate()
        {
            // The status file as the service host writes it (005 ProductUpdateRoutines).
            var (tray, update, feed) = StartUpdate(null, SignatureType.eUnsigned, dir => File.WriteAllText(Path.Combine(dir, "d65m65aueb3x.dat"),
                $"{{\"utcTime\": {DateTime.UtcNow.ToFileTimeUtc()}, \"state\": {(int)ProductUpdateResultState.installer_launched}, \"success\": 1}}"));
            using (tray) using (feed)
            {
                // The status holds the current UTC file time, the installer_launched state and
                // success 1, so the service skips the loud update.
                Assert.True(tray.Log.WaitFor("skipping the loud update"));
                // The feed is never contacted.
                Assert.Empty(feed.Requests);
            }
        }

        [Fact]
        public async Task HeartbeatOfAnInstalledBrowserSendsItsExtensionState()
        {
            // The server answers every request with an empty body and only collects what is
            // posted; Telemetry:Url points at it.
            using var herp = new LoopbackServer((request, response) => "");
            using var tray = new TrayServices(new Dictionary<string, string> { ["Telemetry:Url"] = herp.Http });
            var sp = tray.Provider;
            // Heartbeat:Folder is joined under Dir, and the chrome subfolder must exist before the
            // reporter starts.
            var heartbeats = Path.Combine(tray.Dir, sp.GetRequiredService<IConfiguration>()["Heartbeat:Folder"], "chrome");
            Directory.CreateDirectory(heartbeats);
            var reporter = sp.GetServices<IHostedService>().OfType<ExtensionStateReporter>().Single();
            await reporter.StartAsync(CancellationToken.None);
            // The baseline (no browser installed) is taken; the heartbeat watcher starts right after.
            Assert.True(tray.Log.WaitFor("Entity watcher added."));
            // Gives the watcher a moment after its log line before the registry and files change.
            await Task.Delay(200);

            // Marks Chrome as installed by writing its StartMenuInternet open command through the
            // settings abstraction.
            sp.GetRequiredService<ISystemSettings>().SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Clients\StartMenuInternet\Google Chrome\shell\open\command", "", "chrome.exe");
            // On Windows the live heartbeat's open handle keeps the monitor from deleting it; a Linux
            // file has no such lock, so the extension's last reported state stands for it.
            sp.GetRequiredService<ILocalStorage>().setValue("extension_state_chrome", (int)ProtectionState.enabled);
            // Creating a file in the chrome folder is the heartbeat the watcher reacts to.
            File.Create(Path.Combine(heartbeats, "4242")).Dispose();

            // Well before the reporter's 30 s poll: the heartbeat's own check sent it.
            var posted = JObject.Parse((await herp.Next().WaitAsync(TimeSpan.FromSeconds(15))).Body);
            // The check ends by telling the (unbound) account service the app is now protected.
            Assert.True(tray.Log.WaitFor("Failed setting oxygen data Application installed"));
            await reporter.StopAsync(CancellationToken.None);
            // The posted event names the browser and the state it reached.
            Assert.Equal("ext_state", (string)posted["name"]);
            Assert.Equal("chrome", (string)posted["fields"]["browser_name"]);
            Assert.Equal("install_uuid_received", (string)posted["fields"]["extension_state"]);
        }

        [Fact]
        public void UnbindOxygenUnregistersSpocThenUnbinds()
        {
            // Records the helper's calls in order.
            var calls = new List<string>();
            // The recording helper is registered in place of the real subscription helper.
            using var tray = new TrayServices(extra: s => s.AddSingleton<ISubscriptionHelper>(new RecordingSubscriptionHelper(calls)));
            var handler = tray.Provider.GetServices<IHostedService>().OfType<ATTrayNotificationsHandler>().Single();
            // The handler is started first so it is listening when the unbind notification is
            // posted.
            handler.StartAsync(CancellationToken.None).Wait();
            var unbind = tray.Provider.GetRequiredService<IConfiguration>()["Notifications:Licensing:UnbindOxygen"];
            tray.Provider.GetRequiredService<IATNotifications>().Post(unbind, true);
            Assert.True(SpinWait.SpinUntil(() => calls.Count == 2, 10000));
            // Order matters: SPOC updates are unregistered before unbinding.
            Assert.Equal(new[] { "UnRegisterSPOCUpdates", "UnbindOxygen" }, calls);
            handler.StopAsync(CancellationToken.None).Wait();
        }
    }
}
