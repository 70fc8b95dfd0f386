using System.Security.Cryptography;

namespace ATTray.Utils
{
    /// <summary>
    /// SHA-256 over everything fed to Digest since the last Close; Close returns the hash and
    /// starts over.
    /// </summary>
    public class CLTHash : ICLTHash
    {
        private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        public bool Digest(byte[] apcvData)
        {
            if (apcvData == null)
                return false;

            _hash.AppendData(apcvData);
            return true;
        }

        public bool Close(out byte[] apchHash)
        {
            apchHash = _hash.GetHashAndReset();
            return true;
        }
    }
}
