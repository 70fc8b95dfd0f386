/*
 * Reads raw SMBIOS bytes from firmware, returning success as a bool.
 */
namespace ATTray.Utils
{
    public interface ISystemFirmwareWrapperWindows
    {
        bool GetRawSMBIOSWindows(out byte[] raw_smbios);
    }
}
