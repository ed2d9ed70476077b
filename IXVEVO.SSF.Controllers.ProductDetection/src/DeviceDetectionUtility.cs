/*
 * Bridges the COM detection component and the controllers. InstantiateDeviceDetection builds a
 * detector from the request's protocol flags and timeout. GetDevicesFromCom turns the untyped
 * collection passed to the detector's progress and completion events into a list of DeviceResult.
 * The controllers attach their handlers to the returned detector before calling StartDetection, so
 * they are listening before detection begins.
 */
using System.Collections.Generic;
using Detection = DetectionInterop;

namespace IXVEVO.SSF.Controllers.ProductDetection
{
    public class DeviceDetectionUtility
    {
        public static Detection.DeviceDetection InstantiateDeviceDetection(ProductDetectionParams detectionParams)
        {
            var deviceDetection = new Detection.DeviceDetectionClass
                                  {
                                      USB = detectionParams.USB,
                                      SystemBios = detectionParams.SystemBios,
                                      HTTP = detectionParams.HTTP,
                                      SNMP = detectionParams.SNMP,
                                      EnumPrinter = detectionParams.EnumPrinter,
                                      SLP = detectionParams.SLP,
                                      WSD = detectionParams.WSD,
                                      MaximumTimeOut = detectionParams.MaximumTimeOut,
                                  };
            return deviceDetection;
        }
        
        public static List<DeviceResult> GetDevicesFromCom(object results)
        {
            var detectedDevices = new List<DeviceResult>();
            // Anything that is not a DeviceCollection, including null, becomes null here, so the
            // method logs a count of 0 and returns an empty list rather than throwing.
            var deviceCollection = results as Detection.DeviceCollection;

            int deviceCollectionCount = deviceCollection != null ? deviceCollection.Count : 0;

            if (Common.DebugLog.IsDebug)
            {
                Common.DebugLog.LogDebugMessage(string.Format("Device Detection Finished: {0} devices detected.", deviceCollectionCount));
            }

            if (deviceCollection != null)
            {
                // Items are read at indexes 1 through Count inclusive, so a count of 3 reads items
                // 1, 2 and 3. Null items are skipped, and FullSerialNumber is left unset on each
                // copy.
                for (int i = 1; i <= deviceCollectionCount; i++)
                {
                    if (deviceCollection[i] != null)
                    {
                        detectedDevices.Add(
                                    new DeviceResult
                                    {
                                        DetectMethod = deviceCollection[i].DetectMethod,
                                        DeviceType = deviceCollection[i].DeviceType,
                                        IpAddress = deviceCollection[i].IpAddress,
                                        IsDefaultPrinter = deviceCollection[i].IsDefaultPrinter,
                                        ModelName = deviceCollection[i].ModelName,
                                        ModelNumber = deviceCollection[i].ModelNumber,
                                        SerialNumber = deviceCollection[i].SerialNumber,
                                        VidPid = deviceCollection[i].VidPid
                                    });
                    }
                }
            }

            return detectedDevices;
        }
    }
}
