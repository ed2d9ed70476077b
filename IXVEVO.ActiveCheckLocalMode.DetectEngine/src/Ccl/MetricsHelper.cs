using System;
using System.Globalization;
using System.IO;
using IXVEVO.ActiveCheckLocalMode.ServiceFacade;

namespace IXVEVO.ActiveCheckLocalMode.Ccl
{
    /// <summary>
    /// The machine facts a detection is made on, as the service reads them from the ActiveCheck
    /// registry key.
    /// </summary>
    public static class MetricsHelper
    {
        /// <summary>
        /// Asks hpasset for a fresh lite inventory (Metrics.xml in the ACLM home) and records the
        /// system ID, product line, chassis type and architecture read from it, with the time
        /// taken, under HKLM\SOFTWARE\Velvito-Calmelix\CPSS8\ActiveCheck.
        /// </summary>
        public static void SendMetricsRequest()
        {
            string metrics = PathHelper.Combine(ACLMConstants.ACLMHomeConstant, "Metrics.xml");
            HPAsset.HPAssetInventory(null, metrics);
            string key = ACLMConstants.ACLMSubKeyConstant;
            RegistryHelper.WriteReg(key, ACLMConstants.RegACLMSysIDConstant, HPAsset.HPAssetGetSysId(metrics));
            RegistryHelper.WriteReg(key, ACLMConstants.RegACLMProductLineConstant, HPAsset.HPAssetGetProductLine(metrics) ?? string.Empty);
            RegistryHelper.WriteReg(key, ACLMConstants.RegACLMCpcMachineTypeConstant, HPAsset.HPAssetGetCpcMachineType(metrics) ?? string.Empty);
            RegistryHelper.WriteReg(key, ACLMConstants.RegACLMArchitectureConstant, HPAsset.HPAssetGetArchitecture(metrics));
            RegistryHelper.WriteReg(key, ACLMConstants.RegACLMTimestampConstant, DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture));
            LogHelper.LogMsg("[Completed] SendMetricsRequest - metrics recorded.");
        }
    }
}
