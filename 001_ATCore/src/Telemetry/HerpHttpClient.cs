/*
 * Sends the JSON text of one telemetry event over HTTP. Each PostAsync takes a client from
 * IHttpClientFactory and posts the text as UTF-8 application/json to BaseUri. It maps the HTTP
 * status to a HerpResponse without an event id.
 */
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Telemetry
{
    /// <summary>
    /// Transport of the telemetry service: posts one JSON document to BaseUri.
    /// </summary>
    public interface IHerpHttpClient
    {
        /// <summary>
        /// Both properties are read while posting, not at construction. BaseUri and TenantId must
        /// therefore be set before a post, as ProductUpdateTelemetry does.
        /// </summary>
        string BaseUri { get; set; }
        string TenantId { get; set; }

        Task<IHerpResponse> PostAsync(string json);
    }

    public class HerpHttpClient : IHerpHttpClient
    {
        private readonly IHttpClientFactory _httpClientFactory;

        public HerpHttpClient(IHttpClientFactory httpClientFactory)
        {
            _httpClientFactory = httpClientFactory;
        }

        public string BaseUri { get; set; }
        public string TenantId { get; set; }

        public async Task<IHerpResponse> PostAsync(string json)
        {
            // A client is taken from the factory on every post rather than held in a field.
            var httpClient = _httpClientFactory.CreateClient();
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await httpClient.PostAsync(BaseUri, content).ConfigureAwait(false);
            // A status outside 200–299 yields Success false instead of an exception, while a
            // network failure throws out of PostAsync.
            return new HerpResponse((int)response.StatusCode, response.IsSuccessStatusCode);
        }
    }
}
