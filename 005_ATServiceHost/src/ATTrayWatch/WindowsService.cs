using System.Runtime.Versioning;
using System.ServiceProcess;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ATServiceHost.ATTrayWatch;

/// <summary>
/// The Windows-service lifetime of the host, which also asks the service control manager for
/// session change notifications and hands them to SessionWatchService.
/// </summary>
[SupportedOSPlatform("windows")]
public class WindowsService : WindowsServiceLifetime {
	private readonly SessionWatchService _sessionWatchService;

	public WindowsService(IHostEnvironment environment, IHostApplicationLifetime applicationLifetime, ILoggerFactory loggerFactory,
		IOptions<HostOptions> optionsAccessor, IOptions<WindowsServiceLifetimeOptions> windowsServiceOptionsAccessor,
		SessionWatchService sessionWatchService)
		: base(environment, applicationLifetime, loggerFactory, optionsAccessor, windowsServiceOptionsAccessor) {
		_sessionWatchService = sessionWatchService;
		CanHandleSessionChangeEvent = true;
	}

	protected override void OnSessionChange(SessionChangeDescription changeDescription) {
		_sessionWatchService.OnSessionChange(changeDescription.Reason, changeDescription.SessionId);
		base.OnSessionChange(changeDescription);
	}
}
