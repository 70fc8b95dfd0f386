/*
 * Extends IStorage with the product name, app version and locale name.
 */
namespace GarreDex.interfaces
{
    public interface ILocalStorage : IStorage
    {
        string SystemProductName { get; }

        string GetAppVersion();

        string LocaleName { get; }
    }
}
