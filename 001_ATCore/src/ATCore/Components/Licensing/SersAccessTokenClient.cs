/*
 * Exchanges a refresh token for new SERS tokens. RefreshSersAccessTokenAsync posts a URL-encoded
 * refresh-token grant to the "/oidc1/tokens" path of the configured Domain. It returns the whole
 * JSON response as text, or an empty string when the HTTP call fails or the body cannot be parsed.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System;
using System.Collections.Specialized;
using System.Web;
using Newtonsoft.Json.Linq;

namespace ATCore.Components.Licensing
{
    /// <summary>
    /// To call to refresh SERS access token
    /// </summary>
    public class SersAccessTokenClient : ISersAccessTokenClient
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly RegistrationSettings _regSettings;
        private readonly ILogger _logger;

        // Sers user agents for header and body.
        private const string HeaderSersUserAgent = "sers_local";
        /// <summary>
        /// The two constants differ: the header value goes into the HTTP User-Agent header, while
        /// the body value is sent as a form field named "User-Agent".
        /// </summary>
        private const string BodySersUserAgent = "rs_local";

        public SersAccessTokenClient(IServiceProvider serviceProvider, IOptions<RegistrationSettings> options, ILogger<SersAccessTokenClient> logger)
        {
            _serviceProvider = serviceProvider;
            _regSettings = options.Value;
            _logger = logger;
        }

        public async Task<string> RefreshSersAccessTokenAsync(string refreshToken, CancellationToken ct)
        {
            NameValueCollection query = HttpUtility.ParseQueryString(string.Empty);
            query.Add("grant_type", "refresh_token");
            // The refresh token is sent in a field named "token", not "refresh_token".
            query.Add("token", refreshToken);
            query.Add("redirect_uri", _regSettings.RedirectUri);
            query.Add("User-Agent", BodySersUserAgent);

            string url = new UriBuilder(_regSettings.Domain) { Path = "/oidc1/tokens" }.Uri.AbsoluteUri;

            using var client = _serviceProvider.GetRequiredService<HttpClient>();
            StringContent content = new(query.ToString(), Encoding.UTF8, "application/x-www-form-urlencoded");
            client.DefaultRequestHeaders.Add("Accept", "application/json");
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", HeaderSersUserAgent);
            try
            {
                var response = await client.PostAsync(requestUri: url, content: content, ct);
                // JObject.Parse throws a JsonException for a reply that is not a JSON object, and
                // ToString re-serializes it indented, so the caller gets the full token response
                // rather than one field.
                return JObject.Parse(await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync(ct)).ToString();
            }
            catch (Exception e) when (e is HttpRequestException || e is JsonException)
            {
                // After logging, control falls through to return an empty string; cancellation and
                // other exception types are not caught here.
                _logger.LogError(e, "Failed to Refresh Sers Access Token(...)!");
            }

            return string.Empty;
        }
    }
}
