/*
 * Runs as a hosted service that periodically decides whether to show the Private Email toaster and
 * then records when it may next appear. StartAsync schedules CheckToasterCondition under a fresh
 * key, and StopAsync cancels the task by that same key. Each check passes four gates in turn:
 * license, SKU flag, browser protection and the account's suppression flag. It then compares the
 * stored next-show date with the current UTC time. After showing the toaster it pushes that date
 * forward by 14 or 28 days and writes it back to local storage. AddPrivateEmailToaster registers
 * the service and binds its timing settings.
 */
using System;
using System.Threading.Tasks;
using GarreDex.interfaces;
using GarreDex.interfaces.Extensions;
using ATTray.Extension;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.IO.Abstractions;
using ATCore.Components.Licensing;
using ATCore.Components.BrowserProtection;
using static ATTray.Components.PrivateEmail.PrivateEmailNotification;

namespace ATTray.Components.PrivateEmail
{
    /// <summary>
    /// Timing options bound from the "PrivateEmail" configuration section, because
    /// nameof(PrivateEmail) yields that string.
    /// </summary>
    public class PrivateEmailSettings
    {
        /// <summary>
        /// Delay before the first check, passed to the scheduler as its due time.
        /// </summary>
        public TimeSpan ToasterStartAfter { get; set; }
        /// <summary>
        /// Check should we trigger the toaster
        /// </summary>
        public TimeSpan ToasterCheckInterval { get; set; }
    }

    public class PrivateEmailNotification : IHostedService
    {
        /// <summary>
        /// Name of the account state that, when set, stops the toaster for good.
        /// </summary>
        public const string NOTIFICATION_SUPPRESSED_KEY = "notificationSuppressed";
        /// <summary>
        /// Local storage key holding the earliest date the toaster may show again, written as an
        /// invariant-culture string.
        /// </summary>
        public const string NOTIFICATION_NEXT_SHOW_DATE_KEY = "privateEmailNotificationNextShowDate";

        private readonly IServiceProvider _serviceProvider;
        private readonly INotificationManager _notificationManager;
        private readonly ITaskScheduler _taskScheduler;
        private readonly IConfiguration _configuration;
        private readonly ILocalStorage _localStorage;
        private readonly PrivateEmailSettings _privateEmailSettings;
        private readonly ILogger<PrivateEmailNotification> _logger;
        private readonly IFileSystem _fileSystem;
        private readonly ATCore.Components.Licensing.ICLTLite _clt;
        private readonly ILicenseDataStore _licenseDataStore;
        private readonly ATCore.Components.BrowserProtection.IExtensionStateReader _extStateReader;
        /// <summary>
        /// Created in StartAsync so that StopAsync cancels exactly the task this instance
        /// scheduled.
        /// </summary>
        private string _checkToasterConditionTaskKey;

        public PrivateEmailNotification(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            _localStorage = _serviceProvider.GetRequiredService<ILocalStorage>();
            _configuration = _serviceProvider.GetRequiredService<IConfiguration>();
            _taskScheduler = _serviceProvider.GetRequiredService<ITaskScheduler>();
            _notificationManager = _serviceProvider.GetRequiredService<INotificationManager>();
            _privateEmailSettings = _serviceProvider.GetRequiredService<IOptions<PrivateEmailSettings>>().Value;
            _logger = _serviceProvider.GetRequiredService<ILogger<PrivateEmailNotification>>();
            _fileSystem = _serviceProvider.GetRequiredService<IFileSystem>();
            _clt = _serviceProvider.GetRequiredService<ICLTLite>();
            _licenseDataStore = _serviceProvider.GetRequiredService<ILicenseDataStore>();
            _extStateReader = _serviceProvider.GetRequiredService<IExtensionStateReader>();
        }

        public async Task StartAsync(System.Threading.CancellationToken cancellationToken)
        {
            _checkToasterConditionTaskKey = Guid.NewGuid().ToString();

            // The first check runs after ToasterStartAfter, and later checks repeat every
            // ToasterCheckInterval.
            await _taskScheduler.ScheduleTaskAsync(key: _checkToasterConditionTaskKey,
                dueTime: _privateEmailSettings.ToasterStartAfter,
                period: _privateEmailSettings.ToasterCheckInterval,
                task: CheckToasterCondition);
        }

        public async Task StopAsync(System.Threading.CancellationToken cancellationToken)
        {
            await _taskScheduler.CancelTaskAsync(_checkToasterConditionTaskKey);
        }

        /// <summary>
        /// Runs on every scheduler tick and returns early at the first unmet condition, so nothing
        /// is written to storage unless the toaster is actually shown.
        /// </summary>
        protected void CheckToasterCondition()
        {
            if (!_clt.IsProductLicensed)
            {
                _logger.LogInformation("Product license is not activated, Private email notification has been suppressed.");
                return;
            }

            // An empty or missing PrivateEmailEnabled license value counts as disabled.
            if (String.IsNullOrEmpty(_licenseDataStore.GetLicenseData(LicenseDataKeyID.PrivateEmailEnabled)))
            {
                _logger.LogInformation("Private email is not enabled in the SKU, Private email notification has been suppressed.");
                return;
            }

            if (!_extStateReader.AppProtectedState)
            {
                _logger.LogInformation("No browser protected.");
                return;
            }

            // The flag the onboarding stores for the account turns the toaster off permanently.
            var notificationSuppressed = _serviceProvider.GetRequiredService<ATCore.Components.PrivateEmail.IPrivateEmailStatesAccessor>().States.notificationSuppressed;

            if (notificationSuppressed)
            {
                _logger.LogInformation("Private email notification has been suppressed.");
                return;
            }

            var utcNow = DateTime.UtcNow;
            // If the stored value cannot be parsed as a date, the toaster is treated as due now.
            if (!DateTime.TryParse(_localStorage.tryGetValue(NOTIFICATION_NEXT_SHOW_DATE_KEY, ""), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var nextShowDate))
            {
                nextShowDate = utcNow;
            }

            // A date still in the future means the last gap has not elapsed, and the check ends
            // without writing anything.
            if (nextShowDate > utcNow)
            {
                _logger.LogInformation("Will not show private email toaster: {nextShowDate} > {utcNow}", nextShowDate, utcNow);
                return;
            }

            ShowPrivateEmailToaster();

            // The creation time of the running executable gives the install age, which picks the
            // gap: 14 days while it is at most 28 days old, 28 days after that.
            var ct = _fileSystem.File.GetCreationTimeUtc(Environment.ProcessPath);
            if ((utcNow - ct).TotalDays <= 28)
            {
                // For example, with an install 10 days old and no stored date, nextShowDate starts
                // at now and becomes now + 14.
                nextShowDate += TimeSpan.FromDays(14);
            }
            else
            {
                nextShowDate += TimeSpan.FromDays(28);
            }
            // After a pause longer than one gap the date is still due; the next one then counts
            // from now.
            if (nextShowDate <= utcNow)
            {
                // For example, with an install 60 days old and a stored date 40 days in the past,
                // adding 28 still leaves it 12 days behind, so the date is reset to now + 28.
                nextShowDate = utcNow.AddDays((utcNow - ct).TotalDays <= 28 ? 14 : 28);
            }

            _logger.LogInformation("Setting nextShowDate to {nextShowDate} ...", nextShowDate);
            _localStorage.setValue(NOTIFICATION_NEXT_SHOW_DATE_KEY, nextShowDate.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        protected void ShowPrivateEmailToaster()
        {
            _logger.LogInformation("Triggering Private Email notification");

            string nudgeXML = _notificationManager.GetPrivateEmailToaster(_configuration.ProductDisplayName());
            // "keep_pe" is the tag passed with the toaster, and false is passed as the last
            // argument.
            _notificationManager.Show(nudgeXML, _configuration["WNS:AUMID"], "keep_pe", false);
        }
    }

    public static class PrivateEmailExtension
    {
        /// <summary>
        /// Registers the service as hosted and binds PrivateEmailSettings from configuration, and
        /// returns the same collection so calls can be chained.
        /// </summary>
        public static IServiceCollection AddPrivateEmailToaster(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddHostedService<PrivateEmailNotification>()
                .Configure<PrivateEmailSettings>(configuration.GetSection(nameof(PrivateEmail)));
            return services;
        }
    }
}
