using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Tests.Shared;
using Xunit;

namespace TransferInterface.Tests
{
    /// <summary>
    /// The library's example, started as a program: it reads the CPS configuration from the config
    /// service on the web stand-in and transfers files to the storage stand-in.
    /// </summary>
    public class ExampleTests : IDisposable
    {
        private const string ConfigUrl = "https://cs.configservice.example/config-service/get_config";
        /// <summary>
        /// A new GUID per instance keeps the folders of separate tests apart, and xUnit builds one
        /// instance per test, so each test starts from the constructor's files.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "example-" + Guid.NewGuid().ToString("N"));
        private readonly StorageStandIn _storage = new StorageStandIn();
        private string _output;

        public ExampleTests()
        {
            Directory.CreateDirectory(Path.Combine(_folder, "home"));
            // The name has a space and an accented letter, and the body uses CRLF, so tests can
            // check name cleaning and the line endings of what gets stored.
            File.WriteAllText(Path.Combine(_folder, "report one é.csv"), "a,b\r\n1,2\r\n");
            File.WriteAllText(Path.Combine(_folder, "report2.csv"), "c,d\n");
            WebStandIn.Instance.Clear();
            Serve(hold: false);
            // This runs before any test, so the HOME that Start passes already trusts the CA when
            // the example first fetches its configuration over HTTPS.
            Start("cert-sync", "--quiet --user \"" + WebStandIn.Instance.CA + "\"");
        }

        public void Dispose()
        {
            _storage.Dispose();
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Builds the configuration XML with a fixed expiration label, a backlog size (10 by
        /// default) and TransferDataHold written as true or false.
        /// </summary>
        internal static string Config(bool hold, int backlogMegabytes = 10)
        {
            return "<cfg:Configuration xmlns:cfg=\"http://cfgsvc.config.example/cfg/\">"
                + "<cfg:CfgLabel name=\"DaysBeforeCPSExpiration\">7</cfg:CfgLabel>"
                + "<cfg:CfgLabel name=\"BacklogSize\">" + backlogMegabytes + "</cfg:CfgLabel>"
                + "<cfg:CfgLabel name=\"TransferDataHold\">" + (hold ? "true" : "false") + "</cfg:CfgLabel></cfg:Configuration>";
        }

        private static void Serve(bool hold)
        {
            WebStandIn.Instance.Serve(ConfigUrl, Encoding.UTF8.GetBytes(Config(hold)));
        }

        private int Start(string program, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = _folder,
            };
            // HOME points at the folder where cert-sync stored the CA trust, so the child sees
            // that trust and no user files.
            start.EnvironmentVariables["HOME"] = Path.Combine(_folder, "home");
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["http_proxy"] = WebStandIn.Instance.Proxy;
            start.EnvironmentVariables["https_proxy"] = WebStandIn.Instance.Proxy;
            start.EnvironmentVariables["no_proxy"] = "127.0.0.1";
            using (Process process = Process.Start(start))
            {
                // Only standard output is redirected, and it is read to the end before WaitForExit
                // so a full pipe cannot block the child.
                _output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private int Example(string settings, params string[] args)
        {
            File.WriteAllText(Path.Combine(_folder, "settings.txt"), settings);
            string example = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TransferExample.exe");
            // The arguments are mode, remote folder and file names, each quoted so names with
            // spaces stay one argument. settings.txt resolves against the working directory set in
            // Start.
            return Start("mono", "\"" + example + "\" settings.txt " + string.Join(" ", args.Select(a => "\"" + a + "\"")));
        }

        private string Client(string folder)
        {
            return Path.Combine(_folder, "client", folder);
        }

        [Fact]
        public void HadoopUploadCleansNamesAndRenamesCollisions()
        {
            string settings = _storage.Settings(_folder);
            Assert.Equal(0, Example(settings, "HADOOP", "reports", "report one é.csv", "report2.csv"));
            Assert.Contains("Connection: HDFS", _output);
            Assert.Equal(0, Example(settings, "HADOOP", "reports", "report2.csv"));

            string[] stored = _storage.Stored("hdfs/smarttce/reports");
            Assert.Equal(3, stored.Length);
            Assert.Equal("report_one_e.csv", stored[0]);
            Assert.Equal("report2.csv", stored[1]);
            // The second upload of report2.csv collides with the first and is expected under
            // report2_ plus a suffix of digit groups, so the store ends with three files.
            Assert.Matches(@"^report2_\d{4}(-\d\d){5}-\d{3}\.csv$", stored[2]);
            // One log line per uploaded file across both runs: two from the first run, one from
            // the second.
            Assert.Equal(3, File.ReadAllLines(Path.Combine(Client("logs"), "uploaded_files.log")).Length);
            // Downloaded once through the config service, then used from the cache.
            Assert.Single(WebStandIn.Instance.Requests, r => r.StartsWith("GET " + ConfigUrl + "?app_name=SmartExample&app_version=1.0"));
            Assert.True(File.Exists(Path.Combine(_folder, "cps/SmartExample/1.0/config.xml")));
        }

        [Fact]
        public void HadoopThenHPCloudFallsBackWhenHdfsIsDown()
        {
            byte[] big = new byte[2500000];
            new Random(1).NextBytes(big);
            File.WriteAllBytes(Path.Combine(_folder, "big.bin"), big);
            // Only the HDFS endpoint is moved off the storage server; the trailing slash from
            // Settings stays after the replaced prefix.
            string settings = _storage.Settings(_folder).Replace("HdfsEndpoint=" + _storage.Url, "HdfsEndpoint=http://127.0.0.1:9");

            // Without the fallback no connection is made.
            Assert.Equal(3, Example(settings, "HADOOP", "reports", "report2.csv"));
            Assert.Contains("No connection", _output);

            Assert.Equal(0, Example(settings, "HADOOP_THEN_HP_CLOUD", "reports", "report2.csv", "big.bin"));

            Assert.Contains("Connection: HP_CLOUD", _output);
            // The large file is expected both whole and as three numbered pieces under pieces/, in
            // the order Stored returns.
            Assert.Equal(new[] { "big.bin", "pieces/big.bin.001", "pieces/big.bin.002", "pieces/big.bin.003", "report2.csv" }, _storage.Stored("swift/reports"));
            Assert.Contains(_storage.Requests, r => r.StartsWith("PUT /swift/reports/big.bin"));
        }

        [Fact]
        public void FailedApolloUploadIsKeptOnceAndSentByTheNextRun()
        {
            // A wrong secret makes the APOLLO upload exit with 1, and both files are then expected
            // as copies in the client's retry-later folder.
            Assert.Equal(1, Example(_storage.Settings(_folder, "wrong"), "APOLLO", "reports", "report2.csv", "report one é.csv"));
            Assert.Equal(new[] { "report one é.csv", "report2.csv" }, Directory.GetFiles(Client("retry-later")).Select(Path.GetFileName).OrderBy(f => f));

            Assert.Equal(0, Example(_storage.Settings(_folder), "APOLLO", "reports"));

            Assert.Empty(Directory.GetFiles(Client("retry-later")));
            // The stored bodies are expected without CR and without the final line break the local
            // files have.
            Assert.Equal(new[] { "a,b\n1,2", "c,d" }, _storage.Stored("apollo/reports").Select(f => File.ReadAllText(Path.Combine(_storage.Data, "apollo/reports", f))).OrderBy(c => c));
        }

        [Fact]
        public void HoldInConfigurationRefusesTransfers()
        {
            Serve(hold: true);

            Assert.Equal(2, Example(_storage.Settings(_folder), "HADOOP", "reports", "report2.csv"));

            Assert.Contains("Refused (HOLD)", _output);
            Assert.Empty(_storage.Stored("hdfs/smarttce/reports"));
        }
    }
}
