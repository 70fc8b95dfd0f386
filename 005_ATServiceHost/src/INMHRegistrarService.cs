using Microsoft.Extensions.Hosting;

namespace ATServiceHost;

/// <summary>
/// Registers the native messaging host (ATNMHost --register): once as a hosted service at startup,
/// and again through Register on a re-register notification.
/// </summary>
public interface INMHRegistrarService : IHostedService {
	void Register();
}
