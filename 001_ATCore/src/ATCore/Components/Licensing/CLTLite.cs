/*
 * Answers licensing questions by combining the license data store, the license rules and a cached
 * device fingerprint. Status, expiry and remaining days are recomputed from ILicenseRules on every
 * read, so they follow the store's current contents. The fingerprint is computed once, from BIOS
 * data or a fallback generator, and kept in global storage. ProductSignOut clears the stored
 * identity and license, then announces the change.
 */
using System;
using System.Collections.Generic;
using CLT.Defines;
using GarreDex.interfaces;
using ATTray.Exceptions;
using ATTray.Utils;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ATTray.Components;

namespace ATCore.Components.Licensing
{
    public class CLTLite : ICLTLite
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly IConfiguration _configuration;
        private readonly ILogger<CLTLite> _logger;
        private readonly IFingerprintGenerator _fingerprintGenerator;
        private readonly ILicenseRules _licenseRules;
        private readonly ILicenseDataStore _licenseDataStore;
        private readonly IGlobalStorage _globalStorage;

        private const string FINGERPRINT_CACHE_KEY_NAME = "Fingerprint";

        public CLTLite(IServiceProvider serviceProvider, IConfiguration configuration, ILogger<CLTLite> logger)
        {
            _serviceProvider = serviceProvider;
            _configuration = configuration;
            _logger = logger;

            // GetService returns null for unregistered services, and IFingerprintGenerator is
            // registered only when licensing is added without noActivation, so construction
            // succeeds either way and only DeviceFingerprint needs the generator.
            _licenseDataStore = serviceProvider.GetService<ILicenseDataStore>();
            _globalStorage = serviceProvider.GetService<IGlobalStorage>();
            _fingerprintGenerator = serviceProvider.GetService<IFingerprintGenerator>();
            _licenseRules = serviceProvider.GetRequiredService<ILicenseRules>();
        }

        public string Psn => _licenseDataStore.GetLicenseData(LicenseDataKeyID.PSN);

        public string DeviceFingerprint {
            get {
                // An empty or missing cached value counts as not yet computed, so a fingerprint is
                // generated and stored under "Fingerprint" on the first read.
                var val = _globalStorage.tryGetValue<string>(FINGERPRINT_CACHE_KEY_NAME, "");
                if (string.IsNullOrEmpty(val))
                {
                    val = GetDeviceFingerprintWindows();
                    _globalStorage.setValue(FINGERPRINT_CACHE_KEY_NAME, val);
                }

                return val;
            }
        }

        private string GetDeviceFingerprintWindows()
        {
            // The BIOS value is used only when the call reports success and yields non-empty text.
            // Otherwise the fallback is tried, and if it is also empty the method throws instead
            // of letting an empty value be cached.
            if (!_fingerprintGenerator.GetBIOSFingerprintWindows(out var fp) || string.IsNullOrEmpty(fp))
            {
                fp = _fingerprintGenerator.GetFallbackFingerprintWindows();

                if (string.IsNullOrEmpty(fp))
                {
                    throw new DeviceFingerprintException("BIOS and fallback fingerprint generation failed.");
                }
            }

            return fp;
        }
        public bool IsProductLicensed => (Psn != "") && (LicenseStatus != LicenseStatusType.Unknown); 
        /// <summary>
        /// Grace counts as expired here, while RemainingDays still counts down the grace period.
        /// </summary>
        public bool IsProductExpired => (LicenseStatus == LicenseStatusType.Expired || LicenseStatus == LicenseStatusType.Grace);
        public int RemainingDays => _licenseRules.DaysRemaining;

        public LicenseStatusType LicenseStatus => _licenseRules.Status;

        public void ProductSignOut()
        {
            var licenseData = _serviceProvider.GetRequiredService<ILicenseDataStore>();
            var notifications = _serviceProvider.GetRequiredService<IATNotifications>();
            var telemetry = _serviceProvider.GetRequiredService<IHerpTelemetry>();

            // Both deletions run before the two notifications and the telemetry event are sent.
            licenseData.DeleteIdentity();
            licenseData.DeleteLEAPLicense();

            notifications.Post(_configuration["Notifications:Licensing:UnbindOxygen"], true);
            notifications.Post(_configuration["Notifications:Licensing:StatusChanged"], true);
            telemetry.SendEvent("license_facts", new Dictionary<string, string> { { "op_name", "STATE_CHANGE" } });
        }
    }
}
