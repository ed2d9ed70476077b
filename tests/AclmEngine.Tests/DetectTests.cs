/*
 * Runs DetectManager.Detect against a freshly reset sample ACLM home and checks the progress
 * percentages, the completion arguments, the XML files and the registry values it leaves behind.
 * Each test collects progress and completion through the manager's events into the instance
 * fields. Test parallelization is off for the assembly, and every test uses the same AclmHome
 * folder, the same registry keys and the same run lock.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using IXVEVO.ActiveCheckLocalMode.Ccl;
using IXVEVO.ActiveCheckLocalMode.DetectEngine;
using IXVEVO.ActiveCheckLocalMode.ServiceFacade;
using Microsoft.Win32;
using Tests.Shared;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AclmEngine.Tests
{
    /// <summary>
    /// DetectManager.Detect on the sample ACLM home with the stand-in hpasset and hpdobject.
    /// </summary>
    public class DetectTests
    {
        /// <summary>
        /// Holds the percentages in the order the events fire, across every Detect in a test, so a
        /// test that runs Detect twice must clear the list in between.
        /// </summary>
        private readonly List<int> _progress = new List<int>();
        /// <summary>
        /// Holds the last completion event and stays null when Detect returns without raising one,
        /// as it does under a held run lock.
        /// </summary>
        private ACLMCompletedEventArgs _completed;

        public DetectTests()
        {
            // xUnit builds a new instance for each test, so every test starts from a reset home
            // and empty fields.
            AclmHome.Reset();
        }

        private void Detect()
        {
            DetectManager manager = new DetectManager();
            manager.DetectProgressChanged += (s, e) => _progress.Add(e.ProgressPercentage);
            manager.DetectCompleted += (s, e) => _completed = e;
            manager.Detect();
        }

        private static string[] Issues()
        {
            return XElement.Load(AclmHome.PathOf("IssueResult.xml")).Elements("ISSUE").Select(i => (string)i.Attribute("ID")).ToArray();
        }

        [Fact]
        public void DetectRunsTheCyclesAndWritesIssueResult()
        {
            File.WriteAllText(AclmHome.PathOf("FilteredObjects.xml"), "<EXCLUSIONLIST><OBJECT ID=\"A\"/></EXCLUSIONLIST>");
            File.WriteAllText(AclmHome.PathOf("ExclusionList.xml"), "<EXCLUSIONLIST><OBJECT ID=\"B\"/></EXCLUSIONLIST>");
            // Files that have the names of the inventory's write check are not its scratch files.
            for (int i = 0; i < 10; i++) File.WriteAllText(AclmHome.PathOf("Inventory.xm" + i), "kept");

            Detect();

            // Each value arrives twice. With two cycles the steps are 0, 50 and 100. With three
            // cycles (below) they are 0, 33, 66 and 100, where 33 and 66 are thirds of 100 with
            // the fraction dropped.
            Assert.Equal(new[] { 0, 0, 50, 50, 100, 100 }, _progress);
            Assert.Null(_completed.Error);
            Assert.False(_completed.Cancelled);
            // The second cycle appended to what the first wrote.
            Assert.Equal(new[] { "ACLM-1001", "ACLM-1002", "ACLM-2001" }, Issues());
            Assert.Equal("3", (string)XElement.Load(AclmHome.PathOf("IssueResult.xml")).Attribute("Detected"));
            Assert.Equal("Velvito-Calmelix", XmlHelper.GetValue(AclmHome.PathOf("Inventory.xml"), "Win32_ComputerSystem", "Manufacturer"));
            // Without AnalysisStep set, no product line cycle runs, so there are only two cycles
            // and no ProductLine.xml.
            Assert.False(File.Exists(AclmHome.PathOf("ProductLine.xml")));
            // The objects A and B, one from FilteredObjects.xml and one from ExclusionList.xml,
            // both end up in ExclusionData.xml.
            Assert.Equal(2, XElement.Load(AclmHome.PathOf("ExclusionData.xml")).Elements("OBJECT").Count());
            Assert.Equal("kept", File.ReadAllText(AclmHome.PathOf("Inventory.xm0")));
            using (RegistryKey metrics = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Velvito-Calmelix\CPSS8\ActiveCheck"))
            {
                Assert.Equal("V896D", metrics.GetValue("SYSID"));
                Assert.Equal("64-bit", metrics.GetValue("ARCHITECTURE"));
            }

            // Analysis step 10 keeps the product line cycle.
            AclmHome.SetValue(@"SOFTWARE\MellaDor\HPActiveSupport\HPSF\Progress", "AnalysisStep", "10");
            _progress.Clear();
            Detect();
            Assert.Equal(new[] { 0, 0, 33, 33, 66, 66, 100, 100 }, _progress);
            Assert.True(File.Exists(AclmHome.PathOf("ProductLine.xml")));
        }

        [Fact]
        public void CancelBeforeTheRunKeepsEarlierResults()
        {
            File.WriteAllText(AclmHome.PathOf("IssueResult.xml"), "<ISSUERESULT Detected=\"1\"><ISSUE ID=\"OLD\"/></ISSUERESULT>");
            // Cancel is set before the run, so Detect must end cancelled, raise no progress event
            // and leave the earlier IssueResult.xml as it was.
            AclmHome.SetValue(@"SOFTWARE\MellaDor\CPSS8\ActiveCheck", "Cancel", "True");

            // Short-lived processes about: one that ends while the cancel looks for the tools to
            // end must not fail the run.
            bool done = false;
            // Each loop starts /bin/true and waits for it, so processes keep appearing and ending
            // throughout the ten runs.
            Thread churn = new Thread(() => { while (!done) Process.Start("/bin/true").WaitForExit(); });
            churn.Start();
            try
            {
                // Ten runs give more chances for a process to end just as the cancel looks at it,
                // and each run must report Cancelled without an Error.
                for (int run = 0; run < 10; run++)
                {
                    _completed = null;
                    Detect();

                    Assert.True(_completed.Cancelled);
                    Assert.Null(_completed.Error);
                }
            }
            finally
            {
                // Ends the churn loop and waits for the thread even when an assertion has failed.
                done = true;
                churn.Join();
            }
            Assert.Empty(_progress);
            Assert.Equal(new[] { "OLD" }, Issues());
        }

        [Fact]
        public void CancelSeenAtACycleStartKeepsEarlierResults()
        {
            File.WriteAllText(AclmHome.PathOf("IssueResult.xml"), "<ISSUERESULT Detected=\"1\"><ISSUE ID=\"OLD\"/></ISSUERESULT>");
            DetectManager manager = new DetectManager();
            // Set when the first cycle's issue detection has written its result.
            manager.DetectProgressChanged += (s, e) =>
            {
                // 50 marks the end of the first of two cycles, so the cancel is seen at the second
                // cycle's start. Afterwards only OLD must remain in IssueResult.xml.
                if (e.ProgressPercentage == 50) AclmHome.SetValue(@"SOFTWARE\MellaDor\CPSS8\ActiveCheck", "Cancel", "True");
            };
            manager.DetectCompleted += (s, e) => _completed = e;

            manager.Detect();

            Assert.True(_completed.Cancelled);
            Assert.Equal(new[] { "OLD" }, Issues());
        }

        [Fact]
        public void UnsignedDetectionToolIsRefused()
        {
            // Replaces the detection tool with another program from the test output. Detect must
            // then fail with HPDObjectFailedException and write no IssueResult.xml.
            File.Copy(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "TraceProgram.exe"), AclmHome.PathOf("hpdobject.exe"), true);

            Detect();

            Assert.IsType<HPDObjectFailedException>(_completed.Error);
            Assert.False(File.Exists(AclmHome.PathOf("IssueResult.xml")));
        }

        [Fact]
        public void RunLockKeepsOutSecondCallerWithoutReleasingIt()
        {
            // Takes the run lock as another caller would. Detect must return without raising any
            // event and must not free the lock, so a second Lock still fails.
            Assert.True(SemHelper.Lock(ACLMConstants.ACLMRunningSemFileConstant));
            try
            {
                Detect();
                Assert.Null(_completed);
                Assert.Empty(_progress);
                Assert.False(SemHelper.Lock(ACLMConstants.ACLMRunningSemFileConstant));
            }
            finally
            {
                SemHelper.UnLock(ACLMConstants.ACLMRunningSemFileConstant);
            }
            // Once released, the lock can be taken again. It is freed at once so that later tests
            // can take it.
            Assert.True(SemHelper.Lock(ACLMConstants.ACLMRunningSemFileConstant));
            SemHelper.UnLock(ACLMConstants.ACLMRunningSemFileConstant);
        }
    }
}
