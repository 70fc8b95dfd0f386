/*
 * Keeps the NSL identity (access and refresh tokens) in the license data store current and hands
 * out a usable access token. As a background loop it refreshes once at startup and again after
 * each configured interval, while GetAccessToken refreshes on demand. Each refresh asks the NSL
 * web API with the stored refresh token and falls back to the CSW Ott provider when that returns
 * nothing, then writes the JSON back through SaveIdentity.
 */
using GarreDex.interfaces;
using ATTray.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ATCore.Components.Licensing
{
    public class SSOService : BackgroundService, ISSOService
    {
        private readonly ILogger<SSOService> _logger;
        private readonly ILicenseDataStore _licenseDataStore;
        private readonly INSLWebAPI _nslApi;
        private readonly ICSWOttProvider _cswOttProvider;
        private readonly string _redirectUri;
        /// <summary>
        /// Read once from NSLSettings in hours; a setting of 12 means each refresh attempt,
        /// successful or not, is followed by a 12-hour wait.
        /// </summary>
        private readonly TimeSpan _refreshInterval;

        public SSOService(IServiceProvider serviceProvider, ILogger<SSOService> logger)
        {
            _logger = logger;

            var nslSettings = serviceProvider.GetRequiredService<IOptions<NSLSettings>>().Value;

            _redirectUri = nslSettings.RedirectUri;
            _refreshInterval = TimeSpan.FromHours(nslSettings.TokensRefreshIntervalInHours);

            _licenseDataStore = serviceProvider.GetRequiredService<ILicenseDataStore>();
            _nslApi = serviceProvider.GetRequiredService<INSLWebAPI>();
            _cswOttProvider = serviceProvider.GetRequiredService<ICSWOttProvider>();
        }

        /// <summary>
        /// The cached token is returned only when non-empty and unexpired; otherwise the store is
        /// reread after a refresh, so the result is what SaveIdentity just wrote, or null when no
        /// source produced an identity.
        /// </summary>
        public async Task<string> GetAccessToken(CancellationToken ct)
        {
            var accessToken = _licenseDataStore.GetLicenseData(LicenseDataKeyID.AccessToken);
            if (!string.IsNullOrEmpty(accessToken) && !_nslApi.HasTokenExpired(accessToken))
            {
                return accessToken; // Not yet expired
            }

            // Otherwise, the access_token has expired. Let's refresh!
            _logger.LogInformation("NSL access_token has expired. Refreshing ...");
            if (!await RefreshIdentityInternalAsync(ct))
            {
                return null; // Failed to refresh.
            }

            return _licenseDataStore.GetLicenseData(LicenseDataKeyID.AccessToken);

        }

        /// <summary>
        /// JObject.Parse throws on text that is not a JSON object, and nothing here catches it, so
        /// bad input surfaces as an exception rather than false.
        /// </summary>
        public bool SaveIdentity(string cctResponse)
        {
            var idobj = JObject.Parse(cctResponse);
            if (!_licenseDataStore.SetIdentity(idobj))
            {
                _logger.LogError($"Error in saving Identity object to datastore");
                return false;
            }

            return true;
        }

        protected async Task<bool> RefreshIdentityInternalAsync(CancellationToken ct)
        {
            var refreshToken = _licenseDataStore.GetLicenseData(LicenseDataKeyID.RefreshToken);
            if (string.IsNullOrEmpty(refreshToken))
            {
                _logger.LogWarning("No cached refreshToken!");
                return false;
            }

            var resultJson = await _nslApi.RefreshIdentity(refreshToken, _redirectUri, ct); // Will be empty if offline
            // An exception from either source is not caught here and propagates to the caller.
            if (string.IsNullOrEmpty(resultJson))
            {
                _logger.LogWarning("Cannot refresh NSL access_token!");
                resultJson = await _cswOttProvider.GetIdentityAsync(ct); // Will be empty if offline
                if (string.IsNullOrEmpty(resultJson))
                {
                    _logger.LogWarning("Cannot retrieve NSL access_token from CSW!");
                    return false;
                }
            }

            _logger.LogInformation("NSL access_token has been refreshed.");

            var saveResult = SaveIdentity(resultJson);
            if (!saveResult)
            {
                _logger.LogError("Failed in SaveIdentity()!");
                return false;
            }

            _logger.LogInformation("Identity object has been saved.");
            return true;
        }

        /// <summary>
        /// Refreshes immediately on start, then after each delay; the result is discarded because
        /// GetAccessToken retries on demand. Cancelling stoppingToken makes Task.Delay throw, which
        /// ends the loop.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                _ = await RefreshIdentityInternalAsync(stoppingToken);
                await Task.Delay(_refreshInterval, stoppingToken);
            }
        }
    }
}
