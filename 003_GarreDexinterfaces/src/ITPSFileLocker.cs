/*
 * Declares asynchronous file locking. Locking a folder and file name yields a disposable handle
 * that exposes a writer for that file and an explicit Unlock. A separate reader returns a file's
 * bytes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GarreDex.interfaces
{
    public interface ITPSLockedFile
        : IDisposable
    {
        ITPSFileWriter Writer { get; }

        string Folder { get; }

        string FileName { get; }

        void Unlock();
    }

    public interface ITPSFileLocker
    {
        Task<ITPSLockedFile> LockAsync(
            string folder,
            string fileName,
            CancellationToken ct);
    }

    public interface ITPSFileReader
    {
        Task<byte[]> ReadAsync(
            string folder,
            string fileName,
            CancellationToken ct);
    }

    public interface ITPSFileWriter
    {
        Task WriteAsync(
            byte[] bits,
            CancellationToken ct);
    }
}
