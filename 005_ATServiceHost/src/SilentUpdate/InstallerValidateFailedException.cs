using System.Diagnostics.CodeAnalysis;

namespace ATServiceHost.SilentUpdate
{
    /// <summary>
    /// Thrown when the AT Product Update installer fails to perform a task.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal class InstallerValidateFailedException : ProductUpdateException
    {
        /// <summary>
        /// Member names are lowercase because the public constructor interpolates them straight
        /// into Message, e.g. "Installer C:\tmp\setup.exe has invalid signature." Renaming a member
        /// changes that text.
        /// </summary>
        internal enum Validation
        {
            hash,
            signature
        }

        /// <summary>
        /// Gets the product installer path for which the failure occurred. This path will not be persisted.
        /// </summary>
        public string? InstallerPath { get; }

        /// <summary>
        /// Gets the validation that caused the failure.
        /// </summary>
        public Validation FailedValidation { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="InstallerValidateFailedException"/> class.
        /// </summary>
        /// <param name="installerPath">The product installer path for which the failure occurred. This path will not be persisted.</param>
        /// <param name="failedValidation">The validation that caused the failure.</param>
        /// <param name="nativeError">Native error that may contain unsafe stack traces.</param>
        public InstallerValidateFailedException(string installerPath, Validation failedValidation, string nativeError)
            : base(nativeError, $"Installer {installerPath} has invalid {failedValidation}.")
        {
            // The path also goes into Message through the base call, so Message carries it as
            // well, even though the native error is kept apart.
            InstallerPath = installerPath;
            FailedValidation = failedValidation;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InstallerValidateFailedException"/> class.
        /// </summary>
        /// <param name="message">Pretty message indicating the error.</param>
        private InstallerValidateFailedException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InstallerValidateFailedException"/> class.
        /// </summary>
        /// <param name="nativeError">Native error that may contain unsafe stack traces.</param>
        /// <param name="message">Pretty message indicating the error.</param>
        private InstallerValidateFailedException(string nativeError, string message) : base(nativeError, message)
        {
        }
    }
}
