/*
 * Reads and writes string values under HKEY_LOCAL_MACHINE\SOFTWARE, with a fallback to the 32-bit
 * registry view. A path is split on backslashes and prefix segments such as SOFTWARE, HKLM and
 * Wow6432Node are dropped; the last segment becomes the value name and the rest form the subkey.
 * When the ordinary RegistryKey API gives nothing, or when a 64-bit process writes, the key chain
 * is reopened segment by segment with RegOpenKeyEx and the KEY_WOW64_32KEY flag. The raw handles
 * are then wrapped back into RegistryKey objects through reflection on framework internals.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace IXVEVO.ActiveCheckLocalMode.ServiceFacade
{
    /// <summary>
    /// Provide many functions to interact with registry.
    /// </summary>
    public static class RegistryHelper
    {
        static RegistryKey root = Registry.LocalMachine;
        /// <summary>
        /// This is both the segment name stripped from input paths and the first key opened under
        /// HKEY_LOCAL_MACHINE on every read and write.
        /// </summary>
        static String software = @"SOFTWARE";

        /// <summary>
        /// WOW 64 options
        /// </summary>
        enum RegWow64Options
        {
            None = 0x0000,
            KEY_WOW64_64KEY = 0x0100,
            /// <summary>
            /// These flags are ORed into the access mask passed to RegOpenKeyEx; the code here
            /// always passes the 32-bit flag, which selects the 32-bit view from any process.
            /// </summary>
            KEY_WOW64_32KEY = 0x0200
        }

        /// <summary>
        /// Registry rights
        /// </summary>
        enum RegistryRights
        {
            /// <summary>
            /// These are the access masks passed to RegOpenKeyEx for read-only and writable opens,
            /// with the WOW64 option ORed in alongside.
            /// </summary>
            ReadKey = 131097,
            WriteKey = 131078
        }

        /// <summary>
        /// Registry open function
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "RegOpenKeyEx", CharSet = CharSet.Unicode, SetLastError = false)]
        public static extern Int32 RegOpenKeyEx(IntPtr hKey, String subKey, UInt32 ulOptions, Int32 samDesired, out IntPtr phkResult);

        /// <summary>
        /// Read value from registry by subkey and key name.
        /// </summary>
        /// <param name="subKey">subkey</param>
        /// <param name="keyName">value name</param>
        /// <returns>the value to read</returns>
        public static String ReadReg(String subKey, String keyName)
        {
            // Joins with a backslash so that the full-path overload can split the text again:
            // Velvito-Calmelix\CPSS8 and PATH give the subkey Velvito-Calmelix\CPSS8 and the value
            // name PATH.
            return ReadReg(subKey + "\\" + keyName);
        }

        /// <summary>
        /// Read value from registry by full key path.
        /// </summary>
        /// <param name="key">The full key path.</param>
        /// <returns>Key value</returns>
        public static String ReadReg(String key)
        {
            String strValue = string.Empty;
            if (!string.IsNullOrEmpty(key))
            {
                // Process the string
                String[] subKeys = Regex.Split(key, @"\\");
                StringBuilder subKeyBuilder = new StringBuilder();
                // The last segment is the value name, so only the other segments build the subkey:
                // HKLM\SOFTWARE\A\B\Name keeps A and B, joined as A\B, and Name becomes the value
                // name.
                for (int i = 0; i < subKeys.Length - 1; i++)
                {
                    if (!string.IsNullOrEmpty(subKeys[i])
                        && string.Compare(software, subKeys[i], true) != 0
                        && string.Compare("HKEY_LOCAL_MACHINE", subKeys[i], true) != 0
                        && string.Compare("HKLM", subKeys[i], true) != 0
                        && string.Compare("Wow6432Node", subKeys[i], true) != 0)
                    {
                        subKeyBuilder.Append(subKeys[i]);
                        // A backslash follows each kept segment except the one just before the
                        // value name.
                        if (i < subKeys.Length - 2)
                        {
                            subKeyBuilder.Append(@"\");
                        }
                    }
                }
                String subKeyName = subKeyBuilder.ToString();
                String keyName = subKeys[subKeys.Length - 1];
                RegistryKey targetRoot = Registry.LocalMachine;

                // Use the standard function to read the registry
                try
                {
                    // A missing key anywhere along the chain causes a null dereference that is
                    // caught, and a non-string value fails the cast the same way; either leaves
                    // strValue empty.
                    using (RegistryKey softwareKey = targetRoot.OpenSubKey(software))
                    using (RegistryKey valueKey = softwareKey.OpenSubKey(subKeyName))
                    {
                        strValue = (String)valueKey.GetValue(keyName);
                    }
                }
                catch { }

                // An empty or null result, whether the value is missing or really empty, triggers
                // a second attempt in the 32-bit view.
                if (string.IsNullOrEmpty(strValue))
                {
                    // Try the wow64 options
                    try
                    {
                        RegistryKey childKey = null;
                        RegistryKey parentKey = OpenSubKey(targetRoot, software, false, RegWow64Options.KEY_WOW64_32KEY);

                        String[] subKeyNames = Regex.Split(subKeyName, @"\\");
                        for (int i = 0; i < subKeyNames.Length; i++)
                        {
                            // Each segment is opened under the previous one, so the chain stops
                            // with a Win32Exception at the first missing key, and the catch leaves
                            // the value as it was.
                            childKey = OpenSubKey(parentKey, subKeyNames[i], false, RegWow64Options.KEY_WOW64_32KEY);
                            parentKey = childKey;
                        }
                        // A missing value here yields null, so callers can receive null as well as
                        // an empty string.
                        strValue = (String)childKey.GetValue(keyName);
                    }
                    catch { }
                }
            }
            return strValue;
        }

        /// <summary>
        /// Write value to registry by the subkey path and key name.
        /// </summary>
        /// <param name="subKey">the subkey path.</param>
        /// <param name="keyName">key name.</param>
        /// <param name="value">value.</param>
        /// <returns>Whether the value was written.</returns>
        public static Boolean WriteReg(String subKey, String keyName, Object value)
        {
            // Uses the same backslash join as ReadReg; the full-path overload splits it into the
            // subkey and the value name.
            return WriteReg(subKey + "\\" + keyName, value);
        }

        /// <summary>
        /// Write value to registry by the full key path.
        /// </summary>
        /// <param name="key">The full key path.</param>
        /// <param name="value">Value.</param>
        /// <returns>Whether the value was written.</returns>
        public static Boolean WriteReg(String key, Object value)
        {
            Boolean result = false;
            if (!string.IsNullOrEmpty(key))
            {
                // Process the string
                String[] subKeys = Regex.Split(key, @"\\");
                StringBuilder subKeyBuilder = new StringBuilder();
                for (int i = 0; i < subKeys.Length - 1; i++)
                {
                    if (!string.IsNullOrEmpty(subKeys[i])
                        && string.Compare(software, subKeys[i], true) != 0
                        && string.Compare("HKEY_LOCAL_MACHINE", subKeys[i], true) != 0
                        && string.Compare("HKLM", subKeys[i], true) != 0
                        && string.Compare("Wow6432Node", subKeys[i], true) != 0)
                    {
                        subKeyBuilder.Append(subKeys[i]);
                        if (i < subKeys.Length - 2)
                        {
                            subKeyBuilder.Append(@"\");
                        }
                    }
                }
                String subKeyName = subKeyBuilder.ToString();
                String keyName = subKeys[subKeys.Length - 1];
                RegistryKey targetRoot = Registry.LocalMachine;

                // Use the standard function to write the registry
                try
                {
                    // The plain API is used from a 32-bit process, where it already writes to the
                    // 32-bit view, and on Unix, which has no advapi32 and no registry views;
                    // CreateSubKey creates any missing keys. A 64-bit Windows process always takes
                    // the WOW64 branch below.
                    if (IntPtr.Size == 4 || Environment.OSVersion.Platform == PlatformID.Unix)
                    {
                        // The value name is upper-cased, so timestamp is stored as TIMESTAMP;
                        // registry value names are case-insensitive, so ReadReg still finds it.
                        using (RegistryKey softwareKey = targetRoot.OpenSubKey("SOFTWARE", true))
                        using (RegistryKey valueKey = softwareKey.CreateSubKey(subKeyName))
                        {
                            valueKey.SetValue(keyName.ToUpper(), value);
                        }
                        result = true;
                    }
                }
                catch { }

                if (!result)
                {
                    // Try the wow64 options
                    try
                    {
                        RegistryKey childKey = null;
                        // Unlike CreateSubKey, RegOpenKeyEx only opens existing keys, so on this
                        // path every segment must already exist or the write fails and false is
                        // returned.
                        RegistryKey parentKey = OpenSubKey(targetRoot, software, true, RegWow64Options.KEY_WOW64_32KEY);

                        String[] subKeyNames = Regex.Split(subKeyName, @"\\");
                        for (int i = 0; i < subKeyNames.Length; i++)
                        {
                            childKey = OpenSubKey(parentKey, subKeyNames[i], true, RegWow64Options.KEY_WOW64_32KEY);
                            parentKey = childKey;
                        }
                        childKey.SetValue(keyName.ToUpper(), value);
                        result = true;
                    }
                    catch { }
                }
            }
            return result;
        }

        /// <summary>
        /// Opens a RegistryKey key handle.Open the handle to a registry subkey for writable or read operation based on the parent key handle.
        /// </summary>
        /// <param name="parentKey">Registry key for the parent key</param>
        /// <param name="subKeyName">Registry subkey name</param>
        /// <param name="writable">Whether the subkey is writable</param>
        /// <param name="options">Win64 or Win32 key</param>
        /// <returns>RegistryKey key handle.</returns>
        private static RegistryKey OpenSubKey(RegistryKey parentKey, String subKeyName, Boolean writable, RegWow64Options options)
        {
            // The result stays null when the parent is null or its handle is zero; callers that
            // chain opens then fail on the null and land in their catch.
            RegistryKey result = null;

            // Check the key handle.
            if (parentKey != null && (GetRegistryKeyHandle(parentKey) != IntPtr.Zero))
            {

                // A writable open asks for the write mask and a read open for the read mask, each
                // combined with the view flag.
                Int32 rights = (Int32)(writable ? RegistryRights.WriteKey : RegistryRights.ReadKey);
                IntPtr subKeyHandle = IntPtr.Zero;

                // Open the key handle
                Int32 retValue = RegOpenKeyEx(GetRegistryKeyHandle(parentKey), subKeyName, 0, rights | (Int32)options, out subKeyHandle);

                // Any nonzero status from RegOpenKeyEx, such as a missing key or denied access,
                // becomes a Win32Exception with a fixed message, and the status code itself is not
                // kept.
                if (retValue != 0)
                {
                    throw new System.ComponentModel.Win32Exception("Exception encountered opening registry key.");
                }

                // Construct the RegistryKey from key handle; it owns the handle and closes it.
                result = PointerToRegistryKey(subKeyHandle, writable, true);
            }
            return result;
        }

        #region Helper Functions

        /// <summary>
        /// Gets the handle.
        /// </summary>
        /// <param name="registryKey">Registry key object, which contains a private hkey field referencing the storage object for the key data.</param>
        /// <returns>Key Handle.</returns>
        private static IntPtr GetRegistryKeyHandle(RegistryKey registryKey)
        {
            // Since getting key handle is a private function, so we need to use refection.
            return ((Microsoft.Win32.SafeHandles.SafeRegistryHandle)typeof(RegistryKey).GetField("hkey",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(registryKey)).DangerousGetHandle();
        }

        /// <summary>
        /// Gets the RegistryKey from the IntPtr handle.
        /// </summary>
        /// <param name="hKey">Key Handle.</param>
        /// <param name="writable">If true, indicates the key can be writable.</param>
        /// <param name="ownsHandle">Whether the Registry key owns the passed in handle.</param>
        /// <returns>The RegistryKey wrapping the handle.</returns>
        private static RegistryKey PointerToRegistryKey(IntPtr hKey, bool writable, bool ownsHandle)
        {
            // This is creating a SafeRegistryHandle directly from the pointer and returning a new instance of RegistryKey.
            // The constructors may not be public, so reflection is used to create the objects.
            System.Reflection.BindingFlags privateConstructors = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            // Public binding is the fallback for when the SafeRegistryHandle constructor is not
            // private in the running framework.
            System.Reflection.BindingFlags publicConstructors = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public;

            // Create the SafeRegistryHandle object
            Type safeRegistryHandleType = typeof(Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid).Assembly.GetType("Microsoft.Win32.SafeHandles.SafeRegistryHandle");
            // SafeRegistryHandle is looked up by name in the assembly that holds
            // SafeHandleZeroOrMinusOneIsInvalid, and its (IntPtr, bool) constructor is tried as
            // non-public first.
            Type[] safeRHandleTypeArray = new Type[] { typeof(System.IntPtr), typeof(System.Boolean) };
            System.Reflection.ConstructorInfo safeRHandleConstructor = safeRegistryHandleType.GetConstructor(privateConstructors, null, safeRHandleTypeArray, null);
            if (safeRHandleConstructor == null)
            {
                // If neither lookup finds the constructor, the Invoke below throws a
                // NullReferenceException, which the catch-all blocks in ReadReg and WriteReg
                // absorb.
                safeRHandleConstructor = safeRegistryHandleType.GetConstructor(publicConstructors, null, safeRHandleTypeArray, null);
            }
            // ownsHandle is true at every call here, so the SafeRegistryHandle closes the native
            // handle when it is released.
            object safeHandle = safeRHandleConstructor.Invoke(new object[] { hKey, ownsHandle });

            RegistryKey result = null;
            // Create the RegistryKey through its private constructor, or through FromHandle when there is none
            Type registryKeyType = typeof(Microsoft.Win32.RegistryKey);
            Type[] registryKeyConstructorTypeArray = new Type[] { safeRegistryHandleType, typeof(Boolean) };
            // RegistryKey's non-public (SafeRegistryHandle, bool) constructor is preferred because
            // it carries the writable flag.
            System.Reflection.ConstructorInfo registryKeyConstructor = registryKeyType.GetConstructor(privateConstructors, null, registryKeyConstructorTypeArray, null);
            if (registryKeyConstructor != null)
            {
                result = (RegistryKey)registryKeyConstructor.Invoke(new object[] { safeHandle, writable });
            }
            else
            {
                // RegistryKey.FromHandle takes only the handle, so on this path the writable
                // argument is not passed on.
                System.Reflection.MethodInfo fromHandleMethod = registryKeyType.GetMethod("FromHandle", new Type[] { safeRegistryHandleType });
                result = (RegistryKey)fromHandleMethod.Invoke(null, new object[] { safeHandle });
            }
            return result;
        }

        #endregion // End of Helper Functions
    }
}
