/*
 * Registry value kinds; WinPrivacy reads and writes only REG_BINARY and REG_DWORD, ignoring the
 * other two.
 */
namespace SelnoVel.Helper
{
    public enum KeyTypes
    {
        REG_SZ, REG_BINARY, REG_DWORD, REG_QWORD
    }
}
