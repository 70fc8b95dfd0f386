using ATCore.Components.Licensing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.IO;
using System;
using System.Linq;
using Chromely.Interop;
using ATMain.Utils;
using Xilium.CefGlue;

namespace ATMain
{
    public class ResourceRequestHandler : CefResourceRequestHandler
    {
        private readonly ILogger<ResourceRequestHandler> _logger;
        private readonly IConfiguration _configuration;
        private readonly IEmbeddedPopupManager _popupManager;
        private readonly ISSOService _sso;
        public ResourceRequestHandler(ILogger<ResourceRequestHandler> logger,
            IConfiguration configuration,
            IEmbeddedPopupManager popupManager,
            ISSOService sso)
        {
            _logger = logger;
            _configuration = configuration;
            _popupManager = popupManager;
            _sso = sso;
        }

        /// <summary>
        /// Called on the IO thread before a resource request is loaded. To allow the resource to load normally return RV_CONTINUE. To redirect the
        ///resource to a new url populate the 'redirectUrl' value and return RV_CONTINUE. To redirect the resource load using a CefResourceHandler
        ///return RV_CONTINUE and call CefRequest::SetResourceHandler(). To specify extra headers for the resource call
        ///CefRequest::SetHeaderMap(). In this case, callback does not need to be called.
        ///</summary>
        ///
        ///<param name="browser">The browser.</param>
        ///<param name="frame">The frame.</param>
        ///<param name="request">The request.</param>
        ///<param name="callback">The callback.</param>
        protected override CefReturnValue OnBeforeResourceLoad(CefBrowser browser, CefFrame frame, CefRequest request,
            CefRequestCallback callback)
        {
            // new Uri throws on a relative or malformed URL, before any of the branches below are
            // checked.
            Uri uri = new Uri(request.Url);

            if (request.Url.Contains("closeme.com"))
            {
                // A request for this URL acts as a close signal from the page: the browser is
                // force-closed and the load is cancelled.
                browser.GetHost().CloseBrowser(true);
                return CefReturnValue.Cancel;
            }
            else if (uri.Scheme == "res" || request.Url.StartsWith(_configuration["Sentry:Domain"]))
            {
                // Local res resources and Sentry traffic skip the header injection and script
                // checks.
                return base.OnBeforeResourceLoad(browser, frame, request, callback);
            }
            else if (request.Url.StartsWith($"https://{_configuration["Licensing:CCT:Domain"]}/cloudconnect"))
            {
                var headers = request.GetHeaderMap();
                headers.Set("X-Syvenor-User-Agent", _configuration["Licensing:CCT:UserAgent"]);
                // Blocks the IO thread until the token is available; the Authorization header is
                // omitted when the token is empty.
                var bearerToken = _sso.GetAccessToken(CancellationToken.None).Result;
                _logger.LogInformation("Injecting token bearer header");
                if (!string.IsNullOrEmpty(bearerToken))
                {
                    headers.Set("Authorization", "Bearer " + bearerToken);
                }
                headers.Set("X-LANVELIO-TENANT-ID", _configuration["ProductInfo:TenantId"]);
                // The header map has to be set back on the request for the changes to take effect.
                request.SetHeaderMap(headers);

                if (_popupManager.getWindowHandle("cct-embedded-window", out var handle))
                {
                    // Any cloud-connect request hides the CCT embedded popup if one is open.
                    User32.ShowWindow(handle, User32.SW.SW_HIDE);
                }
            }
            else if (frame.IsMain && request.ResourceType == CefResourceType.Script && IsNslRequest(frame.Url, request.Url))
            {
                _logger.LogInformation($"OnBeforeResourceLoad: Load NSL bridge for URL: {request.Url}");

                // Returns null when the file can't be read, and ExecuteJavaScript then receives
                // null.
                var nslScript = LoadNslBridgeFile();

                // Load the file directly into the browser
                frame.ExecuteJavaScript(nslScript, null, 0);
            }

            return base.OnBeforeResourceLoad(browser, frame, request, callback);
        }

        /// <summary>
        /// Check if a particular request URL originates from an NSL login flow.
        /// For the initial request to the login domain we check the passed frameUrl to be sure the
        /// requesting urls comes from the login domain since NSL embeds an iframe to 
        /// load the form.
        /// </summary>
        /// <param name="frameUrl"></param>
        public bool IsNslRequest(string frameUrl, string requestUrl)
        {
            var initialLoginDomain = $"https://{_configuration["Licensing:CCT:Login"]}";
            var cdnDomain = $"https://{_configuration["Licensing:CCT:CdnDomain"]}";

            // Login-domain requests always match; CDN requests match only when the frame itself is
            // on the login domain.
            return requestUrl.StartsWith(initialLoginDomain) || 
                ((frameUrl?.StartsWith(initialLoginDomain) == true) && requestUrl.StartsWith(cdnDomain));
        }

        protected string LoadNslBridgeFile()
        {
            // Resolves the bridge script against the app's base directory; the path uses a Windows
            // backslash separator.
            string nslBridgeFilePath = Path.Combine(AppContext.BaseDirectory, "JavaScriptBridge\\nsl-bridge.js");

            if (nslBridgeFilePath == null)
            {
                _logger.LogError("Failed to get local bridge path");
                return null;
            }

            // File.ReadAllText throws when the file is missing, rather than returning null.
            var readText = File.ReadAllText(nslBridgeFilePath);

            if (readText == null)
            {
                _logger.LogError("Failed to read local bridge file");
                return null;
            }

            return readText;
        }

        protected override CefCookieAccessFilter GetCookieAccessFilter(CefBrowser browser, CefFrame frame, CefRequest request)
        {
            // Returning null applies no cookie access filter.
            return null;
        }
    }
}
