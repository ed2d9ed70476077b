/*
 * Runs one ACLM detection scan asynchronously and reports its progress and outcome through the
 * base controller's result methods. Run starts the scan unless one is already in progress for the
 * same key and Force is off. It then wires the progress and completion handlers to a new detector,
 * resets the results and calls DetectAsync. Progress updates stay below 100. The completion
 * handler stores 100 together with raw XML, the deserialized issues or an error.
 */
using System;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using IXVEVO.SSF.Common;
using System.IO;
using System.Net;

namespace IXVEVO.SSF.Controllers.Aclm
{
    public class AclmController : Controller<AclmParams>
    {
        AclmControl.AclmControl _aclmControl;

        public AclmController(string prodParams, ICache<ScanResult> cache, HttpListenerRequest request)
            : base(prodParams, cache, request)
        {
        	MaxTimeBetweenResults = new TimeSpan(0, 3, 0);
        }


        public override void Run()
        {
            bool inProgress = IsScanInProgress();
            // Returning here leaves the running scan's results untouched, while Force starts a
            // second detector that writes to the same key.
            if (inProgress && !Param.Force)
            {
                return;
            }

            if (inProgress && DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage(String.Format("Forcing new ACLM scan that is already running for key: {0}\n You should only do this if you are sure that the scan has stopped scanning.", Key));
            }

            // A new detector is created for each run, and both handlers are attached before
            // DetectAsync is called.
            _aclmControl = new AclmControl.AclmControl();
            _aclmControl.OnDetectAsyncProgress += new AclmControl.AclmControl.DetectAsyncProgressEventHandler(AclmDetectionProgress);
            _aclmControl.OnDetectAsyncComplete += new AclmControl.AclmControl.DetectAsyncCompletedEventHandler(AclmDetectionComplete);

            ResetResults(DateTime.UtcNow, "Starting Scan...");
            _aclmControl.DetectAsync(Param.ProductOid, Param.Lc, Param.Cc, "Pro");
        }
		
        public void AclmDetectionProgress(int percent)
        {
            // Only the completion handler reports 100, so a detector value of 99 or 100 is stored
            // as 98.
            if (percent > 98)
            {
                percent = 98;
            }
            
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage(String.Format("Aclm Progress: {0}%", percent));
            }
            
            SetResults(percent, DateTime.UtcNow, "Scan in progress...");
        }

        private void AclmDetectionComplete(String xml)
        {
            try
            {
                if (string.IsNullOrEmpty(xml))
                {
                    SetResults(100, DateTime.UtcNow, new Exception(ErrorCodes.AclmXmlExmpty));
                    return;
                }

                XDocument doc;
                try
                {
                    doc = XDocument.Parse(xml);
                }
                catch (Exception ex)
                {
                    SetResults(100, DateTime.UtcNow, new Exception(ErrorCodes.AclmParseError, ex));
                    return;
                }

                // When the Xml flag is set, or the root element is anything other than
                // ISSUERESULT, the unparsed XML string itself becomes the result.
                if (Param.Xml || doc.Root == null || doc.Root.Name.LocalName != "ISSUERESULT")
                {
                    SetResults(100, DateTime.UtcNow, xml);
                    return;
                }

                var ser = new XmlSerializer(typeof(ISSUERESULT));
                var reader = new StringReader(xml);
                var issues = (ISSUERESULT)ser.Deserialize(reader);

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Aclm Detection Finished: " + issues.Detected  + " issues detected.");
                }

                // A missing ISSUE array becomes an empty array, so a finished scan with nothing
                // detected yields an empty result rather than null.
                SetResults(100, DateTime.UtcNow, issues.ISSUE ?? new ISSUERESULTISSUE[0]);
                
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage(String.Format("Error in ACLM complete handler. {0}", ex.Message));
                }
                    // Any failure inside the handler, including deserialization, ends the scan at
                    // 100 with a generic error code.
                    SetResults(100, DateTime.UtcNow, new Exception(ErrorCodes.AclmUnknownError));
            }
        }


        protected override string GetKey()
        {
            return Param.GetKey();
        }

    }

}
