/*
 * Answers the page's product summary and sign-out requests. The summary combines the license
 * status mapped to a lowercase name, a cleanup date from local storage, and partner and SKU
 * identifiers from the license store. Those identifiers fall back to ProductInfo configuration
 * values when the store has none. Sign-out hands off to the license component and always reports
 * success.
 */
using ATCore.Components.Licensing;
using GarreDex.interfaces;
using ATTray.Components;
using CLT.Defines;
using Chromely.Core.Network;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace ATMain.Controllers
{
    [ControllerProperty(Name = "ProductStateController")]
    class ProductStateController : ChromelyController
    {
        private readonly IConfiguration _configuration;
        private readonly ILocalStorage _localStorage;
        private readonly ICLTLite _clt;
        private readonly ILicenseDataStore _licenseDataStore;
        private readonly ILogger<ProductStateController> _logger;

        public ProductStateController(ILocalStorage localStorage, ICLTLite clt, ILicenseDataStore licenseDataStore, ILogger<ProductStateController> logger, IConfiguration configuration)
        {
            _localStorage = localStorage;
            _clt = clt;
            _licenseDataStore = licenseDataStore;
            _configuration = configuration;
            _logger = logger;

            RegisterRequest("/productStateController/getProductSummary", GetProductSummary);
            RegisterRequest("/productStateController/signOut", SignOut);
        }

        private IChromelyResponse GetProductSummary(IChromelyRequest request)
        {

            _logger.LogInformation("Received GetProductSummary REQUEST: {RouteUrl}", request.RouteUrl);

            // retVal starts at 0 and stays 0 when no statsLastCleanupDate entry is stored.
            long retVal = 0;

            _localStorage.getValue("statsLastCleanupDate", ref retVal, 0);

            int pid = _licenseDataStore.GetLicenseObject<int>(LicenseDataKeyID.PartnerID);
            // A stored PartnerID of 0 counts as missing and is replaced by ProductInfo:PID, which
            // must then parse as an int, or Int32.Parse throws.
            if (pid == 0)
            {
                pid = Int32.Parse(_configuration["ProductInfo:PID"]);
            }

            // PartnerUnitID follows the same rule, with ProductInfo:PUID as the fallback.
            int puid = _licenseDataStore.GetLicenseObject<int>(LicenseDataKeyID.PartnerUnitID);
            if (puid == 0)
            {
                puid = Int32.Parse(_configuration["ProductInfo:PUID"]);
            }

            string skup = _licenseDataStore.GetLicenseData(LicenseDataKeyID.SKUP);
            // Null or empty SKU data falls back to ProductInfo:SKUp, which may itself be null.
            if (string.IsNullOrEmpty(skup))
            {
                skup = _configuration["ProductInfo:SKUp"];
            }

            // trackerSinceDate is retVal unchanged in every case, and 0 when no date is stored;
            // isPrivateEmailEnabled is true for any non-empty stored value, even text such as
            // "false".
            return new ChromelyResponse(request.Id)
            {
                Data = new Dictionary<string, object>() {
                    { "cctLaunchUrl", _configuration["Licensing:CCT:CCTUrl"]},
                    { "entitlementState", getEntitlementState() },
                    { "trackerSinceDate", retVal  == 0 ? 0 : retVal},
                    { "licensed", _clt.IsProductLicensed},
                    { "isPrivateEmailEnabled", !string.IsNullOrEmpty(_licenseDataStore.GetLicenseData(LicenseDataKeyID.PrivateEmailEnabled)) },
                    { "pid", pid },
                    { "puid", puid },
                    { "skup", skup }
                },
                Status = 200
            };
        }

        /// <summary>
        /// Maps each known license status to its camel-case name, for example ActivePaid to
        /// "activePaid"; any other value gives an empty string.
        /// </summary>
        string getEntitlementState()
        {
            string state;
            switch (_clt.LicenseStatus)
            {
                case LicenseStatusType.ActivePaid:
                    state = "activePaid";
                    break;

                case LicenseStatusType.ActiveTrial:
                    state = "activeTrial";
                    break;

                case LicenseStatusType.AutoRenew:
                    state = "autoRenew";
                    break;

                case LicenseStatusType.Cancelled:
                    state = "cancelled";
                    break;

                case LicenseStatusType.Expired:
                    state = "expired";
                    break;

                case LicenseStatusType.Grace:
                    state = "grace";
                    break;

                case LicenseStatusType.Unknown:
                    state = "unknown";
                    break;

                default:
                    state = string.Empty;
                    break;
            }

            return state;
        }

        /// <summary>
        /// Calls ProductSignOut and returns result true without looking at its outcome.
        /// </summary>
        private IChromelyResponse SignOut(IChromelyRequest request)
        {
            _logger.LogInformation("Received SignOut REQUEST: {RouteUrl}", request.RouteUrl);

            _clt.ProductSignOut();

            return new ChromelyResponse(request.Id)
            {
                Data = new Dictionary<string, object>()
                {
                    { "result", true }
                },
                Status = 200
            };
        }
    }
}
