using System.Diagnostics.CodeAnalysis;

namespace ATServiceHost.SilentUpdate
{
    /// <summary>
    /// Thrown when AT Product Update times out after taking took long to perform a task.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal class ProductUpdateTimeoutException: ProductUpdateException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProductUpdateTimeoutException"/> class.
        /// </summary>
        /// <param name="ms">The milliseconds it took until the timeout.</param>
        public ProductUpdateTimeoutException(int ms)
            : base(message: $"Product Update timeout after {ms/60000} minutes")
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProductUpdateTimeoutException"/> class.
        /// </summary>
        /// <param name="message">Pretty message indicating the error.</param>
        private ProductUpdateTimeoutException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProductUpdateTimeoutException"/> class.
        /// </summary>
        /// <param name="nativeError">Native error that may contain unsafe stack traces.</param>
        /// <param name="message">Pretty message indicating the error.</param>
        private ProductUpdateTimeoutException(string nativeError, string message) : base(nativeError, message)
        {
        }
    }
}
