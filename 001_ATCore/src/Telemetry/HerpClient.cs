/*
 * Sends telemetry events one HTTP post at a time. HerpClient wraps each event in an envelope with
 * a fresh id, the client's device id and SKU, and the tenant id currently set on the
 * IHerpHttpClient. It hands the JSON text to that transport and turns its reply into a
 * HerpResponse that also carries the event id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Telemetry.Events;

namespace Telemetry
{
    public interface IHerpResponse
    {
        bool Success { get; }
        int StatusCode { get; }
        /// <summary>
        /// Id of the last event posted.
        /// </summary>
        string EventId { get; }
    }

    public class HerpResponse : IHerpResponse
    {
        /// <summary>
        /// eventId is optional because HerpHttpClient builds responses without one; HerpClient then
        /// builds a new response that adds it.
        /// </summary>
        public HerpResponse(int statusCode, bool success, string eventId = null)
        {
            StatusCode = statusCode;
            Success = success;
            EventId = eventId;
        }

        public bool Success { get; }
        public int StatusCode { get; }
        public string EventId { get; }
    }

    /// <summary>
    /// Posts each event as its own JSON document: name, a fresh event id, device id, SKU, tenant
    /// and the event's fields. Stops at the first event the server does not accept.
    /// </summary>
    public class HerpClient
    {
        private readonly IHerpHttpClient _httpClient;
        private readonly string _deviceId;
        private readonly string _sku;
        private readonly ILogger<HerpClient> _logger;

        public HerpClient(IHerpHttpClient httpClient, string deviceId, string sku, ILogger<HerpClient> logger)
        {
            _httpClient = httpClient;
            _deviceId = deviceId;
            _sku = sku;
            _logger = logger;
        }

        public async Task<IHerpResponse> PostEventsAsync(ICollection<IEvent> events)
        {
            // This is what an empty collection returns: Success false, StatusCode 0 and no event
            // id.
            IHerpResponse response = new HerpResponse(0, false);
            foreach (var herpEvent in events)
            {
                // The "N" format gives 32 hex digits with no hyphens. The id is new for every
                // event on every call, so posting the same event twice sends two ids.
                var eventId = Guid.NewGuid().ToString("N");
                var document = new JObject
                {
                    ["name"] = herpEvent.EventName,
                    ["event_id"] = eventId,
                    ["device_id"] = _deviceId,
                    ["sku"] = _sku,
                    ["tenant_id"] = _httpClient.TenantId,
                    ["fields"] = JObject.FromObject(herpEvent)
                };
                // An exception from the transport leaves this method uncaught, and the remaining
                // events are not sent.
                var posted = await _httpClient.PostAsync(document.ToString(Newtonsoft.Json.Formatting.None)).ConfigureAwait(false);
                // The response is replaced on every event. The caller therefore gets the last
                // event posted: either the final one, or the first refused one, with its id and
                // status.
                response = new HerpResponse(posted.StatusCode, posted.Success, eventId);
                if (!posted.Success)
                {
                    // The logger may be null; ?. then skips logging, and the loop still stops at
                    // the refusal.
                    _logger?.LogWarning("Telemetry event {name} refused with status {status}", herpEvent.EventName, posted.StatusCode);
                    break;
                }
            }
            return response;
        }
    }
}
