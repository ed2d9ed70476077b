/*
 * Fetches the solution packages listed in a server catalog into the Solutions folder. The
 * constructor presets _updateNeeded, so IsUpdateNeeded only has to load the catalog and returns
 * true whenever it parses. Download then walks each Resource entry and keeps those that pass the
 * throttling, OnDemand, VersionCheck and Depends tests. It downloads each kept entry as a .cab,
 * runs the pre and post actions around extraction, and folds failures into one status. No local
 * record of installed solutions is kept, so each run decides only from those tests.
 */
using System;
using System.Xml;
using System.IO;
using IXVEVO.SupportFramework.Common.Utilities;

namespace VelriFen.HPResources
{
    /// <summary>
    /// Downloads solution updates in catalog
    /// </summary>
    class SolutionUpdater: UpdateBase
    {
        /// <summary>
        /// Catalog parsed by IsUpdateNeeded. It is null after a failed load, which makes Download
        /// return ConfigFileError.
        /// </summary>
        XmlDocument serverXmlDoc = null;
        /// <summary>
        /// Version text of the entry being processed; it is overwritten on every loop pass.
        /// </summary>
        string serVersion = null;
        /// <summary>
        /// Ensures the Solutions need flag is raised at most once, and gates the applied flag at
        /// the end of Download.
        /// </summary>
        private bool setNeededUpdates = false;

        internal SolutionUpdater()
        {
            _serverConfigFile = "HPSF_Solutions.xml";
            ServerLocation = UpdaterConfig.UpdaterBaseURL;
            _rootFolder = SharedCommon.HPSAPath + "Solutions" + @"\";
            // With this preset, IsUpdateNeeded's answer depends only on whether the catalog loads
            // and parses.
            _updateNeeded = true;
        }

        // HPSF Solution update process
        internal override bool IsUpdateNeeded()
        {
            try
            {
                // A null stream returns false without marking a server failure; only exceptions do
                // that.
                Stream serverXmlStream = LoadServerConfigFile();
                if (serverXmlStream == null)
                {
                    return false;
                }
                //load to serverXmlDoc
                serverXmlDoc = new XmlDocument();
                serverXmlDoc.Load(serverXmlStream);
                return _updateNeeded;
            }
            catch (System.Exception e)
            {
                // detected when server is not avaible (internet connection errors also)
                serverFail = true;
                Report.ErrorLoadServerConfigXMLFile = true;
                serverXmlDoc = null;
                SharedCommon.ErrorText = "<SolutionUpdater_IsUpdateNeeded>:" + e.Message;
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("IsSolutionUpdateNeeded: exception: " + e.Message, DebugLog.IndentType.None);
                }
            }
            return false;
        }// end of IsUpdateNeeded

        /// <summary>
        /// Downloads HPSF solutions
        /// </summary>
        internal override StatusCodeEnum Download()
        {
            if (!_updateNeeded)
            {
                return StatusCodeEnum.Success;
            }

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("Download Solutions Begin", DebugLog.IndentType.Indent);
            }

            if (serverXmlDoc == null)
            {
                return StatusCodeEnum.ConfigFileError;
            }

            // Starts at Success. Every failing entry overwrites it, so the last failure's code is
            // returned.
            StatusCodeEnum allResourcesSuccessful = StatusCodeEnum.Success;
            try
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("downloadSolutions: looping through server resources", DebugLog.IndentType.None);
                }
                //checking server resources
                XmlNodeList serverResources = serverXmlDoc.DocumentElement.SelectNodes("Resource");
                foreach (XmlNode serverResource in serverResources)
                {
                    // Entries rejected by throttling are skipped for this run.
                    if (!ThrottleDwnload(serverResource))
                    {
                        continue;
                    }
                    XmlNode serOD = serverResource.SelectSingleNode("OnDemand");
                    bool isOnDemand = serOD != null && (string.Compare(serOD.InnerText, "True", true) == 0);
                    bool isResourceNeeded = false; //supported solutions to be updated/downloaded

                    string serverResourceName = serverResource["Name"].InnerText;
                    serVersion = serverResource["Version"].InnerText;
                    XmlNode serverVersionCheck = serverResource.SelectSingleNode("VersionCheck");
                    // Without VersionCheck, only the Depends test decides; there is no local
                    // version to compare with.
                    if (serverVersionCheck == null)
                    {
                        isResourceNeeded = DependsCheck(serverResource.SelectSingleNode("Depends"));
                    }
                    else
                    {
                        // An on-demand solution whose checked file already exists is skipped, with
                        // no forced-download exception here. Otherwise VersionCheck must pass
                        // before DependsCheck runs.
                        if (isOnDemand && IsFileExist(serverVersionCheck))
                        {
                            continue;
                        }
                        isResourceNeeded = VersionCheck(serverVersionCheck, serVersion) && DependsCheck(serverResource.SelectSingleNode("Depends"));
                    }

                    if (isResourceNeeded)
                    {
                        if (!setNeededUpdates)
                        {
                            //only set neededUpdates when something is really need 
                            setNeededUpdates = true;
                            SharedCommon.NeededUpdates |= UpdateType.Solutions;
                        }
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("downloadSolutions: " + serverResourceName + " need to be downloaded", DebugLog.IndentType.None);
                        }
                        string resourceFilePath = _rootFolder + serverResourceName + ".cab";
                        // Server names that resolve outside the Solutions folder are rejected
                        // before anything is written.
                        if (!IsInsideRootFolder(resourceFilePath))
                        {
                            allResourcesSuccessful = StatusCodeEnum.DownloadFailure;
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("downloadSolutions: invalid resource name " + serverResourceName, DebugLog.IndentType.None);
                            }
                            continue;
                        }
                        //Download file from server
                        if (WebUtil.DownloadFileFromServer(ServerLocation + "/" + serverResourceName + ".cab", resourceFilePath, true))
                        {
                            //1)process pre/dwnload action
                            //2)unzip to temp folder if post action is install, to root folder otherwise
                            //3)process post action
                            //Process PostProcessing
                            try
                            {
                                XmlNode serverPost = serverResource.SelectSingleNode("Post");
                                // A Post Type of Install, in any case, extracts to the temp
                                // folder. Any other or missing Post extracts straight into the
                                // Solutions folder.
                                string unzipFolder = (serverPost != null && serverPost.Attributes["Type"] != null && string.Compare(serverPost.Attributes["Type"].Value, "Install", true) == 0) ?
                                   System.IO.Path.GetTempPath() :
                                   _rootFolder;
                                // Runs the pre-extraction part of the Post actions; its return
                                // value is ignored.
                                ProcessPost(serverPost, unzipFolder, true);
                                if (WebUtil.UnzipFile(resourceFilePath, unzipFolder))
                                {
                                    //execute Post filter
                                    if (ProcessPost(serverPost, unzipFolder, false) == (int)StatusCodeEnum.TimeoutPostAction)
                                    {
                                        // A post-action timeout becomes the overall status.
                                        allResourcesSuccessful = StatusCodeEnum.TimeoutPostAction;
                                    }
                                }
                                else
                                {
                                    // Unzip gives only true or false, so the shared ErrorCode
                                    // tells an unsigned package apart from other extraction
                                    // failures.
                                    if (SharedCommon.ErrorCode == StatusCodeEnum.FileNotSigned)
                                    {
                                        allResourcesSuccessful = StatusCodeEnum.FileNotSigned;
                                        if (DebugLog.IsDebug)
                                        {
                                            DebugLog.LogDebugMessage("downloadSolutions: file not signed: " + serverResourceName, DebugLog.IndentType.None);
                                        }
                                    }
                                    else
                                    {
                                        allResourcesSuccessful = StatusCodeEnum.ExtractFailuare;
                                        if (DebugLog.IsDebug)
                                        {
                                            DebugLog.LogDebugMessage("downloadSolutions: fail to unzip " + serverResourceName, DebugLog.IndentType.None);
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // A failure inside one entry is recorded, and the loop continues
                                // with the next.
                                allResourcesSuccessful = StatusCodeEnum.UnKnownException;
                                SharedCommon.ErrorText = "<SolutionUpdater_Download>:" + e.Message;
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("downloadSolutions: exception downloading " + serverResourceName + ": " + e.Message, DebugLog.IndentType.None);
                                }
                            }
                        }
                        else
                        {
                            allResourcesSuccessful = StatusCodeEnum.DownloadFailure;
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("downloadSolutions: fail to download " + serverResourceName, DebugLog.IndentType.None);
                            }
                        }
                    } //end of updated from server 
                } //end of looping

            }
            catch (Exception e)
            {
                // An exception outside the per-entry try, such as a missing Name or Version
                // element, ends the loop.
                allResourcesSuccessful = StatusCodeEnum.UnKnownException;
                SharedCommon.ErrorText = "<SolutionUpdater_Download>:" + e.Message;
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("downloadSolutions: exception: " + e.Message, DebugLog.IndentType.None);
                }
            }
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("downloadSolutions: Exiting with allResourcesSuccessful=" + allResourcesSuccessful, DebugLog.IndentType.Outdent);
            }
            // Solutions count as applied only if at least one entry was needed and none failed.
            if (setNeededUpdates && (allResourcesSuccessful == StatusCodeEnum.Success))
            {
                SharedCommon.AppliedUpdates |= UpdateType.Solutions;
            }
            return allResourcesSuccessful;
        }//end of Download

        private bool IsInsideRootFolder(string filePath)
        {
            try
            {
                // GetFullPath resolves .. segments, and the trailing separator keeps a sibling
                // like Solutions2 from passing as inside. Any path error counts as outside.
                string root = Path.GetFullPath(_rootFolder);
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    root += Path.DirectorySeparatorChar;
                }
                return Path.GetFullPath(filePath).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

    }//end of SolutionUpdater class

}// end of HPResources
