/*
 * Subscription contract: runs an asynchronous sync, registers or unregisters for SPOC updates, and
 * sets, binds or unbinds oxygen values. It also decides from a PSN, a license status and the
 * seconds since the last sync whether a sync should run.
 */
using ATTray.Components;
using CLT.Defines;
using System.Threading;
using System.Threading.Tasks;

namespace ATCore.Components.Licensing
{
    public interface ISubscriptionHelper
    {
        Task SubscriptionSyncAsync(CancellationToken ct);

        void RegisterForSPOCUpdates();

        void UnRegisterSPOCUpdates();

        bool SetOxygenValues();

        Task<bool> BindOxygenAsync(CancellationToken ct);

        bool UnbindOxygen();

        bool ShouldRunSubSync(string psn, LicenseStatusType licenseStatus, double secondsSinceLastSubSync);
    }
}
