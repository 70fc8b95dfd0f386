/*
 * Serves the embedded CCT web page through Chromely routes under /cctBridgeController. The page
 * uses them to read mining parameters, hand back completed jobs, toggle its popup window, open
 * links and switch the current action. The current action lives in the shared configuration's
 * CustomSettings under "cctAction": setAction replaces it, GetElements reads it with "Onboard" as
 * fallback, and every telemetry call reads it with an empty fallback, so an earlier setAction
 * changes what later calls return and report. ProcessJobs sends one license_flow event once a
 * license or identity job has run, and closeMe ends the flow by relaunching or by navigating the
 * page.
 */
using Chromely.Core.Network;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Chromely.Core.Configuration;
using ATCore.Components.Licensing;
using ATMain.Utils;
using GarreDex.interfaces;
using CLT.Defines;

namespace ATMain.Controllers
{
    /// <summary>
    /// The controller is registered under the name LocalBridgeController, while all of its routes
    /// carry the /cctBridgeController prefix.
    /// </summary>
    [ControllerProperty(Name = "LocalBridgeController")]
    class CloudConnectBridgeController : ChromelyController
    {
        /// <summary>
        /// Its CustomSettings dictionary holds the cctAction value that setAction writes and the
        /// other handlers read; it also supplies the JavaScript executor used by closeMe and the
        /// platform used by launchUri.
        /// </summary>
        private readonly IChromelyConfiguration _config;
        private readonly IActivationHelper _activationHelper;
        private readonly ISSOService _sso;
        private readonly IHerpTelemetry _telemetry;
        private readonly ILogger<CloudConnectBridgeController> _logger;
        private readonly IConfiguration _configuration;
        private readonly IEmbeddedPopupManager _popupManager;
        private readonly IAppUtils _appUtils;
        private readonly IPrivateEmailOnboardHelper _privateEmailOnboardHelper;
        private readonly ISingleInstanceGuiApp _singleInstanceGuiApp;
        /// <summary>
        /// Read only by closeMe, whose license status check picks between relaunching and
        /// navigating.
        /// </summary>
        private readonly ICLTLite _clt;

        /// <summary>
        /// Resolves every collaborator with GetRequiredService, so construction throws if any of
        /// them is not registered, then binds each route path to its handler.
        /// </summary>
        public CloudConnectBridgeController(IServiceProvider serviceProvider, ILogger<CloudConnectBridgeController> logger)
        {
            _config = serviceProvider.GetRequiredService<IChromelyConfiguration>();
            _activationHelper = serviceProvider.GetRequiredService<IActivationHelper>();
            _sso = serviceProvider.GetRequiredService<ISSOService>();
            _telemetry = serviceProvider.GetRequiredService<IHerpTelemetry>();
            _logger = logger;
            _configuration = serviceProvider.GetRequiredService<IConfiguration>();
            _popupManager = serviceProvider.GetRequiredService<IEmbeddedPopupManager>();
            _appUtils = serviceProvider.GetRequiredService<IAppUtils>();
            _privateEmailOnboardHelper = serviceProvider.GetRequiredService<IPrivateEmailOnboardHelper>();
            _singleInstanceGuiApp = serviceProvider.GetRequiredService<ISingleInstanceGuiApp>();
            _clt = serviceProvider.GetRequiredService<ICLTLite>();

            RegisterRequest("/cctBridgeController/getElements", GetElements);
            RegisterRequest("/cctBridgeController/processJobs", ProcessJobs);
            RegisterRequest("/cctBridgeController/closeMe", closeMe);
            RegisterRequest("/cctBridgeController/showMe", showMe);
            RegisterRequest("/cctBridgeController/hideMe", hideMe);
            RegisterRequest("/cctBridgeController/showProgress", showProgress);
            RegisterRequest("/cctBridgeController/dismissProgress", dismissProgress);
            RegisterRequest("/cctBridgeController/launchUri", launchUri);
            RegisterRequest("/cctBridgeController/setAction", setAction);
        }

        private IChromelyResponse GetElements(IChromelyRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            _logger.LogInformation($"Received GetElements REQUEST: " + request.RouteUrl);
            if (request.PostData == null)
            {
                throw new Exception("Post data is null or invalid.");
            }
            // The activation helper returns JSON text of a flat string-to-string object, which
            // becomes the response dictionary; Dictionary.Add then throws ArgumentException if
            // that object already has an Action key.
            Dictionary<string, string> CCTMiningParams = JsonConvert.DeserializeObject<Dictionary<string, string>>(_activationHelper.GetCCTMiningParams());
            // Adding Action parameter
            CCTMiningParams.Add("Action", _config.CustomSettings.GetValueOrDefault("cctAction", "Onboard"));
            return new ChromelyResponse(request.Id)
            {
                Data = CCTMiningParams
            };
        }

        /// <summary>
        /// Runs the posted jobs in list order and returns one result per job in the same order,
        /// holding the job name and its success flag; a job name matching no case still gets a
        /// result entry with status false.
        /// </summary>
        private IChromelyResponse ProcessJobs(IChromelyRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            _logger.LogInformation($"Received ProcessJobs REQUEST: " + request.RouteUrl);
            if (request.PostData == null)
            {
                throw new Exception("Post data is null or invalid.");
            }
            List<CloudConnectJobContainer> jobs = JsonConvert.DeserializeObject<List<CloudConnectJobContainer>>(request.PostData.ToString());
            List<CloudConnectJobResult> jobResponse = new List<CloudConnectJobResult>();
            // Both flags start true, so a batch without one kind of job does not count that kind
            // as failed; only a job that ran and returned false clears its flag. Example:
            // [IDENTITY ok] reports success, while [PROCESSLICENSE failed, IDENTITY ok] reports
            // close.
            bool isLicensed = true, isIdentitySaved = true;
            // Only PROCESSLICENSE and IDENTITY set this, so a batch holding only OXYGENBIND or
            // unmatched jobs sends no telemetry at all.
            bool flowCompleted = false;
            foreach (CloudConnectJobContainer job in jobs)
            {
                bool status = false;
                switch (job.Job)
                {
                    case "PROCESSLICENSE":
                        status = _activationHelper.ApplyJWTLicense(job.Data.ToString());
                        // Each license job overwrites the flag, so with two license jobs only the
                        // last outcome counts.
                        isLicensed = status;
                        flowCompleted = true;
                        break;
                    case "IDENTITY":
                        status = _sso.SaveIdentity(job.Data.ToString());
                        isIdentitySaved = status;
                        flowCompleted = true;
                        // The onboarding callback runs after every IDENTITY job, whether or not
                        // the identity was saved.
                        _privateEmailOnboardHelper.LoginCompleteCallback();
                        break;
                    case "OXYGENBIND":
                        // Binding leaves flowCompleted and both flags untouched, so its outcome
                        // shows only in its own result entry.
                        status = _activationHelper.SaveAndBindOxygen(job.Data.ToString());
                        break;
                    default:
                        break;
                }
                // jobResponse is null in every result; the page gets only each job's name and
                // status.
                CloudConnectJobResult result = new CloudConnectJobResult
                {
                    jobName = job.Job,
                    jobStatus = status,
                    jobResponse = null
                };
                jobResponse.Add(result);
            }

            // Send User Identity saved/Licensing Status telemetry
            if (flowCompleted)
            {
                if (isLicensed && isIdentitySaved)
                {
                    SendCCTTelemetry(_config.CustomSettings.GetValueOrDefault("cctAction", ""), "success", "", "");
                }
                else
                {
                    // The failure event carries an empty launcher and the fixed reason "CCT Jobs
                    // failed".
                    SendCCTTelemetry(_config.CustomSettings.GetValueOrDefault("cctAction", ""), "close", "", "CCT Jobs failed");
                }
            }
            return new ChromelyResponse(request.Id)
            {
                Data = jobResponse
            };
        }

        /// <summary>
        /// Logs the close reason, sends a close event when the raw JSON has a postData value, then
        /// either relaunches the app or navigates the page.
        /// </summary>
        private IChromelyResponse closeMe(IChromelyRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            _logger.LogInformation($"Received closeMe REQUEST: " + request.RouteUrl);
            if (request.PostData is not null)
            {
                _logger.LogInformation($"Close me request reason: {request.PostData}");
            }
            if (request.RawJson != null)
            {
                // Parse the raw JSON object using JObject.Parse
                var jsonObject = Newtonsoft.Json.Linq.JObject.Parse(request.RawJson);

                // SelectToken returns null when postData is absent, and then no close telemetry is
                // sent.
                string postData = (string)jsonObject.SelectToken("postData");
                if (postData != null)
                {
                    // Report close action telemetry
                    SendCCTTelemetry(_config.CustomSettings.GetValueOrDefault("cctAction", ""), "close", null, postData);
                }
            }

            // Only the Unknown license status leads to a relaunch; every other status, including
            // Expired, keeps the process running and navigates with an empty target.
            if (_clt.LicenseStatus == LicenseStatusType.Unknown)
            {
                _singleInstanceGuiApp.Relaunch();
            }
            else
            {
                _appUtils.NavigateTo(_config.JavaScriptExecutor, "");

            }
            // The response carries only the request id.
            return new ChromelyResponse(request.Id)
            {
            };
        }

        private IChromelyResponse showMe(IChromelyRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            _logger.LogInformation($"Received showMe REQUEST: " + request.RouteUrl);
            // The result of ShowPopupWindow is discarded, so the page gets the same response
            // whether or not the window was found.
            ShowPopupWindow(true);
            return new ChromelyResponse(request.Id);
        }

        private IChromelyResponse hideMe(IChromelyRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            _logger.LogInformation($"Received hideMe REQUEST: " + request.RouteUrl);
            ShowPopupWindow(false);
            return new ChromelyResponse(request.Id);
        }

        /// <summary>
        /// Hides the popup window while progress is shown, and dismissProgress shows it again; the
        /// post data must be present, but its content is not read.
        /// </summary>
        private IChromelyResponse showProgress(IChromelyRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            _logger.LogInformation($"Received showProgress REQUEST: " + request.RouteUrl);
            if (request.PostData == null)
            {
                throw new Exception("Post data is null or invalid.");
            }
            ShowPopupWindow(false);
            return new ChromelyResponse(request.Id);
        }

        /// <summary>
        /// Reverses showProgress by showing the popup window again.
        /// </summary>
        private IChromelyResponse dismissProgress(IChromelyRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            _logger.LogInformation($"Received dismissProgress REQUEST: " + request.RouteUrl);
            ShowPopupWindow(true);
            return new ChromelyResponse(request.Id);
        }

        /// <summary>
        /// Opens the posted URL in the external browser after checking it; a blank URL, or one that
        /// fails the check, returns an empty response and opens nothing.
        /// </summary>
        private IChromelyResponse launchUri(IChromelyRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            _logger.LogInformation($"Received launchUri REQUEST: " + request.RouteUrl);
            if (request.PostData == null)
            {
                throw new Exception("Post data is null or invalid.");
            }
            string url = request.PostData.ToString();
            _logger.LogInformation($"Launching URL: " + url);
            if (!string.IsNullOrWhiteSpace(url))
            {
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
                    (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                {
                    _logger.LogWarning("launchUri ignored: only http and https URLs can be opened.");
                    return new ChromelyResponse(request.Id);
                }
                // The prefix test runs on the raw posted text, not on the parsed URI, and needs
                // the Licensing:CCT:PurchaseUrl setting to be present, since StartsWith does not
                // accept null.
                if (url.StartsWith(_configuration["Licensing:CCT:PurchaseUrl"]))
                {
                    // Purchase flow started, send CCT telemetry
                    SendCCTTelemetry(_config.CustomSettings.GetValueOrDefault("cctAction", ""), "close", "", "Purchase flow launched");
                }
                // AbsoluteUri is the normalized form of the parsed URL, which may differ in
                // escaping from the posted text.
                LaunchBrowser.Open(_config.Platform, uri.AbsoluteUri, _logger);
            }
            return new ChromelyResponse(request.Id);
        }

        /// <summary>
        /// Replaces the shared cctAction setting with the action field of the posted JSON; later
        /// GetElements, ProcessJobs, closeMe and launchUri calls read this value.
        /// </summary>
        private IChromelyResponse setAction(IChromelyRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            _logger.LogInformation($"Received setAction REQUEST: " + request.RouteUrl);
            if (request.PostData == null)
            {
                throw new Exception("Post data is null or invalid.");
            }
            CloudConnectAction action = JsonConvert.DeserializeObject<CloudConnectAction>(request.PostData.ToString());
            // The old entry is removed first because Add throws on a key that already exists.
            if (_config.CustomSettings.ContainsKey("cctAction"))
            {
                _config.CustomSettings.Remove("cctAction");
            }
            _config.CustomSettings.Add("cctAction", action.action);
            return new ChromelyResponse(request.Id);
        }

        /*
         * Helper Functions
         */

        private bool ShowPopupWindow(bool show)
        {
            // Looks the window up by the fixed name cct-embedded-window and returns false,
            // touching no window, when it is not found.
            if (_popupManager.getWindowHandle("cct-embedded-window", out var windowHandle) == true)
            {
                var mode = show == true ? Chromely.Interop.User32.SW.SW_SHOW : Chromely.Interop.User32.SW.SW_HIDE;
                // Win32 ShowWindow returns whether the window was visible before the call, not
                // whether the call succeeded, so true here means the window was visible before the
                // change.
                return Chromely.Interop.User32.ShowWindow(windowHandle, mode) == Chromely.Interop.BOOL.TRUE;
            }
            return false;
        }

        /// <summary>
        /// Builds a payload from the four values, turns it into a string dictionary and sends it as
        /// a license_flow event; returns the first item of the sender's result, or false after an
        /// exception.
        /// </summary>
        private bool SendCCTTelemetry(string cctAction, string state, string launcher, string reason)
        {
            try
            {
                CloudConnectTelemetryPayload payload = new CloudConnectTelemetryPayload
                {
                    action = cctAction,
                    launcher = launcher,
                    state = state,
                    reason = reason
                };
                // The serialize-then-deserialize round trip turns the payload's fields into string
                // key/value pairs; a null launcher, as closeMe passes, becomes a null value.
                string payloadJson = JsonConvert.SerializeObject(payload);
                var ret = _telemetry.SendEvent("license_flow", JsonConvert.DeserializeObject<Dictionary<string, string>>(payloadJson));
                return ret.Item1;
            }
            catch (Exception te)
            {
                // Any exception is logged and swallowed, so the calling handler still returns its
                // normal response.
                _logger.LogError(te, "Exception while sending CloudConnect Telemetry.");
            }
            return false;
        }
    }
}
