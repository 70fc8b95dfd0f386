/*
 * Storage contract for license, identity and oxygen data. Single values are read by key, as text
 * or as a typed object. Whole JSON objects are stored per area, and each area can be deleted, with
 * a bool reporting success.
 */
using Newtonsoft.Json.Linq;
using System.Net;

namespace ATTray.Components
{
    /// <summary>
    /// Keys for individual license data values. With no explicit numbers, members are numbered from
    /// zero in declaration order, so inserting a member shifts every later value.
    /// </summary>
    public enum LicenseDataKeyID
    {
        LicenseServiceStatusCode,
        LastSubSyncEpoch,
        FirstName,
        LastName,
        AccountGUID,
        UserName,
        IdentityProviderID,
        RequesterID,
        AccessToken,
        RefreshToken,
        IDToken,
        RefreshTokenExpirationDuration,
        LLT,
        ConnectToken,
        EndpointId,
        MachineKey,
        SersCookie,
        SersRefreshToken,
        LegacyPSN,
        PSN,
        LicenseID,
        OLPLicenseType,
        SKUP,
        ProductDisplayName,
        EndTime,
        EndTimeWithGrace,
        EnabledState,
        IsTrial,
        DurationType,
        AutoRenew,
        IssuedEndpointId,
        AppMajorVersionId,
        ExternalReferenceId,
        CallbackToken,
        PartnerID,
        PartnerUnitID,
        IssuedTime,
        PrivateEmailEnabled
    }

    public interface ILicenseDataStore
    {
        string GetLicenseData(LicenseDataKeyID licenseDataKey);

        /// <summary>
        /// Typed read of the same keyed value that GetLicenseData returns as text.
        /// </summary>
        T GetLicenseObject<T>(LicenseDataKeyID licenseDataKey);

        /// <summary>
        /// The license JSON is stored together with the HTTP status code of the response that
        /// carried it.
        /// </summary>
        bool SetLEAPLicense(JObject license, HttpStatusCode statusCode);

        bool SetIdentity(JObject identity);

        bool SetOxygen(JObject oxygen);

        bool SetOxygenBindResponse(JObject oxygenBindResponse);

        /// <summary>
        /// Takes Unix epoch seconds as a long.
        /// </summary>
        bool SetLastSubSyncEpochSeconds(long epochSeconds);

        bool DeleteLEAPLicense();

        bool DeleteIdentity();

        bool DeleteOxygen();

        bool DeleteOxygenBindResponse();

        bool DeleteFingerprint();
    }
}
