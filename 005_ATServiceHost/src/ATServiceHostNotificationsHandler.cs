/*
 * Hooks three notifications, whose keys come from configuration, to actions for the host's
 * lifetime. Two of them switch the OS tracking blocking on or off through IWinPrivacy and then
 * store "1" or "0" as the "State" value under WINPRIVACY:Path. The third re-runs the native
 * messaging host registration. StartAsync reads the current OS state into a field before
 * registering, and the callbacks read and update that field, so the field must be filled before
 * any notification can arrive. StopAsync removes the same registrations.
 */
namespace ATServiceHost;

using GarreDex.interfaces;
using SelnoVel;
using SelnoVel.Helper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

internal sealed class ATServiceHostNotificationsHandler : IHostedService {
	private readonly IATNotifications _notifications;
	private readonly IServiceProvider _serviceProvider;
	private readonly IConfiguration    _configuration;
	private readonly ISystemSettings   _systemSettings;
	private readonly ILogger<ATServiceHostNotificationsHandler> _logger;
	/// <summary>
	/// Captured in StartAsync and kept by the "On" and "Off" handlers, so the "On" handler acts only
	/// if blocking is off.
	/// </summary>
	private          bool              _oldWinOSBlockingState;

	public ATServiceHostNotificationsHandler(
		IATNotifications                                notifications,
		IServiceProvider                                serviceProvider,
		ISystemSettings                                 systemSettings,
		IConfiguration                                  configuration,
		ILogger<ATServiceHostNotificationsHandler>      logger) {
		_notifications  = notifications;
		_serviceProvider = serviceProvider;
		_systemSettings  = systemSettings;
		_configuration  = configuration;
		_logger         = logger;
	}

	public Task StartAsync(CancellationToken cancellationToken) {
		IWinPrivacy         iWinPrvcy    = _serviceProvider.GetRequiredService<IWinPrivacy>();
		ISystemHelper? _systemHelper = _serviceProvider.GetService<ISystemHelper>();
		// The flag starts from the live OS state, so an "On" notification that arrives while
		// blocking is already active changes nothing.
		_oldWinOSBlockingState = iWinPrvcy.GetSystemPrivacyState(_systemSettings);

		_notifications.Register(_configuration["Notifications:Settings:AllowOSTrackBlockingOn"], path => {
			_logger.LogInformation("received notification: {path} ...", path);
			// IWinPrivacy is resolved again inside each callback instead of reusing the instance
			// above; Program registers it as a singleton, so both are the same object.
			IWinPrivacy winPrvcy = _serviceProvider.GetRequiredService<IWinPrivacy>();
			// When the state is already on, the notification is only logged and neither the OS
			// setting nor the stored "State" value is written.
			if (!_oldWinOSBlockingState) {
				winPrvcy.UpdateSystemPrivacyState(_systemHelper!, _systemSettings, true);
				_oldWinOSBlockingState = true;
				_systemSettings.SetValue(_configuration["WINPRIVACY:Path"]!, "State", "1");
			}
		}, true);
		_notifications.Register(_configuration["Notifications:Settings:AllowOSTrackBlockingOff"], path => {
			_logger.LogInformation("received notification: {path} ...", path);
			IWinPrivacy winPrvcy = _serviceProvider.GetRequiredService<IWinPrivacy>();
			// Unlike the "On" handler, this one has no state check: every "Off" notification
			// writes the OS setting and stores "0", even when blocking was already off.
			winPrvcy.UpdateSystemPrivacyState(_systemHelper!, _systemSettings, false);
			_oldWinOSBlockingState = false;
			_systemSettings.SetValue(_configuration["WINPRIVACY:Path"]!, "State", "0");
		}, true);
		_notifications.Register(_configuration["Notifications:App:ReRegisterNMH"], path => {
			_logger.LogInformation("received notification: {path} ...", path);
			// Program registers the registrar as a singleton, so this is the same instance that
			// already ran Register once at host start.
			INMHRegistrarService nmhRegistrarService = _serviceProvider.GetRequiredService<INMHRegistrarService>();
			nmhRegistrarService.Register();
		}, true);

		return Task.CompletedTask;
	}

	/// <summary>
	/// Unregisters the same three keys used in StartAsync, as global channels like at registration.
	/// </summary>
	public Task StopAsync(CancellationToken cancellationToken) {
		_notifications.Unregister(_configuration["Notifications:Settings:AllowOSTrackBlockingOn"], true);
		_notifications.Unregister(_configuration["Notifications:Settings:AllowOSTrackBlockingOff"], true);
		_notifications.Unregister(_configuration["Notifications:App:ReRegisterNMH"], true);

		return Task.CompletedTask;
	}
}
