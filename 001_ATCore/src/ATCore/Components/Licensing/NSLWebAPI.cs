/*
 * Gets identity data from an OpenID Connect token endpoint and checks JWT expiry. AutoLoginAsync
 * (a token exchange for a one-time login code) and RefreshIdentity (a refresh-token grant) each
 * build a URL-encoded form and pass it to GetIdentityFromOIDCAsync. That method posts the form,
 * reads an account GUID claim from the access token's payload, and wraps it with the returned
 * tokens in an identity JSON string, returning null on failure. GetTokenExpirationDate and
 * HasTokenExpired read the exp claim locally, with no network call.
 */
using ATTray.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Specialized;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace ATCore.Components.Licensing
{
    /// <summary>
    /// To call the NSL REST API via a HttpClient
    /// </summary>
    public class NSLWebAPI : INSLWebAPI
    {
        private readonly IServiceProvider _serviceProvider;

        private readonly ILogger<NSLWebAPI> _logger;
        
        /// <summary>
        /// WebAPI constructor injection
        /// </summary>
        /// <param name="serviceProvider"></param>
        /// <param name="logger"></param>
        public NSLWebAPI(IServiceProvider serviceProvider, ILogger<NSLWebAPI> logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        // Token scope, which is used when requesting and refreshing tokens.
        private const string NSL_TOKEN_SCOPE = "openid email profile open_web_session";

        /// <summary>
        /// Posts to the "sso/oidc1/tokens" path of the configured Url; the body is the form's
        /// key=value pairs, URL-encoded and joined with "&amp;".
        /// </summary>
        protected async Task<string> GetIdentityFromOIDCAsync(NameValueCollection query, CancellationToken ct)
        {
            NSLSettings nslSettings = _serviceProvider.GetRequiredService<IOptions<NSLSettings>>().Value;

            using var client = _serviceProvider.GetRequiredService<HttpClient>();
            string url = new UriBuilder(nslSettings.Url) { Path = "sso/oidc1/tokens" }.Uri.AbsoluteUri;
            StringContent content = new(query.ToString(), Encoding.UTF8, "application/x-www-form-urlencoded");
            client.DefaultRequestHeaders.Add("Accept", "application/json");
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", nslSettings.UserAgent);

            try
            {
                var response = await client.PostAsync(requestUri: url, content: content, ct);

                JObject result = JObject.Parse(await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync(ct));

                // The access token is read as a JWT whose second dot-separated segment is the
                // base64url payload. A token without a dot throws IndexOutOfRangeException, and a
                // missing token or claim throws NullReferenceException; both are caught below.
                string accountGUID = JObject.Parse(
                    Base64UrlEncoder.Decode(
                        result.GetValue("access_token").ToString().Split('.')[1]
                    )
                ).GetValue("SelsarexGUID").ToString();

                // The name, user, provider, requester and llt fields are sent empty; only
                // accountguid and the oidctokens sub-object carry values from the response.
                JObject identity = new JObject();

                identity.Add("firstname", "");
                identity.Add("lastname", "");
                identity.Add("accountguid", accountGUID);
                identity.Add("username", "");
                identity.Add("identityproviderid", "");
                identity.Add("requesterid", "");
                identity.Add("oidctokens", new JObject(
                    result.Property("access_token"),
                    result.Property("refresh_token"),
                    result.Property("id_token"),
                    result.Property("expires_in")
                ));

                identity.Add("llt", "");
                return identity.ToString();
            }
            catch (Exception e) when (
                e is HttpRequestException 
                || e is JsonException 
                || e is NullReferenceException 
                || e is IndexOutOfRangeException)
            {
                // Only the listed exception types are turned into a logged null result; other
                // exceptions, such as cancellation, reach the caller.
                _logger.LogError(e, "Failed in GetIdentityFromOIDCAsync(...)!");
                return null;
            }
        }

        public async Task<string> AutoLoginAsync(string otToken, CancellationToken ct)
        {
            NSLSettings nslSettings = _serviceProvider.GetRequiredService<IOptions<NSLSettings>>().Value;

            // ParseQueryString(string.Empty) returns an empty collection whose ToString produces
            // the URL-encoded form body.
            NameValueCollection query = HttpUtility.ParseQueryString(string.Empty);
            query.Add("grant_type", "urn:ietf:params:oauth:grant-type:token-exchange");
            query.Add("client_id", nslSettings.ClientId);
            query.Add("scope", NSL_TOKEN_SCOPE);
            query.Add("subject_token", otToken);
            query.Add("subject_token_type", "urn:ietf:params:oauth:token-type:auto_login_code");

            return await GetIdentityFromOIDCAsync(query, ct);
        }

        public DateTime GetTokenExpirationDate(string jwtToken)
        {
            // Simply - decode Payload part of the Token (delimited with ".")
            try
            {
                // exp is read as seconds since the Unix epoch, e.g. an exp of 86400 gives
                // UnixEpoch plus 24 hours.
                dynamic tokenData = JsonConvert.DeserializeObject(Base64UrlEncoder.Decode(jwtToken.Split(".")[1]));
                return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(tokenData.exp.Value);
            }
            catch(SystemException )
            {
                _logger.LogError("invalid jwtToken");
                // Returning the epoch makes a null or unparseable token look long expired, so
                // HasTokenExpired reports true for it.
                return DateTime.UnixEpoch;
            }
        }

        /// <summary>
        /// Example: an expiry at 10:00:30 UTC is compared as 09:59:30, so at 09:59:45 the token
        /// already counts as expired.
        /// </summary>
        public bool HasTokenExpired(string jwtToken)
        {
            // Trim one minutes before expiration . The purpose is to avoid the last minute error.
            return GetTokenExpirationDate(jwtToken).AddMinutes(-1) < DateTime.UtcNow;
        }

        /// <summary>
        /// Sends the caller's refresh token and redirect URL with the shared scope; the result has
        /// the same shape and the same null-on-failure rule as AutoLoginAsync.
        /// </summary>
        public async Task<string> RefreshIdentity(string refreshToken, string redirectUrl, CancellationToken ct)
        {
            NameValueCollection query = HttpUtility.ParseQueryString(string.Empty);
            query.Add("grant_type", "refresh_token");
            query.Add("refresh_token", refreshToken);
            query.Add("redirect_uri", redirectUrl);
            query.Add("scope", NSL_TOKEN_SCOPE);

            return await GetIdentityFromOIDCAsync(query, ct);
        }
    }
}
