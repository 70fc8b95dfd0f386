using System;
using System.Text.Encodings.Web;
using GarreDex.interfaces;
using Newtonsoft.Json.Linq;

namespace ATCore.Components.BrowserProtection
{
    /// <summary>
    /// Extension for browser entities: browsers and its plugins are all "entities" providing the same data format <paramref name="browserUUID"/> and with json status data
    /// </summary>
    public interface IExtensionEntity : IDisposable
    {
        /// <summary>
        /// Last reported checkin state. The state is set using either `Checkin` or the default constructor or `Checkout`.
        /// </summary>
        bool CheckinState { get; }

        /// <summary>
        /// Explicitly mark the entity as checked-in - used by all browser plugins when loaded and initialized.
        /// </summary>
        /// <returns>check-in registry uses HKEY_LOCAL_MACHINE_ReporterRegPath.</returns>
        bool Checkin(BrowserID id);

        /// <summary>
        /// Explicitly mark the entity as checked-out - used by all browser plugins when the browser are explicitly closed.
        /// </summary>
        /// <returns>check-in registry uses HKEY_LOCAL_MACHINE_ReporterRegPath.</returns>
        bool Checkout(BrowserID id);

        /// <summary>
        /// Maps a browser name string to its BrowserID.
        /// </summary>
        BrowserID ToBrowserID(string name);
    }
}
