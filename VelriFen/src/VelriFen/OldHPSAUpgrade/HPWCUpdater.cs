/*
 * Decides whether the warranty checker executable under the resources folder needs replacing and,
 * if so, fetches a cab archive and unpacks it there. IsUpdateNeeded compares the installed file
 * version with a fixed version, and Download maps the download and extract outcomes to status
 * codes; both build paths from the root folder set in the constructor.
 */
using System;
using IXVEVO.SupportFramework.Common.Utilities;
using System.Diagnostics;
using System.IO;

namespace VelriFen.OldHPSAUpgrade
{
    class HPWCUpdater
    {
        string _rootFolder;
        internal HPWCUpdater()
        {
            _rootFolder = SharedCommon.HPSAPath + @"Resources\";
        }

        internal bool IsUpdateNeeded()
        {
            try
            {
                string hpWCpath = _rootFolder + @"HPWarrantyCheck\HPWarrantyChecker.exe";
                // A missing executable counts as needing an update.
                if (!System.IO.File.Exists(hpWCpath))
                    return true;

                // A null or malformed FileVersion makes this throw, which the catch turns into a
                // false result.
                Version verInstalled = new Version(FileVersionInfo.GetVersionInfo(hpWCpath).FileVersion);
                Version verDownload = new Version("5.13.1.1");

                if (verInstalled < verDownload)
                {
                    return true;
                }
            }
            catch (Exception exc)
            {
                SharedCommon.ErrorText = "<HPWCUpdater_IsUpdateNeeded>:" + exc.Message;
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("isResourceUpdateNeeded: exception: " + exc.Message, DebugLog.IndentType.None);
                }
            }

            return false;
        }
        internal StatusCodeEnum Download()
        {
            string downloadurl; string filepath;
            string fileName = "/HPWarrantyCheck_Partial.cab";
            downloadurl = UpdaterConfig.UpdaterBaseURL + fileName;

            filepath = _rootFolder + fileName;

            if (WebUtil.DownloadFileFromServer(downloadurl, filepath, true))
            {
                if (WebUtil.UnzipFile(filepath, _rootFolder))
                {
                    return StatusCodeEnum.Success;
                }
                else if (SharedCommon.ErrorCode == StatusCodeEnum.FileNotSigned)
                {
                    // An unzip failure is reported as FileNotSigned only when the shared error
                    // code says so; any other unzip failure becomes an extract failure.
                    return StatusCodeEnum.FileNotSigned;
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
        }
    }
}
