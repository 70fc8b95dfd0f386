using System;

namespace ATMain.Utils
{
    /// <summary>
    ///  An interface for doing single-instance GUI apps 
    /// </summary>
    public interface ISingleInstanceGuiApp : IDisposable
    {
        /// <summary>
        /// Should be called (from the first instance only) after initializing the application's main window. Will listen for new instances and bring the main window of the first instance to the front.
        /// </summary>
        void ActivateRunningInstance();

        /// <summary>
        /// Are we the first instance of this application running on this machine?
        /// </summary>
        bool FirstInstance { get; }

        /// <summary>
        /// The HWND of the application's main window. Needed so we can bring it to the foreground when a new app instance starts.
        /// </summary>
        IntPtr MainWindowHandle { get; set; }

        /// <summary>
        /// Restarts the application; the result tells whether the relaunch was started.
        /// </summary>
        bool Relaunch();
    }
}
