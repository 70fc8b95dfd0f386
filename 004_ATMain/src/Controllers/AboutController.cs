/*
 * Answers four Chromely routes, registered in the constructor, with About details: the product
 * version and endpoint identifier read from configuration, and a Psn taken from the ICLTLite
 * service. GetData returns all three together in an About object, while the other three handlers
 * each return a single value. Every handler rejects a null request with ArgumentNullException and
 * otherwise replies with status 200, echoing the request Id so the caller can match the reply.
 */
using System;
using ATCore.Components.Licensing;
using Chromely.Core.Network;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace ATMain.Controllers
{
    /// <summary>
    /// Response shape for GetData: Version and EndpointId are null when their configuration keys
    /// are absent, while Psn is never null as built here.
    /// </summary>
    public class About
    {
        public string? Version { get; set; }
        public string? EndpointId { get; set; }
        public string? Psn { get; set; }
    }

    [ControllerProperty(Name = "AboutController")]
    class AboutController : ChromelyController
    {
        private readonly ICLTLite _clt;
        private readonly IConfiguration _configuration;
        private readonly ILogger<AboutController> _logger;

        public AboutController(ILogger<AboutController> logger, IConfiguration configuration, ICLTLite clt)
        {
            _logger = logger;
            _configuration = configuration;
            _clt = clt;

            // These route strings are the contract with the UI side, so renaming one here changes
            // which path reaches its handler.
            RegisterRequest("/aboutController/getData", GetData);
            RegisterRequest("/aboutController/getVersion", GetVersion);
            RegisterRequest("/aboutController/getEndpointId", GetEndpointId);
            RegisterRequest("/aboutController/getPsn", GetPsn);
        }

        public IChromelyResponse GetData(IChromelyRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            _logger.LogInformation("Received About data REQUEST: {RouteUrl}", request.RouteUrl);

            // IConfiguration returns null for a missing key, so Version or EndpointId may be null,
            // but a null Psn is replaced by an empty string.
            var dataObj = new About
            {
                Version = _configuration["PRODUCTVERSION"],
                EndpointId = _configuration["Identifiers:MID"],
                Psn = _clt.Psn ?? ""
            };

            _logger.LogInformation("Retrieved About data: {data}", dataObj);

            return new ChromelyResponse(request.Id)
            {
                Data = dataObj,
                Status = 200
            };
        }

        public IChromelyResponse GetVersion(IChromelyRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // Uses the same key as GetData, so both routes report the same version; the value is
            // null when PRODUCTVERSION is not configured.
            var version  = _configuration["PRODUCTVERSION"];

            _logger.LogInformation("Retrieved Version: {data}", version);
            return new ChromelyResponse(request.Id)
            {
                Data = version,
                Status = 200
            };
        }

        public IChromelyResponse GetEndpointId(IChromelyRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            _logger.LogInformation("Received About GetEndpointId REQUEST: {RouteUrl}", request.RouteUrl);
            var endpointId = _configuration["Identifiers:MID"];

            _logger.LogInformation("Retrieved EndpointId: {data}", endpointId);

            return new ChromelyResponse(request.Id)
            {
                Data = endpointId,
                Status = 200
            };
        }

        public IChromelyResponse GetPsn(IChromelyRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            _logger.LogInformation("Received About GetPsn REQUEST: {RouteUrl}", request.RouteUrl);
            // Using an empty string instead of null keeps this reply identical to the Psn field
            // that GetData sends.
            var psn = _clt.Psn ?? "";

            _logger.LogInformation("Retrieved Psn: {data}", psn);

            return new ChromelyResponse(request.Id)
            {
                Data = psn,
                Status = 200
            };
        }
    }
}
