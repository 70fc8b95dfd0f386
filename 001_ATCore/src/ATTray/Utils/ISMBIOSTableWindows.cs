/*
 * Parses one SMBIOS table from raw bytes at a start index and exposes its type, UUID, strings and
 * a clone.
 */
namespace ATTray.Utils
{
    public interface ISMBIOSTableWindows
    {
        int Parse(byte[] rawSMBIOS, int idx_tbl_start);

        bool GetStringAtOffset(int header_offset, out byte[] byteString);

        byte Type();

        bool GetUUIDWindows(out byte[] byteUUID);

        ISMBIOSTableWindows Clone();
    }
}
