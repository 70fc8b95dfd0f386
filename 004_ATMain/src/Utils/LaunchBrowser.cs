/*
 * Opens a URL with the operating system's default handler by starting a helper process: cmd's
 * start on Windows, open on macOS. Any other platform throws PlatformNotSupportedException, which
 * is rethrown to the caller; every other failure, including a null process, is only logged. The
 * helper process is disposed right after starting and is not awaited.
 */
using Chromely.Core.Infrastructure;
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace ATMain.Utils
{
    public static class LaunchBrowser
    {
        public static void Open(ChromelyPlatform platform, string url, ILogger logger)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                };

                switch (platform)
                {
                    case ChromelyPlatform.Windows:
                        // Escape the command interpreter's special characters in the URL with '^'.
                        foreach (var special in new[] { "^", "&", "|", "<", ">", "(", ")", "\"" })
                        {
                            // "^" is escaped first so carets added for later characters are not
                            // doubled; for example "a&b(c)" becomes "a^&b^(c^)".
                            url = url.Replace(special, "^" + special);
                        }

                        psi.FileName = "cmd";
                        psi.Arguments = "cmd /c start " + url;
                        break;
                    case ChromelyPlatform.MacOSX:
                        psi.FileName = "open";
                        psi.Arguments = url;
                        break;
                    default:
                        throw new PlatformNotSupportedException($"The platform {platform} is not supported.");
                }

                // Children inherit environment variables, so removing this keeps the main-process
                // marker used by IsCefMainProcess from passing to the launched process.
                psi.EnvironmentVariables.Remove("CHROMELY_MAIN_PID");

                using (var p = Process.Start(psi))
                {
                    if (p == null)
                    {
                        logger.LogError("Process.Start returned nulll when opening " + url + ".");
                    }
                }
            }
            catch (PlatformNotSupportedException)
            {
                throw; // if thrown, the platform is wrong.
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Exception while opening " + url + ".");
            }
        }
    }

}
