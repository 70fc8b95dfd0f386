/*
 * Declares byte-array protect and unprotect calls, with a nested scope enum: current user 0, local
 * machine 1.
 */
namespace GarreDex.interfaces
{
    public interface IDataProtection
    {
        enum ProtectionScope
        {
            CurrentUser = 0,
            LocalMachine,
        }

        byte[] Protect(byte[] userData);
        byte[] Unprotect(byte[] encryptedData);
    }
}
