/*
 * Opens the Private Email dashboard in a browser that has the AntiTrack extension, and defers the
 * launch until after sign-in when no access token is available. OnboardAsync first marks
 * notifications as suppressed and picks a browser. It then either launches at once, or saves the
 * chosen browser under a local storage key and shows the license UI. LoginCompleteCallback
 * completes that handshake: it reads and removes the saved key, then launches the dashboard in the
 * stored browser. The two methods share state only through that local storage entry.
 */
using ATCore.Components.BrowserProtection;
using ATCore.Components.Licensing;
using GarreDex.interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ATCore.Components.PrivateEmail
{
#pragma warning disable CS8618 // Non-nullable field  is uninitialized.
    /// <summary>
    /// Serialized to JSON and stored between OnboardAsync and LoginCompleteCallback; Browser itself
    /// may be null.
    /// </summary>
    public class LaunchDashboardAfterLoginBlob
    {
        public BrowserID? Browser { get; set; }
    }
#pragma warning restore CS8618
    public class PrivateEmailOnboardHelper : IPrivateEmailOnboardHelper
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<PrivateEmailOnboardHelper> _logger;
        /// <summary>
        /// Local storage key for the pending launch; OnboardAsync writes it, and
        /// LoginCompleteCallback consumes and deletes it.
        /// </summary>
        private const string LAUNCH_DASHBOARD_AFTER_LOGIN_KEY = "PrivateEmail_LaunchDashboardAfterLogin";
        private readonly Uri _magicUriOfDashboard = new("https://private-email.example/dashboard");
        public PrivateEmailOnboardHelper(IServiceProvider serviceProvider, ILogger<PrivateEmailOnboardHelper> logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        /// <summary>
        /// A non-null browser from the caller is used as given, without checking for the extension.
        /// </summary>
        public async Task OnboardAsync(BrowserID? browser, CancellationToken ct)
        {
            var ssoService = _serviceProvider.GetRequiredService<ISSOService>();
            var ext = _serviceProvider.GetRequiredService<IExtensionStateReader>();
            var systemSettings = _serviceProvider.GetRequiredService<ISystemSettings>();
            var uriLauncher = _serviceProvider.GetRequiredService<IUriLauncher>();
            var localStorage = _serviceProvider.GetRequiredService<ILocalStorage>();
            var mainUIManager = _serviceProvider.GetRequiredService<IMainUIManager>();

            // Runs before any branch, so notifications are suppressed even when the launch falls
            // back to the default browser or waits for login.
            SuppressFutureNotifications();

            if (browser == null)
            {
                // Selection order: an unsupported default browser leaves browser null; a default
                // browser with the extension is used; otherwise the first protected browser found
                // in the scan below is used.
                var defaultBrowser = ElnoVan.BrowserState.GetDefaultBrowser(systemSettings);
                if (defaultBrowser == BrowserID.unsupported)
                {
                    _logger.LogWarning("Unsupported default browser is found. Launching Private Email dashboard in the default browser ...");
                }
                else if (ext.BrowserProtectedStateOf(defaultBrowser))
                {
                    browser = defaultBrowser;
                }
                else
                {
                    // Walks every enum value numerically from chrome to edge inclusive, so the
                    // order of those values in BrowserID decides which protected browser wins.
                    for (BrowserID b = BrowserID.chrome; b <= BrowserID.edge; ++b)
                    {
                        if (ext.BrowserProtectedStateOf(b))
                        {
                            browser = b;
                            break;
                        }
                    }
                }
            }

            // Null here means either an unsupported default browser or no protected browser at
            // all; the dashboard then opens with no browser argument.
            if (browser == null)
            {
                _logger.LogWarning("No AntiTrack extension is found. Launching Private Email dashboard in the default browser ...");
                uriLauncher.Launch(_magicUriOfDashboard);
            }
            else
            {
                // A null or empty token sends the flow to the else branch, so the launch is stored
                // instead of performed.
                var jwt = await ssoService.GetAccessToken(ct);
                if (!string.IsNullOrEmpty(jwt))
                {
                    _logger.LogInformation("launching Private Email dashboard in {browser} ...", browser);
                    uriLauncher.Launch(_magicUriOfDashboard, browser);
                }
                else
                {
                    var blob = new LaunchDashboardAfterLoginBlob
                    {
                        Browser = browser
                    };
                    localStorage.setValue(LAUNCH_DASHBOARD_AFTER_LOGIN_KEY, JsonConvert.SerializeObject(blob));
                    // Shows the "license" screen of the main UI; the stored blob waits there for
                    // LoginCompleteCallback.
                    mainUIManager.Show("license");
                }
            }
        }

        public void LoginCompleteCallback()
        {
            var localStorage = _serviceProvider.GetRequiredService<ILocalStorage>();
            var uriLauncher = _serviceProvider.GetRequiredService<IUriLauncher>();
            // The empty-string default means no launch is pending, and the method then does
            // nothing.
            var json = localStorage.tryGetValue<string>(LAUNCH_DASHBOARD_AFTER_LOGIN_KEY, "");
            // The key is deleted before parsing, so a blob that fails to deserialize is dropped
            // rather than retried on the next call.
            localStorage.deleteValue(LAUNCH_DASHBOARD_AFTER_LOGIN_KEY);
            if (!string.IsNullOrEmpty(json))
            {
                BrowserID? browser;
                try
                {
                    browser = JsonConvert.DeserializeObject<LaunchDashboardAfterLoginBlob>(json)!.Browser;
                }
                catch (JsonException ex)
                {
                    _logger.LogError(ex, "Failed in parseing LaunchDashboardAfterLoginBlob!");
                    return;
                }
                _logger.LogInformation("launching Private Email dashboard in {browser} ...", browser);
                uriLauncher.Launch(_magicUriOfDashboard, browser);
            }
        }

        /// <summary>
        /// States returns a freshly deserialized object, so the flag must be written back through
        /// the setter to persist; changing the copy alone would be lost.
        /// </summary>
        protected void SuppressFutureNotifications()
        {
            var stateAccessor = _serviceProvider.GetRequiredService<IPrivateEmailStatesAccessor>();
            var states = stateAccessor.States;
            states.notificationSuppressed = true;
            stateAccessor.States = states;
        }
    }
}
