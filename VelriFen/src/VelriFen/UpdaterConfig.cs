/*
 * Works out the server URLs the updater downloads from, using registry values with built-in
 * defaults. The static constructor fixes ACServer once per process and reads the UI or non-UI
 * registry value depending on SharedCommon.ManulMode. UpdaterBaseURL combines a test-key server
 * override, or ACServer, with a config version and caches the result. UpdaterBaseURL_7 rebuilds a
 * fixed 7.2 path on every call, and HPSALightDownloadFile appends a cab name unless a test URL
 * overrides it.
 */
using System;
using IXVEVO.SupportFramework.Common.Utilities;

namespace VelriFen
{
    internal class UpdaterConfig
    {
        internal static readonly String ACServer;
        /// <summary>
        /// In manual mode a missing value is written back to the registry so that later runs find
        /// it. In other modes only the in-memory default is used.
        /// </summary>
        static UpdaterConfig()
        {
            string tmpACServerSubKey = (SharedCommon.ManulMode) ? "ServerNameUI" : "ServerName";
            ACServer = RegistryHelper.GetValueAsString(RegPaths.Local_CPSS, tmpACServerSubKey);

            //If no ServerName key, use standard default
            if (string.IsNullOrEmpty(ACServer))
            {
                ACServer = (SharedCommon.ManulMode) ? "config-ui.example" : "config.example";

                //set the reg key for ASC
                if (SharedCommon.ManulMode)
                {
                    RegistryHelper.SetValue(RegPaths.Local_CPSS, tmpACServerSubKey, "config-ui.example");
                }
            }
        }

        /// <summary>
        /// The cache for UpdaterBaseURL. Once it is non-empty, later reads return it without
        /// touching the registry.
        /// </summary>
        internal static String serverLocation;
        internal static String UpdaterBaseURL
        {
             get
             {
                 if (!String.IsNullOrEmpty(serverLocation))
                     return serverLocation;
                try
                {
                    serverLocation = RegistryHelper.GetValueAsString(RegPaths.Local_TestKey, "UpdaterServer");
                    string cfgVersion = RegistryHelper.GetValueAsString(RegPaths.Local_HPSF, "ConfigVersion", false, "8.0");
                    double dConfigVersion = 8;
                    System.Globalization.NumberStyles styles = System.Globalization.NumberStyles.AllowDecimalPoint;
                    // A parsed ConfigVersion below 8 becomes "8.0", while any other text is used
                    // as it is, so "7.5" gives "8.0" and "9.1" gives "9.1", producing
                    // ".../HPSFCommon/9.1/HPSF".
                    if (Double.TryParse(cfgVersion, styles, System.Globalization.CultureInfo.InvariantCulture, out dConfigVersion))
                    {
                        if (dConfigVersion < 8)
                            cfgVersion = "8.0";
                    }

                    if (serverLocation == String.Empty)
                    {
                        serverLocation = "https://" + ACServer + "/HPApps/OnlineDiag/ActiveCheck/HPSFCommon/" + cfgVersion + "/HPSF";
                    }
                    else
                    {
                        serverLocation = "https://" + serverLocation + "/HPApps/OnlineDiag/ActiveCheck/HPSFCommon/" + cfgVersion + "/HPSF";
                    }
                }
                catch (Exception ex)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Main: Updater base URL exception: " + ex.Message);
                    }
                }

                

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Main: Updater base URL: " + serverLocation);
                }
                return serverLocation;
            }
        }
        /// <summary>
        /// Rebuilt on every call with no caching, and always points at the 7.2 path whatever
        /// ConfigVersion says.
        /// </summary>
        internal static String UpdaterBaseURL_7
        {
            get
            {
                String serverLocation = RegistryHelper.GetValueAsString(RegPaths.Local_TestKey, "UpdaterServer");
                if (serverLocation == String.Empty)
                {
                    serverLocation = "https://" + ACServer + "/HPApps/OnlineDiag/ActiveCheck/HPSFCommon/7.2/HPSF";
                }
                else
                {
                    serverLocation = "https://" + serverLocation + "/HPApps/OnlineDiag/ActiveCheck/HPSFCommon/7.2/HPSF";
                }

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Main: Updater base URL: " + serverLocation);
                }
                return serverLocation;
            }
        }
        /// <summary>
        /// A non-empty HPSALightUrl test value replaces the whole URL. Otherwise the cab name is
        /// appended to UpdaterBaseURL, as in ".../8.0/HPSF/HPSupportAssistant.cab".
        /// </summary>
        internal static String HPSALightDownloadFile
        {
            get
            {
                string strHPSALightServer = UpdaterBaseURL + "/HPSupportAssistant.cab";
                string testUrl = RegistryHelper.GetValueAsString(RegPaths.Local_TestKey, "HPSALightUrl");
                if (!String.IsNullOrEmpty(testUrl))
                    strHPSALightServer = testUrl;
                
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Main: HPSALight downloading URL: " + strHPSALightServer);
                }
                return strHPSALightServer;
            }
        }
    }
}
