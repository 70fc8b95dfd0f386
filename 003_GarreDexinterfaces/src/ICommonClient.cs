/*
 * Declares one interface for host services: environment-variable expansion, data folders, the user
 * name and its hash, string hashing, OS details, GUID creation, a running-process check and the
 * current time.
 */
using System;

namespace GarreDex.interfaces
{
    public interface ICommonClient
    {
        string ExpandEnvironmentVariables(string name);

        string ApplicationDataFolder { get; }
        string UserDataFolder { get; }
        string UserAppDataFolder { get; }

        string UserName { get; }
        string UserNameHash { get; }
        string Hash(string source);

        string OsName { get; }
        string OsPlatform { get; }
        string OsVersionString { get; }
        string OsLanguage { get; }

        Guid CreateGuid();

        bool IsProcessRunning(string name, bool foreground);

        DateTime GetCurrentTime { get; }
    }
}
