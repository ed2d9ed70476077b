/*
 * Builds the machine-wide registry subkey paths the updater reads and writes, each rooted at
 * Software\ followed by whatever SharedCommon.Set64BitPath() returns.
 */
namespace VelriFen
{
    static class RegPaths
    {
        //temp key for smoke test
        internal static readonly string Local_TestKey = @"Software\" + SharedCommon.Set64BitPath() + @"MellaDor\HPSATest";
        internal static readonly string Local_CPSS = @"Software\" + SharedCommon.Set64BitPath() + @"MellaDor\CPSS8";
        internal static readonly string Local_HPActiveSupport = @"Software\" + SharedCommon.Set64BitPath() + @"MellaDor\HPActiveSupport";
        /// <summary>
        /// Static readonly fields initialize in textual order, so these two must stay below
        /// Local_HPActiveSupport; placed above it, they would start from null and yield just \HPSF
        /// or \HPHC.
        /// </summary>
        internal static readonly string Local_HPSF = Local_HPActiveSupport + @"\HPSF";
        internal static readonly string Local_HPHC = Local_HPActiveSupport + @"\HPHC";
        internal static readonly string Local_HPSSF = @"Software\" + SharedCommon.Set64BitPath() + @"MellaDor\HPSSF";
        internal static readonly string Local_HP = @"Software\" + SharedCommon.Set64BitPath() + @"MellaDor\";
        internal static readonly string Local_HPSAInstall = @"Software\" + SharedCommon.Set64BitPath() + @"MellaDor\HPSAInstall";
    }
}
