/*
 * A background service that keeps each supported browser's installed and protected extension state
 * current in local storage, the registry, notifications, telemetry and the oxygen application
 * state. ExecuteAsync waits a short start delay, records a baseline state for every supported
 * browser, caches it and pushes the app protected state to oxygen. It then registers heartbeat
 * watchers that schedule a delayed recheck per browser UUID, and polls every browser on a fixed
 * interval until cancelled. Each recheck goes through OnExtensionStateChangedAsync, which compares
 * current reader values with the stored baselines and acts only on differences. The baseline
 * dictionaries are written both by the polling loop and by the scheduled callbacks.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using GarreDex.interfaces;
using ATTray.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Sentry;

namespace ATCore.Components.BrowserProtection
{
    public class ExtensionStateReporter : BackgroundService
    {
        private readonly ITaskScheduler _taskScheduler;
        private readonly IATHeartbeatMonitor _hbMonitor;
        private readonly IExtensionStateReader _extStateReader;
        private readonly ILocalStorage _localStorage;
        private readonly ISystemSettings _systemSettings;
        private readonly IHerpTelemetry _telemetry;

        private readonly IOxygen _oxygen;

        private readonly IATNotifications _notifications;
        private readonly IConfiguration _configuration;
        private readonly ILogger<ExtensionStateReporter> _logger;

        // Not constants, based on OS:
        private readonly string _n360ExtensionStatekeyPath;
        /// <summary>
        /// Name of the registry value, under the extension state key, that holds the 1/0 app
        /// protected flag.
        /// </summary>
        private readonly string _n360AppProtectedRegValue;

        /// <summary>
        /// Last app protected state seen. It is compared on every check, so oxygen is updated only
        /// when the state flips.
        /// </summary>
        private bool _oldAppProtectedState;

        /// <summary>
        /// Baselines per browser, filled in ExecuteAsync for every supported browser before any
        /// check runs. OnExtensionStateChangedAsync indexes them directly, so an id outside
        /// SupportedBrowsers throws KeyNotFoundException.
        /// </summary>
        protected readonly Dictionary<BrowserID, bool> _oldProtectedStates = new Dictionary<BrowserID, bool>();
        protected readonly Dictionary<BrowserID, bool> _oldInstallededStates = new Dictionary<BrowserID, bool>();

        /// <summary>
        /// Polling period. It is protected and not readonly, so a derived class can change it.
        /// </summary>
        protected TimeSpan _timeInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Used twice: as the wait before the first baseline read, and as the delay before a
        /// heartbeat-triggered recheck runs.
        /// </summary>
        protected TimeSpan _timeStartAfter = TimeSpan.FromSeconds(3);

        public ExtensionStateReporter(IServiceProvider serviceProvider)
        {
            _taskScheduler = serviceProvider.GetRequiredService<ITaskScheduler>();
            _hbMonitor = serviceProvider.GetRequiredService<IATHeartbeatMonitor>();

            _extStateReader = serviceProvider.GetRequiredService<IExtensionStateReader>();
            _localStorage = serviceProvider.GetRequiredService<ILocalStorage>();
            _systemSettings = serviceProvider.GetRequiredService<ISystemSettings>();
            _telemetry = serviceProvider.GetRequiredService<IHerpTelemetry>();
            _oxygen = serviceProvider.GetRequiredService<IOxygen>();
            _notifications = serviceProvider.GetRequiredService<IATNotifications>();
            _configuration = serviceProvider.GetRequiredService<IConfiguration>();
            _logger = serviceProvider.GetRequiredService<ILogger<ExtensionStateReporter>>();

            // The key path is chosen once from the OS bitness. Both registry writers use it.
            _n360ExtensionStatekeyPath = Environment.Is64BitOperatingSystem
                ? _configuration["N360:ExtensionStateKey64"]
                : _configuration["N360:ExtensionStateKey"];
            _n360AppProtectedRegValue = _configuration["N360:AppProtectedRegValue"];
        }

        /// <summary>
        /// Order matters here. The baselines must be filled before the watcher starts and before
        /// polling begins, because each check reads them by key.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Get init values :
            await Task.Delay(_timeStartAfter, stoppingToken);

            foreach (var id in _extStateReader.SupportedBrowsers)
            {
                _oldProtectedStates[id] = _extStateReader.BrowserProtectedStateOf(id);
                _oldInstallededStates[id] = _extStateReader.BrowserInstalledStateOf(id);

                CacheInfoInStorageAndRegistry(id);
            }

            _oldAppProtectedState = _extStateReader.AppProtectedState;
            // The initial app state is sent to oxygen unconditionally, so oxygen is set even if
            // the state never changes later.
            await UpdateO2AppStateAsync(_extStateReader.AppProtectedState, stoppingToken);

            // Setup extension state watcher using the heartbeat monitor:
            _hbMonitor.AddEntityWatcher(
                async (string browserUUID, string _) =>
                {
                    // Both watcher callbacks build the same task key from the UUID. For example,
                    // UUID "abc" gives "ext_abc_changed", so either event for one browser targets
                    // one scheduled task.
                    await _taskScheduler.ScheduleDelayedTaskAsync("ext_" + browserUUID + "_changed",
                        _timeStartAfter,
                        () =>
                                {
                                    // The scheduler takes a synchronous Action, so the async check
                                    // is blocked on with Wait. The UUID is mapped to a BrowserID
                                    // only when the delayed task runs.
                                    OnExtensionStateChangedAsync(_extStateReader.BrowserUUIDToId(browserUUID), stoppingToken).Wait();
                                });
                },
                async (string browserUUID, string _) =>
                {
                    await _taskScheduler.ScheduleDelayedTaskAsync("ext_" + browserUUID + "_changed",
                        _timeStartAfter,
                        () => OnExtensionStateChangedAsync(_extStateReader.BrowserUUIDToId(browserUUID),
                            stoppingToken).Wait());
                });
            // Started only after both callbacks are registered.
            _hbMonitor.StartWatcher();

            try
            {
                // Task.Delay throws OperationCanceledException once the token is cancelled, so the
                // loop usually ends by exception; the finally block still stops the watcher.
                while (!stoppingToken.IsCancellationRequested)
                {
                    await Task.Delay(_timeInterval, stoppingToken);

                    // check the state of individual browsers:
                    foreach (var id in _extStateReader.SupportedBrowsers)
                    {
                        await OnExtensionStateChangedAsync(id, stoppingToken);
                    }
                }
            }
            finally
            {
                _hbMonitor.StopWatcher();
            }
        }

        /// <summary>
        /// Steps run in this order: refresh the caches, report an installed change by notification,
        /// report a protected change by notification plus telemetry, then push an app state change
        /// to oxygen. Each baseline is updated before its notification, so a later call does not
        /// repeat it.
        /// </summary>
        protected virtual async Task OnExtensionStateChangedAsync(BrowserID id, CancellationToken ct)
        {
            // The caches are rewritten on every call, even when nothing changed.
            CacheInfoInStorageAndRegistry(id);

            // installed state and protected states stay the same if removed. So this will always be correct.
            // e.g. BrowserUUIDToId will fail if a browser is removed, but InstalledState will still be correct.
            var currState = _extStateReader.BrowserInstalledStateOf(id);
            var oldState = _oldInstallededStates[id];
            if (oldState != currState)
            {
                _oldInstallededStates[id] = currState;
                _notifications.Post(_configuration["Notifications:Browser:InstallStateChanged"], false);
            }

            currState = _extStateReader.BrowserProtectedStateOf(id);
            oldState = _oldProtectedStates[id];
            // Send telemetry only if old state is different from the new one:
            if (oldState != currState)
            {
                _oldProtectedStates[id] = currState;
                _notifications.Post(_configuration["Notifications:Browser:ProtectionStateChanged"], false);
                // Telemetry is sent only for a protected-state change, not for an install change.
                SendExtStateTelemetry(_extStateReader.BrowserInfoOf(id), currState);
            }

            // update app protected state
            currState = _extStateReader.AppProtectedState;
            if (_oldAppProtectedState != currState)
            {
                _oldAppProtectedState = currState;
                await UpdateO2AppStateAsync(currState, ct);
            }

        }

        /// <summary>
        /// Writes the value 1 or 0 under a value named after the browser. A failure is logged and
        /// reported to Sentry but not rethrown, so one failed write does not stop the check.
        /// </summary>
        protected void UpdateBrowserIsProtectedStateInRegistry(IBrowser browser)
        {
            // Declared outside the try so that the catch message can include the path.
            string keypath = null;
            try
            {
                // 64 bit OS uses 64bit registry path .. which hkcu is 32bit key for some reason.
                keypath = _n360ExtensionStatekeyPath;
                _systemSettings.SetValue(keypath, browser.browserName, browser.isProtected ? 1 : 0);
            }
            catch (Exception ex)
            {
                var message =
                    $"ExtensionState.UpdateExtensionStateInRegistry failed to set registry value {browser.browserName} in the {keypath}: {ex.Message}";
                SentrySdk.CaptureMessage(message, SentryLevel.Error);
                _logger?.LogError(message);
            }
        }

        /// <summary>
        /// Writes 1 or 0 under the configured app value name, with the same report-and-continue
        /// handling of errors.
        /// </summary>
        protected void UpdateAppProtectedInRegistry(bool appProtectedState)
        {
            string keypath = null;

            try
            {
                // 64 bit OS uses 64bit registry path .. which hkcu is 32bit key for some reason.
                keypath = _n360ExtensionStatekeyPath;
                _systemSettings.SetValue(keypath, _n360AppProtectedRegValue, appProtectedState ? 1 : 0);
            }
            catch (Exception ex)
            {
                var message =
                    $"ExtensionState.UpdateExtensionStateInRegistry failed to set registry value {_n360AppProtectedRegValue} in the {keypath}: {ex.Message}";
                SentrySdk.CaptureMessage(message, SentryLevel.Error);
                _logger?.LogError(message);
            }
        }

        /// <summary>
        /// Builds an "ext_state" event. The base fields come from the browser info JSON cached in
        /// local storage; when that is missing or empty, three "unknown" fields are used instead.
        /// browserName and extensionState are then set on top.
        /// </summary>
        protected void SendExtStateTelemetry(IBrowser browser, bool newState)
        {
            // The enum member is sent as its decimal integer text, chosen by the new protected
            // state.
            var extensionState = newState
                ? ((int)Telemetry.Events.ExtensionState.install_uuid_received).ToString("D")
                : ((int)Telemetry.Events.ExtensionState.remove_uuid_match_succeeded).ToString("D");

            var resultData = _localStorage.tryGetValue<string>(browser.browserInfoKey, "");
            Dictionary<string, string> resultJson;
            if (string.IsNullOrEmpty(resultData))
            {
                resultJson = new Dictionary<string, string>
                {
                    { "browserVersion", "unknown" },
                    { "extensionName", "unknown"},
                    { "extensionVersion", "unknown"},
                };
            }
            else
            {
                resultJson = JsonConvert.DeserializeObject<Dictionary<string, string>>(resultData);
            }

            resultJson["browserName"] = browser.browserString;
            resultJson["extensionState"] = extensionState;
            _telemetry.SendEvent("ext_state", resultJson);
        }

        /// <summary>
        /// true calls SetApplicationInstalledAsync, false calls SetApplicationSetupCompleteAsync. A
        /// false result is only logged.
        /// </summary>
        protected async Task UpdateO2AppStateAsync(bool appProtectedState, CancellationToken ct)
        {
            if (appProtectedState)
            {
                if (!await _oxygen.SetApplicationInstalledAsync(ct))
                    _logger?.LogError("Failed setting oxygen data Application installed ExtensionStates");
            }
            else
            {
                if (!await _oxygen.SetApplicationSetupCompleteAsync(ct))
                    _logger?.LogError("Failed setting oxygen data Application setup complete ExtensionStates");
            }
        }

        /// <summary>
        /// Local storage gets installed as 1/0 and protected as 2/3. The registry then gets the
        /// browser flag and the app flag.
        /// </summary>
        protected void CacheInfoInStorageAndRegistry(BrowserID id)
        {
            var browserInstalledKey = _extStateReader.BrowserInfoOf(id).installedStateKey;
            var browserProtectedKey = _extStateReader.BrowserInfoOf(id).protectedStateKey;

            
            var installedState = _extStateReader.BrowserInstalledStateOf(id);
            _localStorage.setValue(browserInstalledKey, installedState ? 1 : 0);

            var protectedState = _extStateReader.BrowserProtectedStateOf(id);
            // not protected = 3, protected = 2.
            _localStorage.setValue(browserProtectedKey, protectedState ? 2 : 3);

            // registry cache:
            UpdateBrowserIsProtectedStateInRegistry(_extStateReader.BrowserInfoOf(id));

            // cache also app protected state in registry
            var appState = _extStateReader.AppProtectedState;
            // The app state is rewritten on each per-browser call. With three supported browsers,
            // it is written three times per pass.
            UpdateAppProtectedInRegistry(appState);
        }
    }
}
