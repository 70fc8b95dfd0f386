using System;
using System.Diagnostics.CodeAnalysis;

namespace ATServiceHost.SilentUpdate
{
    /// <summary>
    /// Thrown when AT Product Update fail to perform a task.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal class ProductUpdateException : Exception
    {
        /// <summary>
        /// Gets the native error that caused the failure. May contain sensitive details.
        /// </summary>
        public string? NativeError { get; protected set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProductUpdateException"/> class.
        /// </summary>
        private ProductUpdateException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProductUpdateException"/> class.
        /// </summary>
        /// <param name="message">Pretty message indicating the error.</param>
        public ProductUpdateException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProductUpdateException"/> class.
        /// </summary>
        /// <param name="nativeError">Native error that may contain unsafe stack traces.</param>
        /// <param name="message">Pretty message indicating the error.</param>
        public ProductUpdateException(string nativeError, string message) : base(message)
        {
            // Only this overload fills NativeError, and the message-only constructors leave it
            // null. The raw text is stored here and never in Message, so Message stays the
            // readable text that can be shown. NativeError needs care before it is logged or sent
            // anywhere.
            NativeError = nativeError;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProductUpdateException"/> class.
        /// </summary>
        /// <param name="message">Pretty message indicating the error.</param>
        /// <param name="innerException">The <see cref="Exception" /> that is the cause of the current exception.</param>
        private ProductUpdateException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
