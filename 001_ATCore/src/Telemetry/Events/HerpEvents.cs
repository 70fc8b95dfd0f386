/*
 * Each class here is one telemetry event whose constructor copies its arguments into get-only
 * properties. HerpClient turns those properties into the event's "fields" object with
 * JObject.FromObject, so each property name, in snake_case, is the field key on the wire. The
 * constructor parameter names play no part in that. IEvent.EventName supplies the event's "name",
 * and it often differs from the class name. Every argument is passed through unchecked, so a null
 * string is sent as JSON null.
 */
namespace Telemetry.Events
{
    /// <summary>
    /// ATExtensionState sends the member name as text, so renaming a member changes the value sent.
    /// For example, remove_uuid_match_succeeded goes out as "remove_uuid_match_succeeded".
    /// </summary>
    public enum ExtensionState
    {
        install_uuid_received,
        remove_uuid_match_succeeded
    }

    public class LicenseFlow : IEvent
    {
        public LicenseFlow(string mid, string psn, string sku, string appName, string appVersion, string launcher, string state, string reason, string action)
        {
            this.mid = mid;
            this.psn = psn;
            this.sku = sku;
            // Only the property name reaches the JSON: appName is sent under the key app_name.
            app_name = appName;
            app_version = appVersion;
            this.launcher = launcher;
            this.state = state;
            this.reason = reason;
            this.action = action;
        }

        /// <summary>
        /// This value goes into the envelope's "name" key, not into the fields.
        /// </summary>
        string IEvent.EventName => "license_flow";
        public string mid { get; }
        public string psn { get; }
        public string sku { get; }
        public string app_name { get; }
        public string app_version { get; }
        public string launcher { get; }
        public string state { get; }
        public string reason { get; }
        public string action { get; }
    }

    public class ATExtensionState : IEvent
    {
        public ATExtensionState(string browserName, string browserVersion, string extensionName, string extensionVersion, ExtensionState state)
        {
            browser_name = browserName;
            browser_version = browserVersion;
            extension_name = extensionName;
            extension_version = extensionVersion;
            // ToString gives the member name. A value cast from a number with no matching member
            // gives its digits instead, such as "5".
            extension_state = state.ToString();
        }

        string IEvent.EventName => "ext_state";
        public string browser_name { get; }
        public string browser_version { get; }
        public string extension_name { get; }
        public string extension_version { get; }
        public string extension_state { get; }
    }

    public class LicenseFacts : IEvent
    {
        public LicenseFacts(string opName, string market, string subscriptionState, int trialDaysLeft, int totalRenewals)
        {
            op_name = opName;
            this.market = market;
            subscription_state = subscriptionState;
            // The int fields are sent as JSON numbers, not strings, unlike the text fields beside
            // them.
            trial_days_left = trialDaysLeft;
            total_renewals = totalRenewals;
        }

        /// <summary>
        /// Several events carry op_name. The event name, not op_name, tells the server which
        /// payload this is.
        /// </summary>
        string IEvent.EventName => "license_facts";
        public string op_name { get; }
        public string market { get; }
        public string subscription_state { get; }
        public int trial_days_left { get; }
        public int total_renewals { get; }
    }

    public class ProductFacts : IEvent
    {
        public ProductFacts(string opName, string psn, string sku, string appName, string appVersion, string language)
        {
            op_name = opName;
            this.psn = psn;
            this.sku = sku;
            app_name = appName;
            app_version = appVersion;
            this.language = language;
        }

        string IEvent.EventName => "product_facts";
        public string op_name { get; }
        public string psn { get; }
        public string sku { get; }
        public string app_name { get; }
        public string app_version { get; }
        public string language { get; }
    }

    public class BrowserExtCta : IEvent
    {
        public BrowserExtCta(string browserName, string browserVersion, string extensionName, string extensionVersion, string ctaName, string ctaData)
        {
            browser_name = browserName;
            browser_version = browserVersion;
            extension_name = extensionName;
            extension_version = extensionVersion;
            cta_name = ctaName;
            cta_data = ctaData;
        }

        /// <summary>
        /// Sent as "ui_cta", so this name, not BrowserExtCta, is what the server sees.
        /// </summary>
        string IEvent.EventName => "ui_cta";
        public string browser_name { get; }
        public string browser_version { get; }
        public string extension_name { get; }
        public string extension_version { get; }
        public string cta_name { get; }
        public string cta_data { get; }
    }

    public class SystemFacts : IEvent
    {
        public SystemFacts(string opName, string osName, string osPlatform, string osVersion, string osLanguage)
        {
            op_name = opName;
            os_name = osName;
            os_platform = osPlatform;
            os_version = osVersion;
            os_language = osLanguage;
        }

        string IEvent.EventName => "system_facts";
        public string op_name { get; }
        public string os_name { get; }
        public string os_platform { get; }
        public string os_version { get; }
        public string os_language { get; }
    }

    public class AppState : IEvent
    {
        public AppState(string opName, string productHealth)
        {
            op_name = opName;
            product_health = productHealth;
        }

        string IEvent.EventName => "app_state";
        public string op_name { get; }
        public string product_health { get; }
    }

    /// <summary>
    /// Tracker counts of the last days; trackers holds the report's per type and level counts.
    /// </summary>
    public class TrackerStats : IEvent
    {
        /// <summary>
        /// trackers is serialized by its runtime type, so any object shape passes through. A null
        /// trackers is sent as JSON null.
        /// </summary>
        public TrackerStats(long days, int fingerprinting, object trackers)
        {
            this.days = days;
            this.fingerprinting = fingerprinting;
            this.trackers = trackers;
        }

        string IEvent.EventName => "tracker_stats";
        /// <summary>
        /// days is a long and fingerprinting an int, so both are sent as plain JSON numbers.
        /// </summary>
        public long days { get; }
        public int fingerprinting { get; }
        public object trackers { get; }
    }
}
