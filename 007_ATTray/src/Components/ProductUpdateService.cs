/*
 * Runs as a hosted background loop that keeps the installed product current. After a configured
 * start-up delay, it reads a status file left by a silent updater and stops for good if that run
 * succeeded recently. Otherwise it picks a package name once, then repeatedly fetches that
 * package's JSON, downloads and hash-checks a newer installer, and either launches it or shows a
 * toast. Check wakes the loop before its interval ends, and Install also marks the next installer
 * found for launching; callers reach the loop only through the _performInstall flag and the
 * semaphore.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using GarreDex.interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Microsoft.Extensions.Logging;
using GarreDex.interfaces.Extensions;
using ATTray.Extension;
using Telemetry;
using Task = System.Threading.Tasks.Task;

namespace ATTray.Components
{
    internal class ProductUpdateService : BackgroundService, IProductUpdateService
    {
        private readonly IConfiguration _configuration;
        private readonly ICommonClient _commonClient;
        private readonly IVerifyTrust _verifyTrust;
        private readonly INotificationManager _notificationManager;
        /// <summary>
        /// Starts at zero, so the loop's WaitAsync waits the full interval unless Check has
        /// released it. Each Release adds one count, so three quick Check calls let the next three
        /// waits return at once.
        /// </summary>
        private readonly SemaphoreSlim _semCheckUpdate = new SemaphoreSlim(0);
        private readonly ILogger<ProductUpdateService> _logger;
        /// <summary>
        /// Set by Install and cleared by the loop only when an installer path is found. If a check
        /// finds nothing, it stays set, so the next cycle that finds an installer launches it
        /// instead of notifying.
        /// </summary>
        private bool _performInstall;
        private IServiceProvider _serviceProvider;

        public ProductUpdateService(IConfiguration configuration,
            ICommonClient commonClient,
            IVerifyTrust verifyTrust,
            INotificationManager notificationManager,
            IServiceProvider serviceProvider,
            ILogger<ProductUpdateService> logger)
        {
            _configuration = configuration;
            _commonClient = commonClient;
            _verifyTrust = verifyTrust;
            _notificationManager = notificationManager;
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        /// <summary>
        /// Returns true when the loud update should run: when the silent update status is missing,
        /// malformed, stale, unfinished or unsuccessful. The work runs on a pool thread and blocks
        /// there on the file read.
        /// </summary>
        private Task<bool> ShouldContinueWithLoudUpdateAsync(CancellationToken stoppingToken)
        {
            return Task.Run(() =>
            {
                try
                {
                    var statusAsBytes = (_serviceProvider
                        .GetService(typeof(ITPSFileReader)) as ITPSFileReader)
                        .ReadAsync(_commonClient.ApplicationDataFolder, "d65m65aueb3x.dat", stoppingToken)
                        .GetAwaiter().GetResult();
                    // Content under 45 bytes is treated as invalid without being parsed.
                    if (statusAsBytes.Length < 45)
                    {
                        _logger?.LogWarning($"The length of the update status file is too small to be valid - should run the loud update.");
                        return true;
                    }
                    dynamic status = JsonConvert.DeserializeObject<System.Dynamic.ExpandoObject>(System.Text.Encoding.UTF8.GetString(statusAsBytes));
                    if (status is null)
                    {
                        _logger?.LogWarning($"The update status file is not json - should run the loud update.");
                        return true;
                    }
                    // A missing success field or a value of 0 counts as failure; any other value
                    // counts as success.
                    bool success = status.success != null && status.success != 0;
                    // utcTime is read as a Windows FILETIME (100-nanosecond ticks since 1601 UTC).
                    // A record written 10 hours ago exceeds the 9-hour window and forces the loud
                    // update.
                    var lastUtcTime = (DateTime)DateTime.FromFileTimeUtc(status.utcTime);
                    if (DateTime.UtcNow - lastUtcTime > TimeSpan.FromHours(9))
                    {
                        _logger?.LogWarning($"The last silent update activity was {lastUtcTime} - should run the loud update.");
                        return true;
                    }
                    // A missing state maps to 0; a not_started or
                    // waiting_for_installer_launch_condition_failed state still present means the
                    // silent run never recorded a final result.
                    var state = (ProductUpdateResultState)(status.state == null ? 0 : status.state);
                    if (state == ProductUpdateResultState.waiting_for_installer_launch_condition_failed ||
                        state == ProductUpdateResultState.not_started)
                    {
                        _logger?.LogWarning($"The last silent update activity state {state} expected to be overwriten - it is still there - should run the loud update.");
                        return true;
                    }
                    // Reached only with a fresh record in a final state, so the recorded success
                    // flag alone decides.
                    return !success;
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning($"Failed to determine the silent update status - should run the loud update. Exception: " + ex.Message);
                }
                // Reached only after an exception, so any read or parse failure falls back to
                // running the loud update. This includes a utcTime field that is missing from the
                // record.
                return true;
            });
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                // The delay is read from configuration in milliseconds. A missing or non-numeric
                // value throws here and reaches the FailFast handler below, while cancellation
                // during the delay ends the service quietly.
                await Task.Delay(Int32.Parse(_configuration["ProductUpdate:LoudUpdateDelayAfterLaunchMS"]), stoppingToken);
                // A recent successful silent run ends ExecuteAsync entirely, so no periodic checks
                // happen for the rest of the process.
                if ( !(await ShouldContinueWithLoudUpdateAsync(stoppingToken)) )
                {
                    _logger?.LogInformation($"Silent update has succeeded recently - skipping the loud update.");
                    return;
                }
                // The package name and installer arguments are chosen once and reused for every
                // later check.
                var (pvl, args) = await SelectPvlAsync().ConfigureAwait(false);
                var intervalInMinutes = Int32.Parse(_configuration["ProductUpdate:IntervalInMinutes"]);
                var secureLauncher = _serviceProvider
                    .GetService(typeof(ISecureLauncher)) as ISecureLauncher;
                while (!stoppingToken.IsCancellationRequested)
                {
                    var (installerPath, sha256sum) = await DownloadProductUpdatesAsync(pvl, stoppingToken)
                        .ConfigureAwait(false);
                    // A null path means no newer version, a failed request or a hash mismatch; the
                    // loop then just waits.
                    if (installerPath != null)
                    {
                        if (_performInstall)
                        {
                            // Cleared before the trust check, so an untrusted or failed installer
                            // is not launched again until Install is called again.
                            _performInstall = false;
                            if (_verifyTrust.IsTrusted(installerPath))
                            {
                                var productUpdateTelemetry = _serviceProvider.GetService(typeof(IProductUpdateTelemetry)) as IProductUpdateTelemetry;
                                // Telemetry is saved under a new 32-digit hex id (the "N" format)
                                // before launching. The third argument is false here and true in
                                // the failure path below.
                                await productUpdateTelemetry.SaveCurrentTelemetryData(_commonClient.CreateGuid().ToString("N"), null, false, stoppingToken);
                                _logger?.LogInformation($"installing \"{installerPath}\" ...");
                                var validationResult = await secureLauncher
                                    .ValidateAndLaunchAsync(installerPath, args, sha256sum, stoppingToken);
                                if (validationResult != ValidationResult.SUCCESS)
                                {
                                    await (_serviceProvider.GetService(typeof(IProductUpdateTelemetry)) as IProductUpdateTelemetry).SaveCurrentTelemetryData(null, null, true, stoppingToken);
                                    _logger?.LogError($"(ProductUpdateService) ValidateAndLaunchAsync was not successful: {validationResult}");
                                }
                                else
                                {
                                    _logger?.LogInformation($"Launched successfully");
                                }
                            }
                            else
                            {
                                _logger?.LogError($"\"{installerPath}\" is not trusted!");
                            }
                        }
                        else
                        {
                            // Without an Install request, each cycle that finds a valid installer
                            // shows the update toast again.
                            ShowNotification();
                        }                        
                    }
                    // Waits the configured number of minutes or until Check releases the
                    // semaphore. The boolean result is ignored, so both kinds of wake-up lead to
                    // the same new check.
                    await _semCheckUpdate.WaitAsync(TimeSpan.FromMinutes(intervalInMinutes), stoppingToken).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (!(ex is TaskCanceledException || ex is OperationCanceledException))
            {
                _logger?.LogError(ex, $"Uncaught exception in ProductUpdateService!");
                // Any other exception ends the process at once rather than leaving a stopped
                // background service. Cancellation exceptions are excluded by the filter and just
                // end the loop.
                Environment.FailFast(null, ex);
            }
        }

        /// <summary>
        /// Returns the local installer path and its expected SHA-256 hash when a newer installer
        /// with a valid hash is on disk, or two nulls otherwise. A new HttpClient is created and
        /// disposed on each call.
        /// </summary>
        private async Task<(string, string)> DownloadProductUpdatesAsync(string pvl, CancellationToken cancellationToken)
        {
            // With base URL B and pvl p1, the package is read from B/p1.json. Its version, url and
            // sha256sum fields are used below.
            var productInformationPackageUrl = _configuration["ProductUpdate:URL"] + '/' + pvl + ".json";
            using var httpClient = new HttpClient();
            try
            {
                var httpResponse = await httpClient.GetAsync(productInformationPackageUrl, cancellationToken)
                    .ConfigureAwait(false);
                // Only 200 counts as success; any other code, including other 2xx codes, goes to
                // the warning branch.
                if (httpResponse.StatusCode == HttpStatusCode.OK)
                {
                    var pvlJson = await httpResponse.Content.ReadAsStringAsync(cancellationToken)
                        .ConfigureAwait(false);
                    dynamic expando = JsonConvert.DeserializeObject<System.Dynamic.ExpandoObject>(pvlJson);
                    // Both values are compared as System.Version, so 1.10.0 is newer than 1.9.5,
                    // unlike with a string comparison.
                    var currentVersion = Version.Parse(_configuration["PRODUCTVERSION"]);
                    var availableVersion = Version.Parse(expando.version);
                    // The installer always uses this one fixed name, so a copy left by an earlier
                    // check is either reused or replaced.
                    var installerPath = Path.Combine(_commonClient.UserDataFolder, _configuration["BRANDNAME"] + "_AntiTrack_Installer.exe");
                    if (availableVersion > currentVersion)
                    {
                        _logger?.LogInformation(string.Format("Newer version found: {0} => {1}!",
                                (object)currentVersion, (object)availableVersion));
                        // A url beginning with "http" is used as is. Otherwise it is resolved next
                        // to the package, so for B/p1.json and url setup.exe the download comes
                        // from B/setup.exe.
                        var installerUrl = (bool)(expando.url as string)?.StartsWith("http") 
                            ? expando.url 
                            : productInformationPackageUrl.Replace(pvl + ".json", expando.url);
                        var secureLauncher = _serviceProvider.GetService(typeof(ISecureLauncher)) as ISecureLauncher;
                        // An existing file is reused unless its hash is wrong. Only INVALID_HASH
                        // triggers deletion and a fresh download; any other validation result
                        // returns the file as it is.
                        if (File.Exists(installerPath))
                        {
                            var validationResult = await secureLauncher
                                .ValidateFileAsync(installerPath, expando.sha256sum, cancellationToken);
                            if (validationResult == ValidationResult.INVALID_HASH)
                            {
                                _logger?.LogInformation($"deleting corrupted downloaded file ...");
                                File.Delete(installerPath);
                            }
                            else
                            {
                                return new(installerPath, (string)expando.sha256sum);
                            }
                        }
                        _logger?.LogInformation(string.Format("downloading {0} ...", (string)installerUrl));
                        // No file exists at this path here, because a previous copy was either
                        // deleted above or led to an early return. Writing therefore starts from
                        // an empty file.
                        using (var fileStream = File.OpenWrite(installerPath))
                        {
                            using (var streamToReadFrom = await httpClient
                                .GetStreamAsync((string)installerUrl, cancellationToken)
                                .ConfigureAwait(false))
                            {
                                await streamToReadFrom
                                    .CopyToAsync(fileStream, cancellationToken)
                                    .ConfigureAwait(false);
                            }
                        }
                        _logger?.LogInformation($"download finished.");
                        // The new download is checked against the same hash. A mismatch deletes
                        // it, so the next check downloads again.
                        var validationResult2 = await secureLauncher
                                .ValidateFileAsync(installerPath, expando.sha256sum, cancellationToken);
                        if (validationResult2 == ValidationResult.INVALID_HASH)
                        {
                            _logger?.LogWarning($"sha256sum mismatch!");
                            File.Delete(installerPath);
                            return new(null, null);
                        }
                        else
                        {
                            return new(installerPath, (string)expando.sha256sum);
                        }
                    }
                    else
                    {
                        // When the server version is not newer, a leftover installer is removed so
                        // an old copy does not stay on disk.
                        if (File.Exists(installerPath))
                        {
                            File.Delete(installerPath);
                        }
                    }
                }
                else
                {
                    _logger?.LogWarning($"Cannot retrieve \"{productInformationPackageUrl}\": StatusCode={httpResponse.StatusCode}!");
                    return new(null, null);
                }
            }
            // A dropped or timed-out download and an unreadable package end this check only; the
            // next one runs as usual.
            catch (Exception ex) when (ex is HttpRequestException || ex is IOException || ex is JsonException
                || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
            {
                _logger?.LogWarning($"HTTP request error: {ex.Message}!");
            }
            // Reached when no newer version exists or after a caught error; both cases return two
            // nulls.
            _logger?.LogInformation($"No available update.");
            return new(null, null);
        }

        /// <summary>
        /// Builds the toast text from the product display name and shows it under the configured
        /// WNS:AUMID id with the argument "update".
        /// </summary>
        private void ShowNotification()
        {
            string productUpdateAvailableToaster = _notificationManager.GetProductUpdateAvailableToaster(_configuration.ProductDisplayName());
            _notificationManager.Show(productUpdateAvailableToaster, _configuration["WNS:AUMID"], "update", false);
        }

        /// <param name="httpMessageHandler">use this in unit testing</param>
        private async Task<Tuple<string, string>> SelectPvlAsync(
            HttpMessageHandler? httpMessageHandler = null)
        {
            // Prefers the AntiTrackIcarus package when its JSON answers with a success status, and
            // pairs it with silent-progress arguments. Any other status, or an
            // HttpRequestException, falls back to the AntiTrack package and its /qr arguments. The
            // probe passes no cancellation token.
            string pvl = _configuration["ProductUpdate:PVL:AntiTrackIcarus"];
            using (var httpClient = httpMessageHandler == null
                ? new HttpClient()
                : new HttpClient(httpMessageHandler))
            {
                try
                {
                    var url = _configuration["ProductUpdate:URL"] + "/" + pvl + ".json";
                    var httpResult = await httpClient.GetAsync(url).ConfigureAwait(false);
                    if (httpResult.IsSuccessStatusCode)
                    {
                        return new(pvl, "/silent:progress /noreboot");
                    }
                }
                catch (HttpRequestException)
                {
                }
                return new(_configuration["ProductUpdate:PVL:AntiTrack"], "/qr /noreboot");
            }
        }

        /// <summary>
        /// Wakes the update loop for an immediate check. Calls made before the loop waits are
        /// counted and used up by later waits.
        /// </summary>
        public void Check()
        {
            _semCheckUpdate.Release();
        }

        public void Install()
        {
            // The flag is set before Check releases the semaphore, so the woken loop already sees
            // the install request.
            _performInstall = true;
            Check();
        }
    }
}
