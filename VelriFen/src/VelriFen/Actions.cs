/*
 * Stops and starts the framework's Windows service through net.exe, waits while keeping a Windows
 * Forms UI responsive, probes internet connectivity, and fetches the expected checksum and CDN
 * value of a downloadable item from a locale-specific web service. ServiceUtil runs net.exe hidden
 * and turns exit code 0 into true, and any other exit code or any exception into false.
 * CommonUtils reads a COM connectivity property either once or about once per second up to a given
 * count. MD5ServiceUtil maps the shared country and UI language to the service's own locale keys,
 * puts them and the item id into a URL template, and deserializes the JSON reply into MD5Result,
 * using only its first entry.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Management;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceModel.Web;
using Microsoft.Win32;

using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SupportFramework.Common.Security;
using IXVEVO.SupportFramework.ServiceManager.Utilities;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace VelriFen
{
    #region Start or End service
    internal static class ServiceUtil
    {
        /// <summary>
        /// Runs "net stop" on the quoted service name and blocks the calling thread until net.exe
        /// exits. Exit code 0 gives true. Any other code is logged in debug mode and gives false,
        /// and an exception while starting or waiting for the process also gives false.
        /// </summary>
        internal static Boolean StopService()
        {
            try
            {
                Process process = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                // The full path under the system folder is given, so which net.exe runs does not
                // depend on PATH or the working directory.
                startInfo.FileName = System.Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\net.exe";
                startInfo.Arguments = "stop \"HPSupportSolutionsFrameworkService\"";
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.CreateNoWindow = true;
                process.StartInfo = startInfo;
                process.Start();
                process.WaitForExit();
                int nResult = process.ExitCode;
                // The exit code is read before Dispose because a disposed Process can no longer be
                // queried.
                process.Dispose();
                if (nResult == 0)
                {
                    return true;
                }
                else
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("result: " + nResult.ToString());
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in stopService: " + ex.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Runs "net start" on the same service name, with the same contract as StopService: it
        /// blocks until net.exe exits and returns true only on exit code 0, with failures logged in
        /// debug mode.
        /// </summary>
        internal static Boolean StartService()
        {
            try
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("starting service");
                }

                Process process = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = System.Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\net.exe";
                startInfo.Arguments = "start \"HPSupportSolutionsFrameworkService\"";
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo = startInfo;
                process.Start();
                process.WaitForExit();
                int nResult = process.ExitCode;
                process.Dispose();
                if (nResult == 0)
                {
                    return true;
                }
                else
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("result: " + nResult.ToString());
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in startService: " + ex.Message);
                }
                return false;
            }
        }
    }
    #endregion Start or End service



    public class CommonUtils
    {
        /// <summary>
        /// Polled by YieldedDelay after each 10 ms slice; returning true ends the wait early.
        /// </summary>
        public delegate Boolean IsYieldCancelled();

        #region Added for CPSS
        /// <summary>
        /// Sleeps in 10 ms slices and pumps the Windows Forms message queue after each one, then
        /// asks the cancel delegate. It returns false as soon as the delegate says to cancel, and
        /// true once all slices have run. Integer division drops the remainder, so 1005 ms runs 100
        /// slices (about 1000 ms). A timeout under 10, zero or negative runs no slices and returns
        /// true at once.
        /// </summary>
        public static bool YieldedDelay(int milliSecondsTimeout, IsYieldCancelled cancelAction = null)
        {
            int counter;
            for (counter = 1; counter <= (milliSecondsTimeout / 10); counter++)
            {
                System.Threading.Thread.Sleep(10);
                // DoEvents can run other queued UI handlers on this thread in the middle of the
                // wait, so callers must tolerate re-entry.
                System.Windows.Forms.Application.DoEvents();

                if (cancelAction != null && cancelAction())
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Creates a COM object from a fixed CLSID and reads its IsConnectedToInternet property by
        /// late binding. Any exception, whether from creating the object, invoking the member or
        /// casting the result to bool, is swallowed and gives false.
        /// </summary>
        public static bool IsInternetConnected()
        {
            try
            {
                Type ieConnection;
                ieConnection = Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"));
                // No COM under Mono: creating the object would abort the process.
                if (Type.GetType("Mono.Runtime") != null) return false;
                Object ieObject = Activator.CreateInstance(ieConnection);
                return (bool)ieConnection.InvokeMember("IsConnectedToInternet", System.Reflection.BindingFlags.GetProperty, null, ieObject, null);
            }
            catch { }

            return false;
        }
        /// <summary>
        /// With a positive timeout, checks connectivity up to timeout times and waits about one
        /// second after each failed check, so timeout works as a rough count of seconds. It returns
        /// true on the first success. For example, timeout 3 checks at about 0 s, 1 s and 2 s,
        /// waits once more, then returns false. A zero or negative timeout makes a single check
        /// with no wait.
        /// </summary>
        public static bool CheckForInternetWithWait(int timeout)
        {
            int count = 0;

            if (timeout > 0)
            {
                do
                {
                    if (IsInternetConnected())
                        return true;
                    // This pause has no cancel delegate, and its result is ignored.
                    YieldedDelay(1000);
                    count++;
                }
                while (count < timeout);
            }
            else
            {
                return IsInternetConnected();
            }
            return false;
        }

        #endregion

    }

    /// <summary>
    /// Looks up an item's expected checksum from a web service whose URL template holds the
    /// placeholders %country%, %lang% and %itemid%.
    /// </summary>
    internal class MD5ServiceUtil
    {
        /// <summary>
        /// The default template. GetCheckSum overwrites this field whenever it is given a non-empty
        /// URL, and the new value stays on this instance for later calls.
        /// </summary>
        private string Md5ServiceURL = "https://support-services.example/core-services/checksum/%country%/%lang%/%itemid%";

        /// <summary>
        /// Returns the checkSum of the first wc entry and sets cdn to that entry's cdn. On a
        /// network, HTTP or parse error, or a missing or empty wc array, it swallows the exception,
        /// returns null and leaves cdn empty. For example, a shared country of "SN" with UI
        /// language "fr-FR" fills the placeholders with emea_africa and fr.
        /// </summary>
        internal string GetCheckSum(string md5Service, string itemID, out string cdn)
        {
            string expectedCheckSum = null;

            // cdn is assigned before anything can throw, so the out parameter always has a value
            // when the method returns.
            cdn = string.Empty;
            if (!string.IsNullOrEmpty(md5Service))
            {
                Md5ServiceURL = md5Service;
            }

            try
            {
                DeviceServiceMappedLocale localeMapping = GetDeviceServiceMappedLocale();
                // The placeholders are filled by plain string replacement, so the template may
                // contain each of them any number of times, or not at all.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Md5ServiceURL.Replace("%country%", localeMapping.CountryCode).Replace("%lang%", localeMapping.LanguageCode).Replace("%itemid%", itemID));
                request.Proxy = WebRequest.DefaultWebProxy;
                request.Method = "get";

                MD5Result result = null;

                using (new ServerCertificateValidationScope(request))
                {
                    using (WebResponse response = request.GetResponse())
                    {
                        if (response != null)
                        {
                            // The reply must be a JSON object with a wc array whose element keys
                            // match MD5Object's property names.
                            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(MD5Result));
                            using (Stream stream = response.GetResponseStream())
                            {
                                result = (MD5Result)serializer.ReadObject(stream);
                            }
                        }
                    }
                }

                if (result != null && result.wc != null && result.wc.Length > 0)
                {
                    expectedCheckSum = result.wc[0].checkSum;
                    cdn = result.wc[0].cdn;
                }
            }
            catch { }

            return expectedCheckSum;
        }

        //the country variable is the value of localeMapping.CountryCode above.
        //for example if country PID is MD, and we think it is not special.
        //so localeMapping.CountryCode should be "md" and we will return "md"
        private static string getMappedPIDCountryCode()
        {
            //E.g., "MD"
            string country = SharedCommon.HPSFCountry.ToLowerInvariant();
            string result;

            // Folds listed country codes into region keys that the service uses: the first group
            // becomes emea_africa, gb becomes uk, and two Latin American groups and one Middle
            // Eastern group get their own keys. Any other code passes through lower-cased, so "SN"
            // gives emea_africa and "DE" gives "de".
            switch (country)
            {
                case "ci":
                case "dz":
                case "ao":
                case "bj":
                case "bw":
                case "bf":
                case "bi":
                case "cm":
                case "cv":
                case "cf":
                case "td":
                case "km":
                case "cd":
                case "cg":
                case "dj":
                case "gq":
                case "er":
                case "et":
                case "ga":
                case "gm":
                case "gh":
                case "gn":
                case "gw":
                case "ke":
                case "ls":
                case "lr":
                case "ly":
                case "mg":
                case "mw":
                case "ml":
                case "mr":
                case "mu":
                case "ma":
                case "mz":
                case "na":
                case "ne":
                case "ng":
                case "re":
                case "rw":
                case "st":
                case "sn":
                case "sc":
                case "sl":
                case "so":
                case "sd":
                case "sz":
                case "tz":
                case "tg":
                case "tn":
                case "ug":
                case "zm":
                case "zw":
                case "eh":
                    result = "emea_africa";
                    break;
                
                case "gb":
                    result = "uk";
                    break;
                
                case "cr":
                case "do":
                case "sv":
                case "gt":
                case "hn":
                case "ni":            
                case "pa":
                    result = "lamerica_nsc_cnt_amer";
                    break;
               
               
                case "aw": 
                case "bs":
                case "bb":
                case "gd":
                case "jm":     
                case "tt":
                    result = "lamerica_nsc_carib";
                    break;

                case "ae":
                case "sa":
                case "qa":
                case "ye":
                case "kw":
                case "bh":
                case "lb":
                case "ps":
                case "iq":
                case "om":
                case "jo":
                case "eg":
                    result = "emea_middle_east";
                    break;

                default:
                    result = country;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Builds the locale pair for the checksum URL. The country comes from
        /// getMappedPIDCountryCode, and the language starts as the first two letters of the UI
        /// language, lower-cased, before the switch may replace it. The English and Spanish groups,
        /// cn, tw, at, no, by, kz and ua force a fixed language. Bilingual countries keep the UI
        /// language when it is one of their two listed languages. Any other case keeps the
        /// two-letter UI language, so "hk" with "zh-TW" gives zh-hant and with "fr-FR" stays fr.
        /// </summary>
        public DeviceServiceMappedLocale GetDeviceServiceMappedLocale()
        {
            DeviceServiceMappedLocale ret = new DeviceServiceMappedLocale();
            string Country = getMappedPIDCountryCode();        
            // Country can already be a region key such as uk or emea_africa, which is why those
            // keys appear among the cases below.
            string Language = SharedCommon.UILanguage.Substring(0, 2).ToLower();
            string deff_Language = Language;
            switch (Country)
            {
                #region  english language

                case "ie":
                case "uk":
                case "za":
                case "id":
                case "au":
                case "in":
                case "my":
                case "nz":
                case "ph":
                case "sg":
                case "vn":
                case "bg":
                case "hr":
                case "ee":
                case "lv":
                case "lt":
                case "me":
                case "rs":
                case "si":
                case "lamerica_nsc_carib":
                   deff_Language = "en";
                        break; 
                #endregion

                #region spanish
                case "ar":
                case "bo":
                case "cl":
                case "co":
                case "ec":
                case "mx":
                case "py":
                case "pe":
                case "pr":
                case "uy":
                case "ve":
                case "lamerica_nsc_cnt_amer":
                    deff_Language = "es";
                        break;
                #endregion

                #region Asia
                case "th":
                    if (Language == "en")
                    {
                        deff_Language="en";
                    }
                    else if (Language == "th")
                    {
                        deff_Language="th";
                    }
                    break;

                case "cn":                    
                    // Chinese gets the script-qualified codes zh-hans or zh-hant instead of the
                    // two-letter zh, whatever the UI language is.
                    deff_Language = "zh-hans";
                    break;
                case "tw":                    
                    deff_Language = "zh-hant";
                    break;
                case "hk":
                    if (Language == "en")
                    {
                        deff_Language = "en";
                    }
                    else if (Language == "zh")
                    {
                        deff_Language = "zh-hant";
                    }
                    break;
                #endregion

                #region Europe
                case "ca":
                    if (Language == "en")
                    {
                        deff_Language = "en";
                    }
                    else if (Language == "fr")
                    {
                        deff_Language = "fr";
                    }
                    break;
                
                case "ro":
                    if (Language == "en")
                    {
                        deff_Language = "en";
                    }
                    else if (Language == "ro")
                    {
                        deff_Language = "ro";
                    }
                    break;
                
                case "sk":
                    if (Language == "en")
                    {
                        deff_Language = "en";
                    }
                    else if (Language == "sk")
                    {
                        deff_Language = "sk";
                    }
                    break;



                #endregion

                #region Africa and Middle East
                case "emea_middle_east":
                    if (Language == "en")
                    {
                        deff_Language = "en";
                    }
                    else if (Language == "ar")
                    {
                        deff_Language = "ar";
                    }
                    break;
                case "emea_africa":
                    if (Language == "en")
                    {
                        deff_Language = "en";
                    }
                    else if (Language == "fr")
                    {
                        deff_Language = "fr";
                    }
                    break;

                #endregion

                #region Switzerland & Belgium                
                case "be":
                    if (Language == "fr")
                    {
                        deff_Language = "fr";
                    }
                    else if (Language == "nl")
                    {
                        deff_Language = "nl";
                    }
                    break;

                case "ch":
                    if (Language == "fr")
                    {
                        deff_Language = "fr";
                    }
                    else if (Language == "de")
                    {
                        deff_Language = "de";
                    }    
                    break;
                case "at":
                   deff_Language = "de";
                    break;
                #endregion


                #region Eurasia

                case "by":
                case "kz":
                case "ua":
                    deff_Language = "ru";
                    break;
                case "no":
                    deff_Language = "no";
                    break;
                #endregion Eurasia



                default:
                    break;
            }
            // CountryCode can be a region key rather than a two-letter code, and it goes into the
            // URL unchanged.
            ret.CountryCode = Country;
            ret.LanguageCode = deff_Language;
            return ret;
        }
    }

    /// <summary>
    /// Carries the two values substituted for %country% and %lang% in the checksum URL.
    /// </summary>
    public class DeviceServiceMappedLocale
    {
        public string LanguageCode { get; set; }
        public string CountryCode { get; set; }
    }
    /// <summary>
    /// The DataContract root for the service reply. Each DataMember has no Name, so the JSON keys
    /// must match the property names exactly, including case.
    /// </summary>
    [DataContract]
    public class MD5Result
    {
        [DataMember]
        public MD5Object[] wc { get; set; }
    }

    /// <summary>
    /// One entry of the wc array. Every field is read as a string, and GetCheckSum uses only
    /// checkSum and cdn.
    /// </summary>
    [DataContract]
    public class MD5Object
    {
        [DataMember]
        public string fileName { get; set; }
        [DataMember]
        public string execute { get; set; }
        [DataMember]
        public string diskSpace { get; set; }
        [DataMember]
        public string checkSum { get; set; }
        [DataMember]
        public string prodTitle { get; set; }
        [DataMember]
        public string prodText { get; set; }
        [DataMember]
        public string cdn { get; set; }
    }
         
}
