/*
 * Enforces one running GUI instance per product name and lets a later instance bring the first
 * one's window forward. The constructor creates a named mutex whose creator counts as the first
 * instance, plus a second mutex that guards a 1024-byte named shared memory block. The first
 * instance stores its window handle there as JSON through the MainWindowHandle setter. A later
 * instance reads it in ActivateRunningInstance, restores the window and tries stronger ways to
 * bring it to the foreground. Relaunch starts a new copy with --relaunch and stops the current
 * host.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Abstractions;
using System.Dynamic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Vanara.PInvoke;

namespace ATMain.Utils
{
    public class SingleInstanceGuiApp : ISingleInstanceGuiApp, IDisposable
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<SingleInstanceGuiApp> _logger;

        private readonly Mutex _mainAppMutex;
        private readonly Mutex _appSharedMemoryMutex;
        private readonly MemoryMappedFile? _appSharedMemory;
        private readonly bool _firstInstance;

        /// <summary>
        /// Used both as the index into the 256-entry keyboard state array and as the virtual key
        /// passed to keybd_event.
        /// </summary>
        private const int VK_ALT = 0xA4; // ALT key

        /// <summary>
        /// Marks a process started by Relaunch; when this argument is present, the constructor
        /// waits for the parent process before doing anything else.
        /// </summary>
        private const string RELAUNCH_ARGUMENT = "--relaunch";

        public SingleInstanceGuiApp(IServiceProvider serviceProvider, ILogger<SingleInstanceGuiApp> logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
            var configuration = _serviceProvider.GetRequiredService<IConfiguration>();
            var processAbstractions = _serviceProvider.GetRequiredService<IProcessAbstractions>();

            // Waiting before the mutexes are created matters: while the parent is alive its mutex
            // still exists, so the new process would otherwise see itself as a second instance.
            if (Environment.GetCommandLineArgs().Contains(RELAUNCH_ARGUMENT))
            {
                // If the parent cannot be found or waited on, the two exceptions below are
                // swallowed and startup continues without waiting.
                try
                {
                    // Wait for the parent process to die before starting this one.
                    using (var process = processAbstractions.GetProcessById(processAbstractions.CurrentProcessId))
                    using (var parentProcess = process.Parent)
                    {
                        parentProcess.WaitForExit();
                    }
                }
                catch (NullReferenceException) { }
                catch (ArgumentException) { }
            }

            var mutexGUID = configuration["PRODUCTNAME"];

            // Because initiallyOwned is true, the creating process also holds the mutex.
            // _firstInstance is true only when this call created the mutex, and it is the test
            // FirstInstance exposes.
            _mainAppMutex = new Mutex(true, mutexGUID + "_MainApp", out _firstInstance);
            _appSharedMemoryMutex = new Mutex(false, mutexGUID + "_SharedMemoryMutex");

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Named memory maps are used only on Windows here. The 1024-byte capacity bounds
                // the JSON written by the MainWindowHandle setter.
                _appSharedMemory = MemoryMappedFile.CreateOrOpen(mutexGUID + "_SharedMemory", 1024);
            }
            else
            {
                throw new PlatformNotSupportedException();
            }

            if (_firstInstance)
            {
                _logger.LogInformation("Running " + mutexGUID + " as the first instance ...");
            }
            else
            {
                _logger.LogWarning("Detected an active instance of " + mutexGUID + "!");
            }
        }
        public void ActivateRunningInstance()
        {
            // Blocks until the first instance has published a non-zero handle.
            var serviceHwnd = MainWindowHandle;
            if (User32.IsIconic(serviceHwnd))
            {
                User32.ShowWindow(serviceHwnd, ShowWindowCommand.SW_RESTORE);
            }
            else
            {
                User32.ShowWindow(serviceHwnd, ShowWindowCommand.SW_SHOWNORMAL);
            }

            if (User32.GetForegroundWindow() == serviceHwnd)
            {
                _logger.LogInformation("The atMain process already owns foreground position.");
                return;
            }

            if (User32.SetForegroundWindow(serviceHwnd) == true)
            {
                _logger.LogInformation("Successfully set atMain to foreground position.");
                return;
            }

            _logger.LogInformation("Forcing atMain window to the foreground position.");
            // KeyboardEvent returns false both when the keyboard state cannot be read and when ALT
            // is already held; in either case no key-up is sent, since no key-down was sent.
            if (KeyboardEvent(User32.KEYEVENTF.KEYEVENTF_EXTENDEDKEY) == false)
            {
                _logger.LogError("Failure sending ALT key-down press.");
            }
            else
            {
                KeyboardEvent(User32.KEYEVENTF.KEYEVENTF_EXTENDEDKEY | User32.KEYEVENTF.KEYEVENTF_KEYUP);
            }

            // Simulation of the ALT key down/up press seems to fool the OS into allowing the SetForegroundWindow call to succeed
            if (User32.SetForegroundWindow(serviceHwnd) == true)
            {
                _logger.LogInformation("Successfully moved atMain to the foreground position.");
                return;
            }

            /*
             * Just flash the window in the task bar if it can't be forced to the foreground.
             */
            _logger.LogInformation("Flashing atMain window.");
            // FLASHW_ALL flashes caption and taskbar entry, FLASHW_TIMERNOFG until the window comes
            // to the foreground; ushort.MaxValue sets the largest count this field is given here.
            User32.FLASHWINFO flashInfo = new User32.FLASHWINFO
            {
                cbSize = (uint)Marshal.SizeOf(typeof(User32.FLASHWINFO)),
                dwFlags = User32.FLASHW.FLASHW_ALL | User32.FLASHW.FLASHW_TIMERNOFG,
                uCount = ushort.MaxValue,	// Something huge
                hwnd = serviceHwnd,
            };

            User32.FlashWindowEx(ref flashInfo);
        }
        /// <summary>
        /// Sends one ALT event with the given flags only if ALT is not already down, which is
        /// judged by the high bit (0x80) of its keyboard state entry. Returns true only when the
        /// event was actually sent.
        /// </summary>
        private bool KeyboardEvent(User32.KEYEVENTF flags)
        {
            byte[] keystate = new byte[256];
            bool doit = User32.GetKeyboardState(keystate);
            if (doit == false)
                return false;

            if ((keystate[VK_ALT] & 0x80) != 0)
            {
                // Alt key is already down, so no key press is simulated.
                doit = false;
            }
            else
            {
                // Simulate Alt key press to allow Foreground Window to activate.
                User32.keybd_event(VK_ALT, 0x45, flags, UIntPtr.Zero);
            }

            return doit;
        }

        /// <summary>
        /// Releases the shared memory and both mutexes; the MainWindowHandle accessors cannot be
        /// used after this.
        /// </summary>
        public void Dispose()
        {
            _appSharedMemory?.Dispose();
            _appSharedMemoryMutex.Dispose();
            _mainAppMutex?.Dispose();
            GC.SuppressFinalize(this);
        }
        public bool Relaunch()
        {
            var processAbstractions = _serviceProvider.GetRequiredService<IProcessAbstractions>();
            try
            {
                /*
                  Set env var CHROMELY_MAIN_PID to null before relaunch, so the child process can know its own PID.
                  Relaunching will cause PARENTLOGFOLDER to also be cloned, undesired behavior, so delete it 
                    from relaunch-ed processes
                 */
                Environment.SetEnvironmentVariable("CHROMELY_MAIN_PID", null);
                Environment.SetEnvironmentVariable("PARENTLOGFOLDER", null);

                // Shell execute starts the same executable with only the --relaunch argument, so
                // the original command-line arguments are not passed on.
                var startInfo = new ProcessStartInfo
                {
                    UseShellExecute = true,
                    FileName = Environment.ProcessPath,
                    Arguments = RELAUNCH_ARGUMENT,
                };

                using (processAbstractions.Start(startInfo))
                {
                    // The host is asked to stop only after Start succeeds. If Start throws
                    // Win32Exception, the current instance keeps running and the method returns
                    // false.
                    _serviceProvider.GetRequiredService<IHostApplicationLifetime>().StopApplication();
                    return true;
                }
            }
            catch (Win32Exception ex)
            {
                _logger.LogError(ex, "Failed in relaunching ATMain!");
                return false;
            }
        }
        public nint MainWindowHandle
        {
            get
            {
                // Zero means no handle has been read yet. The loop keeps retrying until a non-zero
                // HWND is found, with no time limit.
                nint handle = default;
                while (handle == 0)
                {
                    try
                    {
                        _appSharedMemoryMutex.WaitOne();
                        using var accessor = _appSharedMemory!.CreateViewStream();
                        using var sr = new StreamReader(accessor);
                        using var jsonTextReader = new JsonTextReader(sr);
                        // Whatever JSON the setter left in memory is parsed into a dynamic object.
                        // Reading HWND throws RuntimeBinderException when that property or the
                        // object itself is missing.
                        dynamic memObject = new JsonSerializer().Deserialize<ExpandoObject>(jsonTextReader);
                        handle = (nint)memObject.HWND;
                        _appSharedMemoryMutex.ReleaseMutex();
                    }
                    catch (RuntimeBinderException)
                    {
                        // The mutex is released before sleeping so the first instance can write
                        // the handle in the meantime; retries happen every 100 ms.
                        _appSharedMemoryMutex.ReleaseMutex();
                        _logger.LogWarning("Failed to read HWND from shared memory!");
                        Thread.Sleep(100);
                    }
                }
                return handle;
            }
            set
            {
                _appSharedMemoryMutex.WaitOne();
                using (var accessor = _appSharedMemory!.CreateViewStream())
                using (var sw = new StreamWriter(accessor))
                using (var jsonTextWriter = new JsonTextWriter(sw))
                {
                    // Written as a long under the key HWND: for example, a handle of 4660 becomes
                    // {"HWND":4660}, which the getter reads back and casts to nint.
                    new JsonSerializer().Serialize(jsonTextWriter, new { HWND = (long)value });
                }
                _appSharedMemoryMutex.ReleaseMutex();
            }
        }

        public bool FirstInstance => _firstInstance;
    }
}
