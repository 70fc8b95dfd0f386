/*
 * Reads a whole file into a byte array on a worker thread. It opens the file with ReadWrite
 * sharing so it can be read while TPSFileLocker holds it open for writing.
 */
using System;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Threading.Tasks;
using GarreDex;
using GarreDex.interfaces;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using System.IO.Abstractions;
using System.IO;

namespace ATTray.Win
{
    public class TPSFileReader : ITPSFileReader
    {
        IFileSystem _fileSystem;

        public TPSFileReader(IFileSystem fileSystem)
        {
            if (fileSystem == null)
                throw new ArgumentNullException("fileSystem", "TPSFileReader constructor: invalid argument: \"fileSystem\" is null");

            _fileSystem = fileSystem;
        }

        public Task<byte[]> ReadAsync(string folder, string fileName, CancellationToken ct)
        {
            return Task.Run(() =>
            {
                // Checks run inside the worker, so bad arguments fault the returned task rather
                // than throwing at the call.
                if (String.IsNullOrEmpty(folder))
                    throw new ArgumentNullException("folder", "TPSFileReader.ReadAsync: \"folder\" is null or empty");
                if (String.IsNullOrEmpty(fileName))
                    throw new ArgumentNullException("fileName", "TPSFileReader.ReadAsync: \"fileName\" is null or empty");

                var path = _fileSystem.Path.Combine(folder, fileName);
                using var readStream = _fileSystem.File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                byte[] bits = new byte[readStream.Length];

                // A single read call must return the full length or the method throws. An empty
                // file gives a zero-length array, since 0 bytes read equals a length of 0.
                if (readStream.ReadAsync(bits, 0, (int)readStream.Length, ct).GetAwaiter().GetResult() != readStream.Length)
                    throw new InvalidOperationException("Failed to reed all bytes from " + path);

                return bits;
            });
        }
    }
}
