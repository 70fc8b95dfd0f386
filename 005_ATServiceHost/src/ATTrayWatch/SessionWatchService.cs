/*
 * Runs one watch task per session and keeps them in _watches, which is only used under a lock.
 * StartAsync starts watches for the sessions active at that moment, and OnSessionChange adds one
 * on logon, unlock, console connect or remote connect; other reasons are only logged. StopAsync
 * cancels the shared token and waits for every task started so far.
 */
using System.ServiceProcess;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ATServiceHost.ATTrayWatch;

/// <summary>
/// Runs one SessionWatch per active user session: for the sessions active at start, and for each
/// session the service control manager reports as logged on, unlocked or connected (through
/// WindowsService). A session already watched is not watched twice.
/// </summary>
public class SessionWatchService : IHostedService {
	private readonly IServiceProvider _serviceProvider;
	private readonly ISessionLauncher _launcher;
	private readonly ILogger<SessionWatchService> _logger;
	/// <summary>
	/// Entries are never removed. A completed task stays until the next Watch for that session
	/// replaces it.
	/// </summary>
	private readonly Dictionary<int, Task> _watches = new Dictionary<int, Task>();
	/// <summary>
	/// One token is shared by all watches. Once it is cancelled, Watch starts nothing more.
	/// </summary>
	private readonly CancellationTokenSource _stopping = new CancellationTokenSource();

	public SessionWatchService(IServiceProvider serviceProvider, ISessionLauncher launcher, ILogger<SessionWatchService> logger) {
		_serviceProvider = serviceProvider;
		_launcher = launcher;
		_logger = logger;
	}

	public Task StartAsync(CancellationToken cancellationToken) {
		foreach (int sessionId in _launcher.GetActiveSessions()) {
			Watch(sessionId);
		}
		return Task.CompletedTask;
	}

	public void OnSessionChange(SessionChangeReason reason, int sessionId) {
		_logger.LogInformation("Session {sessionId}: {reason}", sessionId, reason);
		switch (reason) {
			case SessionChangeReason.SessionLogon:
			case SessionChangeReason.SessionUnlock:
			case SessionChangeReason.ConsoleConnect:
			case SessionChangeReason.RemoteConnect:
				Watch(sessionId);
				break;
		}
	}

	private void Watch(int sessionId) {
		lock (_watches) {
			// Example: if session 3 unlocks while its watch is still running, nothing starts. If
			// that watch had already ended, say because keep-alive was switched off, the unlock
			// starts a new one.
			if (_stopping.IsCancellationRequested || (_watches.TryGetValue(sessionId, out Task running) && !running.IsCompleted)) {
				return;
			}
			SessionWatch watch = _serviceProvider.GetRequiredService<SessionWatch>();
			// Task.Run moves RunAsync, including its synchronous start, off the lock. Because
			// exceptions are caught and logged, each task ends normally and Task.WhenAll in
			// StopAsync does not throw for a failed watch.
			_watches[sessionId] = Task.Run(async () => {
				try {
					await watch.RunAsync(sessionId, _stopping.Token);
				} catch (Exception ex) {
					_logger.LogError(ex, "Session watch {sessionId} failed", sessionId);
				}
			});
		}
	}

	public async Task StopAsync(CancellationToken cancellationToken) {
		Task[] running;
		lock (_watches) {
			// Cancelling inside the lock means no Watch can add a task after the snapshot is
			// taken.
			_stopping.Cancel();
			running = _watches.Values.ToArray();
		}
		try {
			// WaitAsync stops waiting when the host's token is cancelled. The exception is
			// swallowed so StopAsync returns anyway, though unfinished watches may still be
			// running.
			await Task.WhenAll(running).WaitAsync(cancellationToken);
		} catch (OperationCanceledException) {
		}
	}
}
