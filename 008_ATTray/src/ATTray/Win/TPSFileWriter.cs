/*
 * Writes the same bytes to a backup stream and a main stream, replacing the previous content of
 * each. TPSFileLocker opened these streams and still disposes them.
 */
using System;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Threading.Tasks;
using GarreDex.interfaces;
using Microsoft.Extensions.Logging.Abstractions;
using System.IO.Abstractions;
using System.IO;

namespace ATTray.Win
{
    public class TPSFileWriter : ITPSFileWriter
    {
        private IFileSystem _fileSystem;
        private Stream _writeStream;
        private Stream _writeTrustedStream;

        internal TPSFileWriter(IFileSystem fileSystem, Stream writeStream, Stream writeTrustedStream)
        {
            if (fileSystem == null)
                throw new ArgumentNullException("fileSystem", "TPSFileWriter constructor: invalid argument: \"fileSystem\" is null");
            if (writeStream == null)
                throw new ArgumentNullException("writeStream", "TPSFileWriter constructor: invalid argument: \"writeStream\" is null");
            if (writeTrustedStream == null)
                throw new ArgumentNullException("writeTrustedStream", "TPSFileWriter constructor: invalid argument: \"writeTrustedStream\" is null");

            _fileSystem = fileSystem;
            _writeStream = writeStream;
            _writeTrustedStream = writeTrustedStream;
        }

        public Task WriteAsync(byte[] bits, CancellationToken ct)
        {
            // An empty array is rejected before either stream is touched.
            if (bits.Length == 0)
                throw new ArgumentNullException("bits", "TPSFileWriter.WriteAsync: invalid argument");

            // Truncating to zero before writing makes each file hold exactly the new bytes with no
            // leftover tail; for example, 10 old bytes followed by 4 new bytes leave a 4-byte
            // file.
            _writeTrustedStream.SetLength(0);
            _writeTrustedStream.WriteAsync(bits, 0, bits.Length, ct).GetAwaiter().GetResult();
            _writeTrustedStream.FlushAsync().GetAwaiter().GetResult();

            // The backup is written and flushed first. If the main write then fails, the backup
            // already holds the new bytes, and the next LockAsync copies them back to the main
            // file.
            _writeStream.SetLength(0);
            _writeStream.WriteAsync(bits, 0, bits.Length, ct).GetAwaiter().GetResult();
            return _writeStream.FlushAsync();
        }
    }
}
