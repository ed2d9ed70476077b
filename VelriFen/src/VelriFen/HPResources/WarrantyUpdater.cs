/*
 * Keeps the warranty data package in the Warranty folder current. IsUpdateNeeded reads only the
 * first Resource entry of the server catalog and sets _updateNeeded from its throttling, OnDemand,
 * VersionCheck and Depends tests. Download then fetches HPWSD.cab and extracts it into the
 * Warranty folder only when that flag is set.
 */
using System;
using System.Xml;
using System.IO;
using IXVEVO.SupportFramework.Common.Utilities;

namespace VelriFen.HPResources
{
    /// <summary>
    /// Downloads warranty updates in catalog
    /// </summary>
    class WarrantyUpdater : UpdateBase
    {
        internal WarrantyUpdater()
        {
            _serverConfigFile = "HPSF_Warranty.xml";
            ServerLocation = UpdaterConfig.UpdaterBaseURL;
            _rootFolder = SharedCommon.HPSAPath + @"Warranty\";
        }

        internal override bool IsUpdateNeeded()
        {
            try
            {
                Stream serverXmlStream = LoadServerConfigFile();
                //XML loaded, check for update
                if (serverXmlStream == null)
                {
                    return false;
                }
                XmlDocument serverXmlDoc = new XmlDocument();
                serverXmlDoc.Load(serverXmlStream);

                // The XPath is absolute, so only the first Resource under an HPSF_Resources root
                // is considered. A throttled entry returns false and leaves _updateNeeded as it
                // was.
                if (!ThrottleDwnload(serverXmlDoc.DocumentElement.SelectSingleNode("/HPSF_Resources/Resource")))
                {
                    return false;
                }
                XmlNode serOD = serverXmlDoc.DocumentElement.SelectSingleNode("/HPSF_Resources/Resource/OnDemand");
                //if resource is marked as "Ondemand", return false
                if (serOD != null && (string.Compare(serOD.InnerText, "True", true) == 0))
                {
                    _updateNeeded = false;
                    return false;
                }

                // A missing Version element throws and is handled in the catch as a server
                // failure.
                string serVer = serverXmlDoc.DocumentElement.SelectSingleNode("/HPSF_Resources/Resource/Version").InnerText;
    
                XmlNode serVersionCheck = serverXmlDoc.DocumentElement.SelectSingleNode("/HPSF_Resources/Resource/VersionCheck");
                // DependsCheck runs only when VersionCheck passes.
                _updateNeeded = VersionCheck(serVersionCheck, serVer) &&
                        DependsCheck(serverXmlDoc.DocumentElement.SelectSingleNode("/HPSF_Resources/Resource/Depends"));
                return _updateNeeded; 
            }
            catch (System.Exception e)
            {
                serverFail = true;
                Report.ErrorLoadServerConfigXMLFile = true;
                SharedCommon.ErrorText = "<WarrantyUpdater_IsUpdateNeeded>:" + e.Message;
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("IsWarrantyUpdateNeeded: exception: " + e.Message, DebugLog.IndentType.None);
                }
            }
            return false;
        }

        internal override StatusCodeEnum Download()
        {
            if (!_updateNeeded)
            {
                return StatusCodeEnum.Success;
            }

            string warrantyFile = SharedCommon.HPSAPath + @"Warranty\HPWSD.cab";
            // Uses the base URL directly and a fixed file name, whatever Name the catalog gives.
            // An unzip failure is split by the shared ErrorCode into an unsigned package or
            // another extraction error.
            if (WebUtil.DownloadFileFromServer(UpdaterConfig.UpdaterBaseURL + @"/HPWSD.cab", warrantyFile, true))
            {
                if (WebUtil.UnzipFile(warrantyFile, SharedCommon.HPSAPath + @"Warranty"))
                {
                    SharedCommon.AppliedUpdates |= UpdateType.Warranty;
                    return StatusCodeEnum.Success;
                }
                else
                {
                    if (SharedCommon.ErrorCode == StatusCodeEnum.FileNotSigned)
                    {
                        return StatusCodeEnum.FileNotSigned;
                    }
                    else
                    {
                        return StatusCodeEnum.ExtractFailuare;
                    }
                }
            }
            return StatusCodeEnum.DownloadFailure;
        }//end of Download

    }//end of WarrantyUpdater class
}//end of HPResources
