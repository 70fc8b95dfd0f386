/*
 * Turns responses from the CCT service into stored licensing state, and builds the client
 * description that is sent to that service. ApplyJWTLicense validates the JWT found under
 * "License" and decodes its payload into the license data store, then notifies listeners and sends
 * telemetry. SaveAndBindOxygen stores the whole response as the Oxygen object and posts a bind
 * notification. GetCCTMiningParams reads the same data store and the product settings to produce a
 * JSON string. Every dependency except the logger and configuration is resolved from the service
 * provider on each call, not held in fields.
 */
using GarreDex.interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.Net;
using System.Threading;

namespace ATCore.Components.Licensing
{
    public class ActivationHelper : IActivationHelper
    {
        /// <summary>
        /// Every method uses this to resolve its collaborators at call time.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<ActivationHelper> _logger;
        /// <summary>
        /// Supplies the notification names posted after a license or Oxygen change, read from keys
        /// in the Notifications:Licensing section.
        /// </summary>
        private readonly IConfiguration _configuration;
        public ActivationHelper(IServiceProvider serviceProvider, IConfiguration configuration, ILogger<ActivationHelper> logger)
        {
            _serviceProvider = serviceProvider;
            _configuration = configuration;
            _logger = logger;
        }

        /// <summary>
        /// Returns true only when the token validates and its payload is stored. Exceptions from
        /// parsing the response or reading the License property are not caught here, so they reach
        /// the caller.
        /// </summary>
        public virtual bool ApplyJWTLicense(string cctResponse)
        {
            var jWTValidator = _serviceProvider.GetRequiredService<JWTUtils.IJWTValidator>();
            var licenseDataStore = _serviceProvider.GetRequiredService<ATTray.Components.ILicenseDataStore>();
            var notificationService = _serviceProvider.GetRequiredService<IATNotifications>();
            var herpTelemetry = _serviceProvider.GetRequiredService<IHerpTelemetry>();

            var cctResponseObject = JObject.Parse(cctResponse);
            var jwtLicense = cctResponseObject["License"].ToString();
            if (!jWTValidator.ValidateToken(jwtLicense))
            {
                _logger.LogError("Invalid JWT license");
                return false;
            }
            // A JWT is three dot-separated Base64Url segments: header.payload.signature. Index 1
            // is the claims payload, which is decoded to JSON text and parsed. The token passed
            // validation just above, so it is expected to have that shape.
            var tokenPayloadObj = JObject.Parse(Base64UrlEncoder.Decode(jwtLicense.Split('.')[1]));
            // The status argument is fixed to OK on this path, and a false return from the store
            // aborts before any notification.
            if (!licenseDataStore.SetLEAPLicense(tokenPayloadObj, HttpStatusCode.OK))
            {
                _logger.LogError("Error in saving JWT license to datastore");
                return false;
            }
            // Notification and telemetry come only after a successful store, so listeners are
            // never told of a change that was not saved.
            notificationService.Post(_configuration["Notifications:Licensing:StatusChanged"], true);
            herpTelemetry.SendEvent("license_facts", new()
            {
                ["op_name"] = "STATE_CHANGE"
            });
            return true;
        }

        /// <summary>
        /// The whole response object is stored as it is, with no token validation; only a failed
        /// store returns false.
        /// </summary>
        public virtual bool SaveAndBindOxygen(string cctResponse)
        {
            var licenseDataStore = _serviceProvider.GetRequiredService<ATTray.Components.ILicenseDataStore>();
            var notificationService = _serviceProvider.GetRequiredService<IATNotifications>();

            var oxygenCredentialsObj = JObject.Parse(cctResponse);

            if (!licenseDataStore.SetOxygen(oxygenCredentialsObj))
            {
                _logger.LogError("Error in saving Oxygen object to datastore");
                return false;
            }
            notificationService.Post(_configuration["Notifications:Licensing:BindOxygen"], true);
            return true;
        }

        /// <summary>
        /// Returns the serialized JSON, or "{}" when reading the device fingerprint throws, so a
        /// fingerprint failure still yields a JSON object rather than an exception.
        /// </summary>
        public string GetCCTMiningParams()
        {
            var clt = _serviceProvider.GetRequiredService<ICLTLite>();
            var licenseDataStore = _serviceProvider.GetRequiredService<ATTray.Components.ILicenseDataStore>();
            var licenseRules = _serviceProvider.GetRequiredService<ILicenseRules>();
            var nslSettings = _serviceProvider.GetRequiredService<IOptions<NSLSettings>>().Value;
            var productInfoSettings = _serviceProvider.GetRequiredService<IOptions<ProductInfoSettings>>().Value;
            var identifiersSettings = _serviceProvider.GetRequiredService<IOptions<Identifiers>>().Value;

            string deviceFingerprint;
            try
            {
                deviceFingerprint = clt.DeviceFingerprint;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed in clt.DeviceFingerprint!");
                return "{}";
            }

            // A stored value of zero is treated as unset and replaced by the configured product
            // default; the partner unit ID below follows the same rule. For example, a stored 0
            // with PID 12 sends 12.
            int iPartnerId = licenseDataStore.GetLicenseObject<int>(ATTray.Components.LicenseDataKeyID.PartnerID);
            if (iPartnerId == 0)
                iPartnerId = productInfoSettings.PID;
            int iPartnerUnitId = licenseDataStore.GetLicenseObject<int>(ATTray.Components.LicenseDataKeyID.PartnerUnitID);
            if (iPartnerUnitId == 0)
                iPartnerUnitId = productInfoSettings.PUID;

            // A null or empty stored SKU falls back to the configured SKUp.
            string sSKUp = licenseDataStore.GetLicenseData(ATTray.Components.LicenseDataKeyID.SKUP);
            if (string.IsNullOrEmpty(sSKUp))
            {
                sSKUp = productInfoSettings.SKUp;
            }

            // The anonymous object's property names become the JSON keys. Under an en-US culture
            // and region, LanguageKey is "en", OSLanguage is "eng" and OSLocale is "USA". The
            // first two come from the thread culture, while OSLocale comes from the current
            // region. PMVID fills both version fields, LicenseProductKey is always null, and
            // LicenseType is the enum's numeric value.
            var json = JsonConvert.SerializeObject(new
            {
                ApplicationMajorVersionId = productInfoSettings.PMVID,
                LanguageKey = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName,
                LayoutMediaSKU = productInfoSettings.SKUm,
                LayoutXlokSKU = productInfoSettings.XSKU,
                Fingerprint = deviceFingerprint,
                LicenseMachineGUID = identifiersSettings.MID,
                ProductMajorVersionId = productInfoSettings.PMVID,
                SchemaCategory = productInfoSettings.SchCat,
                SchemaVersion = productInfoSettings.SchVer,
                ClientCustomData = productInfoSettings.ClientData,

                MachineName = Environment.MachineName,
                OSLanguage = Thread.CurrentThread.CurrentCulture.ThreeLetterISOLanguageName,
                OSLocale = RegionInfo.CurrentRegion.ThreeLetterISORegionName,

                PartnerId = iPartnerId,
                PartnerUnitId = iPartnerUnitId,
                EndPointId = nslSettings.RedirectUri,

                LicensePSN = licenseDataStore.GetLicenseData(ATTray.Components.LicenseDataKeyID.PSN),
                LicenseProductSKU = sSKUp,
                LicenseProductKey = default(string),
                LicenseType = (int)licenseRules.Type
            });

            return json;
        }
    }
}
