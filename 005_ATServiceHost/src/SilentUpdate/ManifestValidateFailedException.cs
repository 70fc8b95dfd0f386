using System.Diagnostics.CodeAnalysis;

namespace ATServiceHost.SilentUpdate
{
    /// <summary>
    /// Thrown when the AT Product Update fails to validate the downloaded Manifest.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal class ManifestValidateFailedException : ProductUpdateException
    {
        /// <summary>
        /// As with the installer enum, the lowercase member name becomes part of Message through
        /// interpolation, e.g. "Manifest has invalid size" (no trailing period). Renaming a member
        /// changes that text.
        /// </summary>
        internal enum Validation
        {
            signature,
            size,
            content
        }

        /// <summary>
        /// Gets the validation that caused the failure.
        /// </summary>
        public Validation FailedValidation { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ManifestValidateFailedException"/> class.
        /// </summary>
        /// <param name="failedValidation">The validation that caused the failure.</param>
        /// <param name="nativeError">Native error that may contain unsafe stack traces.</param>
        public ManifestValidateFailedException(Validation failedValidation, string nativeError)
            : base(nativeError, $"Manifest has invalid {failedValidation}")
        {
            // No path or other detail is stored here, so this value is the only structured record
            // of which check failed.
            FailedValidation = failedValidation;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ManifestValidateFailedException"/> class.
        /// </summary>
        /// <param name="message">Pretty message indicating the error.</param>
        private ManifestValidateFailedException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ManifestValidateFailedException"/> class.
        /// </summary>
        /// <param name="nativeError">Native error that may contain unsafe stack traces.</param>
        /// <param name="message">Pretty message indicating the error.</param>
        private ManifestValidateFailedException(string nativeError, string message) : base(nativeError, message)
        {
        }
    }
}
