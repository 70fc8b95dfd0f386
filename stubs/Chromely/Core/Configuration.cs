// Stand-in for Chromely.Core.Configuration: the configuration contract, its default and the window options.
using Chromely.Core.Host;
using Chromely.Core.Infrastructure;
using Chromely.Core.Network;

namespace Chromely.Core.Configuration
{
    public interface IChromelyConfiguration
    {
        string AppName { get; set; }
        string StartUrl { get; set; }
        string AppExeLocation { get; set; }
        string ChromelyVersion { get; set; }
        ChromelyPlatform Platform { get; set; }
        bool DebuggingMode { get; set; }
        string DevToolsUrl { get; set; }
        Dictionary<string, string> CommandLineArgs { get; set; }
        List<string> CommandLineOptions { get; set; }
        Dictionary<string, string> CustomSettings { get; set; }
        Dictionary<string, object> ExtensionData { get; set; }
        IChromelyJavaScriptExecutor JavaScriptExecutor { get; set; }
        List<UrlScheme> UrlSchemes { get; set; }
        CefDownloadOptions CefDownloadOptions { get; set; }
        IWindowOptions WindowOptions { get; set; }
    }

    public class DefaultConfiguration : IChromelyConfiguration
    {
        public DefaultConfiguration()
        {
            AppName = AppDomain.CurrentDomain.FriendlyName;
            StartUrl = "local://app/index.html";
            AppExeLocation = AppContext.BaseDirectory;
            Platform = ChromelyRuntime.Platform;
            CommandLineArgs = new Dictionary<string, string>();
            CommandLineOptions = new List<string>();
            CustomSettings = new Dictionary<string, string>();
            ExtensionData = new Dictionary<string, object>();
            // Starts empty in this stub, whereas Chromely's default configuration registers its
            // standard URL schemes.
            UrlSchemes = new List<UrlScheme>();
            CefDownloadOptions = new CefDownloadOptions();
            WindowOptions = new WindowOptions();
        }

        public string AppName { get; set; }
        public string StartUrl { get; set; }
        public string AppExeLocation { get; set; }
        public string ChromelyVersion { get; set; }
        public ChromelyPlatform Platform { get; set; }
        public bool DebuggingMode { get; set; }
        public string DevToolsUrl { get; set; }
        public Dictionary<string, string> CommandLineArgs { get; set; }
        public List<string> CommandLineOptions { get; set; }
        public Dictionary<string, string> CustomSettings { get; set; }
        public Dictionary<string, object> ExtensionData { get; set; }
        public IChromelyJavaScriptExecutor JavaScriptExecutor { get; set; }
        public List<UrlScheme> UrlSchemes { get; set; }
        public CefDownloadOptions CefDownloadOptions { get; set; }
        public IWindowOptions WindowOptions { get; set; }
    }

    public class CefDownloadOptions
    {
        public bool AutoDownloadWhenMissing { get; set; }
    }

    public interface IWindowOptions
    {
        string Title { get; set; }
        bool DisableMinMaximizeControls { get; set; }
        bool WindowFrameless { get; set; }
        WindowSize Size { get; set; }
        System.Drawing.Size MaximumSize { get; set; }
        System.Drawing.Size MinimumSize { get; set; }
        string RelativePathToIconFile { get; set; }
        FramelessOption FramelessOption { get; set; }
        WindowCustomStyle CustomStyle { get; set; }
        uint WindowBackgroundColor { get; set; }
        uint WindowBorderColor { get; set; }
    }

    /// <summary>
    /// Every option stays at its type default in this stub, so the size is zero and the title,
    /// FramelessOption and CustomStyle are null; Chromely's window options set a title and a start
    /// size.
    /// </summary>
    public class WindowOptions : IWindowOptions
    {
        public string Title { get; set; }
        public bool DisableMinMaximizeControls { get; set; }
        public bool WindowFrameless { get; set; }
        public WindowSize Size { get; set; }
        public System.Drawing.Size MaximumSize { get; set; }
        public System.Drawing.Size MinimumSize { get; set; }
        public string RelativePathToIconFile { get; set; }
        public FramelessOption FramelessOption { get; set; }
        public WindowCustomStyle CustomStyle { get; set; }
        public uint WindowBackgroundColor { get; set; }
        public uint WindowBorderColor { get; set; }
    }

    public struct WindowSize
    {
        public WindowSize(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class FramelessOption
    {
        public bool UseWebkitAppRegions { get; set; }
        public Action<IChromelyNativeHost> DblClick { get; set; }
    }
}
