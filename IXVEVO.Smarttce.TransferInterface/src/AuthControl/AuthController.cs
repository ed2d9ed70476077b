/*
 * Checks three boolean flags in a configuration file and halts the caller by throwing an
 * AuthControlException whose level says how far to go. The flags are read in the order uninstall,
 * stop, hold, so when several are set the first one wins. A flag that reads as null or false lets
 * the check continue. Returning normally means transfer may go on.
 */
using IXVEVO.Smarttce.TransferInterface.CpsConfig;
using System;

namespace IXVEVO.Smarttce.TransferInterface.AuthControl
{
    public class AuthController
    {
        private const string ERROR_MESSAGE_APP_KILLED   = "Transmission was suspended";
        private const string ERROR_MESSAGE_APP_DISABLED = "Transmission was temporarily disabled";
        private const string ERROR_MESSAGE_APP_UNINSTALL = "An uninstall was requested";
        private const string ERROR_MESSAGE_UNABLE_DOWNLOAD_CONFIG = "Unable to download configuration file";
        private const string TRANSFER_DISABLED_PROPERTY = "TransferDataHold";
        private const string TRANSFER_KILLED_PROPERTY   = "TransferDataStop";
        private const string APP_UNINSTALL_PROPERTY = "AppUninstall";

        public static void DoAuthentication(CpsProperties properties)
        {            
            CpsConfigFile configFile = new CpsConfigFile(properties);

            bool? appUninstall = configFile.ReadBoolProperty(APP_UNINSTALL_PROPERTY);
            // Only an explicit true throws; a null result counts as not set.
            if (appUninstall != null && appUninstall.Value)
            {
                throw new AuthControlException(ERROR_MESSAGE_APP_UNINSTALL, ControlInterventionLevel.UNINSTALL);
            }

            bool? isTransferKilled = configFile.ReadBoolProperty(TRANSFER_KILLED_PROPERTY);
            if (isTransferKilled != null && isTransferKilled.Value)
            {
                throw new AuthControlException(ERROR_MESSAGE_APP_KILLED, ControlInterventionLevel.STOP);
            }
            
            bool? isTransferDisabled = configFile.ReadBoolProperty(TRANSFER_DISABLED_PROPERTY);
            if (isTransferDisabled != null && isTransferDisabled.Value)
            {
                throw new AuthControlException(ERROR_MESSAGE_APP_DISABLED, ControlInterventionLevel.HOLD);
            }
        }
    }

    public class AuthControlException : Exception
    {
        /// <summary>
        /// This lets the catcher tell an uninstall request from a stop or a hold without parsing
        /// the message text.
        /// </summary>
        public ControlInterventionLevel InterventionLevel { get; set; }

        public AuthControlException(string message, ControlInterventionLevel interventionLevel) : base(message)
        {
            this.InterventionLevel = interventionLevel;
        }
    }
}
