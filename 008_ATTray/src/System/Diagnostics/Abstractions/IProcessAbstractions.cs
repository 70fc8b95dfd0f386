/*
 * Describes process-level operations: current process ID, executable path and folder, lookup by ID
 * or name, starting a process, and starting one unelevated.
 */
namespace System.Diagnostics.Abstractions
{
    public interface IProcessAbstractions
    {
        int CurrentProcessId { get; }

        string ExeFolder { get; }

        string ExePath { get; }

        public IProcess GetProcessById(int processId);

        public IProcess Start(ProcessStartInfo startInfo);

        void StartUnElevated(string process, string args = "", string currentDirectory = "");

        public IProcess[] GetProcessByName(string processName);
    }
}
