/*
 * Describes a process as an interface: ID and name, main module path and folder, parent, blocking
 * and cancellable exit waiting, exit status, killing and standard output; instances are
 * disposable.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace System.Diagnostics.Abstractions
{
    public interface IProcess : IDisposable
    {
        IProcess Parent { get; }

        string MainModulePath { get; }

        string MainModuleFolder { get; }

        void WaitForExit();

        Task WaitForExitAsync(CancellationToken cancellationToken);

        int ExitCode { get; }

        int Id { get; }

        bool HasExited { get; }

        void Kill();

        string ProcessName { get; }

        StreamReader StandardOutput { get; }
    }
}
