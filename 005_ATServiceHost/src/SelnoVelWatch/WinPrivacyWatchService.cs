using ATTray.Components;
using GarreDex.interfaces;
using SelnoVel;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ATServiceHost.SelnoVelWatch;

/// <summary>
/// After WINPRIVACY:MonitorStartDelay, every WINPRIVACY:MonitorInterval seconds, reads the Windows
/// privacy state and, when it differs from the last one reported, writes it as "State" ("1"/"0")
/// under WINPRIVACY:Path, as the notifications handler does after a change it makes.
/// </summary>
public class WinPrivacyWatchService : IHostedService {
	private const string WatchTaskKey = "WinPrivacyWatch";
	private readonly ITaskScheduler _taskScheduler;
	private readonly IWinPrivacy _winPrivacy;
	private readonly ISystemSettings _systemSettings;
	private readonly IConfiguration _configuration;
	private readonly ILogger<WinPrivacyWatchService> _logger;
	private bool? _reportedState;

	public WinPrivacyWatchService(ITaskScheduler taskScheduler, IWinPrivacy winPrivacy, ISystemSettings systemSettings,
		IConfiguration configuration, ILogger<WinPrivacyWatchService> logger) {
		_taskScheduler = taskScheduler;
		_winPrivacy = winPrivacy;
		_systemSettings = systemSettings;
		_configuration = configuration;
		_logger = logger;
	}

	public Task StartAsync(CancellationToken cancellationToken) {
		TimeSpan startDelay = TimeSpan.Parse(_configuration["WINPRIVACY:MonitorStartDelay"]);
		TimeSpan interval = TimeSpan.FromSeconds(double.Parse(_configuration["WINPRIVACY:MonitorInterval"]));
		return _taskScheduler.ScheduleTaskAsync(WatchTaskKey, startDelay, interval, ReportState);
	}

	public Task StopAsync(CancellationToken cancellationToken) {
		return _taskScheduler.CancelTaskAsync(WatchTaskKey);
	}

	private void ReportState() {
		try {
			bool state = _winPrivacy.GetSystemPrivacyState(_systemSettings);
			if (state != _reportedState) {
				_systemSettings.SetValue(_configuration["WINPRIVACY:Path"]!, "State", state ? "1" : "0");
				_reportedState = state;
			}
		} catch (Exception ex) {
			// Runs on a timer thread, where an escaping exception would end the service.
			_logger.LogError(ex, "WinPrivacy state check failed");
		}
	}
}
