using System.Diagnostics.CodeAnalysis;

namespace ATServiceHost.SilentUpdate
{
    /// <summary>
    /// Thrown when the AT Product Update waiting for the system to meet launch conditions fails.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal class WaitingForLaunchConditionsFailedException : ProductUpdateException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WaitingForLaunchConditionsFailedException"/> class.
        /// </summary>
        /// <param name="nativeError">Native error that may contain unsafe stack traces.</param>
        public WaitingForLaunchConditionsFailedException(string nativeError) : base(nativeError, "Waiting for launch conditons failed")
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WaitingForLaunchConditionsFailedException"/> class.
        /// </summary>
        /// <param name="nativeError">Native error that may contain unsafe stack traces.</param>
        /// <param name="message">Pretty message indicating the error.</param>
        public WaitingForLaunchConditionsFailedException(string nativeError, string message) : base(nativeError, message)
        {
        }
    }
}
