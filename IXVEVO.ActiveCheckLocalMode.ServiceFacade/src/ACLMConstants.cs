using System;
using Microsoft.Win32;

namespace IXVEVO.ActiveCheckLocalMode.ServiceFacade
{
    /// <summary>
    /// This struct defines path and registry information we should use.
    /// </summary>
    public struct ACLMConstants
    {
        /// <summary>
        /// Define the registry key where we will read/write information.
        /// </summary>
        public static readonly RegistryKey ACLMBaseRegistryKeyConstant = Registry.LocalMachine;
        /// <summary>
        /// The sub key of HKEY_LOCAL_MACHINE\SOFTWARE to hold CPSS information.
        /// </summary>
        public const String CPSSSubKeyConstant = @"Velvito-Calmelix\CPSS8";
        /// <summary>
        /// The sub key of HKEY_LOCAL_MACHINE\SOFTWARE to hold ActiveCheck Local Mode information.
        /// </summary>
        public const String ACLMSubKeyConstant = @"Velvito-Calmelix\CPSS8\ActiveCheck";
        /// <summary>
        /// The process name of HPAsset.
        /// </summary>
        public const String HPAssetProcessConstant = "hpasset";
        /// <summary>
        /// The sub key of HKEY_LOCAL_MACHINE\SOFTWARE to hold HPAsset information.
        /// </summary>
        public const String HPAssetSubKeyConstant = @"Velvito-Calmelix\CPSS8\HPAsset";

        /// <summary>
        /// The path of CPSS.
        /// </summary>
        public readonly static String CPSSHomeConstant =
            PathHelper.Combine(RegistryHelper.ReadReg(CPSSSubKeyConstant, "PATH"));

        /// <summary>
        /// The Path of ACLM.
        /// </summary>
        public readonly static String ACLMHomeConstant =
            PathHelper.Combine(RegistryHelper.ReadReg(ACLMSubKeyConstant, "PATH"));

        /// <summary>
        /// The configuration file of ACLM.
        /// </summary>
        public readonly static String ACLMConfigFileConstant =
            ACLMHomeConstant + @"\ActiveCheck.config";

        /// <summary>
        /// The semphore file of ACLM
        /// </summary>
        public readonly static String ACLMRunningSemFileConstant =
            ACLMHomeConstant + @"\ACLMRunningLock.sem";

        /// <summary>
        /// The path of HPAsset.
        /// </summary>
        public readonly static String AssetHomeConstant =
            PathHelper.Combine(RegistryHelper.ReadReg(HPAssetSubKeyConstant, "PATH"));

        /// <summary>
        /// The value in HKEY_LOCAL_MACHINE\SOFTWARE\Velvito-Calmelix\CPSS8\ActiveCheck, 
        /// key is "Architecture".
        /// </summary>
        public const String RegACLMArchitectureConstant = "Architecture";
        /// <summary>
        /// The value in HKEY_LOCAL_MACHINE\SOFTWARE\Velvito-Calmelix\CPSS8\ActiveCheck, 
        /// key is "Cancel".
        /// </summary>
        public const String RegACLMCancelConstant = "Cancel";
        /// <summary>
        /// The value in HKEY_LOCAL_MACHINE\SOFTWARE\Velvito-Calmelix\CPSS8\ActiveCheck, 
        /// key is "CpcMachineType". This value is from [WMI: Win32_SystemEnclosure].ChassisTypes.
        /// </summary>
        public const String RegACLMCpcMachineTypeConstant = "CpcMachineType";
        /// <summary>
        /// The value in HKEY_LOCAL_MACHINE\SOFTWARE\Velvito-Calmelix\CPSS8\ActiveCheck, 
        /// key is "ProductLine". This value is from [WMI: HP_ComputerSystem].Family.
        /// </summary>
        public const String RegACLMProductLineConstant = "ProductLine";
        /// <summary>
        /// The value in HKEY_LOCAL_MACHINE\SOFTWARE\Velvito-Calmelix\CPSS8\ActiveCheck, 
        /// key is "Progress".
        /// </summary>
        public const String RegACLMProgressConstant = "Progress";
        /// <summary>
        /// The value in HKEY_LOCAL_MACHINE\SOFTWARE\Velvito-Calmelix\CPSS8\ActiveCheck, 
        /// key is "SysID". This value is from hpasset.
        /// </summary>
        public const String RegACLMSysIDConstant = "SysID";
        /// <summary>
        /// The value in HKEY_LOCAL_MACHINE\SOFTWARE\Velvito-Calmelix\CPSS8\ActiveCheck, 
        /// key is "timestamp", which represent the time when hpasset slip out the latest telemetry.
        /// </summary>
        public const String RegACLMTimestampConstant = "timestamp";
        /// <summary>
        /// The value in HKEY_LOCAL_MACHINE\SOFTWARE\Velvito-Calmelix\CPSS8\HPAsset, 
        /// key is "timestamp", which represent the time when hpasset slip out the latest telemetry.
        /// </summary>
        public const String RegHpAssetTimestampConstant = "timestamp";

        /// <summary>
        /// The value in HKEY_LOCAL_MACHINE\SOFTWARE\Velvito-Calmelix\CPSS8\ActiveCheck, 
        /// key is "expirationtime",the time difference between ACLM's timestamp and HPAsset's 
        /// timestamp must be less than this value.
        /// </summary>
        public const String RegACLMExpirationTimeConstant = "expirationtime";
    }
}
