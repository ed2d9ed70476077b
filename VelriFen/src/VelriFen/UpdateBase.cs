/*
 * Base class for update jobs: it downloads a cab from the server location, unpacks it, checks the
 * signature of the config assembly inside, loads that assembly under a unique file name and reads
 * the server config file from its embedded resources. The loaded assembly is kept in a static
 * field, so after the first successful load every later call in the process reuses it without
 * downloading. Derived jobs then use the dependency helpers to test files, folders, registry
 * values and machine type against XML Check nodes, throttle downloads at random, and run or kill
 * processes listed in post nodes. Failures are reported through SharedCommon error text or code,
 * Report flags and the serverFail and _updateNeeded fields rather than thrown, and every file that
 * ProcessPost runs is queued for deletion by Close.
 */
using IXVEVO.SupportFramework.Common.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Resources;
using System.Security.Permissions;
using System.Xml;
using IXVEVO.SupportFramework.Common.Security;
using IXVEVO.SupportFramework.ServiceManager.Utilities;

namespace VelriFen
{
    /// <summary>
    /// Event data carrying the percentage passed to RaiseOnDownloadProgressChanged; the value is
    /// stored as given, with no range check.
    /// </summary>
    public class DownloadProgressChanged : EventArgs
    {
        public int ProgressPercentage { get; set; }

        public DownloadProgressChanged(int percentage)
        {
            ProgressPercentage = percentage;
        }
    }

    /// <summary>
    /// Pairs an XML post node with the local cab file path it belongs to; the parameterless
    /// constructor leaves both null.
    /// </summary>
    public class PostDownloadItem
    {
        public XmlNode PostNode { get; set; }

        public string CabFile { get; set; }

        public PostDownloadItem()
        {
        }

        public PostDownloadItem(XmlNode node, string localCabFile)
        {
            PostNode = node;
            CabFile = localCabFile;
        }
    }

	/// <summary>
	/// 	Base class for update
	/// </summary>
	public abstract class UpdateBase
	{
        /// <summary>
        /// Full paths of processes started by ProcessPost; Close deletes each of them.
        /// </summary>
        protected List<string> setupFiles = new List<string>();
        protected string _serverConfigFile;
        private string _serverLocation;
        protected string _rootFolder;

        protected string _hpssfConfig;

        /// <summary>
        /// Both flags are set by the manifest and resource loading code below, and UpdateJobs reads
        /// serverFail on each child job to build its own value.
        /// </summary>
        internal bool _updateNeeded = false;
        internal bool serverFail = false;
        /// <summary>
        /// Path.GetTempPath ends with a separator, so this names a VelriFen folder directly inside
        /// the temp directory.
        /// </summary>
        protected string configLocation = Path.GetTempPath() + "VelriFen";
        /// <summary>
        /// Static, so one loaded config assembly is shared by every UpdateBase instance in the
        /// process.
        /// </summary>
        private static Assembly _ssfConfigAssembly;
        /// <summary>
        /// Makes the cleanup in OnUpdateCanceled run once, however many times cancel is requested.
        /// </summary>
        private bool canceled = false;

        public delegate void WebDownloadEventHandler(object sender, DownloadProgressChanged e);
        internal event EventHandler CanceledEvent;
        public event WebDownloadEventHandler OnDownloadProgressChanged;

        #region Abstract definitions
        internal abstract bool IsUpdateNeeded();

        internal abstract StatusCodeEnum Download();
        #endregion Abstract definitions
        /// <summary>
        /// Setting the location also derives the cab URL, so it must be set before
        /// DownloadAndVerifyManifest runs; a location L gives L + "/HPSSFConfig.cab".
        /// </summary>
        protected string ServerLocation
        {
            get { return _serverLocation; }
            set
            {
                _serverLocation = value;
                _hpssfConfig = _serverLocation + "/HPSSFConfig.cab";
            }
        }

        /// <summary>
        /// 	Download and verify the manifest from SSM servers in an assembly
        /// </summary>
        /// <returns>True when the manifest assembly is loaded</returns>
        protected bool DownloadAndVerifyManifest()
        {
            try
            {
                // The assembly can't be unloaded or replaced once loaded, so a second call reuses
                // it instead of downloading again.
                if (_ssfConfigAssembly != null)
                {
                    return true;
                }

                if (!Directory.Exists(configLocation))
                {
                    Directory.CreateDirectory(configLocation);
                }

                string tempPath = Path.Combine(configLocation, "HPSSFConfig.cab");

                using (var wc = new WebClient())
                {
                    wc.DownloadFile(_hpssfConfig, tempPath);
                }

                // Extraction must succeed before the dll can be looked for in the same folder.
                if (!WebUtil.UnzipFile(tempPath, configLocation))
                {
                    return false;
                }

                string dllPath = Path.Combine(configLocation, "IXVEVO.SSF.Config.dll");

                // Verify dll is signed by IXVEVO
                if (!WinTrust.VerifyHPSignature(dllPath))
                {
                    SharedCommon.ErrorCode = StatusCodeEnum.FileNotSigned;
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("File not signed: " + dllPath);
                    }
                    return false;
                }

                // A loaded file stays locked, so each load gets a new numbered name;
                // GetLoadedAssemblies runs first and deletes every other file it can, including
                // the cab. With locked leftovers Config1.dll and Config2.dll the new file becomes
                // IXVEVO.SSF.Config3.dll; with none it becomes IXVEVO.SSF.Config1.dll.
                string tempDllPath = Path.Combine(configLocation, "IXVEVO.SSF.Config" + GetMaxVersion(GetLoadedAssemblies()) + ".dll");
                File.Move(dllPath, tempDllPath);
                _ssfConfigAssembly = Assembly.LoadFile(tempDllPath);
                return true;
            }
            catch (WebException we)
            {
                // A 404 means the server has no manifest, which is treated as no update and not as
                // a server failure.
                if (we.Response != null && we.Response is HttpWebResponse && ((HttpWebResponse)we.Response).StatusCode == HttpStatusCode.NotFound)
                {
                    serverFail = false;
                    _updateNeeded = false;
                }
                else
                {
                    // Only the message text separates an SSL problem from other network errors
                    // here; both set serverFail.
                    if (we.Message.Contains("SSL"))
                    {
                        SharedCommon.ErrorCode = StatusCodeEnum.SSLCertificateError;
                    }
                    else
                    {
                        Report.ErrorLoadServerConfigXMLFile = true;
                    }
                    serverFail = true;
                    SharedCommon.ErrorText = "<DownloadAndVerifyManifest>:" + we.Message;

                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("isResourceUpdateNeeded: exception: " + we.Message);
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                SharedCommon.ErrorText = "<DownloadAndVerifyManifest>:" + ex.Message;

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in DownloadAndVerifyManifest: " + ex.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Returns the server config file as an in-memory stream, or null when the manifest can't
        /// be loaded, the resource is absent or reading fails; callers must check for null.
        /// </summary>
        protected Stream LoadServerConfigFile()
        {
            // The stale extracted dll is removed only before the first load, so that a failed
            // extraction can't leave an old copy to be verified and loaded.
            if (_ssfConfigAssembly == null)
            {
                // Clean first
                if (!SharedCommon.DeleteFile(Path.Combine(configLocation, "IXVEVO.SSF.Config.dll"), false) && DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Fail to delete file: " + Path.Combine(configLocation, "IXVEVO.SSF.Config.dll"));
                }
            }

            if (!DownloadAndVerifyManifest())
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Download and verify manifest fail");
                }

                return null;
            }

            try
            {
                // The resource name is built from the server config file name without its
                // extension. For example, "X.xml" becomes "IXVEVO.SupportAssistant.X".
                var resourceName = "IXVEVO.SupportAssistant." + Path.GetFileNameWithoutExtension(_serverConfigFile);
                // The same name is used twice: as the manifest resource name in the assembly and
                // as the entry name inside that .resources stream.
                using (var stream = _ssfConfigAssembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        serverFail = false; //We consider this as update not needed 
                        _updateNeeded = false;
                        return null;
                    }

                    using (var resourceReader = new ResourceReader(stream))
                    {
                        string resType;
                        byte[] resData;
                        // The raw bytes of that entry are copied into a MemoryStream, so the
                        // result stays readable after the reader and resource stream are disposed.
                        resourceReader.GetResourceData(resourceName, out resType, out resData);
                        return new MemoryStream(resData);
                    }
                }
            }
            catch (Exception ex)
            {
                SharedCommon.ErrorText = "<LoadServerConfigFile>:" + ex.Message;
                Report.ErrorLoadServerConfigXMLFile = true;

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in LoadServerConfigFile: " + ex.Message);
                }
                return null;
            }
        }

        /// <summary>
        /// Deletes every file in the config folder except the freshly extracted
        /// IXVEVO.SSF.Config.dll and returns the names of the files that could not be deleted.
        /// Those are in practice earlier numbered copies still locked by this or another process.
        /// </summary>
        private List<string> GetLoadedAssemblies()
        {
            if (!Directory.Exists(configLocation))
            {
                Directory.CreateDirectory(configLocation);
            }

            DirectoryInfo directory = new DirectoryInfo(configLocation);
            FileInfo[] fileinfos = directory.GetFiles();
            List<string> retValue = new List<string>();
            for (int i = 0; i < fileinfos.Length; i++)
            {
                if (!fileinfos[i].Name.Equals("IXVEVO.SSF.Config.dll"))
                {
                    try
                    {
                        //delete file
                        File.Delete(configLocation + "\\" + fileinfos[i].Name);
                    }
                    catch
                    {
                        //Maybe the file is in use, so we keep them in the list.
                        retValue.Add(fileinfos[i].Name);
                    }
                }
            }

            return retValue;
        }

        /// <summary>
        /// Strips the assembly prefix and ".dll" from each name, treats an empty remainder as 0,
        /// and returns the highest number plus one as text. For ["IXVEVO.SSF.Config.dll",
        /// "IXVEVO.SSF.Config4.dll"] the numbers are 0 and 4, giving "5"; an empty list gives "1".
        /// A remainder that is not a number makes Convert.ToInt32 throw, which
        /// DownloadAndVerifyManifest catches and turns into false.
        /// </summary>
        private string GetMaxVersion(List<string> fileNames)
        {
            int maxValue = 0;
            for (int i = 0; i < fileNames.Count; i++)
            {
                string tempStr = fileNames[i].Replace("IXVEVO.SSF.Config", "").Replace(".dll", "");
                if (string.IsNullOrEmpty(tempStr))
                {
                    tempStr = "0";
                }

                int intNum = Convert.ToInt32(tempStr);
                if (intNum > maxValue)
                {
                    maxValue = intNum;
                }
            }

            return (maxValue + 1).ToString();
        }

        /// <summary>
        /// Subscribers run synchronously on the calling thread.
        /// </summary>
        internal void RaiseOnDownloadProgressChanged(int downloadPercentage)
        {
            if (null != OnDownloadProgressChanged)
            {
                OnDownloadProgressChanged.Invoke(this, new DownloadProgressChanged(downloadPercentage));
            }
        }

        #region Install
        /// <summary>
        /// Default for jobs with nothing to install; overrides return their own status.
        /// </summary>
        internal virtual InstallStatus Install()
        {
            return InstallStatus.Pass;
        }
        #endregion Install

        /// <summary>
        /// The taskbar reset and Close happen on the first call only, but CanceledEvent is raised
        /// on every call.
        /// </summary>
        internal void OnUpdateCanceled()
        {
            if (!canceled)
            {
                HPSATaskbarWrapper.SetTaskbar(HPSATaskbarWrapper.Status.DownloadAndInstall, 0);
                Close();
                canceled = true;
            }
            if (CanceledEvent != null)
                CanceledEvent(this, EventArgs.Empty);
        }

        /// <summary>
        /// Combines statuses into one: null or empty gives NoInstall, Fail, ExtractFailuare and
        /// Timeout each overwrite whatever came before, and Reboot replaces only Pass. Other values
        /// leave the result as it is. For [Reboot, Fail, Timeout] the result goes Reboot, Fail,
        /// Timeout, so the last of the three failure kinds wins; [Pass, Reboot] gives Reboot.
        /// </summary>
        protected InstallStatus GetInstallStatus(List<InstallStatus> statusList)
        {
            if (statusList == null || statusList.Count == 0)
            {
                return InstallStatus.NoInstall;
            }

            InstallStatus statusToReturn = InstallStatus.Pass;

            foreach (InstallStatus status in statusList)
            {
                if (status == InstallStatus.Fail)
                {
                    statusToReturn = InstallStatus.Fail;
                }
                else if (status == InstallStatus.ExtractFailuare)
                {
                    statusToReturn = InstallStatus.ExtractFailuare;
                }
                else if (status == InstallStatus.Timeout)
                {
                    statusToReturn = InstallStatus.Timeout;
                }
                else if (statusToReturn == InstallStatus.Pass)
                {
                    if (status == InstallStatus.Reboot)
                    {
                        statusToReturn = status;
                    }
                }
            }
            return statusToReturn;
        }

        internal virtual bool Close()
        {
            foreach (string file in setupFiles)
            {
                SharedCommon.DeleteFile(file, true);
            }

            return true;
        }

        #region Check dependency

        /// <summary>
        /// Evaluates one dependency by type; the switch is case-sensitive, so a type that differs
        /// only in case, or any unknown type, reaches default and passes. Any exception, such as a
        /// version string that can't be parsed, sets error text and returns false.
        /// </summary>
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.ControlThread)]
        protected bool CheckDepend(string type, string path, string name, string valueToCompare = null, bool notExistIsTrue = false, bool isVersionCheck = false)
        {
            try
            {
                switch (type)
                {
                    case "FileVer":
                        if (string.IsNullOrEmpty(valueToCompare))
                        {
                            return false;
                        }

                        string filePathForFileVer = null;

                        // Path joining shared with FileOrFolder and IsFileExist: root + name when
                        // no path, else a backslash is added only if the path lacks one, so path
                        // "A" and name "b.exe" give root + "A\\b.exe".
                        if (string.IsNullOrEmpty(path))
                        {
                            filePathForFileVer = _rootFolder + name;
                        }
                        else if (!path.EndsWith("\\"))
                        {
                            filePathForFileVer = _rootFolder + path + "\\" + name;
                        }
                        else
                        {
                            filePathForFileVer = _rootFolder + path + name;
                        }

                        if (!File.Exists(filePathForFileVer))
                        {
                            return notExistIsTrue;
                        }

                        var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(filePathForFileVer);

                        var versionStr = info.FileVersion;
                        // A file without version information passes the check either way.
                        if (string.IsNullOrEmpty(versionStr))
                        {
                            return true;
                        }

                        var versionFile = new Version(info.FileVersion);
                        if (versionFile.Revision == -1)
                        {
                            versionFile = new Version(versionStr + ".0");
                        }

                        var v = new Version(valueToCompare);
                        if (v.Revision == -1)
                        {
                            v = new Version(valueToCompare + ".0");
                        }

                        // With isVersionCheck, true means the given version is newer than the
                        // file, so an update is needed; otherwise true means the file is at least
                        // the given version.
                        if (isVersionCheck)
                        {
                            return v > versionFile;
                        }
                        else
                        {
                            return v <= versionFile;
                        }

                    //Folder or file path both supported
                    case "FileOrFolder":
                        string fileOrFolderPath = null;
                        if (string.IsNullOrEmpty(path))
                        {
                            fileOrFolderPath = _rootFolder + name;
                        }
                        else if (!path.EndsWith("\\"))
                        {
                            fileOrFolderPath = _rootFolder + path + "\\" + name;
                        }
                        else
                        {
                            fileOrFolderPath = _rootFolder + path + name;
                        }

                        return IsFileOrFolderExist(fileOrFolderPath);

                    case "RegVer":
                        if (string.IsNullOrEmpty(valueToCompare))
                        {
                            return false;
                        }

                        // "KeyNotExist" is passed as the default return, so getting it back marks
                        // a missing value.
                        var regVersionStr = RegistryHelper.GetValueAsString(RegPaths.Local_HP + path, name, false, "KeyNotExist");
                        if (string.Compare(regVersionStr, "KeyNotExist") == 0)
                        {
                            return notExistIsTrue;
                        }

                        if (isVersionCheck)
                        {
                            return new Version(regVersionStr) < new Version(valueToCompare);
                        }
                        else
                        {
                            return new Version(regVersionStr) >= new Version(valueToCompare);
                        }

                    case "Reg":
                        if (string.IsNullOrEmpty(valueToCompare))
                        {
                            return false;
                        }

                        var regStr = RegistryHelper.GetValueAsString(RegPaths.Local_HP + path, name, false, "KeyNotExist");
                        if (string.Compare(regStr, "KeyNotExist") == 0)
                        {
                            return notExistIsTrue;
                        }

                        // Case-insensitive exact match of the registry string.
                        return string.Compare(regStr, valueToCompare, true) == 0;

                    case "PC":
                        // Any value other than IXVEVO or NonHP does not restrict the machine
                        // type.
                        if (string.Compare("IXVEVO", valueToCompare, true) == 0)
                        {
                            return SharedCommon.IsHPMachine;
                        }
                        else if (string.Compare("NonHP", valueToCompare, true) == 0)
                        {
                            return !SharedCommon.IsHPMachine;
                        }
                        else
                        {
                            return true;
                        }

                    default:
                        return true;
                }
            }
            catch (Exception ex)
            {
                SharedCommon.ErrorText = "<UpdateBase_CheckDepend>: " + ex.Message;
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("CheckDepend: exception: " + ex.Message);
                }

                return false;
            }
        }

        /// <summary>
        /// Requires Type and Name attributes, since only Path is null-checked. Missing targets
        /// count as needing an update, and the result is true when serVersion is newer than what is
        /// installed.
        /// </summary>
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.ControlThread)]
        protected bool VersionCheck(System.Xml.XmlNode node, string serVersion)
        {
            if (node == null)
            {
                return true;
            }

            string type = node.Attributes["Type"].Value;
            string path = node.Attributes["Path"] == null ? string.Empty : node.Attributes["Path"].Value;
            string name = node.Attributes["Name"].Value;

            return CheckDepend(type, path, name, serVersion, true, true);
        }

        /// <summary>
        /// Returns true when no Throttle node exists or its end date is over; otherwise lets
        /// through a random share of calls, and any missing or unparseable Value or EndDate
        /// attribute ends in false.
        /// </summary>
        protected bool ThrottleDwnload(XmlNode resourceNode)
        {
            if (resourceNode == null)
            {
                return true;
            }

            XmlNode throttleNode = resourceNode.SelectSingleNode("Throttle");
            if (throttleNode == null)
            {
                return true;
            }

            try
            {
                string validDate = throttleNode.Attributes["EndDate"].Value;

                DateTime givenExpireDate = DateTime.MinValue;
                // A valid end date that has passed ends the throttling.
                if (DateTime.TryParseExact(validDate, "MM/dd/yyyy", System.Globalization.DateTimeFormatInfo.InvariantInfo, System.Globalization.DateTimeStyles.None, out givenExpireDate) && DateTime.Now >= givenExpireDate.AddHours(24))
                {
                    return true;
                }

                int number = Int32.Parse(throttleNode.Attributes["Value"].Value.Trim());

                // Next(1, 100) yields 1 to 99, so Value 30 passes 30 of 99 outcomes, 0 never
                // passes and 99 or more always passes.
                var random = new Random().Next(1, 100);

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Random Number: " + random);
                }

                if (random <= number)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {

            }
            return false;
        }

        /// <summary>
        /// A null node passes; otherwise Name is required and the path is joined the same way as in
        /// CheckDepend.
        /// </summary>
        protected bool IsFileExist(System.Xml.XmlNode node)
        {
            if (node == null)
            {
                return true;
            }

            string path = node.Attributes["Path"] == null ? string.Empty : node.Attributes["Path"].Value;
            string name = node.Attributes["Name"].Value;

            string fullPath = null;

            if (string.IsNullOrEmpty(path))
            {
                fullPath = _rootFolder + name;
            }
            else if (!path.EndsWith("\\"))
            {
                fullPath = _rootFolder + path + "\\" + name;
            }
            else
            {
                fullPath = _rootFolder + path + name;
            }

            return File.Exists(fullPath);
        }

        /// <summary>
        /// Every Check child must pass; the loop stops at the first failure. Missing targets fail
        /// because notExistIsTrue stays false, and version types require at least the given
        /// version.
        /// </summary>
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.ControlThread)]
        protected bool DependsCheck(System.Xml.XmlNode dependsNode)
        {
            if (dependsNode == null)
            {
                return true;
            }

            bool returnValue = true;
            XmlNodeList nodeList = dependsNode.SelectNodes("Check");
            foreach (XmlNode node in nodeList)
            {
                string typeInXml = node.Attributes["Type"] == null ? string.Empty : node.Attributes["Type"].Value;
                string pathInXml = node.Attributes["Path"] == null ? string.Empty : node.Attributes["Path"].Value;
                string nameInXml = node.Attributes["Name"] == null ? string.Empty : node.Attributes["Name"].Value;

                string valueInXml = string.Empty;

                // FileOrFolder needs no value, Reg and PC read Value, RegVer and FileVer read
                // Version, and any other type passes an empty value; a missing Value or Version
                // attribute throws here, outside CheckDepend's handler.
                if (string.Compare(typeInXml, "FileOrFolder", true) != 0)
                {
                    if (string.Compare(typeInXml, "Reg", true) == 0 || string.Compare(typeInXml, "PC", true) == 0)
                    {
                        valueInXml = node.Attributes["Value"].Value;
                    }
                    else
                    {
                        if (string.Compare(typeInXml, "RegVer", true) == 0 || string.Compare(typeInXml, "FileVer", true) == 0)
                        {
                            valueInXml = node.Attributes["Version"].Value;
                        }
                    }
                }

                if (!CheckDepend(typeInXml, pathInXml, nameInXml, valueInXml))
                {
                    returnValue = false;
                    break;
                }
            }
            return returnValue;
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.ControlThread)]
        protected virtual int ProcessPost(XmlNode postNode, string filePath = null, bool isKill = false)
        {
            if (postNode == null)
            {
                return 0;
            }

            if (filePath == null)
            {
                // The file path is appended to this prefix without a separator, so the prefix must
                // end with one.
                filePath = _rootFolder;
            }

            if (isKill)
            {
                XmlNodeList nodeList = postNode.SelectNodes("Kill");
                foreach (XmlNode node in nodeList)
                {
                    XmlAttribute nameattr = node.Attributes["Name"];
                    XmlAttribute tree = node.Attributes["Tree"];

                    if (nameattr != null)
                    {
                        bool killTree = false;
                        if (tree != null)
                        {
                            if (string.Compare(tree.Value, "true", true) == 0)
                            {
                                killTree = true;
                            }
                        }
                        SharedCommon.KillTask(nameattr.Value, killTree, false); //kill the process
                    }
                }
                return 0;
            }
            else
            {
                int ret = 0;
                XmlNodeList nodeList = postNode.SelectNodes("Run");
                foreach (XmlNode node in nodeList)
                {
                    XmlAttribute pathattr = node.Attributes["Path"];
                    XmlAttribute argsattr = node.Attributes["Args"];
                    XmlAttribute waitForExit = node.Attributes["WaitForExit"];
                    if (pathattr != null)
                    {
                        var arguments = argsattr == null ? string.Empty : argsattr.Value;
                        // Timeouts are 1800000 ms (30 minutes) in manual mode and 3600000 ms (60
                        // minutes) otherwise; WaitForExit="false" passes -1 instead.
                        int timeout = SharedCommon.ManulMode ? 1800000 : 3600000;
                        if (waitForExit != null)
                        {
                            if (string.Compare(waitForExit.Value, "false", true) == 0)
                            {
                                timeout = -1;
                            }
                        }

                        string postFilePath = pathattr.Value;
                        if (!ValidatePathInConfig(postFilePath))
                        {
                            return -44; // invalid file path in manifest
                        }
                        // Queued before running, so Close deletes the file even if the run fails.
                        setupFiles.Add(filePath + postFilePath);
                        ret = SharedCommon.RunProcess(filePath + pathattr.Value, true, arguments, timeout, true, true);
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// Rejects an empty path, one starting with a backslash and any containing "..":
        /// "sub\\setup.exe" passes, "..\\x.exe" does not.
        /// </summary>
        private bool ValidatePathInConfig(string path)
        {
            if (String.IsNullOrEmpty(path))
            {
                return false;
            }
            if (path.StartsWith("\\") || path.Contains("..")) // possible relative path;
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// GetAttributes throws when nothing exists at the path, and that is caught as false.
        /// </summary>
        private bool IsFileOrFolderExist(string path)
        {
            try
            {
                bool isDirectory = (File.GetAttributes(path) & FileAttributes.Directory) == FileAttributes.Directory;
                if (isDirectory)
                    return System.IO.Directory.Exists(path);
                else
                    return File.Exists(path);
            }
            catch
            {
                return false;
            }
        }
        #endregion Check dependency
    }
}
