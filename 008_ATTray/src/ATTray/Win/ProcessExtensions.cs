/*
 * Extension methods on Process that call Win32 through the Vanara wrappers to find a parent
 * process, read the full executable path and check for a visible main window. MainModuleFolder
 * builds on MainModulePath and turns its failures into null.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Vanara.PInvoke;

namespace ATTray.Win
{
    public static class ProcessExtensions
    {
        /// <summary>
        /// Walks a snapshot of all processes to find this process's entry and opens its recorded
        /// parent ID. It returns null when the process is missing from the snapshot, while
        /// GetProcessById throws ArgumentException if the parent has already exited.
        /// </summary>
        public static Process Parent(this Process process)
        {
            using (Kernel32.SafeHSNAPSHOT hSnapshot = Kernel32.CreateToolhelp32Snapshot(Kernel32.TH32CS.TH32CS_SNAPPROCESS, 0))
            {
                if (hSnapshot.IsInvalid)
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "in CreateToolhelp32Snapshot()");

                var procInfo = new Kernel32.PROCESSENTRY32() { dwSize = (uint)Marshal.SizeOf(typeof(Kernel32.PROCESSENTRY32)) };

                var rc = Kernel32.Process32First(hSnapshot, ref procInfo);

                while (rc)
                {
                    if ((long)procInfo.th32ProcessID == process.Id)
                        return Process.GetProcessById((int)procInfo.th32ParentProcessID);
                    rc = Kernel32.Process32Next(hSnapshot, ref procInfo);
                }

                return null;
            }
        }
        public static string MainModulePath(this Process process)
        {
            // The buffer holds 260 characters, and a longer image path makes the call fail and
            // throw.
            uint pathLength = 260u;
            var exeNameBuilder = new StringBuilder((int)pathLength);
            if (!Kernel32.QueryFullProcessImageName(process.Handle, Kernel32.PROCESS_NAME.PROCESS_NAME_WIN32, exeNameBuilder, ref pathLength))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "in QueryFullProcessImageName()");
            return exeNameBuilder.ToString();
        }

        public static string? MainModuleFolder(this Process process)
        {
            try
            {
                // SystemException covers both the Win32Exception above and the exception raised
                // when the process has exited.
                return Path.GetDirectoryName(MainModulePath(process));
            }
            catch (SystemException)
            {
                return null;
            }
        }

        public static bool IsProcessForeground(this Process process)
        {
            bool rc = false;
            // A null process, or one whose main window is missing or hidden, counts as not
            // foreground.
            if (process is not null)
                rc = User32.IsWindow(process.MainWindowHandle) && User32.IsWindowVisible(process.MainWindowHandle);
            return rc;
        }
    }
}
