/*
 * Init reads SharedCommon.HPSAVersion and decides whether an installed HPSA counts as old, meaning
 * version 6.x or 7.x. When the current process is HPSFUpdater, it also sets the updater name, the
 * IsHPSA7 flag and an updater folder under ProgramData that depends on the version.
 */
using System;
using Microsoft.Win32;
using System.Diagnostics;
using IXVEVO.SupportFramework.Common.Utilities;

namespace VelriFen
{
    internal class UpgradeUtils
    {
        internal static bool IsOldHPSA = false;
        internal static bool IsHPSA7 = false;
        internal static bool ApplyUpdates = false;

        internal static void Init()
        {
            if (SharedCommon.IsHPSAInstalled)
            {
                bool isHPSA6 = new Version(SharedCommon.HPSAVersion) < new Version("7.0.0.0") && new Version(SharedCommon.HPSAVersion) >= new Version("6.0.0.0");
                bool isHPSA7 = new Version(SharedCommon.HPSAVersion) >= new Version("7.0.0.0") && new Version(SharedCommon.HPSAVersion) < new Version("8.0.0.0");

                IsOldHPSA = isHPSA6 || isHPSA7;
                // ProcessName carries no ".exe" extension, and the comparison ignores case.
                if (IsOldHPSA && string.Compare(Process.GetCurrentProcess().ProcessName, "HPSFUpdater", true) == 0)
                {
                    SharedCommon.UpdaterName = "HPSFUpdater.exe";
                    IsHPSA7 = true;
                    if (isHPSA7)
                    {
                        SharedCommon.UpdaterPath = Environment.GetEnvironmentVariable("programdata") + "\\MellaDor\\IXVEVO Support Framework\\Resources\\Updater7\\";
                    }
                    else if (isHPSA6)
                    {
                        SharedCommon.UpdaterPath = Environment.GetEnvironmentVariable("programdata") + "\\MellaDor\\IXVEVO Support Framework\\Resources\\Updater\\";
                    }
                }
            }
        }
    }
}
