/*
 * Runs the SSF controllers the way the service does: each is built from a query-style parameter
 * string and a shared cache, started with Run, and its ScanResult is then polled from the cache
 * under the controller's Key until Percent reaches 100. The tests cover the ACLM issue scan,
 * device detection from the folder DETECTION_ROOT names, identification through the PIDS server,
 * error codes stored in the scan, when a running scan may be replaced, and which devices count as
 * identifiable. The home folder and the environment variables are shared by the whole process, so
 * they are reset before each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using IXVEVO.SSF.Common;
using IXVEVO.SSF.Controllers.Aclm;
using IXVEVO.SSF.Controllers.ProductDetection;
using Tests.Shared;
using Xunit;

namespace SsfControllers.Tests
{
    /// <summary>
    /// The controllers as the SSF service runs them: created with a parameter string and a shared
    /// cache, Run, and their scan read from the cache.
    /// </summary>
    public class ControllerTests
    {
        /// <summary>
        /// Turns on only USB and system BIOS detection; the expected device lists below assume the
        /// network methods stay off.
        /// </summary>
        private const string AllMethods = "USB=true&SystemBios=true&HTTP=false&SNMP=false&EnumPrinter=false&SLP=false&WSD=false";
        /// <summary>
        /// xUnit creates one instance per test, so each test gets an empty cache; the controllers
        /// write into it and Finished reads from it.
        /// </summary>
        private readonly ICache<ScanResult> _cache = new InMemoryCache<ScanResult>();

        public ControllerTests()
        {
            AclmHome.Reset();
            // Reading Devices.Root runs that class's static constructor, which writes the device
            // folder and starts the PIDS server before any controller runs. The variable is set
            // again on every test because DetectionErrorCodeEndsTheScan points it at a missing
            // folder.
            Environment.SetEnvironmentVariable("DETECTION_ROOT", Devices.Root);
        }

        /// <summary>
        /// Polls every 100 ms for up to one minute. A scan that is missing from the cache or below
        /// 100 percent keeps the loop waiting, and the timeout names the key so a hung controller
        /// shows up in the failure.
        /// </summary>
        private ScanResult Finished(string key)
        {
            for (DateTime end = DateTime.Now.AddMinutes(1); DateTime.Now < end; Thread.Sleep(100))
            {
                ScanResult scan = _cache.Get(key);
                if (scan != null && scan.Percent == 100)
                {
                    return scan;
                }
            }
            throw new TimeoutException(key);
        }

        [Fact]
        public void AclmControllerCachesTheDetectedIssues()
        {
            var controller = new AclmController("ProductOid=70112358&Lc=en&Cc=us", _cache, null);
            // Run returns before the scan ends, which is why the result is read through Finished.
            controller.Run();

            ScanResult scan = Finished(controller.Key);

            Assert.Null(scan.Error);
            Assert.Equal(new[] { "ACLM-1001", "ACLM-1002", "ACLM-2001" }, ((ISSUERESULTISSUE[])scan.Result).Select(i => i.ID));
        }

        [Fact]
        public void AclmResultsAreCappedAndErrorsNamed()
        {
            var controller = new AclmController("ProductOid=1&Lc=en&Cc=us", _cache, null);
            // AclmDetectionComplete is private, so reflection calls it with XML strings directly,
            // with no detection run.
            MethodInfo complete = typeof(AclmController).GetMethod("AclmDetectionComplete", BindingFlags.NonPublic | BindingFlags.Instance);

            // A progress of 100 is stored as 98, so reported progress never reaches the 100 that
            // Finished waits for; only completion does.
            controller.AclmDetectionProgress(100);
            Assert.Equal(98, _cache.Get(controller.Key).Percent);

            // Empty XML, truncated XML and XML with another root lead to three different outcomes:
            // the empty-XML code, the parse-error code, and the raw string kept as the result.
            complete.Invoke(controller, new object[] { "" });
            Assert.Equal(ErrorCodes.AclmXmlExmpty, _cache.Get(controller.Key).Error.Message);
            complete.Invoke(controller, new object[] { "<ISSUERESULT Detected=\"1\"><ISSUE" });
            Assert.Equal(ErrorCodes.AclmParseError, _cache.Get(controller.Key).Error.Message);
            complete.Invoke(controller, new object[] { "<OTHER/>" });
            Assert.Equal("<OTHER/>", _cache.Get(controller.Key).Result);

            // A detection that fails (here: an unsigned tool) ends with no XML.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SsfHost.exe"), AclmHome.PathOf("hpdobject.exe"), true);
            // The scan still reaches 100 percent, so Finished returns, and it carries the
            // empty-XML code rather than a separate failure code.
            controller.Run();
            Assert.Equal(ErrorCodes.AclmXmlExmpty, Finished(controller.Key).Error.Message);
        }

        [Fact]
        public void ProductDetectionControllerCachesTheDevices()
        {
            var controller = new ProductDetectionController(AllMethods, _cache, null);
            controller.Run();

            var devices = (List<DeviceResult>)Finished(controller.Key).Result;

            // The computer's SKU from the DMI folder comes first, then the two USB devices as
            // vendor:product; the hub usb1 is left out.
            Assert.Equal(new[] { "7VB10AA#XKQ", "1a2b:0c01", "7e9f:0d02" }, devices.Select(d => d.ModelNumber));
            // VidPid is built from the lower-case idVendor 1a2b and idProduct 0c01 as
            // VID_1A2B&PID_0C01.
            Assert.Equal("VID_1A2B&PID_0C01", devices[1].VidPid);
        }

        [Fact]
        public void IdentificationControllerIdentifiesTheDevicesItCan()
        {
            // Identification needs Lc and Cc in addition to the detection parameters.
            var controller = new IdentificationController(AllMethods + "&Lc=en&Cc=us", _cache, null);
            controller.Run();

            var results = (List<IdentificationResult>)Finished(controller.Key).Result;

            // The dongle the PIDS server does not know keeps a null product name and the
            // UNIDENTIFIED method, yet its detected model number is still passed through.
            Assert.Equal(new[] { "IXVEVO VelviBook VB-100 Notebook PC", "IXVEVO Printer VP-404", null }, results.Select(r => r.ProductIdentification.ProductName));
            Assert.Equal(IdentificationMethod.UNIDENTIFIED, results[2].ProductIdentification.IdMethod);
            Assert.Equal("7e9f:0d02", results[2].DeviceDetection.ModelNumber);
            // The PIDS server's log must show the country code from the parameters, sent as JSON.
            Assert.Contains("\"cc\":\"us\"", File.ReadAllText(Devices.PidsLog));
        }

        [Fact]
        public void DetectionErrorCodeEndsTheScan()
        {
            // A DETECTION_ROOT that does not exist ends the scan with DeviceDetectionErrorCode + 2
            // as the error message.
            Environment.SetEnvironmentVariable("DETECTION_ROOT", Path.Combine(Devices.Root, "missing"));
            var controller = new ProductDetectionController(AllMethods, _cache, null);
            controller.Run();
            Assert.Equal(ErrorCodes.DeviceDetectionErrorCode + 2, Finished(controller.Key).Error.Message);
        }

        [Fact]
        public void CountryCodeIsRequired()
        {
            // Leaving out Cc makes the constructor throw, and the message names Cc.
            Assert.Contains("Cc", Assert.Throws<ArgumentException>(() => new AclmController("ProductOid=42&Lc=fr", _cache, null)).Message);
        }

        [Fact]
        public void RunningScanIsLeftAloneUnlessForcedOrSilent()
        {
            var controller = new ProductDetectionController(AllMethods, _cache, null);
            // A scan at 50 percent that was updated just now counts as still running.
            var running = new ScanResult { Percent = 50, StartTime = DateTime.UtcNow, LastUpdateTime = DateTime.UtcNow, Result = "running" };

            _cache.Set(controller.Key, running);
            controller.Run();
            // Run leaves a live scan alone: the very same object stays in the cache.
            Assert.Same(running, _cache.Get(controller.Key));

            // Silent for longer than MaxTimeBetweenResults (4 minutes): dead, so a new scan starts.
            running.LastUpdateTime = DateTime.UtcNow.AddMinutes(-5);
            controller.Run();
            // The stale scan was replaced by a new one that completed with a device list.
            Assert.IsType<List<DeviceResult>>(Finished(controller.Key).Result);

            // A fresh running scan is stored again, but Force=true makes a new controller start
            // over anyway; it writes under the first controller's Key, so Force does not change
            // the key.
            _cache.Set(controller.Key, running = new ScanResult { Percent = 50, LastUpdateTime = DateTime.UtcNow });
            new ProductDetectionController(AllMethods + "&Force=true", _cache, null).Run();
            Assert.IsType<List<DeviceResult>>(Finished(controller.Key).Result);
        }

        [Fact]
        public void OnlyDevicesWithModelNumberAndSerialAreIdentifiable()
        {
            // Only the first device passes; the model number equal to the model name, the empty
            // model number and the null serial are each rejected.
            Assert.True(new DeviceResult { ModelName = "Printer", ModelNumber = "1a2b:0c01", SerialNumber = "S1" }.IsIdentifiable());
            Assert.False(new DeviceResult { ModelName = "X", ModelNumber = "X", SerialNumber = "S1" }.IsIdentifiable());
            Assert.False(new DeviceResult { ModelName = "Printer", ModelNumber = "", SerialNumber = "S1" }.IsIdentifiable());
            Assert.False(new DeviceResult { ModelName = "Printer", ModelNumber = "1a2b:0c01", SerialNumber = null }.IsIdentifiable());
        }
    }
}
