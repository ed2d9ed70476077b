using System;

namespace IXVEVO.Smarttce.TransferInterface.DependencyManagement.Interfaces
{
    /// <summary>
    /// The logger the library writes to: log4net through Log4NetWrapper when log4net is loaded,
    /// else the library's own file logger.
    /// </summary>
    public interface ILog
    {
        void Debug(object message);
        void Debug(object message, Exception exception);
        void DebugFormat(string format, params object[] args);
        void Error(object message);
        void Error(object message, Exception exception);
        void ErrorFormat(string format, params object[] args);
        void Fatal(object message);
        void Fatal(object message, Exception exception);
        void FatalFormat(string format, params object[] args);
        void Info(object message);
        void Info(object message, Exception exception);
        void InfoFormat(string format, params object[] args);
        void Warn(object message);
        void Warn(object message, Exception exception);
        void WarnFormat(string format, params object[] args);
    }
}
