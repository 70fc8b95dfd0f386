/*
 * Runs one product update attempt. It first probes for a manifest under one configured name and
 * falls back to a second name, which also decides the installer arguments. It then downloads and
 * validates the manifest and compares its version with the configured current version. If the
 * manifest is newer, it downloads and validates the installer, waits for launch conditions and
 * launches it. Before each step the result is given the state that names that step's failure, so a
 * throw leaves the right state behind. Each step's telemetry event shares one transaction id, and
 * the `finally` block reports the event for the step reached. For a silent update the caller must
 * set `LockedStatusUpdateFile` beforehand; for a loud update it must set `StatusUpdateFolder` and
 * `StatusUpdateFileName`.
 */
using GarreDex.interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.IO.Abstractions;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ATCore;
using Telemetry.Events;
using Telemetry.Events.ProductUpdateEvents;

namespace ATServiceHost.SilentUpdate
{
    /// <summary>
    /// Configuration values are read once in the constructor, while the services (`HttpClient`,
    /// file system, routines, client, product info) are resolved from the provider on every call.
    /// </summary>
    internal class ProductUpdateFlow : IProductUpdateFlow
    {
        /// <summary>
        /// Records how far the flow got. The `finally` block switches on it to pick which telemetry
        /// event to send, so it must be advanced before each step's work begins.
        /// </summary>
        internal enum CurrentUpdateStep
        {
            CheckUpdate,
            DownloadUpdate,
            InstallerLaunchConditions,
            InstallerProcessStarting
        }

        private readonly IConfiguration _configuration;
        private readonly ILogger<ProductUpdateFlow> _logger;
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Passed with the poll interval to `WaitForLaunchCondition`; the timeout is also handed to
        /// `ProductUpdateTimeoutException` when the wait gives up.
        /// </summary>
        private readonly int _waitForLaunchConditionsTimeoutInMS;
        private readonly int _waitForLaunchConditionsPollIntervalInMS;
        /// <summary>
        /// Base URL from `ProductUpdate:URL`; the manifest URL is this value plus "/" + pvl +
        /// ".json", and the installer URL is built from it too.
        /// </summary>
        private readonly string _luUrl;
        /// <summary>
        /// `Version.Parse` throws if `PRODUCTVERSION` is missing or malformed, so construction
        /// fails rather than the update.
        /// </summary>
        private readonly Version _currentProductVersion;

        /// <summary>
        /// Set-only from outside, because of the private getter. It is checked only for a loud
        /// update, where it must be non-empty.
        /// </summary>
        public string StatusUpdateFolder { private get; set; }

        public string StatusUpdateFileName { private get; set; }

        /// <summary>
        /// Only used when `silentUpdate` is true. Every intermediate `SaveUpdateState` call writes
        /// the current result through it.
        /// </summary>
        public ITPSLockedFile LockedStatusUpdateFile { private get; set; }

        /// <summary>
        /// `int.Parse` throws if either wait setting is absent or not a whole number, so both keys
        /// are required at construction.
        /// </summary>
        public ProductUpdateFlow(
            IConfiguration configuration,
            IServiceProvider serviceProvider,
            ILogger<ProductUpdateFlow> logger)
        {
            _configuration = configuration;
            _logger = logger;
            _serviceProvider = serviceProvider;
            _luUrl = configuration["ProductUpdate:URL"];
            _currentProductVersion = Version.Parse(configuration["PRODUCTVERSION"]);
            _waitForLaunchConditionsTimeoutInMS =
                int.Parse(configuration[
                    "ProductUpdate:WaitForLaunchConditionsTimeoutInMS"]);
            _waitForLaunchConditionsPollIntervalInMS =
                int.Parse(configuration[
                    "ProductUpdate:WaitForLaunchConditionsPollIntervalInMS"]);
        }

        /// <summary>
        /// Sends a GET for the manifest named by `ProductUpdate:PVL:AntiTrackIcarus`. A success
        /// status selects that name with "/silent /noreboot". A non-success status or an
        /// `HttpRequestException` selects `ProductUpdate:PVL:AntiTrack` with "/qn /noreboot"
        /// instead. Any other exception propagates to the caller.
        /// </summary>
        public async Task<Tuple<string, string>> SelectPvlAsync()
        {
            string pvl = _configuration["ProductUpdate:PVL:AntiTrackIcarus"];

            // Get an HttpClient instance from the service provider, to make it testable
            HttpClient httpClient = _serviceProvider.GetRequiredService<HttpClient>();
            try
            {
                // With base B and pvl P the request goes to "B/P.json", the same shape
                // `ProductUpdateTask` later uses for the manifest it downloads.
                string url = _configuration["ProductUpdate:URL"] + "/" + pvl + ".json";
                var endpointTask = httpClient.GetAsync(url).ConfigureAwait(false);
                if ((await endpointTask).IsSuccessStatusCode)
                {
                    // Item1 is the pvl that names the manifest; Item2 is the argument string later
                    // handed to `LaunchInstaller`.
                    return new Tuple<string, string>(pvl, "/silent /noreboot");
                }
            }
            catch (HttpRequestException)
            {
            }

            return new Tuple<string, string>(_configuration["ProductUpdate:PVL:AntiTrack"], "/qn /noreboot");
        }

        /// <summary>
        /// Most failures are caught and recorded in the returned result rather than thrown.
        /// Exceptions of exactly type `OperationCanceledException`, `TaskCanceledException` or
        /// `InvalidOperationException` escape after the `finally` block runs. The setup before the
        /// `try`, including pvl selection and the first-run check, has no handler.
        /// </summary>
        public async Task<IProductUpdateResult> ProductUpdateTask(string installerFolder, bool silentUpdate,
            CancellationToken stoppingToken)
        {
            IProductUpdateResult currentResult = new ElnoVan.ProductUpdateResult(
                ProductUpdateResultState.not_started, false,
                false);

            // `GetService` with an `as` cast yields null for an unregistered service. The code
            // below dereferences these results directly, so `ICommonClient`, `IFileSystem` and
            // `IProductUpdateRoutines` must be registered.
            ICommonClient commonClient = _serviceProvider.GetService(typeof(ICommonClient)) as ICommonClient;
            IProductInfo productInfo = _serviceProvider.GetService(typeof(IProductInfo)) as IProductInfo;

            // Get an IFileSystem instance from the service provider, to make it testable
            IFileSystem fileSystem = _serviceProvider.GetService(typeof(IFileSystem)) as IFileSystem;

            // `args` is kept until the launch step, so the pvl chosen here decides the installer's
            // command line.
            var pvlTask = SelectPvlAsync().ConfigureAwait(false);
            var (pvl, args) = await pvlTask;
            string manifestUrl = _luUrl + "/" + pvl + ".json";
            // One path serves the whole flow: it is deleted on the first run after an update,
            // downloaded to, hashed, launched, and deleted again if validation fails.
            string installerPath = fileSystem.Path.Combine(commonClient.UserDataFolder,
                _configuration["BRANDNAME"] + "_AntiTrack_Installer.exe");
            IProductUpdateRoutines productUpdateRoutines = _serviceProvider.GetService(typeof(IProductUpdateRoutines)) as IProductUpdateRoutines;

            // The transaction id returned here belongs to the earlier update and is used only for
            // the first-run telemetry below; it is replaced before the new attempt starts.
            var (isFirstRunAfterUpdate, transactionId, updateProgress, isUpdateTriggerSUS, isOverrideEnabled) =
                await productUpdateRoutines.CheckFirstRunAndGetTxId(stoppingToken);

            // Only the first telemetry send of this call carries this time. After that send it is
            // set to null, so if nothing was sent before the `finally` block, that block carries
            // it instead.
            DateTimeOffset? initInstallEventTime = DateTimeOffset.UtcNow;
            if (isFirstRunAfterUpdate)
            {
                // delete installer file if exists
                productUpdateRoutines?.DeleteFile(installerPath);

                var productVersionFirstRunEvent = new ProductVersionFirstRunEvent(transactionId, DateTimeOffset.UtcNow,
                    productInfo!.ProductName, productInfo.ProductVersionString, productInfo.ProductLanguage);

                // When `isUpdateTriggerSUS` is true the first-run event is sent without the
                // install time, and the time is cleared either way.
                await productUpdateRoutines?.SendProductUpdateTelemetryFirstRun(updateProgress,
                    isUpdateTriggerSUS ? null : initInstallEventTime,
                    productVersionFirstRunEvent, isOverrideEnabled, stoppingToken);
                initInstallEventTime = null;
            }

            // Saved telemetry data is cleared here. It is saved with a real transaction id and
            // time only just before launch, and the `finally` block clears it again unless the
            // launch succeeded, so a non-null pair survives only a completed launch.
            await productUpdateRoutines.SaveCurrentTelemetryData(null, null, silentUpdate, stoppingToken);

            // Format "N" gives 32 hex digits without hyphens. All four events below share this id.
            transactionId = commonClient.CreateGuid().ToString("N");
            bool successfulUpdateActivity = false;
            var currentUpdateStep = CurrentUpdateStep.CheckUpdate;
            // All events are created up front with the same id; each timestamp is refreshed with
            // `UpdateEventTime` when its step finishes or when the `finally` block reports it.
            var checkUpdateEvent = new CheckUpdateEvent(transactionId, DateTimeOffset.UtcNow)
            {
                url = manifestUrl
            };

            var downloadUpdateEvent =
                new DownloadUpdateEvent(transactionId, DateTimeOffset.UtcNow, manifestUrl);
            var installerLaunchConditions =
                new InstallerLaunchConditionsEvent(transactionId, DateTimeOffset.UtcNow);
            var installerProcessFailedEvent = new InstallerProcessFailedEvent(transactionId,
                DateTimeOffset.UtcNow);

            // Stays null on success and when a `ProductUpdateTimeoutException` is caught, because
            // that handler never assigns it.
            Telemetry.Events.Error errorForTelemetry = null;

            try
            {
                // Register a callback for cancellation request
                using var cancelRegistration = stoppingToken.Register(() =>
                {
                    _logger?.LogError("Product Update Canceled before the task has started");
                });

                // These `InvalidOperationException`s are excluded by the general catch's filter.
                // They leave the method after the `finally` block has reported the check-update
                // event with no error.
                if (silentUpdate)
                {
                    if (LockedStatusUpdateFile == null)
                    {
                        throw new InvalidOperationException(
                            "ProductUpdateFlow.ProductUpdateTask: LockedStatusUpdateFile required to be set for a silent update");
                    }
                }
                else if (string.IsNullOrEmpty(StatusUpdateFolder) || string.IsNullOrEmpty(StatusUpdateFileName))
                {
                    throw new InvalidOperationException(
                        "ProductUpdateFlow.ProductUpdateTask: StatusUpdateFolder and StatusUpdateFileName required to be set for a loud update");
                }

                _logger.LogInformation("Product Update triggered");

                // Check cancellation request
                if (stoppingToken.IsCancellationRequested)
                {
                    // The canceled state is set, but the `OperationCanceledException` is excluded
                    // from every catch, so it propagates and the caller does not receive this
                    // result.
                    currentResult.SetCanceledState();

                    throw new OperationCanceledException("Product Update canceled before starting");
                }

                // Every step follows the same pattern: set the state describing that step's
                // failure, then do the work. If the work throws, the catch blocks build on this
                // state.
                currentResult.SetPreStepState(ProductUpdateResultState.manifest_download_failed);
                currentResult.SetVersions(_currentProductVersion.ToString(), null);


                // Download the Product Update Manifest and examine the Mmanifest file
                _logger?.LogInformation(
                    "ProductUpdateFlow.ProductUpdateTask - downloading the manifest from " + manifestUrl);
                // The `ManifestDownloadFailedException` handler reads HTTP status and attempts
                // from the exception, so download failures reported that way keep those details.
                var downloadStringResult = await productUpdateRoutines.DownloadManifest(manifestUrl, stoppingToken);

                currentResult.SetPreStepState(ProductUpdateResultState.manifest_validation_after_download_failed, false);
                currentResult.SetVersions(_currentProductVersion.ToString(), null);

                IManifestData manifestData = await productUpdateRoutines.ValidateAndParseManifest(downloadStringResult.Content, stoppingToken);

                // From here the result and the check event both carry the remote version,
                // including on failure paths later in the flow.
                currentResult.SetVersions(_currentProductVersion.ToString(), manifestData.Version);
                checkUpdateEvent.remote_version = manifestData.Version;
                checkUpdateEvent.UpdateEventTime();

                // the state file is locked, save updated state directly
                if (silentUpdate)
                {
                    await productUpdateRoutines.SaveUpdateState(currentResult, LockedStatusUpdateFile,
                        stoppingToken);
                }

                // Set before the comparison so the early return below reports "update not
                // available".
                currentResult.SetPreStepState(ProductUpdateResultState.update_not_available, true);
                currentResult.SetVersions(_currentProductVersion.ToString(), manifestData.Version);

                // check if the new version is greater than app's version
                if (Version.Parse(manifestData.Version) <=
                    _currentProductVersion)
                {
                    // send SendAsync for telemetry
                    await productUpdateRoutines?.SendProductUpdateTelemetry(initInstallEventTime, checkUpdateEvent,
                        silentUpdate, stoppingToken);
                    await productUpdateRoutines.SaveCurrentTelemetryData(null, null, silentUpdate, stoppingToken);
                    initInstallEventTime = null;
                    _logger.LogInformation("Update is not available.");
                    return currentResult;
                }

                // Set only on this path, so an early return reports the check event with
                // `found_new_version` left unset here.
                checkUpdateEvent.found_new_version = true;

                await productUpdateRoutines?.SendProductUpdateTelemetry(initInstallEventTime, checkUpdateEvent,
                    silentUpdate, stoppingToken);
                initInstallEventTime = null;

                // Download the product installer
                string installerUrl = _luUrl + "\\" + manifestData.InstallerFile;
                // Advanced before the download so a download or validation failure is reported
                // through `downloadUpdateEvent`.
                currentUpdateStep = CurrentUpdateStep.DownloadUpdate;
                downloadUpdateEvent.url = installerUrl;
                currentResult.SetPreStepState(ProductUpdateResultState.installer_download_failed, false);
                _logger?.LogInformation(
                    "ProductUpdateFlow.ProductUpdateTask - downloading the product from " + installerUrl);
                var downloadFileResult = await productUpdateRoutines.DownloadInstaller(installerUrl, installerPath, stoppingToken);

                // Recorded on the event so the telemetry shows how many tries the download took.
                downloadUpdateEvent.attempts = downloadFileResult.Attempt;

                // Validate the Download
                currentResult.SetPreStepState(ProductUpdateResultState.installer_validation_after_download_failed, false);
                // Checked against the manifest's SHA-256. The `InstallerValidateFailedException`
                // handler deletes the file and reports signature or hash as the failed check.
                await productUpdateRoutines.ValidateInstaller(installerPath, manifestData.Sha256Hash, stoppingToken);

                // the state file is locked, save updated state directly
                if (silentUpdate)
                {
                    await productUpdateRoutines.SaveUpdateState(currentResult, LockedStatusUpdateFile,
                        stoppingToken);
                }

                downloadUpdateEvent.UpdateEventTime();
                await productUpdateRoutines?.SendProductUpdateTelemetry(initInstallEventTime, downloadUpdateEvent,
                    silentUpdate, stoppingToken);

                // From here, any error is reported through `installerLaunchConditions` with a
                // fixed error code, as set in the `finally` block.
                currentUpdateStep = CurrentUpdateStep.InstallerLaunchConditions;
                currentResult.SetPreStepState(ProductUpdateResultState.waiting_for_installer_launch_condition_failed);

                // Poll for installer launch conditions
                var (launchConditionMet, totalTimeMsWaited) =
                    await productUpdateRoutines.WaitForLaunchCondition(
                        _waitForLaunchConditionsPollIntervalInMS,
                        _waitForLaunchConditionsTimeoutInMS, stoppingToken);

                installerLaunchConditions.conditions_met = LaunchConditionsMet.Yes;
                // Integer division truncates, so 4500 ms waited is recorded as 4 seconds.
                installerLaunchConditions.time_waited_seconds = totalTimeMsWaited / 1000;
                if (!launchConditionMet)
                {
                    // Starts as Yes and is overwritten only on timeout. The timeout names
                    // "main_ui_open" as the condition that blocked the launch.
                    installerLaunchConditions.conditions_met = LaunchConditionsMet.Timeout;
                    installerLaunchConditions.launch_condition = "main_ui_open";

                    // the state file is locked, save updated state directly
                    if (silentUpdate)
                    {
                        await productUpdateRoutines.SaveUpdateState(currentResult, LockedStatusUpdateFile,
                            stoppingToken);
                    }

                    // Caught by its own handler, which leaves `errorForTelemetry` null. The
                    // launch-conditions event is then sent from the `finally` block with `Timeout`
                    // and no error object.
                    throw new ProductUpdateTimeoutException(
                        _waitForLaunchConditionsTimeoutInMS);
                }

                installerLaunchConditions.UpdateEventTime();
                await productUpdateRoutines?.SendProductUpdateTelemetry(initInstallEventTime,
                    installerLaunchConditions, silentUpdate, stoppingToken);

                // the state file is locked, save updated state directly
                if (silentUpdate)
                {
                    await productUpdateRoutines.SaveUpdateState(currentResult, LockedStatusUpdateFile,
                        stoppingToken);
                }

                // reset after installer conditions to be safe
                await productUpdateRoutines.SaveCurrentTelemetryData(transactionId, DateTimeOffset.UtcNow, silentUpdate,
                    stoppingToken);

                // Launch the installer
                currentUpdateStep = CurrentUpdateStep.InstallerProcessStarting;
                currentResult.SetPreStepState(ProductUpdateResultState.installer_launch_failed);

                // The arguments come from `SelectPvlAsync`, and the hash is passed again alongside
                // the path.
                await productUpdateRoutines.LaunchInstaller(installerPath, args, manifestData.Sha256Hash, stoppingToken);

                // Only a completed `LaunchInstaller` call reaches this state; every earlier exit
                // leaves a failure or not-available state.
                currentResult.SetSuccessfulState(ProductUpdateResultState.installer_launched);

                // the state file is locked, save updated state directly
                if (silentUpdate)
                {
                    await productUpdateRoutines.SaveUpdateState(currentResult, LockedStatusUpdateFile,
                        stoppingToken);
                }

                // Set as the last statement of the `try`, so the `finally` block clears saved
                // telemetry data on every other exit.
                successfulUpdateActivity = true;
            }
            catch (ManifestDownloadFailedException mdfe)
            {
                // The HTTP status puts the error in the Infra category through `GetErrorObject`. A
                // null attempt count is recorded as 0.
                errorForTelemetry = GetErrorObject(mdfe.HttpStatus, mdfe.NativeError);
                errorForTelemetry.error_message = mdfe.Message;

                currentResult.SetErrorState(mdfe.HttpStatus, mdfe.NativeError, mdfe.NativeError);
                string errorMessage = "ManifestDownloadFailedException: " + mdfe.Message + "; update result: " +
                                      currentResult.GetDescription();
                currentResult.SetErrorMessage(errorMessage);
                currentResult.Attempt = mdfe.Attempts ?? 0;
                _logger?.LogError(errorMessage);
            }
            catch (InstallerDownloadFailedException idfe)
            {
                errorForTelemetry = GetErrorObject(idfe.HttpStatus, idfe.NativeError);
                errorForTelemetry.error_message = idfe.Message;
                currentResult.SetErrorState(idfe.HttpStatus, idfe.NativeError, idfe.NativeError);
                string errorMessage = "InstallerDownloadFailedException: " + idfe.Message + "; update result: " +
                                      currentResult.GetDescription();

                currentResult.SetErrorMessage(errorMessage);
                currentResult.Attempt = idfe.Attempts ?? 0;
                _logger?.LogError(errorMessage);
            }
            catch (ManifestValidateFailedException mvfe)
            {
                // No HTTP status is involved, and the category is forced to Application with a
                // fixed product code in place of the native code.
                errorForTelemetry = GetErrorObject(null, mvfe.NativeError);
                errorForTelemetry.error_category = Telemetry.Events.Error.ErrorCategory.Application;
                errorForTelemetry.product_error_code = "manifest_validation";
                errorForTelemetry.error_message = mvfe.Message;
                currentResult.SetErrorState(null, null, mvfe.NativeError);
                string errorMessage = "ManifestValidateFailedException: " + mvfe.Message + "; update result: " +
                                      currentResult.GetDescription();

                currentResult.SetErrorMessage(errorMessage);
                _logger?.LogError(errorMessage);
            }
            catch (InstallerValidateFailedException ivfe)
            {
                // The downloaded installer is removed before reporting. A signature failure is
                // coded "installer_signature"; any other validation failure is coded
                // "installer_hash".
                productUpdateRoutines?.DeleteFile(ivfe.InstallerPath);
                errorForTelemetry = GetErrorObject(null, ivfe.NativeError);
                errorForTelemetry.error_category = Telemetry.Events.Error.ErrorCategory.Application;
                errorForTelemetry.product_error_code =
                    ivfe.FailedValidation == InstallerValidateFailedException.Validation.signature
                        ? "installer_signature"
                        : "installer_hash";
                errorForTelemetry.error_message = ivfe.Message;
                currentResult.SetErrorState(null, ivfe.NativeError, ivfe.NativeError);
                string errorMessage = "InstallerValidateFailedException: " + ivfe.Message + "; update result: " +
                                      currentResult.GetDescription();

                currentResult.SetErrorMessage(errorMessage);
                _logger?.LogError(errorMessage);
            }
            catch (WaitingForLaunchConditionsFailedException lcfe)
            {
                // The `finally` block assigns the same product code to any error in this step, so
                // this code holds whichever handler ran.
                errorForTelemetry = GetErrorObject(null, lcfe.NativeError);
                errorForTelemetry.error_category = Telemetry.Events.Error.ErrorCategory.System;
                errorForTelemetry.product_error_code = "wait_for_launch_conditions_failed";
                errorForTelemetry.error_message = lcfe.Message;                
                currentResult.SetErrorState(null, null, lcfe.NativeError); 
                string errorMessage = "WaitingForLaunchConditionsFailedException: " + lcfe.Message +
                                      "; update result: " + currentResult.GetDescription();

                currentResult.SetErrorMessage(errorMessage);
                _logger?.LogError(errorMessage);
            }
            catch (InstallerLaunchFailedException ilfe)
            {
                errorForTelemetry = GetErrorObject(null, ilfe.NativeError);
                // Keeps the System category that `GetErrorObject` assigns when there is no HTTP
                // status.
                errorForTelemetry.product_error_code = "installer_launch_failed";
                errorForTelemetry.error_message = ilfe.Message;                
                currentResult.SetErrorState(null, null, ilfe.NativeError); 
                string errorMessage = "InstallerLaunchFailedException: " + ilfe.Message + "; update result: " +
                                      currentResult.GetDescription();

                currentResult.SetErrorMessage(errorMessage);
                _logger?.LogError(errorMessage);
            }
            catch (ProductUpdateTimeoutException lcte)
            {
                // No telemetry error is built here, so the event sent from the `finally` block
                // carries a null error.
                currentResult.SetErrorState(null, null, lcte.NativeError);
                
                string errorMessage = "ProductUpdateTimeoutException: " + lcte.Message + "; update result: " +
                                      currentResult.GetDescription();

                currentResult.SetErrorMessage(errorMessage);
                _logger?.LogError(errorMessage);
            }
            catch (ProductUpdateException fpue)
            {
                // Handles any `ProductUpdateException` not matched by a more specific handler
                // above.
                errorForTelemetry = GetErrorObject(null, fpue.NativeError);
                errorForTelemetry.error_category = Telemetry.Events.Error.ErrorCategory.Application;
                errorForTelemetry.product_error_code = "product_update_failed";
                errorForTelemetry.error_message = fpue.Message;                
                currentResult.SetErrorState(null, null, fpue.NativeError);
                string errorMessage = "ProductUpdateException: " + fpue.Message + "; update result: " +
                                      currentResult.GetDescription();

                currentResult.SetErrorMessage(errorMessage);
                _logger?.LogError(errorMessage);
            }

                // Catching all other exceptions in a separate catch
                catch (Exception e) when (e.GetType() != typeof(OperationCanceledException)
                                          && e.GetType() != typeof(TaskCanceledException)
                                          && e.GetType() != typeof(InvalidOperationException))
            {
                errorForTelemetry = GetErrorObject(null, e.HResult.ToString("X"));
                errorForTelemetry.error_message = e.Message;                
                currentResult.SetErrorState(null, null, e.HResult.ToString("X")); 
                string errorMessage = "Exception | " + e.Message + "; update result: " +
                                      currentResult.GetDescription();

                currentResult.SetErrorMessage(errorMessage);
                _logger?.LogError(e, errorMessage);
            }

            finally
            {
                // Runs on success, early return, handled failure and escaping exceptions alike, so
                // the clearing, logging and reporting below always happen.
                if (!successfulUpdateActivity)
                {
                    await productUpdateRoutines.SaveCurrentTelemetryData(null, null, silentUpdate, stoppingToken);
                }

                _logger.LogInformation("Product Update completed | " + currentResult.GetDescription());

                if (productUpdateRoutines != null)
                {
                    ProductUpdateBaseEvent eventForTelemetry = null;

                    // `CheckUpdate` covers manifest download and validation and the no-update
                    // return; `DownloadUpdate` covers installer download and hash check.
                    // `InstallerProcessStarting` reports the failed-process event only when an
                    // error exists, so a successful launch leaves the event null.
                    switch (currentUpdateStep)
                    {
                        case CurrentUpdateStep.CheckUpdate:
                            eventForTelemetry = checkUpdateEvent;
                            break;
                        case CurrentUpdateStep.DownloadUpdate:
                            eventForTelemetry = downloadUpdateEvent;
                            break;
                        case CurrentUpdateStep.InstallerLaunchConditions:
                            if (errorForTelemetry != null)
                            {
                                // Any error raised during the wait, whatever handler caught it, is
                                // reported under this single code.
                                errorForTelemetry.product_error_code = "wait_for_launch_conditions_failed";
                            }

                            eventForTelemetry = installerLaunchConditions;
                            break;
                        case CurrentUpdateStep.InstallerProcessStarting:
                            if (errorForTelemetry != null)
                            {
                                eventForTelemetry = installerProcessFailedEvent;
                            }

                            break;
                    }

                    if (eventForTelemetry != null)
                    {
                        // Attaches the error, which may be null, and stamps the event with the
                        // time the flow ended.
                        eventForTelemetry.error = errorForTelemetry;
                        eventForTelemetry?.UpdateEventTime();
                    }

                    // Called even when no event was chosen. `initInstallEventTime` is still
                    // non-null here only if no earlier telemetry send happened in this call.
                    await productUpdateRoutines?.SendProductUpdateTelemetry(initInstallEventTime,
                        eventForTelemetry, silentUpdate, stoppingToken);


                    // the state file is locked, save updated state directly
                    if (LockedStatusUpdateFile != null && silentUpdate)
                    {
                        await productUpdateRoutines.SaveUpdateState(currentResult, LockedStatusUpdateFile,
                            stoppingToken);
                    }
                }
            }

            return currentResult;
        }

        /// <summary>
        /// Status and native code go straight onto the error. The product code defaults to the
        /// native code, and callers may overwrite it. The category is Infra when an HTTP status
        /// exists and System otherwise: status 404 gives Infra, while null gives System.
        /// </summary>
        private static Telemetry.Events.Error GetErrorObject(int? httpStatus, string nativeError)
        {
            var errorObject = new Telemetry.Events.Error();
            errorObject.http_status_code = httpStatus;
            errorObject.native_error_code = nativeError;
            errorObject.product_error_code = nativeError;

            if (httpStatus.HasValue)
            {
                errorObject.error_category = Telemetry.Events.Error.ErrorCategory.Infra;
            }
            else
            {
                errorObject.error_category = Telemetry.Events.Error.ErrorCategory.System;
            }

            return errorObject;
        }
    }
}
