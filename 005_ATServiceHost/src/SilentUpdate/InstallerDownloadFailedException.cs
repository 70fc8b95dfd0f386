using System.Diagnostics.CodeAnalysis;

namespace ATServiceHost.SilentUpdate
{
    /// <summary>
    /// Thrown when downloading the AT Product Update installer fails.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal class InstallerDownloadFailedException : ProductUpdateException
    {
        /// <summary>
        /// Gets the AT HTTP status code returned by downloaded the installer.
        /// </summary>
        public int? HttpStatus { get; private set; }

        /// <summary>
        /// Gets the number of attempts that were performed to download the installer.
        /// </summary>
        public int? Attempts { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="InstallerDownloadFailedException"/> class.
        /// </summary>
        /// <param name="httpStatus">The AT HTTP status code returned by downloaded the installer.</param>
        /// <param name="attempts">The number of attempts that were performed to download the installer.</param>
        /// <param name="nativeError">Native error that may contain unsafe stack traces.</param>
        public InstallerDownloadFailedException(int? httpStatus, int? attempts, string nativeError) : base(nativeError, "Installer download failed")
        {
            // Null means no status is known, as when no response arrived. The attempts-only
            // overload always passes null here, so callers must not read null as zero or as
            // success.
            HttpStatus = httpStatus;
            // Null when the tries were not counted. A value such as 2 means two installer download
            // attempts were made before this was thrown. Neither number is put into Message, so
            // these properties are the only place they are kept.
            Attempts = attempts;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InstallerDownloadFailedException"/> class.
        /// </summary>
        /// <param name="message">Pretty message indicating the error.</param>
        private InstallerDownloadFailedException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InstallerDownloadFailedException"/> class.
        /// </summary>
        /// <param name="attempts">The number of attempts that were performed to download the installer.</param>
        /// <param name="nativeError">Native error that may contain unsafe stack traces.</param>
        /// <param name="message">Pretty message indicating the error.</param>
        public InstallerDownloadFailedException(int? attempts, string nativeError, string message) : this(null, attempts, nativeError)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InstallerDownloadFailedException"/> class.
        /// </summary>
        /// <param name="nativeError">Native error that may contain unsafe stack traces.</param>
        /// <param name="message">Pretty message indicating the error.</param>
        private InstallerDownloadFailedException(string nativeError, string message) : base(nativeError, message)
        {
        }
    }
}
