using IXVEVO.Smarttce.TransferInterface.DependencyManagement;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement.Interfaces;
using IXVEVO.Smarttce.TransferInterface.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Xml;

namespace IXVEVO.Smarttce.TransferInterface.CpsConfig
{
    /// <summary>
    /// Represents a CPS configuration file, includes some basic methods to access properties.
    /// In the case the file doesn't exists or is expired tries to download it.
    /// </summary>
    public class CpsConfigFile
    {
        private static readonly ILog LOG = Logging.GetLogger(typeof(CpsConfigFile));

        /// <summary>
        /// Guards the per-path download map and the file write across instances in the same
        /// process.
        /// </summary>
        private static object _LOCK = new object();
        /// <summary>
        /// Keyed by full config path; records downloads made during this process so later instances
        /// skip a repeat download.
        /// </summary>
        private static Dictionary<string, bool> _HAS_ALREADY_DOWNLOADED_FILE = new Dictionary<string, bool>();

        /// <summary>
        /// Produces base\appName\version\config.xml; for example base "C:\cps", app "X", version
        /// "1.0" gives C:\cps\X\1.0\config.xml.
        /// </summary>
        private const string CONFIGURATION_PATH_FORMAT = "{0}\\{1}\\{2}\\config.xml";
        private const string AUTHORIZATION_URL_FORMAT_ITG = "https://itg-cs.configservice.example/config-service/get_config?app_name={0}&app_version={1}";
        private const string AUTHORIZATION_URL_FORMAT = "https://cs.configservice.example/config-service/get_config?app_name={0}&app_version={1}";

        private readonly FileInfo _configurationFile;
        private CpsXmlFileDescriptor _xmlDescriptor;

        private bool _targetItg;

        public string AppName { get; protected set; }
        public string AppVersion { get; protected set; }

        /// <summary>
        /// Constructs a CPS config file.
        /// If it's a new file or is outdated it tries to download it.
        /// If it fails for some reason retains the currently stored version, no matter how old the file is.
        /// </summary>
        /// <param name="properties">TransferInterfaceProperties.</param>
        public CpsConfigFile(CpsProperties properties)
        {
            AppName = properties.CpsApplicationName;
            AppVersion = properties.CpsApplicationVersion;
            _targetItg = properties.CpsItgEnvironment;
            LOG.DebugFormat("Creating file for {0} {1}{2}", AppName, AppVersion, _targetItg ? " (ITG)" : "");

            // Build configuration path.
            _configurationFile = new FileInfo(string.Format(CONFIGURATION_PATH_FORMAT, properties.CpsBaseFolder, AppName, AppVersion));
            LOG.DebugFormat("Configuration file path is {0}", _configurationFile.FullName);
            // Created before any download, so reads work on the cached file, and FileExists
            // reflects the disk state at this point.
            _xmlDescriptor = new CpsXmlFileDescriptor(_configurationFile);

            // If some library is already sure that we have the latest version, just use the cached one.
            if (properties.CpsForceCached)
            {
                LOG.InfoFormat("Forcefully using cached configuration file for {0} {1}", AppName, AppVersion);
                return;
            }

            // Now check if we need to reload the configuration.
            if (MustReload())
            {
                LOG.InfoFormat("Reloading configuration file for {0} {1}", AppName, AppVersion);
                bool ok = DownloadConfigFile();
                if (!ok)
                {
                    // In the case of shaky request or target server down.
                    if (!_xmlDescriptor.FileExists)
                    {
                        throw new Exception("Couldn't download configuration file and one doesn't exist in the disk!");
                    }

                    // Use the cached version, we don't mind if it's expired.
                    LOG.WarnFormat("Using OUTDATED cached configuration file for {0} {1}", AppName, AppVersion);
                }
            }
            else
            {
                LOG.InfoFormat("Using cached configuration file for {0} {1}", AppName, AppVersion);
            }
        }

        /// <summary>
        /// Checks if a file download should be done.
        /// </summary>
        /// <returns><c>true</c> if the file must be downloaded again, <c>false</c> otherwise.</returns>
        /// <exception cref="System.NullReferenceException">Whats the expiration age hasn't been set in the configuration file.</exception>
        private bool MustReload()
        {
            // A missing file always forces a download and skips the expiry property, which could
            // not be read anyway.
            if (!_xmlDescriptor.FileExists)
            {
                return true;
            }

            lock (_LOCK)
            {
                bool downloaded;
                // Only a true entry short-circuits; a path that is absent from the map falls
                // through to the expiry check.
                if (_HAS_ALREADY_DOWNLOADED_FILE.TryGetValue(_configurationFile.FullName, out downloaded))
                {
                    if (downloaded)
                    {
                        LOG.DebugFormat("Already downloaded file {0} during this exection, won't download again", _configurationFile.FullName);
                        return false;
                    }
                }
            }

            // The expiry age is read from the cached file itself; if it is absent or not an
            // integer, the file is always treated as expired.
            int? daysFromLastModificationToBeExpired = ReadIntProperty("DaysBeforeCPSExpiration");
            if (daysFromLastModificationToBeExpired != null)
            {
                // For example, a file written on day 0 with 7 days configured is reloaded once the
                // current UTC time is past day 7.
                return DateTime.UtcNow > _xmlDescriptor.XmlFile.LastWriteTimeUtc.AddDays((double)daysFromLastModificationToBeExpired);
            }
            return true;
        }

        private bool DownloadConfigFile()
        {
            string serverUrl = string.Format(_targetItg ? AUTHORIZATION_URL_FORMAT_ITG : AUTHORIZATION_URL_FORMAT, AppName, AppVersion);
            LOG.DebugFormat("Downloading CPS file from {0}", serverUrl);
            try
            {
                HttpWebRequest request = CreateRequest(serverUrl);
                // Called just before the request is sent; its effect lies in SecurityUtils.
                SecurityUtils.AddCheckpointForNextConnection();
                HttpWebResponse response = GetResponseFromRequest(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // Reading, writing and marking happen together under the lock so two instances
                    // do not write the same file at once.
                    lock (_LOCK)
                    {
                        string responseXml = ReadContentFromResponse(response);
                        // Make sure we have the directory.
                        _configurationFile.Directory.Create();
                        _xmlDescriptor.WriteAndRefreshXml(responseXml);

                        // Set only after a successful write, so a failed write still allows a
                        // retry.
                        _HAS_ALREADY_DOWNLOADED_FILE[_configurationFile.FullName] = true;
                    }
                    return true;
                }
                else
                {
                    // Non-OK responses are logged and the method returns false, so the caller
                    // falls back to the cached file.
                    LOG.WarnFormat("Non-OK return from CPS server: {0} - {1}", response.StatusCode, response.StatusDescription);
                    response.Close();
                }
            }
            catch (Exception ex)
            {
                // All failures, including network and XML write errors, are turned into false so
                // the cached file can be used.
                LOG.Warn("Unable to download CPS file", ex);
            }

            return false;
        }

        /// <summary>
        /// Close the XML file.
        /// </summary>
        public void CloseFile()
        {
            if (_xmlDescriptor.FileExists)
            {
                _xmlDescriptor.Reader.Close();
            }
        }

        /// <summary>
        /// Reads a boolean property from XML.
        /// </summary>
        /// <returns>Boolean found or null.</returns>
        /// <param name="name">Name of the root element of the XML document.</param>
        public bool? ReadBoolProperty(string name)
        {
            string val = ReadStringProperty(name);
            // Case-insensitive comparison: only "true" gives true, and any other text, including
            // "1" or "yes", gives false.
            return (val != null) ? val.ToLower().Equals("true") : (bool?)null;
        }

        /// <summary>
        /// Reads a int property from XML.
        /// </summary>
        /// <returns>Int found or null.</returns>
        /// <param name="name">Name of the root element of the XML document.</param>
        public int? ReadIntProperty(string name)
        {
            string response = ReadStringProperty(name);
            try
            {
                // Parsed with the current culture; malformed or overflowing text returns null
                // instead of throwing.
                return response != null ? int.Parse(response) : (int?)null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads a double property from XML.
        /// </summary>
        /// <returns>Double found or null.</returns>
        /// <param name="name">Name of the root element of the XML document.</param>
        public double? ReadDoubleProperty(string name)
        {
            string target = ReadStringProperty(name);
            try
            {
                // Parsed with the current culture, so the decimal separator depends on the machine
                // locale.
                return (target != null) ? double.Parse(target) : (double?)null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads a string property from XML.
        /// </summary>
        /// <returns>String matching the property, or null.</returns>
        /// <param name="name">Name of the root element of the XML document.</param>
        public string ReadStringProperty(string name)
        {
            // The name is inserted into the XPath without escaping, so a name containing an
            // apostrophe breaks the query.
            string sel = String.Format("//cfg:CfgLabel[@name='{0}']", name);
            XmlNode el = _xmlDescriptor.Document.SelectSingleNode(sel, _xmlDescriptor.NamespaceManager);
            if (el == null)
            {
                return null;
            }
            // When several labels share a name, the first match in document order is returned.
            return el.InnerText;
        }

        protected string ReadContentFromResponse(HttpWebResponse response)
        {
            if (response.GetResponseStream() == null)
            {
                response.Close();
                return "";
            }
            var responseStreamReader = new StreamReader(response.GetResponseStream());
            string content = responseStreamReader.ReadToEnd();
            response.Close();
            return content;
        }

        #region Network

        private HttpWebRequest CreateRequest(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            // One request per download, so there is no reason to keep the connection open.
            request.KeepAlive = false;
            return request;
        }

        private HttpWebResponse GetResponseFromRequest(HttpWebRequest request)
        {
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                // The original WebException is kept as the inner exception.
                throw new Exception(string.Format("Error while executing a request. Server returned '{0}' with message: {1}", ex.Status.ToString(), ex.Response), ex);
            }
        }

        #endregion

    }
}
