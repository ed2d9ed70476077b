/*
 * Runs the upgrade flow for an older HPSA installation. It reports and returns early when no old
 * version is present, or when an automatic run is not opted in. Otherwise it shows the upgrade
 * window and blocks until that window closes. The result is Report.CurrentStatus as it stands
 * afterwards, which is 6 unless something changed it in the meantime.
 */
using System;
using System.Threading;
using IXVEVO.SupportFramework.Common.Utilities;
using VelriFen.View;
using VelriFen.Utilities;

namespace VelriFen
{
    internal class UpgradeToNew
    {
        public static int Execute()
        {
            Report.CurrentStatus = 6;

            if (!UpgradeUtils.IsOldHPSA)
            {
                // The early exits return whatever PostIISLog returns rather than
                // Report.CurrentStatus.
                return Report.PostIISLog(StatusCodeEnum.HPSANotInstalled,
                                            Convert.ToInt16(SharedCommon.NeededUpdates),
                                            Convert.ToInt16(SharedCommon.AppliedUpdates),
                                            SharedCommon.ErrorText,
                                            "",
                                            "");
            }
            // Manual mode skips the opt-in check, while an automatic run needs AutoInstall of at
            // least 1.
            if (SharedCommon.ManulMode == false && SharedCommon.AutoInstall < 1)
            {
                return Report.PostIISLog(StatusCodeEnum.F_NotOptedIn,
                                            Convert.ToInt16(SharedCommon.NeededUpdates),
                                            Convert.ToInt16(SharedCommon.AppliedUpdates),
                                            SharedCommon.ErrorText,
                                            "",
                                            "");
            }

            try
            {
                System.Windows.Forms.Application.EnableVisualStyles();
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
                MainWindow installApps = new MainWindow(!SharedCommon.ManulMode)
                {
                    Text = Localization.Instance.GetTranslationFromKey("UPGWelcomeTitle"),
                };
                // Another process can set this named event to trigger the window. The wait is
                // registered with executeOnlyOnce false, so every signal calls
                // wtCallbackShowWindow with the window as its state.
                EventWaitHandle showWindowEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"IXVEVO.SupportAssistant.VelriFen.ShowWindow");
                ThreadPool.UnsafeRegisterWaitForSingleObject(showWindowEvent, ExecuteCommand.wtCallbackShowWindow, installApps, Timeout.Infinite, false);
                showWindowEvent.Close();
                // Run blocks in the message loop until the window closes. Exceptions from the
                // setup or from the loop are only logged.
                System.Windows.Forms.Application.Run(installApps);
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("UpgradeToNew exeception: " + ex.Message, DebugLog.IndentType.None);
            }
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("SSFUpdater return code: " + Report.CurrentStatus
                                                , DebugLog.IndentType.None);
            return Report.CurrentStatus;
        }
    }
}
