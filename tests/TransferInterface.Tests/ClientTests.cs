/*
 * Calls the transfer library in-process, with a CPS configuration written to a per-test temp
 * folder that the library is forced to read from cache. The tests check that configuration flags
 * refuse authentication at increasing intervention levels, that the retry backlog drops its oldest
 * files to stay under BacklogSize, and that the Hadoop and cloud clients manage remote files and
 * tokens against a local StorageStandIn server. Every path a test uses sits under _folder, which
 * Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVEVO.Smarttce.TransferInterface;
using IXVEVO.Smarttce.TransferInterface.AuthControl;
using Xunit;

namespace TransferInterface.Tests
{
    /// <summary>
    /// The library called in this process, with its CPS configuration cached beforehand.
    /// </summary>
    public class ClientTests : IDisposable
    {
        /// <summary>
        /// The GUID makes the folder unique, and xUnit creates one instance per test, so no two
        /// tests share CPS, client or backlog folders.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "client-" + Guid.NewGuid().ToString("N"));

        static ClientTests()
        {
            // With log4net loaded the library logs through it (unconfigured: nowhere) instead of
            // writing its own log under the user's folders.
            log4net.LogManager.GetLogger(typeof(ClientTests));
        }

        public void Dispose()
        {
            // xUnit calls Dispose after every test, failing ones included; the delete is
            // recursive.
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Writes the configuration as config.xml under cps/SmartTest/2.0, the same name and
        /// version set on the properties, and CpsForceCached makes the library read it from there.
        /// It returns the same object, so tests can build the properties inline for either property
        /// type.
        /// </summary>
        private T Properties<T>(T properties, string config) where T : TransferInterfaceProperties
        {
            properties.CpsApplicationName = "SmartTest";
            properties.CpsApplicationVersion = "2.0";
            properties.CpsBaseFolder = Path.Combine(_folder, "cps");
            properties.CpsForceCached = true;
            properties.CloudClientBaseFolder = Path.Combine(_folder, "client");
            Directory.CreateDirectory(Path.Combine(_folder, "cps/SmartTest/2.0"));
            System.IO.File.WriteAllText(Path.Combine(_folder, "cps/SmartTest/2.0/config.xml"), config);
            return properties;
        }

        /// <summary>
        /// Each named flag becomes a CfgLabel set to true; BacklogSize is always 1, and with no
        /// flags the configuration refuses nothing.
        /// </summary>
        private static string Config(params string[] trueFlags)
        {
            return "<cfg:Configuration xmlns:cfg=\"http://cfgsvc.config.example/cfg/\">"
                + string.Concat(trueFlags.Select(f => "<cfg:CfgLabel name=\"" + f + "\">true</cfg:CfgLabel>"))
                + "<cfg:CfgLabel name=\"BacklogSize\">1</cfg:CfgLabel></cfg:Configuration>";
        }

        /// <summary>
        /// Writes a zero-filled file of the given length and returns its path. Because this method
        /// is named File, it hides System.IO.File inside the class, which is why the full name is
        /// used elsewhere.
        /// </summary>
        private string File(string name, int bytes)
        {
            Directory.CreateDirectory(Path.Combine(_folder, "files"));
            string path = Path.Combine(_folder, "files", name);
            System.IO.File.WriteAllBytes(path, new byte[bytes]);
            return path;
        }

        [Fact]
        public void ConfigurationFlagsRefuseByLevelInOrder()
        {
            // Each level is paired with the flags that should cause it; with all three flags set,
            // the exception must report UNINSTALL, the strictest level among them.
            var cases = new Dictionary<ControlInterventionLevel, string[]>
            {
                { ControlInterventionLevel.UNINSTALL, new[] { "TransferDataHold", "TransferDataStop", "AppUninstall" } },
                { ControlInterventionLevel.STOP, new[] { "TransferDataHold", "TransferDataStop" } },
                { ControlInterventionLevel.HOLD, new[] { "TransferDataHold" } },
            };
            foreach (var level in cases)
            {
                var refused = Assert.Throws<AuthControlException>(() => AuthController.DoAuthentication(Properties(new HadoopProperties(), Config(level.Value))));
                Assert.Equal(level.Key, refused.InterventionLevel);
            }
            // With no flags set, authentication must return without throwing.
            AuthController.DoAuthentication(Properties(new HadoopProperties(), Config()));
        }

        [Fact]
        public void BacklogDropsOldestFilesToStayUnderItsSize()
        {
            var folders = new FolderManager(Properties(new HadoopProperties(), Config()), typeof(ClientTests));
            // Each file is 400 * 1024 = 409600 bytes. Two files total 819200 bytes, while three
            // would total 1228800 and exceed the 1 MB backlog, so one must be dropped.
            string first = File("first.bin", 400 * 1024), second = File("second.bin", 400 * 1024), third = File("third.bin", 400 * 1024);
            foreach (string file in new[] { first, second, third })
            {
                Assert.True(folders.CopyToRetryLater(file));
                // 20 ms is longer than the one-hundredth-of-a-second naming step, so each copy
                // gets its own timestamp and the oldest can be told apart.
                System.Threading.Thread.Sleep(20);
            }

            // 1 MB holds two of them; the oldest went.
            Assert.Equal(new[] { "second.bin", "third.bin" }, folders.BacklogFiles.Select(Path.GetFileName).OrderBy(f => f));
            // Copying third.bin again still succeeds, and the new copy gets a timestamped name
            // starting with third_, next to the existing third.bin.
            Assert.True(folders.CopyToRetryLater(third));
            Assert.Contains(folders.BacklogFiles, f => Path.GetFileName(f).StartsWith("third_"));

            // Copies within one hundredth of a second get the same name: only those made say so.
            string small = File("small.csv", 1);
            // CopyToRetryLater may return false when names collide, so the number of true returns
            // is compared with the files actually present rather than with 5.
            int copied = Enumerable.Range(0, 5).Count(i => folders.CopyToRetryLater(small));
            Assert.Equal(folders.BacklogFiles.Count(f => Path.GetFileName(f).StartsWith("small")), copied);
        }

        [Fact]
        public void HadoopClientManagesRemoteFiles()
        {
            using (var storage = new StorageStandIn())
            {
                // The endpoint needs its trailing slash; remote files land under the server's
                // hdfs/smarttce folder, as the blocked path below shows.
                var properties = Properties(new HadoopProperties { HdfsEndpoint = storage.Url + "/", HdfsUser = "smarttce" }, Config());
                using (StorageClient client = new ConnectionBuilder().SetHadoopProperties(properties).Build(ConnectionPolicy.HADOOP))
                {
                    Assert.Equal(new List<string> { "reports" }, client.ListContainers());
                    // The accented name with spaces and parentheses is stored as
                    // Resume_final_1.pdf, with the accent dropped, spaces turned into underscores
                    // and parentheses removed.
                    Assert.True(client.UploadFile("reports", new FileInfo(File("Résumé final (1).pdf", 10))));
                    Assert.True(client.FileExists("reports", "Resume_final_1.pdf"));
                    // RenameFile takes full paths from the root, while the other calls take a
                    // container and a file name.
                    Assert.True(client.RenameFile("/reports/Resume_final_1.pdf", "/reports/renamed.pdf"));
                    Assert.Equal(new List<string> { "renamed.pdf" }, client.ListFiles("reports"));
                    Assert.True(client.DeleteFile("reports", "renamed.pdf"));
                    Assert.False(client.FileExists("reports", "renamed.pdf"));

                    // The missing file is skipped, and kept.csv still goes into the backlog.
                    client.MoveMultipleFilesToBacklog(new List<string> { File("kept.csv", 3), Path.Combine(_folder, "missing.csv") });
                    Assert.Equal(new[] { "kept.csv" }, client.FolderManager.BacklogFiles.Select(Path.GetFileName));
                    // A failed flush (a file where the folder should be) leaves the backlog as it was.
                    System.IO.File.WriteAllText(Path.Combine(storage.Data, "hdfs/smarttce/blocked"), "");
                    Assert.False(client.FlushFailedFiles("blocked"));
                    Assert.Equal(new[] { "kept.csv" }, client.FolderManager.BacklogFiles.Select(Path.GetFileName));
                    // Flushing to reports uploads the backlog file, and afterwards kept.csv is
                    // expected in the remote listing.
                    Assert.True(client.FlushFailedFiles("reports"));
                    Assert.Equal(new List<string> { "kept.csv" }, client.ListFiles("reports"));

                    // Moved, not copied, when asked.
                    string moved = File("moved.csv", 3);
                    // The final true asks for a move, so the local file must be gone after the
                    // upload.
                    Assert.True(client.UploadMultipleFiles("reports", new List<string> { moved }, 1, true));
                    Assert.False(System.IO.File.Exists(moved));
                }
            }
        }

        [Fact]
        public void HPCloudRenewsItsTokenWithinAnHourOfExpiry()
        {
            // Tokens are issued for 30 minutes, which is already within the one-hour renewal
            // window.
            using (var storage = new StorageStandIn(tokenMinutes: 30))
            {
                var properties = Properties(new HPCloudProperties
                {
                    HpCloudIdentityEndpoint = storage.Url, HpCloudObjectStorageEndpoint = storage.Url + "/swift",
                    HpCloudTenantId = "tenant", HpCloudAccessKey = "access", HpCloudSecretKey = "secret",
                }, Config());
                // No Hadoop properties: the fallback policy goes straight to the cloud.
                using (StorageClient client = new ConnectionBuilder().SetHPCloudProperties(properties).Build(ConnectionPolicy.HADOOP_THEN_HP_CLOUD))
                {
                    client.ListContainers();
                    client.ListFiles("reports");
                }
                // Three token requests are expected across building the client and the two calls,
                // because a 30-minute token is always within an hour of expiry and so is renewed
                // each time.
                Assert.Equal(3, storage.Requests.Count(r => r == "POST /v2.0/tokens"));
            }
        }
    }
}
