/*
 * Declares settings storage addressed by key and value name: set persistent or volatile values,
 * read typed values with a default, and delete whole key trees or single values.
 */
namespace GarreDex.interfaces
{
    public interface ISystemSettings
    {
        void SetValue(string key, string name, object value);
        void SetVolatileValue(string key, string name, object value);
        T GetValue<T>(string keyName, string valueName, T defaultValue = default(T));
        T GetValue64<T>(string keyName, string valueName, T defaultValue = default(T));
        void DeleteKeyTree(string keyName);
        void DeleteValue(string keyName);
        void DeleteValue(string keyName, string value);
    }
}
