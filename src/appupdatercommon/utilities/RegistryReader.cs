/*
 * Wraps one registry key that is opened read-only. Open returns null when the key is missing, Read
 * turns a value into the requested type or returns the fallback, and Dispose closes the key, so
 * callers check for null and then dispose.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace appupdatercommon.utilities
{
    /// <summary>
    /// Reads the values and subkeys of one registry key; Dispose closes the key.
    /// </summary>
    public class RegistryReader : IDisposable
    {
        private readonly RegistryKey _key;

        private RegistryReader(RegistryKey key)
        {
            _key = key;
        }

        /// <returns>null when the key does not exist</returns>
        public static RegistryReader Open(Registry.Hive hive, string key)
        {
            RegistryKey opened = Registry.Root(hive).OpenSubKey(key, false);
            return opened == null ? null : new RegistryReader(opened);
        }

        public T Read<T>(string name, T otherwise)
        {
            object value = _key.GetValue(name);
            if (value == null)
            {
                return otherwise;
            }
            // For a nullable T, the value is converted to the underlying type; for example,
            // Read<int?> converts to int. A missing value, or a conversion failure such as "abc"
            // read as int, returns otherwise.
            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            try
            {
                return (T)Convert.ChangeType(value, type);
            }
            catch (Exception)
            {
                return otherwise;
            }
        }

        public IEnumerable<string> SubKeys
        {
            // The subkey names are read again from the registry on each get.
            get { return _key.GetSubKeyNames(); }
        }

        public void Dispose()
        {
            _key.Close();
        }
    }
}
