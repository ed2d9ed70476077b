using System;
using System.Diagnostics;
using System.IO;

namespace Tests.Shared
{
    /// <summary>
    /// The loopback web stand-in of stubs/webstandin: the one .ci/run started (WEBSTANDIN_PROXY,
    /// _ROOT, _LOG, _CA), else one started here for this test run and ended with it.
    /// </summary>
    internal sealed class WebStandIn
    {
        public static readonly WebStandIn Instance = new WebStandIn();

        public readonly string Proxy, Root, Log, CA;

        private WebStandIn()
        {
            Proxy = Environment.GetEnvironmentVariable("WEBSTANDIN_PROXY");
            if (!string.IsNullOrEmpty(Proxy))
            {
                Root = Environment.GetEnvironmentVariable("WEBSTANDIN_ROOT");
                Log = Environment.GetEnvironmentVariable("WEBSTANDIN_LOG");
                CA = Environment.GetEnvironmentVariable("WEBSTANDIN_CA");
                return;
            }
            string dir = Path.Combine(Path.GetTempPath(), "webstandin-" + Guid.NewGuid().ToString("N"));
            Root = Path.Combine(dir, "root");
            Log = Path.Combine(dir, "requests.log");
            CA = Path.Combine(dir, "state", "ca.pem");
            Directory.CreateDirectory(Root);
            Process server = StartStandIn("webstandin/webstandin.py", string.Format("--root \"{0}\" --state \"{1}\" --log \"{2}\"",
                Root, Path.Combine(dir, "state"), Log), out Proxy);
            EventHandler end = (s, e) =>
            {
                if (!server.HasExited) server.Kill();
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            };
            AppDomain.CurrentDomain.DomainUnload += end;
            AppDomain.CurrentDomain.ProcessExit += end;
        }

        /// <summary>
        /// Starts the Python stand-in stubs/script with the arguments; url is the loopback address
        /// of the port it prints first.
        /// </summary>
        public static Process StartStandIn(string script, string arguments, out string url)
        {
            Process server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(RepositoryRoot, "stubs", script) + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            url = "http://127.0.0.1:" + server.StandardOutput.ReadLine();
            return server;
        }

        public static string RepositoryRoot
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "SupportFramework.sln")))
                {
                    dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                }
                return dir;
            }
        }

        /// <summary>
        /// Empties the served folders and the request log.
        /// </summary>
        public void Clear()
        {
            foreach (string host in Directory.GetDirectories(Root))
            {
                Directory.Delete(host, true);
            }
            File.WriteAllText(Log, string.Empty);
        }

        public string[] Requests
        {
            get { return File.Exists(Log) ? File.ReadAllLines(Log) : new string[0]; }
        }

        /// <summary>
        /// Writes a file the stand-in serves at url.
        /// </summary>
        public void Serve(string url, byte[] content)
        {
            Uri uri = new Uri(url);
            string file = Path.Combine(Root, uri.Host, uri.AbsolutePath.TrimStart('/'));
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, content);
        }
    }
}
