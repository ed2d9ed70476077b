/*
 * Drives update runs of VelriFen.exe in a sandbox put Online, against catalogs and packages that
 * UpdateServer publishes on the shared WebStandIn. Item, Install, RegVer and FileVer build catalog
 * XML fragments. Framework and Resources chain Catalog and Package calls into a server that a test
 * then publishes, sometimes adding packages after Publish. Assertions look at installed files,
 * registry values, the trace log of programs the updater ran, and the requests WebStandIn saw:
 * Downloaded looks for a package's cab fetch, and Report picks the last report-server query.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

using Tests.Shared;

namespace VelriFen.Tests
{
    /// <summary>
    /// Update runs of VelriFen.exe against the update server on the web stand-in.
    /// </summary>
    public class UpdateJobsTests
    {
        private static readonly byte[] Module = Encoding.UTF8.GetBytes("module");

        /// <summary>
        /// Inner XML, such as version checks or an Install post, goes inside the Resource after
        /// Name and Version, with every value inserted as given.
        /// </summary>
        internal static string Item(string name, string version, string inner = "")
        {
            return "<Resource><Name>" + name + "</Name><Version>" + version + "</Version>" + inner + "</Resource>";
        }

        internal static string Install(string path, string args)
        {
            return "<Post Type=\"Install\"><Run Path=\"" + path + "\" Args=\"" + args + "\"/></Post>";
        }

        internal static string RegVer(string name)
        {
            return "<VersionCheck Type=\"RegVer\" Path=\"HPSSF\" Name=\"" + name + "\"/>";
        }

        internal static string FileVer(string path, string name)
        {
            return "<VersionCheck Type=\"FileVer\" Path=\"" + path + "\" Name=\"" + name + "\"/>";
        }

        /// <summary>
        /// The query of the last report the report server received.
        /// </summary>
        internal static string Report()
        {
            // Last throws when no report request is present, so a run that sent none fails the
            // calling test with an exception.
            return WebStandIn.Instance.Requests.Last(r => r.StartsWith("GET http://report-server.example/helpandsupport/VelriFen.html?"));
        }

        private static bool Downloaded(string package)
        {
            // The check spans every request WebStandIn.Instance holds, not just those of the last
            // run.
            return WebStandIn.Instance.Requests.Any(r => r.StartsWith("GET " + UpdateServer.BaseUrl + "/" + package + ".cab"));
        }

        /// <summary>
        /// Two modules (one plain, one installed by its program) and two patches (one for the
        /// framework, one for the installed product).
        /// </summary>
        private static UpdateServer Framework(string modules = "")
        {
            // Extra modules are appended inside HPSSF_Modules after ModuleA and ModuleB. ModuleB
            // and both patches carry an Install post whose program is UpdateServer.Installer,
            // while ModuleA is a plain DLL.
            return new UpdateServer()
                .Catalog("HPSSF_Modules", "<HPSSF_Modules>" + Item("ModuleA", "1.2.0.0") + Item("ModuleB", "2.0.0.0", Install(@"ModuleB\setup.exe", "0")) + modules + "</HPSSF_Modules>")
                .Catalog("HPSSF_Patches", "<HPSSF_Patches>" + Item("PatchA", "1.0.0.1", RegVer("PatchA") + Install(@"PatchA\setup.exe", "0"))
                    + Item("HPSAPatch", "8.2.0.0", RegVer("HPSAPatch") + Install(@"HPSAPatch\setup.exe", "0")) + "</HPSSF_Patches>")
                .Package("ModuleA", @"ModuleA\module.dll", Module)
                .Package("ModuleB", @"ModuleB\setup.exe", UpdateServer.Installer)
                .Package("PatchA", @"PatchA\setup.exe", UpdateServer.Installer)
                .Package("HPSAPatch", @"HPSAPatch\setup.exe", UpdateServer.Installer);
        }

        /// <summary>
        /// Resources, solutions and warranty, each with two items, and the product upgrade.
        /// </summary>
        private static UpdateServer Resources(UpdateServer server)
        {
            // Serves the upgrade program by URL on the same host that InstallHPSA writes as SPFtp;
            // the HPSA_Upgrade catalog names its pack separately.
            WebStandIn.Instance.Serve("http://softpaq.vendor.example/pub/sphpsa.exe", UpdateServer.Installer);
            return server
                .Catalog("HPSF_Resources", "<HPSF_Resources><ResourceVersion>2.1.0.0</ResourceVersion>" + Item("ResA", "1.0.0.0", "<Post><Run Path=\"ResA\\setup.exe\" Args=\"0\"/></Post>")
                    + Item("ResB", "1.0.0.0") + "</HPSF_Resources>")
                .Catalog("HPSF_Solutions", "<HPSF_Solutions>" + Item("SolA", "1.0.0.0", FileVer("SolA", "tool.exe")) + Item("SolB", "1.0.0.0", FileVer("SolB", "tool.exe")) + "</HPSF_Solutions>")
                .Catalog("HPSF_Warranty", "<HPSF_Resources>" + Item("Warranty", "1.0.0.0", FileVer("", "HPWSD.exe")) + Item("WarrantyOld", "1.0.0.0") + "</HPSF_Resources>")
                .Catalog("HPSA_Upgrade", "<HPSA_Upgrade><Version>8.5.0.0</Version><UpgradePack>ftp://ftp.vendor.example/pub/sphpsa.exe</UpgradePack><Auto>True</Auto></HPSA_Upgrade>")
                .Package("ResA", @"ResA\setup.exe", UpdateServer.Installer)
                .Package("ResB", @"ResB\data.xml", Module)
                .Package("SolA", @"SolA\tool.exe", UpdateServer.Installer)
                .Package("SolB", @"SolB\tool.exe", UpdateServer.Installer)
                .Package("HPWSD", "HPWSD.exe", UpdateServer.Installer);
        }

        [Fact]
        public void SelfUpdateUnpacksNewUpdaterAndRunsIt()
        {
            using (var sandbox = new Sandbox().Online())
            {
                Framework(Item("VelriFen", "9.0.0.0")).Publish()
                    .Package("VelriFen", "VelriFen.exe", File.ReadAllBytes(Sandbox.Exe), "VelriFen.exe.config", File.ReadAllBytes(Sandbox.Exe + ".config"));

                Assert.Equal(0, sandbox.Run("/s"));

                Assert.True(File.Exists(Sandbox.Modules + "VelriFen/VelriFen.exe"));
                // A self-update run is expected to stop before fetching the framework modules.
                Assert.False(Downloaded("ModuleA"));
                string[] reports = WebStandIn.Instance.Requests.Where(r => r.Contains("report-server.example")).ToArray();
                Assert.Equal(2, reports.Length);
                Assert.Contains("&Ver=9.0.0.0&Mode=s&Auto=1&OS=err&Needed=1&Applied=1&Status=0", reports[0]);
                // The new copy ran with /n and posted nothing; the Windows-only swap script failed.
                Assert.Contains("&Status=4&ErrorText=%3cExecuteCommand_Execute%3e", reports[1]);
            }
        }

        [Fact]
        public void ScheduledFrameworkUpdateInstallsModulesAndPatches()
        {
            using (var sandbox = new Sandbox().Online())
            {
                Framework().Publish();
                // Install set to 1 under the HPHC key is the opt-in a scheduled /f run needs;
                // without it the next test gets F_NotOptedIn.
                sandbox.SetValue(@"Software\Velvito-Packard\ZalneTo\HPHC", "Install", "1");

                Assert.Equal(0, sandbox.Run("/f"));

                Assert.Equal("module", File.ReadAllText(Sandbox.Modules + "ModuleA/module.dll"));
                string local = File.ReadAllText(Sandbox.Modules + "HPSSF_Modules.xml");
                Assert.Contains("<Name>ModuleA</Name>", local);
                Assert.Contains("<Name>ModuleB</Name>", local);
                // Exactly two programs ran, ModuleB's installer and PatchA's; HPSAPatch's
                // installer is not among them.
                Assert.Equal(2, sandbox.Traces.Length);
                Assert.Contains(sandbox.Traces, t => t.EndsWith("/ModuleB/setup.exe 0"));
                Assert.Contains(sandbox.Traces, t => t.EndsWith("/PatchA/setup.exe 0"));
                // The unpacked ModuleB folder is removed from temp, while the temp folder itself
                // stays.
                Assert.False(Directory.Exists(Path.Combine(sandbox.Temp, "ModuleB")));
                Assert.True(Directory.Exists(sandbox.Temp));
                Assert.Contains("&Mode=f&Auto=1&OS=err&Needed=6&Applied=6&Status=0", Report());
            }
        }

        [Fact]
        public void ScheduledRunWithoutOptInInstallsNothingUnlessForcedOrHandedOver()
        {
            using (var sandbox = new Sandbox().Online())
            {
                Framework().Publish();

                Assert.Equal((int)StatusCodeEnum.F_NotOptedIn, sandbox.Run("/f"));
                // Without the opt-in, the run ends before any module package is fetched.
                Assert.False(Downloaded("ModuleA"));
                Assert.Contains("&Needed=2&Applied=0&Status=8", Report());

                // /i: another updater already decided to install.
                Assert.Equal(0, sandbox.Run("/f", "/i"));
                Assert.Contains("&Needed=6&Applied=6&Status=0", Report());
            }
        }

        [Fact]
        public void FullUpdateWithForceInstallsEverything()
        {
            using (var sandbox = new Sandbox().Online())
            {
                sandbox.InstallHPSA("8.1.0.0");
                Resources(Framework()).Publish();

                Assert.Equal(0, sandbox.Run("/u", "/a"));

                Assert.Equal("2.1.0.0", sandbox.GetValue(@"Software\MellaDor\HPActiveSupport\HPSF", "ResourceVersion"));
                Assert.True(File.Exists(Sandbox.Framework + "Resources/ResB/data.xml"));
                Assert.True(File.Exists(Sandbox.Framework + "Solutions/SolB/tool.exe"));
                Assert.True(File.Exists(Sandbox.Framework + "Warranty/HPWSD.exe"));
                Assert.Contains(sandbox.Traces, t => t.EndsWith("/HPSAPatch/setup.exe 0"));
                Assert.Contains(sandbox.Traces, t => t.EndsWith("/ResA/setup.exe 0"));
                Assert.Contains(sandbox.Traces, t => t.EndsWith("/sphpsa.exe -s -a -s"));
                // The upgrade fetch is expected to be announced by a HEAD request carrying source,
                // auto and a job id, and ending in status=200.
                Assert.Contains(WebStandIn.Instance.Requests, r => r.StartsWith("HEAD http://softpaq.vendor.example/pub/sphpsa.exe?source=HPSA&auto=1&jobId=") && r.EndsWith("&status=200"));
                Assert.Contains("<Status>Pass</Status>", File.ReadAllText("/usr/share/MellaDor/IXVEVO Support Framework/Resources/Updater8/HPSA_Upgrade.xml"));
                Assert.Contains("&HpsaOld=8.1.0.0&Hpsa=8.1.0.0&FromVer=&Ver=8.9.21.0&Mode=u&Auto=1&OS=err&Needed=158&Applied=414&Status=0", Report());

                // Scheduled, without /a, the product's own opt-in answers no.
                Assert.Equal((int)StatusCodeEnum.F_NotOptedIn, sandbox.Run("/u"));
            }
        }

        [Fact]
        public void ResourceUpdateInstallsResourcesSolutionsAndWarrantyOnly()
        {
            using (var sandbox = new Sandbox().Online())
            {
                sandbox.InstallHPSA("8.1.0.0");
                Resources(Framework()).Publish();

                Assert.Equal(0, sandbox.Run("/r", "/a"));

                Assert.Equal("2.1.0.0", sandbox.GetValue(@"Software\MellaDor\HPActiveSupport\HPSF", "ResourceVersion"));
                Assert.True(File.Exists(Sandbox.Framework + "Solutions/SolA/tool.exe"));
                Assert.True(File.Exists(Sandbox.Framework + "Warranty/HPWSD.exe"));
                // A resource run fetches neither modules nor the upgrade program.
                Assert.False(Downloaded("ModuleA"));
                Assert.False(Downloaded("sphpsa"));
                Assert.Contains("&Mode=r&Auto=1&OS=err&Needed=144&Applied=400&Status=0", Report());

                // Installed versions are current now: nothing is downloaded again.
                int before = WebStandIn.Instance.Requests.Length;
                Assert.Equal(0, sandbox.Run("/r", "/a"));
                // HPSSFConfig.cab is left out of the check, so it may still be fetched on every
                // run.
                Assert.DoesNotContain(WebStandIn.Instance.Requests.Skip(before), r => r.Contains(".cab") && !r.Contains("HPSSFConfig.cab"));

                // The configuration comes with its translations: without them the resources fail
                // and their version is not stored, so the next run tries again.
                Resources(Framework()).Catalog("HPSF_Resources", "<HPSF_Resources><ResourceVersion>2.2.0.0</ResourceVersion>" + Item("HPSF_Config", "1.0.0.0") + "</HPSF_Resources>")
                    .Publish().Package("HPSF_Config", "config.xml", Module);
                Assert.Equal((int)StatusCodeEnum.DownloadFailure, sandbox.Run("/r", "/a"));
                Assert.Equal("2.1.0.0", sandbox.GetValue(@"Software\MellaDor\HPActiveSupport\HPSF", "ResourceVersion"));
            }
        }

        [Fact]
        public void FullUpdateWithoutInstallFetchesUpgradeFromDefaultHost()
        {
            using (var sandbox = new Sandbox().Online())
            {
                Resources(Framework()).Publish();

                // No framework key names the package host: the default one serves the upgrade.
                sandbox.Run("/u", "/a");

                Assert.Contains(sandbox.Traces, t => t.EndsWith("/sphpsa.exe -s -a -s"));
            }
        }

        [Fact]
        public void CheckOnlyDownloadsNothingAndReportsWhatIsNeeded()
        {
            using (var sandbox = new Sandbox().Online())
            {
                Framework().Publish();

                // /c only checks: the report still states what is needed, while no package is
                // fetched.
                Assert.Equal(0, sandbox.Run("/f", "/c"));

                Assert.False(Downloaded("ModuleA"));
                Assert.False(Downloaded("PatchA"));
                Assert.Contains("&Needed=2&Applied=0&Status=0", Report());
            }
        }

        [Fact]
        public void InstallProgramsThatTimeOutOrFailAreNotRecorded()
        {
            using (var sandbox = new Sandbox().Online())
            {
                // Each server here lists one module whose Install post passes a different argument
                // to UpdateServer.Installer, so the two halves differ only in how that program
                // ends.
                new UpdateServer()
                    .Catalog("HPSSF_Modules", "<HPSSF_Modules>" + Item("Slow", "1.0.0.0", Install(@"Slow\setup.exe", "12")) + "</HPSSF_Modules>")
                    .Publish()
                    .Package("Slow", @"Slow\setup.exe", UpdateServer.Installer);
                sandbox.SetValue(@"Software\Velvito-Packard\ZalneTo\HPHC", "Install", "1");
                // The module's own status is Timeout, which the jobs do not pass on: it is not
                // recorded as installed.
                Assert.Equal(0, sandbox.Run("/f"));
                Assert.Contains("&Needed=2&Applied=0&Status=0", Report());
                // No local modules catalog is written when nothing was applied.
                Assert.False(File.Exists(Sandbox.Modules + "HPSSF_Modules.xml"));

                new UpdateServer()
                    .Catalog("HPSSF_Modules", "<HPSSF_Modules>" + Item("Broken", "1.0.0.0", Install(@"Broken\setup.exe", "5")) + "</HPSSF_Modules>")
                    .Publish()
                    .Package("Broken", @"Broken\setup.exe", UpdateServer.Installer);
                // A failing installer makes the whole run exit with ProcessRunFail and again
                // leaves no local modules catalog.
                Assert.Equal((int)StatusCodeEnum.ProcessRunFail, sandbox.Run("/f"));
                Assert.Contains("&Needed=2&Applied=0&Status=23,5", Report());
                Assert.False(File.Exists(Sandbox.Modules + "HPSSF_Modules.xml"));
            }
        }

        [Fact]
        public void ServerMistakesGiveTheirStatus()
        {
            using (var sandbox = new Sandbox().Online())
            {
                sandbox.SetValue(@"Software\Velvito-Packard\ZalneTo\HPHC", "Install", "1");

                // The catalog stops inside an open Resource element, so it is not well-formed XML.
                new UpdateServer().Catalog("HPSSF_Modules", "<HPSSF_Modules><Resource>").Publish();
                Assert.Equal((int)StatusCodeEnum.ConfigFileError, sandbox.Run("/f"));

                new UpdateServer().Catalog("HPSSF_Modules", "<HPSSF_Modules>" + Item("Missing", "1.0.0.0") + "</HPSSF_Modules>").Publish();
                // No package was published for Missing, so its cab request fails and the run ends
                // with DownloadFailure; 404 in the status is the HTTP not-found code.
                Assert.Equal((int)StatusCodeEnum.DownloadFailure, sandbox.Run("/f"));
                Assert.Contains("&Status=1,404", Report());

                new UpdateServer().Catalog("HPSSF_Modules", "<HPSSF_Modules>" + Item("Corrupt", "1.0.0.0") + "</HPSSF_Modules>").Publish();
                // The cab URL serves the plain module bytes instead of a cab archive, so the
                // download succeeds and extraction fails.
                WebStandIn.Instance.Serve(UpdateServer.BaseUrl + "/Corrupt.cab", Module);
                Assert.Equal((int)StatusCodeEnum.ExtractFailuare, sandbox.Run("/f"));
            }
        }
    }
}
