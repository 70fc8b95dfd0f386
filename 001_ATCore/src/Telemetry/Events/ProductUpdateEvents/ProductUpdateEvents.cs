/*
 * Holds the product-update event payloads, built on one base class. Each event passes its fixed
 * name to the base constructor. Serialization includes inherited public properties, so every event
 * also carries transaction_id, event_time, init_event_time, product_version_from, silent_update
 * and error beside its own fields. Only conditions_met is written with StringEnumConverter; every
 * other property uses the serializer's defaults.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Telemetry.Events.ProductUpdateEvents
{
    /// <summary>
    /// Sent by name ("Yes" or "Timeout") because of the converter on conditions_met, not as 0 or 1.
    /// </summary>
    public enum LaunchConditionsMet
    {
        Yes,
        Timeout
    }

    /// <summary>
    /// Common fields of the product-update events. ProductUpdateTelemetry fills the version the
    /// update starts from, the init time and the silent flag when it sends the event.
    /// </summary>
    public abstract class ProductUpdateBaseEvent : IEvent
    {
        protected ProductUpdateBaseEvent(string eventName, string transactionId, DateTimeOffset eventTime)
        {
            _eventName = eventName;
            transaction_id = transactionId;
            event_time = eventTime;
        }

        /// <summary>
        /// This private field is not serialized; the name reaches the envelope only through
        /// IEvent.EventName.
        /// </summary>
        private readonly string _eventName;
        string IEvent.EventName => _eventName;
        public string transaction_id { get; }
        /// <summary>
        /// Once constructed, only UpdateEventTime can change event_time.
        /// </summary>
        public DateTimeOffset event_time { get; private set; }
        public DateTimeOffset? init_event_time { get; set; }
        public string product_version_from { get; set; }
        public bool silent_update { get; set; }
        public Error error { get; set; }

        /// <summary>
        /// Overwrites the time given to the constructor with the current UTC time. Without this
        /// call, event_time keeps the constructor's value however late the event is sent.
        /// </summary>
        public void UpdateEventTime()
        {
            event_time = DateTimeOffset.UtcNow;
        }
    }

    public class ProductVersionFirstRunEvent : ProductUpdateBaseEvent
    {
        public ProductVersionFirstRunEvent(string transactionId, DateTimeOffset eventTime, string productName, string productVersion, string productLanguage)
            : base("product_version_first_run", transactionId, eventTime)
        {
            product_name = productName;
            product_version = productVersion;
            product_language = productLanguage;
        }

        public string product_name { get; }
        public string product_version { get; }
        public string product_language { get; }
    }

    public class CheckUpdateEvent : ProductUpdateBaseEvent
    {
        public CheckUpdateEvent(string transactionId, DateTimeOffset eventTime)
            : base("check_update", transactionId, eventTime)
        {
        }

        /// <summary>
        /// These stay null, null and false until the update check sets them, and they are sent that
        /// way.
        /// </summary>
        public string url { get; set; }
        public string remote_version { get; set; }
        public bool found_new_version { get; set; }
    }

    public class DownloadUpdateEvent : ProductUpdateBaseEvent
    {
        public DownloadUpdateEvent(string transactionId, DateTimeOffset eventTime, string url)
            : base("download_update", transactionId, eventTime)
        {
            this.url = url;
        }

        public string url { get; set; }
        /// <summary>
        /// attempts starts at 0 and is sent as 0 unless the caller sets it.
        /// </summary>
        public int attempts { get; set; }
    }

    public class InstallerLaunchConditionsEvent : ProductUpdateBaseEvent
    {
        public InstallerLaunchConditionsEvent(string transactionId, DateTimeOffset eventTime)
            : base("installer_launch_conditions", transactionId, eventTime)
        {
        }

        /// <summary>
        /// Without this converter the enum would be sent as its number, e.g. Timeout as 1.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public LaunchConditionsMet conditions_met { get; set; }
        public int time_waited_seconds { get; set; }
        public string launch_condition { get; set; }
    }

    /// <summary>
    /// Adds no fields, so only the base fields and the name "installer_process_failed" are sent.
    /// </summary>
    public class InstallerProcessFailedEvent : ProductUpdateBaseEvent
    {
        public InstallerProcessFailedEvent(string transactionId, DateTimeOffset eventTime)
            : base("installer_process_failed", transactionId, eventTime)
        {
        }
    }
}
