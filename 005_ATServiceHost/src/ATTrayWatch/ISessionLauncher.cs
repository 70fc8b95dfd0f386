using System.Diagnostics.Abstractions;

namespace ATServiceHost.ATTrayWatch;

/// <summary>
/// What the session watch needs from Windows: the active user sessions, the user of a session and
/// the processes running in it, and starting a process as that session's user.
/// </summary>
public interface ISessionLauncher {
	List<int> GetActiveSessions();

	/// <exception cref="ArgumentException">the session has no logged-on user</exception>
	string GetUserSID(int sessionId);

	/// <summary>A process of that name in the session, or null.</summary>
	IProcess FindProcess(int sessionId, string processName);

	IProcess StartInSession(int sessionId, string path, string args);
}
