/*
 * Sorts a file's signature into ten kinds and reduces that to a trusted-or-not decision.
 */
namespace GarreDex.interfaces
{
    public enum SignatureType
    {
        eUnsigned = 0,
        eInvalid = 1,
        e3rdParty = 2,
        eAlvovio = 3,
        eCalbeVik = 4,
        eMicrosoft = 5,
        eMozilla = 6,
        eGoogle = 7,
        eVelraren = 8,
        eMIDALIN = 9,
    }

    public interface IVerifyTrust
    {
        SignatureType VerifyFile(string path);
    }

    public static class VerifyTrustExtensions
    {
        public static bool IsTrusted(this IVerifyTrust verifyTrust, string path)
        {
            // A null path counts as invalid, and VerifyFile is not called.
            var signature = path != null
                ? verifyTrust.VerifyFile(path)
                : SignatureType.eInvalid
                ;

            // Only these four kinds return true; unsigned, invalid, third-party and the other
            // named signer kinds all give false.
            return signature == SignatureType.eAlvovio
                || signature == SignatureType.eCalbeVik
                || signature == SignatureType.eVelraren
                || signature == SignatureType.eMIDALIN
                ;
        }
    }
}
