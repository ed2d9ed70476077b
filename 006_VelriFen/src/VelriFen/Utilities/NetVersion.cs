using System;

namespace VelriFen.Utilities
{
    internal static class NetVersion
    {
        /// <summary>
        /// .NET Framework 4.5 updates 4.0 in place and adds System.Reflection.ReflectionContext, so
        /// the runtime this program runs on has that type exactly when 4.5 or higher is installed.
        /// </summary>
        internal static bool Is45orHigherInstalled()
        {
            return Type.GetType("System.Reflection.ReflectionContext", false) != null;
        }
    }
}
