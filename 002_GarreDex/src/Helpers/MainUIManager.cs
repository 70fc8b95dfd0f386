/*
 * Opens and closes the main UI process from the tray or host process. Close and the launch-page
 * path signal the UI through ATNotifications events whose names come from configuration. Show
 * starts the ATMain executable, which sits next to the current one. When a page is requested, it
 * is stored in local storage first and an event is posted. Failures show a Windows message box
 * that can open a help page with a reference ID.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using GarreDex.interfaces;
using System.Runtime.InteropServices;
using GarreDex.Properties;
using Vanara.PInvoke;

namespace GarreDex.Helpers
{

    public class MainUIManager : IMainUIManager
    {
        private readonly ILocalStorage _localStorage;
        private readonly IATNotifications _notifications;
        private readonly string _atmainProcess;
        private readonly IConfiguration _configuration;
        private readonly ILogger<MainUIManager> _logger;
        public MainUIManager(ILocalStorage localStorage, IATNotifications notifications,
            IConfiguration configuration, ILogger<MainUIManager> logger)
        {
            _localStorage = localStorage;
            _notifications = notifications;
            // The path is derived by text replacement on the whole current executable path, for
            // example ...\ATTray.exe becomes ...\ATMain.exe.
            _atmainProcess = Process.GetCurrentProcess().MainModule!.FileName.Replace("ATTray", "ATMain").Replace("ATNMHost", "ATMain");
            _configuration = configuration;
            _logger = logger;
        }
        public void Close()
        {
            _notifications.Post(_configuration["Notifications:MainUI:Close"], global: false);
        }
        public void Show(string? page)
        {
            try
            {
                // The variable is cleared so that the child process, which inherits this
                // environment, does not see a value from this process.
                Environment.SetEnvironmentVariable("CHROMELY_MAIN_PID", null);
                // With no page, ATMain is simply started and nothing is stored or posted.
                if (page is null)
                {
                    using var _ = Process.Start(new ProcessStartInfo {
                        UseShellExecute = true,
                        FileName = _atmainProcess
                    });
                    return;
                }

                // The page is written before the event is posted and the process started, so a
                // receiver can read mainui.launchpage when it handles the event.
                if (!_localStorage.setValue("mainui.launchpage", page))
                {
                    _logger.LogError("Failed in _localStorage.setValue(\"mainui.launchpage\")");
                    ShowErrorMessage(1);
                    return;
                }

                _notifications.Post(_configuration["Notifications:MainUI:LaunchPage"], global: false);
                using var process = Process.Start(new ProcessStartInfo {
                    UseShellExecute = true,
                    FileName = _atmainProcess
                });
            }
            catch(System.ComponentModel.Win32Exception ex)
            {
                _logger.LogError(ex, "Failed in launching ATMain!");
                // A Win32Exception from Process.Start is logged and reported to the user with
                // reference ID 1, the same ID as a storage failure.
                ShowErrorMessage(1);
            }
        }

        private static void ShowErrorMessage(int referenceId)
        {
            if(OperatingSystem.IsWindows())
            {
                // The message box offers OK or Cancel, and only OK opens the help page, with the
                // reference ID added as the ErrorCode query value.
                var clicked = User32.MessageBox(IntPtr.Zero, $"{Resources.ERROR_TEXT1}\n\n{Resources.ERROR_REFERENCE_ID}: {referenceId}\n\n{Resources.ERROR_TEXT2}", Resources.ERROR_CAPTION, User32.MB_FLAGS.MB_ICONERROR | User32.MB_FLAGS.MB_OKCANCEL);
                if (clicked == User32.MB_RESULT.IDOK)
                {
                    using var _ = Process.Start(new ProcessStartInfo
                    {
                        UseShellExecute = true,
                        FileName = $"https://help.example/932743328?ssdcat=352&ErrorCode={referenceId}"
                    });
                }
            }
            else
            {
                throw new NotImplementedException();
            }
        }
    }
}
