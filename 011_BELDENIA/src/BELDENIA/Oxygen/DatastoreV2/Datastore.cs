using Datastore;
using Microsoft.Extensions.Logging;
using BELDENIA.Oxygen.Spoc;
using System.Collections.Concurrent;
using System.Net.Http.Headers;

namespace BELDENIA.Oxygen.DatastoreV2
{
    /// <summary>
    /// Class encapsulating all kind of datastore operations.
    /// </summary>
    public class Datastore : IDatastore
    {
        private readonly IOxygenHttpClient _httpClient;
        private readonly ILogger<Datastore> _logger;
        private readonly IOxygenConfiguration _configuration;

        /// <summary>
        /// Constructor for Datastore implementing IDatastore.
        /// </summary>
        /// <param name="oxygenConfiguration"></param>
        /// <param name="client"></param>
        /// <param name="logger"></param>
        public Datastore(IOxygenConfiguration oxygenConfiguration, IOxygenHttpClient client, ILogger<Datastore> logger)
        {
            _configuration = oxygenConfiguration;
            _httpClient = client;
            _logger = logger;
        }

        #region Public Methods

        /// <summary>
        /// Method to establish connection and register the MachineInfo with Datastore.
        /// </summary>
        /// <param name="request">request to be sent to Datastore.</param>
        /// <param name="rebind">whether to register with new GUID.</param>
        /// <param name="headers">custom header used for Datastore operations.</param>
        /// <returns>SERS cookie received in the response</returns>
        public async Task<DatastoreEvent> RegisterMachineSiloAsync(string request, bool rebind, ConcurrentDictionary<string, string> headers, CancellationToken ct)
        {
            // The rebind flag selects which registration URL the configuration returns.
            string uri = _configuration.GetSiloRegistrationUrl(rebind).AbsoluteUri;

            // Each entry of the dictionary becomes one default header; the headers of an earlier
            // call are cleared first, so an empty dictionary sends none.
            _httpClient.GetClient().DefaultRequestHeaders.Clear();
            foreach (var item in headers)
            {
                // Headers are added to the shared client's defaults, not to this request, so they
                // stay set until the next call through the same client clears them.
                _httpClient.GetClient().DefaultRequestHeaders.Add(item.Key, item.Value);
            }

            var content = new StringContent(request);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            // The content object is captured by the lambda and sent once; it is built before the
            // call so its media type is set before the body goes out.
            return await GenerateDatastoreEventAsync(async () => await _httpClient.PostAsync(uri, content, ct), ct);
        }

        /// <summary>
        /// Method used to retrieve Datastore node.
        /// </summary>
        /// <param name="entityId">machine or user id for which the retrieve operation is to performed.</param>
        /// <param name="paths">effective path for which the node values to be retrieved.</param>
        /// <param name="includeSubnodes">whether to get the child node values or not.</param>
        /// <param name="headers">custom header used for Datastore operations.</param>
        /// <returns>effective path and node value</returns>
        public async Task<DatastoreEvent> GetNodesAsync(string entityId, List<string> paths, bool includeSubnodes, ConcurrentDictionary<string, string> headers, CancellationToken ct)
        {
            // The entity, the list of paths and the subnode flag are all encoded into the GET URL
            // by the configuration.
            string uri = _configuration.GetDatastoreGetUrl(entityId, paths, includeSubnodes).AbsoluteUri;

            _httpClient.GetClient().DefaultRequestHeaders.Clear();
            foreach (var item in headers)
            {
                _httpClient.GetClient().DefaultRequestHeaders.Add(item.Key, item.Value);
            }

            return await GenerateDatastoreEventAsync(async () => await _httpClient.GetAsync(uri, ct), ct);
        }

        /// <summary>
        /// Method used to update the Datastore node.
        /// </summary>
        /// <param name="entityId">machine or user id for which the retrieve operation is to performed.</param>
        /// <param name="request">request to be sent to DS.</param>
        /// <param name="headers">custom header used for Datastore operations.</param>
        /// <returns>DatastoreEvent.</returns>
        public async Task<DatastoreEvent> PutNodesAsync(string entityId, string request, ConcurrentDictionary<string, string> headers, CancellationToken ct)
        {
            string uri = _configuration.GetDatastorePutUrl(entityId).AbsoluteUri;

            _httpClient.GetClient().DefaultRequestHeaders.Clear();
            foreach (var item in headers)
            {
                _httpClient.GetClient().DefaultRequestHeaders.Add(item.Key, item.Value);
            }

            var content = new StringContent(request);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            return await GenerateDatastoreEventAsync(async () => await _httpClient.PutAsync(uri, content, ct), ct);
        }

        /// <summary>
        /// Method used to retrieve Jwt token from machine registration.
        /// </summary>
        /// <param name="endpointId">given endpoint id.</param>
        /// <param name="headers">custom header used for Datastore operations.</param>
        /// <param name="ct">cancellation token.</param>
        /// <returns>Jwt access token and refresh token as DatastoreEvent.</returns>
        public async Task<DatastoreEvent> GetSersTokenAsync(string endpointId, ConcurrentDictionary<string, string> headers, CancellationToken ct)
        {
            string uri = _configuration.GetSersTokenUrl(endpointId).AbsoluteUri;

            _httpClient.GetClient().DefaultRequestHeaders.Clear();
            foreach (var item in headers)
            {
                _httpClient.GetClient().DefaultRequestHeaders.Add(item.Key, item.Value);
            }

            return await GenerateDatastoreEventAsync(async () => await _httpClient.GetAsync(uri, ct), ct);
        }

        #endregion Public Methods

        #region Private methods

        /// <summary>
        /// Generator for DataStoreEvent
        /// </summary>
        /// <param name="action"> Action that does a HTTP call</param>
        /// <param name="ct">cancellation token.</param>
        /// <returns> A DataStoreEvent object</returns>
        private async Task<DatastoreEvent> GenerateDatastoreEventAsync(Func<Task<HttpResponseMessage>> action, CancellationToken ct)
        {
            // Only HttpRequestException is caught; cancellation and other exceptions propagate to
            // the caller.
            try
            {
                var response = await action();

                var datastoreEvent = new DatastoreEvent
                {
                    Succeeded = response.IsSuccessStatusCode,
                    StatusCode = response.StatusCode
                };

                // Header and payload are filled only on success, so a failed status yields an
                // event with both left null.
                if (response.IsSuccessStatusCode)
                {
                    // Response headers become a JSON object of name to value; multiple values for
                    // one name are joined with ";", e.g. two values "a" and "b" give "a;b".
                    datastoreEvent.Header = Newtonsoft.Json.JsonConvert.SerializeObject(
                        response.Headers.ToDictionary(
                            a => a.Key, 
                            a => string.Join(";", a.Value)
                        )
                    );
                    // The body is read as text with the same cancellation token, so cancelling
                    // here also abandons an otherwise successful call.
                    datastoreEvent.OptionalPayload = await response.Content.ReadAsStringAsync(ct);
                }

                return datastoreEvent;
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "Failed in Datastore.GenerateResultAsync()!");
                // A transport failure leaves StatusCode at its default of zero, so callers must
                // check Succeeded rather than the code.
                return new DatastoreEvent { Succeeded = false };
            }
        }
        #endregion Private methods
    }
}
