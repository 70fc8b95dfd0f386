/*
 * Tests the service host's privacy and tray-watch parts with in-memory settings and the doubles:
 * WinPrivacy reading and writing the bundled registry values, the notifications handler turning
 * blocking on and off and answering ReRegisterNMH, SessionWatch starting trays and the cases where
 * it stops, and the watch service writing the privacy state. Config supplies the keys these parts
 * read, and StatePath is where the handler and the watch service write the state as "0" or "1".
 */
using ATServiceHost;
using ATServiceHost.ATTrayWatch;
using ATServiceHost.SelnoVelWatch;
using ElnoVan;
using GarreDex.interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SelnoVel;
using SelnoVel.Helper;
using System.Diagnostics.Abstractions;
using Tests.Common;
using Xunit;

namespace Tests.ServiceHost
{
    public class ServiceHostTests
    {
        private const string StatePath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Test\WINPRIVACY";

        /// <summary>
        /// Starts from the defaults and lets each pair override or add a key; a later pair for the
        /// same key wins, since the indexer overwrites.
        /// </summary>
        private static IConfiguration Config(params (string, string)[] values)
        {
            var all = new Dictionary<string, string>
            {
                { "Notifications:Settings:AllowOSTrackBlockingOn", "{10BEAFF3-EE34-46EB-A74D-34D8B100C571}" },
                { "Notifications:Settings:AllowOSTrackBlockingOff", "{FC36235D-9ED7-4C4E-9E73-84E0CA6A96D0}" },
                { "Notifications:App:ReRegisterNMH", "{45CD360F-B42E-4784-8A8A-E7FDD9C3CEFB}" },
                { "WINPRIVACY:Path", StatePath },
                { "ATTray:StartOnDemand", "1" },
                { "ATTray:VolitileRegistryGuid", "4bec3219-9bcc-481c-8e26-9bd43cc75411" },
                { "AtTrayWatchService:MaxShortLifeCount", "3" },
                { "AtTrayWatchService:ShortLifeInSeconds", "30" },
            };
            foreach (var (k, v) in values) all[k] = v;
            return new ConfigurationBuilder().AddInMemoryCollection(all).Build();
        }

        /// <summary>
        /// A fresh instance over the given store; its logger discards everything.
        /// </summary>
        private static WinPrivacy NewWinPrivacy(ISystemSettings settings) =>
            new WinPrivacy(settings, null, NullLogger<WinPrivacy>.Instance);

        // The registry part of the bundled data (the task part needs the Windows Task Scheduler).
        private static PrivacySetting BundledRegistries()
        {
            PrivacySetting setting = WinPrivacy.InitializePrivacyParameters();
            // Guards the loops in the tests, which would pass vacuously on an empty list.
            Assert.NotEmpty(setting.Registries);
            setting.Tasks = null;
            return setting;
        }

        [Fact]
        public void WinPrivacy_BundledRegistries_ProtectedOnlyWhenEveryOnValueIsSet()
        {
            var settings = new DictionarySettings();
            PrivacySetting setting = BundledRegistries();
            // Each OnValue is stored as an int, the form the state check accepts as set.
            foreach (RegistryInfo r in setting.Registries)
                settings.SetValue(r.Path, r.Key, Convert.ToInt32(r.OnValue));

            NewWinPrivacy(settings).GetSettingsActiveState(settings, setting);
            Assert.True(setting.MachineState);

            // Only this one value is changed, so the flip to false shows that a single missing
            // value is enough.
            RegistryInfo first = setting.Registries[0];
            settings.DeleteValue(first.Path, first.Key);
            NewWinPrivacy(settings).GetSettingsActiveState(settings, setting);
            Assert.False(setting.MachineState);

            // Stored as text, the value cannot be read as a DWORD: protection counts as off.
            settings.SetValue(first.Path, first.Key, "1");
            NewWinPrivacy(settings).GetSettingsActiveState(settings, setting);
            Assert.False(setting.MachineState);
        }

        [Fact]
        public void WinPrivacy_UpdateRegistries_WritesOnValuesAndRemovesThemWhenOff()
        {
            var settings = new DictionarySettings();
            PrivacySetting setting = BundledRegistries();
            WinPrivacy winPrivacy = NewWinPrivacy(settings);

            winPrivacy.UpdateRegistries(settings, setting.Registries, true);
            // The -1 default makes a value that was never written fail the comparison.
            foreach (RegistryInfo r in setting.Registries)
                Assert.Equal(Convert.ToInt32(r.OnValue), settings.GetValue<int>(r.Path, r.Key, -1));

            // The bundled Off values are 7: "value absent", so turning off deletes them.
            winPrivacy.UpdateRegistries(settings, setting.Registries, false);
            // An empty store also shows the off pass left nothing else behind.
            Assert.Empty(settings.Values);
        }

        [Fact]
        public async Task NotificationsHandler_BlockingOnOff_UpdateState_AndNothingAfterStop()
        {
            var settings = new DictionarySettings();
            var notifications = new NotificationsDouble();
            var winPrivacy = new FakeWinPrivacy();
            IConfiguration config = Config();
            // The handler gets IWinPrivacy from this provider, so its calls reach the double and
            // are recorded.
            IServiceProvider services = new ServiceCollection().AddSingleton<IWinPrivacy>(winPrivacy).BuildServiceProvider();
            var handler = new ATServiceHostNotificationsHandler(notifications, services, settings, config, NullLogger<ATServiceHostNotificationsHandler>.Instance);
            string on = config["Notifications:Settings:AllowOSTrackBlockingOn"], off = config["Notifications:Settings:AllowOSTrackBlockingOff"];

            // Blocking is on when the service starts: "On" changes nothing until an "Off" came.
            winPrivacy.State = true;
            await handler.StartAsync(CancellationToken.None);
            // Each assert follows its Post directly, with no wait in between.
            notifications.Post(on, true);
            Assert.Empty(winPrivacy.Updates);
            notifications.Post(off, true);
            // The Off notification writes "0" to State under StatePath and asks the double to turn
            // protection off.
            Assert.Equal("0", settings.GetValue<string>(StatePath, "State"));
            notifications.Post(on, true);
            Assert.Equal("1", settings.GetValue<string>(StatePath, "State"));
            Assert.Equal(new[] { false, true }, winPrivacy.Updates);

            // After StopAsync the handler no longer reacts: State keeps "1" and no third update is
            // recorded.
            await handler.StopAsync(CancellationToken.None);
            notifications.Post(off, true);
            Assert.Equal("1", settings.GetValue<string>(StatePath, "State"));
            Assert.Equal(2, winPrivacy.Updates.Count);
        }

        [Fact]
        public async Task NotificationsHandler_ReRegisterNMH_StartsOnlyATrustedHost()
        {
            var notifications = new NotificationsDouble();
            // The host started for re-registration is expected in the folder of this executable
            // path.
            var processes = new ProcessDouble { ExePath = "/opt/product/ATServiceHost.exe" };
            var trust = new FixedVerifyTrust(SignatureType.eAlvovio);
            IConfiguration config = Config();
            ServiceProvider services = new ServiceCollection()
                .AddSingleton<IWinPrivacy>(new FakeWinPrivacy()).AddSingleton<IProcessAbstractions>(processes).AddSingleton<IVerifyTrust>(trust)
                .AddSingleton(typeof(ILogger<>), typeof(NullLogger<>)).AddSingleton<INMHRegistrarService, NMHRegistrarService>()
                .BuildServiceProvider();
            var handler = new ATServiceHostNotificationsHandler(notifications, services, new DictionarySettings(), config, NullLogger<ATServiceHostNotificationsHandler>.Instance);
            await handler.StartAsync(CancellationToken.None);

            notifications.Post(config["Notifications:App:ReRegisterNMH"], true);
            // Assert.Single both checks that exactly one process started and returns it.
            var started = Assert.Single(processes.Started);
            Assert.Equal(("/opt/product/ATNMHost.exe", "--register"), (started.FileName, started.Arguments));

            // The same singleton is checked on the next notification, so the second request meets
            // an invalid signature and starts nothing.
            trust.Signature = SignatureType.eInvalid;
            notifications.Post(config["Notifications:App:ReRegisterNMH"], true);
            Assert.Single(processes.Started);
        }

        /// <summary>
        /// Returns the utils with the watch because the watch is built on them, letting a test set
        /// keep-alive state that the watch then reads.
        /// </summary>
        private static (SessionWatch, ATTrayWatchUtils) NewSessionWatch(RecordingSessionLauncher launcher, DictionarySettings settings)
        {
            IConfiguration config = Config();
            var utils = new ATTrayWatchUtils(settings, NullLogger<ATTrayWatchUtils>.Instance, config);
            return (new SessionWatch(launcher, utils, config, NullLogger<SessionWatch>.Instance), utils);
        }

        [Fact]
        public async Task SessionWatchService_StartsTrayInEachActiveSessionWithoutOne()
        {
            // Two active sessions, neither with a tray, since FindProcess returns null.
            var launcher = new RecordingSessionLauncher { Sessions = new List<int> { 1, 2 } };
            var settings = new DictionarySettings();
            IConfiguration config = Config();
            ServiceProvider services = new ServiceCollection()
                .AddSingleton(config).AddSingleton<ISessionLauncher>(launcher).AddSingleton<ISystemSettings>(settings)
                .AddSingleton<ILoggerFactory, NullLoggerFactory>().AddSingleton(typeof(ILogger<>), typeof(NullLogger<>))
                .AddSingleton<IATTrayWatchUtils, ATTrayWatchUtils>().AddTransient<SessionWatch>().AddSingleton<SessionWatchService>()
                .BuildServiceProvider();
            var service = services.GetRequiredService<SessionWatchService>();

            await service.StartAsync(CancellationToken.None);
            // Stops only after both starts, so the asserts below see every start.
            await Wait.Until(() => launcher.Starts.Count >= 2);
            await service.StopAsync(CancellationToken.None);

            // The test does not fix the order of the starts, so the ids are sorted before
            // comparing.
            Assert.Equal(new[] { 1, 2 }, launcher.Starts.Select(s => s.SessionId).OrderBy(s => s));
            Assert.All(launcher.Starts, s => Assert.EndsWith("ATTray.exe", s.Path));
        }

        [Fact]
        public async Task SessionWatch_KeepAliveDisabled_StartsNothing()
        {
            var launcher = new RecordingSessionLauncher();
            var (watch, utils) = NewSessionWatch(launcher, new DictionarySettings());
            // Keep-alive is turned off for session 3 under the SID the launcher reports for that
            // session.
            utils.SetKeepAliveState(false, launcher.GetUserSID(3), 3);

            // The five-second limit turns a watch that never returns into a TimeoutException
            // instead of a hung test.
            await watch.RunAsync(3, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5));

            Assert.Empty(launcher.Starts);
        }

        [Fact]
        public async Task SessionWatch_GivesUpAfterMaxShortLives()
        {
            // Every started tray has already exited, so each counts as a short life under the
            // 30-second ShortLifeInSeconds.
            var launcher = new RecordingSessionLauncher { ExitAtOnce = true };
            var (watch, _) = NewSessionWatch(launcher, new DictionarySettings());

            await watch.RunAsync(1, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5));

            // MaxShortLifeCount is 3: three starts, each ending at once, and then RunAsync returns
            // by itself.
            Assert.Equal(3, launcher.Starts.Count);
        }

        [Fact]
        public async Task WinPrivacyWatchService_ReportsChangedStateAfterDelay()
        {
            var settings = new DictionarySettings();
            var winPrivacy = new FakeWinPrivacy { State = true };
            // A 0.2 s start delay and a short interval keep the test fast.
            IConfiguration config = Config(("WINPRIVACY:MonitorStartDelay", "00:00:00.2"), ("WINPRIVACY:MonitorInterval", "0.05"));
            using var scheduler = new ATTray.Components.TaskScheduler(NullLogger<ATTray.Components.TaskScheduler>.Instance);
            var service = new WinPrivacyWatchService(scheduler, winPrivacy, settings, config, NullLogger<WinPrivacyWatchService>.Instance);

            await service.StartAsync(CancellationToken.None);
            // Still unwritten right after StartAsync, because of the start delay.
            Assert.Null(settings.GetValue<string>(StatePath, "State"));
            await Wait.Until(() => settings.GetValue<string>(StatePath, "State") == "1");

            // Changing the double's state is enough; a later check writes "0".
            winPrivacy.State = false;
            await Wait.Until(() => settings.GetValue<string>(StatePath, "State") == "0");
            await service.StopAsync(CancellationToken.None);
        }
    }
}
