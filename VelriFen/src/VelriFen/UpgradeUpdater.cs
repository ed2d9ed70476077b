/*
 * Manages a full product upgrade driven by a server XML document with a single entry. Its state
 * lives in a local XML file under the common application data folder: last check, status,
 * attempts, fail count and result code. The constructor loads that file and reads the Auto flag
 * and the stored version. IsUpdateNeeded compares the server version with the installed product
 * and saves status in its finally block. Download may first deal with .NET 4.5, then fetches the
 * installer to the temp folder and verifies its signature. Install runs the installer and records
 * the outcome and fail count. Close saves the file and deletes the installer. HPSALightStatus
 * keeps a separate retry counter in the registry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SupportFramework.Common.Security;
using VelriFen.Utilities;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;

namespace VelriFen
{
    class UpgradeUpdater : UpdateBase
    {
        internal Version serVer;
        XmlDocument localXmlDoc;
        /// <summary>
        /// The path is fixed and does not depend on _rootFolder.
        /// </summary>
        string localUpgradeFile = 
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\MellaDor\IXVEVO Support Framework\Resources\Updater8\HPSA_Upgrade.xml";
        /// <summary>
        /// Static, so it is shared by all instances. It starts true and is overwritten by the Auto
        /// element of the local file and then the server document. Any text other than "True",
        /// ignoring case, disables auto upgrade.
        /// </summary>
        internal static bool AutoUpgradeAllowed = true;
        /// <summary>
        /// Set by Download to the temp installer path, then used by Install and deleted by Close.
        /// </summary>
        string localSetupFile;
        /// <summary>
        /// Constructor for the base class
        /// </summary>
        internal UpgradeUpdater()
        {
            _serverConfigFile = "HPSA_Upgrade.xml";
            if (UpgradeUtils.IsHPSA7)
                ServerLocation = UpdaterConfig.UpdaterBaseURL_7;
            else
                ServerLocation = UpdaterConfig.UpdaterBaseURL;

            localXmlDoc = new XmlDocument();
            try
            {
                // The folder is created up front so the later Save calls to localUpgradeFile have
                // somewhere to write.
                if (!Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\MellaDor\IXVEVO Support Framework\Resources\Updater8"))
                    Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\MellaDor\IXVEVO Support Framework\Resources\Updater8");

                if (File.Exists(localUpgradeFile))
                {
                    localXmlDoc.Load(localUpgradeFile);
                    if (localXmlDoc.DocumentElement != null)
                    {
                        XmlNode autoNode = localXmlDoc.DocumentElement.SelectSingleNode("Auto");
                        if (autoNode != null)
                        {
                            AutoUpgradeAllowed = 0 == string.Compare(autoNode.InnerText, "True", true);
                        }
                    }
                }

                // A missing or empty file gets a bare root element with no Version node, hence the
                // zero version.
                if (localXmlDoc.DocumentElement == null)
                {
                    SharedCommon.AddOrUpdateXmlNode(ref localXmlDoc, "HPSA_Upgrade", null, localXmlDoc);
                    serVer = new Version("0.0.0.0");
                }
                else
                {
                    XmlNode verNode = localXmlDoc.DocumentElement.SelectSingleNode("Version");
                    if (verNode == null)
                        serVer = new Version("0.0.0.0");
                    else
                        serVer = new Version(localXmlDoc.DocumentElement.SelectSingleNode("Version").InnerText);
                }
            }
            catch(Exception ex)
            {
                SharedCommon.ErrorText = "<UpgradeUpdater>:" + ex.Message;
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception loading localXmlDoc: " + ex.Message, DebugLog.IndentType.None);
                }
            }
            // Hooks the base class cancellation event so a user cancel is written into the local
            // document.
            CanceledEvent += new EventHandler(UpgradeUpdater_CanceledEvent);
        }


        /// <summary>
        /// Returns 0 when the node is missing or its text does not parse. It also returns 0 when
        /// the document has no root, because the resulting exception is caught.
        /// </summary>
        internal int GetFailCount()
        {
            try
            {
                XmlNode failCountNode = localXmlDoc.DocumentElement.SelectSingleNode("FailCount");
                return failCountNode == null ? 0 : Int32.Parse(failCountNode.InnerText);
            }
            catch { }
            return 0;
        }

        bool canceled;
        /// <summary>
        /// Only the first cancellation stores UserCanceled as Result. The document is written to
        /// disk later, by IsUpdateNeeded or Close.
        /// </summary>
        void UpgradeUpdater_CanceledEvent(object sender, EventArgs e)
        {
            if (!canceled)
            {
                SharedCommon.AddOrUpdateXmlNode(ref localXmlDoc, "Result", ((int)StatusCodeEnum.UserCanceled).ToString(), localXmlDoc.DocumentElement);
                canceled = true;
            }
        }
        /// <summary>
        /// Checks if HPSA upgrade version check.
        /// </summary>
        /// <returns>True if HPSA needs to be upgraded, false otherwise</returns>
        internal override bool IsUpdateNeeded()
        {
            // Automatic runs stop checking after three failed installs, as counted by Install.
            // Manual mode ignores the limit.
            if (!SharedCommon.ManulMode && GetFailCount() >= 3)
                return false;

            try
            {
                // The timestamp format puts date and time together, separated by a colon.
                string dateTime = DateTime.Now.ToString("yyyyMMdd:HHmmss");
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("HPSA upgrade check datetime: " + dateTime, DebugLog.IndentType.None);

                SharedCommon.AddOrUpdateXmlNode(ref localXmlDoc, "LastCheck", dateTime, localXmlDoc.DocumentElement);

                // The update decision compares the server against the installed product version,
                // not the version stored in the local file.
                Version localVer = new Version(SharedCommon.HPSAVersion);
                

                if (SharedCommon.IsNetworkAvailable)
                {
                    Stream configStream = LoadServerConfigFile(); // "HPSA_Upgrade.xml"
                    if (null == configStream)
                        return false;

                    XmlDocument tmpDoc = new XmlDocument();
                    // The using block disposes the server stream right after it is parsed.
                    using (configStream)
                        tmpDoc.Load(configStream);

                    // ThrottleDwnload is applied to the server document's root, so a rejection
                    // skips this whole check.
                    if (!ThrottleDwnload(tmpDoc.DocumentElement))
                        return false;


                    XmlNode ondemandNode = tmpDoc.DocumentElement.SelectSingleNode("OnDemand");
                    if (ondemandNode != null && 0 == string.Compare(ondemandNode.InnerText, "True", true))
                        return false;


                    // A server document without a Version node throws here. The catch then marks
                    // the server as failed.
                    serVer = new Version(tmpDoc.DocumentElement.SelectSingleNode("Version").InnerText);
                    Version localUpVer = localXmlDoc.DocumentElement.SelectSingleNode("Version") == null
                        ? new Version("0.0.0.0") : new Version(localXmlDoc.DocumentElement.SelectSingleNode("Version").InnerText);

                    _updateNeeded = serVer > localVer;
                    // The whole local document is replaced by a copy of the server one, dropping
                    // LastCheck, FailCount and Attempts written earlier. This happens when an
                    // update is needed or the server is newer than the recorded version. For
                    // example, installed 8.1, file 8.0 and server 8.1 give no update, but the file
                    // is still refreshed.
                    if (_updateNeeded || localXmlDoc.DocumentElement == null || serVer > localUpVer)
                        localXmlDoc = tmpDoc.Clone() as XmlDocument;


                    // When present, the server's Auto value takes precedence over the one read
                    // from the local file.
                    XmlNode autoNode = tmpDoc.DocumentElement.SelectSingleNode("Auto");
                    if (autoNode != null)
                    {
                        AutoUpgradeAllowed = 0 == string.Compare(autoNode.InnerText, "True", true);
                    }
                }
                else
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Network isn't available", DebugLog.IndentType.None);
                }

                // When the network is down, no server check runs and whatever _updateNeeded
                // already held is returned.
                return _updateNeeded;
            }
            catch (Exception ex)
            {
                serverFail = true;
                Report.ErrorLoadServerConfigXMLFile = true;
                SharedCommon.ErrorText = "<UpgradeUpdater_IsUpdateNeeded>:" + ex.Message;
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage(
                        "Is HPSA upgrade needed: exception: " + ex.Message, DebugLog.IndentType.None);
                }
            }
            finally
            {
                // The finally block runs on every path through the try, including the early false
                // returns, so Status is always refreshed. A server failure reports "Unknown",
                // whatever _updateNeeded says.
                string status = _updateNeeded ? "Pending" : "UpToDate";
                if (serverFail)
                    status = "Unknown";

                SharedCommon.AddOrUpdateXmlNode(ref localXmlDoc, "Status", status, localXmlDoc.DocumentElement);
                // File security is applied only when the file is first created. Later runs just
                // overwrite it.
                if (!File.Exists(localUpgradeFile))
                {
                    localXmlDoc.Save(localUpgradeFile);
                    SharedCommon.AddFileSecurity(localUpgradeFile);
                }
                else
                    localXmlDoc.Save(localUpgradeFile);
            }
            // Reached only after an exception, because the try block returns on every other path.
            return false;
        }
        /// <summary>
        /// Download files required for upgrade. 
        /// Specifically, this method downloads the SPs specified in the xml config file
        /// </summary>
        /// <returns>true - success, false - failure</returns>
        internal override StatusCodeEnum Download()
        {
            if (!_updateNeeded)
                return StatusCodeEnum.Success;

            // The else below pairs with the inner if, so both branches run only on HPSA7 without
            // .NET 4.5. Automatic mode downloads and installs it now, while manual mode only
            // downloads it and defers the install to Install through needToInstallNet45.
            if (UpgradeUtils.IsHPSA7 && !NetVersion.Is45orHigherInstalled())
            if (!SharedCommon.ManulMode)
            {
                StatusCodeEnum net45retValue = DownloadAndInstallNet45();
                // A Net45RequireReboot result does not stop the upgrade download; only a download
                // or install failure does.
                if (net45retValue == StatusCodeEnum.InstallNet45Failure || net45retValue == StatusCodeEnum.DownloadNet45Failure)
                    return net45retValue;
            }
            else
            {
                StatusCodeEnum net45retValue = DownloadAndInstallNet45(1);
                if (net45retValue == StatusCodeEnum.DownloadNet45Failure)
                    return net45retValue;
                needToInstallNet45 = true;
            }

            XmlNode attNode = localXmlDoc.DocumentElement.SelectSingleNode("Attempts");
            // Counts download attempts, starting at 1 when no Attempts node exists. A non-numeric
            // value throws before the try below.
            int att = attNode == null ? 1 : (Int32.Parse(attNode.InnerText) + 1);
            SharedCommon.AddOrUpdateXmlNode(ref localXmlDoc, "Attempts", att.ToString(), localXmlDoc.DocumentElement);

            StatusCodeEnum ret = StatusCodeEnum.DownloadFailure;

            // A fixed temp file name, so each run overwrites the previous installer.
            localSetupFile = Path.GetTempPath() + "sphpsa.exe";

            try
            {
                // A missing UpgradePack node throws, and the method returns UnKnownException.
                string sourceUrl = localXmlDoc.DocumentElement.SelectSingleNode("UpgradePack").InnerText;
                string baseURL = string.Empty;
                if (SharedCommon.ManulMode)
                {
                    string md5ServiceURL = localXmlDoc.DocumentElement.SelectSingleNode("Md5ServiceURL") == null
                        ? string.Empty : localXmlDoc.DocumentElement.SelectSingleNode("Md5ServiceURL").InnerText;

                    MD5ServiceUtil MD5Util = new MD5ServiceUtil();
// The ob number that is currently specified in the server.
                    string value = "ob-146222-1";
                    // Only the base URL returned through the out parameter is used below.
                    Boolean bSuccess = MD5Util.GetCheckSum(md5ServiceURL, value, out baseURL) != null;
                }

                string baseAddr = string.Empty;
                // With no usable base from the checksum service, or one that points at the default
                // download host, the configured SoftPaq address over http is used instead.
                if (string.IsNullOrEmpty(baseURL) || baseURL.Contains("ftp.vendor.example"))
                    baseAddr = "http://" + SharedCommon.SoftPaqFtpAddress;
                else
                    baseAddr = baseURL;

                if (baseAddr.EndsWith("/"))
                    baseAddr = baseAddr.Remove(baseAddr.Length - 1);

                if (sourceUrl.StartsWith("ftp://ftp.vendor.example"))
                    sourceUrl = sourceUrl.Replace("ftp://ftp.vendor.example", baseAddr);
                else
                    if (sourceUrl.StartsWith("http://ftp.vendor.example"))
                        sourceUrl = sourceUrl.Replace("http://ftp.vendor.example", baseAddr);
                    else if (sourceUrl.StartsWith("https://ftp.vendor.example"))
                        sourceUrl = sourceUrl.Replace("https://ftp.vendor.example", baseAddr);

                // Adds source and auto-mode tracking parameters, so sourceUrl must not already
                // carry a query string.
                sourceUrl = sourceUrl + GetTrackQueryString();


                bool ret2 = false;
                // Manual mode first tries a downloader that reports progress. On failure, or in
                // automatic mode, the plain download on the next branch is used.
                if (SharedCommon.ManulMode)
                {
                    WebUtil.downloader = new WebDownloader(SharedCommon.ManulMode);
                    WebUtil.downloader.OnDownloadProgress +=
                        new WebDownloader.WebDownloadEventHandler(downloader_OnDownloadProgressHPSA);
                    WebUtil.downloader.FtpTrackingNeeded = true;

                    ret2 = WebUtil.DownloadFileFromServer2(sourceUrl, localSetupFile, true);
                }
                if (ret2 || WebUtil.DownloadFileFromServer(true, sourceUrl, localSetupFile))
                {
                    if (!File.Exists(localSetupFile))
                        SharedCommon.AddOrUpdateXmlNode(ref localXmlDoc, "Result", ((int)StatusCodeEnum.HPSAInstallerNotFound).ToString(), localXmlDoc.DocumentElement);
                    else 
                    {
                        // Success requires the file to exist and its signature to verify. Every
                        // other outcome stores a Result code in the local document.
                        if (WinTrust.VerifyHPSignature(localSetupFile))
                            return StatusCodeEnum.Success;

                        SharedCommon.ErrorCode = StatusCodeEnum.FileNotSigned;
                        SharedCommon.AddOrUpdateXmlNode(ref localXmlDoc, "Result", ((int)StatusCodeEnum.FileIsNotSigned).ToString(), localXmlDoc.DocumentElement);
                        return StatusCodeEnum.FileNotSigned;
                    }
                }
                else
                    SharedCommon.AddOrUpdateXmlNode(ref localXmlDoc, "Result", ((int)StatusCodeEnum.DownloadFailure).ToString(), localXmlDoc.DocumentElement);

            }
            catch (Exception ex)
            {
                ret = StatusCodeEnum.UnKnownException;
                SharedCommon.ErrorText = "<UpgradeUpdater_Download>:" + ex.Message;
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("UpgradeUpdater_Download: exception: " + ex.Message, DebugLog.IndentType.None);
                }
            }

            // When the installer is missing or the download fails, ret stays DownloadFailure.
            return ret;
        }

        /// <summary>
        /// choice 0 downloads and installs (automatic mode), 1 only downloads (manual mode), and 2
        /// installs a file that choice 1 already downloaded. Every call adds Net45Install to
        /// NeededUpdates.
        /// </summary>
        internal StatusCodeEnum DownloadAndInstallNet45(int choice = 0)
        {
            StatusCodeEnum  ret = StatusCodeEnum.Success;

            SharedCommon.NeededUpdates |= UpdateType.Net45Install;

            string net45Setup = Path.GetTempPath() + "NetFramework45.exe";

            bool downloadNetSucceed = false;
            // choice 1 outside manual mode, or a failed manual download, ends at the last else
            // with DownloadNet45Failure.
            if (choice == 1 && SharedCommon.ManulMode)
            {
                // Makes the upgrade installer's progress fill the second half of the progress
                // range.
                downloadNet45 = true;

                WebUtil.downloader = new WebDownloader(SharedCommon.ManulMode);
                WebUtil.downloader.OnDownloadProgress += 
                    new WebDownloader.WebDownloadEventHandler(downloader_OnDownloadProgressNet45);

                if (WebUtil.DownloadFileFromServer2(
                    @"https://go.microsoft.com/fwlink/?LinkId=225702",
                    net45Setup, false))
                {
                    downloadNetSucceed = true;
                    return ret;
                }

            }
            else if (choice == 0)
                downloadNetSucceed = WebUtil.DownloadFileFromServer(
                    @"https://go.microsoft.com/fwlink/?LinkId=225702",
                    net45Setup, false);

            // choice 2 skips the download and uses the file left at the same temp path by choice
            // 1.
            if (2 == choice || downloadNetSucceed)
            {
                // The installer is signed by its own maker, not the vendor: its embedded
                // signature must chain to a trusted root before it runs.
                int net45RetValue = WinTrust.VerifyEmbeddedSignature(net45Setup) ? SharedCommon.RunProcess(net45Setup, true,
                    "/q /norestart", 0, false, true) : (int)StatusCodeEnum.FAIL_VALIDATE_FILE_SIGN;

                // 3010 is treated as installed but needing a reboot. net45RequreReboot then makes
                // Install report Reboot even when the upgrade itself exits with 0.
                if (3010 == net45RetValue)
                {
                    ret = StatusCodeEnum.Net45RequireReboot;
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Requires reboot after install .Net Framework 4.5", DebugLog.IndentType.None);
                    SharedCommon.AppliedUpdates |= UpdateType.Net45Install;
										net45RequreReboot = true;
                }
                else if (0 != net45RetValue)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage(net45RetValue.ToString(), DebugLog.IndentType.None);
                    ret = StatusCodeEnum.InstallNet45Failure;
                    Report.ExeReturnCodes = net45RetValue.ToString();
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Install .Net Framework 4.5 Failure", DebugLog.IndentType.None);
                }
                else
                {
                    ret = StatusCodeEnum.Success;
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Install .Net Framework 4.5 successful", DebugLog.IndentType.None);

                    SharedCommon.AppliedUpdates |= UpdateType.Net45Install;
                }
            }
            else
            {
                ret = StatusCodeEnum.DownloadNet45Failure;
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Download .Net Framework 4.5 Failure", DebugLog.IndentType.None);
            }
            return ret;
        }

        bool downloadNet45;
        void downloader_OnDownloadProgressNet45(object sender, WebDownloader.DownloadProgress e)
        {
            // Maps this download onto the first half of the range, so 60% reports 30.
            RaiseOnDownloadProgressChanged(e.ProgressPercentage/2);
        }

        void downloader_OnDownloadProgressHPSA(object sender, WebDownloader.DownloadProgress e)
        {
            // After the .NET 4.5 download, this download fills the second half, so 60% reports
            // (100 + 60) / 2 = 80.
            if (downloadNet45)
                RaiseOnDownloadProgressChanged((100 + e.ProgressPercentage) / 2);
            else
                RaiseOnDownloadProgressChanged(e.ProgressPercentage);
        }
        /// <summary>
        /// Extract specified SPs
        /// </summary>
        /// <returns>True if SPs are extracted successfully, false otherwise</returns>
        internal override InstallStatus Install()
        {
            InstallStatus ret = InstallStatus.NoInstall;
            // Set only by manual-mode Download; runs the deferred .NET 4.5 install before the
            // upgrade installer.
            if (needToInstallNet45)
            {
                StatusCodeEnum net45Code = DownloadAndInstallNet45(2);
                if (net45Code == StatusCodeEnum.Net45RequireReboot)
                {
                    ret = InstallStatus.Reboot;
                }
                else if (net45Code == StatusCodeEnum.InstallNet45Failure)
                {
                    // A .NET 4.5 install failure stops here, before the upgrade installer runs. A
                    // download-related result passes through as Pass.
                    ret = InstallStatus.Fail;
                    return ret;
                }
                else
                    ret = InstallStatus.Pass;
            }

        int result = -1;

            // Manual mode passes the smaller timeout value (1800000 against 7200000).
            int installTimeOut = SharedCommon.ManulMode ? 1800000 : 7200000;
            result = SharedCommon.RunProcess(localSetupFile, 
                true, "-s -a -s", installTimeOut, true, true);

            SharedCommon.AddOrUpdateXmlNode(ref localXmlDoc, "Result", result.ToString(), localXmlDoc.DocumentElement);

            // On product versions below HPSA8, every result counts as Fail, even an exit code of
            // 0.
            if (SharedCommon.IsHPSA8OrHigher)
            {
                if (result == 0)
                {
                    ret = InstallStatus.Pass;
                    if (net45RequreReboot)
                        ret = InstallStatus.Reboot;
                }
                else if (result == 3010)
                {
                    ret = InstallStatus.Reboot;
                }
                else if (result == 12)
                {
                    ret = InstallStatus.Timeout;
                }
                else
                {
                    ret = InstallStatus.Fail;
                    Report.ExeReturnCodes = result.ToString();
                }
            }
            else
            {
                ret = InstallStatus.Fail;
                Report.ExeReturnCodes = result.ToString();
            }

            if (ret == InstallStatus.Pass)
                SharedCommon.AddOrUpdateXmlNode(ref localXmlDoc, "Status", "Pass", localXmlDoc.DocumentElement);
            else if (ret == InstallStatus.Reboot)
                SharedCommon.AddOrUpdateXmlNode(ref localXmlDoc, "Status", "PassReboot", localXmlDoc.DocumentElement);
            else
            {
                SharedCommon.AddOrUpdateXmlNode(ref localXmlDoc, "Status", "Fail", localXmlDoc.DocumentElement);
                XmlNode failNode = localXmlDoc.DocumentElement.SelectSingleNode("FailCount");
                // Increments FailCount. Three failures block later automatic checks in
                // IsUpdateNeeded.
                int failCount = failNode == null ? 1 : (Int32.Parse(failNode.InnerText) + 1);
                SharedCommon.AddOrUpdateXmlNode(ref localXmlDoc, "FailCount", failCount.ToString(), localXmlDoc.DocumentElement);
            }

            return ret;
        }

        bool needToInstallNet45 = false;
				bool net45RequreReboot = false;
        bool _closed = false;
        /// <summary>
        /// Saves the local document, ignoring save errors, and returns whether the installer was
        /// deleted. Later calls return true.
        /// </summary>
        internal override bool Close()
        {
            if (!_closed)
            {
                try
                {
                    localXmlDoc.Save(localUpgradeFile);
                }
                catch { }
                _closed = true;
                return SharedCommon.DeleteFile(localSetupFile, true);
            }
            return true;
        }

        private string GetTrackQueryString()
        {
            // Automatic runs report auto=1 and manual runs report auto=0.
            string trackAuto = SharedCommon.ManulMode ? "0" : "1";  
            return "?source=HPSA&auto=" + trackAuto;
        }

    }

    /// <summary>
    /// Stores an install retry count as a registry string. A missing value reads as 0, and
    /// non-numeric text makes Int32.Parse throw.
    /// </summary>
    internal class HPSALightStatus
    {
        public int RetryCount
        {
            get
            {
                return Int32.Parse(RegistryHelper.GetValueAsString(RegPaths.Local_HPSSF, "HPSAInstallRetry", false, "0"));
            }
            set
            {
                RegistryHelper.SetValue(RegPaths.Local_HPSSF, "HPSAInstallRetry", value.ToString(), false);
            }

        }
    }

}
