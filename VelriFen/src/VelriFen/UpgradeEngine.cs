/*
 * Copies the newest updater executable and its .config file into the temp folder and starts the
 * copy from there, choosing the argument string from the UpgradeUtils flag, manual mode, forced
 * update and silent state. ExecuteUpgrade returns true whenever the copy step succeeds, and the
 * return codes of the started processes are not checked.
 */
using IXVEVO.SupportFramework.Common.Utilities;
using System;
using System.IO;
using System.Windows.Forms;

namespace VelriFen
{
    class UpgradeEngine
    {
        /// <summary>
        /// Both targets are fixed names in the temp folder, so each upgrade overwrites the previous
        /// copy.
        /// </summary>
        private string updaterInTemp = System.IO.Path.GetTempPath() + SharedCommon.UpdaterName;
        private string updaterInTempConfig = System.IO.Path.GetTempPath() + SharedCommon.UpdaterName + ".config";

        public UpgradeEngine()
        {
        }

        #region Public method      
        public bool ExecuteUpgrade()
        {
            if (CopyToTemp())
            {
                if (UpgradeUtils.IsHPSA7)
                {
                    if (SharedCommon.ManulMode)
                    {
                        SharedCommon.RunProcess(updaterInTemp, false, "/a /i", -1, true, true); // for manul mode don't need /silent and don't need to check return code        
                    }
                    else if (SharedCommon.ForceUpdate)
                    {
                        SharedCommon.RunProcess(updaterInTemp, false, "/a /i /silent /a", -1, true, true);// call new updater,and delete old updater
                    }
                    else
                    {
                        SharedCommon.RunProcess(updaterInTemp, false, "/a /i /silent", -1, true, true);// for silent mode need /silent to ignore security popup                  
                    }
                }
                else
                {
                    // A non-silent main window is handled like manual mode.
                    if (SharedCommon.ManulMode || !View.MainWindow.IsSilent)
                    {
                        SharedCommon.RunProcess(updaterInTemp, false, "/u /m /i", -1, true, true); // for manul mode don't need /silent and don't need to check return code
                    }
                    else
                    {
                        SharedCommon.RunProcess(updaterInTemp, false, "/u /i", -1, true, true);

                    }
                }
                return true;
            }
            return false;
        }

        #endregion Public method

        #region Private method
        private bool CopyToTemp()
        {
            // A downloaded updater at Program.newUpdater takes precedence over the installed one.
            string latestUpdaterDir = File.Exists(Program.newUpdater) ? Program.newUpdater : SharedCommon.UpdaterPath + SharedCommon.UpdaterName;
            try
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Copy latest updater to temp folder to execute");
                }
                File.Copy(latestUpdaterDir, updaterInTemp, true);
                File.Copy(latestUpdaterDir + ".config", updaterInTempConfig, true);
            }
            catch (Exception ex)
            {
                SharedCommon.ErrorText = ex.Message;
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("downloadConfig: exception: " + ex.Message);
                }

                // A failed copy still counts as success if an executable is already in temp, such
                // as when the exe copied but its config did not, or a copy remains from an earlier
                // run.
                return File.Exists(updaterInTemp);
            }
            return true;
        }

        #endregion Private method
    }
}
