/*
 * Test doubles for the service host tests: a privacy switch whose state a test sets and whose
 * update requests it records, a process whose exit the test triggers, and a session launcher that
 * reports a set list of sessions, never finds a running tray, and records each start while handing
 * back such a process. ExitAtOnce decides whether each returned process has already exited.
 */
using System.Collections.Concurrent;
using System.Diagnostics.Abstractions;
using ATServiceHost.ATTrayWatch;
using GarreDex.interfaces;
using SelnoVel;
using SelnoVel.Helper;

namespace Tests.ServiceHost
{
    /// <summary>IWinPrivacy with a settable state that records the updates asked of it.</summary>
    public class FakeWinPrivacy : IWinPrivacy
    {
        /// <summary>
        /// Volatile so a write from the test thread is seen by reads on other threads.
        /// </summary>
        public volatile bool State;
        public readonly List<bool> Updates = new List<bool>();

        public bool GetSystemPrivacyState(ISystemSettings _systemSettings) => State;
        public bool UpdateSystemPrivacyState(ISystemHelper _systemHelper, ISystemSettings _systemSettings, bool turnOn)
        {
            // Kept in call order, so a test can assert the exact sequence of on and off requests.
            Updates.Add(turnOn);
            State = turnOn;
            return true;
        }
    }

    /// <summary>A process that exits when Exit is called (or at once when created exited).</summary>
    public class FakeProcess : IProcess
    {
        /// <summary>
        /// Continuations run asynchronously, so code awaiting the exit does not run inline inside
        /// Exit or the constructor.
        /// </summary>
        private readonly TaskCompletionSource _exit = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        public FakeProcess(bool exited) { if (exited) _exit.SetResult(); }
        /// <summary>
        /// TrySetResult makes a repeated call, or a call on a process created exited, do nothing.
        /// </summary>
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
    public class RecordingSessionLauncher : ISessionLauncher
    {
        public List<int> Sessions = new List<int>();
        /// <summary>
        /// Read at each start, so changing it affects only the starts that follow.
        /// </summary>
        public bool ExitAtOnce;
        public readonly ConcurrentQueue<(int SessionId, string Path)> Starts = new ConcurrentQueue<(int, string)>();

        public List<int> GetActiveSessions() => Sessions;
        public string GetUserSID(int sessionId) => "S-1-5-21-1000-" + sessionId;
        /// <summary>
        /// Null means no tray is ever found, so the code under test never sees one already running.
        /// </summary>
        public IProcess FindProcess(int sessionId, string processName) => null;
        public IProcess StartInSession(int sessionId, string path, string args)
        {
            Starts.Enqueue((sessionId, path));
            return new FakeProcess(ExitAtOnce);
        }
    }
}
