using IXVEVO.ActiveCheckLocalMode.ServiceFacade;

namespace IXVEVO.ActiveCheckLocalMode.Ccl
{
    /// <summary>
    /// The engine's log: the facade's AclmLog.log in the ACLM home.
    /// </summary>
    public static class LogHelper
    {
        public static void LogMsg(string message)
        {
            LogUtil.LogMsg(message);
        }

        public static void LogErr(string message)
        {
            LogUtil.LogErr(message);
        }
    }
}
