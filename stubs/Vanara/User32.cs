// Stand-in for Vanara.PInvoke.User32 (package not served here): only the members the code calls, each
// declared as a P/Invoke of the same user32.dll function, so on Windows it does the real work.
using System;
using System.Runtime.InteropServices;

namespace Vanara.PInvoke
{
    public static class User32
    {
        /// <summary>Application-defined window procedure (WNDPROC).</summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        public delegate IntPtr WindowProc(HWND hwnd, uint uMsg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// This stub names only these five messages; Vanara's WindowMessage names the full Win32
        /// set, so any other message here needs a cast from uint.
        /// </summary>
        public enum WindowMessage : uint
        {
            WM_NULL = 0x0000,
            WM_ENDSESSION = 0x0016,
            WM_COMMAND = 0x0111,
            WM_LBUTTONUP = 0x0202,
            WM_RBUTTONUP = 0x0205,
        }

        [Flags]
        public enum MB_FLAGS : uint
        {
            MB_OKCANCEL = 0x00000001,
            MB_ICONERROR = 0x00000010,
        }

        /// <summary>
        /// Only IDOK is named in this stub, unlike Vanara's MB_RESULT, which names every button
        /// result; a cancel from MB_OKCANCEL comes back as the unnamed value 2.
        /// </summary>
        public enum MB_RESULT
        {
            IDOK = 1,
        }

        [Flags]
        public enum KEYEVENTF : uint
        {
            KEYEVENTF_EXTENDEDKEY = 0x0001,
            KEYEVENTF_KEYUP = 0x0002,
        }

        [Flags]
        public enum FLASHW : uint
        {
            FLASHW_ALL = 0x00000003,
            FLASHW_TIMERNOFG = 0x0000000C,
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FLASHWINFO
        {
            public uint cbSize;
            public HWND hwnd;
            public FLASHW dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern MB_RESULT MessageBox(HWND hWnd, string lpText, string lpCaption, MB_FLAGS uType);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsIconic(HWND hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ShowWindow(HWND hWnd, ShowWindowCommand nCmdShow);

        [DllImport("user32.dll")]
        public static extern HWND GetForegroundWindow();

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetForegroundWindow(HWND hWnd);

        [DllImport("user32.dll")]
        public static extern void keybd_event(byte bVk, byte bScan, KEYEVENTF dwFlags, UIntPtr dwExtraInfo);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetKeyboardState([Out] byte[] lpKeyState);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsWindow(HWND hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsWindowVisible(HWND hWnd);

        [DllImport("user32.dll")]
        public static extern void PostQuitMessage(int nExitCode);

        /// <summary>False on WM_QUIT; the error value -1 reads as true.</summary>
        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetMessage(out MSG lpMsg, HWND hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool TranslateMessage(in MSG lpMsg);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr DispatchMessage(in MSG lpMsg);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool PostMessage(HWND hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
    }
}
