/*
 * Warns the user as their subscription nears its end by showing a toaster on specific
 * remaining-day counts. ExecuteAsync runs once at host start, reads an hour interval from
 * configuration (24 if unset) and hands TriggerSubscriptionStateToaster to the task scheduler.
 * That first run comes after 60000, and later runs repeat at the interval converted to
 * milliseconds. Each trigger skips an unknown license status and shows a toaster only when
 * RemainingDays is 1, 3, 5, 10 or 15. A monitor on the instance makes an overlapping trigger
 * return at once instead of waiting.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using ATCore.Components.Licensing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using ATTray.Extension;
using CLT.Defines;
using GarreDex.interfaces.Extensions;
using GarreDex.interfaces;
using System.Threading;

namespace ATTray.Components
{
    public class SubscriptionStateNotification : BackgroundService, ISubscriptionStateNotification
    {
        private readonly ITaskScheduler _taskScheduler;
        private readonly INotificationManager _notificationManager;
        private readonly IConfiguration _configuration;
        private readonly ILogger<SubscriptionStateNotification> _logger;

        private readonly ICLTLite _clt;
        private int _remainingDays;

        private int _schedulerInterval;

        public SubscriptionStateNotification(ITaskScheduler taskScheduler,
            INotificationManager notificationManager,
            IConfiguration configuration,
            ICLTLite clt,
            ILogger<SubscriptionStateNotification> logger)
        {
            _taskScheduler = taskScheduler;
            _notificationManager = notificationManager;
            _configuration = configuration;
            _clt = clt;
            _logger = logger;
        }

        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                string interval = _configuration["Toaster:SubscriptionStateNotificationInterval"];
                // A non-numeric setting makes int.Parse throw, which the catch below logs, and no
                // task is scheduled.
                _schedulerInterval = !String.IsNullOrEmpty(interval) ? int.Parse(interval) : int.Parse("24");

                // For example, the default 24 hours becomes 24 × 3,600,000 = 86,400,000 ms.
                long scheduleTaskTimeInMS = getHoursInMilliSeconds(_schedulerInterval);
                _taskScheduler.ScheduleTask(() => TriggerSubscriptionStateToaster(), 60000, scheduleTaskTimeInMS);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Exception occurred in Subscription State Notification scheduler.");
            }

            // Scheduling is the only work here, so the task completes at once while the scheduler
            // drives later runs.
            return Task.CompletedTask;
        }

        public void TriggerSubscriptionStateToaster()
        {
            // TryEnter does not block, so a call that overlaps a running one is dropped and no
            // duplicate toaster is shown.
            if (!Monitor.TryEnter(this))
            {
                return;
            }

            try
            {
                if (_clt.LicenseStatus == LicenseStatusType.Unknown)
                {
                    return;
                }

                _remainingDays = _clt.RemainingDays;

                // Exact-day matching means any day between thresholds shows nothing, and a shorter
                // interval can show the same day's toaster more than once.
                switch (_remainingDays)
                {
                    case 1:
                    case 3:
                    case 5:
                    case 10:
                    case 15:
                        SendSubscriptoinStateExpiringNotification(_remainingDays);
                        break;
                    default:
                        // do nothing for rest of the days
                        break;
                }

            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        private void SendSubscriptoinStateExpiringNotification(int remainingDays)
        {
            _logger.LogInformation($"Triggering Subscription expiring notification for t-{remainingDays} days");

            string nudgeXML = _notificationManager.GetSubscriptionStateExpiringToaster(remainingDays, _configuration.ProductDisplayName());
            // The tag carries the day count, for example "sub_expiring_5".
            _notificationManager.Show(nudgeXML, _configuration["WNS:AUMID"], $"sub_expiring_{remainingDays}", false);
        }

        static long getHoursInMilliSeconds(long hour)
        {
            // A negative setting falls back to 60000 ms, and because the argument is long, large
            // int hour values multiply without overflow.
            if (hour < 0)
            {
                return 60000;
            }
            else
            {
                return hour * 60 * 60 * 1000;
            }
        }
    }
}
