/*
 * Each path is resolved to a hive and subkey by OpenKey. The private Read and Write methods wrap
 * one open-and-get or open-and-set in a try block, and the public typed getters and setters
 * convert on top of them. Reads open keys read-only, so a missing key gives null and then the
 * caller's default. Writes open through CreateSubKey, which creates every missing key on the path.
 * Numbers pass through Int64 with unchecked casts, so a DWORD keeps its bits whether it is seen as
 * int or uint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Jalvivik.Common
{
    /// <summary>
    /// Registry reads and writes over Microsoft.Win32.Registry. A key path is under
    /// HKEY_LOCAL_MACHINE unless it starts with a hive name (HKEY_CURRENT_USER\..., HKCU\...).
    /// Reads give the default and writes give false on any failure, which is logged.
    /// </summary>
    public class RegHelper
    {
        /// <summary>
        /// Splits off the first path segment and upper-cases it; if it is a known hive name or
        /// abbreviation, that hive is the root and the rest of the path is the subkey, and
        /// otherwise the whole path is a subkey of HKEY_LOCAL_MACHINE. For example,
        /// "hkcu\Software\A" gives CurrentUser and "Software\A", while "Software\A" stays whole
        /// under LocalMachine, and a null path becomes an empty subkey.
        /// </summary>
        private static RegistryKey OpenKey(string keyPath, bool writable, out string subKey)
        {
            RegistryKey root = Registry.LocalMachine;
            subKey = keyPath ?? string.Empty;
            int slash = subKey.IndexOf('\\');
            string first = (slash < 0 ? subKey : subKey.Substring(0, slash)).ToUpperInvariant();
            var hives = new Dictionary<string, RegistryKey>
            {
                { "HKEY_LOCAL_MACHINE", Registry.LocalMachine }, { "HKLM", Registry.LocalMachine },
                { "HKEY_CURRENT_USER", Registry.CurrentUser }, { "HKCU", Registry.CurrentUser },
                { "HKEY_USERS", Registry.Users }, { "HKU", Registry.Users },
                { "HKEY_CLASSES_ROOT", Registry.ClassesRoot }, { "HKCR", Registry.ClassesRoot }
            };
            if (hives.ContainsKey(first))
            {
                root = hives[first];
                subKey = slash < 0 ? string.Empty : subKey.Substring(slash + 1);
            }

            // Writable opens make any missing keys on the way, while read-only opens give null for
            // a missing key, which callers treat as an absent value.
            return writable ? root.CreateSubKey(subKey) : root.OpenSubKey(subKey);
        }

        private static object Read(string keyPath, string valueName)
        {
            try
            {
                using (RegistryKey key = OpenKey(keyPath, false, out _))
                {
                    return key?.GetValue(valueName);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"RegHelper - Error reading {keyPath}\\{valueName} - {ex.Message}");
                return null;
            }
        }

        private static bool Write(string keyPath, string valueName, object value, RegistryValueKind kind)
        {
            try
            {
                using (RegistryKey key = OpenKey(keyPath, true, out _))
                {
                    key.SetValue(valueName, value, kind);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"RegHelper - Error writing {keyPath}\\{valueName} - {ex.Message}");
                return false;
            }
        }

        public static string GetValue(string keyPath, string valueName, string defaultValue = null)
        {
            object value = Read(keyPath, valueName);
            // Any value kind becomes text through Convert.ToString; the default comes back only
            // when the value or its key is absent or the read failed.
            return value == null ? defaultValue : Convert.ToString(value);
        }

        public static bool SetValue(string keyPath, string valueName, string value)
        {
            // A null value is stored as an empty string value, not deleted.
            return Write(keyPath, valueName, value ?? string.Empty, RegistryValueKind.String);
        }

        public static uint GetDwordValue(string hKey, string valueName, uint defaultValue = 0)
        {
            try
            {
                object value = Read(hKey, valueName);
                // Going through Int64 accepts an int, a long or numeric text, and the unchecked
                // cast keeps the low 32 bits, so a DWORD read back as int -1 gives 4294967295.
                // Text that is not a number throws here and yields the default.
                return value == null ? defaultValue : unchecked((uint)Convert.ToInt64(value));
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>Writes value (a number, bool, enum or numeric text) as a DWORD.</summary>
        public static bool SetDwordValue(string keyPath, string valueName, object value)
        {
            try
            {
                // Enums go through Convert.ToInt32, and other values go through Int64 and an
                // unchecked cast, so 4294967295 becomes -1, which is stored as the same DWORD
                // bits, and true becomes 1. Conversion errors are logged here, because Write never
                // sees them.
                int dword = value is Enum ? Convert.ToInt32(value) : unchecked((int)Convert.ToInt64(value));
                return Write(keyPath, valueName, dword, RegistryValueKind.DWord);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"RegHelper - Error writing {keyPath}\\{valueName} - {ex.Message}");
                return false;
            }
        }

        public static int GetIntValue(string keyPath, string valueName, int defaultValue = 0)
        {
            // The default and the result are reinterpreted, not range-checked: a default of -5
            // travels as 4294967291 and comes back as -5.
            return unchecked((int)GetDwordValue(keyPath, valueName, unchecked((uint)defaultValue)));
        }

        public static long GetLongValue(string keyPath, string valueName, long defaultValue = 0)
        {
            try
            {
                object value = Read(keyPath, valueName);
                return value == null ? defaultValue : Convert.ToInt64(value);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public static bool SetLongValue(string keyPath, string valueName, long value)
        {
            return Write(keyPath, valueName, value, RegistryValueKind.QWord);
        }

        /// <summary>Deletes a value; true also when it was not there.</summary>
        public static bool DeleteRegistryValue(string keyPath, string valueName, bool logIt = false)
        {
            try
            {
                // The read-only check comes first, so deleting from a missing key returns true
                // without the writable open creating that key.
                using (RegistryKey key = OpenKey(keyPath, false, out string subKey))
                {
                    if (key == null || key.GetValue(valueName) == null)
                    {
                        return true;
                    }
                }

                using (RegistryKey key = OpenKey(keyPath, true, out _))
                {
                    // Passing false keeps a value that vanished between the two opens from
                    // throwing.
                    key.DeleteValue(valueName, false);
                }

                if (logIt)
                {
                    Logger.Instance.Trace($"RegHelper - Deleted {keyPath}\\{valueName}");
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"RegHelper - Error deleting {keyPath}\\{valueName} - {ex.Message}");
                return false;
            }
        }

        /// <summary>Every value of the key, as name to text.</summary>
        public static Dictionary<string, string> GetKeyIntValues(string keyPath)
        {
            var values = new Dictionary<string, string>();
            try
            {
                using (RegistryKey key = OpenKey(keyPath, false, out _))
                {
                    if (key != null)
                    {
                        foreach (string name in key.GetValueNames())
                        {
                            // Each value is stored as its Convert.ToString text, whatever its
                            // kind; a failure part-way keeps the entries already read.
                            values[name] = Convert.ToString(key.GetValue(name));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"RegHelper - Error reading {keyPath} - {ex.Message}");
            }

            return values;
        }

        /// <summary>Writes every entry as a DWORD value of the key.</summary>
        public static bool SetKeyIntValues<T>(IDictionary<string, T> values, string keyPath)
        {
            // The non-short-circuit & calls SetDwordValue for every entry even after one fails,
            // and the result is true only when all writes succeeded, including for an empty
            // dictionary.
            return values.Aggregate(true, (ok, pair) => SetDwordValue(keyPath, pair.Key, pair.Value) & ok);
        }

        public static string ToFullHiveName(RegistryHive hive)
        {
            switch (hive)
            {
                case RegistryHive.ClassesRoot: return "HKEY_CLASSES_ROOT";
                case RegistryHive.CurrentUser: return "HKEY_CURRENT_USER";
                case RegistryHive.LocalMachine: return "HKEY_LOCAL_MACHINE";
                case RegistryHive.Users: return "HKEY_USERS";
                case RegistryHive.CurrentConfig: return "HKEY_CURRENT_CONFIG";
                // Hives without a case here fall back to the enum member's name.
                default: return hive.ToString();
            }
        }
    }
}
