/*
 * Chromely controller that takes telemetry events from the page at
 * /telemetryController/sendTelemetry. It checks the JSON payload and forwards the event name and
 * its properties to IHerpTelemetry.SendEvent. It answers 200 when the send reports success and 400
 * otherwise.
 */
using System;
using GarreDex.interfaces;
using System.Collections.Generic;
using Chromely.Core;
using Chromely.Core.Helpers;
using Chromely.Core.Network;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace ATMain
{
    /// <summary>
    /// Request body shape: the nested eventPayload object carries the event, and the property names
    /// are spelled as the JSON keys.
    /// </summary>
    public class SendTelemetryRequest
    {
        public SendTelemetryPayload eventPayload { get; set; }
    }

    public class SendTelemetryPayload
    {
        public string component { get; set; }
        public string eventName { get; set; }
        /// <summary>
        /// eventProps is itself a JSON string, which is deserialized a second time into a string
        /// dictionary before it is passed to SendEvent.
        /// </summary>
        public string eventProps { get; set; }
    }

    [ControllerProperty(Name = "TelemetryController")]
    internal class TelemetryController : ChromelyController
    {
        private readonly IHerpTelemetry _telemetry ;
        private readonly ILogger<TelemetryController> _logger;

        public TelemetryController(IHerpTelemetry telemetry, ILogger<TelemetryController> logger)
        {
            _telemetry = telemetry;
            _logger = logger;

            RegisterRequest("/telemetryController/sendTelemetry", SendTelemetry);
        }

        private IChromelyResponse SendTelemetry(IChromelyRequest request)
        {

            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (request.PostData == null)
            {
                throw new Exception("Post data is null or invalid.");
            }
            // A body that fails to parse yields null and then fails the check below, which
            // requires both component and eventName to be non-blank.
            SendTelemetryRequest sendTelemetryRequest = TryJsonDeserialize<SendTelemetryRequest>(request.PostData?.ToString());
            if (string.IsNullOrWhiteSpace(sendTelemetryRequest?.eventPayload?.component) || string.IsNullOrWhiteSpace(sendTelemetryRequest.eventPayload.eventName))
            {
                throw new Exception($"Invalid Request Type. Expected {typeof(SendTelemetryRequest)} with valid Component and EventName");
            }

            (bool result, string uniqueId) apiResult  =_telemetry.SendEvent(sendTelemetryRequest.eventPayload.eventName, TryJsonDeserialize<Dictionary<string, string>>(sendTelemetryRequest.eventPayload.eventProps));

            // Status is the only response field set: 200 when SendEvent's bool result is true and
            // 400 when it is false.
            var chromelyResponse = new ChromelyResponse(request.Id)
            {
                Status = apiResult.Item1 ? (int) System.Net.HttpStatusCode.OK : (int) System.Net.HttpStatusCode.BadRequest,
            };

            return chromelyResponse;
        }

        /// <summary>
        /// If deserialization throws, the exception is logged and default(T) is returned, which is
        /// null for these reference types. A malformed eventProps therefore reaches SendEvent as a
        /// null dictionary.
        /// </summary>
        private T TryJsonDeserialize<T>(string inputData)
        {
            T jsonDeserialized = default;

            try
            {
                jsonDeserialized = JsonConvert.DeserializeObject<T>(inputData);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Exception while deserializing data with {typeof(T)}.", ex);
            }

            return jsonDeserialized;
        }
    }
}
