/*
 * Provides host-environment details behind ICommonClient: data folders, user and OS identity, a
 * SHA-256 hash, new GUIDs, the clock and process checks. Folder paths come from configuration and
 * the OS. The data-folder getters create a missing directory each time they are read.
 * UserAppDataFolder depends on ApplicationDataFolder, which expands %APPDATA% through the
 * configured map, and on UserNameHash.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using GarreDex.interfaces;
using Microsoft.Extensions.Configuration;

namespace ATTray.Win
{
    public class CommonClient : ICommonClient
    {
        private readonly IConfiguration _configuration;
        public string ApplicationDataFolder
        {
            // The path comes from the "Common Client:PathExpansionMap" configuration section, not
            // from the process environment. A name with no entry in that section is left
            // unexpanded.
            get
            {
                var appDataFolder = ExpandEnvironmentVariables("%APPDATA%");
                if(!Directory.Exists(appDataFolder))
                {
                    Directory.CreateDirectory(appDataFolder);
                }
                return appDataFolder;
            }
        }

        public string UserDataFolder
        {
            get
            {
                // The folder sits under the local application data folder and is named by the
                // "PRODUCTNAME" configuration value.
                var userDataFolder= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), _configuration["PRODUCTNAME"]);
                if (!Directory.Exists(userDataFolder) )
                {
                    Directory.CreateDirectory(userDataFolder) ;
                }

                return userDataFolder;
            }
        }

        public string UserAppDataFolder
        {
            get
            {
                // The per-user subfolder holds the hash of the login name rather than the name
                // itself.
                var userDataFolder = Path.Combine(ApplicationDataFolder, "NATU-" + UserNameHash);
                if (!Directory.Exists(userDataFolder))
                {
                    Directory.CreateDirectory(userDataFolder);
                }

                return userDataFolder;
                
            }
        }
        public string UserName => Environment.UserName;
        public string UserNameHash => Hash(Environment.UserName);

        public string OsName
        {
            get
            {
                if (OperatingSystem.IsWindows())
                {
                    return $"Windows {Environment.OSVersion.Version.Major}";
                }

                if (OperatingSystem.IsMacOS())
                {
                    return "mac";
                }

                return "unknown";
            }
        }
        public string OsVersionString => Environment.OSVersion.Version.ToString();
        public string OsLanguage => CultureInfo.CurrentCulture.TwoLetterISOLanguageName;

        public CommonClient(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Expands %name% tokens in repeated passes, so a replacement may itself contain tokens.
        /// Example: with A mapped to "%B%" and B mapped to "D:\x", "%A%\y" becomes "%B%\y" and then
        /// "D:\x\y". Expansion stops when no tokens remain, when a pass changes nothing, or after
        /// 10 passes.
        /// </summary>
        public string ExpandEnvironmentVariables(string name)
        {
            int loopCount = 0;
            while(loopCount++ < 10)
            {
                var variables = Regex.Matches(name, @"%\w+%");
                if (variables.Count == 0)
                {
                    return name;
                }
                var oldName = name;

                foreach (var variable in variables)
                {
                    var varlableName = variable.ToString().Trim('%');
                    // Names with no map entry are kept as they are, so the string may still
                    // contain tokens when the method returns.
                    var variableReplacement = _configuration[$"Common Client:PathExpansionMap:{varlableName}"];
                    if (variableReplacement != null)
                    {
                        name = name.Replace(variable.ToString(), variableReplacement);
                    }
                }
                if (oldName == name) //No changes made
                {
                    return name;
                }
            }

            return name;
        }

        public string Hash(string source)
        {
            using var sha256 = SHA256.Create();
            var sourceData = Encoding.UTF8.GetBytes(source);
            // A SHA-256 hash of the UTF-8 bytes is 32 bytes, so the result is 64 uppercase hex
            // characters.
            return BitConverter.ToString(sha256.ComputeHash(sourceData)).Replace("-", "");
        }

        public Guid CreateGuid()
        {
            return Guid.NewGuid();
        }

        /// <summary>
        /// With foreground false, any process with a matching name counts. With foreground true, at
        /// least one matching process must pass IsProcessForeground.
        /// </summary>
        public bool IsProcessRunning(string name, bool foreground)
        {
            var processes = Process.GetProcessesByName(name);
            if(processes.Length == 0)
            {
                return false;
            }
            if(!foreground)
            {
                return true;
            }
            foreach(var process in processes)
            {
                if(process.IsProcessForeground())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Local time, not UTC.
        /// </summary>
        public DateTime GetCurrentTime => DateTime.Now;

        public string OsPlatform
        {
            get
            {
                if (OperatingSystem.IsWindows())
                {
                    return "windows";
                }

                if (OperatingSystem.IsMacOS())
                {
                    return "mac";
                }

                return "unknown";
            }
        }
    }
}
