/*
 * Requests a refreshed license from the license service. RefreshLicenseAsync resolves its
 * collaborators from the service provider on each call and gathers stored license values, a bearer
 * token and the device fingerprint. It turns these into headers and a JSON body and hands both to
 * GetLicenseDataAsync, which posts them and extracts the "license" field from the reply. The only
 * state kept between calls is the settings value read in the constructor.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ATTray.Components;
using System.Collections.Concurrent;

namespace ATCore.Components.Licensing
{
    /// <summary>
    /// LicenseServiceClient
    /// </summary>
    public class LicenseServiceClient : ILicenseServiceRestClient
    {
        private readonly OLPSettings _olpSettings;
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// LicenseServiceClient constructor injection 
        /// </summary>
        /// <param name="serviceProvider"></param>
        /// <param name="options"></param>
        public LicenseServiceClient(IServiceProvider serviceProvider, IOptions<OLPSettings> options)
        {
            _serviceProvider = serviceProvider;
            _olpSettings = options.Value;
        }

        private string GetLicenseRefreshUrl(string path) => new UriBuilder(_olpSettings.LicenseServiceUrl) { Path = path }.Uri.AbsoluteUri;

        private async Task<string> GetLicenseDataAsync(string request, ConcurrentDictionary<string, string> headers, CancellationToken ct)
        {
            // The content type embeds the configured VendorUrl as "application/" + VendorUrl +
            // "+json"; the Accept header built by the caller follows the same pattern ending in
            // "+jws".
            StringContent content = new(request)
            {
                Headers = { 
                    ContentType = new MediaTypeHeaderValue("application/" + _olpSettings.VendorUrl + "+json")
                    }
            };

            using var client = _serviceProvider.GetRequiredService<HttpClient>();

            // Every entry becomes a default header of this client, and a name or value that the
            // header collection rejects makes Add throw before anything is sent.
            foreach (var header in headers)
                client.DefaultRequestHeaders.Add(header.Key, header.Value);

            var response = await client.PostAsync(
                requestUri: GetLicenseRefreshUrl("licenseservice/api/license_refreshes"),
                content: content,
                ct).ConfigureAwait(false);

            // EnsureSuccessStatusCode throws on a non-success status, so only a success body is
            // parsed; Convert.ToString gives an empty string when "license" is missing and the
            // plain text when it is a string token.
            string resultLicense = Convert.ToString((JObject.Parse(await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync(ct)))["license"]);
            return resultLicense;
        }

        public async Task<string> RefreshLicenseAsync(CancellationToken ct)
        {
            // Services are resolved per call rather than through the constructor.
            ILicenseDataStore licenseDataStore = _serviceProvider.GetRequiredService<ILicenseDataStore>();
            ProductInfoSettings productInfo = _serviceProvider.GetRequiredService<IOptions<ProductInfoSettings>>().Value;
            ICLTLite clt = _serviceProvider.GetRequiredService<ICLTLite>();
            ISersTokenProvider seresTokenProvider = _serviceProvider.GetRequiredService<ISersTokenProvider>();

            string callbackToken = licenseDataStore.GetLicenseData(LicenseDataKeyID.CallbackToken);
            string sersToken = await seresTokenProvider.GetSersTokenAsync(ct);
            string securityToken = string.Format("Bearer {0}", sersToken);
            string endPointId = licenseDataStore.GetLicenseData(LicenseDataKeyID.IssuedEndpointId);
            string endPointFp = clt.DeviceFingerprint;
            string licenseId = licenseDataStore.GetLicenseData(LicenseDataKeyID.LicenseID);
            string extRefId = licenseDataStore.GetLicenseData(LicenseDataKeyID.ExternalReferenceId);

            // The major version falls back to 0 when the stored value is missing or not an
            // integer, e.g. "12" gives 12, but "" or "12.1" gives 0.
            Int32.TryParse(licenseDataStore.GetLicenseData(LicenseDataKeyID.AppMajorVersionId), out int majorVersion);

            // The same GUID is sent as both the trace id and the request id.
            string uuid = Guid.NewGuid().ToString();
            var headers = new ConcurrentDictionary<string, string>();

            headers.TryAdd("Authorization", securityToken);
            headers.TryAdd("X-LANVELIO-Callback-Token", callbackToken);
            headers.TryAdd("X-LANVELIO-Tenant-ID", productInfo.TenantId);
            headers.TryAdd("X-LANVELIO-Trace-ID", uuid);
            headers.TryAdd("X-LANVELIO-Request-ID", uuid);
            headers.TryAdd("X-LANVELIO-Root", "");
            headers.TryAdd("Accept", "application/" + _olpSettings.VendorUrl + "+jws");

            // With default serializer settings, property names are written exactly as declared, so
            // their casing is mixed (extRefId next to InstallationId). The locale is the
            // two-letter code of the current thread culture, e.g. "de" for de-DE.
            var request = new
            {
                extRefId,
                licenseId,
                InstallationId = new { Reference = "", Value = "" },
                Endpoint = new { Credential = new { credentialType = endPointId, credentialValue = endPointFp } },
                Product = new
                {
                    Application = new
                    {
                        majorVersion,
                        locale = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName
                    },
                    XSKU = productInfo.XSKU,
                },
            };

            return await GetLicenseDataAsync(JsonConvert.SerializeObject(request), headers, ct);
        }
    }
}
