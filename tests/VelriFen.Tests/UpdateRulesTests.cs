using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using Xunit;

using Tests.Shared;

namespace VelriFen.Tests
{
    /// <summary>
    /// The rules the update jobs rest on, called in this process: catalog checks of UpdateBase,
    /// the precedence of install results and the status a report carries.
    /// </summary>
    public class UpdateRulesTests
    {
        static UpdateRulesTests()
        {
            // The report reads the registry in this process: keep Mono's registry in a folder of
            // this run when the test command did not choose one.
            if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") == null)
            {
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "registry-" + Guid.NewGuid().ToString("N")));
            }
        }

        private sealed class Probe : UpdateBase
        {
            public Probe(string rootFolder)
            {
                _rootFolder = rootFolder;
            }

            internal override bool IsUpdateNeeded() { return false; }

            internal override StatusCodeEnum Download() { return StatusCodeEnum.Success; }

            private static XmlNode Node(string xml)
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);
                return doc.DocumentElement;
            }

            public bool Version(string xml, string serverVersion) { return VersionCheck(Node(xml), serverVersion); }

            public bool Depends(string checks) { return DependsCheck(Node("<Depends>" + checks + "</Depends>")); }

            public bool Throttle(string throttle) { return ThrottleDwnload(Node("<Resource>" + throttle + "</Resource>")); }

            public InstallStatus Status(params InstallStatus[] results) { return GetInstallStatus(new List<InstallStatus>(results)); }
        }

        /// <summary>
        /// A folder holding the trace program, whose file version is 1.0.0.0, as Tools\tool.exe.
        /// </summary>
        private static string Root()
        {
            string root = Path.Combine(Path.GetTempPath(), "rules-" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(root + "Tools");
            File.Copy(UpdateServer.TraceProgram, root + "Tools/tool.exe");
            return root;
        }

        [Fact]
        public void VersionCheckNeedsUpdateForNewerOrMissingFile()
        {
            string root = Root();
            var probe = new Probe(root);
            Assert.True(probe.Version("<VersionCheck Type=\"FileVer\" Path=\"Tools\" Name=\"tool.exe\"/>", "1.0.0.1"));
            // Three parts compare as four: 1.0.0 is 1.0.0.0, no newer than the file.
            Assert.False(probe.Version("<VersionCheck Type=\"FileVer\" Path=\"Tools\\\" Name=\"tool.exe\"/>", "1.0.0"));
            Assert.True(probe.Version("<VersionCheck Type=\"FileVer\" Path=\"Other\" Name=\"tool.exe\"/>", "0.1"));
            Directory.Delete(root, true);
        }

        [Fact]
        public void DependsPassesOnlyWhenEveryCheckPasses()
        {
            string root = Root();
            var probe = new Probe(root);
            string folder = "<Check Type=\"FileOrFolder\" Path=\"\" Name=\"Tools\"/>";
            string atLeast1 = "<Check Type=\"FileVer\" Path=\"Tools\" Name=\"tool.exe\" Version=\"1.0\"/>";
            Assert.True(probe.Depends(folder + atLeast1 + "<Check Type=\"Unknown\"/>"));
            Assert.False(probe.Depends(folder + "<Check Type=\"FileVer\" Path=\"Tools\" Name=\"tool.exe\" Version=\"2.0\"/>"));
            Assert.False(probe.Depends("<Check Type=\"FileOrFolder\" Path=\"Tools\" Name=\"missing.exe\"/>" + atLeast1));
            // Without a version to compare, a version check fails.
            Assert.False(probe.Depends("<Check Type=\"FileVer\" Path=\"Tools\" Name=\"tool.exe\" Version=\"\"/>"));
            Directory.Delete(root, true);
        }

        [Fact]
        public void ThrottleLetsThroughByShareUntilItsEndDate()
        {
            var probe = new Probe("/");
            Assert.True(probe.Throttle(""));
            Assert.False(probe.Throttle("<Throttle Value=\"0\" EndDate=\"12/31/2999\"/>"));
            Assert.True(probe.Throttle("<Throttle Value=\"99\" EndDate=\"12/31/2999\"/>"));
            Assert.True(probe.Throttle("<Throttle Value=\"0\" EndDate=\"01/01/2000\"/>"));
            Assert.False(probe.Throttle("<Throttle Value=\"some\" EndDate=\"12/31/2999\"/>"));
        }

        [Fact]
        public void InstallStatusTakesTheWorstResult()
        {
            var probe = new Probe("/");
            Assert.Equal(InstallStatus.NoInstall, probe.Status());
            Assert.Equal(InstallStatus.Reboot, probe.Status(InstallStatus.Pass, InstallStatus.Reboot, InstallStatus.Pass));
            Assert.Equal(InstallStatus.Fail, probe.Status(InstallStatus.Reboot, InstallStatus.Fail, InstallStatus.Pass));
            // Among failures the later one wins; a reboot never replaces a failure.
            Assert.Equal(InstallStatus.Timeout, probe.Status(InstallStatus.ExtractFailuare, InstallStatus.Timeout, InstallStatus.Reboot));
        }

        [Fact]
        public void ReportStatusFollowsErrorPrecedence()
        {
            IWebProxy previous = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy(WebStandIn.Instance.Proxy);
            WebStandIn.Instance.Clear();
            try
            {
                // A catalog that failed to load wins over the status and over error text.
                Report.ErrorLoadServerConfigXMLFile = true;
                Assert.Equal(3, Report.PostIISLog(StatusCodeEnum.Success, 0, 0, "failed"));
                Report.ErrorLoadServerConfigXMLFile = false;

                // Error text makes the status UnKnownException.
                Assert.Equal(4, Report.PostIISLog(StatusCodeEnum.Success, 0, 0, "failed"));

                // No updates because the catalog was not signed.
                SharedCommon.ErrorCode = StatusCodeEnum.FileNotSigned;
                Assert.Equal(15, Report.PostIISLog(StatusCodeEnum.NoUpdates, 0, 0, ""));

                // Download error codes are sent instead of program exit codes, each once.
                Report.ExeReturnCodes = "5";
                Report.DownloadErrorCodes = "404";
                Report.DownloadErrorCodes = "404";
                Assert.Equal(1, Report.PostIISLog(StatusCodeEnum.DownloadFailure, 2, 0, ""));
                Assert.EndsWith("&Needed=2&Applied=0&Status=1,404", WebStandIn.Instance.Requests.Last());

                // A failed self-update download replaces a success.
                SharedCommon.ErrorCode = StatusCodeEnum.Success;
                Report.selfDownloadStatus = -3;
                Report.PostIISLog(StatusCodeEnum.Success, 1, 0, "");
                Assert.EndsWith("&Status=-3", WebStandIn.Instance.Requests.Last());
            }
            finally
            {
                Report.selfDownloadStatus = 0;
                SharedCommon.ErrorCode = StatusCodeEnum.Success;
                WebRequest.DefaultWebProxy = previous;
            }
        }
    }
}
