// Test doubles shared by the test folders: the common client on a folder, the registry over a
// dictionary, the machine store on the static key, in-process notifications, recording telemetry,
// toasts and launcher, an extension state reader, the Authenticode check and the process layer.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Abstractions;
using System.Security.Cryptography;
using System.Text;
using ATCore.Components.BrowserProtection;
using ATTray.Components.Storage;
using ATTray.Win.Notifications;
using GarreDex.interfaces;
using Xunit;

namespace Tests.Common;

/// <summary>Every folder is one directory: the given one, or a fresh temp directory that Dispose deletes.</summary>
public sealed class FolderClient : ICommonClient, IDisposable
{
    private readonly bool _owned;
    public FolderClient(string dir = null)
    {
        _owned = dir == null;
        Root = dir ?? Directory.CreateTempSubdirectory("tests-").FullName;
    }
    public string Root { get; }
    public string ExpandEnvironmentVariables(string name) => Environment.ExpandEnvironmentVariables(name);
    public string ApplicationDataFolder => Root;
    public string UserDataFolder => Root;
    public string UserAppDataFolder => Root;
    public string UserName => Environment.UserName;
    public string UserNameHash => Hash(UserName);
    public string Hash(string source) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)));
    public string OsName => "Linux";
    public string OsPlatform => "x64";
    public string OsVersionString => Environment.OSVersion.VersionString;
    public string OsLanguage => "en-US";
    public Guid CreateGuid() => Guid.NewGuid();
    public bool IsProcessRunning(string name, bool foreground) => false;
    public DateTime GetCurrentTime => DateTime.Now;
    public void Dispose() { if (_owned) Directory.Delete(Root, true); }
}

/// <summary>A registry of the values put in it, keyed "key\name" without regard to case.</summary>
public sealed class DictionarySettings : ISystemSettings
{
    public ConcurrentDictionary<string, object> Values { get; } = new(StringComparer.OrdinalIgnoreCase);
    public void SetValue(string key, string name, object value) => Values[key + "\\" + name] = value;
    public void SetVolatileValue(string key, string name, object value) => SetValue(key, name, value);
    public T GetValue<T>(string keyName, string valueName, T defaultValue = default) =>
        Values.TryGetValue(keyName + "\\" + valueName, out var value) ? (T)value : defaultValue;
    public T GetValue64<T>(string keyName, string valueName, T defaultValue = default) => GetValue(keyName, valueName, defaultValue);
    public void DeleteKeyTree(string keyName)
    {
        foreach (var k in Values.Keys.Where(k => k.StartsWith(keyName + "\\", StringComparison.OrdinalIgnoreCase)))
            Values.TryRemove(k, out _);
    }
    public void DeleteValue(string keyName) => DeleteKeyTree(keyName);
    public void DeleteValue(string keyName, string value) => Values.TryRemove(keyName + "\\" + value, out _);
}

/// <summary>The machine store opened with the static key, since DPAPI (its machine key) is Windows only.</summary>
public sealed class StaticKeyGlobalStorage : Impl, IGlobalStorage
{
    public StaticKeyGlobalStorage(ICommonClient commonClient, ISystemSettings settings = null)
        : base(Path.Combine(commonClient.ApplicationDataFolder, "global.db"), commonClient, settings ?? new DictionarySettings(), ATStorage.StorageConnection.Encryption.Static) { }
}

/// <summary>In-process notifications: each post is kept and calls the callback registered for its (name, global).</summary>
public sealed class NotificationsDouble : IATNotifications
{
    private readonly ConcurrentDictionary<(string, bool), Action<string>> _callbacks = new();
    public ConcurrentQueue<string> Posted { get; } = new();
    public bool Register(string name, Action<string> callback, bool global = false) => _callbacks.TryAdd((name, global), callback);
    public bool Unregister(string name, bool global = false) => _callbacks.TryRemove((name, global), out _);
    public void Post(string name, bool global = false)
    {
        Posted.Enqueue(name);
        if (_callbacks.TryGetValue((name, global), out var callback)) callback(name);
    }
    public bool Register(ATEventChannel channel, Action<ATEvent> callback) => throw new NotSupportedException();
    public bool Unregister(ATEventChannel channel) => throw new NotSupportedException();
    public void Post(ATEvent atEvent) => throw new NotSupportedException();
    public void Dispose() { }
}

public sealed class RecordingTelemetry : IHerpTelemetry
{
    public ConcurrentQueue<(string Name, Dictionary<string, string> Fields)> Events { get; } = new();
    public (bool, string) SendEvent(string eventName, Dictionary<string, string> eventParameters)
    {
        Events.Enqueue((eventName, eventParameters));
        return (true, "");
    }
}

/// <summary>Hands out the real toast builder, keeping each one it created, and keeps the tag of each toast shown.</summary>
public sealed class RecordingNotificationManager : INotificationManager
{
    public ConcurrentQueue<INotification> Created { get; } = new();
    public ConcurrentQueue<string> Tags { get; } = new();
    public INotification Create()
    {
        var notification = new Notification();
        Created.Enqueue(notification);
        return notification;
    }
    public void Show(string content, string appId, string tag, bool suppressPopup = false, string group = null) => Tags.Enqueue(tag);
    public int GetCount(string appId) => Tags.Count;
    public void Remove(string appId = null, string group = null, string tag = null) { }
    public void RegisterActivator(string commandLine, string CLSID, string appId, string shortcutPath, bool additionalDataOnly) { }
    public void UnregisterActivator(string CLSID) { }
}

/// <summary>Chrome, Edge and Firefox, none installed or running; protected are those in <see cref="Protected"/>.</summary>
public sealed class ExtensionReaderDouble : IExtensionStateReader
{
    public HashSet<BrowserID> Protected { get; } = new();
    public ICollection<BrowserID> SupportedBrowsers => new List<BrowserID> { BrowserID.chrome, BrowserID.edge, BrowserID.firefox };
    public bool ExtensionRunningStateOf(BrowserID id) => Protected.Contains(id);
    public bool BrowserProtectedStateOf(BrowserID id) => Protected.Contains(id);
    public IBrowser BrowserInfoOf(BrowserID id) => null;
    public bool BrowserInstalledStateOf(BrowserID id) => false;
    public bool BrowserRunningStateOf(BrowserID id) => false;
    public BrowserID BrowserUUIDToId(string browserUUID) => BrowserID.unsupported;
    public bool AppProtectedState => Protected.Count > 0;
}

/// <summary>The Authenticode check giving the signature set on it.</summary>
public sealed class FixedVerifyTrust : IVerifyTrust
{
    public SignatureType Signature;
    public FixedVerifyTrust(SignatureType signature = SignatureType.eUnsigned) => Signature = signature;
    public SignatureType VerifyFile(string path) => Signature;
}

public sealed class RecordingLauncher : ILauncher
{
    public readonly ConcurrentQueue<(string, string)> Launched = new();
    public bool Launch(string path, string commandLineArgs) { Launched.Enqueue((path, commandLineArgs)); return true; }
}

/// <summary>The process layer of the Windows host: each start is kept, none runs.</summary>
public sealed class ProcessDouble : IProcessAbstractions
{
    public ConcurrentQueue<ProcessStartInfo> Started { get; } = new();
    public string ExePath { get; set; }
    public int CurrentProcessId => Environment.ProcessId;
    public string ExeFolder => Path.GetDirectoryName(ExePath);
    public IProcess Start(ProcessStartInfo startInfo) { Started.Enqueue(startInfo); return null; }
    public void StartUnElevated(string process, string args = "", string currentDirectory = "") => throw new NotSupportedException();
    public IProcess GetProcessById(int processId) => throw new NotSupportedException();
    public IProcess[] GetProcessByName(string processName) => Array.Empty<IProcess>();
}

public static class Wait
{
    /// <summary>Polls until the condition holds (at most <paramref name="tries"/> times), then asserts it.</summary>
    public static async Task Until(Func<bool> condition, int tries = 200, int intervalMs = 50)
    {
        for (var i = 0; i < tries && !condition(); i++)
            await Task.Delay(intervalMs);
        Assert.True(condition());
    }
}
