/*
 * Opens a URI in a browser by running cmd's start command. With no browser given, start opens the
 * URI with its default handler. Otherwise, a browser-specific prefix is placed in front of the
 * escaped URL.
 */
using GarreDex.interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.Abstractions;

namespace ATCore.Components.BrowserProtection
{
    public class UriLauncher : IUriLauncher
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<UriLauncher> _logger;
        private readonly Dictionary<BrowserID, string> _browserLaunchPerfixes = new Dictionary<BrowserID, string>()
        {
            {BrowserID.edge, "microsoft-edge:" },
            {BrowserID.firefox, "firefox.exe "},
            {BrowserID.chrome, "chrome.exe "}
        };

        public UriLauncher(IServiceProvider serviceProvider, ILogger<UriLauncher> logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        public void Launch(Uri uri, BrowserID? browser = null)
        {
            // The process abstraction is resolved on every call, not stored.
            var process = _serviceProvider.GetRequiredService<IProcessAbstractions>();

            try
            {
                // Needed for compatibility with SCAU working with Chromely:
                Environment.SetEnvironmentVariable("CHROMELY_MAIN_PID", null);
                // escape the shell metacharacters so cmd passes the URL through unchanged
                var url = uri.AbsoluteUri.Replace("^", "^^").Replace("&", "^&").Replace("|", "^|").Replace("<", "^<").Replace(">", "^>");

                // A null browser takes the default-handler path.
                if (browser == null)
                {
                    _logger.LogInformation("launching {uri} in the default browser ...", uri);
                    // The using disposes the returned process object right after start. The cmd
                    // process is not waited on.
                    using var _ = process.Start(new System.Diagnostics.ProcessStartInfo("cmd", $"/c start {url}")
                    {
                        CreateNoWindow = true,
                        WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) // System32
                    });
                }
                else
                {
                    _logger.LogInformation("launching {uri} in {browser} ...", uri, browser);
                    // A BrowserID not in the prefix table throws KeyNotFoundException, which this
                    // catch does not handle.
                    var prefix = _browserLaunchPerfixes[(BrowserID)browser];

                    using var _ = process.Start(new System.Diagnostics.ProcessStartInfo("cmd", $"/c start {prefix}{url}")
                    {
                        CreateNoWindow = true,
                        WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) // System32
                    });
                }

            }
            catch (Win32Exception ex)
            {
                // Only Win32Exception is caught and logged.
                _logger.LogError(ex, "Failed in launching web browser!");
            }

        }
    }
}
