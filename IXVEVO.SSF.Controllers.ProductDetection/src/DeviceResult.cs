/*
 * Holds one detected device as read from the detection component and as posted to the
 * identification service. Clone makes a field-by-field copy, and IsIdentifiable decides whether
 * the device carries enough data to be looked up.
 */
using System;

namespace IXVEVO.SSF.Controllers.ProductDetection
{
    public class DeviceResult
    {
        public string DetectMethod { get; set; }
        public string DeviceType { get; set; }
        public string FullSerialNumber { get; set; }
        public string IpAddress { get; set; }
        public bool IsDefaultPrinter { get; set; }
        public string ModelName { get; set; }
        public string ModelNumber { get; set; }
        public string SerialNumber { get; set; }
        public string VidPid { get; set; }

        public DeviceResult Clone()
        {
            return new DeviceResult
            {
                DetectMethod = DetectMethod,
                DeviceType = DeviceType,
                FullSerialNumber = FullSerialNumber,
                IpAddress = IpAddress,
                IsDefaultPrinter = IsDefaultPrinter,
                ModelName = ModelName,
                SerialNumber = SerialNumber,
                ModelNumber = ModelNumber,
                VidPid = VidPid
            };
        }

        /// <summary>
        /// Returns false when ModelName equals ModelNumber (both "A100", or both null), or when
        /// ModelNumber or SerialNumber is null or empty. During progress, only devices that pass
        /// all three checks are sent for identification.
        /// </summary>
        public bool IsIdentifiable()
        {
            if (ModelName == ModelNumber)
            {
                return false;
            }
            if (String.IsNullOrEmpty(ModelNumber))
            {
                return false;
            }
            if (String.IsNullOrEmpty(SerialNumber))
            {
                return false;
            }
            return true;
        }
    }
}
