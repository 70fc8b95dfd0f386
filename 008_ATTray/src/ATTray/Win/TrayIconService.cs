/*
 * Runs a Windows tray icon as a hosted service on a dedicated STA thread. StartAsync starts that
 * thread and returns at once. The thread creates a hidden message window and the icon, registers a
 * COM class for notification activation, and pumps messages until WM_QUIT. The window procedure
 * turns tray clicks, context-menu commands and session end into calls on the UI manager, the
 * update service, telemetry and the host lifetime. StopAsync posts the same Exit command the menu
 * uses and then waits for the thread to finish. Once the loop ends, the thread stops the host. The
 * flags _exiting and _stopping and the window handle are shared between the two threads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GarreDex.interfaces;
using ElnoVan;
using ElnoVan.Properties;
using COMRegistration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Vanara.PInvoke;
using ATTray.Win.Notifications;

namespace ATTray.Win
{




    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class TrayIconService : IHostedService
    {
        /// <summary>
        /// Equals WM_USER + 1. The tray icon sends this message to the window and puts the mouse
        /// event in lParam.
        /// </summary>
        private const uint TrayMessage = 0x0401;

        private readonly IHostApplicationLifetime _hostApplicationLifetime;
        private readonly System.IServiceProvider _serviceProvider;
        private readonly IMainUIManager _mainUIManager;
        private readonly IProductUpdateService _productUpdateService;
        private readonly IConfiguration _configuration;
        private readonly IHerpTelemetry _telemetry;
        private readonly IATTrayWatchUtils _attrayWatchUtils;
        private readonly ILogger<TrayIconService> _logger;
        private HWND _hMessageWindow;
        private Thread _thread;
        /// <summary>
        /// Set when Exit is handled, so StopAsync does not post a second Exit command.
        /// </summary>
        private bool _exiting;
        /// <summary>
        /// Volatile because StopAsync writes it while the icon retry loop reads it on the other
        /// thread.
        /// </summary>
        private volatile bool _stopping;

        /// <summary>
        /// Ids are consecutive from 1000. The WM_COMMAND handler subtracts eMainUI, so eMainUI maps
        /// to 0, eSettings to 1, and so on up to eExit at 5.
        /// </summary>
        enum MenuItemId
        {
            eMainUI = 1000,
            eSettings,
            eUpdate,
            eAbout,
            eClose,
            eExit
        }

        public TrayIconService(IHostApplicationLifetime hostApplicationLifetime, System.IServiceProvider serviceProvider, IMainUIManager mainUIManager, IProductUpdateService productUpdateService, IHerpTelemetry telemetry, IATTrayWatchUtils attrayWatchUtils, IConfiguration configuration, ILogger<TrayIconService> logger)
        {
            _hostApplicationLifetime = hostApplicationLifetime;
            _serviceProvider = serviceProvider;
            _mainUIManager = mainUIManager;
            _productUpdateService = productUpdateService;
            _configuration = configuration;
            _telemetry = telemetry;
            _attrayWatchUtils = attrayWatchUtils;
            _logger = logger;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _thread = new Thread(() =>
            {
                using var window = new MessageWindow("MessageWindow_{1B564011-DC71-492E-B0BF-DA6A617AE6F1}");
                // Stored at once, so a stop at any later point posts its Exit command to this
                // window's queue, where the message loop below finds it.
                _hMessageWindow = window.Handle;
                using var icon = new Icon(Path.Combine(AppContext.BaseDirectory, "AppIcon.ico"));

                // On an English UI, for example, this reads "PRODUCTNAME:eng" and falls back to
                // plain "PRODUCTNAME". If neither key exists, title stays null.
                var title = _configuration[$"PRODUCTNAME:{CultureInfo.InstalledUICulture.ThreeLetterISOLanguageName}"];
                if (string.IsNullOrEmpty(title))
                {
                    title = _configuration["PRODUCTNAME"];
                }

                NotifyIcon notifyIcon = null;
                // Icon creation is retried every 5 seconds while it throws Win32Exception; if
                // cancellation or a stop ends the loop first, notifyIcon stays null and the finally
                // block skips it.
                while (!cancellationToken.IsCancellationRequested && !_stopping)
                {
                    try
                    {
                        notifyIcon = new(icon, title, window.Handle, TrayMessage);
                        _logger.LogInformation("Successfully created the tray icon.");
                        break;
                    }
                    catch (Win32Exception ex)
                    {
                        _logger.LogError("Failed in new NotifyIcon(...), {ex}", ex);
                        Thread.Sleep(5000);
                        continue;
                    }
                }
                try
                {
                    // A single dictionary is shared by all clicks; "cta_data" is overwritten
                    // before each SendEvent.
                    Dictionary<string, string> ctaParams = new()
                    {
                        { "cta_name", "desktop_uilaunch" }
                    };

                    // Every case returns zero here. Because of the delegate combination at 266,
                    // the value the window actually receives comes from the original procedure.
                    User32.WindowProc wndProc = (h, uMsg, wParam, lParam) =>
                    {
                        switch (uMsg)
                        {
                            // On session end the watch utility is disabled before stopping the
                            // host, so nothing restarts the app while Windows logs off; wParam is
                            // zero when the logoff or shutdown was cancelled, and the app goes on.
                            case (uint)User32.WindowMessage.WM_ENDSESSION:
                                if (wParam == IntPtr.Zero) break;
                                _attrayWatchUtils.Disable();
                                _hostApplicationLifetime.StopApplication();
                                break;
                            case (uint)User32.WindowMessage.WM_COMMAND:
                                var id = (uint)wParam;
                                // Unsigned subtraction: any id below 1000 wraps to a huge value
                                // and matches no case. Id 1005 gives 5, which is eExit.
                                switch (id - (uint)MenuItemId.eMainUI)
                                {
                                    case 0:
                                        _mainUIManager.Show();
                                        ctaParams["cta_data"] = "launchpage";
                                        _telemetry.SendEvent("ui_cta", ctaParams);
                                        break;
                                    case (uint)MenuItemId.eSettings - (uint)MenuItemId.eMainUI:
                                        _mainUIManager.Show("settings");
                                        ctaParams["cta_data"] = "settings";
                                        _telemetry.SendEvent("ui_cta", ctaParams);
                                        break;
                                    case (uint)MenuItemId.eUpdate - (uint)MenuItemId.eMainUI:
                                        _productUpdateService.Check();
                                        break;
                                    case (uint)MenuItemId.eAbout - (uint)MenuItemId.eMainUI:
                                        _mainUIManager.Show("about");
                                        ctaParams["cta_data"] = "about";
                                        _telemetry.SendEvent("ui_cta", ctaParams);
                                        break;
                                    case (uint)MenuItemId.eClose - (uint)MenuItemId.eMainUI:
                                        _mainUIManager.Close();
                                        break;
                                    case (uint)MenuItemId.eExit - (uint)MenuItemId.eMainUI:
                                        _exiting = true;
                                        // WM_QUIT makes GetMessage return false, which ends the
                                        // loop at 271.
                                        User32.PostQuitMessage(0);
                                        break;
                                }
                                break;
                            case TrayMessage:
                                // lParam carries the mouse message that the icon reports, such as
                                // a button release.
                                switch ((User32.WindowMessage)(uint)lParam)
                                {
                                    case User32.WindowMessage.WM_LBUTTONUP:
                                        _mainUIManager.Show();
                                        ctaParams["cta_data"] = "launchpage";
                                        _telemetry.SendEvent("ui_cta", ctaParams);
                                        break;
                                    case User32.WindowMessage.WM_RBUTTONUP:
                                        using (PopupMenu popupMenu = new())
                                        {
                                            popupMenu.InsertItem((IntPtr)(uint)MenuItemId.eMainUI, Resources.TRAY_MENU_MAINUI);
                                            popupMenu.InsertSeparator();
                                            popupMenu.InsertItem((IntPtr)(uint)MenuItemId.eSettings, Resources.TRAY_MENU_SETTINGS);
                                            // Update, Close and Exit are hidden only when their
                                            // setting is exactly "1". The separators for Close and
                                            // Exit are added only with their items.
                                            if (_configuration["MainUI:DisableUpdate"] != "1")
                                            {
                                                popupMenu.InsertItem((IntPtr)(uint)MenuItemId.eUpdate, Resources.TRAY_MENU_UPDATE);
                                            }
                                            popupMenu.InsertItem((IntPtr)(uint)MenuItemId.eAbout, Resources.TRAY_MENU_ABOUT);
                                            if (_configuration["MainUI:DisableClose"] != "1")
                                            {
                                                popupMenu.InsertSeparator();
                                                popupMenu.InsertItem((IntPtr)(uint)MenuItemId.eClose, Resources.TRAY_MENU_CLOSE);
                                            }
                                            if (_configuration["MainUI:DisableExit"] != "1")
                                            {
                                                popupMenu.InsertSeparator();
                                                popupMenu.InsertItem((IntPtr)(uint)MenuItemId.eExit, Resources.TRAY_MENU_EXIT);
                                            }
                                            popupMenu.Show(window.Handle);
                                        }
                                        break;
                                }
                                break;
                        }
                        return (IntPtr)0;
                    };
                    // In a combined delegate, this handler runs first and the previous WndProc
                    // runs after it; the combined call returns the last delegate's result.
                    window.WndProc = wndProc + window.WndProc;

                    // The COM class stays registered while the message loop runs and is released
                    // when serviceUtil is disposed as the thread body ends.
                    using var serviceUtil = new LocalServer(_serviceProvider);
                    // The Guid constructor throws if this setting is missing or malformed. That
                    // throw lands before the loop, so the finally block still disposes the icon.
                    var guidFromString = new Guid(_configuration["WNS:NotificationActivatorGUID"]);
                    serviceUtil.RegisterClass<NotificationActivatorCallback>(guidFromString);
                    while (User32.GetMessage(out MSG msg, default, 0, 0))
                    {
                        User32.TranslateMessage(msg);
                        User32.DispatchMessage(msg);
                    }
                    // Reached after Exit from the menu or from StopAsync, so leaving through the
                    // menu also stops the host.
                    _hostApplicationLifetime.StopApplication();
                }
                finally
                {
                    // Dispose notifyIcon directly, since it is not preferred to be within 'using ('
                    if (notifyIcon != null)
                    {
                        try
                        {
                            notifyIcon.Dispose();
                        }
                        catch (Win32Exception ex)
                        {
                            _logger.LogError("Failed in new NotifyIcon(...), {ex}", ex);
                        }
                    }
                }
            });
            // Must be called before Start, because apartment state cannot be changed after the
            // thread starts.
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Set before posting, so a thread still retrying icon creation also stops instead of
            // looping forever.
            _stopping = true;
            if (!_exiting)
            {
                // Handled like the Exit menu item, so the thread posts WM_QUIT to itself and
                // leaves its loop.
                User32.PostMessage(_hMessageWindow, (uint)User32.WindowMessage.WM_COMMAND, (IntPtr)(uint)MenuItemId.eExit, default);
            }
            // Blocks until the message loop ends and the icon is disposed; the cancellation token
            // is not observed here.
            _thread.Join();
            return Task.CompletedTask;
        }
    }
}
