/*
 * Drives the hpasset.exe inventory tool and interprets its XML. HPAssetInit starts a persistent
 * instance when none is running. HPAssetInventory runs a second instance that collects a new
 * cycle, optionally writes lite XML, and blocks until it exits. HPAssetRelease waits for any extra
 * instances to end and then asks the persistent one to quit. The public getters read that XML
 * through XmlHelper to derive a system ID, product line, chassis type, architecture and a
 * manufacturer match. Every launch goes through ProcessHelper.Run, so no executable whose
 * signature check fails is started.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace IXVEVO.ActiveCheckLocalMode.ServiceFacade
{
    /// <summary>
    /// Class to interact with HPAsset.
    /// </summary>
    public static class HPAsset
    {
        /// <summary>
        /// PathHelper.Combine builds this path with forward slashes, for example
        /// C:/Tools/Asset/hpasset.exe; if the registry PATH value is missing, the result is just
        /// hpasset.exe.
        /// </summary>
        private static String hpasset = PathHelper.Combine(ACLMConstants.AssetHomeConstant, "hpasset.exe");

        /// <summary>
        /// Get a telemetry slip.
        /// </summary>
        /// <param name="ini">The ini file for the new cycle, used only when it exists.</param>
        /// <param name="xmlout">The file the lite XML output is written to; skipped when empty.</param>
        public static void HPAssetInventory(String ini, String xmlout)
        {
            LogUtil.LogMsg("[ Starting] HPAssetInventory - Collecting telemetry.");
            string cmdLine = " /silent /newcycle";
            // File.Exists returns false for a null or missing file, so the ini suffix is added
            // only for an existing file, with slashes turned into backslashes: C:/a/b.ini gives
            // /newcycle:"C:\a\b.ini".
            if(File.Exists(ini)) {
                cmdLine += ":\"" + ini.Replace('/', '\\') + "\"";
            }

            if (!String.IsNullOrEmpty(xmlout))
            {
                // This check runs outside the try, so an unwritable output path fails with the raw
                // I/O exception before any process starts, not with HPAssetFailedException.
                FileValidator.ValidateWriteFile(xmlout);
                cmdLine += " /xmloutlite:\"" + xmlout.Replace('/', '\\') + "\"";
            }

            try
            {
                LogUtil.LogMsg("[ Watching] HPAssetInventory - Running HPAsset with parameters: " + cmdLine);
                var process = ProcessHelper.Run(hpasset, cmdLine);
                // Blocks with no timeout until the inventory run exits. A null process from Run,
                // after a signature or start failure, throws here, and the catch converts that
                // into HPAssetFailedException.
                process.WaitForExit();
                process.Close();

                // Sleep for 2000 ms to guarantee the registry value is writen
                System.Threading.Thread.Sleep(2000);
                LogUtil.LogMsg("[Completed] HPAssetInventory - Collecting telemetry.");
            }
            catch (Exception ex)
            {
                LogUtil.LogMsg("[  Aborted] HPAssetInventory - Failed to run HPAsset with parameters: " + cmdLine + "; reason is:" + ex.Message);
                throw new HPAssetFailedException("HPAsset failed to run.", ex);
            }
        }

        /// <summary>
        /// Get system ID from HPAsset.
        /// </summary>
        private static string GetSysId(string xmlout)
        {
            // Manufacturers that do not match keep this default. A match together with a SystemID
            // equal to fd, ignoring case, replaces it with the board product, or with an empty
            // string when the product is missing.
            String sysid = "MultiVendor";
            var manufacturer = XmlHelper.GetValue(xmlout, "Win32_ComputerSystem", "Manufacturer");
            LogUtil.LogMsg("[ Watching] GetSysId - manufacturer is " + manufacturer);
            manufacturer = string.IsNullOrEmpty(manufacturer) ? string.Empty : manufacturer.ToLower();
            if (!string.IsNullOrEmpty(manufacturer))
            {
                // The manufacturer is already lowercased and matches on either substring, while hp
                // must be the whole value to match the last test.
                if (manufacturer.Contains("velvito") || manufacturer.Contains("solvorix") || manufacturer == "hp")
                {
                    if (string.Compare(XmlHelper.GetValue(xmlout, "HP_ComputerSystem", "SystemID"), "fd", true) == 0)
                    {
                        var product = XmlHelper.GetValue(xmlout, "Win32_BaseBoard", "Product");
                        // Every h or H is removed from the board product, so a product of H1A2h
                        // becomes 1A2.
                        sysid = string.IsNullOrEmpty(product) ? string.Empty : Regex.Replace(product, "[hH]", "");
                    }
                }
            }
            LogUtil.LogMsg("[ Watching] GetSysId - result is " + sysid);
            return sysid;
        }

        /// <summary>
        /// Get product line from HPAsset.
        /// </summary>
        private static string GetProductLine(string xmlout)
        {
            return XmlHelper.GetValue(xmlout, "HP_ComputerSystem", "Family");
        }

        /// <summary>
        /// Get cpc machine type from HPAsset.
        /// </summary>
        private static string GetCpcMachineType(string xmlout)
        {
            return XmlHelper.GetValue(xmlout, "Win32_SystemEnclosure", "ChassisTypes");
        }

        /// <summary>
        /// Get architecture from HPAsset.
        /// </summary>
        private static string GetArchitecture(string xmlout)
        {
            string architecture = XmlHelper.GetValue(xmlout, "Win32_Processor", "Architecture");
            // Only a missing value or X86 in any case maps to 32-bit; every other value, for
            // example x64, maps to 64-bit.
            if(string.IsNullOrEmpty(architecture) || architecture.ToUpper()=="X86")
            {
                architecture = "32-bit";
            }
            else
            {
                architecture = "64-bit";
            }
            return architecture;
        }
        
        /// <summary>
        /// check if this machine is a IXVEVO machine.
        /// </summary>
        /// <returns>"true" if it is a IXVEVO machine, else "false".</returns>
        private static String IsHPMachine(string xmlout)
        {
            // The result is returned as the text true or false, which HPAssetIsHPMachine parses
            // back into a Boolean.
            string isHPPlatform = "false";
            var manufacturer = XmlHelper.GetValue(xmlout, "Win32_ComputerSystem", "Manufacturer");
            manufacturer = string.IsNullOrEmpty(manufacturer) ? string.Empty : manufacturer.ToLower();
            if (!string.IsNullOrEmpty(manufacturer))
            {
                if (manufacturer.Contains("velvito") || manufacturer.Contains("solvorix") || manufacturer == "hp")
                {
                    isHPPlatform = "true";
                }
            }
            return isHPPlatform;
        }

        /// <summary>
        /// Start HPAsset if it hasn't been started.
        /// </summary>
        public static void HPAssetInit()
        {
            // The check is a case-insensitive prefix match on process names, so any running
            // process whose name starts with hpasset prevents a new launch.
            if (!ProcessHelper.ProcessRunning(ACLMConstants.HPAssetProcessConstant))
            {
                LogUtil.LogMsg("[ Watching] HPAssetInit - hpasset not running, trying to launch.");
                if (!File.Exists(hpasset))
                {
                    LogUtil.LogMsg("[  Aborted] HPAssetInit - Failed to launch hpasset, reason is HPAsset.exe doesn't exist:" + hpasset);
                    throw new FileNotFoundException("HPAsset.exe doesn't exist:" + hpasset);
                }

                // The launched process is not waited for, and its handle is closed. A null return
                // from Run, after a signature or start failure, fails the launch.
                String cmdLine = " /silent /persist /utf8 ";
                try
                {
                    LogUtil.LogMsg("inside HPAssetInit: run HPAsset.exe with" + cmdLine);

                    var process = ProcessHelper.Run(hpasset, cmdLine);
                    if (process == null)
                    {
                        throw new InvalidOperationException("HPAsset.exe was not started: " + hpasset);
                    }
                    process.Close();

                    LogUtil.LogMsg("sleep 2 seconds in HPAssetInit");

                    // Sleep for 2000 ms to guarantee hpasset can be started
                    System.Threading.Thread.Sleep(2000);

                    LogUtil.LogMsg("sleep 2 seconds completed in HPAssetInit");
                }
                catch (Exception ex)
                {
                    LogUtil.LogMsg("[  Aborted] HPAssetInit - Failed to run HPAsset with parameters: " + cmdLine + "; reason is:" + ex.Message);
                    throw new HPAssetFailedException("HPAsset fails to run.", ex);
                }

                LogUtil.LogMsg("[Completed] HPAssetInit - hpasset started.");
            }
            else
            {
                LogUtil.LogMsg("[     Info] HPAssetInit - hpasset already running.");
            }
        }

        /// <summary>
        /// Quit HPAsset.
        /// </summary>
        public static void HPAssetRelease()
        {
            try
            {
                LogUtil.LogMsg("[ Starting] HPAssetRelease - Terminating HPAsset.");
                // The persistent instance counts as one hpasset process, so this loop polls every
                // second, with no limit, until any inventory run or other extra instance has
                // exited.
                while (ProcessHelper.HasMultiHPAssetRunning())
                {
                    System.Threading.Thread.Sleep(1000);
                }
                // The quit request is itself a new hpasset launch. If Run cannot start it, every
                // process whose name starts with hpasset, compared case-sensitively, is killed
                // along with its child processes instead.
                var process = ProcessHelper.Run(hpasset, " /silent /quit ");
                if(process == null)
                {
                    ProcessHelper.FindAndKillProcess(ACLMConstants.HPAssetProcessConstant);
                }
                else
                {
                    process.Close();
                }
                // Sleep for 1000 ms to make sure hpasset can be quited
                System.Threading.Thread.Sleep(1000);
                LogUtil.LogMsg("[Completed] HPAssetRelease - Terminating HPAsset.");
            }
            catch (Exception ex)
            {
                LogUtil.LogMsg("[  Aborted] HPAssetRelease - Terminating HPAsset, reason is " + ex.Message );
                throw new HPAssetFailedException("HPAsset fails to release.", ex);
            }
        }

        /// <summary>
        /// Get system ID from Telemetry.
        /// </summary>
        /// <returns>System ID</returns>
        public static String HPAssetGetSysId(string xml)
        {
            return GetSysId(xml);
        }

        /// <summary>
        /// Get product line from Telemetry.
        /// </summary>
        /// <returns>Product line</returns>
        public static String HPAssetGetProductLine(string xml)
        {
            return GetProductLine(xml);
        }

        /// <summary>
        /// Get cpc machine type from Telemetry.
        /// </summary>
        /// <returns>cpc machine type</returns>
        public static String HPAssetGetCpcMachineType(string xml)
        {
            return GetCpcMachineType(xml);
        }

        /// <summary>
        /// Get architecture from Telemetry.
        /// </summary>
        /// <returns>architecture</returns>
        public static String HPAssetGetArchitecture(string xml)
        {
            return GetArchitecture(xml);
        }
        
        /// <summary>
        /// Get whether this machine is a IXVEVO machine.
        /// </summary>
        /// <returns>result of whether IXVEVO machine, true - yes, else - no.</returns>
        public static Boolean HPAssetIsHPMachine(string xml)
        {
            Boolean result = false;
            // TryParse leaves result false if the text is not a Boolean; IsHPMachine returns only
            // true or false, so the parse always succeeds.
            Boolean.TryParse(IsHPMachine(xml), out result);
            return result;
        }
    }
}
