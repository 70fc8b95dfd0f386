using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace ATTray.Win
{
    public static class SystemUtility
    {
        private const uint PROCESS_QUERY_INFORMATION = 0x0400;
        private const uint TOKEN_QUERY = 0x0008, TOKEN_DUPLICATE = 0x0002, TOKEN_ASSIGN_PRIMARY = 0x0001, TOKEN_ADJUST_DEFAULT = 0x0080, TOKEN_ADJUST_SESSIONID = 0x0100;
        private const int SecurityImpersonation = 2, TokenPrimary = 1;

        /// <summary>
        /// Starts a process with the token of the desktop shell (Explorer) of the interactive user,
        /// so that an elevated caller starts it without elevation. Failures are logged.
        /// </summary>
        public static void ExecuteProcessUnElevated(string process, string args, string currentDirectory, ILogger logger)
        {
            IntPtr hProcess = IntPtr.Zero, hShellToken = IntPtr.Zero, hToken = IntPtr.Zero;
            try
            {
                var hShellWnd = GetShellWindow();
                if (hShellWnd == IntPtr.Zero)
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "in GetShellWindow()");
                GetWindowThreadProcessId(hShellWnd, out uint shellPid);
                hProcess = OpenProcess(PROCESS_QUERY_INFORMATION, false, shellPid);
                if (hProcess == IntPtr.Zero)
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "in OpenProcess()");
                if (!OpenProcessToken(hProcess, TOKEN_DUPLICATE, out hShellToken))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "in OpenProcessToken()");
                if (!DuplicateTokenEx(hShellToken, TOKEN_QUERY | TOKEN_DUPLICATE | TOKEN_ASSIGN_PRIMARY | TOKEN_ADJUST_DEFAULT | TOKEN_ADJUST_SESSIONID,
                        IntPtr.Zero, SecurityImpersonation, TokenPrimary, out hToken))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "in DuplicateTokenEx()");

                var si = new STARTUPINFO { cb = Marshal.SizeOf(typeof(STARTUPINFO)) };
                var commandLine = $"\"{process}\" {args}";
                if (!CreateProcessWithTokenW(hToken, 0, process, commandLine, 0, IntPtr.Zero,
                        string.IsNullOrEmpty(currentDirectory) ? null : currentDirectory, ref si, out var pi))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "in CreateProcessWithTokenW()");
                CloseHandle(pi.hProcess);
                CloseHandle(pi.hThread);
                logger?.LogInformation("Started {process} unelevated, pid {pid}", process, pi.dwProcessId);
            }
            catch (Exception ex)
            {
                logger?.LogError("ExecuteProcessUnElevated({process}) failed: {ex}", process, ex);
            }
            finally
            {
                if (hToken != IntPtr.Zero) CloseHandle(hToken);
                if (hShellToken != IntPtr.Zero) CloseHandle(hShellToken);
                if (hProcess != IntPtr.Zero) CloseHandle(hProcess);
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetShellWindow();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, uint dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr hExistingToken, uint dwDesiredAccess, IntPtr lpTokenAttributes,
            int impersonationLevel, int tokenType, out IntPtr phNewToken);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateProcessWithTokenW(IntPtr hToken, uint dwLogonFlags, string lpApplicationName, string lpCommandLine,
            uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);
    }
}
