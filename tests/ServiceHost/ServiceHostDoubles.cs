using System.Collections.Concurrent;
using System.Diagnostics.Abstractions;
using ATServiceHost.ATTrayWatch;
using GarreDex.interfaces;
using SelnoVel;
using SelnoVel.Helper;

namespace Tests.ServiceHost
{
    /// <summary>ISystemSettings over a dictionary keyed "key\name".</summary>
    public class DictionarySettings : ISystemSettings
    {
        public readonly ConcurrentDictionary<string, object> Values = new ConcurrentDictionary<string, object>();

        public void SetValue(string key, string name, object value) => Values[key + "\\" + name] = value;
        public void SetVolatileValue(string key, string name, object value) => SetValue(key, name, value);
        public T GetValue<T>(string keyName, string valueName, T defaultValue = default) =>
            Values.TryGetValue(keyName + "\\" + valueName, out object value) ? (T)value : defaultValue;
        public T GetValue64<T>(string keyName, string valueName, T defaultValue = default) => GetValue(keyName, valueName, defaultValue);
        public void DeleteKeyTree(string keyName) { foreach (string k in Values.Keys) if (k.StartsWith(keyName + "\\")) Values.TryRemove(k, out _); }
        public void DeleteValue(string keyName) => DeleteKeyTree(keyName);
        public void DeleteValue(string keyName, string value) => Values.TryRemove(keyName + "\\" + value, out _);
    }

    /// <summary>IATNotifications keeping one callback per (name, global) channel, as ATNotifications does.</summary>
    public class RecordingNotifications : IATNotifications
    {
        private readonly Dictionary<ATEventChannel, Action<string>> _callbacks = new Dictionary<ATEventChannel, Action<string>>();

        public bool Register(string name, Action<string> callback, bool global = false) =>
            _callbacks.TryAdd(new ATEventChannel { Name = name, Global = global }, callback);
        public bool Unregister(string name, bool global = false) => _callbacks.Remove(new ATEventChannel { Name = name, Global = global });
        public void Post(string name, bool global = false)
        {
            if (_callbacks.TryGetValue(new ATEventChannel { Name = name, Global = global }, out var callback)) callback(name);
        }
        public bool Register(ATEventChannel channel, Action<ATEvent> callback) => throw new NotSupportedException();
        public bool Unregister(ATEventChannel channel) => throw new NotSupportedException();
        public void Post(ATEvent atEvent) => throw new NotSupportedException();
        public void Dispose() { }
    }

    /// <summary>IWinPrivacy with a settable state that records the updates asked of it.</summary>
    public class FakeWinPrivacy : IWinPrivacy
    {
        public volatile bool State;
        public readonly List<bool> Updates = new List<bool>();

        public bool GetSystemPrivacyState(ISystemSettings _systemSettings) => State;
        public bool UpdateSystemPrivacyState(ISystemHelper _systemHelper, ISystemSettings _systemSettings, bool turnOn)
        {
            Updates.Add(turnOn);
            State = turnOn;
            return true;
        }
    }

    /// <summary>A process that exits when Exit is called (or at once when created exited).</summary>
    public class FakeProcess : IProcess
    {
        private readonly TaskCompletionSource _exit = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        public FakeProcess(bool exited) { if (exited) _exit.SetResult(); }
        public void Exit() => _exit.TrySetResult();
        public Task WaitForExitAsync(CancellationToken cancellationToken) => _exit.Task.WaitAsync(cancellationToken);
        public bool HasExited => _exit.Task.IsCompleted;
        public IProcess Parent => null;
        public string MainModulePath => null;
        public string MainModuleFolder => null;
        public void WaitForExit() => _exit.Task.Wait();
        public int ExitCode => 0;
        public int Id => 0;
        public void Kill() => Exit();
        public string ProcessName => "ATTray";
        public StreamReader StandardOutput => null;
        public void Dispose() { }
    }

    /// <summary>ISessionLauncher that records the starts; started trays exit at once when ExitAtOnce is set.</summary>
    public class RecordingLauncher : ISessionLauncher
    {
        public List<int> Sessions = new List<int>();
        public bool ExitAtOnce;
        public readonly ConcurrentQueue<(int SessionId, string Path)> Starts = new ConcurrentQueue<(int, string)>();

        public List<int> GetActiveSessions() => Sessions;
        public string GetUserSID(int sessionId) => "S-1-5-21-1000-" + sessionId;
        public IProcess FindProcess(int sessionId, string processName) => null;
        public IProcess StartInSession(int sessionId, string path, string args)
        {
            Starts.Enqueue((sessionId, path));
            return new FakeProcess(ExitAtOnce);
        }
    }
}
