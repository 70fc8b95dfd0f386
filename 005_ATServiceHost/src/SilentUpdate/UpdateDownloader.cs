using System.IO.Abstractions;
using System.Net.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace ATServiceHost.SilentUpdate
{
    /// <summary>
    /// Downloads the manifest and the installer with HttpClient, trying again up to
    /// ProductUpdate:MaxAttemptsManifestDownload / MaxAttemptsProductDownload times. The result
    /// carries the last attempt: its number, its HTTP status, and the HResult of the exception
    /// that ended it, if any.
    /// </summary>
    internal class UpdateDownloader : IUpdateDownloader
    {
        private readonly HttpClient _httpClient;
        private readonly ILogger<UpdateDownloader> _logger;
        private readonly int _maxAttemptsManifestDownload;
        private readonly int _maxAttemptsProductDownload;

        public UpdateDownloader(HttpClient httpClient, IConfiguration configuration, ILogger<UpdateDownloader> logger)
        {
            _httpClient = httpClient;
            _logger = logger;
            _maxAttemptsManifestDownload = int.Parse(configuration["ProductUpdate:MaxAttemptsManifestDownload"]);
            _maxAttemptsProductDownload = int.Parse(configuration["ProductUpdate:MaxAttemptsProductDownload"]);
        }

        public async Task<DownloadStringResult> DownloadManifestAsync(string manifestUri, CancellationToken ct)
        {
            var result = new DownloadStringResult();
            while (result.Attempt < _maxAttemptsManifestDownload)
            {
                result = new DownloadStringResult(result.Attempt + 1);
                try
                {
                    using var response = await _httpClient.GetAsync(manifestUri, ct).ConfigureAwait(false);
                    result.HttpStatus = response.StatusCode;
                    if (response.IsSuccessStatusCode)
                    {
                        result.Content = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                        return result;
                    }
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    result.HResult = ex.HResult;
                }
                _logger?.LogWarning($"DownloadManifestAsync: attempt {result.Attempt} for {manifestUri} failed: {result.HttpStatus} {result.HResult}");
            }
            return result;
        }

        public async Task<DownloadFileResult> DownloadProductUpdateAsync(string urlInstaller, string installerPath, IFileSystem fileSystem, CancellationToken ct)
        {
            var result = new DownloadFileResult();
            while (result.Attempt < _maxAttemptsProductDownload)
            {
                result = new DownloadFileResult(result.Attempt + 1);
                try
                {
                    using var response = await _httpClient.GetAsync(urlInstaller, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                    result.HttpStatus = response.StatusCode;
                    if (response.IsSuccessStatusCode)
                    {
                        using (var file = fileSystem.File.Create(installerPath))
                        {
                            await response.Content.CopyToAsync(file, ct).ConfigureAwait(false);
                        }
                        return result;
                    }
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    result.HResult = ex.HResult;
                }
                _logger?.LogWarning($"DownloadProductUpdateAsync: attempt {result.Attempt} for {urlInstaller} failed: {result.HttpStatus} {result.HResult}");
            }
            return result;
        }
    }
}
