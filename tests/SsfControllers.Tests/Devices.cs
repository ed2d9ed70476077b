using System;
using System.Diagnostics;
using System.IO;
using Tests.Shared;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SsfControllers.Tests
{
    /// <summary>
    /// A device folder for the detection stand-in (DETECTION_ROOT): a computer known to the
    /// product table, a known USB printer, an unknown USB receiver and a hub; and the PIDS
    /// stand-in the identification controller is pointed at, for this test run.
    /// </summary>
    internal static class Devices
    {
        public static readonly string Root = Path.Combine(AclmHome.Root, "devices");
        public static readonly string PidsLog = Path.Combine(AclmHome.Root, "pids.log");

        static Devices()
        {
            Write("sys/class/dmi/id", "product_name=IXVEVO Book 840 G7", "product_sku=5V8L3UT#ABA", "product_serial=5CG1234XYZ");
            Write("sys/bus/usb/devices/usb1", "idVendor=1d6b", "idProduct=0002", "bDeviceClass=09");
            Write("sys/bus/usb/devices/1-1", "idVendor=03f0", "idProduct=0c17", "product=Printer Pro 404n", "serial=VNB3R12345");
            Write("sys/bus/usb/devices/1-2", "idVendor=046d", "idProduct=c52b", "product=Unifying Receiver", "serial=0A1B2C");
            Environment.SetEnvironmentVariable("DETECTION_ROOT", Root);

            string url;
            Process pids = WebStandIn.StartStandIn("pidsstandin/pids_standin.py", "--log \"" + PidsLog + "\"", out url);
            Environment.SetEnvironmentVariable("ProductIdentificationServiceBaseUri", url + "/pids");
            EventHandler end = (s, e) => { if (!pids.HasExited) pids.Kill(); };
            AppDomain.CurrentDomain.DomainUnload += end;
            AppDomain.CurrentDomain.ProcessExit += end;
        }

        private static void Write(string folder, params string[] files)
        {
            Directory.CreateDirectory(Path.Combine(Root, folder));
            foreach (string file in files)
            {
                File.WriteAllText(Path.Combine(Root, folder, file.Split('=')[0]), file.Split('=')[1] + "\n");
            }
        }

        /// <summary>
        /// Makes sure the folder and the service are there.
        /// </summary>
        public static void Ready()
        {
        }
    }
}
