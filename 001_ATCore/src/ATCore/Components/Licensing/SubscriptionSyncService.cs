/*
 * Resolves its settings, helper, licence store and CLT once, binds SPOC, then loops until the
 * stopping token is cancelled. Each pass derives the time since the last sync from the stored
 * epoch and leaves the decision to ShouldRunSubSync. A failed check is logged and the loop carries
 * on.
 */
using ATTray.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ATCore.Components.Licensing
{
    /// <summary>
    /// Hands Oxygen its values and starts SPOC polling for a machine that is already bound, then
    /// every Licensing:OLP:CheckInterval asks ShouldRunSubSync (PSN, licence status, seconds since
    /// the last sync) whether a subscription sync is due, and runs it.
    /// </summary>
    public class SubscriptionSyncService : BackgroundService
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<SubscriptionSyncService> _logger;

        public SubscriptionSyncService(IServiceProvider serviceProvider, ILogger<SubscriptionSyncService> logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            var olpSettings = _serviceProvider.GetRequiredService<IOptions<OLPSettings>>().Value;
            var subscriptionHelper = _serviceProvider.GetRequiredService<ISubscriptionHelper>();
            var licenseDataStore = _serviceProvider.GetRequiredService<ILicenseDataStore>();
            var clt = _serviceProvider.GetRequiredService<ICLTLite>();

            // Values go to Oxygen before SPOC registration; RegisterForSPOCUpdates itself skips
            // registering when no EndpointId is stored.
            subscriptionHelper.SetOxygenValues();
            subscriptionHelper.RegisterForSPOCUpdates();

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Example: now 1,000,000 and a stored epoch of 996,400 give 3,600 seconds.
                    var secondsSinceLastSubSync = DateTimeOffset.UtcNow.ToUnixTimeSeconds() -
                        licenseDataStore.GetLicenseObject<long>(LicenseDataKeyID.LastSubSyncEpoch);
                    if (subscriptionHelper.ShouldRunSubSync(clt.Psn, clt.LicenseStatus, secondsSinceLastSubSync))
                    {
                        // The sync records its time only on success or refusal, so after all tries
                        // fail the next pass sees the same elapsed time and tries again.
                        await subscriptionHelper.SubscriptionSyncAsync(stoppingToken);
                    }
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    _logger.LogError(ex, "Subscription sync check failed");
                }

                // The delay also follows a failed check; cancelling stoppingToken makes Task.Delay
                // throw, which ends the loop.
                await Task.Delay(olpSettings.CheckInterval, stoppingToken);
            }
        }
    }
}
