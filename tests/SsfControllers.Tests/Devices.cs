using System;
using System.Diagnostics;
using System.IO;
using Tests.Shared;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SsfControllers.Tests
{
    /// <summary>
    /// A device folder for the detection stand-in (DETECTION_ROOT): a computer known to the
    /// product table, a known USB printer, an unknown USB dongle and a hub; and the PIDS
    /// stand-in the identification controller is pointed at, for this test run. Each test points
    /// DETECTION_ROOT at Root, which also makes both.
    /// </summary>
    internal static class Devices
    {
        public static readonly string Root = Path.Combine(AclmHome.Root, "devices");
        public static readonly string PidsLog = Path.Combine(AclmHome.Root, "pids.log");

        static Devices()
        {
            Write("sys/class/dmi/id", "product_name=IXVEVO VelviBook VB-100", "product_sku=7VB10AA#XKQ", "product_serial=VX9Q07ZK21");
            Write("sys/bus/usb/devices/usb1", "idVendor=1a2b", "idProduct=0001", "bDeviceClass=09");
            Write("sys/bus/usb/devices/1-1", "idVendor=1a2b", "idProduct=0c01", "product=Printer VP-404", "serial=VPQ7T00412");
            Write("sys/bus/usb/devices/1-2", "idVendor=7e9f", "idProduct=0d02", "product=Radio Dongle RX-2", "serial=0A1B2C");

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
    }
}
