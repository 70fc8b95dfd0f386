// Stand-in for Xilium.CefGlue's runtime, value types, enums and the parameter-only types.
using System.Runtime.InteropServices;

namespace Xilium.CefGlue
{
    public static class CefRuntime
    {
        private static readonly List<(string sourceOrigin, string targetProtocol, string targetDomain, bool allowTargetSubdomains)> _crossOriginWhitelist =
            new List<(string, string, string, bool)>();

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

        /// <summary>Adds an entry to the cross-origin whitelist; false when the source origin is not an absolute URL.</summary>
        public static bool AddCrossOriginWhitelistEntry(string sourceOrigin, string targetProtocol, string targetDomain, bool allowTargetSubdomains)
        {
            if (!Uri.TryCreate(sourceOrigin, UriKind.Absolute, out _))
            {
                return false;
            }
            lock (_crossOriginWhitelist)
            {
                _crossOriginWhitelist.Add((sourceOrigin, targetProtocol, targetDomain, allowTargetSubdomains));
            }
            return true;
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
        public IntPtr ParentHandle { get; private set; }
        public CefRectangle Bounds { get; private set; }
        public bool IsChild { get; private set; }

        public void SetAsChild(IntPtr parentHandle, CefRectangle rect)
        {
            ParentHandle = parentHandle;
            Bounds = rect;
            IsChild = true;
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
        Stylesheet = 2,
        Script = 3
    }

    public enum CefWindowOpenDisposition
    {
        Unknown = 0
    }

    [Flags]
    public enum CefDragOperationsMask : uint
    {
        None = 0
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
