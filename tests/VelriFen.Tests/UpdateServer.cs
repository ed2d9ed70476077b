using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;

using Tests.Shared;

namespace VelriFen.Tests
{
    /// <summary>
    /// Content of the update server on the web stand-in: the catalog package HPSSFConfig.cab, made
    /// by the stand-in tool ssfconfig.exe, and the .cab packages, which are zip files.
    /// </summary>
    internal sealed class UpdateServer
    {
        public const string Host = "updates.vendor.example";
        public const string BaseUrl = "https://" + Host + "/HPApps/OnlineDiag/ActiveCheck/HPSFCommon/8.0/HPSF";

        private readonly Dictionary<string, string> _catalogs = new Dictionary<string, string>();
        private readonly string _baseUrl;

        /// <summary>
        /// Empties the web stand-in; the content goes under the folder of the given config version.
        /// </summary>
        public UpdateServer(string configVersion = "8.0")
        {
            _baseUrl = BaseUrl.Replace("/8.0/", "/" + configVersion + "/");
            WebStandIn.Instance.Clear();
        }

        public static string TraceProgram
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TraceProgram.exe"); }
        }

        /// <summary>
        /// Sets a catalog, e.g. Catalog("HPSSF_Modules", "&lt;HPSSF_Modules&gt;...").
        /// </summary>
        public UpdateServer Catalog(string name, string xml)
        {
            _catalogs[name] = xml;
            return this;
        }

        /// <summary>
        /// Makes HPSSFConfig.cab from the catalogs with ssfconfig.exe and serves it.
        /// </summary>
        public UpdateServer Publish()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ssfconfig-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string arguments = "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ssfconfig.exe") + "\" \"" + Path.Combine(dir, "HPSSFConfig.cab") + "\"";
            foreach (KeyValuePair<string, string> catalog in _catalogs)
            {
                File.WriteAllText(Path.Combine(dir, catalog.Key + ".xml"), catalog.Value);
                arguments += " \"" + Path.Combine(dir, catalog.Key + ".xml") + "\"";
            }
            using (Process tool = Process.Start(new ProcessStartInfo("mono", arguments) { UseShellExecute = false }))
            {
                tool.WaitForExit();
            }
            WebStandIn.Instance.Serve(_baseUrl + "/HPSSFConfig.cab", File.ReadAllBytes(Path.Combine(dir, "HPSSFConfig.cab")));
            Directory.Delete(dir, true);
            return this;
        }

        /// <summary>
        /// Serves &lt;name&gt;.cab, a zip of the given entries: pairs of entry name and content.
        /// </summary>
        public UpdateServer Package(string name, params object[] entries)
        {
            WebStandIn.Instance.Serve(_baseUrl + "/" + name + ".cab", Zip(entries));
            return this;
        }

        public static byte[] Zip(params object[] entries)
        {
            MemoryStream zip = new MemoryStream();
            using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                for (int i = 0; i < entries.Length; i += 2)
                {
                    using (Stream entry = archive.CreateEntry((string)entries[i]).Open())
                    {
                        byte[] content = (byte[])entries[i + 1];
                        entry.Write(content, 0, content.Length);
                    }
                }
            }
            return zip.ToArray();
        }

        /// <summary>
        /// The trace program, packed as a package's Post/Run program.
        /// </summary>
        public static byte[] Installer
        {
            get { return File.ReadAllBytes(TraceProgram); }
        }
    }
}
