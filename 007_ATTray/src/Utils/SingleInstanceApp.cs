using Microsoft.Extensions.Configuration;

namespace ATTray.Utils
{
    // Mutex in `Global` namespace allows cross-session locking, required for users with fast user switching enabled
    // use `Local` prefix to allow per-session-locking
    public sealed class SingleInstanceApp : IDisposable
    {
        private readonly Mutex _mutex;
        private readonly bool _createdNew;

        public SingleInstanceApp(IConfiguration configuration)
        {
            // The name combines the product name and the current session id, so one tray runs per
            // product per session even though the mutex lives in the Global namespace.
            _mutex = new Mutex(true, $"Global\\AtTray_{configuration["PRODUCTNAME"]}_{System.Diagnostics.Process.GetCurrentProcess().SessionId}", out _createdNew);
        }

        /// <summary>
        /// True only for the process that created the mutex; later processes open the existing one
        /// and get false.
        /// </summary>
        public bool FirstInstance => _createdNew;

        public void Dispose() {
            _mutex.Dispose();
            GC.SuppressFinalize(this); }
    }
}
