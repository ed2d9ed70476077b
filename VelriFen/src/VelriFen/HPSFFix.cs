/*
 * Brings HPSAObjectMetrics.exe in the Solutions folder up to a minimum version. When the version
 * check asks for it, the code marks the update as needed, downloads the cab into that folder and
 * extracts it in place. The update is marked as applied only after both steps succeed. The
 * returned status names the step that failed, or NoUpdates when nothing was done.
 */
using System;
using System.IO;
using System.Diagnostics;
using IXVEVO.SupportFramework.Common.Utilities;

namespace VelriFen
{
    internal class HPSFFix
    {
        private static string SolutionsPath = SharedCommon.HPSAPath + @"Solutions\";
        internal static StatusCodeEnum HPSAObjectMetricsPatch()
        {
            if (IsNewHPSAObjectMetrics())
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("HPSAObjectMetrics.exe is up to date", DebugLog.IndentType.None);
                return StatusCodeEnum.NoUpdates;
            }
            // The needed flag is set before the download, so a failed download or extraction still
            // shows in NeededUpdates while AppliedUpdates stays unset.
            SharedCommon.NeededUpdates |= UpdateType.HPSAObjectMetricsPatch;

            string remoteFileUri = UpdaterConfig.UpdaterBaseURL_7 + @"//HPSAObjectMetrics.cab";
            string localFullPath = SolutionsPath + @"HPSAObjectMetrics.cab";

            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Start to download HPSAObjectMetrics.cab", DebugLog.IndentType.None);
            if (WebUtil.DownloadFileFromServer(remoteFileUri, localFullPath, true))
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Download HPSAObjectMetrics.cab successfully", DebugLog.IndentType.None);
                if (WebUtil.UnzipFile(localFullPath, SolutionsPath))
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Extract HPSAObjectMetrics.cab successfully", DebugLog.IndentType.None);
                    SharedCommon.AppliedUpdates |= UpdateType.HPSAObjectMetricsPatch;
                }
                else
                {
                    return StatusCodeEnum.ExtractFailuare;
                }
            }
            else
            {
                return StatusCodeEnum.DownloadFailure;
            }

            return StatusCodeEnum.Success;
        }

        private static bool IsNewHPSAObjectMetrics()
        {
            try
            {
                string installPath = SolutionsPath + @"HPSAObjectMetrics.exe";
                if (!File.Exists(installPath))
                    return true;
                return (new Version(FileVersionInfo.GetVersionInfo(installPath).FileVersion) >= new Version("1.1.0.0"));
            }
            catch 
            {
                return true;
            }
        }
    }
}
