/*
 * Gets a one-time token from NATHelperApp.exe in the install directory, exchanges it for a login
 * through the NSL web API, and returns the login response JSON. The helper runs only after its
 * signature check passes, and its first line of standard output is the token. The login is
 * accepted only when its access token's SelsarexGUID claim matches that of the access token
 * already stored. The failure paths shown log and return null.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Abstractions;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarreDex.interfaces;
using ATTray.Components;
using JWTUtils;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace ATCore.Components.Licensing
{
    public class CSWOttProvider : ICSWOttProvider
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<CSWOttProvider> _logger;

        public CSWOttProvider(IServiceProvider serviceProvider, ILogger<CSWOttProvider> logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        public async Task<string> GetIdentityAsync(CancellationToken ct)
        {
            var id = _serviceProvider.GetRequiredService<IVerifyTrust>();
            var proc = _serviceProvider.GetRequiredService<IProcessAbstractions>();
            var settings = _serviceProvider.GetRequiredService<ISystemSettings>();
            var nslApi = _serviceProvider.GetRequiredService<INSLWebAPI>();
            var licenseDataStore = _serviceProvider.GetRequiredService<ILicenseDataStore>();
            var jwtValidator = _serviceProvider.GetRequiredService<IJWTValidator>();
            
            // INSTALLDIR defaults to null when absent, which leaves the helper path as just
            // \NATHelperApp.exe.
            var selsarexInstallDir = settings.GetValue64<string>("HKEY_LOCAL_MACHINE\\SOFTWARE\\Selsarex\\{0C55C096-0F1D-4F28-AAA2-85EF591126E7}", "INSTALLDIR", null); // Get Install path
            var nathelperPath = $"{selsarexInstallDir}\\NATHelperApp.exe"; 
            
            if (!id.IsTrusted(nathelperPath))
            {
                _logger.LogError("Failed in validating the signature of {NATHelperAppPath}!", nathelperPath);
                return null;
            }

            string otToken = null;
            try
            {
                var si = new ProcessStartInfo
                {
                    FileName = nathelperPath,
                    RedirectStandardOutput = true
                };

                // Only the first output line is read. The process object is disposed when the try
                // block ends, without waiting for the helper to exit.
                using var process = proc.Start(si);
                otToken = await process.StandardOutput.ReadLineAsync();
            }
            catch (Win32Exception exception)
            {
                // A helper that cannot be started leaves otToken null, which the check below turns
                // into a null result.
                _logger.LogWarning(exception, "Cannot start NATHelperApp.exe!");
            }

            if (string.IsNullOrEmpty(otToken))
                return null;
            
            var loginOutput = await nslApi.AutoLoginAsync(otToken, ct);
            if (loginOutput == null)
            {
                _logger.LogError("Failed in login using OTTOKEN!");
                return null;
            }

            // The stored token is only compared here; this method never writes a new token to the
            // store.
            var existingAuthToken = licenseDataStore.GetLicenseObject<string>(LicenseDataKeyID.AccessToken);
            var existingClaims = jwtValidator.ExtractClaims(existingAuthToken);

            var openIdToken = JObject.Parse(loginOutput).SelectToken("oidctokens.access_token").ToString();
            var newClaims = jwtValidator.ExtractClaims(openIdToken);

            try
            {
                // FirstOrDefault yields null when a token lacks the claim, and reading Value then
                // throws the NullReferenceException caught below, so a missing claim on either
                // side rejects the login.
                var existingSelsarexGUID = existingClaims.FirstOrDefault(c => c.Type == "SelsarexGUID").Value;
                var newSelsarexGUID = newClaims.FirstOrDefault(c => c.Type == "SelsarexGUID").Value;

                if (existingSelsarexGUID != newSelsarexGUID)
                {
                    _logger.LogWarning("Selsarex GUIDs mismatch, existing: {existingSelsarexGUID}, new: {newSelsarexGUID}",
                        existingSelsarexGUID, newSelsarexGUID);
                    return null;
                }
            }
            catch (NullReferenceException e)
            {
                _logger.LogWarning(e, "Null claims");
                return null;
            }

            // The full login output is returned, not just the extracted access token.
            return loginOutput;
        }
    }
}
