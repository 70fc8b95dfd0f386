using System;

namespace ATTray.Exceptions
{
    /// <summary>
    /// Thrown when no device fingerprint can be made, neither from SMBIOS nor from the fallback.
    /// </summary>
    public class DeviceFingerprintException : Exception
    {
        public DeviceFingerprintException(string message) : base(message)
        {
        }
    }
}
