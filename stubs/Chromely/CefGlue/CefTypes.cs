// Stand-in for Xilium.CefGlue's runtime, value types, enums and the parameter-only types.
using System.Runtime.InteropServices;

namespace Xilium.CefGlue
{
    public static class CefRuntime
    {
        [DllImport("shcore.dll", ExactSpelling = true)]
        private static extern int SetProcessDpiAwareness(int value);

        /// <summary>Per-monitor DPI awareness on Windows, as CEF sets it; nothing elsewhere.</summary>
        public static void EnableHighDpiSupport()
        {
            if (OperatingSystem.IsWindows())
            {
                SetProcessDpiAwareness(2 /* PROCESS_PER_MONITOR_DPI_AWARE */);
            }
        }

        /// <summary>No renderer enforces origins in the stand-in; false when the source origin is not an absolute URL.</summary>
        public static bool AddCrossOriginWhitelistEntry(string sourceOrigin, string targetProtocol, string targetDomain, bool allowTargetSubdomains)
        {
            return Uri.TryCreate(sourceOrigin, UriKind.Absolute, out _);
        }
    }

    public struct CefSize
    {
        public CefSize(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; set; }
        public int Height { get; set; }
    }

    public struct CefRectangle
    {
        public CefRectangle(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public sealed class CefPopupFeatures
    {
        public int? X { get; set; }
        public int? Y { get; set; }
        public int? Width { get; set; }
        public int? Height { get; set; }
    }

    public sealed class CefWindowInfo
    {
        /// <summary>No native popup window is made in the stand-in.</summary>
        public void SetAsChild(IntPtr parentHandle, CefRectangle rect)
        {
        }
    }

    public enum CefReturnValue
    {
        Cancel = 0,
        Continue = 1
    }

    public enum CefResourceType
    {
        MainFrame = 0,
        SubFrame = 1,
        Script = 3
    }

    public enum CefWindowOpenDisposition
    {
    }

    [Flags]
    public enum CefDragOperationsMask : uint
    {
    }

    public class CefClient
    {
    }

    public class CefBrowserSettings
    {
    }

    public class CefDictionaryValue
    {
    }

    public class CefDragData
    {
    }

    public class CefRequestCallback
    {
    }

    public class CefCookieAccessFilter
    {
    }
}
