using ATCore.Components.SPOC;
using ATTray.Components;
using CLT.Defines;
using GarreDex.interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ATCore.Components.Licensing
{
    /// <summary>
    /// Refreshes the licence from the licence service, binds this machine to Oxygen and listens on
    /// SPOC for subscription changes. How often a sync runs is decided by ShouldRunSubSync (see
    /// SubscriptionSyncService); a SPOC push syncs at once.
    /// </summary>
    public class SubscriptionHelper : ISubscriptionHelper
    {
        /// <summary>
        /// The SPOC channel of the bound machine (the entity is its Oxygen EndpointId) that carries
        /// subscription changes.
        /// </summary>
        private const int SPOCSubscriptionChannel = 1;

        private readonly IServiceProvider _serviceProvider;
        private readonly IConfiguration _configuration;
        private readonly ILogger<SubscriptionHelper> _logger;
        private readonly SemaphoreSlim _syncLock = new(1, 1);

        public SubscriptionHelper(IServiceProvider serviceProvider, IConfiguration configuration, ILogger<SubscriptionHelper> logger)
        {
            _serviceProvider = serviceProvider;
            _configuration = configuration;
            _logger = logger;
        }

        /// <summary>
        /// One try plus up to SubSyncMaxRetry retries. A refreshed licence is applied like an
        /// activated one (same JWT validation and store); a 4xx answer is a refusal, whose status
        /// code is stored for the licence rules. Either ends the sync and records its time; when all
        /// tries fail the time is left as it was, so the next check tries again.
        /// </summary>
        public async Task SubscriptionSyncAsync(CancellationToken ct)
        {
            var olpSettings = _serviceProvider.GetRequiredService<IOptions<OLPSettings>>().Value;
            var licenseServiceClient = _serviceProvider.GetRequiredService<ILicenseServiceRestClient>();
            var activationHelper = _serviceProvider.GetRequiredService<IActivationHelper>();
            var licenseDataStore = _serviceProvider.GetRequiredService<ILicenseDataStore>();

            await _syncLock.WaitAsync(ct);
            try
            {
                for (int attempt = 0; attempt <= olpSettings.SubSyncMaxRetry; ++attempt)
                {
                    string license;
                    try
                    {
                        license = await licenseServiceClient.RefreshLicenseAsync(ct);
                    }
                    catch (HttpRequestException ex) when ((int?)ex.StatusCode >= 400 && (int?)ex.StatusCode < 500)
                    {
                        _logger.LogWarning("Licence refresh refused: {StatusCode}", ex.StatusCode);
                        licenseDataStore.SetLEAPLicense(null, ex.StatusCode.Value);
                        licenseDataStore.SetLastSubSyncEpochSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                        _serviceProvider.GetRequiredService<IATNotifications>().Post(_configuration["Notifications:Licensing:StatusChanged"], true);
                        return;
                    }
                    catch (Exception ex) when (!ct.IsCancellationRequested)
                    {
                        _logger.LogWarning(ex, "Licence refresh failed (try {attempt})", attempt + 1);
                        continue;
                    }

                    if (!string.IsNullOrEmpty(license) &&
                        activationHelper.ApplyJWTLicense(new JObject { ["License"] = license }.ToString()))
                    {
                        licenseDataStore.SetLastSubSyncEpochSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                        return;
                    }
                    _logger.LogWarning("Refreshed licence not applied (try {attempt})", attempt + 1);
                }
                _logger.LogError("Subscription sync failed");
            }
            finally
            {
                _syncLock.Release();
            }
        }

        public void RegisterForSPOCUpdates()
        {
            var endpointId = _serviceProvider.GetRequiredService<ILicenseDataStore>().GetLicenseData(LicenseDataKeyID.EndpointId);
            if (string.IsNullOrEmpty(endpointId))
            {
                _logger.LogInformation("Not bound to Oxygen, no SPOC registration");
                return;
            }

            var spoc = _serviceProvider.GetRequiredService<ISPOCService>();
            spoc.Register(endpointId, SPOCSubscriptionChannel, (entity, channel, payload) =>
            {
                _logger.LogInformation("Subscription change pushed for {entity}/{channel}", entity, channel);
                _ = SubscriptionSyncAsync(CancellationToken.None);
            });
            spoc.Run();
        }

        public void UnRegisterSPOCUpdates()
        {
            var spoc = _serviceProvider.GetRequiredService<ISPOCService>();
            spoc.Unregister(_serviceProvider.GetRequiredService<ILicenseDataStore>().GetLicenseData(LicenseDataKeyID.EndpointId), SPOCSubscriptionChannel);
            spoc.Stop();
        }

        /// <summary>
        /// Hands Oxygen the machine id, the UI language, the account GUID and the connect token from
        /// the activation; true when the machine id and connect token that a bind needs are there.
        /// </summary>
        public bool SetOxygenValues()
        {
            var oxygen = _serviceProvider.GetRequiredService<IOxygen>();
            var licenseDataStore = _serviceProvider.GetRequiredService<ILicenseDataStore>();
            var mid = _serviceProvider.GetRequiredService<IOptions<Identifiers>>().Value.MID;
            var connectToken = licenseDataStore.GetLicenseData(LicenseDataKeyID.ConnectToken);

            oxygen.SetMID(mid);
            oxygen.SetLCID(CultureInfo.CurrentUICulture.LCID.ToString());
            oxygen.SetNAGUID(licenseDataStore.GetLicenseData(LicenseDataKeyID.AccountGUID));
            oxygen.SetCCTToken(connectToken);

            return !string.IsNullOrEmpty(mid) && !string.IsNullOrEmpty(connectToken);
        }

        /// <summary>
        /// The bind response (EndpointId, MachineKey, SERS tokens) is stored by Oxygen.
        /// </summary>
        public async Task<bool> BindOxygenAsync(CancellationToken ct)
        {
            if (!SetOxygenValues())
            {
                _logger.LogError("No machine id or connect token to bind Oxygen with");
                return false;
            }

            return await _serviceProvider.GetRequiredService<IOxygen>().BindApplicationAsync(ct);
        }

        public bool UnbindOxygen()
        {
            var keysDeleted = _serviceProvider.GetRequiredService<IOxygen>().DeleteOxygenKeys();
            var credentialsDeleted = _serviceProvider.GetRequiredService<ILicenseDataStore>().DeleteOxygen();
            return keysDeleted && credentialsDeleted;
        }

        /// <summary>
        /// Never without a PSN. An active licence (trial, auto-renewing, paid) syncs every
        /// ActiveSubSyncSeconds; any other status (grace, expired, disabled, cancelled, unknown)
        /// every ExpiredSubSyncSeconds.
        /// </summary>
        public bool ShouldRunSubSync(string psn, LicenseStatusType licenseStatus, double secondsSinceLastSubSync)
        {
            if (string.IsNullOrEmpty(psn))
                return false;

            var olpSettings = _serviceProvider.GetRequiredService<IOptions<OLPSettings>>().Value;
            switch (licenseStatus)
            {
                case LicenseStatusType.ActiveTrial:
                case LicenseStatusType.AutoRenew:
                case LicenseStatusType.ActivePaid:
                    return secondsSinceLastSubSync >= olpSettings.ActiveSubSyncSeconds;
                default:
                    return secondsSinceLastSubSync >= olpSettings.ExpiredSubSyncSeconds;
            }
        }
    }
}
