/*
 * Runs a hosted background job that periodically checks whether 30 days have passed since a stored
 * date. If they have, it shows a toast with the total trackers counted over the last 30 days and
 * resets the stored date to today. ExecuteAsync only registers Evaluate with the task scheduler
 * and returns at once. Evaluate runs under a monitor lock and skips everything when the product is
 * unlicensed or stored settings turn notifications off.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using GarreDex.interfaces;
using GarreDex.interfaces.Extensions;
using System;
using System.Dynamic;
using System.Threading;
using System.Threading.Tasks;
using ATCore.Components.Licensing;
using ATTray.Extension;

namespace ATTray.Components
{
    public class MonthlyNotification : BackgroundService, IMonthlyNotification
    {
        private readonly IConfiguration _configuration;
        private readonly ILogger<MonthlyNotification> _logger;
        private readonly INotificationManager _notificationManager;
        private readonly ITaskScheduler _scheduler;
        private readonly ILocalStorage _storage;
        private readonly IStatsStorage _statsStorage;
        private readonly ICLTLite _clt;
        private const string Name = "monthly_notification_fire_date";

        public MonthlyNotification(IConfiguration configuration,
            ILogger<MonthlyNotification> logger,
            INotificationManager notificationManager,
            ITaskScheduler scheduler,
            ILocalStorage storage,
            IStatsStorage statsStorage,
            ICLTLite clt)
        {
            _configuration = configuration;
            _logger = logger;
            _scheduler = scheduler;
            _storage = storage;
            _notificationManager = notificationManager;
            _statsStorage = statsStorage;
            _clt = clt;
        }

        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // The interval is read in hours and the start delay in minutes, then both are
            // converted to milliseconds; e.g. an interval of 24 gives 86,400,000 ms. int.Parse
            // throws if a key is missing or not numeric.
            int interval = int.Parse(_configuration["Toaster:MonthlyNotificationInterval"]);
            int delay = int.Parse(_configuration["Toaster:MonthlyNotificationStartAfter"]);
            int allIntervalMs = interval * 60 * 60 * 1000;
            int allDelayMs = delay * 60 * 1000;
            _scheduler.ScheduleTask(Evaluate, allDelayMs, allIntervalMs);
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public void Evaluate()
        {
            // TryEnter does not wait, so a call that overlaps a running evaluation returns at once
            // instead of queuing behind it.
            if (!Monitor.TryEnter(this)) return;
            try
            {
                if (IsNotificationSuppressed())
                {
                    return;
                }

                // DateTime.MinValue is the default for the read, so a failed read or that default
                // value means no start date exists yet. Today is then stored, and the first toast
                // comes 30 days after the first evaluation.
                long interval = 0;
                long today = DateTime.MinValue.ToBinary();
                if ((!_storage.getValue(Name, ref interval, today) ||
                    interval == today))
                {
                    long date = DateTime.Today.ToBinary();
                    if (!_storage.setValue(Name, date))
                    {
                        _logger.LogError("Failed setting " + Name + ": " + DateTime.Today.ToShortDateString());
                        return;
                    }
                    interval = date;
                }

                // A date stored exactly 30 days ago passes this check, while one stored 29 days
                // ago does not.
                if (DateTime.FromBinary(interval).AddDays(30d) <= DateTime.Today)
                {
                    long total = GetTotalTrackers();
                    if (total > 0)
                    {
                        ShowMonthlyNotification(total);
                    }
                    // The date is reset even when the total is zero, so the next check waits
                    // another full 30 days.
                    if (!_storage.setValue(Name, DateTime.Today.ToBinary()))
                    {
                        _logger.LogError("Failed to set " + Name + " to " + DateTime.Today.ToShortDateString());
                    }
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        private void ShowMonthlyNotification(long total)
        {
            string toast = _notificationManager.GetMonthlyNotificationToaster(
                _configuration.ProductDisplayName(), total);
            // The toast is shown under the app ID from WNS:AUMID with the tag "reportcard".
            _notificationManager.Show(toast, _configuration["WNS:AUMID"], "reportcard");
        }

        /// <summary>
        /// Return tracker stats for past 30 days.
        /// </summary>
        private long GetTotalTrackers()
        {
            // The stats JSON for 30 days is deserialized into a TrackerReport, and the result is
            // the sum of its Trackers values.
            string json = _statsStorage.GetTrackers(30, null);
            TrackerReport report = JsonConvert.DeserializeObject<TrackerReport>(json);
            return report.Trackers.Sum();
        }

        private bool IsNotificationSuppressed()
        {
            if (!_clt.IsProductLicensed)
            {
                return true;
            }
            string settingsJson = "";
            // An empty or absent "settings" entry leaves notifications allowed.
            _storage?.getValue("settings", ref settingsJson, "");
            if (!string.IsNullOrEmpty(settingsJson))
            {
                dynamic settingsObject = JsonConvert.DeserializeObject<ExpandoObject>(settingsJson);
                // allowNotification is bound at runtime, so settings JSON without that property
                // makes this line throw.
                return !settingsObject.allowNotification;
            }
            return false;
        }
    }
}
