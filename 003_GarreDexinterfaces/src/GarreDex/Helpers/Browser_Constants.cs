/*
 * Declares contracts for a heartbeat registry of entities by category, a watcher reporting added
 * and deleted entities with counts per category, notifications addressed by name or by channel,
 * and a browser description with an install check. It also numbers the supported browsers.
 */
using GarreDex.Helpers;
using System;

namespace GarreDex.Helpers
{
    public interface IATHeartbeatEntity : IDisposable
    {
        bool AddEntity(string category, string name);
    }
}

namespace GarreDex.interfaces
{
    /// <summary>
    /// Chrome is 0, edge 1 and firefox 2; first and last alias the ends of that range, so a walk
    /// from first to last covers three browsers and skips unsupported, which is 3.
    /// </summary>
    public enum BrowserID
    {
        first = 0,
        chrome = first,
        edge,
        firefox,
        last = firefox,

        unsupported,
    }

    public interface IATHeartbeatMonitor : IDisposable
    {
        bool AddEntityWatcher(Action<string, string> onAdded, Action<string, string> onDeleted);

        bool StartWatcher();
        bool StopWatcher();

        int CountOf(string category);
    }

    public interface IATNotifications : IDisposable
    {
        /// <summary>
        /// Name-based calls pass a string to the callback and take a global flag, while
        /// channel-based calls carry the flag inside the channel and pass whole events.
        /// </summary>
        bool Register(string name, Action<string> callback, bool global = false);

        bool Unregister(string name, bool global = false);

        void Post(string name, bool global = false);
        
        bool Register(ATEventChannel channel, Action<ATEvent> callback);

        bool Unregister(ATEventChannel channel);

        void Post(ATEvent atEvent);
    }

    public interface IBrowser
    {
        bool IsBrowserInstalled(ISystemSettings settings);

        string browserName { get; }
        string processName { get; }
        string protectedStateKey { get; }
        string installedStateKey { get; }
        string browserString { get; }
        string ipcChannelKey { get; }
        string browserInfoKey { get; }

        bool isRunning { get; set; }
        bool isInstalled { get; set; }
        bool isProtected { get; set; }
    }
}
