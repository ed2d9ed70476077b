/*
 * Keeps a folder of resource packages in step with a server catalog. IsUpdateNeeded loads the
 * server XML and compares its ResourceVersion with the one kept in the registry. Download then
 * walks each Resource entry and decides from the local record and the OnDemand, VersionCheck and
 * Depends rules whether to fetch it. For each needed entry it downloads the .cab, runs the pre and
 * post actions around extraction, and records the server entry in the local XML; the HPSF_Config
 * entry instead drives downloadTranslations and downloadConfig. IsUpdateNeeded must run first,
 * because Download relies on the serverXmlDoc, serVer and _updateNeeded it sets, and a run with no
 * failure writes serVer back through setResourceVersion.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using IXVEVO.SupportFramework.Common.Utilities;

namespace VelriFen.HPResources
{
    internal class ResourceUpdater: UpdateBase
    {
        /// <summary>
        /// Server catalog version, set by IsUpdateNeeded and written to the registry and local XML
        /// by setResourceVersion; it stays null if the catalog never loaded.
        /// </summary>
        Version serVer = null;
        /// <summary>
        /// Parsed server catalog. It is null until IsUpdateNeeded succeeds and is reset to null
        /// when it fails, which makes Download return ConfigFileError.
        /// </summary>
        XmlDocument serverXmlDoc = null;
        /// <summary>
        /// Local record of installed resources: a root with a ResourceVersion node plus one
        /// Resource child per entry copied from the server catalog.
        /// </summary>
        XmlDocument localXmlDoc = null;
        /// <summary>
        /// Guards the Resources flag in SharedCommon.NeededUpdates so it is raised once per
        /// instance, and only when some resource is actually needed.
        /// </summary>
        private bool setNeededUpdates = false;
        string localXMLFile;
        /// <summary>
        /// Overall status of Download. Each failing resource overwrites it, so after several
        /// failures it holds the last one's code. Being a field, it keeps its value between calls
        /// on the same instance.
        /// </summary>
        StatusCodeEnum allResourcesSuccessful;

        internal ResourceUpdater()
        {
            _serverConfigFile = "HPSF_Resources.xml";
            ServerLocation = UpdaterConfig.UpdaterBaseURL;
            _rootFolder = SharedCommon.HPSAPath + @"Resources\";
            localXMLFile = localXMLFile = _rootFolder + "HPSF_Resources.xml";
            localXmlDoc = new XmlDocument();
            // A missing or unreadable local file does not stop construction: the document just
            // stays empty and is rebuilt below.
            if (File.Exists(localXMLFile))
            {
                try
                {
                    localXmlDoc.Load(localXMLFile);
                }
                catch (System.Exception e)
                {
                    SharedCommon.ErrorText = "<ResourceUpdater>:" + e.Message;
                    if (DebugLog.IsDebug)
                    { 
                        DebugLog.LogDebugMessage("Exception loading localXmlDoc: " + e.Message, DebugLog.IndentType.None);
                    }
                }
            }
            if (localXmlDoc.DocumentElement == null)
            {
                XmlNode localHPSFResourcesNode = SharedCommon.AddOrUpdateXmlNode(ref localXmlDoc, "HPSF_Resources", null, localXmlDoc);
                SharedCommon.AddOrUpdateXmlNode(ref localXmlDoc, "ResourceVersion", RegistryHelper.GetValueAsString(RegPaths.Local_HPSF, "ResourceVersion", false, "0.0.0.0"), localHPSFResourcesNode);
            }
        }

        // Resource update process
        internal override bool IsUpdateNeeded()
        {
            try
            {
                // A null stream means the catalog could not be fetched. Only an exception, not
                // this path, marks a server failure.
                Stream serverXmlStream = LoadServerConfigFile();
                if (serverXmlStream == null)
                {
                    return false;
                }
                //load to serverXmlDoc
                Version locVer = new Version(RegistryHelper.GetValueAsString(RegPaths.Local_HPSF, "ResourceVersion", false, "0.0.0.0"));

                serverXmlDoc = new XmlDocument();
                using (serverXmlStream)
                    serverXmlDoc.Load(serverXmlStream);
                serVer = new Version(serverXmlDoc.DocumentElement.SelectSingleNode("ResourceVersion").InnerText);

                _updateNeeded = (serVer > locVer);
                return _updateNeeded;
            }
            catch (System.Exception e)
            {
                // Any load or parse error marks the server as failed and drops the catalog, so
                // Download cannot work from partial data.
                serverFail = true;
                Report.ErrorLoadServerConfigXMLFile = true;
                serverXmlDoc = null;
                SharedCommon.ErrorText = "<ResourceUpdater_IsUpdateNeeded>:" + e.Message;
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("isResourceUpdateNeeded: exception: " + e.Message, DebugLog.IndentType.None);
                }
            }
            return false;
        }// end of IsUpdateNeeded

        internal override StatusCodeEnum Download()
        {
            // When the version check found nothing newer, report success without touching any
            // files.
            if (!_updateNeeded)
            {
                return StatusCodeEnum.Success;
            }

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("Download Resources Begin", DebugLog.IndentType.Indent);
            }

            // Without a parsed catalog there is nothing to walk.
            if (serverXmlDoc == null)
            {
                return StatusCodeEnum.ConfigFileError;
            }
            try
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("downloadResources: looping through server resources", DebugLog.IndentType.None);
                }
                //checking server resources
                bool bLocalXmlExists = System.IO.File.Exists(_rootFolder + "HPSF_Resources.xml");
                // bLocalXmlExists checks the file on disk, not localXmlDoc. The skeleton built by
                // the constructor does not count, so with no file every entry is treated as new
                // and localResource stays null.
                XmlNodeList serverResources = serverXmlDoc.DocumentElement.SelectNodes("Resource");
                foreach (XmlNode serverResource in serverResources)
                {
                    // Entries rejected by the throttling rule are skipped for this run.
                    if (!ThrottleDwnload(serverResource))
                    {
                        continue;
                    }
                    XmlNode serOD = serverResource.SelectSingleNode("OnDemand");
                    // OnDemand is true only for the text True in any letter case; a missing
                    // element or any other text means false.
                    bool isOnDemand = (serOD != null && (string.Compare(serOD.InnerText, "True", true) == 0));
                    bool isResourceNeeded = false; //supported resources to be updated/downloaded

                    // Name and Version are required child elements. A missing one throws and ends
                    // the whole loop through the outer catch.
                    string serverResourceName = serverResource["Name"].InnerText;
                    string serverResourceVersion = serverResource["Version"].InnerText;
                    XmlNode serverVersionCheck = serverResource.SelectSingleNode("VersionCheck");
                    XmlNode localResource = null;
                    if (bLocalXmlExists)
                    {
                        localResource = localXmlDoc.DocumentElement.SelectSingleNode("Resource[Name='" + serverResourceName + "']");
                    }
                    // Without a VersionCheck element the decision rests on the local record. A
                    // resource absent locally is needed if its dependencies pass. A resource
                    // already recorded is skipped when on demand; otherwise it is needed only if
                    // the server Version is higher than the recorded one, e.g. 3.1 over 3.0.5.
                    if (serverVersionCheck == null)
                    {
                        if (!bLocalXmlExists || localResource == null)
                        {
                        isResourceNeeded = DependsCheck(serverResource.SelectSingleNode("Depends"));
                    }
                    else
                    {
                            if (localResource != null)
                            {
                                if (isOnDemand)
                                {
                                    continue;
                                }
                                if (new Version(serverResourceVersion) > new Version(localResource.SelectSingleNode("Version").InnerText))
                                {
                                    if (DebugLog.IsDebug)
                                    {
                                        DebugLog.LogDebugMessage("Download Resources: " + serverResourceName + " has higher version on server", DebugLog.IndentType.None);
                                    }
                                    isResourceNeeded = DependsCheck(serverResource.SelectSingleNode("Depends"));
                                }
                            }
                        }   //end of "is local xml exists"
                    }
                    else
                    {
                        // With a VersionCheck element, an on-demand resource whose checked file
                        // already exists is left alone unless ForceDownload asks for it. Every
                        // other entry goes through VersionCheck and then DependsCheck, which does
                        // not run when the version test fails.
                        if (isOnDemand && IsFileExist(serverVersionCheck) && !ForceDownload(serverVersionCheck))
                        {
                            continue;
                        }

                        isResourceNeeded = VersionCheck(serverVersionCheck, serverResourceVersion) && DependsCheck(serverResource.SelectSingleNode("Depends"));

                    }

                    if (isResourceNeeded)
                    {
                        if (!setNeededUpdates)
                        {
                            //only set neededUpdates when something is really need 
                            setNeededUpdates = true;
                            SharedCommon.NeededUpdates |= UpdateType.Resources;
                        }

                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("downloadResources: " + serverResourceName + " need to be downloaded", DebugLog.IndentType.None);
                        }
                        //Special process for HPSF_Config and transalations
                        if (string.Compare("HPSF_Config", serverResourceName, true) == 0)
                        {
                            // Short-circuit: if translations fail, downloadConfig is not called at
                            // all and the entry counts as a download failure.
                            if (downloadTranslations() && downloadConfig())
                            {
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("Main: Download translations and HPSF_config successfully", DebugLog.IndentType.None);
                                }
                            }
                            else //fail
                            {
                                allResourcesSuccessful = StatusCodeEnum.DownloadFailure;
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("downloadResources: fail to download " + serverResourceName, DebugLog.IndentType.None);
                                }
                            }
                        }
                        else
                        {
                            // The file name comes from the server's Name text. IsInsideRootFolder
                            // rejects names that resolve outside the Resources folder, such as
                            // ones with ..\ segments.
                            string resourceFilePath = _rootFolder + serverResourceName + ".cab";
                            if (!IsInsideRootFolder(resourceFilePath))
                            {
                                allResourcesSuccessful = StatusCodeEnum.DownloadFailure;
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("downloadResources: invalid resource name " + serverResourceName, DebugLog.IndentType.None);
                                }
                                continue;
                            }
                            //Download file from server
                            if (WebUtil.DownloadFileFromServer(ServerLocation + "/" + serverResourceName + ".cab", resourceFilePath, true))
                            {
                                //1)process pre/dwnload action
                                //2)unzip to temp folder if post action is install, to root folder otherwise
                                //3)process post action
                                //4)Save in local xml
                                //Process PostProcessing
                                try
                                {
                                    XmlNode serverPost = serverResource.SelectSingleNode("Post");
                                    // A Post element whose Type is Install, in any case, extracts
                                    // to the temp folder; any other or missing Post extracts
                                    // directly into the Resources folder.
                                    string unzipFolder = (serverPost != null && serverPost.Attributes["Type"] != null && string.Compare(serverPost.Attributes["Type"].Value, "Install", true) == 0) ?
                                        Path.GetTempPath() :
                                        _rootFolder;
                                    // The true flag runs the pre-extraction part of the Post
                                    // actions; its result is not checked.
                                    ProcessPost(serverPost, unzipFolder, true);
                                    // For ProductConfig, wait for any running ProductConfig task
                                    // to end before extracting. The loop polls once a second for
                                    // at most 600 polls, about ten minutes, then kills
                                    // ProductConfig.exe if it is still running.
                                    if (string.Compare(serverResourceName, "ProductConfig", true) == 0)
                                    {
                                        int maxTime = 600;//Try 10 minutes
                                        while (SharedCommon.isTaskRunning("ProductConfig") && (maxTime > 0))
                                        {
                                            Thread.Sleep(1000);
                                            maxTime--;
                                        }
                                        if ((maxTime <= 0) && SharedCommon.isTaskRunning("ProductConfig"))
                                        {
                                            if (DebugLog.IsDebug)
                                            {
                                                DebugLog.LogDebugMessage("ProductConfig runs for more than 15 minutes, kill it", DebugLog.IndentType.None);
                                            }
                                            SharedCommon.KillTask("ProductConfig.exe", false, false);
                                        }
                                    }
                                    // On failure, the cause is read from SharedCommon.ErrorCode
                                    // below.
                                    if (WebUtil.UnzipFile(resourceFilePath, unzipFolder))
                                    {
                                        if (DebugLog.IsDebug)
                                        {
                                            DebugLog.LogDebugMessage("downloadResources: saving local xml file", DebugLog.IndentType.None);
                                        }
                                        //update local XML config file on success
                                        if (localResource != null)
                                        {
                                            // The old entry is replaced rather than added to, so
                                            // the Name is not duplicated. ImportNode deep-copies
                                            // the server entry into localXmlDoc, and saving right
                                            // away keeps this record even if a later resource
                                            // fails.
                                            localXmlDoc.DocumentElement.RemoveChild(localResource);
                                        }
                                        localResource = localXmlDoc.ImportNode(serverResource, true);
                                        localXmlDoc.DocumentElement.AppendChild(localResource);
                                        localXmlDoc.Save(localXMLFile);

                                        //execute Post filter
                                        if (ProcessPost(serverPost, unzipFolder, false) == (int)StatusCodeEnum.TimeoutPostAction)
                                        {
                                            // A post-action timeout is reported, but the resource
                                            // stays recorded in the local XML.
                                            allResourcesSuccessful = StatusCodeEnum.TimeoutPostAction;
                                        }
                                    }
                                    else
                                    {
                                        // UnzipFile reports only true or false, so the shared
                                        // ErrorCode tells an unsigned package apart from other
                                        // extraction failures.
                                        if (SharedCommon.ErrorCode == StatusCodeEnum.FileNotSigned)
                                        {
                                            allResourcesSuccessful = StatusCodeEnum.FileNotSigned;
                                            if (DebugLog.IsDebug)
                                            {
                                                DebugLog.LogDebugMessage("downloadResources: file not signed: " + serverResourceName, DebugLog.IndentType.None);
                                            }
                                        }
                                        else
                                        {
                                            allResourcesSuccessful = StatusCodeEnum.ExtractFailuare;
                                            if (DebugLog.IsDebug)
                                            {
                                                DebugLog.LogDebugMessage("downloadResources: fail to unzip " + serverResourceName, DebugLog.IndentType.None);
                                            }
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    // An exception while processing one resource is recorded, and
                                    // the loop moves on to the next entry.
                                    allResourcesSuccessful = StatusCodeEnum.UnKnownException;
                                    SharedCommon.ErrorText = "<ResourceUpdater_Download>:" + e.Message;
                                    if (DebugLog.IsDebug)
                                    {
                                        DebugLog.LogDebugMessage("downloadResources: exception downloading " + serverResourceName + ": " + e.Message, DebugLog.IndentType.None);
                                    }
                                }
                                
                            }
                            else //fail
                            {
                                allResourcesSuccessful = StatusCodeEnum.DownloadFailure;
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("downloadResources: fail to download " + serverResourceName, DebugLog.IndentType.None);
                                }
                            }
                        }
                    } //end of updated from server 
                } //end of looping

            }
            catch (Exception e)
            {
                // Reached when the loop itself throws, for example on a missing Name or Version
                // element; the remaining entries are not processed.
                allResourcesSuccessful = StatusCodeEnum.UnKnownException;
                SharedCommon.ErrorText = "<ResourceUpdater_Download>:" + e.Message;
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("downloadResources: exception: " + e.Message, DebugLog.IndentType.None);
                }
            }
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("downloadResources: Exiting with allResourcesSuccessful=" + allResourcesSuccessful, DebugLog.IndentType.Outdent);
            }
            // Only a run with no recorded failure marks resources applied and stores the new
            // catalog version. After a partial run the registry version stays lower, so the next
            // IsUpdateNeeded still sees the server as newer.
            if (allResourcesSuccessful == StatusCodeEnum.Success)
            {
                SharedCommon.AppliedUpdates |= UpdateType.Resources;
                setResourceVersion();
            }
            return allResourcesSuccessful;
        }//end of Download

        /// <summary>
        /// Downloads HPSF_Config.cab into the Resources folder and extracts it there. On success it
        /// sets the Reload flag and marks the config update applied. The config need is flagged
        /// first, before any outcome is known, and any exception gives false.
        /// </summary>
        internal bool downloadConfig()
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("downloadConfig: Begin", DebugLog.IndentType.Indent);
            }
            SharedCommon.NeededUpdates |= UpdateType.HPSFConfig;
            bool isConfigSuccess = false;
            try
            {
                string localConfigFile = _rootFolder + "HPSF_Config.cab";
                if (WebUtil.DownloadFileFromServer(ServerLocation + "/HPSF_Config.cab", localConfigFile, true))
                {
                    if (WebUtil.UnzipFile(localConfigFile, _rootFolder))
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("downloadResources: updating registry with resource version " + serVer.ToString(), DebugLog.IndentType.None);
                        }
                        //Reload HPSF
                        setReload();
                        isConfigSuccess = true;
                    }//end of unzip
                }//end of download
            }
            catch (System.Exception e)
            {
                SharedCommon.ErrorText = "<ResourceUpdater_downloadConfig>:" + e.Message;
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("downloadConfig: exception: " + e.Message, DebugLog.IndentType.None);
                }
            }
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("downloadConfig: Exiting with isConfigSuccess=" + isConfigSuccess, DebugLog.IndentType.Outdent);
            }
            if ( isConfigSuccess)
            {
                SharedCommon.AppliedUpdates |= UpdateType.HPSFConfig;
            }
            return isConfigSuccess;
        }

        /**
	    * Get the SID of the user that runs HPSF, empty if it is not running
	    */
        private string GetSIDValue()
        {
            string sidValue = "";
            try
            {
                // Queries WMI for processes named HPSF.exe and asks the first match for its owner
                // SID through GetOwnerSid, which fills the one-element argument array. No match or
                // any WMI error gives the empty string.
                ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(new ObjectQuery("Select * from Win32_Process " + "Where Name = 'HPSF.exe'"));
                if (managementObjectSearcher.Get().Count == 0)
                    return sidValue;
                foreach (ManagementObject k in managementObjectSearcher.Get())
                {
                    string[] eventArgs = new string[1];
                    k.InvokeMethod("GetOwnerSid", (object[])eventArgs);
                    sidValue = eventArgs[0];
                    return sidValue;
                }
            }
            catch
            {
                return sidValue;

            }
            return sidValue;
        }

        /**
	     * Set reload to 1 so HPSF will reloads the config files the next time it's started
	     */
        private void setReload()
        {
            // Prefers the HPSF key under HKEY_USERS for the SID of the running HPSF process, so
            // the flag lands in that user's hive. With no SID it uses the current user's hive.
            try
            {
                RegistryKey hpsfUserRegKey = null;

                string sidValue = GetSIDValue();

                if (sidValue == "")
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("setReload: SIDValue is empty", DebugLog.IndentType.None);
                    }
                    hpsfUserRegKey = Registry.CurrentUser.OpenSubKey("Software\\MellaDor\\HPSF", true);
                }
                else
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("setReload: getting users key with SIDValue " + sidValue, DebugLog.IndentType.None);
                    }
                    hpsfUserRegKey = Registry.Users.OpenSubKey(sidValue + "\\Software\\MellaDor\\HPSF", true);
                }

                // If the chosen key does not exist, it is created under the current user's hive,
                // even when a SID was found. Any registry error is logged and swallowed.
                if (hpsfUserRegKey == null)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("setReload: hpsfUserRegKey is null, create the key", DebugLog.IndentType.None);
                    }
                    Registry.CurrentUser.CreateSubKey("Software\\MellaDor\\HPSF").Close();
                    hpsfUserRegKey = Registry.CurrentUser.OpenSubKey("Software\\MellaDor\\HPSF", true);
                }

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("setReload: hpsfUserRegKey is valid, setting Reload=1", DebugLog.IndentType.None);
                }
                // Reload is written as the string 1, not as a number.
                hpsfUserRegKey.SetValue("Reload", "1");
                hpsfUserRegKey.Close();
            }
            catch (Exception e)
            {
                SharedCommon.ErrorText = "<ResourceUpdater_setReload>:" + e.Message;
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("setReload: exception: " + e.Message, DebugLog.IndentType.None);
                }
            }
        }
        /// <summary>
        /// Stores serVer in the registry and in the local XML's ResourceVersion node, then saves
        /// the file. It does nothing when the catalog version was never read. A missing
        /// ResourceVersion node is skipped, but the file is still saved.
        /// </summary>
        private void setResourceVersion()
        {
            if (serVer != null)
            {
                RegistryHelper.SetValue(RegPaths.Local_HPSF, "ResourceVersion", serVer.ToString(), false);
                XmlNode node = localXmlDoc.DocumentElement.SelectSingleNode("ResourceVersion");
                if (node != null)
                {
                    node.InnerText = serVer.ToString();
                }
                localXmlDoc.Save(localXMLFile);
            }
        }
        /// <summary>
        /// Takes each language from getSupportedLanguages and downloads
        /// Translations/&lt;lang&gt;/localize_&lt;lang&gt;.cab into the matching local folder, then
        /// extracts it there. A failing language does not stop the others; any failed download,
        /// extraction or per-language exception makes the result false.
        /// </summary>
        internal bool downloadTranslations()
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("downloadTranslations: Begin", DebugLog.IndentType.Indent);
            }
            SharedCommon.NeededUpdates |= UpdateType.Translations;
            // Starts true, so an empty language list counts as success. A failed download, an
            // unzip failure or an exception clears it.
            bool allDownloaded = true;
            try
            {
                System.Collections.ArrayList languages = getSupportedLanguages();
                for (int j = 0; j < languages.Count; j++)
                {
                    try
                    {
                        string currentLanguage = languages[j].ToString();
                        string serverTranslationName = "localize_" + currentLanguage;
                        // Example: for en-US the local file is
                        // <root>Translations\en-US\localize_en-US.cab, and the server path is
                        // /Translations/en-US/localize_en-US.cab.
                        string localTranslationFile = _rootFolder + "Translations\\" + currentLanguage + "\\" + serverTranslationName + ".cab";
                        if (WebUtil.DownloadFileFromServer(ServerLocation + "/Translations/" + languages[j].ToString() + "/" + serverTranslationName + ".cab", localTranslationFile, true))
                        {
                            if (!WebUtil.UnzipFile(localTranslationFile, _rootFolder + "Translations" + "\\" + currentLanguage))
                            {
                                allDownloaded = false;
                            }
                        }
                        else
                        {
                            allDownloaded = false;
                        }
                    }
                    catch (System.Exception)
                    {
                        //catch exception here and carry on with the next language
                        allDownloaded = false;
                    }
                }
            }
            catch (System.Exception e)
            {
                SharedCommon.ErrorText = "<ResourceUpdater_downloadTranslations>:" + e.Message;
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("downloadTranslations: exception: " + e.Message, DebugLog.IndentType.None);
                }
            }
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("downloadTranslations: Exiting with allDownloaded=" + allDownloaded, DebugLog.IndentType.Outdent);
            }
            if (allDownloaded)
            {
                SharedCommon.AppliedUpdates |= UpdateType.Translations;
            }
            return allDownloaded;
        }

        /// <summary>
        /// Builds the list of languages to fetch from the subkey names under the MUI UILanguages
        /// registry key, or just en-US if that key cannot be read. A language is kept only where
        /// WebUtil.ServerFileExists returns true for its name. Each kept language gets its
        /// Translations subfolder created, so the later download has a target directory.
        /// </summary>
        internal System.Collections.ArrayList getSupportedLanguages()
        {
            System.Collections.ArrayList availableLanguagesV = new System.Collections.ArrayList();
            string[] upSupportedLanguages;
            try
            {
                upSupportedLanguages = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\MUI\\UILanguages").GetSubKeyNames();
            }
            catch
            {
                upSupportedLanguages = new string[] { "en-US" };
            }

            for (int i = 0; i < upSupportedLanguages.Length; i++)
            {
                string upgLanguage = upSupportedLanguages[i].ToString();
                if (WebUtil.ServerFileExists(upgLanguage))
                {
                    availableLanguagesV.Add(upgLanguage);
                    System.IO.Directory.CreateDirectory(_rootFolder + "Translations" + "\\" + upgLanguage);

                }
            }
            return availableLanguagesV;
        }

        /// <summary>
        /// Check if the warranty checker is older than 5.13.1.1, if so, force the download.
        /// </summary>
        private bool ForceDownload(XmlNode node)
        {
            // Only a VersionCheck naming HPWarrantyChecker.exe, in any case, can force a download;
            // every other name returns false. The Path attribute is optional, but a missing Name
            // attribute throws outside the try.
            if (node == null)
                return false;
            string resourcePath = (node.Attributes["Path"] == null) ? string.Empty : node.Attributes["Path"].Value;
            string serverResourceName = node.Attributes["Name"].Value;
            if (string.Compare(serverResourceName, "HPWarrantyChecker.exe", true) == 0)
            {
                try
                {
                    string filePath = null;
                    // The path is the root folder, then Path if given, then the name: Path Tools
                    // and Path Tools\ both yield <root>Tools\HPWarrantyChecker.exe.
                    if (string.IsNullOrEmpty(resourcePath))
                    {
                        filePath = _rootFolder+ serverResourceName;
                    }
                    else if (!resourcePath.EndsWith(@"\"))
                    {
                        filePath = _rootFolder + resourcePath + @"\" + serverResourceName;
                    }
                    else
                    {
                        filePath = _rootFolder + resourcePath + serverResourceName;
                    }
                    
                    if (new Version(FileVersionInfo.GetVersionInfo(filePath).FileVersion) < new Version("5.13.1.1"))
                    {
                        return true;
                    }
                }
                catch
                { }
            }
            return false;
        }

        private bool IsInsideRootFolder(string filePath)
        {
            try
            {
                // GetFullPath resolves .. segments before the prefix test. The trailing separator
                // stops a sibling such as Resources2 from passing as inside Resources. The
                // comparison ignores case as Windows paths do, and any path error counts as
                // outside.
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

    }//end of ResourceUpdater class

}// end of HPResources
