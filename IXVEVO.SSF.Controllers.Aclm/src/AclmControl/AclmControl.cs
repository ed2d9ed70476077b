using System;
using System.IO;
using System.Linq;
using System.Threading;
using IXVEVO.ActiveCheckLocalMode.Ccl;
using IXVEVO.ActiveCheckLocalMode.DetectEngine;
using IXVEVO.ActiveCheckLocalMode.ServiceFacade;
using IXVEVO.ActiveCheckLocalMode.SharedObjects;

namespace AclmControl
{
    /// <summary>
    /// Runs an ACLM detection (DetectManager) on a worker thread for the ACLM controller: it passes
    /// on the progress, and at the end the text of the ISSUERESULT file of the last cycle that
    /// detects issues, or "" when the detection failed, was cancelled or did not run.
    /// </summary>
    public class AclmControl
    {
        public delegate void DetectAsyncProgressEventHandler(int percent);
        public delegate void DetectAsyncCompletedEventHandler(string xml);

        public event DetectAsyncProgressEventHandler OnDetectAsyncProgress;
        public event DetectAsyncCompletedEventHandler OnDetectAsyncComplete;

        /// <summary>
        /// Starts the detection and returns at once; the product, language, country and mode are
        /// only logged.
        /// </summary>
        public void DetectAsync(long productOid, string lc, string cc, string mode)
        {
            LogHelper.LogMsg(string.Format("[ Starting] DetectAsync - product {0}, {1}-{2}, mode {3}.", productOid, lc, cc, mode));
            new Thread(Detect) { IsBackground = true }.Start();
        }

        private void Detect()
        {
            string xml = string.Empty;
            DetectManager manager = new DetectManager();
            manager.DetectProgressChanged += (sender, e) =>
            {
                if (OnDetectAsyncProgress != null)
                {
                    OnDetectAsyncProgress(e.ProgressPercentage);
                }
            };
            manager.DetectCompleted += (sender, e) =>
            {
                if (e.Error == null && !e.Cancelled)
                {
                    xml = LastIssueResult();
                }
            };
            try
            {
                manager.Detect();
            }
            catch (Exception ex)
            {
                LogHelper.LogErr("[    Fatal] DetectAsync - " + ex.Message);
            }
            if (OnDetectAsyncComplete != null)
            {
                OnDetectAsyncComplete(xml);
            }
        }

        private static string LastIssueResult()
        {
            ActiveCheckDetection detection = ActiveCheckParser.ParseMasterConfiguration(PathHelper.Combine(ACLMConstants.ACLMHomeConstant, "Master.config"));
            HPDObjectRunInfo last = detection.ActiveCheckCycleCollection.Where(c => c.HPDObjectRun != null).Select(c => c.HPDObjectRun).LastOrDefault();
            return last != null && File.Exists(last.ResultIssueResultFile) ? File.ReadAllText(last.ResultIssueResultFile) : string.Empty;
        }
    }
}
