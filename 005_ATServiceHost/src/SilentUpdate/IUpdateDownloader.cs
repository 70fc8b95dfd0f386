/*
 * Declares a manifest download that returns a string and an installer download to a path through a
 * caller-supplied file-system abstraction.
 */
using System.IO.Abstractions;

namespace ATServiceHost.SilentUpdate
{
    interface IUpdateDownloader
    {
        Task<DownloadStringResult> DownloadManifestAsync(string manifestUri, CancellationToken ct);
        Task<DownloadFileResult> DownloadProductUpdateAsync(string urlInstaller, string installerPath, IFileSystem fileSystem, CancellationToken ct);
    }
}
