using System.ComponentModel;
using System.Diagnostics.Abstractions;
using ElnoVan;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace ATServiceHost.ATTrayWatch;

/// <summary>
/// Keeps ATTray running in one user session: starts it when the session has none (with
/// ATTray:StartOnDemand), restarts it each time it exits, and stops when the user switched the
/// keep-alive off (IATTrayWatchUtils) or after AtTrayWatchService:MaxShortLifeCount lives in a row
/// shorter than AtTrayWatchService:ShortLifeInSeconds.
/// </summary>
public class SessionWatch {
	private const string ATTrayName = "ATTray";
	private readonly ISessionLauncher _launcher;
	private readonly IATTrayWatchUtils _watchUtils;
	private readonly IConfiguration _configuration;
	private readonly ILogger<SessionWatch> _logger;

	public SessionWatch(ISessionLauncher launcher, IATTrayWatchUtils watchUtils, IConfiguration configuration, ILogger<SessionWatch> logger) {
		_launcher = launcher;
		_watchUtils = watchUtils;
		_configuration = configuration;
		_logger = logger;
	}

	public async Task RunAsync(int sessionId, CancellationToken cancellationToken) {
		string userSID;
		try {
			userSID = _launcher.GetUserSID(sessionId);
		} catch (ArgumentException ex) {
			_logger.LogWarning(ex, "No user in session {sessionId}, ATTray not watched", sessionId);
			return;
		}

		bool startOnDemand = _configuration["ATTray:StartOnDemand"] == "1";
		int maxShortLifeCount = _configuration.GetValue<int>("AtTrayWatchService:MaxShortLifeCount");
		TimeSpan shortLife = TimeSpan.FromSeconds(_configuration.GetValue<int>("AtTrayWatchService:ShortLifeInSeconds"));
		int shortLifeCount = 0;
		bool firstRound = true;

		while (!cancellationToken.IsCancellationRequested) {
			// The tray writes the flag when the user exits it, so it is read again after every exit.
			if (_watchUtils.KeepAliveDisabled(userSID, sessionId)) {
				_logger.LogInformation("ATTray keep-alive is off in session {sessionId}", sessionId);
				return;
			}

			IProcess tray = _launcher.FindProcess(sessionId, ATTrayName);
			if (tray == null) {
				// Without start on demand the logon starts the tray; the watch only restarts one it saw.
				if (firstRound && !startOnDemand) {
					return;
				}
				_logger.LogInformation("Starting ATTray in session {sessionId}", sessionId);
				try {
					tray = _launcher.StartInSession(sessionId, Path.Combine(AppContext.BaseDirectory, ATTrayName + ".exe"), "");
				} catch (Win32Exception ex) {
					_logger.LogError(ex, "Cannot start ATTray in session {sessionId}", sessionId);
					return;
				}
			}
			firstRound = false;

			using (tray) {
				DateTime started = DateTime.UtcNow;
				try {
					await tray.WaitForExitAsync(cancellationToken);
				} catch (OperationCanceledException) {
					return;
				}
				if (DateTime.UtcNow - started < shortLife) {
					if (++shortLifeCount >= maxShortLifeCount) {
						_logger.LogError("ATTray exited {count} times within {seconds}s in session {sessionId}, not restarted", shortLifeCount, shortLife.TotalSeconds, sessionId);
						return;
					}
				} else {
					shortLifeCount = 0;
				}
			}
		}
	}
}
