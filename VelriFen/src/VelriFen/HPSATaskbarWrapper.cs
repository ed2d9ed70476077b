/*
 * Maps an update status to the name of a messenger method and calls it by reflection through
 * DynamicInvoke, with the progress value as its only argument. Any exception from that call is
 * swallowed and only written to the debug log.
 */
using System;

using IXVEVO.SupportFramework.Common.Utilities;

namespace VelriFen
{
    internal static class HPSATaskbarWrapper
    {
        public enum Status { Scan, DownloadAndInstall, RebootPending, NewHPSAPending };
        public static void SetTaskbar(Status status, int inprogress)
        {
            string methodWithParam = String.Empty;
            // Scan and DownloadAndInstall set this flag, so those two statuses return before any
            // call is made, and only NewHPSAPending and RebootPending reach the messenger. A value
            // outside the four cases leaves the method name empty and still reaches the call.
            bool stop = false;
            switch (status)
            {
                case Status.Scan:
                    methodWithParam = "SetAnalysisMessage";
                    stop = true;
                    break;
                case Status.DownloadAndInstall:
                    methodWithParam = "SetInstallMessage";
                    stop = true;
                    break;
                case Status.NewHPSAPending:
                    methodWithParam = "SetUpdateMessage";
                    break;
                case Status.RebootPending:
                    methodWithParam = "SetRestartMessage";
                    break;
            }
            if (stop)
                return;

            try
            {
                DynamicInvoke.Invoke("IXVEVO.SupportFramework.Communicator", "IXVEVO.SupportFramework.Communicator.MessengerCommunicator", methodWithParam, new object[] { inprogress }, null, true, false);
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in DynamicInvoke: " + ex.Message, DebugLog.IndentType.None);
            }
        }
    }
}
