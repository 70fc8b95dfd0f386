using System.Diagnostics.CodeAnalysis;

namespace ATServiceHost.SilentUpdate
{
    /// <summary>
    /// Thrown when downloading the AT Product Update manifest fails.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal class ManifestDownloadFailedException : ProductUpdateException
    {
        /// <summary>
        /// Gets the AT HTTP status code returned by downloaded the manifest.
        /// </summary>
        public int? HttpStatus { get; private set; }

        /// <summary>
        /// Gets the number of attempts that were performed to download the manifest.
        /// </summary>
        public int? Attempts { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ManifestDownloadFailedException"/> class.
        /// </summary>
        /// <param name="httpStatus">The AT HTTP status code returned by downloaded the manifest.</param>
        /// <param name="attempts">The number of attempts that were performed to download the manifest.</param>
        /// <param name="nativeError">Native error that may contain unsafe stack traces.</param>
        public ManifestDownloadFailedException(int? httpStatus, int? attempts, string nativeError) : base(nativeError, "Manifest download failed")
        {
            // Null means no status is known, for example when the failure happened before any
            // response. The attempts-only overload always passes null here, so callers must not
            // read null as zero or as success.
            HttpStatus = httpStatus;
            // Null when the caller did not count tries. A value such as 3 means three download
            // attempts were made before this was thrown. Neither number is put into Message, so
            // these properties are the only place they are kept.
            Attempts = attempts;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ManifestDownloadFailedException"/> class.
        /// </summary>
        /// <param name="message">Pretty message indicating the error.</param>
        private ManifestDownloadFailedException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ManifestDownloadFailedException"/> class.
        /// </summary>
        /// <param name="attempts">The number of attempts that were performed to download the manifest.</param>
        /// <param name="nativeError">Native error that may contain unsafe stack traces.</param>
        /// <param name="message">Pretty message indicating the error.</param>
        public ManifestDownloadFailedException(int? attempts, string nativeError, string message) : this(null, attempts, nativeError)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ManifestDownloadFailedException"/> class.
        /// </summary>
        /// <param name="nativeError">Native error that may contain unsafe stack traces.</param>
        /// <param name="message">Pretty message indicating the error.</param>
        private ManifestDownloadFailedException(string nativeError, string message) : base(nativeError, message)
        {
        }
    }
}
