/*
 * Loads a registry subtree under HKEY_LOCAL_MACHINE into Microsoft.Extensions.Configuration as
 * flat key/value pairs. CommonClientConfigurationSource keeps the hive path and silo name and
 * hands them to each provider it builds. Load opens the key at hive path plus "\" plus silo and
 * walks it recursively, joining subkey and value names with ":" so that nested registry entries
 * become configuration paths. It then fills in INSTALLDIR from the 32-bit or 64-bit path entry to
 * match the running process.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;

namespace ATTray.Win
{
    [SupportedOSPlatform("windows")]
    public class CommonClientConfigurationProvider : ConfigurationProvider
    {
        private readonly string _silo;
        private readonly string _reghive;
        private readonly int _native64;
        public CommonClientConfigurationProvider(string silo, string reghive, int native64) : base()
        {
            _silo = silo;
            _reghive = reghive;
            _native64 = native64;
        }
        /// <summary>
        /// Depth-first walk: values come before subkeys, and each level adds "subkey:" to the
        /// prefix. For example, value Path64 under subkey Common Client\PathExpansionMap\INSTALLDIR
        /// becomes "Common Client:PathExpansionMap:INSTALLDIR:Path64".
        /// </summary>
        internal void ReadRegistry(Dictionary<string, string> dict, RegistryKey regKey, string prefix)
        {
            foreach (var k in regKey.GetValueNames())
            {
                dict[prefix + k] = regKey.GetValue(k).ToString();
            }
            foreach (var k in regKey.GetSubKeyNames())
            {
                using var subKey = regKey.OpenSubKey(k);
                ReadRegistry(dict, subKey, prefix + k + ":");
            }
        }
        public override void Load()
        {
            var newData = new Dictionary<string, string>();
            // When the key is missing, Data is left as it was, which is empty on first load.
            using (var regKey = Registry.LocalMachine.OpenSubKey(_reghive + "\\" + _silo))
            {
                if (regKey != null)
                {
                    ReadRegistry(newData, regKey, "");
                    // The indexer below throws KeyNotFoundException if the chosen Path32 or Path64
                    // entry is absent too.
                    if (!newData.ContainsKey($"Common Client:PathExpansionMap:INSTALLDIR"))
                    {
                        // A runtime identifier such as "win-x86" selects Path32; any other
                        // identifier selects Path64.
                        if (RuntimeInformation.RuntimeIdentifier.Contains("-x86"))
                        {
                            newData[$"Common Client:PathExpansionMap:INSTALLDIR"] = newData[$"Common Client:PathExpansionMap:INSTALLDIR:Path32"];
                        }
                        else
                        {
                            newData[$"Common Client:PathExpansionMap:INSTALLDIR"] = newData[$"Common Client:PathExpansionMap:INSTALLDIR:Path64"];
                        }
                    }
                    // The whole map is replaced at once, so keys that vanished from the registry
                    // disappear on reload.
                    this.Data = newData;
                }
            }
        }
    }
    [SupportedOSPlatform("windows")]
    public class CommonClientConfigurationSource : IConfigurationSource
    {
        private readonly string _silo;
        private readonly string _reghive;
        private readonly int _native64;

        public CommonClientConfigurationSource(string silo, string reghive, int native64)
        {
            _silo = silo;
            _reghive = reghive;
            _native64 = native64;
        }

        public IConfigurationProvider Build(IConfigurationBuilder builder)
        {
            return new CommonClientConfigurationProvider(_silo, _reghive, _native64);
        }
    }
}
