/*
 * Handles toast clicks delivered through the shell's notification activation COM callback. The
 * argument string is matched against known patterns, and the matching UI page, update install,
 * browser store link or onboarding is triggered through services resolved from the container. A
 * ui_cta telemetry event describing the click is sent afterwards.
 */
using System;
using GarreDex.interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Vanara.PInvoke;
using Microsoft.Extensions.DependencyInjection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Ms = Vanara.PInvoke.Shell32;
using System.Collections.Generic;
using System.Threading;
using System.Globalization;

namespace ATTray.Win.Notifications
{
    [ComVisible(true)]
    public class NotificationActivatorCallback : Ms.INotificationActivationCallback
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<NotificationActivatorCallback> _logger;
        private const int NatSsdCat = 351;
        private const string SiteDirectorBaseNatUrl = "https://sitedirector.selsarex.example/932743328?product=nat";

        public NotificationActivatorCallback(IServiceProvider serviceProvider
            , ILogger<NotificationActivatorCallback> logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        /// <summary>
        /// Services are resolved on every call; data is only written to the log and count is not
        /// read.
        /// </summary>
        public Vanara.PInvoke.HRESULT Activate(string appUserModelId, string invokedArgs, Ms.NOTIFICATION_USER_INPUT_DATA[] data, int count)
        {
            _logger.LogInformation(@"In NotificationActivatorCallback::Activate(), invokedArgs=""{invokedArgs}"" data=""{data}""", invokedArgs, data);

            var mui = _serviceProvider.GetRequiredService<IMainUIManager>();
            var upd = _serviceProvider.GetRequiredService<IProductUpdateService>();
            var uri = _serviceProvider.GetRequiredService<IUriLauncher>();
            var peo = _serviceProvider.GetRequiredService<IPrivateEmailOnboardHelper>();
            var telemetry = _serviceProvider.GetRequiredService<IHerpTelemetry>();
            string ctaName;
            string ctaData;

            // Both patterns are anchored, so "sub_expiring_30" matches but "sub_expiring_30x"
            // falls to the generic branch.
            var regexSubExpiring = Regex.Match(invokedArgs, @"^sub_expiring_(\d+)$");
            var regexExtEnable = Regex.Match(invokedArgs, @"^ext_enable_(\w+)$");

            if (regexSubExpiring.Success)
            {
                // No switch case matches the rewritten value, so the renew page is shown only
                // here; "sub_expiring_30" yields cta_data {"action": "click", "days_remaining":
                // 30}.
                invokedArgs = "sub_expiring";
                ctaName = "notification_sub_expiring";
                ctaData = $"{{\"action\": \"click\", \"days_remaining\": {regexSubExpiring.Groups[1].Value}}}";
                mui.Show("license/renew");
            }
            else if (regexExtEnable.Success)
            {
                ctaName = "notification_ext_enable";
                ctaData = "{\"action\": \"click\"}";
            }
            else
            {
                // For example "update" becomes cta_name "notification_update", even for arguments
                // no case handles.
                ctaName = "notification_" + invokedArgs;
                ctaData = "{\"action\": \"click\"}";
            }
            switch (invokedArgs)
            {
                case "update":
                    upd.Install();
                    break;
                case "reportcard":
                    mui.Show("home");
                    break;
                case "sub_expired_grace":
                    mui.Show("license/renew");
                    break;
                case "ext_primary":
                    mui.Show("onboard");
                    break;
                // Guarded cases match by substring and are tried in order, so an argument
                // containing both ext_install and ext_enable opens onboarding.
                case string args when !string.IsNullOrWhiteSpace(args) && args.Contains("ext_install"):
                    mui.Show("onboard");
                    break;
                case string args when !string.IsNullOrWhiteSpace(args) && args.Contains("ext_enable"):
                    // The guard only checked containment, so "x_ext_enable_y" reaches this case
                    // and does nothing.
                    var enableMatch = Regex.Match(invokedArgs, @"^ext_enable_(\w+)$");
                    if (enableMatch.Success)
                    {
                        var browser = enableMatch.Groups[1].Value;
                        var browserStoreUrl = BuildATBrowserStoreUrl(browser);
                        // Enum.Parse throws if the captured name is not a BrowserID member, and
                        // the exception leaves Activate.
                        uri.Launch(new Uri(browserStoreUrl), Enum.Parse<BrowserID>(browser));
                    }
                    break;
                case "keep_pe":
                    // Blocks the callback thread until onboarding finishes.
                    peo.OnboardAsync(null, CancellationToken.None).Wait();
                    break;
            }

            var ctaMetaInfo = new Dictionary<string, string> {
                { "cta_name", ctaName },
                { "cta_data", ctaData }
            };
            // Sent for handled and unhandled arguments alike, but skipped when an earlier step
            // throws.
            telemetry.SendEvent("ui_cta", ctaMetaInfo);

            return HRESULT.S_OK;
        }

        protected string BuildATBrowserStoreUrl(string browserName)
        {
            // An unset SiteDirector:Env becomes an empty value; English culture with a US region
            // gives displang=iso:eng and displocale=iso:USA.
            var _config = _serviceProvider.GetRequiredService<IConfiguration>();
            string siteDirectorEnv = _config["SiteDirector:Env"];
            string languageTag = Thread.CurrentThread.CurrentCulture.ThreeLetterISOLanguageName;
            string countryCode = RegionInfo.CurrentRegion.ThreeLetterISORegionName;
            return $"{SiteDirectorBaseNatUrl}&ssdcat={NatSsdCat}&env={siteDirectorEnv}&displang=iso:{languageTag}&displocale=iso:{countryCode}&browser={browserName}";
        }

    }
}
