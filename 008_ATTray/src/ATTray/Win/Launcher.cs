/*
 * Starts a program, first directly and then through the shell if Windows rejects the direct
 * launch, so documents and associated files can also open. Returns true once either start succeeds
 * and false when both throw Win32Exception; the process handle is released at once without
 * waiting.
 */
using GarreDex.interfaces;
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using System.Diagnostics;

namespace ATTray.Win
{
    public class Launcher : ILauncher
    {
        private ILogger<Launcher> _logger;

        public Launcher(ILogger<Launcher> logger)
        {
            _logger = logger;
        }

        public bool Launch(string filePath, string commandLineArgs)
        {
            try
            {
                using (Process.Start(filePath, commandLineArgs))
                {
                    return true;
                }
            }
            catch (Win32Exception)
            {
            }

            // Shell execution resolves file associations, and Process.Start may return null here,
            // which using tolerates and still counts as success.
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.UseShellExecute = true;
                startInfo.FileName = filePath;
                startInfo.Arguments = commandLineArgs;
                using (Process.Start(startInfo))
                {
                    return true;
                }

            }
            catch (Win32Exception)
            {
            }

            return false;

        }
    }
}
