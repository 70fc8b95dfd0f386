using System;
using System.Runtime.InteropServices;

namespace ATTray.Utils
{
    /// <summary>
    /// Reads the raw SMBIOS firmware table ('RSMB') with GetSystemFirmwareTable. The buffer starts
    /// with the RawSMBIOSData header (calling method, major and minor version, DMI revision, then
    /// the DWORD length of the table data) that precedes the structures.
    /// </summary>
    public class SystemFirmwareWrapperWindows : ISystemFirmwareWrapperWindows
    {
        public const int HEADER_SIZE = 8;

        private const uint RSMB = 0x52534D42;

        public bool GetRawSMBIOSWindows(out byte[] raw_smbios)
        {
            raw_smbios = null;
            try
            {
                // A first call with no buffer gives the size needed.
                uint size = SMBIOSLoaderWindows.GetSystemFirmwareTable(RSMB, 0, IntPtr.Zero, 0);
                if (size <= HEADER_SIZE)
                    return false;

                IntPtr buffer = Marshal.AllocHGlobal((int)size);
                try
                {
                    if (SMBIOSLoaderWindows.GetSystemFirmwareTable(RSMB, 0, buffer, size) != size)
                        return false;

                    raw_smbios = new byte[size];
                    Marshal.Copy(buffer, raw_smbios, 0, (int)size);
                    return true;
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                // Not on Windows.
                return false;
            }
        }
    }
}
