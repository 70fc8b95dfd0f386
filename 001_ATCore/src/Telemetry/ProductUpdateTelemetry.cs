using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GarreDex.interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Telemetry.Events;
using Telemetry.Events.ProductUpdateEvents;

namespace Telemetry
{
    public interface IProductUpdateTelemetry
    {
        /// <summary>
        /// Version the update starts from; sent with every product-update event.
        /// </summary>
        string ProductVersionFrom { get; set; }

        /// <summary>
        /// Sends one event; a null event sends nothing.
        /// </summary>
        Task SendTelemetry(DateTimeOffset? initEventTime, IEvent telemetryEvent, bool silentUpdate, CancellationToken ct);

        /// <summary>
        /// Saves the transaction of an installer about to be launched, with the running version.
        /// A null transaction id clears what was saved.
        /// </summary>
        Task SaveCurrentTelemetryData(string transactionId, DateTimeOffset? initTime, bool silentUpdate, CancellationToken ct);

        /// <summary>
        /// Returns (first run after an update, saved transaction id, version the update started
        /// from, the update was started by the silent update service, the silent flag it was
        /// saved with). The first element is true only when a transaction is saved and the
        /// running version differs from the saved one.
        /// </summary>
        Task<(bool, string, string, bool, bool)> CheckFirstRunAndGetTxId(CancellationToken ct);
    }

    /// <summary>
    /// Product-update telemetry of the tray and the service host. The saved transaction is a
    /// JSON file in the application data folder, which both programs share.
    /// </summary>
    public class ProductUpdateTelemetry : IProductUpdateTelemetry
    {
        private const string DataFileName = "ProductUpdateTelemetry.json";

        private readonly IServiceProvider _serviceProvider;
        private readonly IConfiguration _configuration;
        private readonly ILogger<ProductUpdateTelemetry> _logger;

        public ProductUpdateTelemetry(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            _configuration = serviceProvider.GetRequiredService<IConfiguration>();
            _logger = serviceProvider.GetService<ILogger<ProductUpdateTelemetry>>();
        }

        public string ProductVersionFrom { get; set; }

        public async Task SendTelemetry(DateTimeOffset? initEventTime, IEvent telemetryEvent, bool silentUpdate, CancellationToken ct)
        {
            // The update flow passes no event when the installer was launched successfully.
            if (telemetryEvent == null)
                return;

            if (telemetryEvent is ProductUpdateBaseEvent productUpdateEvent)
            {
                productUpdateEvent.init_event_time = initEventTime;
                productUpdateEvent.product_version_from = ProductVersionFrom;
                productUpdateEvent.silent_update = silentUpdate;
            }

            try
            {
                var herpHttpClient = _serviceProvider.GetRequiredService<IHerpHttpClient>();
                herpHttpClient.BaseUri = _configuration["Telemetry:Url"];
                herpHttpClient.TenantId = _configuration["ProductInfo:TenantId"];
                var herpClient = new HerpClient(herpHttpClient, _configuration["Identifiers:MID"], _configuration["ProductInfo:SKUm"],
                    _serviceProvider.GetService<ILogger<HerpClient>>());
                var response = await herpClient.PostEventsAsync(new List<IEvent> { telemetryEvent }).ConfigureAwait(false);
                if (!response.Success)
                    _logger?.LogWarning("Product update event {name} was not accepted: {status}", telemetryEvent.EventName, response.StatusCode);
            }
            catch (Exception ex)
            {
                // Telemetry never fails the update itself.
                _logger?.LogWarning(ex, "Failed sending product update event {name}", telemetryEvent.EventName);
            }
        }

        public async Task SaveCurrentTelemetryData(string transactionId, DateTimeOffset? initTime, bool silentUpdate, CancellationToken ct)
        {
            var path = DataFilePath();
            if (transactionId == null)
            {
                File.Delete(path);
                return;
            }
            var data = new SavedUpdate
            {
                transaction_id = transactionId,
                init_time = initTime,
                silent_update = silentUpdate,
                product_version = _configuration["PRODUCTVERSION"]
            };
            await File.WriteAllTextAsync(path, JsonConvert.SerializeObject(data), ct).ConfigureAwait(false);
        }

        public async Task<(bool, string, string, bool, bool)> CheckFirstRunAndGetTxId(CancellationToken ct)
        {
            var path = DataFilePath();
            if (!File.Exists(path))
                return (false, null, null, false, false);

            var data = JsonConvert.DeserializeObject<SavedUpdate>(await File.ReadAllTextAsync(path, ct).ConfigureAwait(false));
            var isFirstRun = data?.transaction_id != null && data.product_version != _configuration["PRODUCTVERSION"];
            return (isFirstRun, data?.transaction_id, data?.product_version, data?.silent_update ?? false, data?.silent_update ?? false);
        }

        private string DataFilePath()
        {
            var commonClient = _serviceProvider.GetRequiredService<ICommonClient>();
            return Path.Combine(commonClient.ApplicationDataFolder, DataFileName);
        }

        private class SavedUpdate
        {
            public string transaction_id { get; set; }
            public DateTimeOffset? init_time { get; set; }
            public bool silent_update { get; set; }
            public string product_version { get; set; }
        }
    }
}
