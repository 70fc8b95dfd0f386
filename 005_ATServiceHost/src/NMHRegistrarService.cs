/*
 * Registers a helper executable that sits next to this one, once when the host starts and again
 * whenever Register is called. It does this by launching the helper with "--register", but only
 * after the helper passes the signature trust check.
 */
using System.Diagnostics;
using System.Diagnostics.Abstractions;
using GarreDex.interfaces;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ATServiceHost;

public class NMHRegistrarService : BackgroundService, INMHRegistrarService {
	private readonly IProcessAbstractions _processAbstractions;
	private readonly ILogger<NMHRegistrarService> _logger;
	private readonly IVerifyTrust _verifyTrust;

	public NMHRegistrarService(IProcessAbstractions processAbstractions, IVerifyTrust verifyTrust, ILogger<NMHRegistrarService> logger) {
		_processAbstractions = processAbstractions;
		_verifyTrust = verifyTrust;
		_logger = logger;
	}

	public void Register() {
		_logger.LogInformation("Registering NMH from ATServiceHost ...");
		// The helper path is derived from this executable's path, for example
		// "...\ATServiceHost.exe" becomes "...\ATNMHost.exe"; only the file name is changed, not
		// the directory names.
		string NMHExe = Path.Combine(Path.GetDirectoryName(_processAbstractions.ExePath)!,
			Path.GetFileName(_processAbstractions.ExePath).Replace("ATServiceHost", "ATNMHost"));

		if (!_verifyTrust.IsTrusted(NMHExe)) {
			_logger.LogError("ATNMHost is not trusted, cannot register NMH");
			return;
		}

		// The started process is disposed as soon as it is launched; nothing waits for it to exit
		// or reads its exit code, so a failed registration is not seen here.
		using (_processAbstractions.Start(new ProcessStartInfo {
			FileName = NMHExe,
			Arguments = "--register",
			CreateNoWindow = true
		})) {
		}
	}

	protected override Task ExecuteAsync(CancellationToken stoppingToken) {
		Register();
		return Task.CompletedTask;
	}
}
