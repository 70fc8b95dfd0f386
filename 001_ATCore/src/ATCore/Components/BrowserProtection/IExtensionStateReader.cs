using System.Collections.Generic;
using GarreDex.interfaces;

namespace ATCore.Components.BrowserProtection
{
    /// <summary>
    /// The browser extension state reader - to confirm browser state and protection state.
    /// <remarks>The Selsarex 360 data compnents read application protection state per browser.</remarks>
    /// </summary>
    public interface IExtensionStateReader
    {
        /// <summary>
        /// The browsers that are polled, and whose baselines are seeded at startup.
        /// </summary>
        ICollection<BrowserID> SupportedBrowsers { get; }

        /// <summary>
        /// The last reported extension running state. The state is set updated via heartbeat monitor.
        /// <remarks>For a specific UUID key the data must be checked-in (see <see cref="CheckinState"/>).</remarks>
        /// </summary>
        bool ExtensionRunningStateOf(BrowserID id);
        /// <summary>
        /// The last reported extension protected state using the state reported by the browser's NMH.
        /// <remarks>For a specific UUID key the data must be checked-in (see <see cref="CheckinState"/>).</remarks>
        /// </summary>
        bool BrowserProtectedStateOf(BrowserID id);

        /// <summary>
        /// The browser information for the given browser.
        /// </summary>
        IBrowser BrowserInfoOf(BrowserID id);

        /// <summary>
        /// The last reported browser installed state (including the binder).
        /// <remarks>For a specific UUID key the data must be checked-in (see <see cref="CheckinState"/>).</remarks>
        /// </summary>
        bool BrowserInstalledStateOf(BrowserID id);

        /// <summary>
        /// The last reported browser running state (including the binder).
        /// <remarks>For a specific UUID key the data must be checked-in (see <see cref="CheckinState"/>).</remarks>
        /// </summary>
        bool BrowserRunningStateOf(BrowserID id);

        /// <summary>
        /// Maps a heartbeat UUID to a BrowserID; the reporter's comment notes this fails once a
        /// browser is removed.
        /// </summary>
        public BrowserID BrowserUUIDToId(string browserUUID);

        /// <summary>
        /// Get the application protected state for the application UUID.
        /// </summary>
        bool AppProtectedState { get; }
    }
}
