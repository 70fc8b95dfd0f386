/*
 * OLP license service settings, bound from Licensing:OLP with unknown keys rejected: service URLs,
 * a subscription-sync retry limit and timing values.
 */
using System;

namespace ATCore.Components.Licensing
{
    public class OLPSettings
    {
        public string LicenseServiceUrl { get; set; }
        public string VendorUrl { get; set; }
        public int SubSyncMaxRetry { get; set; }
        public TimeSpan CheckInterval { get; set; }
        public double ActiveSubSyncSeconds { get; set; }
        public double ExpiredSubSyncSeconds { get; set; }
    }
}
