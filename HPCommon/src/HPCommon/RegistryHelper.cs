using System;
using Microsoft.Win32;

namespace HPCommon
{
    /// <summary>
    /// Reads and writes values under HKEY_LOCAL_MACHINE. Key paths are relative to that hive.
    /// </summary>
    public static class RegistryHelper
    {
        public static bool KeyExists(string keyPath)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                return key != null;
            }
        }

        public static void CreateSubKey(string keyPath)
        {
            Registry.LocalMachine.CreateSubKey(keyPath).Close();
        }

        /// <summary>
        /// Returns defaultValue when the key or the value is absent.
        /// </summary>
        public static string GetStringValue(string keyPath, string valueName, string defaultValue)
        {
            object value = GetValue(keyPath, valueName);
            return value == null ? defaultValue : value.ToString();
        }

        public static void SetStringValue(string keyPath, string valueName, string value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                key.SetValue(valueName, value, RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Returns defaultValue when the value is absent or is not a number.
        /// </summary>
        public static int GetIntValue(string keyPath, string valueName, int defaultValue)
        {
            int result;
            object value = GetValue(keyPath, valueName);
            if (value != null && Int32.TryParse(value.ToString(), out result))
            {
                return result;
            }
            return defaultValue;
        }

        /// <summary>
        /// A number counts as true when it is not zero; "true" and "false" are read in any case.
        /// </summary>
        public static bool GetBoolValue(string keyPath, string valueName, bool defaultValue)
        {
            bool result;
            int number;
            object value = GetValue(keyPath, valueName);
            if (value == null)
            {
                return defaultValue;
            }
            if (Boolean.TryParse(value.ToString(), out result))
            {
                return result;
            }
            return Int32.TryParse(value.ToString(), out number) ? number != 0 : defaultValue;
        }

        public static void DeleteKeyRecursive(string keyPath)
        {
            if (KeyExists(keyPath))
            {
                Registry.LocalMachine.DeleteSubKeyTree(keyPath);
            }
        }

        private static object GetValue(string keyPath, string valueName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                return key == null ? null : key.GetValue(valueName);
            }
        }
    }
}
