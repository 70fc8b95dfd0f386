/*
 * Declares the separate steps of a product update: fetching and validating a manifest,
 * downloading, hash-checking and launching an installer, waiting for a launch condition, saving
 * and reading update state, and sending telemetry. Every step takes a cancellation token except
 * file deletion.
 */
using GarreDex.interfaces;
using Telemetry.Events;

namespace ATServiceHost.SilentUpdate
{
    interface IProductUpdateRoutines
    {
        Task<DownloadStringResult> DownloadManifest(string manifestUrl, CancellationToken stoppingToken);
        Task<IManifestData> ValidateAndParseManifest(string manifest, CancellationToken stoppingToken);
        Task<DownloadFileResult> DownloadInstaller(string installerUrl, string installerPath, CancellationToken stoppingToken);
        Task ValidateInstaller(string installerFile, string sha256Installer, CancellationToken stoppingToken);
        /// <summary>
        /// The result tuple has unnamed elements, so callers depend on their order; the two
        /// integers give the polling interval and the overall timeout in milliseconds.
        /// </summary>
        Task<(bool, int)> WaitForLaunchCondition(int pollIntervalMs, int operationTimeoutMS, CancellationToken stoppingToken);
        Task LaunchInstaller(string installerFile, string commandLine, string sha256Installer, CancellationToken stoppingToken);
        /// <summary>
        /// Two overloads save state, one as a raw string and one as an update result, both through
        /// the supplied locked-file handle.
        /// </summary>
        Task SaveUpdateState(string updateState, ITPSLockedFile lockedFile, CancellationToken stoppingToken);
        Task SaveUpdateState(IProductUpdateResult result, ITPSLockedFile lockedFile, CancellationToken stoppingToken);
        Task<string> ReadUpdateState(string statusUpdateFolder, string statusUpdateFileName, CancellationToken stoppingToken);
        Task SendProductUpdateTelemetry(DateTimeOffset? initEventTime, IEvent telemetryEvent, bool silentUpdate, CancellationToken ct);
        Task SendProductUpdateTelemetryFirstRun(string fromProductVersion, DateTimeOffset? initEventTime, IEvent telemetryEvent, bool silentUpdate, CancellationToken ct);
        Task<(DateTime, ProductUpdateResultState, bool)> ReadAndParseUpdateState(string statusUpdateFolder, string statusUpdateFileName, CancellationToken stoppingToken);
        Task SaveCurrentTelemetryData(string transactionId, DateTimeOffset? initTime, bool silentUpdate, CancellationToken ct);
        Task<(bool, string, string, bool, bool)> CheckFirstRunAndGetTxId(CancellationToken ct);
        bool DeleteFile(string filePath);
    }
}
