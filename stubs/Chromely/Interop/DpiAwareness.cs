// Stand-in for the DPI helper beside Chromely.Interop.User32: reads a window's DPI through the
// Win32 GetDC/GetDeviceCaps/ReleaseDC functions and scales logical (96 DPI) values by it.
using System.Runtime.InteropServices;

namespace Chromely.Interop
{
    public class DpiScalingFactor
    {
        public DpiScalingFactor(int xDPI, int yDPI)
        {
            this.xDPI = xDPI;
            this.yDPI = yDPI;
        }

        public int xDPI { get; }
        public int yDPI { get; }

        public int ScaleX(int x) => x * xDPI / DpiAwareness.DefaultDpi;
        public int ScaleY(int y) => y * yDPI / DpiAwareness.DefaultDpi;
    }

    public static class DpiAwareness
    {
        internal const int DefaultDpi = 96;
        private const int LOGPIXELSX = 88;
        private const int LOGPIXELSY = 90;

        [DllImport("user32.dll", ExactSpelling = true)]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll", ExactSpelling = true)]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("gdi32.dll", ExactSpelling = true)]
        private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        public static DpiScalingFactor getScalingFactor(IntPtr hwnd)
        {
            var hdc = GetDC(hwnd);
            try
            {
                return new DpiScalingFactor(GetDeviceCaps(hdc, LOGPIXELSX), GetDeviceCaps(hdc, LOGPIXELSY));
            }
            finally
            {
                ReleaseDC(hwnd, hdc);
            }
        }
    }
}
