using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

using Tests.Shared;

namespace VelriFen.Tests
{
    /// <summary>
    /// The setup window (/l, /net45) and the upgrade window (/m, /a), opened by VelriFen's own
    /// Main and clicked through tests/WindowDriver.
    /// </summary>
    public class WindowTests
    {
        /// <summary>
        /// Tests that write a Release value here take the path with .NET present; the tests that
        /// leave it unset go through the .NET 4.5 install.
        /// </summary>
        private const string NetKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
        private const string TaskFolder = "MellaDor/IXVEVO Support Assistant/";
        /// <summary>
        /// The upgrade window writes its outcome here; the click test expects a Pass status in it.
        /// </summary>
        private const string UpgradeFile = "/usr/share/MellaDor/IXVEVO Support Framework/Resources/Updater8/HPSA_Upgrade.xml";

        /// <summary>
        /// Empty framework catalogs, the setup package and the .NET 4.5 installer.
        /// </summary>
        private static void SetupServer()
        {
            // The backslash in the entry name shows up as HPSALight/setup.exe in the trace, as the
            // first setup test asserts.
            new UpdateServer().Catalog("HPSSF_Modules", "<HPSSF_Modules/>").Catalog("HPSSF_Patches", "<HPSSF_Patches/>").Publish()
                .Package("HPSupportAssistant", @"HPSALight\setup.exe", UpdateServer.Installer);
            WebStandIn.Instance.Serve("https://go.microsoft.com/fwlink/index", UpdateServer.Installer);
        }

        [Fact]
        public void SetupWindowInstallsAssistant()
        {
            using (var sandbox = new Sandbox().Online())
            {
                sandbox.InstallHPSA("8.1.0.0");
                sandbox.SetValue(NetKey, "Release", "528040");
                SetupServer();

                Assert.Equal(0, sandbox.RunWindow(new[] { "Finish" }, "/l"));

                // Each trace starts with sandbox.Temp and a separator; stripping Length + 1
                // characters leaves the relative program path and its arguments.
                Assert.Equal(new[] { "HPSALight/setup.exe -s" }, sandbox.Traces.Select(t => t.Substring(sandbox.Temp.Length + 1)));
                // The setup package gives Needed and Applied of 512, while the .NET runs below
                // report 1024.
                Assert.Contains("&Mode=l&Auto=1&OS=err&Needed=512&Applied=512&Status=0", UpdateJobsTests.Report());
            }
        }

        [Fact]
        public void SetupWindowFailureSchedulesInstallTask()
        {
            using (var sandbox = new Sandbox().Online())
            {
                sandbox.SetValue(NetKey, "Release", "528040");
                SetupServer();

                // The setup program ran, but no version 8 is installed afterwards.
                Assert.Equal((int)StatusCodeEnum.InstallHPSALightFailure, sandbox.RunWindow(new[] { "Finish" }, "/l"));

                Assert.Single(sandbox.Traces);
                // After the failure, a scheduled task is written that reruns the updater with /l.
                Assert.Contains("<Arguments>/l</Arguments>", File.ReadAllText(Path.Combine(sandbox.Tasks, TaskFolder + "IXVEVO Support Solutions Framework Updater – Install HPSA.xml")));
                Assert.Contains("&Needed=512&Applied=0&Status=22", UpdateJobsTests.Report());
            }
        }

        [Fact]
        public void SetupWindowWithoutNet45AsksForRestartAndRegistersLogonTask()
        {
            using (var sandbox = new Sandbox().Online())
            {
                sandbox.InstallHPSA("8.1.0.0");
                sandbox.SetValue(@"Software\MellaDor\HPSSF", "UpdatesOptin", "1"); // the key the restart values go to
                SetupServer();
                // Removing the served installer file makes the .NET download fail, which leads to
                // the Fail screen the steps wait for.
                File.Delete(Path.Combine(WebStandIn.Instance.Root, "go.microsoft.com/fwlink/index"));

                // The .NET download fails (Fail screen); then the install handler gets 3010, the
                // reboot code, which no process here can return (exit codes are 8 bits).
                Assert.Equal((int)StatusCodeEnum.Net45RequireReboot,
                    sandbox.RunWindow(new[] { "wait:Finish", "call:_bgWorkerInstallNet45_RunWorkerCompleted:3010", "Restart now" }, "/l"));

                string logon = File.ReadAllText(Path.Combine(sandbox.Tasks, TaskFolder + "IXVEVO Support Solutions Framework Updater – Install HPSA Logon Task.xml"));
                // The logon task reruns setup with /m /logon added.
                Assert.Contains("<Arguments>/l /m /logon</Arguments>", logon);
                Assert.Contains("<Logon>", logon);
                Assert.NotNull(sandbox.GetValue(@"Software\MellaDor\HPSSF", "RestartTrigger"));
                Assert.Contains("&Needed=1024&Applied=1024&Status=20", UpdateJobsTests.Report());
            }
        }

        [Fact]
        public void Net45SetupInstallsOnlyTheFramework()
        {
            using (var sandbox = new Sandbox().Online())
            {
                SetupServer();

                // Installed: the window closes by itself.
                Assert.Equal(0, sandbox.RunWindow(new string[0], "/net45"));
                Assert.Contains("&Mode=net45&Auto=1&OS=err&Needed=1024&Applied=1024&Status=0", UpdateJobsTests.Report());

                // The framework installer's trace run now exits with 1603, so this second run ends
                // in InstallNet45Failure and needs Finish to close.
                sandbox.Environment["TRACE_EXIT_NetFramework45"] = "1603";
                Assert.Equal((int)StatusCodeEnum.InstallNet45Failure, sandbox.RunWindow(new[] { "Finish" }, "/net45"));
                // Traces build up over the sandbox's lifetime, so there is one entry from each of
                // the two runs.
                Assert.Equal(2, sandbox.Traces.Length);
            }
        }

        /// <summary>
        /// An install of version 7.5, the upgrade to 8.5 offered on the update server for 7.2, and
        /// an installer that records version 8.5.
        /// </summary>
        private static Sandbox OldInstall()
        {
            var sandbox = new Sandbox().Online();
            sandbox.InstallHPSA("7.5.0.0");
            sandbox.SetValue(NetKey, "Release", "528040");
            // When the installer runs as sphpsa it records version 8.5 in this key, so the
            // installed version checks as upgraded.
            sandbox.Environment["TRACE_REG_sphpsa"] = @"Software\Velvito-Packard\ZalneTo|Version|8.5.0.0";
            // The "7.2" argument moves the catalog from the 8.0 folder to the 7.2 folder of the
            // base URL.
            new UpdateServer("7.2").Catalog("HPSA_Upgrade", "<HPSA_Upgrade><Version>8.5.0.0</Version><Auto>True</Auto>"
                + "<UpgradePack>ftp://ftp.vendor.example/pub/sphpsa.exe</UpgradePack><Translations><en-US><title>A new IXVEVO Support Assistant</title>"
                + "<description>Version 8.5 finds and fixes problems for you.</description><newVersionText>New version: 8.5</newVersionText></en-US></Translations></HPSA_Upgrade>")
                .Publish();
            WebStandIn.Instance.Serve("http://softpaq.vendor.example/pub/sphpsa.exe", UpdateServer.Installer);
            // The updater the new version hands over to.
            File.Copy(Sandbox.Exe, Sandbox.Modules + "VelriFen.exe", true);
            // The config goes next to the copied exe, so the handed-over updater has its settings.
            File.Copy(Sandbox.Exe + ".config", Sandbox.Modules + "VelriFen.exe.config", true);
            return sandbox;
        }

        [Fact]
        public void UpgradeWindowInstallsNewVersionOnClickAndIsNotCancelledWhileInstalling()
        {
            using (var sandbox = OldInstall())
            {
                // The installer is held for three seconds, so "close" arrives while "Installing
                // the new version..." is shown. The exit code 0 and the Pass status show the close
                // did not cancel it.
                sandbox.Environment["TRACE_SLEEP_sphpsa"] = "3000";
                sandbox.SetValue(@"Control Panel\International\Geo", "Nation", "11", "CurrentUser"); // Argentina
                Assert.Equal(0, sandbox.RunWindow(new[] { "Upgrade now", "wait:Installing the new version...", "close" }, "/m"));

                // The checksum service is asked by the country and its language.
                Assert.Contains("GET https://support-services.example/core-services/checksum/ar/es/ob-146222-1", WebStandIn.Instance.Requests);

                Assert.Contains(sandbox.Traces, t => t.EndsWith("/sphpsa.exe -s -a -s"));
                Assert.Contains("<Status>Pass</Status>", File.ReadAllText(UpgradeFile));
                // The handed-over updater is copied into the sandbox's temp folder.
                Assert.True(File.Exists(Path.Combine(sandbox.Temp, "VelriFen.exe")));
                Assert.Contains("&Hpsa=8.5.0.0&FromVer=&Ver=1.0.0&Mode=m&Auto=0&OS=err&Needed=0&Applied=0&Status=0", UpdateJobsTests.Report());
            }
        }

        [Fact]
        public void SilentUpgradeNeedsNoClick()
        {
            using (var sandbox = OldInstall())
            {
                sandbox.SetValue(@"Software\Velvito-Packard\ZalneTo\HPHC", "Install", "1");

                Assert.Equal(0, sandbox.RunWindow(new string[0], "/a", "/silent"));

                Assert.Contains(sandbox.Traces, t => t.EndsWith("/sphpsa.exe -s -a -s"));
                Assert.Contains("&Mode=a&Auto=1&OS=err&Needed=0&Applied=0&Status=0", UpdateJobsTests.Report());
            }
        }

        [Fact]
        public void CancelledUpgradeReportsUserCanceled()
        {
            using (var sandbox = OldInstall())
            {
                // Cancel gives exit code UserCanceled and report status 9, and no installer is
                // started.
                Assert.Equal((int)StatusCodeEnum.UserCanceled, sandbox.RunWindow(new[] { "Cancel" }, "/m"));

                Assert.Empty(sandbox.Traces);
                Assert.Contains("&Status=9", UpdateJobsTests.Report());
            }
        }

        [Fact]
        public void SecondManualRunSignalsTheRunningUpdaterAndExits()
        {
            using (var sandbox = new Sandbox())
            {
                string updater = Path.Combine(sandbox.Root, "HPSFUpdater");
                // A copy of sleep named HPSFUpdater stands for an updater that is already running,
                // for 60 seconds. The second /m run finds it and returns 100.
                File.Copy("/bin/sleep", updater);
                using (Process running = Process.Start(updater, "60"))
                {
                    try
                    {
                        Assert.Equal(100, sandbox.Run("/m"));
                    }
                    finally
                    {
                        // It is killed in finally, so the sleeping process does not outlive a
                        // failed assertion.
                        running.Kill();
                    }
                }
            }
        }
    }
}
