using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Tests.Shared;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace VelriFen.Tests
{
    /// <summary>
    /// Throwaway machine state for runs of VelriFen.exe under Mono: its own registry, home, temp
    /// and task folders, and a loopback proxy address. The updater's own folders start at the file
    /// system root under Mono; those this sandbox finds missing are removed again.
    /// </summary>
    internal sealed class Sandbox : IDisposable
    {
        private static readonly string[] MachineFolders = { "/Velvito-Packard", "/usr/share/MellaDor" };
        /// <summary>
        /// One flag per MachineFolders entry, filled in the constructor before any run can create
        /// the folders.
        /// </summary>
        private readonly bool[] _existed = new bool[MachineFolders.Length];

        public readonly string Root = Path.Combine(Path.GetTempPath(), "velrifen-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Defaults to a loopback port that was free a moment ago and has no listener, so runs that
        /// were not put Online reach no server.
        /// </summary>
        public string Proxy = "http://127.0.0.1:" + ClosedPort();
        public string Output = string.Empty;
        /// <summary>
        /// Extra variables for the child. Start applies them after its own, so they override a
        /// default of the same name.
        /// </summary>
        public readonly System.Collections.Generic.Dictionary<string, string> Environment = new System.Collections.Generic.Dictionary<string, string>();

        public const string Modules = "/Velvito-Packard/HP Support Solutions/Modules/";
        public const string Framework = "/Velvito-Packard/HP Support Framework/";

        public Sandbox()
        {
            foreach (string dir in new[] { "reg", "home", "tmp", "tasks" })
            {
                Directory.CreateDirectory(Path.Combine(Root, dir));
            }
            for (int i = 0; i < MachineFolders.Length; i++)
            {
                _existed[i] = Directory.Exists(MachineFolders[i]);
            }
        }

        public string Temp { get { return Path.Combine(Root, "tmp"); } }
        public string TraceLog { get { return Path.Combine(Root, "trace.log"); } }

        public string[] Traces
        {
            get { return File.Exists(TraceLog) ? File.ReadAllLines(TraceLog) : new string[0]; }
        }

        /// <summary>
        /// Runs go through the web stand-in, whose CA this home trusts, to the update server;
        /// the unzip stand-in sits beside the updater.
        /// </summary>
        public Sandbox Online()
        {
            Proxy = WebStandIn.Instance.Proxy;
            ProcessStartInfo sync = new ProcessStartInfo("cert-sync", "--quiet --user \"" + WebStandIn.Instance.CA + "\"") { UseShellExecute = false };
            sync.EnvironmentVariables["HOME"] = Path.Combine(Root, "home");
            using (Process process = Process.Start(sync))
            {
                process.WaitForExit();
            }
            SetValue(@"Software\MellaDor\HPSATest", "UpdaterServer", UpdateServer.Host);
            Directory.CreateDirectory(Modules);
            // The overwrite flag lets the copy succeed when unzip.exe is already in Modules.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "unzip.exe"), Modules + "unzip.exe", true);
            // Returns the same sandbox, so a test can write new Sandbox().Online() in its using
            // statement.
            return this;
        }
        public string Tasks { get { return Path.Combine(Root, "tasks"); } }

        public static string Exe { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VelriFen.exe"); } }

        private static int ClosedPort()
        {
            // Port 0 lets the system pick a free loopback port; stopping the listener right away
            // leaves that port with nothing listening.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private string KeyFile(string hive, string keyPath)
        {
            // CurrentUser keys live under the home's .mono/registry, and other hives live under
            // reg, which Start passes as MONO_REGISTRY_PATH. The key path is lowercased with
            // slashes: LocalMachine with Software\MellaDor\HPSSF gives
            // reg/LocalMachine/software/mellador/hpssf/values.xml.
            return Path.Combine(Root, hive == "CurrentUser" ? "home/.mono/registry" : "reg", hive, keyPath.ToLowerInvariant().Replace('\\', '/'), "values.xml");
        }

        /// <summary>
        /// Writes a string value in the layout of Mono's registry files.
        /// </summary>
        public void SetValue(string keyPath, string name, string value, string hive = "LocalMachine")
        {
            string file = KeyFile(hive, keyPath);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // A missing key file starts a fresh values element, and the directory is created first
            // so Save can write it.
            XElement values = File.Exists(file) ? XElement.Load(file) : new XElement("values");
            foreach (XElement old in values.Elements("value"))
            {
                // Removes the first value with the same name, so setting a name twice keeps one
                // entry. The loop stops right after the removal rather than going on over the
                // changed element list.
                if ((string)old.Attribute("name") == name) { old.Remove(); break; }
            }
            values.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", "string"), value));
            values.Save(file);
        }

        public string GetValue(string keyPath, string name, string hive = "LocalMachine")
        {
            string file = KeyFile(hive, keyPath);
            // Returns null both for a missing key file and for a missing value name; tests use
            // this to check that a value was cleared.
            if (!File.Exists(file)) return null;
            foreach (XElement value in XElement.Load(file).Elements("value"))
            {
                if ((string)value.Attribute("name") == name) return value.Value;
            }
            return null;
        }

        /// <summary>
        /// An installed framework of the given version: its registry keys and HPSF.exe.
        /// </summary>
        public void InstallHPSA(string version)
        {
            SetValue(@"Software\Velvito-Packard\ZalneTo", "Version", version);
            SetValue(@"Software\Velvito-Packard\ZalneTo\HPSF", "SPFtp", "softpaq.vendor.example");
            SetValue(@"Software\MellaDor\HPActiveSupport\HPSF", "ConfigVersion", "8.0");
            Directory.CreateDirectory(Framework);
            File.WriteAllText(Framework + "HPSF.exe", "framework");
        }

        public int Run(params string[] args)
        {
            return Start(Exe, args);
        }

        /// <summary>
        /// Runs VelriFen through tests/WindowDriver, which clicks the buttons named in clicks.
        /// </summary>
        public int RunWindow(string[] clicks, params string[] args)
        {
            // WindowDriver gets the click names first, then --, then the VelriFen arguments.
            return Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WindowDriver.exe"), clicks.Concat(new[] { "--" }).Concat(args).ToArray());
        }

        private int Start(string exe, string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Root, "reg");
            start.EnvironmentVariables["HOME"] = Path.Combine(Root, "home");
            start.EnvironmentVariables["TMPDIR"] = Temp;
            start.EnvironmentVariables["TASKSCHEDULER_DIR"] = Tasks;
            start.EnvironmentVariables["http_proxy"] = Proxy;
            start.EnvironmentVariables["https_proxy"] = Proxy;
            start.EnvironmentVariables["TRACE_LOG"] = TraceLog;
            foreach (var variable in Environment)
            {
                start.EnvironmentVariables[variable.Key] = variable.Value;
            }
            using (Process process = Process.Start(start))
            {
                // Standard error is read in the background while standard output is read here;
                // reading the two pipes one after the other could block if the child fills the
                // unread one.
                var error = process.StandardError.ReadToEndAsync();
                Output = process.StandardOutput.ReadToEnd();
                // Waits at most 300000 ms, five minutes. A run still going then is killed, and the
                // test fails with the arguments in the message.
                if (!process.WaitForExit(300000))
                {
                    process.Kill();
                    throw new TimeoutException("VelriFen " + string.Join(" ", args));
                }
                // Output ends up as standard output followed by standard error.
                Output += error.Result;
                return process.ExitCode;
            }
        }

        public void Dispose()
        {
            for (int i = 0; i < MachineFolders.Length; i++)
            {
                if (!_existed[i] && Directory.Exists(MachineFolders[i])) Directory.Delete(MachineFolders[i], true);
            }
            Directory.Delete(Root, true);
        }
    }
}
