/*
 * Checks the facade behaviour the engine depends on: parsing the master configuration into cycles
 * and runs, with relative paths resolved under the home folder, rotating the log, reading asset
 * facts from lite XML given either inline or as a file, joining paths with slashes, and reading
 * and writing registry values. All tests in the process share one home and its registry values, so
 * each test first restores them through AclmHome.Reset.
 */
using System;
using System.IO;
using System.Linq;
using IXVEVO.ActiveCheckLocalMode.Ccl;
using IXVEVO.ActiveCheckLocalMode.ServiceFacade;
using IXVEVO.ActiveCheckLocalMode.SharedObjects;
using Tests.Shared;
using Xunit;

namespace AclmEngine.Tests
{
    /// <summary>
    /// The facade's rules the engine rests on.
    /// </summary>
    public class FacadeTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test and removes
        /// files earlier tests wrote, such as rotated logs and other.xml.
        /// </summary>
        public FacadeTests()
        {
            AclmHome.Reset();
        }

        [Fact]
        public void MasterConfigurationIsParsedWithPathsUnderItsFolder()
        {
            ActiveCheckDetection detection = ActiveCheckParser.ParseMasterConfiguration(AclmHome.PathOf("Master.config"));

            // The cycles are expected in this order, and the INI and result paths must come back
            // joined to the home folder, since the asserts compare them with AclmHome.PathOf.
            Assert.Equal(new[] { "Collecting standard inventory", "Collecting standard inventory - ProductLine", "Detecting SysID objects" },
                detection.ActiveCheckCycleCollection.Select(c => c.Name));
            ActiveCheckCycle last = detection.ActiveCheckCycleCollection[2];
            Assert.Equal(HPAssetRunTypes.Passive, last.HPAssetRunCollection[0].Type);
            Assert.Equal(AclmHome.PathOf("Config/SysId.ini"), last.HPAssetRunCollection[0].InputINIFile);
            Assert.Equal(AclmHome.PathOf("IssueResult.xml"), last.HPDObjectRun.ResultIssueResultFile);
            Assert.True(last.HPDObjectRun.Append);
            // Append differs per cycle: the third sets it, the first does not, and the second has
            // no HPDObjectRun at all, so callers must allow a null run.
            Assert.False(detection.ActiveCheckCycleCollection[0].HPDObjectRun.Append);
            Assert.Null(detection.ActiveCheckCycleCollection[1].HPDObjectRun);
        }

        [Fact]
        public void LogRotatesPastOneMebibyte()
        {
            string log = AclmHome.PathOf("AclmLog.log");
            // The log is one byte over 1024 * 1024 = 1048576 bytes, so the next write must rotate
            // it; the existing AclmLog_1.log checks that older generations shift up instead of
            // being overwritten.
            File.WriteAllText(log, new string('x', 1024 * 1024 + 1));
            File.WriteAllText(AclmHome.PathOf("AclmLog_1.log"), "older");

            LogUtil.LogMsg("after rotation");

            // After the write, the live log ends with the new message, the 1048577-byte file has
            // become _1, and the earlier _1 has become _2.
            Assert.EndsWith(" - after rotation" + Environment.NewLine, File.ReadAllText(log));
            Assert.Equal(1024 * 1024 + 1, new FileInfo(AclmHome.PathOf("AclmLog_1.log")).Length);
            Assert.Equal("older", File.ReadAllText(AclmHome.PathOf("AclmLog_2.log")));
        }

        [Fact]
        public void AssetGettersReadTheLiteXml()
        {
            // The getters take this XML text directly; each value is read from the element it
            // names, and X86 must be reported as 32-bit.
            string vendor = "<HPAssetLite><Win32_ComputerSystem><Manufacturer>Velvito-Calmelix</Manufacturer></Win32_ComputerSystem>"
                + "<HP_ComputerSystem><SystemID>FD</SystemID><Family>VelviBook</Family></HP_ComputerSystem><Win32_BaseBoard><Product>H8h96</Product></Win32_BaseBoard>"
                + "<Win32_SystemEnclosure><ChassisTypes>10</ChassisTypes></Win32_SystemEnclosure><Win32_Processor><Architecture>X86</Architecture></Win32_Processor></HPAssetLite>";
            Assert.Equal("896", HPAsset.HPAssetGetSysId(vendor));
            Assert.Equal("VelviBook", HPAsset.HPAssetGetProductLine(vendor));
            Assert.Equal("10", HPAsset.HPAssetGetCpcMachineType(vendor));
            Assert.Equal("32-bit", HPAsset.HPAssetGetArchitecture(vendor));
            Assert.True(HPAsset.HPAssetIsHPMachine(vendor));

            string other = "<HPAssetLite><Win32_ComputerSystem><Manufacturer>Other Inc.</Manufacturer></Win32_ComputerSystem><Win32_Processor><Architecture>x64</Architecture></Win32_Processor></HPAssetLite>";
            // Here the getters receive a file path instead of XML, so they must load the file;
            // this manufacturer yields MultiVendor, and x64 maps to 64-bit.
            File.WriteAllText(AclmHome.PathOf("other.xml"), other);
            Assert.Equal("MultiVendor", HPAsset.HPAssetGetSysId(AclmHome.PathOf("other.xml")));
            Assert.Equal("64-bit", HPAsset.HPAssetGetArchitecture(AclmHome.PathOf("other.xml")));
            Assert.False(HPAsset.HPAssetIsHPMachine(other));
        }

        [Fact]
        public void PathsAreJoinedWithSlashes()
        {
            // Backslashes become forward slashes, a trailing separator is not doubled, and the
            // leading double backslash of the share path is dropped.
            Assert.Equal("C:/Tools/x.exe", PathHelper.Combine(@"C:\Tools\", "x.exe"));
            Assert.Equal("server/share", PathHelper.Combine(@"\\server\share"));
            Assert.Equal("/opt/aclm/bin/x.exe", PathHelper.Combine("/opt/aclm/", @"bin\x.exe"));
        }

        [Fact]
        public void RegistryValuesAreReadAndWrittenUnderSoftware()
        {
            // WriteReg takes a key relative to SOFTWARE in the local machine hive, while ReadReg
            // accepts either a full path ending in the value name, matched here despite the
            // different case, or a key plus a value name.
            Assert.True(RegistryHelper.WriteReg(@"Velvito-Calmelix\CPSS8\ActiveCheck", "Progress", "42"));
            Assert.Equal("42", RegistryHelper.ReadReg(@"HKEY_LOCAL_MACHINE\SOFTWARE\Velvito-Calmelix\CPSS8\ActiveCheck\PROGRESS"));
            // PATH under this key was set to the home folder by AclmHome's static constructor.
            Assert.Equal(AclmHome.Home, RegistryHelper.ReadReg(@"Velvito-Calmelix\CPSS8\ActiveCheck", "PATH"));
            // A value that does not exist comes back null or empty rather than throwing.
            Assert.True(string.IsNullOrEmpty(RegistryHelper.ReadReg(@"Velvito-Calmelix\CPSS8\ActiveCheck", "Missing")));
        }
    }
}
