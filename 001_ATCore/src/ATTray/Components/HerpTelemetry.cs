/*
 * Runs as a hosted background service that, when an ITaskScheduler is registered, schedules
 * recurring telemetry events and builds typed event objects from license data, configuration and
 * caller-supplied parameter dictionaries. The constructor reads the telemetry URL, tenant id and
 * MID from configuration once. License stores, license rules and the HTTP client are resolved from
 * the service provider each time they are needed, so their current values are used. Scheduled
 * callbacks hand an event name and a parameter dictionary to SendEvent; the builders turn such
 * dictionaries into IEvent objects, and SendEventsAsync posts a collection through a freshly
 * configured HerpClient. In every place it is read here, the SKU comes from the license store and
 * falls back to configuration when empty.
 */
using ATCore.Components.Licensing;
using GarreDex.interfaces;
using CLT.Defines;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Telemetry;
using Telemetry.Events;

namespace ATTray.Components
{
    public partial class HerpTelemetry : BackgroundService, IHerpTelemetry
    {
        private readonly ILogger<HerpTelemetry> _logger;
        private readonly IConfiguration _configuration;
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// These three values are captured once at construction, so configuration changes made
        /// after startup are not seen by this instance.
        /// </summary>
        private readonly string _url;
        private readonly string? _tenantId;
        private readonly string? _mid;

        /// <summary>
        /// Dependencies are pulled from the provider instead of being injected; GetRequiredService
        /// throws if IConfiguration or the logger is not registered, so construction fails rather
        /// than running half-configured.
        /// </summary>
        public HerpTelemetry(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            _configuration = serviceProvider.GetRequiredService<IConfiguration>();
            _logger = serviceProvider.GetRequiredService<ILogger<HerpTelemetry>>();
            _url = _configuration["Telemetry:Url"];
            _tenantId = _configuration["ProductInfo:TenantId"];
            _mid = _configuration["Identifiers:MID"];

            _logger.LogDebug("Connecting to HERP at: {URL}", _url);
        }
        /// <summary>
        /// Only schedules work and returns at once, so the hosted service completes immediately
        /// while the scheduler drives all sends. GetService returns null when no ITaskScheduler is
        /// registered, and then nothing is ever scheduled.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            var taskScheduler = _serviceProvider.GetService<ITaskScheduler>();
            if (taskScheduler != null)
            {
                ScheduleLifecycleEvents(taskScheduler);
                ScheduleTrackerStatsEvent(taskScheduler);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Several statuses collapse into one label: ActivePaid and AutoRenew both give "Paid
        /// Active", Expired and Disabled both give "Paid Expired", and any unlisted value gives
        /// "Unknown".
        /// </summary>
        private static string LicenseStatusToSubscriptionStatus(LicenseStatusType licenseStatus)
        {
            return licenseStatus switch
            {
                LicenseStatusType.Unknown => "Unknown",
                LicenseStatusType.ActiveTrial => "Trial Active",
                LicenseStatusType.ActivePaid => "Paid Active",
                LicenseStatusType.AutoRenew => "Paid Active",
                LicenseStatusType.Cancelled => "Canceled",
                LicenseStatusType.Expired => "Paid Expired",
                LicenseStatusType.Disabled => "Paid Expired",
                _ => "Unknown",
            };
        }

        /// <summary>
        /// The int is cast to HealthType without a range check, so an integer that names no member
        /// falls to the default arm and reports "RED"; Initialized and Ignored count as "GREEN".
        /// </summary>
        private static string HealthTypeToAppStateProductHealth(int appHealth)
        {
            return (HealthType)appHealth switch
            {
                HealthType.Good => "GREEN",
                HealthType.Initialized => "GREEN",
                HealthType.Warning => "YELLOW",
                HealthType.Error => "RED",
                HealthType.Ignored => "GREEN",
                _ => "RED",
            };
        }

        private void ScheduleLifecycleEvents(ITaskScheduler taskScheduler)
        {
            var lifecycleEvents = new[]
            {
                "product_facts",
                "system_facts",
                "app_state",
                "license_facts"
            };
            // Each of the four names gets its own task with the same timing pair, 60,000 and
            // 28,800,000, which are one minute and eight hours when read as milliseconds.
            for (int i = 0; i < lifecycleEvents.Length; i++)
            {
                // Copying the name into a loop-local variable gives each lambda its own value;
                // capturing i directly would leave every callback seeing the final value of the
                // shared counter.
                var eventName = lifecycleEvents[i];
                taskScheduler.ScheduleTask(() =>
                {
                    // A new dictionary is built on every run, and op_name is set because
                    // LicenseFactsEvent and ProductFactsEvent read it with the indexer, which
                    // throws when the key is missing.
                    SendEvent(eventName, new Dictionary<string, string> { { "op_name", "REFRESH" } });
                }, 60 * 1000, 8 * 60 * 60 * 1000);
            }
        }

        private void ScheduleTrackerStatsEvent(ITaskScheduler taskScheduler)
        {
            var lifecycleEvents = new[]
            {
                "tracker_stats"
            };
            for (int i = 0; i < lifecycleEvents.Length; i++)
            {
                var eventName = lifecycleEvents[i];
                taskScheduler.ScheduleTask(() =>
                {
                    // tracker_stats uses a 60,000 and 86,400,000 pair (one day as milliseconds)
                    // and an empty dictionary, so no op_name reaches its builder.
                    SendEvent(eventName, new Dictionary<string, string>());
                }, 60 * 1000, 24 * 60 * 60 * 1000);
            }
        }

        private HerpClient SetUpHerpClient(bool anonymous)
        {
            // Anonymous sends use a new random GUID on every call, so they cannot be linked to one
            // another or to the MID used for non-anonymous sends.
            var deviceId = anonymous ? Guid.NewGuid().ToString() : _mid;

            var licenseDataStore = _serviceProvider.GetRequiredService<ILicenseDataStore>();
            var sku = licenseDataStore.GetLicenseData(LicenseDataKeyID.SKUP);
            if (string.IsNullOrEmpty(sku))
            {
                sku = _configuration["ProductInfo:SKUm"];
            }

            // IHerpHttpClient is registered as transient, so each call gets a new instance whose
            // BaseUri and TenantId are set here before use.
            var herpHttpClient = _serviceProvider.GetRequiredService<IHerpHttpClient>();
            herpHttpClient.BaseUri = _url;
            herpHttpClient.TenantId = _tenantId;

            // The null-forgiving operators only silence warnings; a missing MID or SKU still
            // reaches HerpClient as null.
            return new HerpClient(herpHttpClient, deviceId!, sku!, _serviceProvider.GetService<ILogger<HerpClient>>());
        }

        private async Task<IHerpResponse> SendEventsAsync(ICollection<IEvent> herpEvents, bool anonymous)
        {
            HerpClient herpClient = SetUpHerpClient(anonymous);
            return await herpClient.PostEventsAsync(herpEvents).ConfigureAwait(false);
        }

        /// <summary>
        /// Optional keys are read with TryGetValue, so absent ones become null. Only launcher turns
        /// an empty string into null; empty state, action or reason are sent as they are. Reason is
        /// passed before action.
        /// </summary>
        private IEvent LicenseFlowEvent(Dictionary<string, string> eventParameters)
        {
            var licenseDataStore = _serviceProvider.GetRequiredService<ILicenseDataStore>();
            var partnerShortName = licenseDataStore.GetLicenseData(LicenseDataKeyID.PSN);
            var sku = licenseDataStore.GetLicenseData(LicenseDataKeyID.SKUP);
            sku = string.IsNullOrEmpty(sku) ? _configuration["ProductInfo:SKUm"] : sku;
            var appName = _configuration["PRODUCTNAME"];
            var appVersion = _configuration["PRODUCTVERSION"];
            eventParameters.TryGetValue("launcher", out string? launcher);
            launcher = string.IsNullOrEmpty(launcher) ? null : launcher;
            eventParameters.TryGetValue("state", out string? state);
            eventParameters.TryGetValue("action", out string? action);
            eventParameters.TryGetValue("reason", out string? reason);

            var telemetryEvent = new LicenseFlow(_mid!, partnerShortName!, sku!, appName!, appVersion!, launcher, state, reason, action);
            return telemetryEvent;
        }

        private static IEvent ExtensionStateEvent(Dictionary<string, string> eventParameters)
        {
            // The indexer throws KeyNotFoundException for a missing key. Enum.Parse is
            // case-sensitive here and throws on a name that is not an ExtensionState member.
            var state = (ExtensionState)Enum.Parse(typeof(ExtensionState), eventParameters["extensionState"]);
            var telemetryEvent = new ATExtensionState(eventParameters["browserName"], eventParameters["browserVersion"],
                                                eventParameters["extensionName"], eventParameters["extensionVersion"],
                                                state);
            return telemetryEvent;
        }

        private IEvent LicenseFactsEvent(Dictionary<string, string> eventParameters)
        {
            var licenseDataStore = _serviceProvider.GetRequiredService<ILicenseDataStore>();
            var licenseRules = _serviceProvider.GetRequiredService<ILicenseRules>();
            var subscriptionState = LicenseStatusToSubscriptionStatus(licenseRules.Status);
            var sub_trialDaysLeft = licenseRules.DaysRemaining;
            var market = licenseDataStore.GetLicenseData(LicenseDataKeyID.OLPLicenseType);
            var sub_totalRenewals = licenseRules.RenewalCount;
            // op_name must be present; the scheduled refresh supplies "REFRESH". Days left and the
            // renewal count come straight from the license rules at the time of the call.
            var telemetryEvent = new LicenseFacts(eventParameters["op_name"], market!, subscriptionState, sub_trialDaysLeft, sub_totalRenewals);

            return telemetryEvent;
        }
        private IEvent ProductFactsEvent(Dictionary<string, string> eventParameters)
        {
            var licenseDataStore = _serviceProvider.GetRequiredService<ILicenseDataStore>();
            var partnerShortName = licenseDataStore.GetLicenseData(LicenseDataKeyID.PSN);
            var sku = licenseDataStore.GetLicenseData(LicenseDataKeyID.SKUP);
            sku = string.IsNullOrEmpty(sku) ? _configuration["ProductInfo:SKUm"] : sku;
            string? appName = _configuration["PRODUCTNAME"];
            var appVersion = _configuration["PRODUCTVERSION"];
            // The culture of whichever thread runs the callback decides the language, for example
            // "en" for en-US.
            var language = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName;

            var telemetryEvent = new ProductFacts(eventParameters["op_name"], partnerShortName!, sku!, appName!, appVersion!, language);
            return telemetryEvent;
        }

        private static IEvent BrowserExtCtaEvent(Dictionary<string, string> eventParameters)
        {
            eventParameters.TryGetValue("cta_data", out string? ctaData);
            // A missing cta_name throws KeyNotFoundException, while ctaData may be absent. The tray's
            // CTAs name no browser, so the browser and extension fields are then sent as null.
            var telemetryEvent = new BrowserExtCta(eventParameters.GetValueOrDefault("browserName"), eventParameters.GetValueOrDefault("browserVersion"),
                                                        eventParameters.GetValueOrDefault("extensionName"), eventParameters.GetValueOrDefault("extensionVersion"),
                                                        eventParameters["cta_name"], ctaData);
            return telemetryEvent;
        }
    }
}
