/*
 * Loads a list of privacy registry values and scheduled tasks from JSON, reads their live state to
 * decide whether protection is fully on, and writes the on or off values. GetSystemPrivacyState
 * deserializes a fresh PrivacySetting into the privacySetting field and fills its Default fields
 * and MachineState. UpdateSystemPrivacyState calls it first so that field is populated, stops the
 * telemetry service when turning on, writes registry values and then sets each task's enabled
 * flag. Registry entries under HKEY_CURRENT_USER are rewritten into the hive of each active
 * session's user. Registry reads and writes go through ISystemSettings, task and service changes
 * through ISystemHelper.
 */
using GarreDex.interfaces;
using SelnoVel.Helper;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.ServiceProcess;
using Microsoft.Extensions.Logging;

namespace SelnoVel 
{ 
    public interface IWinPrivacy
    {
        public bool GetSystemPrivacyState(ISystemSettings _systemSettings);

        public bool UpdateSystemPrivacyState(ISystemHelper _systemHelper, ISystemSettings _systemSettings, bool turnOn);
    }

    [SupportedOSPlatform("windows")]
    public class WinPrivacy : IWinPrivacy
    {
        /// <summary>
        /// Replaced on every GetSystemPrivacyState call; UpdateSystemPrivacyState reads Registries
        /// and Tasks from it right after that call.
        /// </summary>
        private PrivacySetting privacySetting;
        private readonly ISystemHelper _systemHelper;
        private readonly ISystemSettings _systemSettings;
        private readonly ILogger<WinPrivacy> _logger;

        public WinPrivacy(ISystemSettings systemSettings, ISystemHelper systemHelper, ILogger<WinPrivacy> logger)
        {
            _systemSettings = systemSettings;
            _systemHelper = systemHelper;
            _logger = logger;

        }

        /// <summary>
        /// Initialize privacy regitries and tasks parameter.
        /// </summary>
        /// <returns>privacySetting JSON parameter</returns>
        public static PrivacySetting InitializePrivacyParameters()
        {
            // Each call builds a new object, so Default and MachineState from an earlier check are
            // not carried over.
            return JsonConvert.DeserializeObject<PrivacySetting>(PrivacySettingData.Data);
        }
        /// <summary>
        /// Gets the registry path associated with the given userSID.
        /// </summary>
        /// <param name="userSID">The userSID.</param>
        /// <returns>Return registry path as a string.</returns>
        protected static string GetRegistryPath(string userSID)
        {
            string regPath = @"HKEY_USERS\" + userSID;

            // An empty SID maps to the running process's own hive, which is where
            // UpdateHKCURegistries ends up when the SID lookup fails. A null SID throws here.
            if (userSID.Equals(""))
            {
                regPath = @"HKEY_CURRENT_USER";
            }

            return regPath;
        }

        /// <summary>
        /// Confirm current computer settings with current setting
        /// </summary>
        /// <param name="_systemSettings">ISystemSettings</param>
        /// <param name="setting">current privacy setting data</param>
        /// <exception cref="ArgumentNullException">setting must not be null</exception>
        public void GetSettingsActiveState(ISystemSettings _systemSettings, PrivacySetting setting)
        {
            // Both start true, so a setting with no Registries or no Tasks list does not pull
            // MachineState down on that side.
            bool machineState1 = true;
            bool machineState2 = true;

            if (setting == null)
            {
                throw new ArgumentNullException("setting", "setting is null.");
            }

            if (setting.Registries != null)
            {
                // Copies carry only Path, Key and KeyType, so the values read land in the copies'
                // Default and the list from JSON stays untouched.
                List<RegistryInfo> registryDetails = new List<SelnoVel.Helper.RegistryInfo>();
                foreach (var registry in setting.Registries)
                {
                    registryDetails.Add(new RegistryInfo
                    {
                        Path = registry.Path,
                        Key = registry.Key,
                        KeyType = registry.KeyType
                    });
                }

                // ReadRegistryValues stops at the first entry whose stored value is not a byte
                // array, so that entry and all after it keep a null Default. ArgumentNullException
                // for a null Path or Key is not caught and reaches the caller.
                try
                {
                    ReadRegistryValues(_systemSettings, registryDetails);
                }
                catch(InvalidCastException ex)
                {
                    _logger.LogError(ex,"ReadRegistryValues");
                }
                
                // Registries and registryDetails are built in the same order, so SequenceEqual
                // compares each entry's OnValue with the value just read at the same position.
                // Protection counts as on only when every value matches as text, for example a
                // DWORD OnValue of 0 against a read value of 0; a value left unread does not match.
                machineState1 = setting.Registries.Select(r => r.OnValue?.ToString()).SequenceEqual(registryDetails.Select(r => r.Default?.ToString()));
            }

            if (setting.Tasks != null)
            {
                try
                {
                    // Writes each task's live state into its Default in place. Only missing-folder
                    // and missing-file errors are logged, and tasks after the failing one keep the
                    // Default they came with.
                    TaskHelper.GetTaskInformation(setting.Tasks);
                }
                catch(Exception ex) when(ex is DirectoryNotFoundException || ex is FileNotFoundException)
                {
                    _logger.LogError(ex,"GetTaskInformation");
                }
                
                // Compared as TASK_STATE? values, in order. With the default OnState of disabled,
                // a live state of ready makes this false, and a task never found keeps its JSON
                // Default, which must equal OnState to count.
                machineState2 = setting.Tasks.Select(t => t.OnState).SequenceEqual(setting.Tasks.Select(t => t.Default));
            }
            // Both sides are already computed, so the non-short-circuit & only combines them.
            setting.MachineState = (machineState1 & machineState2);
        }
        /// <summary>
        /// Read any given registry path returing the the current registry vaues.
        /// </summary>
        /// <param name="_systemSettings"></param>
        /// <param name="registryDetails">List of RegistryInfo</param>
        /// <exception cref="ArgumentNullException">registryDetails ,registry information must not be null</exception>
        public static void ReadRegistryValues(ISystemSettings _systemSettings, List<RegistryInfo> registryDetails)
        {
            if (registryDetails == null) 
            { 
                throw new ArgumentNullException("registryDetails", "RegistryInfo list is null"); 
            }

            // Each entry's Default is overwritten with the value read, which
            // GetSettingsActiveState then compares with OnValue.
            foreach(var registry in registryDetails)
            {
                if (registry.Path == null) 
                { 
                    throw new ArgumentNullException("Path", "reg path is null");
                }

                if (registry.Key == null) 
                { 
                    throw new ArgumentNullException("Key", "reg key is null");
                }
                // REG_SZ and REG_QWORD match no case, so their Default stays null.
                switch (registry.KeyType)
                {
                    case KeyTypes.REG_BINARY:
                        // The fallback handed to GetValue is the single byte {0x00}; if it comes
                        // back, Default becomes "00".
                        byte[] byte00 = "00".StringToByteArray();
                        var val = _systemSettings.GetValue(registry.Path, registry.Key, byte00);
                        // A stored value that is not byte[] throws InvalidCastException here. A
                        // null result gives "", since ByteArrayToString catches the failure.
                        registry.Default = ((byte[])val).ByteArrayToString();
                        break;

                    case KeyTypes.REG_DWORD:
                        // 7 is the fallback passed to GetValue, and Default holds whatever object
                        // GetValue returns, compared later as text.
                        registry.Default = _systemSettings.GetValue(registry.Path, registry.Key, (int)7);
                        break;
                }
                
            }
        }

        /// <summary>
        /// Update Registries
        /// </summary>
        /// <param name="systemSettings"></param>
        /// <param name="registries"></param>
        /// <param name="isTurnOn"></param>
        /// <exception cref="ArgumentNullException">registries or its memebers must not be null</exception>
        public void UpdateRegistries(ISystemSettings systemSettings, List<RegistryInfo> registries, bool isTurnOn)
        {
            if (registries == null)
            {
                throw new ArgumentNullException("registries", "registries is null");
            }
            // Entries are validated one at a time as the loop reaches them, so an invalid entry
            // throws only after the entries before it were written.
            foreach (var reg in registries)
            {
                if (reg == null) 
                { 
                    throw new ArgumentNullException("reg", "registry is null");
                }

                if (reg.Path == null) 
                { 
                    throw new ArgumentNullException("Path", "registry path is null");
                }

                if (reg.Key == null) 
                { 
                    throw new ArgumentNullException("Key", "registry key is null");
                }
                // The entry itself is not written in this branch; the per-session pass writes it,
                // together with every other HKEY_CURRENT_USER entry in the list, for each active
                // session.
                if (reg.Path.StartsWith("HKEY_CURRENT_USER"))
                {
                    UpdateHKCURegistries(systemSettings, registries, isTurnOn);
                }
                else
                {
                    object value;
                    if (isTurnOn)
                    {
                        value = reg.OnValue;
                    }
                    else
                    {
                        value = reg.OffValue;
                    }

                    switch (reg.KeyType)
                    {
                        case KeyTypes.REG_BINARY:
                            // Convert.ToString(null) yields an empty string, so a missing value
                            // skips the entry. "0100" becomes {0x01, 0x00}, while text
                            // StringToByteArray cannot parse becomes an empty array that is still
                            // written.
                            string? testBinary = Convert.ToString(value);
                            if (string.IsNullOrEmpty(testBinary))
                            {
                                // continue inside the switch moves on to the next registry entry,
                                // not just out of the switch.
                                continue;
                            }

                            byte[] byteArray = testBinary.StringToByteArray();
                            systemSettings.SetValue(reg.Path, reg.Key, byteArray);
                            break;

                        case KeyTypes.REG_DWORD:
                            if (value == null)
                            {
                                continue;
                            }

                            // Newtonsoft.Json deserializes whole numbers in an object property as
                            // long, which Convert.ToInt32 narrows; values beyond the int range
                            // throw OverflowException, which is not caught.
                            int intValue = Convert.ToInt32(value);
                            // A value of exactly 7, the same number ReadRegistryValues passes as
                            // its fallback, deletes the registry value instead of writing it; any
                            // other number is written as a DWORD.
                            if (intValue == 7)
                            {
                                systemSettings.DeleteValue(reg.Path, reg.Key);
                            }
                            else
                            {
                                systemSettings.SetValue(reg.Path, reg.Key, intValue);
                            }
                            break;

                    }

                   
                }
            }
        }

        /// <summary>
        /// Get system privacy state
        /// </summary>
        /// <param name="_systemSettings">ISystemSettings</param>
        public bool GetSystemPrivacyState(ISystemSettings _systemSettings) 
        {
            // Rebuilt from JSON each call, so MachineState always reflects a fresh reading.
            privacySetting = InitializePrivacyParameters();

            if(privacySetting != null)
            {
                GetSettingsActiveState(_systemSettings, privacySetting);
            }

            return privacySetting.MachineState;
        }
        public bool UpdateSystemPrivacyState(ISystemHelper _systemHelper, ISystemSettings _systemSettings, bool turnOn)
        {
            
            // The call refreshes the privacySetting field used below; its returned state is not
            // used here.
            GetSystemPrivacyState(_systemSettings);
            if (turnOn)
            {
                try
                {
                    // Looked up by display name; a failure raising InvalidOperationException is
                    // logged and the update goes on.
                    StopService(_systemHelper,"Connected User Experiences and Telemetry");
                }
                catch (InvalidOperationException ex)
                {
                   _logger.LogError(ex, "StopService");
                }
                

            }
            try
            {
                // Registries are written before tasks, so if a caught exception comes from the
                // registry step, no task is changed and false is returned. Otherwise the result is
                // the enabled state given to the last matching task, or false when none matched.
                UpdateRegistries(_systemSettings, privacySetting.Registries, turnOn);
                
                return TaskHelper.SetTaskInformation(_systemHelper, privacySetting.Tasks, turnOn);
            }
            catch(Exception ex) when(ex is DirectoryNotFoundException || ex is UnauthorizedAccessException)
            {
                _logger.LogError(ex, "UpdateSystemPrivacyState");
                return false;
            }
        }

		/// <summary>
		/// Runs a check if a service exists. Returns a result in Boolean.
		/// </summary>
		/// <param name="ServiceName">The display name of a service to be checked for.</param>
		/// <returns>True if a service with the given display name exists</returns>
		public static bool ServiceExists(string ServiceName)
        {
            // Exact, case-sensitive match on the display name; each call enumerates every
            // installed service.
            return ServiceController.GetServices().Any(serviceController => serviceController.DisplayName.Equals(ServiceName));
        }
        /// <summary>
        /// Stop spesefied service name
        /// </summary>
        /// <param name="serviceName">the name of a service to be stopped.</param>
        /// <exception cref="ArgumentNullException">serviceName must not be null or empty</exception>
        public static void StopService(ISystemHelper _systemHelper, string serviceName)
        {
            // Null and "" are rejected, while whitespace passes through.
            if (serviceName?.Equals("") ?? true)
            {
                throw new ArgumentNullException(serviceName, "service parameter is null");
            }

            using ServiceController service = new ServiceController(serviceName);
            // ServiceExists runs first, so Status is read only for a name that matches a display
            // name; any other name is never stopped.
            if (ServiceExists(serviceName) && service.Status == ServiceControllerStatus.Running)
            {
                _systemHelper.StopService(service);
            }

        }
        protected void UpdateHKCURegistries(ISystemSettings systemSettings, List<RegistryInfo> registries, bool isTurnOn)
        {
            // A null session list writes nothing, so HKEY_CURRENT_USER entries are then skipped
            // entirely.
            List<int> ActiveSessions = ServiceUtils.GetActiveSessions();
            if (ActiveSessions != null)
            {
                for (int i = 0; i < ActiveSessions.Count; i++)
                {
                    int sessionId = ActiveSessions[i];
                    string userIdentity = string.Empty;

                    // If the SID lookup throws ArgumentException, userIdentity stays empty and
                    // GetRegistryPath maps it back to HKEY_CURRENT_USER.
                    try
                    {
                        userIdentity = ServiceUtils.GetUserSID(ServiceUtils.GetSessionUserToken(sessionId));
                    }
                    catch (ArgumentException ex)
                    {
                        _logger.LogWarning(ex, "ServiceUtils.GetUserSID : Failed to get userIdentity");
                    }
                    foreach (var registry in registries)
                    {
                        // Entries with any other root are written by UpdateRegistries itself and
                        // skipped here.
                        if (registry.Path.StartsWith("HKEY_CURRENT_USER"))
                        {
                            // For example, "HKEY_CURRENT_USER\Software\X" with SID "S" becomes
                            // "HKEY_USERS\S\Software\X"; Replace rewrites every occurrence in the
                            // path.
                            string Path = registry.Path.Replace("HKEY_CURRENT_USER", GetRegistryPath(userIdentity));
                            object value;
                            if (isTurnOn)
                            {
                                value = registry.OnValue;
                            } 
                            else
                            {
                                value = registry.OffValue;
                            }

                            switch (registry.KeyType)
                            {
                                case KeyTypes.REG_BINARY:
                                    string? testBinary = Convert.ToString(value);
                                    if (string.IsNullOrEmpty(testBinary))
                                    {
                                        // continue skips only this entry; the loop goes on with
                                        // the next entry for the same session.
                                        continue;
                                    }

                                    byte[] byteArray = testBinary.StringToByteArray();
                                    systemSettings.SetValue(Path, registry.Key, byteArray);
                                    break;

                                case KeyTypes.REG_DWORD:
                                    // As on the machine path, a null value leaves the value as it
                                    // is; unlike it, 7 is written literally instead of deleting the
                                    // value.
                                    if (value == null)
                                    {
                                        continue;
                                    }

                                    int intValue = Convert.ToInt32(value);
                                    systemSettings.SetValue(Path, registry.Key, intValue);
                                    break;

                            }


                        }
                    }
                }
            }
        }
    }
}
