using System;
using Microsoft.Win32;

namespace Flow.Core
{
    /// <summary>
    /// Reads and writes single values under a registry key; a failure is logged and returns false.
    /// </summary>
    public static class RegistryUtils
    {
        /// <summary>
        /// True when the shared key exists, that is when the audio service has set it up.
        /// </summary>
        public static bool IsAvailable()
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
                using (var key = baseKey.OpenSubKey(GlobalDefinitions.AppSyncKey))
                {
                    if (key == null)
                    {
                        FlowLog.Log("Flow.Core.RegistryUtils.IsAvailable", Severity.ERR, "Key not found: " + GlobalDefinitions.AppSyncKey);
                    }
                    return key != null;
                }
            }
            catch (Exception ex)
            {
                FlowLog.Log("Flow.Core.RegistryUtils.IsAvailable", Severity.ERR, ex);
                return false;
            }
        }

        // The value, or null when the key or the value is missing.
        internal static object GetValue(RegistryHive hive, string key, string name)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (var subKey = baseKey.OpenSubKey(key))
            {
                return subKey == null ? null : subKey.GetValue(name);
            }
        }

        private static bool SetValue(RegistryHive hive, string key, string name, object value, RegistryValueKind kind)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                using (var subKey = baseKey.CreateSubKey(key))
                {
                    subKey.SetValue(name, value, kind);
                    return true;
                }
            }
            catch (Exception ex)
            {
                FlowLog.Log("Flow.Core.RegistryUtils.SetValue", Severity.ERR, name, ex);
                return false;
            }
        }

        // Leaves value as it was when the value is missing.
        private static bool GetValue<T>(RegistryHive hive, string key, string name, ref T value, Func<object, T> convert)
        {
            try
            {
                var found = GetValue(hive, key, name);
                if (found == null)
                {
                    return false;
                }
                value = convert(found);
                return true;
            }
            catch (Exception ex)
            {
                FlowLog.Log("Flow.Core.RegistryUtils.GetValue", Severity.ERR, name, ex);
                return false;
            }
        }

        /// <summary>
        /// Leaves value as it was when the value is missing.
        /// </summary>
        public static bool ReadInt32(RegistryHive hive, string key, string name, ref int value)
        {
            return GetValue(hive, key, name, ref value, Convert.ToInt32);
        }

        public static bool WriteInt32(RegistryHive hive, string key, string name, int value)
        {
            return SetValue(hive, key, name, value, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Leaves value as it was when the value is missing.
        /// </summary>
        public static bool ReadString(RegistryHive hive, string key, string name, ref string value)
        {
            return GetValue(hive, key, name, ref value, found => found.ToString());
        }

        public static bool WriteString(RegistryHive hive, string key, string name, string value)
        {
            return SetValue(hive, key, name, value, RegistryValueKind.String);
        }
    }
}
