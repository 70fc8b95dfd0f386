/*
 * Checks a file's signature and SHA-256 hash before running it. ValidateFileAsync asks the trust
 * verifier for a signature type and maps it through HandleSignatureType. Only when that yields
 * SUCCESS does it hash the file and compare the hex text with the expected value.
 * ValidateAndLaunchAsync holds a read handle on the file while it runs that validation. On SUCCESS
 * it hands the path and arguments to the launcher; any other result is returned without launching.
 */
using System;
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Abstractions;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using GarreDex.interfaces;

namespace ATTray.Win
{
    public class SecureLauncher : ISecureLauncher
    {
        private static IFileSystem _fileSys;
        private IVerifyTrust _verifyTrust;
        private ILauncher _launcher;
        private ILogger<SecureLauncher> _logger;

        public SecureLauncher(IFileSystem fileSys, IVerifyTrust verifyTrust, ILauncher launcher,
            ILogger<SecureLauncher> logger)
        {
            _fileSys = fileSys;
            _verifyTrust = verifyTrust;
            _launcher = launcher;
            _logger = logger;
        }

        /// <summary>
        /// Unsigned and invalid files get their own codes and the four listed types pass. Any value
        /// not listed here falls to the default and becomes SIGNATURE_NOT_LANVELIO.
        /// </summary>
        private ValidationResult HandleSignatureType(SignatureType signatureType)
        {
            switch (signatureType)
            {
                case SignatureType.eUnsigned: return ValidationResult.NO_SIGNATURE;
                case SignatureType.eInvalid: return ValidationResult.INVALID_SIGNATURE;
                case SignatureType.eAlvovio: case SignatureType.eCalbeVik: case SignatureType.eVelraren:
                case SignatureType.eMIDALIN: return ValidationResult.SUCCESS;
                default: return ValidationResult.SIGNATURE_NOT_LANVELIO;
            }
        }

        private string GetHashText(string path, CancellationToken cancellationToken)
        {
            // BitConverter gives uppercase byte pairs joined by dashes, and removing the dashes
            // yields 64 hex characters; for example, bytes 0A FF become "0A-FF" and then "0AFF".
            // The caller compares ignoring case, so a lowercase expected hash also matches.
            using (var sha = SHA256.Create())
            using (var fs = _fileSys.File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHashAsync(fs, cancellationToken).GetAwaiter().GetResult())
                    .Replace("-", string.Empty);
        }

        public Task<ValidationResult> ValidateFileAsync(string path, string sha256sum,
            CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                var sRes = _verifyTrust.VerifyFile(path);
                var res = HandleSignatureType(sRes);

                // The hash is only computed after the signature passes, so a bad signature is
                // reported even when the hash would match.
                if (res != ValidationResult.SUCCESS)
                    return res;

                var hashText = GetHashText(path, cancellationToken);
                if (!string.Equals(hashText, sha256sum, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogWarning($"sha256sum mismatch: {hashText} != {sha256sum}");
                    return ValidationResult.INVALID_HASH;
                }

                return ValidationResult.SUCCESS;
            });
        }

        public Task<ValidationResult> ValidateAndLaunchAsync(string filePath, string commandLineArgs, string sha256,
            CancellationToken cancellationToken)
        {
            var result = Task.Run(() =>
            {
                // FileShare.Read lets the hash step reopen the file for reading. It refuses any
                // other opener that wants write or delete access while this handle lives, which
                // keeps the file from changing between the check and the launch.
                using (var f = _fileSys.File.Open(filePath, FileMode.Open, FileAccess.Read,
                           FileShare.Read)) // exception if already started
                {
                    var eRes = ValidateFileAsync(filePath, sha256, cancellationToken).GetAwaiter()
                        .GetResult();
                    if (eRes != ValidationResult.SUCCESS)
                        return eRes;

                    try
                    {
                        // Launch failures are logged and rethrown, so the returned task faults
                        // rather than yielding a ValidationResult.
                        _launcher.Launch(filePath, commandLineArgs); // exception if can not launch
                    }
                    catch (FileNotFoundException fnfe)
                    {
                        _logger.LogError("(ValidateAndLaunchAsync) Process.Start failed -> File Not Found: " +
                                         filePath + " | " + fnfe.Message);
                        throw;
                    }
                    catch (Exception e)
                    {
                        _logger.LogError("(ValidateAndLaunchAsync) Process.Start failed -> Exception: " + e.Message);
                        throw;
                    }

                    return eRes;
                }
            });

            return result;
        }
    }
}
