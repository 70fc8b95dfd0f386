/*
 * A serialised error record whose property names become the JSON field names as written.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Telemetry.Events
{
    /// <summary>
    /// Error attached to a product-update event.
    /// </summary>
    public class Error
    {
        public enum ErrorCategory
        {
            Application,
            System,
            Infra
        }

        public int? http_status_code { get; set; }
        public string native_error_code { get; set; }
        public string product_error_code { get; set; }
        public string error_message { get; set; }
        /// <summary>
        /// Writes the category by name, such as "Infra", instead of its number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public ErrorCategory error_category { get; set; }
    }
}
