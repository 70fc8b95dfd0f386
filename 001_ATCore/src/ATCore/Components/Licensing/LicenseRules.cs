/*
 * Derives license type, status and remaining days from values in the license data store, reading
 * the store again on every property access. Status is decided in stages: the license service's
 * HTTP status code, then the enabled state, then end and grace-end times compared with
 * CurrentTime. CurrentTime never falls below the stored issued time, so a local clock set earlier
 * than issuance counts as the issued time.
 */
using System;
using System.Net;
using ATTray.Components;
using CLT.Defines;
using Microsoft.Extensions.Logging;

namespace ATCore.Components.Licensing
{
    public class LicenseRules : ILicenseRules
    {
        private readonly ILicenseDataStore _licenseDataStore;
        private readonly ILogger<LicenseRules> _logger;

        public LicenseRules(ILicenseDataStore licenseDataStore, ILogger<LicenseRules> logger)
        {
            _licenseDataStore = licenseDataStore;
            _logger = logger;
        }
        public LicenseType Type
        {
            get
            {
                var licenseTypeString = _licenseDataStore.GetLicenseData(LicenseDataKeyID.OLPLicenseType);
                // A null, empty or unrecognised type string fails to parse and maps to
                // LicenseType.Invalid after a warning.
                var success = Enum.TryParse(typeof(LicenseType), licenseTypeString, out var licenseType);

                if (success)
                    return (LicenseType) licenseType;
                
                _logger.LogWarning("Unsupported or no license type: {olpLicenseType}", licenseTypeString);
                return LicenseType.Invalid;
            }
        }
        public LicenseStatusType Status
        {
            get
            {
                var serviceStatus = _licenseDataStore.GetLicenseObject<HttpStatusCode>(LicenseDataKeyID.LicenseServiceStatusCode);

                // Any service reply other than OK decides the status alone: Forbidden means
                // Cancelled, and every other code means Unknown.
                if (serviceStatus != HttpStatusCode.OK)
                {
                    return serviceStatus switch
                    {
                        HttpStatusCode.Forbidden => LicenseStatusType.Cancelled,
                        _ => LicenseStatusType.Unknown
                    };
                }
                
                // Any state other than the three listed, including a missing one, yields Unknown.
                // ENABLED with a LeapSite type is ActivePaid without any date check, while other
                // ENABLED licenses fall through to the date rules.
                switch (_licenseDataStore.GetLicenseData(LicenseDataKeyID.EnabledState))
                {
                    case "DISABLED":
                        return LicenseStatusType.Disabled;
                    case "PARTNER_CANCELLED":
                        return LicenseStatusType.Cancelled;
                    default:
                        return LicenseStatusType.Unknown;
                    case "ENABLED":
                        if (Type == LicenseType.LeapSite)
                            return LicenseStatusType.ActivePaid;
                        break;
                }

                var currentTime = CurrentTime;
                var endTime = EndTime;
                var endTimeWithGrace = EndTimeWithGrace;
                var autoRenew = _licenseDataStore.GetLicenseObject<bool>(LicenseDataKeyID.AutoRenew);
                var isTrial = _licenseDataStore.GetLicenseObject<bool>(LicenseDataKeyID.IsTrial);
                var durationType = _licenseDataStore.GetLicenseObject<string>(LicenseDataKeyID.DurationType);

                // Within the paid period, trial takes precedence over auto-renew, which takes
                // precedence over plain paid.
                if (endTime > currentTime)
                {
                    if (isTrial)
                        return LicenseStatusType.ActiveTrial;
                    if (autoRenew)
                        return LicenseStatusType.AutoRenew;
                    return LicenseStatusType.ActivePaid;
                }
                // Example: with EndTime two days behind CurrentTime and EndTimeWithGrace five days
                // ahead, the status is Grace.
                if (endTimeWithGrace > currentTime)
                    return LicenseStatusType.Grace;
                // Both times at DateTime.MinValue mean no end date was stored. Then only a trial,
                // auto-renew or PERPETUAL duration counts as active.
                if (endTime == DateTime.MinValue &&
                    endTimeWithGrace == DateTime.MinValue)
                {
                    if (isTrial)
                        return LicenseStatusType.ActiveTrial;
                    if (autoRenew)
                        return LicenseStatusType.AutoRenew;
                    if (durationType == "PERPETUAL")
                        return LicenseStatusType.ActivePaid;
                    return LicenseStatusType.Unknown;
                }
                
                // Reaching here means at least one end time is set and neither lies ahead of
                // CurrentTime.
                return LicenseStatusType.Expired;
            }
        }

        protected DateTime EndTime => _licenseDataStore.GetLicenseObject<DateTime>(LicenseDataKeyID.EndTime);

        protected DateTime EndTimeWithGrace => _licenseDataStore.GetLicenseObject<DateTime>(LicenseDataKeyID.EndTimeWithGrace);

        /// <summary>
        /// TimeSpan.Days truncates, so 4 days 20 hours left returns 4. The grace end is used once
        /// the end time has passed, 0 means the stored dates have passed, and -1 means none are
        /// stored.
        /// </summary>
        public int DaysRemaining
        {
            get
            {
                var currentTime = CurrentTime;
                var endTime = EndTime;
                if (endTime > currentTime)
                    return (endTime - currentTime).Days;

                var endTimeWithGrace = EndTimeWithGrace;
                if (endTimeWithGrace > currentTime)
                    return (endTimeWithGrace - currentTime).Days;

                if (endTime != DateTime.MinValue ||
                    endTimeWithGrace != DateTime.MinValue)
                    return 0;

                return -1;
            }
        }

        public int RenewalCount => 0;

        public DateTime CurrentTime
        {
            get
            {
                var issuedTime = _licenseDataStore.GetLicenseObject<DateTime>(LicenseDataKeyID.IssuedTime);
                var localTime = DateTime.UtcNow;

                return (localTime > issuedTime) ? localTime : issuedTime;
            }
        }
    }
}
