// Stand-in for Chromely.Interop.User32 and BOOL: the Win32 window functions, called through P/Invoke;
// beside them kernel32's GetConsoleWindow, the stand-in native host's window.
using System.Runtime.InteropServices;

namespace Chromely.Interop
{
    public enum BOOL
    {
        FALSE = 0,
        TRUE = 1
    }

    public static class User32
    {
        public static readonly IntPtr HWND_TOP = IntPtr.Zero;

        public enum SW
        {
            SW_HIDE = 0,
            SW_SHOW = 5,
            SW_MINIMIZE = 6
        }

        [Flags]
        public enum SWP : uint
        {
            SWP_FRAMECHANGED = 0x0020
        }

        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern BOOL ShowWindow(IntPtr hWnd, SW nCmdShow);

        [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        public static extern BOOL SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, SWP uFlags);

        [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        public static extern BOOL DestroyWindow(IntPtr hWnd);
    }

    public static class Kernel32
    {
        [DllImport("kernel32.dll", ExactSpelling = true)]
        public static extern IntPtr GetConsoleWindow();
    }
}
