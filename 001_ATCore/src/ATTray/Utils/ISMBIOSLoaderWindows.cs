/*
 * Loads SMBIOS data through a firmware wrapper and table parser, then reads the system UUID or
 * strings by table type and offset.
 */
namespace ATTray.Utils
{
    public interface ISMBIOSLoaderWindows
    {
        bool LoadSMBIOSWindows(ISystemFirmwareWrapperWindows system_firmware, ISMBIOSTableWindows table_parser);

        bool GetSystemUUIDWindows(out byte[] byteString);

        bool GetBIOSStringWindows(byte TableType, int header_offset, out byte[] byteString);
    }
}
