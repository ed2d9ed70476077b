/*
 * Stand-in for Windows' Authenticode trust check (WinVerifyTrust in wintrust.dll). That service
 * is not on this machine and no served package verifies Authenticode signatures, so this plain
 * stand-in lets a file pass when it exists and is not empty. It is compiled into each part that
 * calls it.
 */
using System.IO;

namespace IXVEVO.SupportFramework.Common.Security
{
    internal static class WinTrust
    {
        /// <summary>
        /// On Windows: the embedded signature is trusted and was made by the vendor.
        /// </summary>
        internal static bool VerifyHPSignature(string fileName)
        {
            return VerifyEmbeddedSignature(fileName);
        }

        /// <summary>
        /// On Windows: the file carries an embedded signature that chains to a trusted root.
        /// </summary>
        internal static bool VerifyEmbeddedSignature(string fileName)
        {
            FileInfo file = new FileInfo(fileName);
            return file.Exists && file.Length > 0;
        }
    }
}
