using System;
using System.Collections.Generic;
using System.Diagnostics;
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
        private const string AllMethods = "USB=true&SystemBios=true&HTTP=false&SNMP=false&EnumPrinter=false&SLP=false&WSD=false";
        private readonly ICache<ScanResult> _cache = new InMemoryCache<ScanResult>();

        public ControllerTests()
        {
            AclmHome.Reset();
            Devices.Ready();
        }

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
            var controller = new AclmController("ProductOid=29378168&Lc=en&Cc=us", _cache, null);
            controller.Run();

            ScanResult scan = Finished(controller.Key);

            Assert.Equal("AclmController.29378168.en.us", controller.Key);
            Assert.Null(scan.Error);
            Assert.Equal(new[] { "ACLM-1001", "ACLM-1002", "ACLM-2001" }, ((ISSUERESULTISSUE[])scan.Result).Select(i => i.ID));
        }

        [Fact]
        public void AclmResultsAreCappedAndErrorsNamed()
        {
            var controller = new AclmController("ProductOid=1&Lc=en&Cc=us", _cache, null);
            MethodInfo complete = typeof(AclmController).GetMethod("AclmDetectionComplete", BindingFlags.NonPublic | BindingFlags.Instance);

            controller.AclmDetectionProgress(100);
            Assert.Equal(98, _cache.Get(controller.Key).Percent);

            complete.Invoke(controller, new object[] { "" });
            Assert.Equal(ErrorCodes.AclmXmlExmpty, _cache.Get(controller.Key).Error.Message);
            complete.Invoke(controller, new object[] { "<ISSUERESULT Detected=\"1\"><ISSUE" });
            Assert.Equal(ErrorCodes.AclmParseError, _cache.Get(controller.Key).Error.Message);
            complete.Invoke(controller, new object[] { "<OTHER/>" });
            Assert.Equal("<OTHER/>", _cache.Get(controller.Key).Result);

            // A detection that fails (here: an unsigned tool) ends with no XML.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SsfHost.exe"), AclmHome.PathOf("hpdobject.exe"), true);
            controller.Run();
            Assert.Equal(ErrorCodes.AclmXmlExmpty, Finished(controller.Key).Error.Message);
        }

        [Fact]
        public void ProductDetectionControllerCachesTheDevices()
        {
            var controller = new ProductDetectionController(AllMethods, _cache, null);
            controller.Run();

            var devices = (List<DeviceResult>)Finished(controller.Key).Result;

            Assert.Equal(new[] { "5V8L3UT#ABA", "03f0:0c17", "046d:c52b" }, devices.Select(d => d.ModelNumber));
            Assert.Equal("VID_03F0&PID_0C17", devices[1].VidPid);
        }

        [Fact]
        public void IdentificationControllerIdentifiesTheDevicesItCan()
        {
            var controller = new IdentificationController(AllMethods + "&Lc=en&Cc=us", _cache, null);
            controller.Run();

            var results = (List<IdentificationResult>)Finished(controller.Key).Result;

            Assert.Equal(new[] { "IXVEVO Book 840 G7 Notebook PC", "IXVEVO Printer Pro 404n", null }, results.Select(r => r.ProductIdentification.ProductName));
            Assert.Equal(IdentificationMethod.UNIDENTIFIED, results[2].ProductIdentification.IdMethod);
            Assert.Equal("046d:c52b", results[2].DeviceDetection.ModelNumber);
            Assert.Contains("\"cc\":\"us\"", File.ReadAllText(Devices.PidsLog));
        }

        [Fact]
        public void DetectionErrorCodeEndsTheScan()
        {
            Environment.SetEnvironmentVariable("DETECTION_ROOT", Path.Combine(Devices.Root, "missing"));
            try
            {
                var controller = new ProductDetectionController(AllMethods, _cache, null);
                controller.Run();
                Assert.Equal(ErrorCodes.DeviceDetectionErrorCode + 2, Finished(controller.Key).Error.Message);
            }
            finally
            {
                Environment.SetEnvironmentVariable("DETECTION_ROOT", Devices.Root);
            }
        }

        [Fact]
        public void ParametersAreBoundByNameInAnyCase()
        {
            var acml = new AclmController("productoid=42&LC=fr&cc=ca&XML=true", _cache, null);
            Assert.Equal(42, acml.Param.ProductOid);
            Assert.Equal("fr", acml.Param.Lc);
            Assert.True(acml.Param.Xml);
            Assert.False(acml.Param.Force);
            Assert.Equal(30, new ProductDetectionController(AllMethods, _cache, null).Param.MaximumTimeOut);

            Assert.Contains("Cc", Assert.Throws<ArgumentException>(() => new AclmController("ProductOid=42&Lc=fr", _cache, null)).Message);
            Assert.Throws<ArgumentException>(() => new AclmController("ProductOid=many&Lc=fr&Cc=ca", _cache, null));
        }

        [Fact]
        public void RunningScanIsLeftAloneUnlessForcedOrSilent()
        {
            var controller = new ProductDetectionController(AllMethods, _cache, null);
            var running = new ScanResult { Percent = 50, StartTime = DateTime.UtcNow, LastUpdateTime = DateTime.UtcNow, Result = "running" };

            _cache.Set(controller.Key, running);
            controller.Run();
            Assert.Same(running, _cache.Get(controller.Key));

            // Silent for longer than MaxTimeBetweenResults (4 minutes): dead, so a new scan starts.
            running.LastUpdateTime = DateTime.UtcNow.AddMinutes(-5);
            controller.Run();
            Assert.IsType<List<DeviceResult>>(Finished(controller.Key).Result);

            _cache.Set(controller.Key, running = new ScanResult { Percent = 50, LastUpdateTime = DateTime.UtcNow });
            new ProductDetectionController(AllMethods + "&Force=true", _cache, null).Run();
            Assert.IsType<List<DeviceResult>>(Finished(controller.Key).Result);
        }

        [Fact]
        public void OnlyDevicesWithModelNumberAndSerialAreIdentifiable()
        {
            Assert.True(new DeviceResult { ModelName = "Printer", ModelNumber = "03f0:0c17", SerialNumber = "S1" }.IsIdentifiable());
            Assert.False(new DeviceResult { ModelName = "X", ModelNumber = "X", SerialNumber = "S1" }.IsIdentifiable());
            Assert.False(new DeviceResult { ModelName = "Printer", ModelNumber = "", SerialNumber = "S1" }.IsIdentifiable());
            Assert.False(new DeviceResult { ModelName = "Printer", ModelNumber = "03f0:0c17", SerialNumber = null }.IsIdentifiable());
        }

        [Fact]
        public void HostExampleRunsAControllerFromItsCommandLine()
        {
            string host = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SsfHost.exe");
            Func<string, Tuple<int, string>> run = args =>
            {
                var start = new ProcessStartInfo("mono", "\"" + host + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true };
                using (Process process = Process.Start(start))
                {
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return Tuple.Create(process.ExitCode, output);
                }
            };

            var detected = run("ProductDetectionController \"" + AllMethods + "\"");
            Assert.Equal(0, detected.Item1);
            Assert.Contains("{\"Percent\":100,\"Result\":[{\"DetectMethod\":\"SYSTEM_BIOS\"", detected.Item2);

            var missing = run("ProductDetectionController \"USB=true\"");
            Assert.Equal(2, missing.Item1);
            Assert.Contains("Missing parameter", missing.Item2);
        }
    }
}
