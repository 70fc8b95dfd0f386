/*
 * Gives callers one interface for GET, POST and PUT over a shared HttpClient. Each method hands
 * the URI, the body and the cancellation token straight to that client and returns its task
 * without awaiting it, so errors and timeouts surface when the caller awaits.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BELDENIA.Oxygen.Spoc
{
    public interface IOxygenHttpClient
    {
        HttpClient GetClient();

        Task<HttpResponseMessage> GetAsync(string uri, CancellationToken ct);
        Task<HttpResponseMessage> PostAsync(string uri, HttpContent content, CancellationToken ct);
        Task<HttpResponseMessage> PutAsync(string uri, HttpContent content, CancellationToken ct);
    }

    /// <summary>
    /// One HttpClient per instance, with the configured timeout. Headers the callers add to
    /// GetClient().DefaultRequestHeaders go out on every later request of this instance.
    /// </summary>
    public class OxygenHttpClient : IOxygenHttpClient
    {
        private readonly HttpClient _client;

        public OxygenHttpClient(IOxygenConfiguration configuration)
        {
            // No BaseAddress is set here, so relative URIs fail unless a caller sets one through
            // GetClient; otherwise callers must pass absolute URIs.
            _client = new HttpClient { Timeout = configuration.Timeout };
        }

        public HttpClient GetClient()
        {
            return _client;
        }

        public Task<HttpResponseMessage> GetAsync(string uri, CancellationToken ct)
        {
            return _client.GetAsync(uri, ct);
        }

        public Task<HttpResponseMessage> PostAsync(string uri, HttpContent content, CancellationToken ct)
        {
            return _client.PostAsync(uri, content, ct);
        }

        public Task<HttpResponseMessage> PutAsync(string uri, HttpContent content, CancellationToken ct)
        {
            return _client.PutAsync(uri, content, ct);
        }
    }
}
