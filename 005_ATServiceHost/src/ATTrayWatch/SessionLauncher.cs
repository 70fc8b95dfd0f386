/*
 * Implements ISessionLauncher on Windows. Session ids and user tokens come from ServiceUtils, and
 * FindProcess searches the processes of a given name. StartInSession builds the user's environment
 * block from the session token, then calls CreateProcessAsUser on the interactive desktop and
 * wraps the new process by id. The token, the environment block and both process handles are
 * released in using or finally blocks, even when a later step throws.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Abstractions;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32.SafeHandles;
using SelnoVel;

namespace ATServiceHost.ATTrayWatch;

/// <summary>
/// Starts processes on the interactive desktop of a user session from the service (session 0):
/// the session user's token (WTSQueryUserToken), that user's environment and CreateProcessAsUser.
/// </summary>
[SupportedOSPlatform("windows")]
public class SessionLauncher : ISessionLauncher {
	/// <summary>
	/// CreateEnvironmentBlock produces a Unicode block, and this flag makes CreateProcessAsUser
	/// read it as such.
	/// </summary>
	private const int CREATE_UNICODE_ENVIRONMENT = 0x00000400;

	/// <summary>
	/// CharSet.Unicode marshals the string fields as wide strings, matching the Unicode entry point
	/// that the CharSet on the import selects.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct STARTUPINFO {
		public int cb;
		public string lpReserved;
		public string lpDesktop;
		public string lpTitle;
		public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
		public short wShowWindow, cbReserved2;
		public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
	}

	[StructLayout(LayoutKind.Sequential)]
	private struct PROCESS_INFORMATION {
		/// <summary>
		/// CreateProcessAsUser hands these handles to the caller, which must close them (done in
		/// StartInSession's finally).
		/// </summary>
		public IntPtr hProcess, hThread;
		public int dwProcessId, dwThreadId;
	}

	[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	private static extern bool CreateProcessAsUser(SafeAccessTokenHandle hToken, string lpApplicationName, StringBuilder lpCommandLine,
		IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, int dwCreationFlags, IntPtr lpEnvironment,
		string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

	[DllImport("userenv.dll", SetLastError = true)]
	private static extern bool CreateEnvironmentBlock(out IntPtr lpEnvironment, SafeAccessTokenHandle hToken, bool bInherit);

	[DllImport("userenv.dll", SetLastError = true)]
	private static extern bool DestroyEnvironmentBlock(IntPtr lpEnvironment);

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern bool CloseHandle(IntPtr hObject);

	/// <summary>
	/// A null from ServiceUtils becomes an empty list, so callers can enumerate without a null
	/// check.
	/// </summary>
	public List<int> GetActiveSessions() => ServiceUtils.GetActiveSessions() ?? new List<int>();

	public string GetUserSID(int sessionId) {
		using SafeAccessTokenHandle token = ServiceUtils.GetSessionUserToken(sessionId);
		// The token is disposed once the SID is read from it.
		return ServiceUtils.GetUserSID(token);
	}

	public IProcess FindProcess(int sessionId, string processName) {
		Process found = null;
		// GetProcessesByName returns matches from every session. The first one in this session is
		// kept and all others are disposed, so with two trays in a session the first in
		// enumeration order wins.
		foreach (Process process in Process.GetProcessesByName(processName)) {
			if (found == null && process.SessionId == sessionId) {
				found = process;
			} else {
				process.Dispose();
			}
		}
		// The caller owns the wrapped Process and must dispose it; SessionWatch does so with
		// using.
		return found == null ? null : new ProcessWrapper(found);
	}

	/// <exception cref="Win32Exception">the session has no user token or the process cannot be created</exception>
	public IProcess StartInSession(int sessionId, string path, string args) {
		using SafeAccessTokenHandle token = ServiceUtils.GetSessionUserToken(sessionId);
		// bInherit false builds the block from the user's own profile only, without the service's
		// environment.
		if (!CreateEnvironmentBlock(out IntPtr environment, token, false)) {
			// With SetLastError on the import, the parameterless Win32Exception takes the last
			// Win32 error code and its message.
			throw new Win32Exception();
		}
		try {
			// cb must hold the struct's size. winsta0\default is the interactive desktop, without
			// which the window would not show to the user.
			STARTUPINFO startupInfo = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
			// The path is quoted so spaces do not split it. For example, C:\Program
			// Files\X\ATTray.exe with empty args becomes "C:\Program Files\X\ATTray.exe" followed
			// by a space. A StringBuilder is used because CreateProcessAsUser may write to the
			// command-line buffer.
			StringBuilder commandLine = new StringBuilder($"\"{path}\" {args}");
			// The process starts in the executable's own folder, taken from Path.GetDirectoryName.
			if (!CreateProcessAsUser(token, path, commandLine, IntPtr.Zero, IntPtr.Zero, false, CREATE_UNICODE_ENVIRONMENT,
					environment, Path.GetDirectoryName(path), ref startupInfo, out PROCESS_INFORMATION processInfo)) {
				throw new Win32Exception();
			}
			try {
				// GetProcessById throws ArgumentException if the process has already exited. The
				// finally still closes both handles.
				return new ProcessWrapper(Process.GetProcessById(processInfo.dwProcessId));
			} finally {
				CloseHandle(processInfo.hThread);
				CloseHandle(processInfo.hProcess);
			}
		} finally {
			// The block is freed once the process exists, whether creation succeeded or threw.
			DestroyEnvironmentBlock(environment);
		}
	}
}
