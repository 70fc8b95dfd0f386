/*
 * Declares a two-value protection state enum starting at 2, and a read-only interface giving a
 * browser's name, process name, IPC channel and several string keys.
 */
namespace GarreDex.interfaces
{
    public enum ProtectionState
    {
        enabled = 2,
        disabled = 3,
    }

    public interface IBrowserInfo
    {
        public string browser { get; }

        public string processName { get; }

        public string browserInfoKey { get; }

        public string ipcChannel { get; }

        public string browserRegKey { get; }

        public string browserRegName { get; }

        public string protectedStateKey { get; }

        public string installedStateKey { get; }
    }
}
