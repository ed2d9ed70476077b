/*
 * Runs a device detection scan without product identification and publishes the raw device list
 * through the base controller's SetResults. Run wires the three detector events to this class's
 * handlers, resets the stored results and starts detection. Progress callbacks publish the devices
 * seen so far at up to 98 percent, and the completion or error callback publishes at 100 percent.
 * Exceptions raised while reading the COM collection are kept as the inner exception of the
 * published error.
 */
using System;
using System.Net;
using Detection = DetectionInterop;
using IXVEVO.SSF.Common;

namespace IXVEVO.SSF.Controllers.ProductDetection
{
    public class ProductDetectionController : Common.Controller<ProductDetectionParams>
    {
        private Detection.DeviceDetection _deviceDetector;

        public ProductDetectionController(string prodParams, ICache<ScanResult> cache, HttpListenerRequest request)
            : base(prodParams, cache, request)
        {
            MaxTimeBetweenResults = new TimeSpan(0, 4, 0); // 4 minutes
        }

        protected override string GetKey()
        {
            return Param.GetKey();
        }

        public override void Run()
        {
            // Unless Force is set, a request whose key already has a scan in progress returns
            // without starting another detector.
            bool inProgress = IsScanInProgress();
            if (inProgress && !Param.Force)
            {
                return;
            }

            if (inProgress && DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage(String.Format("Forcing new device detection that is already running for key: {0}\n You should only do this if you are sure that the scan has stopped scanning.", Key));
            }

            _deviceDetector = DeviceDetectionUtility.InstantiateDeviceDetection(Param);
            _deviceDetector.DetectionProgress += new Detection.DeviceDetectionProgressEventHandler(DeviceDetectionProgress);
            _deviceDetector.DetectionCompleted += new Detection.DeviceDetectionCompletedEventHandler(DeviceDetectionCompleted);
            _deviceDetector.DetectionError += new Detection.DeviceDetectionErrorEventHandler(DeviceDetectionError);

            // Resetting before StartDetection means that results written by the detector's
            // callbacks land on the new "Starting Scan..." state.
            ResetResults(DateTime.UtcNow, "Starting Scan...");
            _deviceDetector.StartDetection();
        }

        private void DeviceDetectionCompleted(object results)
        {
            try
            {
                var detectedDevices = DeviceDetectionUtility.GetDevicesFromCom(results);
                SetResults(100, DateTime.UtcNow, detectedDevices);
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Error in ProductDetection complete");
                }
                SetResults(100, DateTime.UtcNow, new Exception(ErrorCodes.DeviceDetectionError, e));
            }
        }

        private void DeviceDetectionProgress(int progressPercent, object results)
        {
            // The cap keeps 100 percent for the completion and error handlers, so a progress
            // callback never reports a finished scan.
            if (progressPercent > 98) // Detection often reports 99+% at 9.5 seconds, and 100% over 11 seconds
            {
                progressPercent = 98;
            }

            try
            {
                var detectedDevices = DeviceDetectionUtility.GetDevicesFromCom(results);
                SetResults(progressPercent, DateTime.UtcNow, detectedDevices);
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Error in ProductDetection progress");
                }
                // The capped progress value is kept on the error result, so a failed read mid-scan
                // does not report 100 percent.
                SetResults(progressPercent, DateTime.UtcNow, new Exception(ErrorCodes.DeviceDetectionError, e));
            }

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage(string.Format("Device Detection Progress: {0}%", progressPercent));
            }
        }

        private void DeviceDetectionError(int errorCode)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage(string.Format("Device Detection error occured for key {1}. Error code: {0}", errorCode, Key));
            }
            // The detector's numeric code is appended to the DeviceDetectionErrorCode prefix, and
            // no inner exception is attached here.
            SetResults(100, DateTime.UtcNow, new Exception(ErrorCodes.DeviceDetectionErrorCode + errorCode));
        }

    }
}
