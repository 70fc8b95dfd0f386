/*
 * Runs the install, uninstall and first-run steps for the application, each returning an exit code
 * where 0 means success. Install and uninstall first refuse to act unless the parent process's
 * executable passes the signature check. They then drive helper executables from this program's
 * folder, the custom URI scheme entries and the toast activator registration. Install also grants
 * file ACLs under the configured APPDATA folder. The protected helpers hold the registry and ACL
 * details. Paths, registry roots and identifiers all come from configuration, and the class keeps
 * no state beyond its injected services.
 */
using GarreDex.interfaces;
using GarreDex.interfaces.Extensions;
using ATTray.Win;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using System.Diagnostics.Abstractions;
using System.IO.Abstractions;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.Versioning;

namespace ATTray.Win
{
    /// <summary>
    /// Marked Windows-only because the ACL types and registry-backed settings it uses exist only on
    /// Windows.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class CustomInstallActions
    {
        /// <summary>
        /// Every dependency is injected and never reassigned, and process, file-system and registry
        /// work goes through these abstractions rather than static APIs.
        /// </summary>
        private readonly IVerifyTrust _verifyTrust;
        private readonly IFileSystem _fileSystem;
        private readonly IConfiguration _configuration;
        private readonly ISystemSettings _systemSettings;
        private readonly IProcessAbstractions _processAbstractions;
        private readonly IATNotifications _notifications;
        private readonly INotificationManager _notificationManager;
        private readonly ILogger<CustomInstallActions> _logger;

        public CustomInstallActions(
            IVerifyTrust verifyTrust,
            IFileSystem fileSystem,
            IConfiguration configuration,
            ISystemSettings systemSettings,
            IProcessAbstractions processAbstractions,
            IATNotifications notifications,
            INotificationManager notificationManager,
            ILogger<CustomInstallActions> logger)
        {
            _verifyTrust = verifyTrust;
            _fileSystem = fileSystem;
            _configuration = configuration;
            _systemSettings = systemSettings;
            _processAbstractions = processAbstractions;
            _notifications = notifications;
            _notificationManager = notificationManager;
            _logger = logger;
        }

        /// <summary>
        /// Returns 0 on success, E_ACCESSDENIED for an untrusted parent, or the exception HResult
        /// when activator registration throws. Otherwise it returns the first nonzero exit code,
        /// checking ATServiceHost before ATNMHost. File, ACL and registry exceptions propagate to
        /// the caller.
        /// </summary>
        public int RunInstallHelper()
        {
            var pid = _processAbstractions.CurrentProcessId;
            _logger.LogInformation("verifying parent process ...");
            using (var process = _processAbstractions.GetProcessById(pid))
            using (var parentProcess = process.Parent)
            {
                // The check runs before any file, registry or process change, so a refused caller
                // leaves everything untouched.
                if (_verifyTrust.IsTrusted(parentProcess.MainModulePath) == false)
                {
                    _logger.LogError("Parent process doesn't contain a trusted signature!");
                    return unchecked((int)0x80070005); // E_ACCESSDENIED
                }

                _logger.LogInformation("Modifying access rule for files under %APPDATA% ...");
                // The folder comes from the configuration's path expansion map, not from this
                // process's environment.
                var appDataFolder = _configuration["Common Client:PathExpansionMap:APPDATA"];
                var touchFile = Path.Combine(appDataFolder, "global.db");
                // OpenWrite creates global.db when it is absent and Dispose closes it at once, so
                // the file exists for the enumeration below and receives the ACL even on a fresh
                // install.
                _fileSystem.File.OpenWrite(touchFile).Dispose();

                foreach (var eachFile in _fileSystem.Directory.EnumerateFiles(appDataFolder, "*", SearchOption.TopDirectoryOnly))
                {
                    // Only top-level files qualify: global.db, plus any file whose name without
                    // extension is exactly 64 characters. A 64-character name with any extension
                    // matches; a 63-character one does not.
                    if (Path.GetFileNameWithoutExtension(eachFile).Length == 64 ||
                        Path.GetFileName(eachFile) == "global.db")
                    {
                        AddFileSecurity(eachFile);
                    }
                }

                // Each NATU-* folder gets the ACL itself, along with its top-level files; nested
                // subfolders are not visited.
                foreach (var eachFolder in _fileSystem.Directory.EnumerateDirectories(appDataFolder, "NATU-*", SearchOption.TopDirectoryOnly))
                {
                    AddFileSecurity(eachFolder);

                    foreach (var eachFile in _fileSystem.Directory.EnumerateFiles(eachFolder, "*", SearchOption.TopDirectoryOnly))
                    {
                        AddFileSecurity(eachFile);
                    }
                }

                string atTrayPath = _processAbstractions.ExePath;
                string folder = _processAbstractions.ExeFolder;

                _logger.LogInformation("Copying TL.dat ...");
                // Overwrite is true, so a reinstall replaces an existing TL.dat.
                _fileSystem.File.Copy(Path.Combine(folder, "TL.dat"), Path.Combine(_configuration["Common Client:PathExpansionMap:APPDATA"], "TL.dat"), true);

                _logger.LogInformation("Registering ATNMHost ...");
                // ATNMHost is started here but not waited on until ATServiceHost finishes, so its
                // registration runs alongside the remaining steps. The using block below releases
                // its handle on every return path.
                IProcess atNMProcess = _processAbstractions.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = Path.Combine(folder, "ATNMHost.exe"),
                    Arguments = $"--register --logdir \"{_configuration["Serilog:WriteToFolder"]}\"",
                    CreateNoWindow = true
                });

                using (atNMProcess)
                {
                    _logger.LogInformation("Registering toast activation handler ...");
                    try
                    {
                        // The triple braces wrap the configured GUID in braces, for example abc
                        // becomes {abc}. The shortcut is given as a relative path: the PRODUCTNAME
                        // value as folder, then the display name with .lnk.
                        _notificationManager.RegisterActivator(
                            atTrayPath,
                            $"{{{_configuration["WNS:NotificationActivatorGUID"]}}}",
                            _configuration["WNS:AUMID"],
                            $"\\{_configuration["PRODUCTNAME"]}\\{_configuration.ProductDisplayName()}.lnk",
                            true);
                    }
                    catch (Exception exception)
                    {
                        _logger.LogError(exception, "NotificationManager.RegisterActivator(...): {Message}", exception.Message);
                        // Returning here skips the URI scheme, the relaunch and the service
                        // install, and ATNMHost's exit code is never checked.
                        return exception.HResult;
                    }

                    _logger.LogInformation("Registering nortonantitrack:// URI Scheme...");
                    var atMainPath = Path.Combine(folder, "ATMain.exe");
                    // The scheme handler points at ATMain.exe beside this executable, not at the
                    // running program.
                    SetCustomScheme(atMainPath);

                    _logger.LogInformation("Starting ATTray ...");
                    _logger.LogInformation("re-launching ATTray as unelevated ...");
                    var cctoken = Environment.GetEnvironmentVariable("CCTOKEN");
                    var ottoken = Environment.GetEnvironmentVariable("OTTOKEN");
                    // With CCTOKEN=a and OTTOKEN=b the arguments are "/CCTOKEN a /OTTOKEN b". With
                    // only CCTOKEN=a they are "/CCTOKEN a " with a trailing space, and with
                    // neither they are empty.
                    var args = "";
                    if (cctoken != null)
                    {
                        args = "/CCTOKEN " + cctoken + " ";
                    }
                    args += (ottoken != null) ? "/OTTOKEN " + ottoken : "";

                    // The relaunched copy is not waited on.
                    _processAbstractions.StartUnElevated(atTrayPath, args, "");

                    _logger.LogInformation("installing ATServiceHost ...");
                    IProcess atServiceProcess = _processAbstractions.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = Path.Combine(folder, "ATServiceHost.exe"),
                        Arguments = $"--install --logdir \"{_configuration["Serilog:WriteToFolder"]}\"",
                        CreateNoWindow = true
                    });

                    using (atServiceProcess)
                    {
                        // ATServiceHost's exit code is checked first, so its failure is reported
                        // in preference to ATNMHost's, which is only awaited after the service
                        // install succeeded.
                        atServiceProcess.WaitForExit();
                        if (atServiceProcess.ExitCode != 0)
                        {
                            _logger.LogError("ATServiceHost returns {ExitCode}!", atServiceProcess.ExitCode);
                            return atServiceProcess.ExitCode;
                        }

                        atNMProcess.WaitForExit();
                        if (atNMProcess.ExitCode != 0)
                        {
                            _logger.LogError("ATNMHost returns {ExitCode}!", atNMProcess.ExitCode);
                            return atNMProcess.ExitCode;
                        }
                        return 0;
                    }
                }
            }
        }

        /// <summary>
        /// Undoes the install in order: unregisters ATNMHost, uninstalls the service, asks running
        /// instances to quit, then removes the URI scheme and toast activator and kills leftovers.
        /// It stops at the first failure, returning E_ACCESSDENIED, a child's nonzero exit code or
        /// the activator exception's HResult.
        /// </summary>
        public int RunUninstallHelper()
        {
            int currentPid = _processAbstractions.CurrentProcessId;
            _logger.LogInformation("verifying parent process ...");
            using (var currentProcess = _processAbstractions.GetProcessById(currentPid))
            using (var parentProcess = currentProcess.Parent)
            {
                if (_verifyTrust.IsTrusted(parentProcess.MainModulePath) == false)
                {
                    _logger.LogError("Parent process doesn't contain a trusted signature!");
                    return unchecked((int)0x80070005); // E_ACCESSDENIED
                }

                // Trailing backslashes are trimmed so the folder matches the directory form that
                // the instance filters below compare against.
                var exeFolder = _processAbstractions.ExeFolder.TrimEnd('\\');

                _logger.LogInformation("Unregistering ATNMHost ...");
                // ATNMHost must unregister successfully before the service is touched; a nonzero
                // exit code ends the uninstall with nothing else removed.
                using (var atNMProcess = _processAbstractions.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = Path.Combine(exeFolder, "ATNMHost.exe"),
                    Arguments = $"--unregister --logdir \"{_configuration["Serilog:WriteToFolder"]}\"",
                    CreateNoWindow = true
                }))
                {
                    atNMProcess.WaitForExit();
                    if (atNMProcess.ExitCode != 0)
                    {
                        _logger.LogError("ATNMHost returns {ExitCode}!", atNMProcess.ExitCode);
                        return atNMProcess.ExitCode;
                    }

                    _logger.LogInformation("uninstalling ATServiceHost ...");
                    using (var atServiceProcess = _processAbstractions.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = Path.Combine(exeFolder, "ATServiceHost.exe"),
                        Arguments = $"--uninstall --logdir \"{_configuration["Serilog:WriteToFolder"]}\"",
                        CreateNoWindow = true
                    }))
                    {
                        atServiceProcess.WaitForExit();
                        if (atServiceProcess.ExitCode != 0)
                        {
                            _logger.LogError("ATServiceHost returns {ExitCode}!", atServiceProcess.ExitCode);
                            return atServiceProcess.ExitCode;
                        }

                        _logger.LogInformation("shutting down other running instances ...");
                        // Broadcasts the configured shutdown notification so running instances get
                        // a chance to exit before any are killed.
                        _notifications.Post(_configuration["Notifications:App:ShutDown"], true);

                        // The query is deferred: Count() below and the foreach each run the
                        // filter, which skips this process and copies running from any other
                        // folder.
                        var atProcesses = _processAbstractions.GetProcessByName("ATTray")
                            .Concat(_processAbstractions.GetProcessByName("ATMain"))
                            .Concat(_processAbstractions.GetProcessByName("ATNMHost"))
                            .Where(process => process.Id != currentPid && process.MainModuleFolder == exeFolder);
                        var tasks = new List<Task>();
                        using (CancellationTokenSource cts = new CancellationTokenSource())
                        {

                            _logger.LogInformation("Found {number} instances ...", atProcesses.Count());
                            // Each wait runs on the thread pool and observes the shared token, so
                            // one cancellation stops every outstanding wait.
                            foreach (var process in atProcesses)
                                tasks.Add(Task.Run(async () =>
                                {
                                    await process.WaitForExitAsync(cts.Token).ConfigureAwait(false);
                                    _logger.LogInformation("{ProcessName}:{Id} exited.", process.ProcessName, process.Id);
                                }, cts.Token));

                            // Waits at most 30000 ms, 30 seconds, for all instances together
                            // rather than per process.
                            if (!Task.WaitAll(tasks.ToArray(), 30000))
                            {
                                _logger.LogWarning("Some processes didn't quit in time!");
                                // Cancelling only ends the waits; processes still running are
                                // handled by the kill loop further down.
                                cts.Cancel();
                            }
                            else
                            {
                                _logger.LogInformation("All processes exited in time.");
                            }

                            _logger.LogInformation("Unregistering nortonantitrack:// URI Scheme...");
                            RemoveCustomScheme();

                            _logger.LogInformation("Unregistering toast activation handler ...");
                            try
                            {
                                _notificationManager.UnregisterActivator($"{{{_configuration["WNS:NotificationActivatorGUID"]}}}");
                            }
                            catch (Exception exception)
                            {
                                _logger.LogError(exception, "NotificationManager.UnregisterActivator(...): {Message}", exception.Message);
                                // Returning here leaves the kill step below undone.
                                return exception.HResult;
                            }

                            _logger.LogInformation("kill running zombie instances if there's any ...");
                            // ATServiceHost is included here although it was not waited on above.
                            // HasExited skips processes that already quit, and WaitForExit blocks
                            // until each killed one is gone.
                            foreach (var name in new string[] { "ATTray", "ATNMHost", "ATMain", "ATServiceHost" })
                                foreach (var process in _processAbstractions.GetProcessByName(name).Where(process => process.Id != currentPid && process.MainModuleFolder == exeFolder))
                                {
                                    if (!process.HasExited)
                                    {
                                        _logger.LogWarning("killing {ProcessName}:{Id} ...", process.ProcessName, process.Id);
                                        process.Kill();
                                        process.WaitForExit();
                                    }
                                }

                            return 0;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// With ANTITRACK_INSTALLER_SESSION unset or "1" and neither token set, ATMain is launched
        /// unelevated; "0" or any token skips the launch. It then reports completion to the
        /// optional helper and always returns 0.
        /// </summary>
        public int RunFirstrunHelper(IIcarusHelper? icarusHelper)
        {
            if (Environment.GetEnvironmentVariable("ANTITRACK_INSTALLER_SESSION") != "0")
            {
                var cctoken = Environment.GetEnvironmentVariable("CCTOKEN");
                var ottoken = Environment.GetEnvironmentVariable("OTTOKEN");

                if (cctoken != null || ottoken != null)
                {
                    _logger.LogInformation("The installer is performing silent activation. skipping launching ATMain ...");
                }
                else
                {
                    var atTrayPath = Path.Combine(_processAbstractions.ExeFolder, "ATMain.exe");
                    _logger.LogInformation("launching ATMain as unelevated ...");
                    _processAbstractions.StartUnElevated(atTrayPath, "", "");
                }
            }
            else
            {
                _logger.LogInformation("The installer is launched from SYSTEM session. skipping launching ATMain ...");
            }

            if (icarusHelper != null)
                icarusHelper.CompleteOperationAsync(_configuration["BRANDNAME"].ToLower() + "-atrk", "").Wait();

            return 0;
        }

        /// <summary>
        /// Writes the Windows URL protocol layout under the configured root. The default value is
        /// the description, and an empty URL Protocol value marks the key as a protocol handler.
        /// The icon is index 0 of the executable, and the open command passes the URI as %1. For
        /// C:\App\ATMain.exe the command is "C:\App\ATMain.exe" "%1".
        /// </summary>
        protected void SetCustomScheme(string atMainPath)
        {
            var rootKey = _configuration["CustomScheme:RegistryBasePath"];
            _systemSettings.SetValue(rootKey, "", _configuration["CustomScheme:DefaultValue"]);
            _systemSettings.SetValue(rootKey, "URL Protocol", "");
            _systemSettings.SetValue(rootKey + "\\DefaultIcon", "", "\"" + atMainPath + "\",0");
            _systemSettings.SetValue(rootKey + "\\shell\\open\\command", "", "\"" + atMainPath + "\" \"%1\"");
        }

        protected void RemoveCustomScheme()
        {
            // Deletes the configured root key with all its subkeys, removing everything
            // SetCustomScheme wrote.
            var rootKey = _configuration["CustomScheme:RegistryBasePath"];
            _systemSettings.DeleteKeyTree(rootKey);
        }

        /// <summary>
        /// Adds allow rules to the existing ACL rather than replacing it: Users may modify, and
        /// Administrators and SYSTEM get full control. Nothing changes until SetAccessControl
        /// writes the modified security back.
        /// </summary>
        protected void AddFileSecurity(string path)
        {
            var fileInfo = _fileSystem.FileInfo.FromFileName(path);
            var fileSecurity = fileInfo.GetAccessControl();
            fileSecurity.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.Modify,
                AccessControlType.Allow));
            fileSecurity.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                FileSystemRights.FullControl,
                AccessControlType.Allow));
            fileSecurity.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                FileSystemRights.FullControl,
                AccessControlType.Allow));
            fileInfo.SetAccessControl(fileSecurity);
        }
    }
}
