/*
 * Posts mining data to the cloud-connect silent activation endpoint and returns the response's
 * "data" field as text. Settings and the HttpClient are resolved from the service provider on each
 * call, so each call reads the current CCTSettings and ProductInfoSettings values. Transport
 * failures, non-success status codes, malformed JSON and a missing "data" field all end in a
 * logged error and a null result. Cancellation is not caught and reaches the caller.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ATCore.Components.Licensing
{
    public class CCTRestClient : ICCTRestClient
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<CCTRestClient> _logger;

        private const string SILENT_API_PATH = "cloudconnect/silent/v2/activate";

        public CCTRestClient(IServiceProvider serviceProvider, ILogger<CCTRestClient> logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
        }
        public async Task<string> SilentActivationAsync(CCTMiningData requestContent, CancellationToken ct)
        {
            var cctSettings = _serviceProvider.GetRequiredService<IOptions<CCTSettings>>().Value;
            var productSettings = _serviceProvider.GetRequiredService<IOptions<ProductInfoSettings>>().Value;
            
            // Setting Path replaces any path CCTUrl carries, so a CCTUrl whose path is /base still
            // posts to /cloudconnect/silent/v2/activate on the same host and port.
            var uri = new UriBuilder(cctSettings.CCTUrl)
            {
                Path = SILENT_API_PATH
            }.Uri;
        
            using var httpClient = _serviceProvider.GetRequiredService<HttpClient>();

            try
            {
                httpClient.DefaultRequestHeaders.Add("X-Syvenor-User-Agent", cctSettings.UserAgent);
                httpClient.DefaultRequestHeaders.Add("X-LANVELIO-Tenant-ID", productSettings.TenantId);
            
                var stringContent = new StringContent(JsonConvert.SerializeObject(requestContent));
                stringContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
       
                var resp = await httpClient.PostAsync(uri.AbsoluteUri, stringContent, ct);
                _logger.LogInformation("CCT: {Uri} => {StatusCode}", uri, resp.StatusCode);
            
                // EnsureSuccessStatusCode throws HttpRequestException for a non-2xx reply, and
                // JObject.Parse throws a JsonException subtype for a body that is not a JSON
                // object; the filter below catches both.
                var cctResponse = JObject.Parse(await resp.EnsureSuccessStatusCode().Content.ReadAsStringAsync(ct));
                // GetValue returns null when "data" is absent, so ToString throws the
                // NullReferenceException that the filter also catches.
                return cctResponse.GetValue("data").ToString();
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException or NullReferenceException)
            {
                _logger.LogError(ex, "Failed in SilentActivationAsync(...)!");
                return null;
            }
        }
    }
}
