/*
 * Stand-in for DetectionInterop, the device-detection COM component (a device, not rebuilt). It
 * finds the system board from the DMI files (<root>/sys/class/dmi/id) and USB devices other than
 * hubs (<root>/sys/bus/usb/devices/*) of Linux, under the folder DETECTION_ROOT names (default
 * "/"), so a test can make its own. The network and printer methods (HTTP, SNMP, EnumPrinter,
 * SLP, WSD) find nothing here. StartDetection works on a background thread: progress after each
 * method, then DetectionCompleted with every device found; a missing root ends in DetectionError
 * with code 2.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace DetectionInterop
{
    public delegate void DeviceDetectionProgressEventHandler(int progressPercent, object results);
    public delegate void DeviceDetectionCompletedEventHandler(object results);
    public delegate void DeviceDetectionErrorEventHandler(int errorCode);

    public interface DeviceDetection
    {
        bool USB { get; set; }
        bool SystemBios { get; set; }
        bool HTTP { get; set; }
        bool SNMP { get; set; }
        bool EnumPrinter { get; set; }
        bool SLP { get; set; }
        bool WSD { get; set; }
        /// <summary>
        /// Seconds the detection may take.
        /// </summary>
        int MaximumTimeOut { get; set; }
        event DeviceDetectionProgressEventHandler DetectionProgress;
        event DeviceDetectionCompletedEventHandler DetectionCompleted;
        event DeviceDetectionErrorEventHandler DetectionError;
        void StartDetection();
    }

    public class Device
    {
        public string DetectMethod { get; set; }
        public string DeviceType { get; set; }
        public string IpAddress { get; set; }
        public bool IsDefaultPrinter { get; set; }
        public string ModelName { get; set; }
        public string ModelNumber { get; set; }
        public string SerialNumber { get; set; }
        public string VidPid { get; set; }
    }

    /// <summary>
    /// Devices numbered from 1, as in the component.
    /// </summary>
    public class DeviceCollection
    {
        private readonly List<Device> _devices;

        internal DeviceCollection(IEnumerable<Device> devices)
        {
            _devices = devices.ToList();
        }

        public int Count
        {
            get { return _devices.Count; }
        }

        public Device this[int index]
        {
            get { return _devices[index - 1]; }
        }
    }

    public class DeviceDetectionClass : DeviceDetection
    {
        public bool USB { get; set; }
        public bool SystemBios { get; set; }
        public bool HTTP { get; set; }
        public bool SNMP { get; set; }
        public bool EnumPrinter { get; set; }
        public bool SLP { get; set; }
        public bool WSD { get; set; }
        public int MaximumTimeOut { get; set; }
        public event DeviceDetectionProgressEventHandler DetectionProgress;
        public event DeviceDetectionCompletedEventHandler DetectionCompleted;
        public event DeviceDetectionErrorEventHandler DetectionError;

        public void StartDetection()
        {
            new Thread(Detect) { IsBackground = true }.Start();
        }

        private void Detect()
        {
            string root = Environment.GetEnvironmentVariable("DETECTION_ROOT") ?? "/";
            if (!Directory.Exists(root))
            {
                DetectionError?.Invoke(2);
                return;
            }
            var methods = new List<Func<string, IEnumerable<Device>>>();
            if (SystemBios) methods.Add(Board);
            if (USB) methods.Add(UsbDevices);
            foreach (bool other in new[] { HTTP, SNMP, EnumPrinter, SLP, WSD }.Where(m => m))
            {
                methods.Add(r => Enumerable.Empty<Device>());
            }

            DateTime end = DateTime.Now.AddSeconds(MaximumTimeOut > 0 ? MaximumTimeOut : 30);
            List<Device> found = new List<Device>();
            for (int i = 0; i < methods.Count && DateTime.Now < end; i++)
            {
                found.AddRange(methods[i](root));
                DetectionProgress?.Invoke((i + 1) * 100 / methods.Count, new DeviceCollection(found));
            }
            DetectionCompleted?.Invoke(new DeviceCollection(found));
        }

        private static string Read(string folder, string name)
        {
            string file = Path.Combine(folder, name);
            return File.Exists(file) ? File.ReadAllText(file).Trim() : string.Empty;
        }

        private static IEnumerable<Device> Board(string root)
        {
            string dmi = Path.Combine(root, "sys/class/dmi/id");
            if (Directory.Exists(dmi))
            {
                yield return new Device
                {
                    DetectMethod = "SYSTEM_BIOS", DeviceType = "Computer", IpAddress = string.Empty, VidPid = string.Empty,
                    ModelName = Read(dmi, "product_name"), ModelNumber = Read(dmi, "product_sku"), SerialNumber = Read(dmi, "product_serial"),
                };
            }
        }

        private static IEnumerable<Device> UsbDevices(string root)
        {
            string usb = Path.Combine(root, "sys/bus/usb/devices");
            if (!Directory.Exists(usb))
            {
                yield break;
            }
            foreach (string device in Directory.GetDirectories(usb).OrderBy(d => d))
            {
                string vendor = Read(device, "idVendor"), product = Read(device, "idProduct");
                if (vendor.Length == 0 || Read(device, "bDeviceClass") == "09")
                {
                    continue;
                }
                yield return new Device
                {
                    DetectMethod = "USB", DeviceType = "USB", IpAddress = string.Empty,
                    ModelName = Read(device, "product"), ModelNumber = vendor + ":" + product, SerialNumber = Read(device, "serial"),
                    VidPid = "VID_" + vendor.ToUpperInvariant() + "&PID_" + product.ToUpperInvariant(),
                };
            }
        }
    }
}
