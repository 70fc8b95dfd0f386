/*
 * Marks a live entity on disk: each entity is a file at base/category/name under the user data
 * folder. The file stays only while this object holds it open, and a watcher or counter elsewhere
 * reads that as the entity being alive. The base class works out the shared folder and maps
 * between paths and (category, name) pairs. This lets a producer and an observer agree on the
 * layout.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

using System;
using System.IO;
using System.IO.Abstractions;

using GarreDex.interfaces;

namespace GarreDex.Helpers
{
    /// <summary>
    /// Shared by the entity and the monitor so that both resolve the same base folder and path
    /// layout.
    /// </summary>
    public abstract class ATHeartbeatBase
    {
        protected readonly IFileSystem _fileSystem;
        protected readonly ILogger _logger;
        protected readonly string _baseFolder;

        protected ATHeartbeatBase(IFileSystem fileSystem, ICommonClient commonClient, IConfiguration configuration, ILogger logger)
        {
            _fileSystem = fileSystem;
            _logger = logger;
            // Heartbeat:Folder is combined under the common client's user data folder, and the
            // folder is created at construction so later watchers and enumerations have a
            // directory to work on.
            _baseFolder = Path.Combine(commonClient.UserDataFolder, configuration["Heartbeat:Folder"]);
            fileSystem.Directory.CreateDirectory(_baseFolder);
        }

        protected string CategoryAndNameToPath(string category, string name)
        {
            return Path.Combine(_baseFolder, category, name);
        }
        /// <summary>
        /// This is the inverse of CategoryAndNameToPath: for base\svc\A it returns ("svc", "A"),
        /// taking the file name and its parent folder's name.
        /// </summary>
        protected static (string, string) PathToCategoryAndName(string path)
        {
            var name = Path.GetFileName(path);
            var category = Path.GetFileName(Path.GetDirectoryName(path));
            return (category, name);
        }
    }
    public class ATHeartbeatEntity : ATHeartbeatBase, IATHeartbeatEntity
    {
        /// <summary>
        /// This stream stays open for the object's lifetime, and its open handle is what keeps the
        /// heartbeat file present.
        /// </summary>
        private Stream _fileStream;

        public ATHeartbeatEntity(
            IFileSystem fileSystem,
            ICommonClient commonClient,
            IConfiguration configuration,
            ILogger<ATHeartbeatEntity> logger) : base(fileSystem, commonClient, configuration, logger)
        {
        }

        #region IDisposable Support
        public void Dispose()
        {
            _fileStream?.Dispose();
            GC.SuppressFinalize(this);
        }
        #endregion

        #region IATHeartbeatEntity Support
        public bool AddEntity(string category, string name)
        {
            var path = CategoryAndNameToPath(category, name);
            // One instance registers at most one entity, and a second call returns false without
            // touching the file system.
            if (_fileStream is not null)
            {
                _logger.LogWarning($"Cannot re-register entity: category={category}, name={name}!");
                return false;
            }

            // The category subfolder may not exist yet, so it is created before the file.
            _fileSystem.FileInfo.FromFileName(path).Directory!.Create();
            // DeleteOnClose removes the file when the stream is closed, so disposing this object
            // makes the entity disappear for the monitor.
            _fileStream = _fileSystem.File.Create(path, 1024, FileOptions.DeleteOnClose);
            _logger.LogInformation($"Registered entity: category={category}, name={name}.");

            return true;
        }
        #endregion
    }
}
