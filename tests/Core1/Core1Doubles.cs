using System.Net;
using System.Net.Sockets;
using ATCore.Components.BrowserProtection;
using ATStorage;
using ATTray.Components.Storage;
using ATTray.Win.Notifications;
using GarreDex.interfaces;

namespace Tests.Core1
{
    /// <summary>Folders of a fresh temp directory; the rest is not used by these tests.</summary>
    internal sealed class TempCommonClient : ICommonClient, IDisposable
    {
        public string Root { get; } = Directory.CreateTempSubdirectory("core1-").FullName;
        public string ExpandEnvironmentVariables(string name) => Environment.ExpandEnvironmentVariables(name);
        public string ApplicationDataFolder => Root;
        public string UserDataFolder => Root;
        public string UserAppDataFolder => Root;
        public string UserName => Environment.UserName;
        public string UserNameHash => Hash(UserName);
        public string Hash(string source) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(source)));
        public string OsName => "Linux";
        public string OsPlatform => "x64";
        public string OsVersionString => Environment.OSVersion.VersionString;
        public string OsLanguage => "en";
        public Guid CreateGuid() => Guid.NewGuid();
        public bool IsProcessRunning(string name, bool foreground) => false;
        public DateTime GetCurrentTime => DateTime.UtcNow;
        public void Dispose() => Directory.Delete(Root, true);
    }

    /// <summary>An empty registry: every read gives the default.</summary>
    internal sealed class EmptySettings : ISystemSettings
    {
        public void SetValue(string key, string name, object value) { }
        public void SetVolatileValue(string key, string name, object value) { }
        public T GetValue<T>(string keyName, string valueName, T defaultValue = default) => defaultValue;
        public T GetValue64<T>(string keyName, string valueName, T defaultValue = default) => defaultValue;
        public void DeleteKeyTree(string keyName) { }
        public void DeleteValue(string keyName) { }
        public void DeleteValue(string keyName, string value) { }
    }

    /// <summary>The machine store opened with the static key, so it runs off Windows.</summary>
    internal sealed class StaticGlobalStorage : Impl, IGlobalStorage
    {
        public StaticGlobalStorage(ICommonClient commonClient)
            : base(Path.Combine(commonClient.ApplicationDataFolder, "core1-global.db"), commonClient, new EmptySettings(), StorageConnection.Encryption.Static)
        {
        }
    }

    internal sealed class RecordingTelemetry : IHerpTelemetry
    {
        public List<string> Sent { get; } = new();
        public (bool, string) SendEvent(string eventName, Dictionary<string, string> eventParameters)
        {
            Sent.Add(eventName);
            return (true, null);
        }
    }

    internal sealed class UnprotectedReader : IExtensionStateReader
    {
        public ICollection<BrowserID> SupportedBrowsers => new List<BrowserID>();
        public bool ExtensionRunningStateOf(BrowserID id) => false;
        public bool BrowserProtectedStateOf(BrowserID id) => false;
        public IBrowser BrowserInfoOf(BrowserID id) => null;
        public bool BrowserInstalledStateOf(BrowserID id) => false;
        public bool BrowserRunningStateOf(BrowserID id) => false;
        public BrowserID BrowserUUIDToId(string browserUUID) => BrowserID.unsupported;
        public bool AppProtectedState => false;
    }

    /// <summary>Hands out the real toast builder and keeps each one it created.</summary>
    internal sealed class RecordingNotificationManager : INotificationManager
    {
        public List<INotification> Created { get; } = new();
        public INotification Create()
        {
            var notification = new Notification();
            Created.Add(notification);
            return notification;
        }
        public void Show(string content, string appId, string tag, bool suppressPopup = false, string group = null) { }
        public int GetCount(string appId) => 0;
        public void Remove(string appId = null, string group = null, string tag = null) { }
        public void RegisterActivator(string commandLine, string CLSID, string appId, string shortcutPath, bool additionalDataOnly) { }
        public void UnregisterActivator(string CLSID) { }
    }

    internal static class Loopback
    {
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
