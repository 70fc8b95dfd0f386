/*
 * Passes events between processes through the file system: each event is encoded into a file name
 * under the application data folder. Post creates that file with DeleteOnClose and closes it at
 * once. The watcher reacts to the deletion, decodes the name back into an ATEvent and calls the
 * callback registered for its channel. Callbacks are kept one per channel in a locked dictionary.
 * The string overloads wrap event names in a channel and pass the event on as its Base64Url
 * string.
 */
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using Microsoft.Extensions.Logging;
using GarreDex.interfaces;
using GarreDex.Properties;
using Sentry;

namespace GarreDex.Helpers
{
    public class ATNotifications : IATNotifications
    {
        private readonly IFileSystem _fileSystem;
        private readonly ILogger<ATNotifications> _logger;
        private readonly string _baseDir;
        private readonly IFileSystemWatcher _watcher;
        private const string EVENT_EXT = "atevt";
        /// <summary>
        /// Only one callback is kept per channel; Register refuses a second one until Unregister
        /// removes the first. Lookups depend on ATEventChannel equality.
        /// </summary>
        private readonly IDictionary<ATEventChannel, Action<ATEvent>> _callbacks = new Dictionary<ATEventChannel, Action<ATEvent>>();

        public ATNotifications(
            IFileSystem fileSystem,
            ICommonClient commonClient,
            ILogger<ATNotifications> logger)
            
        {
            _fileSystem = fileSystem;
            // The \\?\ prefix is the Windows extended-length path form, which lifts the usual path
            // length limit for the long encoded file names.
            _baseDir = $@"\\?\{commonClient.ApplicationDataFolder}";
            _logger = logger;

            _watcher = _fileSystem.FileSystemWatcher.CreateNew(_baseDir);
            _watcher.NotifyFilter = NotifyFilters.FileName;
            _watcher.Filter = $"*.{EVENT_EXT}";
            // Only deletions are handled, and each Post produces one when its DeleteOnClose file
            // is closed.
            _watcher.Deleted += (sender, e) =>
            {
                HandlerEvents(e.FullPath);
            };
            _watcher.EnableRaisingEvents = true;
        }

        #region IDisposable Support
        public void Dispose()
        {
            _watcher.Dispose();
            GC.SuppressFinalize(this);
        }
        #endregion

        #region IATNotifications Support

        public bool Register(ATEventChannel channel, Action<ATEvent> callback)
        {
            lock (_callbacks)
            {
                if (_callbacks.ContainsKey(channel))
                {
                    _logger.LogWarning("Found an existing event listener for {channel}!", JsonConvert.SerializeObject(channel));
                    return false;
                }

                _callbacks.Add(channel, callback);

                return true;
            }
        }

        public bool Unregister(ATEventChannel channel)
        {
            lock (_callbacks)
            {
                if (!_callbacks.ContainsKey(channel))
                {
                    _logger.LogWarning("Cannot find the event listener for {channel}!", JsonConvert.SerializeObject(channel));
                    return false;
                }

                _callbacks.Remove(channel);
                _logger.LogInformation("Unregistered the event listener for {channel}.", JsonConvert.SerializeObject(channel));

                return true;
            }
        }

        /// <summary>
        /// Files whose names fail to decode are logged and ignored.
        /// </summary>
        protected void HandlerEvents(string fullPath)
        {
            var encodedEvent = Path.GetFileNameWithoutExtension(fullPath);
            ATEvent atEvent;
            Action<ATEvent> callback;
            try
            {
                atEvent = ATEvent.FromBase64UrlString(encodedEvent);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unable to decode event: {encodedEvent}!", encodedEvent);
                return;
            }

            // The callback is looked up under the lock but invoked after it is released. A
            // callback can therefore call Register or Unregister without deadlocking.
            lock (_callbacks)
            {
                if (!_callbacks.TryGetValue(atEvent.Channel, out callback))
                {
                    return;
                }
            }

            // A non-global event is delivered only when its User matches the current Windows user
            // name, so processes of other users sharing the folder ignore it.
            if (atEvent.Channel.Global || atEvent.User == Environment.UserName)
            {
                callback.Invoke(atEvent);
            }
        }
        public void Post(ATEvent atEvent)
        {
            // The whole event goes into the file name, for example a Base64Url string S posted as
            // S.atevt.
            var fullPath = Path.Combine(_baseDir, $"{atEvent.ToBase64UrlString()}.{EVENT_EXT}");
            try
            {
                // Disposing the stream at the end of this scope deletes the file, which is the
                // signal the watchers receive.
                using var _ = _fileSystem.File.Create(fullPath, 1024, FileOptions.DeleteOnClose);
                _logger.LogInformation("Posted event: {eventPath}.", fullPath);
            }
            catch (SystemException ex)
            {
                // Failures are logged and also sent to Sentry, and Post itself does not rethrow.
                _logger.LogError(ex, "Unexpected exception in ATNotification.Post(\"{eventPath}\")!", fullPath);
                SentrySdk.CaptureException(ex);
            }
        }

        public bool Register(string eventName, Action<string> callback, bool global = false)
        {
            // The string callback receives the event re-encoded as a Base64Url string rather than
            // the event name.
            return Register(new ATEventChannel { Name = eventName, Global = global }, atEvent => callback(atEvent.ToBase64UrlString()));
        }

        public bool Unregister(string eventName, bool global = false)
        {
            return Unregister(new ATEventChannel { Name = eventName, Global = global });
        }

        public void Post(string eventName, bool global = false)
        {
            Post(new ATEvent { Channel = new ATEventChannel { Name = eventName, Global = global } });
        }
        #endregion
    }
}
