/*
 * Runs a one-shot licensing flow once the host reports the application has started. Depending on
 * settings, it first logs in silently with the NSL one-time token, storing the identity through
 * ISSOService, and then silently activates through the CCT REST client. The CCT response's jobs
 * apply the license and bind Oxygen. Any failed step opens the "license" UI page; full success
 * opens the default page unless the machine is being re-onboarded from a legacy PSN. Every
 * collaborator is resolved from the service provider at the moment it is used, and each step
 * reports start and outcome to telemetry under "license_flow".
 */
using GarreDex.interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using CLT.Defines;
using Telemetry;
using ATTray.Components;

namespace ATCore.Components.Licensing
{
    public class SilentActivationService : IHostedService
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<SilentActivationService> _logger;

        public SilentActivationService(IServiceProvider serviceProvider, ILogger<SilentActivationService> logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        /// <summary>
        /// True only when the store holds a legacy PSN but no current PSN; for example PSN empty
        /// and LegacyPSN set gives true, while both set or both empty gives false. It is read from
        /// the store on every access.
        /// </summary>
        protected bool NeedReOnboard
        {
            get
            {
                var licenseDataStore = _serviceProvider.GetRequiredService<ILicenseDataStore>();

                // Force CCT to re-onboard the machine using new PSN.
                var psn = licenseDataStore.GetLicenseObject<string>(LicenseDataKeyID.PSN);
                var legacyPSN = licenseDataStore.GetLicenseObject<string>(LicenseDataKeyID.LegacyPSN);
                return string.IsNullOrEmpty(psn) && !string.IsNullOrEmpty(legacyPSN);
            }
        }

        /// <summary>
        /// Without an OTTOKEN this returns false at once and sends no telemetry. Otherwise it sends
        /// "start", then "success" only when the login returned text and SaveIdentity stored it,
        /// else "close".
        /// </summary>
        protected async Task<bool> PerformSilentLoginAsync(CancellationToken ct)
        {
            INSLWebAPI nslApi = _serviceProvider.GetRequiredService<INSLWebAPI>();
            var nsl = _serviceProvider.GetRequiredService<IOptions<NSLSettings>>().Value;
            bool loginSuccessful = false;
            if (!string.IsNullOrEmpty(nsl.OTTOKEN))
            {
                SendTelemetry("start", "Login");
                try
                {
                    // Exceptions thrown here or by SaveIdentity's JSON parse land in the catch
                    // below, so the method reports false instead of throwing.
                    string result = await nslApi.AutoLoginAsync(nsl.OTTOKEN, ct);
                    if (!string.IsNullOrEmpty(result))
                    {
                        var sso = _serviceProvider.GetRequiredService<ISSOService>();
                        loginSuccessful = sso.SaveIdentity(result);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Silent login failed!");
                }

                SendTelemetry(loginSuccessful ? "success" : "close", "Login");
            }

            return loginSuccessful;
        }

        /// <summary>
        /// Builds the CCT mining payload, posts it and treats the call as successful only when
        /// ProcessSilentJobs confirms both required jobs. Telemetry brackets the call with "start"
        /// and "success" or "close".
        /// </summary>
        protected async Task<bool> PerformSilentActivationAsync(CancellationToken ct)
        {
            var cltLite = _serviceProvider.GetRequiredService<ICLTLite>();
            var cctApi = _serviceProvider.GetRequiredService<ICCTRestClient>();
            var prodInfoSettings = _serviceProvider.GetRequiredService<IOptions<ProductInfoSettings>>().Value;
            var identifiers = _serviceProvider.GetRequiredService<IOptions<Identifiers>>().Value;
            var cctSettings = _serviceProvider.GetRequiredService<IOptions<CCTSettings>>().Value;
            var licenseDataStore = _serviceProvider.GetRequiredService<ILicenseDataStore>();

            bool activationSuccessful = false;
            SendTelemetry("start", "SilentActivation");
            // This object is built before the try block, so an exception while filling it, such as
            // from a Convert.ToInt32 call, leaves this method without the closing telemetry.
            var cctMiningData = new CCTMiningData
            {
                ApplicationMajorVersionId = Convert.ToInt32(prodInfoSettings.PMVID),
                ClientData = prodInfoSettings.ClientData,
                ConnectToken = cctSettings.CCTOKEN,
                EndPointId = identifiers.MID,
                Fingerprint = cltLite.DeviceFingerprint,
                LayoutMediaSKU = prodInfoSettings.SKUm,
                LayoutXlokSKU = Convert.ToInt32(prodInfoSettings.XSKU),
                LayoutProductLanguage = Thread.CurrentThread.CurrentCulture.ThreeLetterISOLanguageName,
                MachineName = Environment.MachineName,
                OSLanguage = Thread.CurrentThread.CurrentCulture.ThreeLetterISOLanguageName,
                OSLocale = RegionInfo.CurrentRegion.ThreeLetterISORegionName,
                PartnerUnitId = Convert.ToInt32(prodInfoSettings.PUID),
                ProductMajorVersionId = Convert.ToInt32(prodInfoSettings.PMVID),
                SchemaCategory = prodInfoSettings.SchCat,
                SchemaVersion = prodInfoSettings.SchVer,
                LicensePSN = licenseDataStore.GetLicenseObject<string>(LicenseDataKeyID.LegacyPSN),
            };

            try
            {
                string result = await cctApi.SilentActivationAsync(cctMiningData, ct);
                if (!string.IsNullOrEmpty(result))
                {
                    activationSuccessful = ProcessSilentJobs(result);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Silent activation failed!");
            }

            SendTelemetry(activationSuccessful ? "success" : "close", "SilentActivation");
            return activationSuccessful;
        }

        /// <summary>
        /// The payload object is round-tripped through JObject into a string dictionary for
        /// SendEvent; launcher is always empty, and reason defaults to empty.
        /// </summary>
        protected void SendTelemetry(string state, string action, string reason = "")
        {
            var payload = JObject.FromObject(new CloudConnectTelemetryPayload
            {
                action = action,
                launcher = "",
                state = state,
                reason = reason
            }).ToObject<Dictionary<string, string>>();
            var herpTelemetry = _serviceProvider.GetRequiredService<IHerpTelemetry>();
            herpTelemetry.SendEvent("license_flow", payload);
        }

        /// <summary>
        /// Requires the JSON text to be an array of job containers; an object or malformed text
        /// throws from JArray.Parse, which the caller counts as a failed activation.
        /// </summary>
        protected bool ProcessSilentJobs(string dataJson)
        {
            var activationHelper = _serviceProvider.GetRequiredService<IActivationHelper>();
            // The response must be a JSON array of jobs; anything else throws from JArray.Parse,
            // which the caller counts as a failed activation.
            List<CloudConnectJobContainer> serverJobs = JArray.Parse(dataJson).ToObject<List<CloudConnectJobContainer>>();

            bool isActivationOk = false;
            bool isOxygenBindOk = false;

            // Job names are matched exactly and unknown ones are skipped; if a job appears twice,
            // the last result wins.
            foreach (var job in serverJobs)
            {
                switch(job.Job)
                {
                    case "PROCESSLICENSE":
                        isActivationOk = activationHelper.ApplyJWTLicense(job.Data.ToString());
                        break;
                    case "OXYGENBIND": 
                        isOxygenBindOk = activationHelper.SaveAndBindOxygen(job.Data.ToString());
                        break;
                }
            }

            // Both PROCESSLICENSE and OXYGENBIND must be present and succeed; an empty array, or
            // one with only a license job, returns false.
            return isActivationOk && isOxygenBindOk;
        }

        /// <summary>
        /// Returns at once; the work runs later in the ApplicationStarted callback, so host startup
        /// does not wait on network calls.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            var hostAppLifetime = _serviceProvider.GetRequiredService<IHostApplicationLifetime>();
            _ = hostAppLifetime.ApplicationStarted.Register(async () =>
            {
                var nsl = _serviceProvider.GetRequiredService<IOptions<NSLSettings>>().Value;
                var cct = _serviceProvider.GetRequiredService<IOptions<CCTSettings>>().Value;
                var mainUIManager = _serviceProvider.GetRequiredService<IMainUIManager>();
                bool needReOnboard = NeedReOnboard;
                bool isOTTAvailable = !string.IsNullOrEmpty(nsl.OTTOKEN);
                // Re-onboarding forces activation even without a CCTOKEN; for example an empty
                // CCTOKEN with only a legacy PSN still runs activation.
                bool needSilentActivation = !string.IsNullOrEmpty(cct.CCTOKEN) || needReOnboard;
                if (isOTTAvailable || needSilentActivation)
                {
                    bool launchLoudCCT = false;
                    if (isOTTAvailable)
                    {
                        _logger.LogInformation("Performing silent login ...");
                        if (!await PerformSilentLoginAsync(cancellationToken))
                        {
                            launchLoudCCT = true;
                        }
                    }

                    // Activation still runs after a failed login; either failure alone is enough
                    // to show the license page.
                    if (needSilentActivation)
                    {
                        _logger.LogInformation("Performing silent activation ...");
                        if (!await PerformSilentActivationAsync(cancellationToken))
                        {
                            launchLoudCCT = true;
                        }
                    }

                    // Exactly one outcome follows: the license page on any failure, nothing when
                    // re-onboarding succeeded, else the default page (empty name).
                    if (launchLoudCCT)
                    {
                        _logger.LogInformation("Launching CCT page ...");
                        mainUIManager.Show("license");
                    }
                    else
                    {
                        // At this point, the license is valid, but:
                        // * When we're re-onboarding the machine using the new (non-legacy) PSN,
                        //   do not proceed to the default screen.
                        // * Otherwise, let's launch the default page.
                        if (needReOnboard)
                        {
                            _logger.LogInformation("Skipping launching the default page ...");
                        }
                        else
                        {
                            _logger.LogInformation("Launching the default page ...");
                            mainUIManager.Show("");
                        }
                    }
                }
            });

            return Task.CompletedTask;
        }

        /// <summary>
        /// Stopping needs no cleanup because the flow keeps no state of its own.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
