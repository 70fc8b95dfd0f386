/*
 * Incremental hash: Digest feeds data, and Close outputs the hash bytes.
 */
namespace ATTray.Utils
{
    public interface ICLTHash
    {
        bool Close(out byte[] apchHash);

        bool Digest(byte[] apcvData);
    }
}
