/*
 * Runs a device detection scan and looks the detected devices up with the product identification
 * service, publishing each stage through the base controller's SetResults. Run creates and wires a
 * detector, resets the stored results and starts it, and the detector's progress, completion and
 * error events land in the three handlers. When IdentifyAsDetected is set, progress callbacks post
 * newly seen identifiable devices and gather successful matches in _identifiedDevices, which later
 * callbacks check to avoid repeat lookups. Completion posts every detected device in one request
 * and publishes that reply at 100 percent.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using Detection = DetectionInterop;
using IXVEVO.SSF.Common;

namespace IXVEVO.SSF.Controllers.ProductDetection
{
    public class IdentificationController : Common.Controller<IdentifyParams>
    {
        private Detection.DeviceDetection _deviceDetector;

        /// <summary>
        /// Matches gathered by this instance's progress callbacks. ShouldBeScanned checks this list
        /// so a device that has already been matched is not posted again.
        /// </summary>
        private readonly List<IdentificationResult> _identifiedDevices = new List<IdentificationResult>();  

        /// <summary>
        /// Product Identification Service Uri
        /// </summary>
        private static readonly string ProductIdentificationServiceUri;

        static IdentificationController()
        {
            // When the setting is missing, the field stays null. The Uri constructor in
            // CallProductIdentification then throws ArgumentNullException, and each caller's catch
            // block handles it.
            ProductIdentificationServiceUri = SsfConfigurationManager.AppSettings["ProductIdentificationServiceBaseUri"];
            if (ProductIdentificationServiceUri == null)
            {
                DebugLog.LogDebugMessage("No Product Identification URL found in config file");
            }
        }

        public IdentificationController(string prodParams, ICache<ScanResult> cache, HttpListenerRequest request)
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
            // A scan already running under the same key makes this call a no-op unless Force is
            // set.
            bool inProgress = IsScanInProgress();
            if (inProgress && !Param.Force)
            {
                return;
            }

            if (inProgress && DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage(String.Format("Forcing new identification that is already running for key: {0}\n You should only do this if you are sure that the scan has stopped scanning.", Key));
            }

            _deviceDetector = DeviceDetectionUtility.InstantiateDeviceDetection(Param);
            _deviceDetector.DetectionProgress += new Detection.DeviceDetectionProgressEventHandler(DeviceDetectionProgress);
            _deviceDetector.DetectionCompleted += new Detection.DeviceDetectionCompletedEventHandler(DeviceDetectionCompleted);
            _deviceDetector.DetectionError += new Detection.DeviceDetectionErrorEventHandler(DeviceDetectionError);

            // Results are reset before StartDetection so that anything written by the detector's
            // callbacks lands on the fresh "Starting Scan..." state.
            ResetResults(DateTime.UtcNow, "Starting Scan...");
            _deviceDetector.StartDetection();
        }

        private void DeviceDetectionCompleted(object results)
        {
            List<IdentificationResult> detectIdentifyResults = new List<IdentificationResult>();
            List<DeviceResult> detectedDevices;

            // Reading the COM collection and calling the service are wrapped separately. A read
            // failure leaves no devices, so only an error is published. A service failure still
            // publishes every detected device, each with a null ProductIdentification and the
            // failure text as ErrorMessage.
            try
            {
                detectedDevices = DeviceDetectionUtility.GetDevicesFromCom(results);
            }
            catch (Exception)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Error in Identification/ProductDetection complete. Failed to get Devices from COM.");
                }
                SetResults(100, DateTime.UtcNow, new Exception(ErrorCodes.DeviceDetectionError));
                return;
            }

            try
            {
                // All detected devices are posted here, not only those passing ShouldBeScanned, so
                // the final result includes devices the progress path skipped.
                detectIdentifyResults = CallProductIdentification(detectedDevices);
            }
            catch (Exception)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Error in Identification/ProductDetection complete. PIDS call failed");
                }
                SetResults(100, DateTime.UtcNow, DeviceResultsToDetectIdentifyResults(detectedDevices, "Product Identification Service call failed or service not available."));
                return;
            }

            SetResults(100, DateTime.UtcNow, detectIdentifyResults);
        }

        private void DeviceDetectionProgress(int progressPercent, object results)
        {
            // Capping at 98 keeps 100 percent for the completion and error handlers.
            if (progressPercent > 98) // Detection often reports 99+% at 9.5 seconds, and 100% over 11 seconds
            {
                progressPercent = 98;
            }
            var devices = DeviceDetectionUtility.GetDevicesFromCom(results);

            if (Param.IdentifyAsDetected)
            {
                try
                {
                    List<DeviceResult> toBeIdentified = new List<DeviceResult>();

                    // The service is called only when the detector reports more devices than have
                    // been matched so far. For example, 3 detected with 1 matched lets the
                    // unmatched ones through ShouldBeScanned, while 2 detected with 2 matched
                    // skips the call.
                    if (devices.Count > _identifiedDevices.Count)
                    {
                        toBeIdentified.AddRange(devices.Where(ShouldBeScanned));
                    }

                    if (toBeIdentified.Any())
                    {
                        var identified = CallProductIdentification(toBeIdentified);
                        // Only results with an IdMethod other than UNIDENTIFIED and with both a
                        // product name and a product number are kept. A device the service could
                        // not identify stays out of the list and can be posted again on a later
                        // callback.
                        _identifiedDevices.AddRange(identified.Where(x => x.ProductIdentification.IdMethod != IdentificationMethod.UNIDENTIFIED &&
                                                                          !String.IsNullOrEmpty(x.ProductIdentification.ProductName) &&
                                                                          !String.IsNullOrEmpty(x.ProductIdentification.ProductNumber)));
                    }

                    SetResults(progressPercent, DateTime.UtcNow, _identifiedDevices);
                }
                catch (Exception)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Error in ProductDetection progress");
                    }
                    SetResults(progressPercent, DateTime.UtcNow, new Exception(ErrorCodes.DeviceDetectionError));
                }
            }
            else
            {
                // Without IdentifyAsDetected, no service call is made and identifiable devices are
                // published with a null ProductIdentification. Because _identifiedDevices is
                // filled only in the other branch, the duplicate check in ShouldBeScanned matches
                // nothing.
                SetResults(progressPercent, DateTime.UtcNow, DeviceResultsToDetectIdentifyResults(devices.Where(ShouldBeScanned)));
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
                DebugLog.LogDebugMessage(string.Format("Identification: Device Detection error occured for key {1}. Error code: {0}", errorCode, Key));
            }
            // The numeric detector code is appended to the DeviceDetectionErrorCode prefix, so
            // error 7 yields that prefix followed by "7".
            SetResults(100, DateTime.UtcNow, new Exception(ErrorCodes.DeviceDetectionErrorCode + errorCode));
        }

        private List<IdentificationResult> DeviceResultsToDetectIdentifyResults(IEnumerable<DeviceResult> results, String errorMessage = "")
        {
            return results.Select(deviceResult => DeviceResultToDetectIdentifyResult(deviceResult, errorMessage)).ToList();
        }

        private IdentificationResult DeviceResultToDetectIdentifyResult(DeviceResult result, String errorMessage = "")
        {
            return new IdentificationResult()
            {
                ErrorMessage = errorMessage,
                DeviceDetection = result,
                ProductIdentification = null
            };
        }

        private List<IdentificationResult> CallProductIdentification(List<DeviceResult> devices)
        {
            // A new client is created for each call. The service receives the request's Cc and Lc,
            // the fixed client name "SSF" and the devices as pk, and the results come back paired
            // with these devices in order.
            var pidsClient = new ProductIdentificationClient(new Uri(ProductIdentificationServiceUri));
            var postParams = new PidsPostParams { cc = Param.Cc, lc = Param.Lc, client = "SSF", pk = devices.ToArray() };
            return pidsClient.IdentifyProducts(postParams);
        }

        private bool ShouldBeScanned(DeviceResult deviceResult)
        {
            if (!deviceResult.IsIdentifiable())
            {
                return false;
            }

            // A device counts as already matched only when its IpAddress, SerialNumber,
            // ModelNumber and ModelName all equal an entry's detected values. The same printer
            // reported with a different IP address is therefore posted again.
            if (_identifiedDevices.Any(x => x.DeviceDetection.IpAddress == deviceResult.IpAddress &&
                                            x.DeviceDetection.SerialNumber == deviceResult.SerialNumber &&
                                            x.DeviceDetection.ModelNumber == deviceResult.ModelNumber &&
                                            x.DeviceDetection.ModelName == deviceResult.ModelName))
            {
                return false;
            }

            return true;
        }
    }
}
