/*
 * Starts the storage server script for one test, with its data folder and request log under a temp
 * Root, and answers questions about what the server received. Stored lists files relative to a
 * data subfolder, Requests reads the log, and Settings produces client settings that point every
 * connection at Url. Dispose kills the server and deletes Root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Tests.Shared;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TransferInterface.Tests
{
    /// <summary>
    /// A run of stubs/storagestandin for one test: WebHDFS, the HPCloud token service and object
    /// store, and Apollo on one loopback port, storing what they get under Data.
    /// </summary>
    internal sealed class StorageStandIn : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "storage-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        private readonly Process _server;

        public StorageStandIn(int tokenMinutes = 720)
        {
            // Stored calls GetFiles on these folders, which throws on a missing directory, so they
            // are created before anything is uploaded.
            Directory.CreateDirectory(Path.Combine(Data, "hdfs/smarttce/reports"));
            Directory.CreateDirectory(Path.Combine(Data, "swift/reports"));
            _server = WebStandIn.StartStandIn("storagestandin/storage_standin.py",
                string.Format("--data \"{0}\" --log \"{1}\" --token-minutes {2}", Data, Log, tokenMinutes), out Url);
        }

        public string Data { get { return Path.Combine(Root, "data"); } }
        public string Log { get { return Path.Combine(Root, "requests.log"); } }

        public string[] Requests
        {
            get { return File.Exists(Log) ? File.ReadAllLines(Log) : new string[0]; }
        }

        public string[] Stored(string folder)
        {
            string dir = Path.Combine(Data, folder);
            // Strips the folder and its separator and includes nested files:
            // data/swift/reports/pieces/big.bin.001 asked for as swift/reports becomes
            // pieces/big.bin.001.
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(f => f.Substring(dir.Length + 1)).OrderBy(f => f).ToArray();
        }

        /// <summary>
        /// The settings of every connection to this stand-in, for a client under baseFolder.
        /// </summary>
        public string Settings(string baseFolder, string apolloSecret = "apollo-secret")
        {
            // Lines are key=value joined by newlines. HdfsEndpoint and AdpEndpoint end in a slash,
            // and only the apolloSecret value can change per call.
            return string.Join("\n",
                "CpsApplicationName=SmartExample", "CpsApplicationVersion=1.0",
                "CpsBaseFolder=" + Path.Combine(baseFolder, "cps"), "CloudClientBaseFolder=" + Path.Combine(baseFolder, "client"),
                "HdfsEndpoint=" + Url + "/", "HdfsUser=smarttce",
                "HpCloudIdentityEndpoint=" + Url, "HpCloudObjectStorageEndpoint=" + Url + "/swift",
                "HpCloudTenantId=tenant", "HpCloudAccessKey=access", "HpCloudSecretKey=secret",
                "AdpEndpoint=" + Url + "/", "AdpApplication=reports", "AdpUid=device-1", "AdpStructured=false", "AdpContent=text",
                "AdpSecretKey=" + apolloSecret);
        }

        public void Dispose()
        {
            _server.Kill();
            _server.Dispose();
            Directory.Delete(Root, true);
        }
    }
}
