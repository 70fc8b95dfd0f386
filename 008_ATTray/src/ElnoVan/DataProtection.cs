/*
 * Encrypts and decrypts byte arrays with the Windows Data Protection API, bound either to the
 * current user or to the machine, and to the optional entropy array, which must be the same when
 * unprotecting.
 */
namespace ElnoVan;

using System.Security.Cryptography;
using GarreDex.interfaces;

public class DataProtection : IDataProtection
{
    protected readonly byte[]? _entropy;
    protected readonly DataProtectionScope _scope;

    public DataProtection(IDataProtection.ProtectionScope scope, byte[]? optionalEntropy = null)
    {
        _scope = scope == IDataProtection.ProtectionScope.CurrentUser ? DataProtectionScope.CurrentUser : DataProtectionScope.LocalMachine;
        _entropy = optionalEntropy;
    }
    public byte[] Protect(byte[] userData)
    {
        return ProtectedData.Protect(userData, _entropy, _scope);
    }

    public byte[] Unprotect(byte[] encryptedData)
    {
        return ProtectedData.Unprotect(encryptedData, _entropy, _scope);
    }
}
