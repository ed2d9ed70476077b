/*
 * Downloads and installs patch cabs listed in the server's HPSSF_Patches.xml. IsUpdateNeeded loads
 * that document and runs Download in check-only mode, which stops at the first resource that needs
 * installing. A later Download call repeats the same filtering, downloads each needed cab into the
 * temp folder and queues it with its Post node. Install then extracts and runs each queued item,
 * folds the per-patch results into one status and records the applied update, and Close deletes
 * the setup files afterwards. The IsHpsaPatch flag splits the resources, so one instance handles
 * the HPSAPatch entry and another handles all the others.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using IXVEVO.SupportFramework.Common.Utilities;

namespace VelriFen
{
    internal class PatchUpdater : UpdateBase
    {
        /// <summary>
        /// Download fills this with one entry per successfully downloaded cab, and InstallAll
        /// consumes the entries in order. Nothing in this class clears the list, so a second
        /// Download call appends to it.
        /// </summary>
        private List<PostDownloadItem> postTasks = new List<PostDownloadItem>();
        /// <summary>
        /// IsUpdateNeeded sets this, and resets it to null when loading fails. Download refuses to
        /// run without it, so IsUpdateNeeded must be called first.
        /// </summary>
        private XmlDocument serverXmlDoc;
        public bool IsHpsaPatch;
        private bool _closed;

        /// <summary>
        /// The flag selects which resources this instance handles: true for the HPSAPatch entry
        /// only, false for every other entry.
        /// </summary>
        internal PatchUpdater(bool isHPSAPath)
        {
            IsHpsaPatch = isHPSAPath;
            _serverConfigFile = "HPSSF_Patches.xml";
            ServerLocation = UpdaterConfig.UpdaterBaseURL;
            _rootFolder = Path.GetTempPath();
        }

        internal override bool IsUpdateNeeded()
        {
            try
            {
                // LoadServerConfigFile comes from the base class. A null stream is reported as no
                // update needed, without setting any failure flags.
                Stream downloadConfigStream = LoadServerConfigFile();
                if (downloadConfigStream == null)
                    return false;

                serverXmlDoc = new XmlDocument();
                serverXmlDoc.Load(downloadConfigStream);
                // Runs the loop in check-only mode. Its return value is ignored because the answer
                // comes back through _updateNeeded.
                Download(true);

                return _updateNeeded;

            }
            catch (Exception ex)
            {
                serverFail = true;
                // Clearing the document makes a later Download return ConfigFileError instead of
                // working on the document from this failed attempt.
                serverXmlDoc = null;
                Report.ErrorLoadServerConfigXMLFile = true;
                SharedCommon.ErrorText = "<PatchUpdater_IsUpdateNeeded>:" + ex.Message;
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("isPatchUpdateNeeded: exception: " + ex.Message, DebugLog.IndentType.None);
            }
            return false;
        }
        internal override StatusCodeEnum Download()
        {
            return Download(false);
        }
        internal StatusCodeEnum Download(bool CheckOnly = false)
        {
            // In normal mode nothing happens unless the check pass found a needed patch, and the
            // call still reports Success.
            if (!CheckOnly && !_updateNeeded)
                return StatusCodeEnum.Success;
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Download Patchs Begin", DebugLog.IndentType.Indent);

            if (serverXmlDoc == null)
                return StatusCodeEnum.ConfigFileError;

            StatusCodeEnum downloadResult = StatusCodeEnum.Success;

            try
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("downloadPatchs: looping through server Patchs", DebugLog.IndentType.None);
                // Every Resource child goes through the same filters in both modes: the
                // ThrottleDwnload gate, the match between its name and IsHpsaPatch, the OnDemand
                // flag, and last the version and dependency checks.
                foreach (XmlNode xn in serverXmlDoc.DocumentElement.SelectNodes("Resource"))
                {
                    if (ThrottleDwnload(xn))
                    {
                        string patchName = xn["Name"].InnerText;
                        string patchVersion = xn["Version"].InnerText;

                        bool isHPSAPatch = string.Compare(patchName, "HPSAPatch", true) == 0;

                        if (IsHpsaPatch && !isHPSAPatch)
                            continue;

                        if (!IsHpsaPatch && isHPSAPatch)
                            continue;

                        // Entries whose OnDemand text is "True", in any casing, are never
                        // downloaded here.
                        XmlNode onDemandNode = xn.SelectSingleNode("OnDemand");

                        if (onDemandNode != null && string.Compare(onDemandNode.InnerText, "True", true) == 0)
                            continue;

                        XmlNode versionCheck = xn.SelectSingleNode("VersionCheck");
                        // Both checks live in the base class. Because of the short-circuit, the
                        // dependency check is skipped when the version check already says no.
                        bool needed = VersionCheck(versionCheck, patchVersion) && DependsCheck(xn.SelectSingleNode("Depends"));

                        // In check-only mode the first needed entry ends the loop with Success.
                        // When no entry is needed, the loop finishes and _updateNeeded keeps its
                        // earlier value.
                        if (CheckOnly)
                        {
                            if (!needed)
                                continue;
                            _updateNeeded = needed;
                            return downloadResult;
                        }

                        if (needed)
                        {
                            if (IsHpsaPatch)
                                SharedCommon.NeededUpdates |= UpdateType.HPSAPatch;
                            else
                                SharedCommon.NeededUpdates |= UpdateType.FrameworkPatch;

                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("downloadPatchs: " + patchName + " need to be downloaded", DebugLog.IndentType.None);
                            // With the temp path set in the constructor, a patch named P is
                            // fetched from ServerLocation/P.cab and saved as P.cab in that folder.
                            string destFilePath = _rootFolder + patchName + ".cab";
                            if (WebUtil.DownloadFileFromServer(ServerLocation + "/" + patchName + ".cab", destFilePath, true))
                            {
                                // Only cabs that downloaded are queued. The Post node may be null,
                                // and InstallAll checks for that before reading its Type.
                                XmlNode post = xn.SelectSingleNode("Post");
                                postTasks.Add(new PostDownloadItem(post, destFilePath));
                            }
                            else if (SharedCommon.ErrorCode == StatusCodeEnum.FileNotSigned)
                            {
                                downloadResult = StatusCodeEnum.FileNotSigned;
                            }
                            else
                            {
                                // A failure does not stop the loop, so the remaining patches are
                                // still tried, and the last failure decides the returned status.
                                downloadResult = StatusCodeEnum.DownloadFailure;
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("downloadPatchs: fail to download " + patchName, DebugLog.IndentType.None);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                downloadResult = StatusCodeEnum.UnKnownException;
                SharedCommon.ErrorText = "<PatchUpdater_Download>:" + ex.Message;
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("downloadPatchs: exception: " + ex.Message, DebugLog.IndentType.None);
            }
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("downloadPatchs: Exiting with allPatchsSuccessful=" + downloadResult.ToString(), DebugLog.IndentType.Outdent);
            return downloadResult;
        }
        /// <summary>
        /// GetInstallStatus, from the base class, folds the per-patch list into one status. Pass
        /// and Reboot both mark the HPSA or framework patch as applied, while NoInstall,
        /// ExtractFailuare and Fail are only logged.
        /// </summary>
        internal override InstallStatus Install()
        {
            InstallStatus result = GetInstallStatus(InstallAll());
            if (result == InstallStatus.NoInstall)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Install Patch: no need to install", DebugLog.IndentType.None);
            }
            else if (result == InstallStatus.ExtractFailuare)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Install Patch: extract failuare", DebugLog.IndentType.None);
            }
            else if (result == InstallStatus.Fail)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Install Patch: fail", DebugLog.IndentType.None);
            }
            else if (result == InstallStatus.Pass || result == InstallStatus.Reboot)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Install Patch: success", DebugLog.IndentType.None);
                if (IsHpsaPatch)
                    SharedCommon.AppliedUpdates |= UpdateType.HPSAPatch;
                else
                    SharedCommon.AppliedUpdates |= UpdateType.FrameworkPatch;
            }
            return result;
        }
        /// <summary>
        /// Returns one status per queued patch, in download order, unless an exception ends the
        /// loop early.
        /// </summary>
        internal List<InstallStatus> InstallAll()
        {
            List<InstallStatus> allInstalled = new List<InstallStatus>();

            try
            {
                // =====================================================
                // ============ Loop for the post actions list ==========
                // =====================================================
                foreach (PostDownloadItem postAction in postTasks)
                {
                    XmlNode postNode = postAction.PostNode;
                    string cabFilePath = postAction.CabFile;

                    string unzippedFolder;
                    // A Post node whose Type attribute is "Install", in any casing, extracts into
                    // the system temp path. Any other node, or no node, uses _rootFolder.
                    if (postNode != null && postNode.Attributes["Type"] != null && String.Compare(postNode.Attributes["Type"].Value, "Install", true) == 0)
                    {
                        unzippedFolder = Path.GetTempPath();
                    }
                    else
                    {
                        unzippedFolder = _rootFolder;
                    }
                    // ProcessPost is called once before extraction, with true as its last argument
                    // and its result ignored. It is then called again after extraction to get the
                    // exit code.
                    ProcessPost(postNode, unzippedFolder, true);
                    if (!WebUtil.UnzipFile(cabFilePath, unzippedFolder))
                    {
                        allInstalled.Add(InstallStatus.ExtractFailuare);
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Install Patch: fail to unzip file " + cabFilePath, DebugLog.IndentType.None);
                        continue;
                    }
                    int install_result = ProcessPost(postNode, unzippedFolder, false);
                    // Exit code 0 maps to Pass, 3010 to Reboot and 12 to Timeout. Any other code
                    // maps to Fail and is stored in Report.ExeReturnCodes, where a later failing
                    // patch overwrites an earlier one.
                    if (install_result == 0)
                    {
                        allInstalled.Add(InstallStatus.Pass);
                    }
                    else if (install_result == 3010)
                    {
                        allInstalled.Add(InstallStatus.Reboot);
                    }
                    else if (install_result == 12)
                    {
                        allInstalled.Add(InstallStatus.Timeout);
                    }
                    else
                    {
                        allInstalled.Add(InstallStatus.Fail);
                        Report.ExeReturnCodes = install_result.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                SharedCommon.ErrorText = "<PatchUpdater_InstallAll>:" + ex.Message;
                // The list stops at the failed patch: the install as a whole failed.
                allInstalled.Add(InstallStatus.Fail);
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Install Patch: exception: " + ex.Message, DebugLog.IndentType.None);
            }
            return allInstalled;
        }
        /// <summary>
        /// Deletes each entry of the base class's setupFiles list and returns false if any deletion
        /// threw, though it still tries the rest. The _closed flag makes repeat calls return true
        /// without deleting anything.
        /// </summary>
        internal override bool Close()
        {
            bool deleteResult = true;
            if (!_closed)
            {
                foreach (string setupFile in setupFiles)
                {
                    try
                    {
                        string folder = Path.GetDirectoryName(setupFile.Replace('\\', Path.DirectorySeparatorChar));
                        // A file lying directly in a folder named Temp, or directly in the system
                        // temp path, is deleted alone. Any other file takes its whole folder with
                        // it. GetTempPath ends with a separator, hence the TrimEnd before the
                        // comparison. Example: ...\Temp\setup.exe deletes only setup.exe, while
                        // ...\Temp\P1\setup.exe deletes the folder P1.
                        if (folder.EndsWith(@"\Temp") || folder.EndsWith(@"\Temp\") || folder == Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar))
                        {
                            SharedCommon.DeleteFile(setupFile, true);
                        }
                        else
                        {
                            SharedCommon.DeleteFolder(folder);
                        }
                    }
                    catch
                    {
                        deleteResult = false;
                    }
                }
                _closed = true;
            }
            return deleteResult;
        }
    }
}
