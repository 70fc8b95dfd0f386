/*
 * Produces a BIOS-based fingerprint, or a fallback fingerprint string.
 */
namespace ATTray.Utils
{
    public interface IFingerprintGenerator
    {
        bool GetBIOSFingerprintWindows(out string finger_print);

        string GetFallbackFingerprintWindows();
    }
}
