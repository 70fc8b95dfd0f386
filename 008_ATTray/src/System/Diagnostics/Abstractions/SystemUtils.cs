/*
 * Puts process-related calls behind interfaces. ProcessAbstractions answers questions about the
 * current process and finds or starts processes. It wraps each System.Diagnostics.Process it gets
 * in a ProcessWrapper, which forwards its members to that process.
 */
namespace System.Diagnostics.Abstractions;

using ATTray.Win;

using Microsoft.Extensions.Logging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
public class ProcessAbstractions : IProcessAbstractions
{
    private readonly ILogger<ProcessAbstractions> _logger;
    public ProcessAbstractions(ILogger<ProcessAbstractions> logger)
    {
        _logger = logger;
    }
    /// <summary>
    /// Virtual, so a subclass can report a different id.
    /// </summary>
    public virtual int CurrentProcessId => Environment.ProcessId;
    public string ExeFolder => AppContext.BaseDirectory;
    public IProcess GetProcessById(int processId)
    {
        return new ProcessWrapper(Process.GetProcessById(processId));
    }

    public IProcess[] GetProcessByName(string processName)
    {
        // Each returned wrapper owns its Process, so the caller disposes every element; an empty
        // array means no process with that name was found.
        Process[] p = Process.GetProcessesByName(processName);
        IProcess[] processes = new IProcess[p.Length];
        for (int i = 0; i < p.Length; i++)
        {
            processes[i] = new ProcessWrapper(p[i]);
        }
        return processes;
    }

    public IProcess Start(ProcessStartInfo startInfo)
    {
        return new ProcessWrapper(Process.Start(startInfo));
    }

    public void StartUnElevated(string process, string args, string currentDirectory)
    {
        // Delegates to SystemUtility with this instance's logger; nothing is returned, so the
        // started process is not tracked here.
        SystemUtility.ExecuteProcessUnElevated(process, args, currentDirectory, _logger);
    }
    public string ExePath => Environment.ProcessPath!;

}
public class ProcessWrapper : IProcess
{
    private readonly Process _process;

    public ProcessWrapper(Process process)
    {
        _process = process;
    }

    /// <summary>
    /// Each read builds a new wrapper, which the caller then owns.
    /// </summary>
    public IProcess Parent => new ProcessWrapper(_process.Parent());
    public string MainModulePath => _process.MainModulePath();
    public string MainModuleFolder => _process.MainModuleFolder();
    public int ExitCode => _process.ExitCode;
    public int Id => _process.Id;
    public bool HasExited => _process.HasExited;
    public string ProcessName => _process.ProcessName;
    public StreamReader StandardOutput => _process.StandardOutput;

    public void Dispose()
    {
        _process?.Dispose();
        GC.SuppressFinalize(this);
    }

    public void Kill() => _process.Kill();
    public void WaitForExit() => _process.WaitForExit();
    public async Task WaitForExitAsync(CancellationToken cancellationToken) => await _process.WaitForExitAsync(cancellationToken);
}
