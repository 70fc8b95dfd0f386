using System;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace ATTray.Utils
{
    /// <summary>
    /// The device fingerprint is the upper-case hex SHA-256 (through ICLTHash) of the SMBIOS system
    /// UUID followed by the maker, model and serial strings of the system and chassis structures
    /// that are present. Without SMBIOS the fallback hashes the machine GUID that Windows keeps
    /// under HKLM\SOFTWARE\Microsoft\Cryptography.
    /// </summary>
    public class FingerprintGenerator : IFingerprintGenerator
    {
        private const string CryptographyKey = @"SOFTWARE\Microsoft\Cryptography";
        private const string MachineGuidValue = "MachineGuid";

        private readonly ISMBIOSLoaderWindows _smbiosLoader;
        private readonly ICLTHash _hash;
        private readonly ILogger<FingerprintGenerator> _logger;

        public FingerprintGenerator(ISMBIOSLoaderWindows smbiosLoader, ICLTHash hash, ILogger<FingerprintGenerator> logger)
        {
            _smbiosLoader = smbiosLoader;
            _hash = hash;
            _logger = logger;
        }

        public bool GetBIOSFingerprintWindows(out string finger_print)
        {
            finger_print = null;

            lock (_hash)
            {
                if (!_smbiosLoader.LoadSMBIOSWindows(new SystemFirmwareWrapperWindows(), new SMBIOSTableWindows(_logger)))
                    return false;

                if (!_smbiosLoader.GetSystemUUIDWindows(out var uuid))
                    return false;

                _hash.Digest(uuid);

                var strings = new (byte table, int offset)[]
                {
                    (SMBIOSTableWindows.SYSINFO_TABLE, SMBIOSTableWindows.SYSINFO_MAKER),
                    (SMBIOSTableWindows.SYSINFO_TABLE, SMBIOSTableWindows.SYSINFO_MODEL),
                    (SMBIOSTableWindows.SYSINFO_TABLE, SMBIOSTableWindows.SYSINFO_SERIALNO),
                    (SMBIOSTableWindows.CHASSIS_TABLE, SMBIOSTableWindows.CHASSIS_MAKER),
                    (SMBIOSTableWindows.CHASSIS_TABLE, SMBIOSTableWindows.CHASSIS_MODEL),
                    (SMBIOSTableWindows.CHASSIS_TABLE, SMBIOSTableWindows.CHASSIS_SERIALNO),
                };
                foreach (var (table, offset) in strings)
                {
                    // A missing string is skipped; the UUID alone still makes a fingerprint.
                    if (_smbiosLoader.GetBIOSStringWindows(table, offset, out var value))
                        _hash.Digest(value);
                }

                if (!_hash.Close(out var digest))
                    return false;

                finger_print = Convert.ToHexString(digest);
                return true;
            }
        }

        /// <summary>
        /// Empty when the machine GUID can't be read.
        /// </summary>
        public string GetFallbackFingerprintWindows()
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = baseKey.OpenSubKey(CryptographyKey);
                var machineGuid = key?.GetValue(MachineGuidValue) as string;
                if (string.IsNullOrEmpty(machineGuid))
                    return string.Empty;

                lock (_hash)
                {
                    _hash.Digest(Encoding.UTF8.GetBytes(machineGuid));
                    return _hash.Close(out var digest) ? Convert.ToHexString(digest) : string.Empty;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Unable to read the machine GUID");
                return string.Empty;
            }
        }
    }
}
