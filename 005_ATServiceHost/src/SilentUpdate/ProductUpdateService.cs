using System.Diagnostics;
using System.Net;
using GarreDex.Helpers;
using GarreDex.interfaces;
using ATServiceHost.SilentUpdate;
using System.Globalization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ATServiceHost.SilentUpdate;

/// <summary>
/// The silent update of the Windows service: locks the status file that the tray's loud update
/// reads, runs the update flow at start and then every ProductUpdate:IntervalInMinutes, or
/// sooner after a server error or a network error, until the host stops.
/// </summary>
internal class ProductUpdateService : BackgroundService
{
	internal const string StatusUpdateFileName = "d65m65aueb3x.dat";

	private readonly IConfiguration _configuration;
	private readonly ICommonClient _commonClient;
	private readonly IServiceProvider _serviceProvider;
	private readonly ILogger<ProductUpdateService> _logger;

	public ProductUpdateService(IConfiguration configuration,
		ICommonClient commonClient,
		IServiceProvider serviceProvider,
		ILogger<ProductUpdateService> logger)
	{
		_configuration = configuration;
		_commonClient = commonClient;
		_serviceProvider = serviceProvider;
		_logger = logger;
	}

	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		var locker = _serviceProvider.GetService(typeof(ITPSFileLocker)) as ITPSFileLocker;
		// The status file stays locked while the service runs; the tray can still read it.
		using var lockedFile = await locker!.LockAsync(_commonClient.ApplicationDataFolder, StatusUpdateFileName, stoppingToken);
		while (!stoppingToken.IsCancellationRequested)
		{
			string intervalKey;
			try
			{
				var flow = _serviceProvider.GetService(typeof(IProductUpdateFlow)) as IProductUpdateFlow;
				flow!.StatusUpdateFolder = _commonClient.ApplicationDataFolder;
				flow.StatusUpdateFileName = StatusUpdateFileName;
				flow.LockedStatusUpdateFile = lockedFile;
				var result = await flow.ProductUpdateTask(_commonClient.UserDataFolder, true, stoppingToken);
				intervalKey = GetIntervalKey(result);
			}
			catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
			{
				// What escapes the flow (the channel probe timing out, for example) is paced like a
				// network error.
				_logger?.LogError(ex, "ProductUpdateService: the product update failed");
				intervalKey = "ProductUpdate:IntervalInMinutesNetworkError";
			}
			await Task.Delay(TimeSpan.FromMinutes(double.Parse(_configuration[intervalKey], CultureInfo.InvariantCulture)), stoppingToken);
		}
	}

	/// <summary>
	/// A failure with a non-2xx HTTP status waits the server-error interval; a failed download
	/// with no HTTP status at all waits the network-error interval.
	/// </summary>
	internal static string GetIntervalKey(IProductUpdateResult result)
	{
		if (!result.Succeeded)
		{
			if (((HttpStatusCode?)result.HttpStatus).IsServerError())
			{
				return "ProductUpdate:IntervalInMinutesServerError";
			}
			if (result.HttpStatus == null && (result.State == ProductUpdateResultState.manifest_download_failed
			                                  || result.State == ProductUpdateResultState.installer_download_failed))
			{
				return "ProductUpdate:IntervalInMinutesNetworkError";
			}
		}
		return "ProductUpdate:IntervalInMinutes";
	}
}

/// <summary>
/// Each field is null when that stage produced no value; Attempt defaults to 0.
/// </summary>
internal struct DownloadStringResult
{
	internal DownloadStringResult(
		int attempt = 0,
		string? content = null,
		int? hresult = null,
		HttpStatusCode? httpStatus = null)
	{
		Content = content;
		HResult = hresult;
		HttpStatus = httpStatus;
		Attempt = attempt;
	}

	internal string? Content { get; set; }

	internal int? HResult { get; set; }

	internal HttpStatusCode? HttpStatus { get; set; }

	internal int Attempt { get; set; }
}

internal struct DownloadFileResult
{
	internal DownloadFileResult(
		int attempt = 0,
		int? hresult = null,
		HttpStatusCode? httpStatus = null)
	{
		HResult = hresult;
		HttpStatus = httpStatus;
		Attempt = attempt;
	}

	internal int? HResult { get; set; }

	internal HttpStatusCode? HttpStatus { get; set; }

	internal int Attempt { get; set; }
}

/// <summary>
/// The main UI counts as running when any process named "ATMain" exists in any session.
/// </summary>
public class LaunchConditions:ILaunchConditions
{
	public bool IsMainUIRunning() => IsProcessRunning("ATMain");

	public static bool IsProcessRunning(string name)
	{
		// Matches the process name without the ".exe" extension.
		return Process.GetProcessesByName(name).Length > 0;
	}
}
