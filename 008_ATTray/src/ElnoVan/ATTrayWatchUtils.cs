namespace ElnoVan;

using GarreDex.interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
public class ATTrayWatchUtils : IATTrayWatchUtils, IHostedService
{
    private const string ATWatchDisabledName = "ATWatchDisabled";
    private readonly ISystemSettings _systemSettings;
    private readonly ILogger<ATTrayWatchUtils> _logger;
    private readonly string _attrayVolitileRegistryGuid;
    private readonly string _currentUserSID;
    private readonly int _currentSessionId;
    private bool _sessionWatchStateOnExit;

    public ATTrayWatchUtils(ISystemSettings systemSettings, ILogger<ATTrayWatchUtils> logger, IConfiguration configuration)
    {
        _systemSettings = systemSettings;
        _logger = logger;
        // Used as a prefix of the volatile key name, so every process sharing it must read the
        // same configuration value.
        this._attrayVolitileRegistryGuid = configuration["ATTray:VolitileRegistryGuid"];
        // On other platforms the SID stays null and the session id stays 0, so the current-session
        // shortcut in GetRegistryPath never matches a real SID.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            this._currentUserSID = WindowsIdentity.GetCurrent().Owner.ToString();
            this._currentSessionId = Process.GetCurrentProcess().SessionId;
        }
    }

    /*
       To protect against disabling entire app by bad input, always assume the worse case:
       if state is not set to "disabled" - function returns "enabled".
       This is safest option, as it would be very strange
         if watcher would *DISABLE* itself upon reading *bad* or *missing* disable flag from the registry.
    */

    // process monitoring - this is used by watcher process
    protected string GetRegistryPath(string userSID, int sessionID)
    {
        // Reading another user's hive through HKEY_USERS requires the process to have access to
        // that hive.
        string root = $"HKEY_USERS\\{userSID}";
        if (_currentUserSID == userSID && _currentSessionId == sessionID)
        {
            // we are reading from current user session, may use faster (no impersonation needed) alias. Not strictly needed, keep for safety.
            root = "HKEY_CURRENT_USER";
        }
        // to avoid collision, system volatile environment space key name contains an arbitrary GUID
        return $"{root}\\Volatile Environment\\{_attrayVolitileRegistryGuid}_{sessionID}";
    }
    #region Client API
    /// <summary>
    /// Stores 1 for disabled and 0 for enabled; access-denied failures are logged and swallowed,
    /// other exceptions propagate.
    /// </summary>
    public void SetKeepAliveState(bool enable, string userSID, int sessionID)
    {
        try
        {
            _logger.LogInformation("ATTray Session Watch status: {enable}", enable);
            _systemSettings.SetVolatileValue(GetRegistryPath(userSID, sessionID), ATWatchDisabledName, enable ? 0 : 1);
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogError(ex, "UnauthorizedAccessException in ATTray SetKeepAlive");
        }
    }
    /// <summary>
    /// Only an exact value of 1 means disabled; a missing key (default -1), 0 or any other number
    /// reads as enabled.
    /// </summary>
    public bool KeepAliveDisabled(string userSID, int sessionID)
    {
        if (_systemSettings.GetValue<int>(GetRegistryPath(userSID, sessionID), ATWatchDisabledName, -1) == 1)
        {
            _logger.LogWarning("App recovery disabled by registry");
            return true;
        }
        return false;
    }
    /// <summary>
    /// Starting the host always marks the session enabled, even if a previous run left it disabled.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        SetKeepAliveState(true, _currentUserSID, _currentSessionId);
        return Task.CompletedTask;
    }
    /// <summary>
    /// Writes whatever Enable or Disable last chose; if neither was called the field is false, so
    /// stopping marks the session disabled.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        SetKeepAliveState(this._sessionWatchStateOnExit, _currentUserSID, _currentSessionId);
        return Task.CompletedTask;
    }
    public void Enable()
    {
        SetKeepAliveState(true, _currentUserSID, _currentSessionId);
        this._sessionWatchStateOnExit = true;
    }
    public void Disable()
    {
        SetKeepAliveState(false, _currentUserSID, _currentSessionId);
        this._sessionWatchStateOnExit = false;
    }
    #endregion
}
