/*
 * Adapts a log4net logger to the program's ILog interface by passing each call and its arguments
 * straight to the wrapped log4net.ILog. It adds no filtering, formatting or level checks of its
 * own. The appenders and levels that log4net is configured with decide what gets written.
 */
using System;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement.Interfaces;

namespace IXVEVO.Smarttce.TransferInterface.DependencyManagement.Impl
{
    class Log4NetWrapper : ILog
    {
        /// <summary>
        /// This is set once in the constructor and every method forwards to it, so passing in null
        /// makes each logging call throw NullReferenceException.
        /// </summary>
        private log4net.ILog _log4NetLog;

        public Log4NetWrapper(log4net.ILog log4NetLog)
        {
            _log4NetLog = log4NetLog;
        }

        #region Implementation of ILog

        public void Debug(object message)
        {
            _log4NetLog.Debug(message);
        }

        public void Debug(object message, Exception exception)
        {
            _log4NetLog.Debug(message, exception);
        }

        /// <summary>
        /// Format strings are passed on unformatted, and log4net fills in the arguments.
        /// </summary>
        public void DebugFormat(string format, params object[] args)
        {
            _log4NetLog.DebugFormat(format, args);
        }

        public void Error(object message)
        {
            _log4NetLog.Error(message);
        }

        public void Error(object message, Exception exception)
        {
            _log4NetLog.Error(message, exception);
        }

        public void ErrorFormat(string format, params object[] args)
        {
            _log4NetLog.ErrorFormat(format, args);
        }

        public void Fatal(object message)
        {
            _log4NetLog.Fatal(message);
        }

        public void Fatal(object message, Exception exception)
        {
            _log4NetLog.Fatal(message, exception);
        }

        public void FatalFormat(string format, params object[] args)
        {
            _log4NetLog.FatalFormat(format, args);
        }

        public void Info(object message)
        {
            _log4NetLog.Info(message);
        }

        public void Info(object message, Exception exception)
        {
            _log4NetLog.Info(message, exception);
        }

        public void InfoFormat(string format, params object[] args)
        {
            _log4NetLog.InfoFormat(format, args);
        }

        public void Warn(object message)
        {
            _log4NetLog.Warn(message);
        }

        public void Warn(object message, Exception exception)
        {
            _log4NetLog.Warn(message, exception);
        }

        public void WarnFormat(string format, params object[] args)
        {
            _log4NetLog.WarnFormat(format, args);
        }
        #endregion
    }
}
