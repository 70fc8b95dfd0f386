using GarreDex.interfaces;
using CLT.Defines;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Telemetry.Events;

namespace ATTray.Components
{
    public partial class HerpTelemetry
    {
        /// <summary>
        /// Builds the event named and posts it. Returns (true, event id) when the telemetry server
        /// accepted it; an unknown name, a missing parameter or a failed post give (false, null).
        /// </summary>
        public (bool, string) SendEvent(string eventName, Dictionary<string, string> eventParameters)
        {
            try
            {
                IEvent herpEvent = eventName switch
                {
                    "product_facts" => ProductFactsEvent(eventParameters),
                    "system_facts" => SystemFactsEvent(eventParameters),
                    "app_state" => AppStateEvent(eventParameters),
                    "license_facts" => LicenseFactsEvent(eventParameters),
                    "tracker_stats" => TrackerStatsEvent(),
                    "ext_state" => ExtensionStateEvent(eventParameters),
                    CloudConnectTelemetryEventIdentifiers.LICENSE_FLOW => LicenseFlowEvent(eventParameters),
                    "ui_cta" => BrowserExtCtaEvent(eventParameters),
                    _ => null
                };
                if (herpEvent == null)
                {
                    _logger.LogWarning("Unknown telemetry event {eventName}", eventName);
                    return (false, null);
                }

                // Tracker statistics describe browsing, so they go out under a random device id.
                var response = SendEventsAsync(new List<IEvent> { herpEvent }, eventName == "tracker_stats").GetAwaiter().GetResult();
                return (response.Success, response.EventId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed sending telemetry event {eventName}", eventName);
                return (false, null);
            }
        }

        private IEvent SystemFactsEvent(Dictionary<string, string> eventParameters)
        {
            var commonClient = _serviceProvider.GetRequiredService<ICommonClient>();
            return new SystemFacts(eventParameters["op_name"], commonClient.OsName, commonClient.OsPlatform,
                                   commonClient.OsVersionString, commonClient.OsLanguage);
        }

        /// <summary>
        /// Reports the health ProductHealth last stored.
        /// </summary>
        private IEvent AppStateEvent(Dictionary<string, string> eventParameters)
        {
            var localStorage = _serviceProvider.GetRequiredService<ILocalStorage>();
            var productHealth = localStorage.tryGetValue<int>("product_health", (int)HealthType.Initialized);
            return new AppState(eventParameters["op_name"], HealthTypeToAppStateProductHealth(productHealth));
        }

        /// <summary>
        /// Counts of the last day, over all hosts.
        /// </summary>
        private IEvent TrackerStatsEvent()
        {
            var statsStorage = _serviceProvider.GetRequiredService<IStatsStorage>();
            var report = JsonConvert.DeserializeObject<TrackerReport>(statsStorage.GetTrackers(1, null));
            return new TrackerStats(report.Days, report.Fp, report.Trackers);
        }
    }
}
