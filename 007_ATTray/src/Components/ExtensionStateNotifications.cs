/*
 * Shows toast notifications while anti-tracking protection is off. After a start delay, a
 * scheduled callback checks the license. It then checks either the app-wide protected state or the
 * extension state for the default browser, and shows the matching toast at most once per throttle
 * window. Throttle times and a rotating toast index are kept in local storage, so they survive
 * restarts. ExecuteAsync only registers the callback; the scheduler drives the timing.
 */
using ATCore.Components.BrowserProtection;
using ATCore.Components.Licensing;
using GarreDex.interfaces;
using GarreDex.interfaces.Extensions;
using ATTray.Extension;
using ElnoVan;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ATTray.Components
{
    public class ExtensionStateNotifications : BackgroundService, IExtensionNotification
    {
        private readonly GarreDex.interfaces.ICommonClient _commonClient;
        private readonly ITaskScheduler _taskScheduler;
        private readonly INotificationManager _notificationManager;
        private readonly IConfiguration _configuration;
        private readonly ILogger<ExtensionStateNotifications> _logger;
        private readonly IExtensionStateReader _extStateReader;
        private readonly ILocalStorage _storage;
        private readonly ICLTLite _clt;
        private readonly ISystemSettings _settings;
        /// <summary>
        /// Local-storage key for the earliest time, stored via DateTime.ToBinary, at which the
        /// no-protection toast may show again.
        /// </summary>
        protected readonly string _nextNoProtectionShowTime = "no_protection_showtime";

        public ExtensionStateNotifications(GarreDex.interfaces.ICommonClient commonClient, ITaskScheduler taskSheduler, INotificationManager notificationManager,
            IConfiguration configuration, IExtensionStateReader extStateReader, ILocalStorage localStorage, ICLTLite clt,
            ISystemSettings settings, ILogger<ExtensionStateNotifications> logger)
        {
            _commonClient = commonClient;
            _taskScheduler = taskSheduler;
            _notificationManager = notificationManager;
            _configuration = configuration;
            _extStateReader = extStateReader;
            _storage = localStorage;
            _clt = clt;
            _settings = settings;
            _logger = logger;
        }

        /// <summary>
        /// Registers FireToaster with the shared scheduler and completes at once; stoppingToken is
        /// not observed here.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // A missing or unparsable setting keeps its default. For example, an interval of 5
            // gives a period of 300000 ms.
            int fireEvery = 5;
            int startAfter = 1;
            if (int.TryParse(_configuration["Toaster:ExtensionStateInterval"], out var interval)) fireEvery = interval;
            if (int.TryParse(_configuration["Toaster:ExtensionStateStartAfter"], out var after)) startAfter = after;
            long timespanEvery = (long)TimeSpan.FromMinutes(fireEvery).TotalMilliseconds;
            long timespanStartAfter = (long)TimeSpan.FromMinutes(startAfter).TotalMilliseconds;

            _taskScheduler.ScheduleTask(() => { FireToaster(); }, timespanStartAfter, timespanEvery);
            return Task.CompletedTask;
        }

        public void FireToaster()
        {
            // Non-blocking lock on the instance: if a run is still in progress, this tick is
            // skipped rather than queued, so runs never overlap.
            if (!Monitor.TryEnter(this))
                return;
            try
            {
                if (IsNotificationSuppressed()) return;

                if (!_extStateReader.AppProtectedState)
                {
                    // With nothing stored, the default of now plus 3 hours comes back and is
                    // persisted, so the first toast waits 3 hours after protection is first seen
                    // off.
                    var binaryTime = _commonClient.GetCurrentTime.AddHours(3).ToBinary();
                    var showtime = _storage.tryGetValue<long>(_nextNoProtectionShowTime, binaryTime);
                    if (showtime == binaryTime)
                        _storage.setValue(_nextNoProtectionShowTime, showtime);

                    DateTime nextTime = DateTime.FromBinary(showtime);
                    // Example: with a stored time of 14:00, a check at 13:00 returns; at 14:05 the
                    // next slot is set 48 hours ahead and the toast shows.
                    if (DateTime.Now < nextTime)
                        return;

                    _storage.setValue(_nextNoProtectionShowTime, _commonClient.GetCurrentTime.AddHours(48).ToBinary());
                    ShowNoProtection();
                }
                else
                {
                    var browser = BrowserState.GetDefaultBrowser(_settings);
                    if (BrowserInfo.IsSupportedBrowser(browser) && !_extStateReader.BrowserProtectedStateOf(browser))
                    {
                        // The per-browser key holds when this toast last showed for that browser;
                        // with nothing stored, DateTime.MinValue lets the 30-day check pass at
                        // once.
                        var firstInstall = DateTime.FromBinary(_storage.tryGetValue<long>(BrowserInfo.BrowserName(browser) + "_antitrack_install_date",
                            DateTime.MinValue.ToBinary()));
                        if ((DateTime.Now - firstInstall).TotalDays < 30)
                            return;

                        _storage.setValue(BrowserInfo.BrowserName(browser) + "_antitrack_install_date", DateTime.Now.ToBinary());
                        ShowPrimaryNotProtected(BrowserInfo.BrowserName(browser));
                    }
                }
            }
            finally
            {
                // Released in finally, so an exception from storage or the notification manager
                // cannot leave the lock held and skip every later tick.
                Monitor.Exit(this);
            }
        }

        protected void ShowNoProtection()
        {
            // The stored index starts at -1, so successive calls use 0, 1, 2 and then stay on 2;
            // the tag follows the index.
            var lastId = _storage.tryGetValue("lastNoProtectionNotificationID", -1);
            lastId = Math.Min(++lastId, 2);
            _storage.setValue("lastNoProtectionNotificationID", lastId);

            string toaster = _notificationManager.GetExtensionNotInstalledToaster(lastId);
            string tag = $"ext_install_{lastId}";
            _notificationManager.Show(toaster, _configuration["WNS:AUMID"], tag, false);
        }

        protected void ShowPrimaryNotProtected(string browser)
        {
            string toast = _notificationManager.GetExtensionNotOnPrimaryToaster(browser, _configuration.ProductDisplayName());
            _notificationManager.Show(toast, _configuration["WNS:AUMID"], "ext_primary", false);
        }

        protected virtual bool IsNotificationSuppressed()
        {
            if (!_clt.IsProductLicensed)
                return true;
            return false;
        }
    }
}
