/*
 * A license view exposing Psn, device fingerprint, licensed and expired flags, remaining days and
 * status, plus sign-out.
 */
using CLT.Defines;

namespace ATCore.Components.Licensing
{
    public interface ICLTLite
    {
        string Psn { get; }

        string DeviceFingerprint { get; }

        bool IsProductLicensed { get; }

        bool IsProductExpired { get; }

        int RemainingDays { get; }

        LicenseStatusType LicenseStatus { get; }

        void ProductSignOut();
    }
}
