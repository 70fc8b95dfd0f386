/*
 * Watches the heartbeat base folder and reports entity files appearing or vanishing as (category,
 * name) pairs. It also counts the live entities in a category. The watcher and the callbacks are
 * set separately, with StartWatcher and AddEntityWatcher. Events raised before callbacks are added
 * are dropped, because the handlers invoke them through null-conditional calls. A live entity is
 * shown by a file its owner still holds open.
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
    /// Holds the pair of handlers that the watcher's Created and Deleted events forward to.
    /// </summary>
    public class Callbacks
    {
        public Action<string, string> OnCreated;
        public Action<string, string> OnDeleted;
    }
    public class ATHeartbeatMonitor : ATHeartbeatBase, IATHeartbeatMonitor
    {
        private IFileSystemWatcher _entityWatcher;
        /// <summary>
        /// This can be set only once through AddEntityWatcher, and stopping the watcher does not
        /// clear it.
        /// </summary>
        private Callbacks _entityWatcherCallback;

        public ATHeartbeatMonitor(
            IFileSystem fileSystem,
            ICommonClient commonClient,
            IConfiguration configuration,
            ILogger<ATHeartbeatMonitor> logger) : base(fileSystem, commonClient, configuration, logger)
        {
        }

        #region IDisposable Support
        public void Dispose()
        {
            _entityWatcher?.Dispose();
            GC.SuppressFinalize(this);
        }
        #endregion

        #region IATHeartbeatMonitor Support
        public bool StartWatcher()
        {
            if (_entityWatcher is not null)
            {
                _logger.LogWarning("Cannot start the watcher twice!");
                return false;
            }

            // The watcher is limited to file-name changes, covers all files, and includes
            // subdirectories, because entity files sit in per-category subfolders.
            _entityWatcher = _fileSystem.FileSystemWatcher.CreateNew(_baseFolder);
            _entityWatcher.NotifyFilter = NotifyFilters.FileName;
            _entityWatcher.Filter = "*.*";
            _entityWatcher.IncludeSubdirectories = true;
            // The path is split back into category and name by the shared base-class mapping.
            _entityWatcher.Created += (sender, e) =>
            {
                var (category, name) = PathToCategoryAndName(e.FullPath);
                _entityWatcherCallback?.OnCreated?.Invoke(category, name);
            };
            _entityWatcher.Deleted += (sender, e) =>
            {
                var (category, name) = PathToCategoryAndName(e.FullPath);
                _entityWatcherCallback?.OnDeleted?.Invoke(category, name);
            };
            _entityWatcher.EnableRaisingEvents = true;

            return true;
        }
        public bool StopWatcher()
        {
            if (_entityWatcher is null)
            {
                return false;
            }

            // After the watcher is cleared, StartWatcher can create a new one.
            _entityWatcher?.Dispose();
            _entityWatcher = null;

            return true;
        }
        public bool AddEntityWatcher(Action<string, string> onAdded, Action<string, string> onDeleted)
        {
            if (_entityWatcherCallback is not null)
            {
                _logger.LogWarning("Cannot override the existing entity watcher!");
                return false;
            }

            _entityWatcherCallback = new Callbacks
            {
                OnCreated = onAdded,
                OnDeleted = onDeleted
            };
            _logger.LogInformation("Entity watcher added.");

            return true;
        }
        /// <summary>
        /// Counts by deletion: any file in the category folder that can be deleted is removed as
        /// stale. Files still held open throw IOException and stay behind. The returned count is
        /// therefore the files that survived, for example 3 files with 2 still open gives 2.
        /// </summary>
        public int CountOf(string category)
        {
            try
            {
                var folder = _fileSystem.DirectoryInfo.FromDirectoryName(Path.Combine(_baseFolder, category));
                foreach (var item in folder.EnumerateFiles())
                {
                    try
                    {
                        item.Delete();
                    }
                    catch (IOException)
                    {
                        // Alive ATHeartbeatEntity still holds its file lock
                    }
                }

                return folder.GetFiles().Length;
            }
            catch(DirectoryNotFoundException)
            {
                // A category whose folder has never been created counts as zero entities.
                return 0;
            }
        }
        #endregion
    }
}
