using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace SelnoVel
{
    /// <summary>
    /// Session and user lookups for a service process: the active Terminal Services sessions, the
    /// user token of a session and the SID of a token (WTS and token APIs).
    /// </summary>
    public static class ServiceUtils
    {
        private const int WTSActive = 0;
        private const int TokenUser = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct WTS_SESSION_INFO
        {
            public int SessionId;
            public IntPtr pWinStationName;
            public int State;
        }

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSEnumerateSessions(IntPtr hServer, int reserved, int version, out IntPtr ppSessionInfo, out int pCount);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(int sessionId, out SafeAccessTokenHandle phToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(SafeAccessTokenHandle tokenHandle, int tokenInformationClass, IntPtr tokenInformation, int tokenInformationLength, out int returnLength);

        /// <summary>
        /// Ids of the sessions in the WTSActive state (a user is logged on and connected); null when
        /// the sessions cannot be enumerated.
        /// </summary>
        public static List<int> GetActiveSessions()
        {
            if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out IntPtr sessionInfo, out int count))
            {
                return null;
            }

            List<int> sessions = new List<int>();
            try
            {
                int size = Marshal.SizeOf<WTS_SESSION_INFO>();
                for (int i = 0; i < count; i++)
                {
                    WTS_SESSION_INFO info = Marshal.PtrToStructure<WTS_SESSION_INFO>(sessionInfo + i * size);
                    if (info.State == WTSActive)
                    {
                        sessions.Add(info.SessionId);
                    }
                }
            }
            finally
            {
                WTSFreeMemory(sessionInfo);
            }
            return sessions;
        }

        /// <summary>
        /// The primary token of the user logged on to the session (needs LocalSystem). An invalid
        /// handle when the session has no user or the caller lacks the privilege.
        /// </summary>
        public static SafeAccessTokenHandle GetSessionUserToken(int sessionId)
        {
            if (!WTSQueryUserToken(sessionId, out SafeAccessTokenHandle token))
            {
                return SafeAccessTokenHandle.InvalidHandle;
            }
            return token;
        }

        /// <summary>
        /// The string SID (S-1-5-21-...) of the token's user.
        /// </summary>
        /// <exception cref="ArgumentException">the token is invalid or its user cannot be read</exception>
        public static string GetUserSID(SafeAccessTokenHandle token)
        {
            if (token == null || token.IsInvalid)
            {
                throw new ArgumentException("Invalid user token", nameof(token));
            }

            GetTokenInformation(token, TokenUser, IntPtr.Zero, 0, out int length);
            IntPtr buffer = Marshal.AllocHGlobal(length);
            try
            {
                if (!GetTokenInformation(token, TokenUser, buffer, length, out length))
                {
                    throw new ArgumentException("Cannot read the token user", nameof(token), new Win32Exception(Marshal.GetLastWin32Error()));
                }
                // TOKEN_USER starts with SID_AND_ATTRIBUTES, whose first field is the SID pointer.
                return new SecurityIdentifier(Marshal.ReadIntPtr(buffer)).Value;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
