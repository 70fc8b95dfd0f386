using System;

namespace GarreDex.interfaces
{
    // This interface doesn't specify value types
    // for returns and parameters as they are vary
    // on platforms and should be determined per OS.
    public interface IStorage : IDisposable
    {
        /// <summary>
        /// Returns false when the write fails.
        /// </summary>
        bool setValue(string name, int value);

        bool setValue(string name, long value);

        bool setValue(string name, string value);

        bool setValue(string name, object value);

        bool setValue<T>(string name, T value);

        /// <summary>
        /// On a missing or failed read value receives defv and the result is false.
        /// </summary>
        bool getValue(string name, ref int value, int defv);

        /// <summary>
        /// Takes an int default into a long; it sits alongside the long-default overload.
        /// </summary>
        bool getValue(string name, ref long value, int defv);

        bool getValue(string name, ref long value, long defv);

        bool getValue(string name, ref string value, string defv);

        bool getValue(string name, ref object value, object defv);

        T getValue<T>(string name);

        (bool, T) tryGetValue<T>(string name);

        T tryGetValue<T>(string name, T defv);

        bool deleteValue(string name);

        /// <summary>
        /// Removes the whole store, not just one value.
        /// </summary>
        bool deleteStorage();
    }
}
