// Stand-in for Chromely.Core.Infrastructure: the platform the app runs on.
namespace Chromely.Core.Infrastructure
{
    public enum ChromelyPlatform
    {
        NotSupported,
        Linux,
        MacOSX,
        Windows
    }

    public static class ChromelyRuntime
    {
        public static ChromelyPlatform Platform =>
            OperatingSystem.IsWindows() ? ChromelyPlatform.Windows
            : OperatingSystem.IsMacOS() ? ChromelyPlatform.MacOSX
            : OperatingSystem.IsLinux() ? ChromelyPlatform.Linux
            : ChromelyPlatform.NotSupported;
    }
}
