/*
 * Declares an asynchronous product update run, plus write-only setters that supply the status
 * file's folder, name and locked handle.
 */
using GarreDex.interfaces;

namespace ATServiceHost.SilentUpdate
{
    interface IProductUpdateFlow
    {
        Task<IProductUpdateResult> ProductUpdateTask(string installerFolder, bool silentUpdate, CancellationToken stoppingToken);

        string StatusUpdateFolder { set; }
        string StatusUpdateFileName { set; }
        ITPSLockedFile LockedStatusUpdateFile { set; }
    }
}
