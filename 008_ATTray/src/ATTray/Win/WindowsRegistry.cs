/*
 * Implements the settings store over the Windows registry, addressing keys by full path such as
 * HKEY_CURRENT_USER\Software\App. GetHiveAndSubKey splits such paths for the methods that open
 * keys themselves, while GetValue and SetValue hand the full path to the static Registry helpers.
 * Methods that parse the path return quietly on an unknown root, except SetVolatileValue, which
 * throws IOException.
 */
using GarreDex.interfaces;
using Microsoft.Win32;

namespace ATTray.Win
{
    public class WindowsRegistry : ISystemSettings
    {
        private const string ClassesRoot = "HKEY_CLASSES_ROOT";
		private const string CurrentConfig = "HKEY_CURRENT_CONFIG";
		private const string CurrentUser = "HKEY_CURRENT_USER";
		private const string LocalMachine = "HKEY_LOCAL_MACHINE";
		private const string Users = "HKEY_USERS";

		/// <summary>
		/// Registry.GetValue gives defaultValue for a missing value and null for a missing key, so
		/// both end in defaultValue. A stored value of another type throws InvalidCastException,
		/// such as a DWORD read as long.
		/// </summary>
		public T GetValue<T>(string keyName, string valueName, T defaultValue)
        {
            var val = Registry.GetValue(keyName, valueName, defaultValue);
            if (val != null)
                return (T)val;

            return defaultValue;
        }

        /// <summary>
        /// Splits at the first backslash: HKEY_LOCAL_MACHINE\Software\App gives LocalMachine and
        /// Software\App. An unrecognised root gives a null hive with the subkey still set. A name
        /// with no backslash makes Substring throw ArgumentOutOfRangeException.
        /// </summary>
        private static (RegistryHive?, string?) GetHiveAndSubKey(string keyName)
        {
            RegistryHive? hive;
            int iKeyNameIndex = keyName.IndexOf("\\");
            string sRootKey = keyName.Substring(0, iKeyNameIndex);
            string subKey = keyName[(iKeyNameIndex + 1)..];
            switch (sRootKey)
            {
                case ClassesRoot: hive = RegistryHive.ClassesRoot; break;
                case CurrentConfig: hive = RegistryHive.CurrentConfig; break;
                case CurrentUser: hive = RegistryHive.CurrentUser; break;
                case LocalMachine: hive = RegistryHive.LocalMachine; break;
                case Users: hive = RegistryHive.Users; break;
                default: hive = null; break;
            }
            return (hive, subKey);
        }

        /// <summary>
        /// Opens the 64-bit view explicitly, so a 32-bit process reads the native keys rather than
        /// the WOW6432Node copy. A missing subkey or value yields defaultValue, and a type mismatch
        /// throws as in GetValue.
        /// </summary>
        public T GetValue64<T>(string keyName, string valueName, T defaultValue)
        {
            (RegistryHive? hive, string? subKey) = GetHiveAndSubKey(keyName);
            if (hive == null || subKey == null) return defaultValue;

            RegistryKey? localKey = RegistryKey.OpenBaseKey((RegistryHive)hive, RegistryView.Registry64);
            if (localKey == null) return defaultValue;

            object? objResult = null;
            localKey = localKey.OpenSubKey(subKey);
            if (localKey != null)
            {
                objResult = localKey.GetValue(valueName);
                localKey.Close();
            }

            if (objResult != null)
                return (T)objResult;

            return defaultValue;
        }

        /// <summary>
        /// Registry.SetValue creates the key when it does not exist, and the value's registry type
        /// follows from its .NET type.
        /// </summary>
        public void SetValue(string keyName, string valueName, object value)
        {
            Registry.SetValue(keyName, valueName, value);
        }

        /// <summary>
        /// Volatile keys live only in memory and vanish at restart. If the key already exists as a
        /// normal key, CreateSubKey opens it and the volatile option has no effect.
        /// </summary>
        public void SetVolatileValue(string keyName, string valueName, object value)
        {
            (RegistryHive? hive, string? subKey) = GetHiveAndSubKey(keyName);
            if (hive == null || subKey == null)
            {
                throw new IOException("Failed to obtain a hive or subkey of the registry key " + keyName);
            }

            RegistryKey? registryKey = null;
            if (hive.HasValue)
            {
                switch (hive.GetValueOrDefault())
                {
                    case RegistryHive.LocalMachine:
                        registryKey = Registry.LocalMachine;
                        break;
                    case RegistryHive.CurrentUser:
                        registryKey = Registry.CurrentUser;
                        break;
                    case RegistryHive.CurrentConfig:
                        registryKey = Registry.CurrentConfig;
                        break;
                    case RegistryHive.Users:
                        registryKey = Registry.Users;
                        break;
                    case RegistryHive.ClassesRoot:
                        registryKey = Registry.ClassesRoot;
                        break;
                    case RegistryHive.PerformanceData:
                        registryKey = Registry.PerformanceData;
                        break;
                }
            }

            if (registryKey == null)
            {
                throw new IOException("Failed to obtain a hive registry key for " + keyName);
            }

            using (RegistryKey? targetRegistryKey = registryKey?.CreateSubKey(subKey, true, RegistryOptions.Volatile))
            {
                if (targetRegistryKey == null)
                {
                    throw new IOException("Failed to create volatile registry key " + keyName);
                }
                targetRegistryKey.SetValue(valueName, value);
            }
        }

        /// <summary>
        /// The parent is opened writable because the deletion goes through it. A missing parent
        /// returns silently, while DeleteSubKeyTree throws ArgumentException if the key itself is
        /// missing. For example, HKEY_CURRENT_USER\Software\Classes\x opens Software\Classes and
        /// deletes x.
        /// </summary>
        public void DeleteKeyTree(string keyPath)
        {
            (RegistryHive? hive, string? subKey) = GetHiveAndSubKey(keyPath);
            if (hive == null || subKey == null) return;

            using RegistryKey? parentDir = GetParent(keyPath, true);
            if (parentDir == null) return;
            // Deletes only the last path segment under its parent, which means the whole key named
            // by keyPath.
            parentDir?.DeleteSubKeyTree(subKey.Substring(subKey.LastIndexOf('\\') + 1));
        }
        /// <summary>
        /// Deletes the value only if its name is listed, so a missing value or key does nothing.
        /// The match is an exact, case-sensitive comparison.
        /// </summary>
        public void DeleteValue(string keyPath, string value)
        {
            (RegistryHive? hive, string? subKey) = GetHiveAndSubKey(keyPath);
            if (hive == null || subKey == null) return;

            using (RegistryKey? baseKey = RegistryKey.OpenBaseKey((RegistryHive)hive, RegistryView.Default)?.OpenSubKey(subKey, true))
            {
                string[]? subKeys = baseKey?.GetValueNames();
                if (subKeys != null)
                {
                    foreach (string name in subKeys)
                        if (name == value)
                            baseKey?.DeleteValue(value);
                }
            }
        }
        /// <summary>
        /// Removes every value of the key, including the unnamed default value, but leaves its
        /// subkeys in place.
        /// </summary>
        public void DeleteValue(string keyPath)
        {
            (RegistryHive? hive, string? subKey) = GetHiveAndSubKey(keyPath);
            if (hive == null || subKey == null) return;

            using (RegistryKey? baseKey = RegistryKey.OpenBaseKey((RegistryHive)hive, RegistryView.Default)?.OpenSubKey(subKey, true))
            {
                string[]? subKeys = baseKey?.GetValueNames();
                if (subKeys != null)
                {
                    foreach (string name in subKeys)
                        baseKey?.DeleteValue(name);
                }
            }
        }

        /// <summary>
        /// Returns the key one level above keyName: the hive's base key when the subkey has no
        /// backslash, or else the opened parent, or null if that parent is missing. For example,
        /// HKEY_CURRENT_USER\Software\App yields the opened Software key.
        /// </summary>
        private static RegistryKey? GetParent(string keyName, bool writable)
        {
            (RegistryHive? hive, string? subKey) = GetHiveAndSubKey(keyName);
            if (hive == null || subKey == null) return null;

            RegistryKey? localKey = RegistryKey.OpenBaseKey((RegistryHive)hive, RegistryView.Default);
            if (localKey == null) return null;

            int i = subKey.LastIndexOf(@"\");
            if (i == -1) return localKey;

            string sParent = subKey.Substring(0, i);

            return localKey?.OpenSubKey(sParent, writable);
        }
    }
}
