/*
 * Builds and sends one status report per update run as a query string of machine and run details.
 * PostIISLog picks a final status from its argument and shared error state and appends either the
 * accumulated download error codes or the exe return codes. It then passes the URL to
 * PingWebServer and clears the accumulators whether or not sending worked. Machine details come
 * from WMI and registry reads in the static properties, each of which handles its own errors and
 * returns an empty or placeholder value. PingWebServer first hands the query to HPSFReport.exe
 * through DynamicInvoke and falls back to a direct HTTP GET on a background thread, waiting at
 * most 11 seconds.
 */
using System;
using System.Windows;
using Microsoft.Win32;

using System.Net;
using System.Management;
using System.Text.RegularExpressions;

using System.Threading;
using IXVEVO.SupportFramework.Common.Utilities;
using System.Collections.Generic;
using IXVEVO.SupportFramework.Common.Security;

namespace VelriFen
{
    class Report
    {
        internal static string HpsaOld { get; set; }

        /// <summary>
        /// The status last computed by PostIISLog, which is also what PostIISLog returns.
        /// </summary>
        internal static int CurrentStatus { get; set; }//20088049,20089106  HPSA-US6905667

        /// <summary>
        /// The setter appends instead of replacing: each assignment adds a comma and the value.
        /// Setting "3" and then "5" makes the getter return ",3,5", and the leading comma lets
        /// PostIISLog append the result straight after the status number.
        /// </summary>
        internal static string ExeReturnCodes
        {
            get { return _exeReturnCodes; }
            set
            {
                _exeReturnCodes = _exeReturnCodes + "," + value;
            }
        }
        /// <summary>
        /// Uses the same appending scheme, but empty values and values already added since the last
        /// report are ignored through _errorList. Setting "12", "12" and then "" yields ",12".
        /// </summary>
        internal static string DownloadErrorCodes
        {
            get { return _downloadErrorCodes; }
            set
            {
                //pass in error code not empty and cloned
                if (string.IsNullOrEmpty(value) || _errorList.Contains(value))
                    return; 

                _downloadErrorCodes = _downloadErrorCodes + ","+value;
                _errorList.Add(value);
            }
        }

        /// <summary>
        /// When true, PostIISLog reports ConfigFileError regardless of every other input.
        /// </summary>
        internal static bool ErrorLoadServerConfigXMLFile = false;

        private static string _exeReturnCodes = string.Empty;
        private static string _downloadErrorCodes = string.Empty;
        private static List<string> _errorList = new List<string>();
        /// <summary>
        /// When non-zero, replaces a computed status of 0 or 7 in the Status field of the report
        /// only.
        /// </summary>
        internal static int selfDownloadStatus = 0;

        /// <summary>
        /// Sends one report and returns the final status. A config-file load error wins first, then
        /// an SSLCertificateError in SharedCommon.ErrorCode, then any exception text
        /// (UnKnownException), and then a non-NoError shared code replaces NoError. Last, NoUpdates
        /// together with a shared FileNotSigned becomes FileNotSigned. Exceptions are only logged
        /// in debug mode, and the finally block resets the code accumulators so that each report
        /// carries only codes gathered since the previous one.
        /// </summary>
        internal static int PostIISLog(StatusCodeEnum statusCode, int needed, int applied, string exceptionText, string toVersion = "", string fromVersion = "")
        {
            try
            {
                if (String.IsNullOrEmpty(toVersion))
                {
                    // The default target version is this executable's product version.
                    toVersion = System.Windows.Forms.Application.ProductVersion;
                }


                string reportURL = @"http://report-server.example/helpandsupport/VelriFen.html";

                int maxLength = 200;

                // Exception text is cut to 200 characters before URL encoding, which limits its
                // share of the query.
                if (!String.IsNullOrEmpty(exceptionText) && exceptionText.Length > maxLength)
                    exceptionText = exceptionText.Substring(0, maxLength);

                string modeString = SharedCommon.Mode;

                // Drops the first character of a mode that is at least two characters long, so
                // "abc" is sent as "bc".
                if (modeString != null && modeString.Length >= 2)
                    modeString = modeString.Substring(1);

                string magicString = (SharedCommon.ManulMode) ? "0" : "1";
                string isPc = (IsHPMachine) ? "1" : "0";

                if (ErrorLoadServerConfigXMLFile) // if not able to download and parse the config XML
                {
                    statusCode = StatusCodeEnum.ConfigFileError;
                }
                else if (SharedCommon.ErrorCode == StatusCodeEnum.SSLCertificateError)
                {
                    statusCode = SharedCommon.ErrorCode;
                }
                else if (!String.IsNullOrEmpty(exceptionText))
                {
                    statusCode = StatusCodeEnum.UnKnownException;
                }
                else if (statusCode == StatusCodeEnum.NoError && SharedCommon.ErrorCode != StatusCodeEnum.NoError)
                {
                    statusCode = SharedCommon.ErrorCode;
                }

                // There is only one situation when the returnCode is 0 and errorCode is 15, is no update. All other codes are accurate.
                if (statusCode == StatusCodeEnum.NoUpdates && SharedCommon.ErrorCode == StatusCodeEnum.FileNotSigned)
                    statusCode = StatusCodeEnum.FileNotSigned;

                //20088049,20089106 start
                CurrentStatus = (int)statusCode;
                //20088049,20089106 end

                string hpsaVersion = SharedCommon.HPSAVersion;

                // An all-zero version is sent as an empty value.
                if (hpsaVersion.Equals("0.0.0.0"))
                    hpsaVersion = string.Empty;

                int lastStatus = (int)statusCode;
                // For example, a status of 0 with selfDownloadStatus 4 sends 4, while a status of
                // 3 is kept. CurrentStatus and the return value still carry statusCode, not this
                // substitute.
                if (selfDownloadStatus != 0)
                {
                    if (lastStatus == 0 || lastStatus == 7)
                    {
                        lastStatus = selfDownloadStatus;
                    }
                }


                // For example, status 5 with exe codes ",1,2" and no download errors gives
                // "5,1,2". Once any download error exists, "5,12" would be sent and the exe codes
                // are left out.
                string status = lastStatus.ToString();
                                                        if (string.IsNullOrEmpty(DownloadErrorCodes))
                                                        {
                                                            status = status + ExeReturnCodes;
                                                        }
                                                        else
                                                        {
                                                            status = status + DownloadErrorCodes;
                                                        }

                // Only the product number, product line and UUID are URL-encoded, and the other
                // values are appended as they are. Each property read here runs its WMI or
                // registry query again.
                string query = @"?Pn=" + System.Web.HttpUtility.UrlEncode(ProductNumber) +
                    @"&Pl=" + System.Web.HttpUtility.UrlEncode(ProductLineCode) +
                    @"&Uuid=" + System.Web.HttpUtility.UrlEncode(UUID) +
                    @"&Hppc=" + isPc +
                    @"&HpsaOld=" + HpsaOld +
                    @"&Hpsa=" + hpsaVersion +
                    @"&FromVer=" + fromVersion +
                    @"&Ver=" + toVersion +
                    @"&Mode=" + modeString +
                    @"&Auto=" + magicString +
                    @"&OS=" + OSVersion +
                    @"&Needed=" + needed.ToString() +
                    @"&Applied=" + applied.ToString() +
                    @"&Status=" + status;

                if (!string.IsNullOrEmpty(exceptionText))
                {
                    query = query + @"&ErrorText=" + System.Web.HttpUtility.UrlEncode(exceptionText);
                }                

                PingWebServer(reportURL, query);
            }
            catch (System.Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("PostIISLog exception: " + ex.Message);

                }
            }

            finally
            {
                // Runs even when building or sending the report throws, so stale codes never carry
                // over.
                _exeReturnCodes = string.Empty;
                _downloadErrorCodes = string.Empty;
                _errorList.Clear();
            }

            // If an exception happened before CurrentStatus was set, this returns the value from
            // the previous call, or 0 on the first call.
            return CurrentStatus; //20088049,20089106
        }

        /// <summary>
        /// Reads Manufacturer from the first Win32_ComputerSystem instance. It returns empty when
        /// WMI fails or yields no instance, and it always disposes the searcher.
        /// </summary>
        internal static string GetManufacturer()
        {
            ManagementObjectSearcher compSys = new ManagementObjectSearcher("Select Manufacturer from Win32_ComputerSystem");

            string manufacturer = string.Empty;

            try
            {
                foreach (ManagementObject obj in compSys.Get())
                {
                    manufacturer = (String)obj["Manufacturer"];
                    break;
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("exception trying to get GetManufacturer: " + ex.Message);
                }
            }
            finally
            {
                compSys.Dispose();
            }

            return manufacturer;
        }
        /// <summary>
        /// A registry value IsHPPC of "false", in any case, under the test key forces false.
        /// Otherwise the manufacturer is lower-cased and matched against the listed substrings, so
        /// "Velvito-Packard" or anything starting with "hp" counts. An empty manufacturer gives
        /// false.
        /// </summary>
        public static bool IsHPMachine
        {
            get
            {
                using (RegistryKey isHPPCKey = Registry.LocalMachine.OpenSubKey(@"Software\" + SharedCommon.Set64BitPath() + @"Velvito-Packard\HPSATest"))
                {
                    if (isHPPCKey != null && isHPPCKey.GetValue("IsHPPC") != null && string.Compare(isHPPCKey.GetValue("IsHPPC").ToString(), "false", true) == 0)
                    {
                        return false;
                    }
                }

                bool isHPMachine = false;
                string manufacturer = GetManufacturer();
                if (!string.IsNullOrEmpty(manufacturer))
                {
                    manufacturer = manufacturer.ToLowerInvariant();
                    // IndexOf with "> 0" matches "hp " only after the first character, because a
                    // leading "hp" is already caught by StartsWith.
                    if (manufacturer.IndexOf("hp ", 0, manufacturer.Length) > 0 ||
                        manufacturer.IndexOf("velvito-packard") > -1 ||
                        manufacturer.IndexOf("velvito packard") > -1 ||
                        manufacturer.StartsWith("hp") ||
                        manufacturer.IndexOf("compaq") > -1)
                    {
                        isHPMachine = true;
                    }
                }

                return isHPMachine;
            }
        }

        /// <summary>
        /// Reads UUID under the System Properties key. It returns empty when the key or value is
        /// missing or the read throws.
        /// </summary>
        public static string UUID
        {
            get
            {
                String uuid = "";

                try
                {
                    RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"Software\" + SharedCommon.Set64BitPath() + @"Velvito-Packard\System Properties");
                    if (regKey != null)
                    {
                        using (regKey)
                            return (string)regKey.GetValue("UUID", "");
                    }
                    return String.Empty;
                }
                catch
                {
                }
                return uuid;
            }

        }

        internal static string OSVersion
        {
            get
            {
                ManagementObjectSearcher mosSearcher = new ManagementObjectSearcher(new ObjectQuery("SELECT * FROM Win32_OperatingSystem"));

                try
                {
                    string skuVersion = "";
                    string bitVersion = "";
                    string osVersion = "";

                    foreach (ManagementObject moItem in mosSearcher.Get())
                    {
                        skuVersion = moItem["OperatingSystemSKU"].ToString() + ".";
                        bitVersion = moItem["OSArchitecture"].ToString();

                        osVersion = moItem["Version"].ToString();
                    }

                    int maj = System.Environment.OSVersion.Version.Major;
                    int min = System.Environment.OSVersion.Version.Minor;   

                    try
                    {
                        string[] comps = osVersion.Split('.');
                        maj = Convert.ToInt32(comps[0]);
                        min = Convert.ToInt32(comps[1]);
                    }
                    catch(Exception)
                    {
                        //Do nothing;
                    }
                    string verInfo = maj.ToString() + "." + min.ToString() + "." + skuVersion;

                    if (bitVersion != null && bitVersion.Length > 2)
                    {
                        // Keeps the first two characters, so "64-bit" becomes "64" and "32-bit"
                        // becomes "32".
                        bitVersion = bitVersion.Substring(0, 2);
                    }

                    return verInfo + bitVersion;
                }
                catch
                {
                    return "err";
                }
                finally
                {
                    mosSearcher.Dispose();
                }

            }
        }

        /// <summary>
        /// GetProductId
        /// </summary>    
        internal static string ProductNumber
        {
            // Prefers a non-empty SKUNumber from Win32_ComputerSystemProduct and otherwise takes
            // SystemSKU from root\wmi MS_SystemInformation. Everything from "#" on is dropped, so
            // "ABC12AA#XYZ" gives "ABC12AA". On an error the property returns whatever was found
            // so far, possibly empty.
            get
            {
                string productNumber = string.Empty;

                ManagementObjectSearcher productIDSearcher = new ManagementObjectSearcher("Select * from Win32_ComputerSystemProduct");
                try
                {
                    foreach (ManagementObject objProduct in productIDSearcher.Get())
                    {
                        if (objProduct["SKUNumber"] != null && !String.IsNullOrEmpty(objProduct["SKUNumber"].ToString()))
                            productNumber = objProduct["SKUNumber"].ToString();
                        else
                        {
                            using (ManagementObjectSearcher SysInfoSearcher = new ManagementObjectSearcher(@"root\wmi", "Select * from MS_SystemInformation"))
                            {
                                foreach (ManagementObject objProduct2 in SysInfoSearcher.Get())
                                {
                                    productNumber = objProduct2["SystemSKU"].ToString();
                                }
                            }
                        }
                    }

                    if (productNumber.Contains("#"))
                        productNumber = productNumber.Substring(0, productNumber.IndexOf('#'));
                }
                catch
                {
                }
                finally
                {
                    productIDSearcher.Dispose();
                }

                return productNumber;
            }
        }
        /// <summary>
        /// Returns empty unless IsHPMachine is true. Otherwise it reads ProductLine: "touchsmart"
        /// in any case gives "TS", and a value that does not begin with 11 word characters, or a
        /// failed read, gives "^^". Any other value returns its 10th and 11th characters, so
        /// "ABCDEFGHIJK" gives "JK".
        /// </summary>
        internal static string ProductLineCode
        {
            get
            {
                string productCode = string.Empty;


                if (IsHPMachine == false)
                    return "";

                try
                {
                    productCode = RegistryHelper.GetValueAsString(RegPaths.Local_HPActiveSupport, "ProductLine");

                    //Info.ProductLine is the software product line. We need the model code instead from the serial number.//e.g 8510w PVB517F921BKP3J - BK
                    Regex myRegExp = new Regex("^[a-zA-Z0-9_]{11}");
                    if (productCode.ToLowerInvariant() == "touchsmart")
                    {
                        productCode = "TS";
                    }
                    else if (string.IsNullOrEmpty(productCode) || !myRegExp.IsMatch(productCode))
                    {
                        productCode = "^^";
                    }                    
                    else if(productCode.Length >= 11)
                    {
                        productCode = productCode.Substring(9, 2);
                    }                   
                }
                catch 
                {
                    productCode = "^^";
                }

                return productCode;
            }
        }

        /// <summary>
        /// The event of the report currently being waited for. Each worker thread gets its own
        /// reference, so it never signals an event created by a later call.
        /// </summary>
        static ManualResetEvent _sendReportEvent;
        /// <summary>
        /// Sends the URL by HTTP GET on a background thread and waits up to 11 seconds, just above
        /// the request's own 10-second timeout. A request still running after that is left alone,
        /// the event is closed anyway, and the background thread cannot keep the process alive.
        /// </summary>
        static void OnlineReport(string url)
        {
            _sendReportEvent = new ManualResetEvent(false);
            // The lambda captures this local rather than the field, because the field is set to
            // null after the wait.
            ManualResetEvent sendReportEvent = _sendReportEvent;
            Thread onlineThread = new Thread(new ParameterizedThreadStart(u => OnlineReportThread(u, sendReportEvent)));
            onlineThread.IsBackground = true;
            onlineThread.Start(url);
            if (!_sendReportEvent.WaitOne(11000))
            {
                if (onlineThread.IsAlive && DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Send IIS report hangs");
                }
            }
            _sendReportEvent.Close();
            _sendReportEvent = null;
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("End of OnlineReport function");
            }
        }
        /// <summary>
        /// The response content and any error are ignored. The response is closed to free the
        /// connection, and the event is set in finally so that the waiter wakes on success and on
        /// failure alike.
        /// </summary>
        static void OnlineReportThread(object url, ManualResetEvent sendReportEvent)
        {

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url.ToString());
            request.Proxy = WebRequest.DefaultWebProxy;
            request.Timeout = 10000;
            request.KeepAlive = false;

            WebResponse response = null;
            try
            {
                response = request.GetResponse();
            }
            catch
            {
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
                // The event of this report only; the caller may already have closed it after its
                // wait ran out.
                try
                {
                    sendReportEvent.Set();
                }
                catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// If the signature check on HPSFReport.exe fails, DynamicInvoke of ReportEngine.SendReport
        /// returns null, or anything throws, the report goes out directly through OnlineReport. The
        /// module receives only the page name and the query, not the full URL.
        /// </summary>
        static void PingWebServer(string baseUrl, string queryUrl)
        {
            string url = baseUrl + queryUrl;
            try
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("PostIISLog: " + url);
                }

                // load report dll
                string execPath = SharedCommon.FrameworkPath + "Modules\\HPSFReport.exe";
                if (WinTrust.VerifyHPSignature(execPath) == false)
                {
                    OnlineReport(url);
                    return;
                }
				if (DynamicInvoke.Invoke(execPath, "HPSFReport.ReportEngine", "SendReport", new object[] { "VelriFen.html", queryUrl }) == null)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("HPSFReport.exe doesn't support offline engine.");
                    }
                    OnlineReport(url);
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Error when dynamic invoke offlie line API in HPSFReport.exe: " + ex.Message);
                }

                OnlineReport(url);
            }

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("End of Send IIS report");
            }
        }
    }
}
