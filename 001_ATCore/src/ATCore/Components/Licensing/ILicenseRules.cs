/*
 * Read-only license rules: type, status, days remaining and renewal count.
 */
using CLT.Defines;

namespace ATCore.Components.Licensing
{
    public interface ILicenseRules
    {
        LicenseType Type { get; }

        LicenseStatusType Status { get; }

        int DaysRemaining { get; }

        int RenewalCount { get; }
    }
}
