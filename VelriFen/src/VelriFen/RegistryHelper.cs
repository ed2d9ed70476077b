/*
 * Wraps reads, writes and deletes of single registry values and subkeys under HKEY_LOCAL_MACHINE,
 * or under HKEY_CURRENT_USER when currentUser is true. Each method opens its own key and closes it
 * in a finally block. Exceptions never propagate: they become an optional debug-log line, so
 * callers see failure only through the return value or not at all.
 */
using System;

using Microsoft.Win32;
using IXVEVO.SupportFramework.Common.Utilities;

namespace VelriFen
{
    static class RegistryHelper
    {
        /// <summary>
        /// Returns the stored value as a string if the key opens. Otherwise it returns
        /// defaultValue.ToString(), or an empty string when no default is given. A value missing
        /// from an existing key gets the same fallback through GetValue's default argument.
        /// </summary>
        internal static string GetValueAsString(string regPath, string regName, bool currentUser = false, Object defaultValue = null)
        {
            RegistryKey Key = null;
            try
            {
                if (currentUser)
                {
                    Key = Registry.CurrentUser.OpenSubKey(regPath);
                }
                else
                {
                    Key = Registry.LocalMachine.OpenSubKey(regPath);
                }

                if (Key != null)
                {
                    // A number (or a numeric default) is returned as its text, a multi-string as
                    // its lines.
                    Object value = defaultValue == null ? Key.GetValue(regName, String.Empty) : Key.GetValue(regName, defaultValue);
                    return value is String[] ? String.Join(Environment.NewLine, (String[])value) : Convert.ToString(value);
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception when get Registry value: " + ex.Message, DebugLog.IndentType.None);
                }
            }
            finally
            {
                if (Key != null)
                {
                    Key.Close();
                }
            }
            // Reached when the key is missing or the read threw.
            if (defaultValue != null)
            {
                return defaultValue.ToString();
            }
            else
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Opens the key writable and stores regValue as a string value. A missing key is skipped
        /// silently, because OpenSubKey returns null and no key is created.
        /// </summary>
        internal static string SetValue(string regPath, string regName, string regValue, bool currentUser = false)
        {
            RegistryKey Key = null;
            try
            {
                if (currentUser)
                {
                    Key = Registry.CurrentUser.OpenSubKey(regPath, true);
                }
                else
                {
                    Key = Registry.LocalMachine.OpenSubKey(regPath, true);
                }

                if (Key != null)
                {
                    Key.SetValue(regName, regValue);
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception when set Registry value: " + ex.Message, DebugLog.IndentType.None);
                }
            }
            finally
            {
                if (Key != null)
                {
                    Key.Close();
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns true when the key does not exist as well as after a delete. It returns false
        /// only when opening or deleting throws, as DeleteValue(name) does when the value is
        /// absent.
        /// </summary>
        internal static bool DeleteValue(string regPath, string RegName, bool currentUser = false)
        {
            RegistryKey Key = null;
            try
            {
                if (currentUser)
                {
                    Key = Registry.CurrentUser.OpenSubKey(regPath, true);
                }
                else
                {
                    Key = Registry.LocalMachine.OpenSubKey(regPath, true);
                }

                if (Key != null)
                {
                    Key.DeleteValue(RegName);
                }
                return true;
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception when delete Registry value: " + ex.Message, DebugLog.IndentType.None);
                }
                return false;
            }
            finally
            {
                if (Key != null)
                {
                    Key.Close();
                }
            }
        }

        /// <summary>
        /// Passing false to DeleteSubKey ignores a missing subkey. A subkey that still has child
        /// subkeys makes it throw, which is only logged.
        /// </summary>
        internal static void DeleteSubkey(string RegSubkey, bool currentUser = false)
        {
            try
            {
                if (currentUser)
                {
                    Registry.CurrentUser.DeleteSubKey(RegSubkey, false);
                }
                else
                {
                    Registry.LocalMachine.DeleteSubKey(RegSubkey, false);
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception when delete Registry value: " + ex.Message, DebugLog.IndentType.None);
                }
            }
        }
    }
}
