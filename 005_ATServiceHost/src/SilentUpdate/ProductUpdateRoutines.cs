/*
 * Carries out the steps of a silent product update: downloading a manifest and an installer,
 * parsing the manifest, waiting until the main UI stops running, validating and launching the
 * installer, saving and reading update state, and sending telemetry. Most async methods run
 * blocking calls inside Task.Run, getting helpers from the service provider on each call and the
 * downloader and launch-condition objects from the factories. Failures become specific exception
 * types that carry a hex HResult string, while the cancellation types listed in each filter pass
 * through unchanged. Update state is written as a small JSON object that the parse method reads
 * back.
 */
using GarreDex.interfaces;
using System.Dynamic;
using Telemetry;
using Newtonsoft.Json;
using System.IO.Abstractions;
using Microsoft.Extensions.Logging;
using Telemetry.Events;

namespace ATServiceHost.SilentUpdate
{
    class ProductUpdateRoutines : IProductUpdateRoutines
    {
        /// <summary>
        /// Nullable, and every log call uses ?., so with no logger injected the methods run the
        /// same and just skip logging.
        /// </summary>
        private Microsoft.Extensions.Logging.ILogger<ProductUpdateRoutines>? _logger;
        private IProductUpdateFactories _factories;
        private IServiceProvider _serviceProvider;

        public ProductUpdateRoutines(IProductUpdateFactories factories, IServiceProvider serviceProvider,
                                     Microsoft.Extensions.Logging.ILogger<ProductUpdateRoutines>? logger)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;
            _factories = factories;
        }

        public Task<DownloadFileResult> DownloadInstaller(string installerUrl, string installerPath, CancellationToken stoppingToken)
        {
            return Task.Run(() =>
                {
                    try
                    {
                        // Resolved with `as`, so if no IFileSystem is registered this is null and
                        // is passed to the downloader unchanged.
                        var fileSys = _serviceProvider.GetService(typeof(IFileSystem)) as IFileSystem;
                        // GetAwaiter().GetResult() rethrows the original exception rather than an
                        // AggregateException, which lets the catch filter below compare exact
                        // exception types.
                        var downloadResult = _factories.CreateUpdateDownloader().DownloadProductUpdateAsync(installerUrl, installerPath, fileSys,
                                                                                                            stoppingToken).GetAwaiter().GetResult();

                        if (!downloadResult.Succeeded())
                        {
                            // A present HResult is formatted as uppercase hex, e.g. -2147467259
                            // gives "80004005"; with no HResult an empty string is passed.
                            throw new InstallerDownloadFailedException((int?)downloadResult.HttpStatus, downloadResult.Attempt,
                                                                       downloadResult.HResult != null ? downloadResult.HResult!.Value.ToString("X") : "");
                        }
                        return downloadResult;
                    }
                    catch (Exception ex) when (!((ex.GetType() == typeof(OperationCanceledException)) ||
                                                 (ex.GetType() == typeof(TaskCanceledException)) ||
                                                 (ex.GetType() == typeof(InstallerDownloadFailedException))))
                    {
                        // Reached only when the exact runtime type is not one of the three in the
                        // filter; the filter uses GetType() equality, so types derived from those
                        // are still wrapped here. Status and attempt are unknown at this point, so
                        // both are null.
                        throw new InstallerDownloadFailedException(null, (int?)null,
                                                                   ex.HResult.ToString("X"));
                    }
                }
            );
        }

        public Task<DownloadStringResult> DownloadManifest(string manifestUrl, CancellationToken stoppingToken)
        {
            return Task.Run(() =>
                {
                    try
                    {
                        // Same pattern as DownloadInstaller: a result that did not succeed and any
                        // other exception both become ManifestDownloadFailedException, and only
                        // the listed cancellation types propagate as they are.
                        var downloadResult = _factories.CreateUpdateDownloader().DownloadManifestAsync(manifestUrl, stoppingToken).GetAwaiter().GetResult();

                        if (!downloadResult.Succeeded())
                        {
                            throw new ManifestDownloadFailedException((int?)downloadResult.HttpStatus, downloadResult.Attempt,
                                                                      downloadResult.HResult != null ? downloadResult.HResult!.Value.ToString("X") : "");
                        }
                        return downloadResult;
                    }
                    catch (Exception ex) when (!((ex.GetType() == typeof(OperationCanceledException)) ||
                                                 (ex.GetType() == typeof(TaskCanceledException)) ||
                                                 (ex.GetType() == typeof(ManifestDownloadFailedException))))
                    {
                        throw new ManifestDownloadFailedException(null, (int?)null,
                                                                  ex.HResult.ToString("X"));
                    }
                }
            );
        }

        public Task<IManifestData> ValidateAndParseManifest(string manifest, CancellationToken stoppingToken)
        {
            return Task.Run<IManifestData>(() =>
                {
                    try
                    {
                        var dManifest = new ManifestData();
                        // Reading a key that is missing from an ExpandoObject through dynamic
                        // throws a binder exception, so a manifest without url, sha256sum or
                        // version fails here and is reported as a content validation failure.
                        dynamic manifestExp = JsonConvert.DeserializeObject<ExpandoObject>(manifest);
                        // Values are copied as given; `as string` leaves a field null when the
                        // JSON value is not a string, e.g. "version": 3 gives a null Version.
                        dManifest.InstallerFile = manifestExp.url as string;
                        dManifest.Sha256Hash = manifestExp.sha256sum as string;
                        dManifest.Version = manifestExp.version as string;
                        return dManifest;
                    }
                    catch (Exception ex) when (ex.GetType() != typeof(ManifestValidateFailedException))
                    {
                        // Logged before wrapping because the new exception keeps only the HResult,
                        // not the original message.
                        _logger?.LogError($"ValidateAndParseManifest - exception while parsing the manifest: "
                                        + $"{ex.HResult} - {ex.Message}");
                        throw new ManifestValidateFailedException(ManifestValidateFailedException.Validation.content,
                                                                  ex.HResult.ToString("X"));
                    }
                });
        }

        /// <summary>
        /// Returns (true, elapsed) once the main UI is not running, or (false, elapsed) when the
        /// timeout passes first.
        /// </summary>
        public Task<(bool, int)> WaitForLaunchCondition(int pollIntervalMs, int operationTimeoutMS, CancellationToken stoppingToken)
        {
            return Task.Run(() =>
                {
                    // Counts requested poll intervals, not wall-clock time. With pollIntervalMs
                    // 500 and operationTimeoutMS 2000 the UI is checked at 0, 500, 1000 and 1500,
                    // then (false, 2000) is returned. A timeout of 0 returns (false, 0) without
                    // checking, and a poll interval of 0 never advances the count, so the loop
                    // runs until the UI stops or cancellation is requested.
                    int passedTime = 0;
                    try
                    {
                        var launchCondition = _factories.CreateLaunchConditions();
                        while (passedTime < operationTimeoutMS)
                        {
                            // Checked before and after the UI check so that a cancellation
                            // requested while IsMainUIRunning runs is reported before the next
                            // delay starts.
                            if (stoppingToken.IsCancellationRequested)
                            {
                                _logger?.LogError("Product Update Canceled during WaitForLaunchCondition");
                                throw new OperationCanceledException("Product Update Canceled during WaitForLaunchCondition");
                            }
                            if (!launchCondition.IsMainUIRunning())
                            {
                                return (true, passedTime);
                            }
                            if (stoppingToken.IsCancellationRequested)
                            {
                                _logger?.LogError("Product Update Canceled during WaitForLaunchCondition");
                                throw new OperationCanceledException("Product Update Canceled during WaitForLaunchCondition");
                            }

                            // The delay also watches the token; on cancellation it throws
                            // TaskCanceledException, which passes through the catch filter
                            // unchanged.
                            Task.Delay(pollIntervalMs, stoppingToken).GetAwaiter().GetResult();
                            passedTime += pollIntervalMs;
                        }
                    }
                    catch (Exception ex) when (ex.GetType() != typeof(OperationCanceledException) &&
                                               ex.GetType() != typeof(TaskCanceledException))
                    {
                        _logger?.LogError("WaitForLaunchCondition Exception: " + ex.Message);
                        // Errors from creating the launch conditions or from the UI check reach
                        // this point and are rethrown with only their hex HResult.
                        throw new WaitingForLaunchConditionsFailedException(ex.HResult.ToString("X"));
                    }
                    return (false, passedTime);
                }
            );
        }

        /// <summary>
        /// Has no try/catch, so exceptions from resolving the launcher or from ValidateFileAsync
        /// reach the caller unchanged; only a result other than SUCCESS becomes
        /// InstallerValidateFailedException.
        /// </summary>
        public Task ValidateInstaller(string installerFile, string sha256Installer, CancellationToken stoppingToken)
        {
            return Task.Run(() =>
            {
                ValidationResult result;
                var secureLauncher = _serviceProvider.GetService(typeof(ISecureLauncher)) as ISecureLauncher;
                result = secureLauncher!.ValidateFileAsync(installerFile, sha256Installer, stoppingToken).GetAwaiter().GetResult();

                if (result != ValidationResult.SUCCESS)
                {
                    // Only INVALID_SIGNATURE counts as a signature failure; every other result
                    // that is not SUCCESS is reported as a hash failure.
                    InstallerValidateFailedException.Validation validationFailType = (result == ValidationResult.INVALID_SIGNATURE) ?
                                                                                      InstallerValidateFailedException.Validation.signature :
                                                                                      InstallerValidateFailedException.Validation.hash;
                    _logger?.LogError($"ProductUpdateRoutines.ValidateInstaller: file {installerFile} is invalid: {result}");
                    throw new InstallerValidateFailedException(installerFile, validationFailType, null);
                }
            }
            );
        }

        public Task LaunchInstaller(string installerFile, string commandLine, string sha256Installer, CancellationToken stoppingToken)
        {
            return Task.Run(() =>
            {
                // Validation and launch happen in one launcher call. Any exception from it,
                // cancellation included since the catch has no filter, becomes
                // InstallerLaunchFailedException.
                ValidationResult result = ValidationResult.SUCCESS;
                try
                {
                    var secureLauncher = _serviceProvider.GetService(typeof(ISecureLauncher)) as ISecureLauncher;
                    result = secureLauncher!.ValidateAndLaunchAsync(installerFile, commandLine, sha256Installer, stoppingToken).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    _logger?.LogError("ProductUpdateRoutines.LaunchInstaller: file " + installerFile + " launch failed: " + ex.Message);
                    throw new InstallerLaunchFailedException(ex.HResult.ToString("X"), installerFile);
                }
                // Evaluated outside the try block, so the validation exception thrown below is not
                // caught and rewrapped as a launch failure.
                if (result != ValidationResult.SUCCESS)
                {
                    InstallerValidateFailedException.Validation validationFailType = (result == ValidationResult.INVALID_SIGNATURE) ?
                                                                                      InstallerValidateFailedException.Validation.signature :
                                                                                      InstallerValidateFailedException.Validation.hash;
                    _logger?.LogError($"ProductUpdateRoutines.LaunchInstaller: file {installerFile} is invalid: {result}");
                    throw new InstallerValidateFailedException(installerFile, validationFailType, null);
                }
            }
            );
        }


        public Task SendProductUpdateTelemetry(DateTimeOffset? initEventTime,
                                               IEvent telemetryEvent,
                                               bool silentUpdate,
                                               CancellationToken ct)
        {
            // Both services are resolved before Task.Run, so a missing registration throws
            // synchronously at the call instead of faulting the returned task.
            var puTelemetry = _serviceProvider.GetService(typeof(IProductUpdateTelemetry)) as IProductUpdateTelemetry;
            var productInfoService = _serviceProvider.GetService(typeof(IProductInfo)) as IProductInfo;
            // The "from" version is taken from the running product's version string before the
            // event is sent.
            puTelemetry!.ProductVersionFrom = productInfoService!.ProductVersionString;
            return Task.Run(() =>
            {

                puTelemetry.SendTelemetry(initEventTime, telemetryEvent, silentUpdate, ct).GetAwaiter().GetResult();
            });
        }

        public Task SendProductUpdateTelemetryFirstRun(string fromProductVersion, DateTimeOffset? initEventTime,
                                                       IEvent telemetryEvent,
                                                       bool silentUpdate,
                                                       CancellationToken ct)
        {
            var puTelemetry = _serviceProvider.GetService(typeof(IProductUpdateTelemetry)) as IProductUpdateTelemetry;
            // Uses the version supplied by the caller instead of the product-info service; the
            // send is otherwise the same as SendProductUpdateTelemetry.
            puTelemetry!.ProductVersionFrom = fromProductVersion;
            return Task.Run(() =>
            {
                puTelemetry.SendTelemetry(initEventTime, telemetryEvent, silentUpdate, ct).GetAwaiter().GetResult();
            });
        }

        public Task SaveUpdateState(string updateState, ITPSLockedFile lockedFile, CancellationToken stoppingToken)
        {
                // Writes the state as UTF-8 bytes through the caller's locked file and returns the
                // writer's task without Task.Run.
                return lockedFile.Writer.WriteAsync(System.Text.Encoding.UTF8.GetBytes(updateState), stoppingToken);
        }

        public Task SaveUpdateState(IProductUpdateResult result, ITPSLockedFile lockedFile, CancellationToken stoppingToken)
        {
            // Turns the result into the JSON text from GenerateUpdateStateFileContent and stores
            // it through the string overload.
            return SaveUpdateState(GenerateUpdateStateFileContent(result), lockedFile, stoppingToken);
        }

        public Task<string> ReadUpdateState(string statusUpdateFolder, string statusUpdateFileName, CancellationToken stoppingToken)
        {
            var reader = _serviceProvider.GetService(typeof(ITPSFileReader)) as ITPSFileReader;
            return Task.Run(() =>
            {
                // Bytes are decoded as UTF-8, the same encoding SaveUpdateState writes.
                var readData = reader!.ReadAsync(statusUpdateFolder, statusUpdateFileName, stoppingToken).GetAwaiter().GetResult();
                return System.Text.Encoding.UTF8.GetString(readData);
            });
        }

        public Task<(DateTime, ProductUpdateResultState, bool)> ReadAndParseUpdateState(string statusUpdateFolder, string statusUpdateFileName, CancellationToken stoppingToken)
        {
            return Task.Run(() =>
            {
                // Reads and parses inside a single task, so a parse failure faults the returned
                // task.
                var fileContent = ReadUpdateState(statusUpdateFolder, statusUpdateFileName, stoppingToken).GetAwaiter().GetResult();
                return ParseUpdateStateFileContent(fileContent);
            });
        }

        string GenerateUpdateStateFileContent(IProductUpdateResult result)
        {
            return $"{{\"utcTime\": {result.StateTime.ToFileTimeUtc()}, "
                 + $"\"state\": {((int)result.State)}, "
                 + $"\"success\": {(result.Succeeded == true ? 1 : 0)}}}";
        }

        (DateTime, ProductUpdateResultState, bool) ParseUpdateStateFileContent(string content)
        {
            // Newtonsoft reads JSON integers as long, which the dynamic casts turn into the enum
            // and the comparison with 0. The null checks cover keys that are present with a JSON
            // null: a null state gives 0 and a null success gives false. utcTime has no such
            // check, so it must be a valid file time.
            dynamic p = JsonConvert.DeserializeObject<ExpandoObject>(content);
            ProductUpdateResultState state = p.state != null ? (ProductUpdateResultState)p.state : 0;
            bool succeeded = p.success != null ? p.success != 0 : false;
            return (DateTime.FromFileTimeUtc(p.utcTime), state, succeeded);
        }

        public Task SaveCurrentTelemetryData(string transactionId, DateTimeOffset? initTime, bool silentUpdate, CancellationToken ct) 
        {
            var puTelemetry = _serviceProvider.GetService(typeof(IProductUpdateTelemetry)) as IProductUpdateTelemetry;
            // Passes straight through to the telemetry service; no Task.Run is used here.
            return puTelemetry!.SaveCurrentTelemetryData(transactionId, initTime, silentUpdate, ct);
        }

        public Task<(bool, string, string, bool, bool)> CheckFirstRunAndGetTxId(CancellationToken ct)
        {
            var puTelemetry = _serviceProvider.GetService(typeof(IProductUpdateTelemetry)) as IProductUpdateTelemetry;
            // Passes straight through; the tuple comes from the telemetry service unchanged.
            return puTelemetry!.CheckFirstRunAndGetTxId(ct);
        }

        public bool DeleteFile(string filePath)
        {
            // Any failure, a missing IFileSystem registration included, is logged as a warning and
            // returns false instead of throwing.
            try
            {
                var fileSys = _serviceProvider.GetService(typeof(IFileSystem)) as IFileSystem;
                fileSys!.File.Delete(filePath);
                return true;
            }
            catch (Exception ex)
            {
                _logger?.LogWarning($"DeleteFile: failed to delete {filePath} - {ex.Message}");   
            }
            return false;
        }
    }
}
