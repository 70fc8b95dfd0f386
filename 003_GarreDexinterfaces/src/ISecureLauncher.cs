/*
 * Declares asynchronous, cancellable validation of a file against a SHA-256 value, alone or
 * followed by a launch, both reporting a ValidationResult.
 */
using System.Threading;
using System.Threading.Tasks;

namespace GarreDex.interfaces
{
    /// <summary>
    /// SUCCESS is 0; the values 1 to 4 name the signature or hash check that failed.
    /// </summary>
    public enum ValidationResult
    {
        SUCCESS = 0,
        NO_SIGNATURE,
        INVALID_SIGNATURE,
        SIGNATURE_NOT_LANVELIO,
        INVALID_HASH,
    };

    public interface ISecureLauncher
    {
        Task<ValidationResult> ValidateFileAsync(
            string path,
            string sha256sum,
            CancellationToken cancellationToken);

        Task<ValidationResult> ValidateAndLaunchAsync(
            string filePath,
            string commandLineArgs,
            string sha256,
            CancellationToken cancellationToken);
    }
}
