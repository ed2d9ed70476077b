using System;
using Microsoft.Win32;

namespace VelriFen.Utilities
{
    internal static class NetVersion
    {
        /// <summary>
        /// .NET Framework 4.5 and later record their release number under the v4 Full key;
        /// 378389 is 4.5.
        /// </summary>
        internal static bool Is45orHigherInstalled()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            {
                return key != null && Convert.ToInt32(key.GetValue("Release", 0)) >= 378389;
            }
        }
    }
}
