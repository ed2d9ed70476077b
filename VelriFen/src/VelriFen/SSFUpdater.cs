/*
 * Finds which modules listed in a server XML manifest need updating, downloads each one's cab
 * archive, extracts it, runs its post steps, and records the installed modules in a local copy of
 * the manifest. The constructor loads the local manifest, or creates an empty one. IsUpdateNeeded
 * loads the server manifest and runs Download in check-only mode. A later real Download fetches
 * the cabs and queues PostDownloadItem entries, which Install drains through InstallAll; the local
 * manifest is written to disk only when the install passes or needs a reboot. An instance handles
 * either only the updater's own module (self update) or only the other modules, never both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SupportFramework.Common.Security;
using VelriFen.Utilities;
using System.Threading;
using Microsoft.Win32;
using System.Security.Cryptography;

namespace VelriFen
{
    class SSFUpdater : UpdateBase
    {
        /// <summary>
        /// Filled by Download in the order the cabs download and consumed in that order by
        /// InstallAll. It is never cleared here, so a second real Download on the same instance
        /// appends to it.
        /// </summary>
        List<PostDownloadItem> postTasks = new List<PostDownloadItem>();
        /// <summary>
        /// Set by IsUpdateNeeded. It stays null until then, or is reset to null after a failure,
        /// and either case makes Download return ConfigFileError.
        /// </summary>
        XmlDocument serverXmlDoc;
        bool selfUpdate;
        /// <summary>
        /// Mirrors the installed modules. Download replaces entries in memory after each successful
        /// fetch, but only Install writes the document to disk.
        /// </summary>
        XmlDocument localXmlDoc;

        /// <summary>
        /// Holds the server version of the resource examined last, because it is overwritten on
        /// each loop iteration in Download.
        /// </summary>
        internal string serVersion;

        /// <summary>
        /// Constructor for the base class
        /// </summary>
        internal SSFUpdater(bool isSelfUpdate)
        {
            selfUpdate = isSelfUpdate;

            _serverConfigFile = "HPSSF_Modules.xml";
            if (UpgradeUtils.IsHPSA7)
                ServerLocation = UpdaterConfig.UpdaterBaseURL_7;
            else
                ServerLocation = UpdaterConfig.UpdaterBaseURL;
            _rootFolder = SharedCommon.UpdaterPath;

            // The path is a plain concatenation, so _rootFolder must already end with a directory
            // separator.
            string localXmlFile = _rootFolder + "HPSSF_Modules.xml";
            
            localXmlDoc = new XmlDocument();
            // A load failure is only recorded in ErrorText. The document stays empty, and the
            // check below gives it a root element.
            if (File.Exists(localXmlFile))
            {
                try 
                {
                    localXmlDoc.Load(localXmlFile);
                }
                catch (Exception ex)
                {
                    SharedCommon.ErrorText = "<SSFUpdater>:" + ex.Message;
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Exception loading localXmlDoc: " + ex.Message, DebugLog.IndentType.None);
                    }
                }
            }

            // Guarantees a DocumentElement, so the ImportNode and AppendChild calls in Download
            // have a parent even when no manifest exists yet.
            if (localXmlDoc.DocumentElement == null)
            {
                SharedCommon.AddOrUpdateXmlNode(ref localXmlDoc, 
                    "HPSSF_Modules", null, localXmlDoc);
            }
        }
        /// <summary>
        /// Checks if the HPSSF needs to be updated.
        /// </summary>
        /// <returns>True if SSF needs to be updated, false otherwise</returns>
        internal override bool IsUpdateNeeded()
        {
            try
            {
                // A null stream means no update, and unlike an exception it does not mark the
                // server as failed.
                Stream configStream = LoadServerConfigFile(); // "HPSSF_Modules.xml"
                if (null == configStream)
                    return false;

                serverXmlDoc = new XmlDocument();
                serverXmlDoc.Load(configStream);

                // The check-only pass sets _updateNeeded to true as soon as one module qualifies.
                // It never sets it back to false.
                Download(true);

                if (_updateNeeded)
                {
                    if (selfUpdate)
                        SharedCommon.NeededUpdates |= UpdateType.SelfUpdate;
                    else
                        SharedCommon.NeededUpdates |= UpdateType.SSFComponent;
                }

                return _updateNeeded;

            }
            catch (Exception ex)
            {
                // Clearing serverXmlDoc makes any later Download return ConfigFileError instead of
                // working from a partly loaded manifest.
                serverFail = true;
                serverXmlDoc = null;
                Report.ErrorLoadServerConfigXMLFile = true;
                SharedCommon.ErrorText = "<SSFUpdater_IsUpdateNeeded>:" + ex.Message;
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage(
                        "isSSFUpdateNeeded: exception: " + ex.Message, DebugLog.IndentType.None);
                }
            }
            return false;
        }

        internal override StatusCodeEnum Download()
        {
            // The parameterless override performs the real download; only IsUpdateNeeded uses
            // check-only mode.
            return this.Download(false);
        }

        /// <summary>
        /// Download the SSFs specified in the server xml configuration file
        /// </summary>
        /// <returns>true - success, false - failure</returns>
        internal StatusCodeEnum Download(bool CheckOnly = false)
        {
            // A real download is skipped when the check found nothing, while a check-only call
            // always scans the manifest.
            if (!CheckOnly && !_updateNeeded)
                return StatusCodeEnum.Success;

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage(
                    "Download SSFs Begin",
                    DebugLog.IndentType.Indent);
            }

            if (serverXmlDoc == null)
                return StatusCodeEnum.ConfigFileError;

            StatusCodeEnum ret = StatusCodeEnum.Success;

            try
            {
                // This checks the file on disk, not the in-memory document. When the file is
                // absent, every module counts as not installed, even though the constructor
                // created a root.
                bool localXmlExist = File.Exists(_rootFolder + "HPSSF_Modules.xml");

                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("downloadSSFs: looping through server SSFs", DebugLog.IndentType.None);

                XmlNodeList serverResources = serverXmlDoc.DocumentElement.SelectNodes("Resource");
                foreach (XmlNode resourceNode in serverResources)
                {
                    // Resources rejected by ThrottleDwnload are skipped for this run.
                    if (!ThrottleDwnload(resourceNode))
                        continue;

                    string moduleName = resourceNode["Name"].InnerText;
                    // Both names count as the updater itself and are matched without regard to
                    // case, so "velrifen" matches.
                    bool isVelriFen = (0 == string.Compare(moduleName, "VelriFen",true))
                        || (0 == string.Compare(moduleName, "HPSFUpdater", true));


                    // These two checks split the manifest: a self-update instance sees only
                    // updater entries, and a normal instance sees everything else.
                    if (selfUpdate && !isVelriFen)
                        continue;

                    if (!selfUpdate && isVelriFen)
                        continue;

                    if (SharedCommon.NotSelfUpdate && 0 == string.Compare(moduleName, "HPSFReport", true))
                        continue;

                    XmlNode ondemandNode = resourceNode.SelectSingleNode("OnDemand");
                    // True only when the OnDemand text equals "True", ignoring case. A missing
                    // node or any other text means false.
                    bool ondemand = (ondemandNode != null)
                        && (0 == string.Compare(ondemandNode.InnerText, "True", true));

                    
                    bool updateNeeded = false;
                    serVersion = resourceNode["Version"].InnerText;

                    XmlNode checkFileNode = resourceNode.SelectSingleNode("VersionCheck");
                    XmlNode localModule = localXmlExist ?
                        localXmlDoc.DocumentElement.SelectSingleNode("Resource[Name='" + moduleName + "']")
                        : null;

                    // Without a VersionCheck node, the server and local manifest versions are
                    // compared. With one, VersionCheck compares the server version against the
                    // installed file.
                    if (checkFileNode == null)
                    {
                        // A module with no local record is a candidate whether it is on-demand or
                        // not, subject only to its Depends node.
                        if (!localXmlExist || localModule == null)
                            updateNeeded = DependsCheck(resourceNode.SelectSingleNode("Depends"));
                        else if (localModule != null)
                        {
                            // On-demand modules that are already recorded locally are never
                            // upgraded through a manifest version bump.
                            if (ondemand)
                                continue;

                            if (new System.Version(serVersion) > new System.Version(localModule.SelectSingleNode("Version").InnerText))
                            {
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("Download Resources: " 
                                        + moduleName + " has higher version on server", DebugLog.IndentType.None);
                                updateNeeded = DependsCheck(resourceNode.SelectSingleNode("Depends"));
                            }
                        }
                    }
                    else
                    {
                        // An on-demand module is skipped when its check file exists. When the file
                        // is absent, it is version-checked like any other module.
                        if (ondemand && IsFileExist(checkFileNode))
                            continue;

                        // The && short-circuits, so DependsCheck runs only when the version check
                        // already reports an update.
                        updateNeeded = VersionCheck(checkFileNode, serVersion)
                            && DependsCheck(resourceNode.SelectSingleNode("Depends"));
                    }

                    // A check-only pass returns Success at the first qualifying module, leaving
                    // the rest unexamined and postTasks untouched.
                    if (CheckOnly)
                    {
                        if (updateNeeded)
                        {
                            _updateNeeded = updateNeeded;
                            return ret;
                        }
                        else
                            continue;
                    }


                    if(updateNeeded)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("downloadSSFs: " + moduleName + " need to be downloaded", DebugLog.IndentType.None);

                        // The cab is saved as <root><module>.cab and fetched from
                        // ServerLocation/<module>.cab.
                        string fileName = _rootFolder + moduleName + ".cab";

                        if (WebUtil.DownloadFileFromServer(ServerLocation + "/" + moduleName + ".cab", 
                            fileName, true))
                        {
                            XmlNode postNode = resourceNode.SelectSingleNode("Post");
                            // The Post node is null when the resource has none. InstallAll then
                            // extracts the cab to the root folder.
                            postTasks.Add(new PostDownloadItem(postNode, fileName));

                            // The server entry is deep-imported in place of the local one, so the
                            // saved manifest records the new version. It reaches disk only if
                            // Install succeeds.
                            if (localModule != null)
                                localXmlDoc.DocumentElement.RemoveChild(localModule);
                            localModule = localXmlDoc.ImportNode(resourceNode, true);
                            localXmlDoc.DocumentElement.AppendChild(localModule);                   
                        }
                        else
                        {
                            // A failure does not stop the loop. ret keeps the most recent failure,
                            // and a later successful module does not reset it.
                            if (SharedCommon.ErrorCode == StatusCodeEnum.FileNotSigned)
                                ret = StatusCodeEnum.FileNotSigned;
                            else
                            {
                                ret = StatusCodeEnum.DownloadFailure;
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("downloadSSFs: fail to download " + moduleName, DebugLog.IndentType.None);
                            }
                        }
                    }

                    // In self update, the loop ends at the first updater entry that gets this far.
                    // Entries skipped by the continues above do not count.
                    if (selfUpdate)
                        break;

                }//== foreach (XmlNode resourceNode in serverResources)
            }
            catch (Exception ex)
            {
                // An exception ends the whole scan, but cabs already queued in postTasks stay
                // queued for Install.
                ret = StatusCodeEnum.UnKnownException;
                SharedCommon.ErrorText = "<SSFUpdater_Download>:" + ex.Message;
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage(
                        "downloadSSFs: exception: " + ex.Message, DebugLog.IndentType.None);
                }
            }

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage(
                    "downloadSSFs: Exiting with allSSFsSuccessful=" + ret.ToString(), DebugLog.IndentType.Outdent);
            }
            return ret;
        }


        /// <summary>
        /// Install SSF
        /// </summary>
        /// <returns></returns>
        internal override InstallStatus Install()
        {
                
            // The per-module results from InstallAll are combined into one status.
            InstallStatus status = GetInstallStatus(InstallAll());
            if (status == InstallStatus.NoInstall)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Install SSFs: no need to install", DebugLog.IndentType.None);
            }
            else if (status == InstallStatus.ExtractFailuare)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Install SSFs: extract failuare", DebugLog.IndentType.None);
            }
            else if (status == InstallStatus.Fail)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Install SSFs: fail", DebugLog.IndentType.None);
            }
            else if (status == InstallStatus.Pass || status == InstallStatus.Reboot)
            {
                // Both Pass and Reboot count as applied and persist the manifest. Any other status
                // leaves the on-disk manifest unchanged, so those modules qualify again on the
                // next check.
                SharedCommon.AppliedUpdates |= UpdateType.SSFComponent;
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Install SSFs: success", DebugLog.IndentType.None);
                    DebugLog.LogDebugMessage("Install SSFs: saving local xml file: HPSSF_Modules.xml", DebugLog.IndentType.None);
                }
                localXmlDoc.Save(_rootFolder + "HPSSF_Modules.xml");
            }
            return status;
        }

        /// <summary>
        /// For each queued item, in download order, this picks a destination, calls ProcessPost in
        /// pre mode, extracts the cab, moves unzip.exe if needed, calls ProcessPost again, and maps
        /// its exit code. Each item adds one entry unless an exception stops the loop.
        /// </summary>
        internal List<InstallStatus> InstallAll()
        {
            List<InstallStatus> retList = new List<InstallStatus>();

            try
            {
                foreach (PostDownloadItem postItem in postTasks)
                {
                    XmlNode postNode = postItem.PostNode;
                    string cabFile = postItem.CabFile;
                    // The temp folder is used only when the Post node has Type="Install"
                    // (case-insensitive). Otherwise the cab is extracted into the root folder.
                    string destination = (postNode != null &&
                        postNode.Attributes["Type"] != null && (0 == string.Compare(postNode.Attributes["Type"].Value, "Install", true)))
                        ? Path.GetTempPath() : _rootFolder;
                    bool isUnzipCab = false;

                    // Self update always extracts into a VelriFen subfolder of the root instead of
                    // the destination chosen above.
                    if (selfUpdate) // special for self updater, because self updater should not in use
                    {
                        destination = _rootFolder + "VelriFen";
                        if (!Directory.Exists(destination))
                            Directory.CreateDirectory(destination);

                    }
                    else if (cabFile.ToLowerInvariant().Contains("unzip.cab"))
                        isUnzipCab = true;

                    // The first ProcessPost call, with true, runs before extraction and its result
                    // is ignored. Only the second call's exit code decides the item's status.
                    ProcessPost(postNode, destination, true);

                    // If extraction fails, the item's post step is skipped and the loop moves to
                    // the next cab.
                    if (!WebUtil.UnzipFile(cabFile, destination))
                    {
                        retList.Add(InstallStatus.ExtractFailuare);
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("SSFUpdater: fail to unzip file " + cabFile, DebugLog.IndentType.None);

                        continue;
                    }

                    if (isUnzipCab)
                    {
                        // unzip.exe is moved out of its extracted subfolder into the root. That
                        // subfolder is deleted whether or not the move succeeds.
                        if (!SharedCommon.MoveFile(destination + @"unzip\unzip.exe", _rootFolder + @"unzip.exe"))
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("SSFUpdater: fail to move unzip.exe file", DebugLog.IndentType.None);
                            retList.Add(InstallStatus.Fail);

                            SharedCommon.DeleteFolder(destination + "unzip");

                            continue;
                        }

                        SharedCommon.DeleteFolder(destination + "unzip");
                    }

                    int ret = ProcessPost(postNode, destination, false);
                    // Exit codes map as 0 to Pass, 3010 to Reboot and 12 to Timeout. Any other
                    // code is Fail and is stored in Report.ExeReturnCodes, where the last failing
                    // code wins.
                    if (ret == 0)
                        retList.Add(InstallStatus.Pass);
                    else if (ret == 3010)
                        retList.Add(InstallStatus.Reboot);
                    else if (ret == 12)
                        retList.Add(InstallStatus.Timeout);
                    else
                    {
                        retList.Add(InstallStatus.Fail);
                        Report.ExeReturnCodes = ret.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                SharedCommon.ErrorText = "<SSFUpdater_InstallAll>:" + ex.Message;
                // The list stops at the failed module: the install as a whole failed.
                retList.Add(InstallStatus.Fail);
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage(
                        "Install Patch: exception: " + ex.Message, DebugLog.IndentType.None);
                }
            }
            return retList;
        }

        /// <summary>
        /// Makes Close run its cleanup at most once; later calls return true.
        /// </summary>
        bool _closed = false;
        internal override bool Close()
        {
            bool ret = true;
            if (!_closed)
            {
                foreach (string file in setupFiles)
                {
                    try
                    {
                        // Backslashes are converted to the platform separator before the directory
                        // is taken.
                        string dir = Path.GetDirectoryName(file.Replace('\\', Path.DirectorySeparatorChar));
                        // Files in a Temp folder are deleted one by one, because that folder is
                        // shared. Otherwise the whole containing folder is removed. For example,
                        // "C:\A\Temp\x.exe" deletes only the file, while "C:\A\Setup\x.exe"
                        // deletes "C:\A\Setup".
                        if (dir.EndsWith(@"\Temp") || dir.EndsWith(@"\Temp\") || dir == Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar))
                            SharedCommon.DeleteFile(file, true);
                        else
                            SharedCommon.DeleteFolder(dir);
                    }
                    catch
                    {
                        // One failure makes the result false, but the loop still tries the
                        // remaining files.
                        ret = false;
                    }
                }
                _closed = true;
            }
            return ret;
        }

    }
}
