/*
 * Wraps RegistryKey so callers can chain opening and creating subkeys. Base keys open in the
 * 64-bit view on a 64-bit system, so a 32-bit setup uses the same keys as native programs rather
 * than redirected ones.
 */
using Microsoft.Win32;
using System;


namespace Setup.Utilites
{
    class WRegistry
    {
        public RegistryKey Registry { get; private set; }

        private WRegistry(RegistryHive hive)
        {
            Registry = RegistryKey.OpenBaseKey(hive,
                Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
        }

        private WRegistry(RegistryKey registryKey)
        {
            Registry = registryKey;
        }

        public static WRegistry Open(RegistryHive hive)
        {
            return new WRegistry(hive);
        }

        /// <summary>
        /// Opens the key writable and returns null when it is missing, which is why callers use ?.
        /// </summary>
        public WRegistry OpenKey(string key)
        {
            RegistryKey regKey = Registry.OpenSubKey(key, true);
            if (regKey == null)
            {
                return null;
            }
            return new WRegistry(regKey);
        }

        /// <summary>
        /// CreateSubKey also creates any missing intermediate keys.
        /// </summary>
        public WRegistry OpenOrCreateKey(string key)
        {
            RegistryKey regKey = Registry.OpenSubKey(key, true);
            if (regKey == null)
            {
                regKey = Registry.CreateSubKey(key);
            }
            return new WRegistry(regKey);
        }

        public void SetValue(string name, object value)
        {
            Registry.SetValue(name, value);
        }

        public void SetValue(string name, object value, RegistryValueKind valueKind)
        {
            Registry.SetValue(name, value, valueKind);
        }

        public object GetValue(string name)
        {
            return Registry.GetValue(name);
        }

        public void DeleteSubKey(string name)
        {
            Registry.DeleteSubKey(name, false);
        }

        /// <summary>
        /// A missing subkey is ignored rather than throwing.
        /// </summary>
        public void DeleteSubKeyTree(string name)
        {
            Registry.DeleteSubKeyTree(name, false);
        }

        /// <summary>
        /// Checks for the value first, so removing an absent value does nothing.
        /// </summary>
        public void DeleteValue(string name)
        {
            if (Registry.GetValue(name) != null)
            {
                Registry.DeleteValue(name, false);
            }
        }
    }
}
