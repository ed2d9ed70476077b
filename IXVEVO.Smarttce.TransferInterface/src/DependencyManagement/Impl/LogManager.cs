/*
 * Provides one file-backed logger for the whole process. The static constructor picks a per-day
 * log file under the user's application-data folder, named after the entry assembly, and creates
 * one LoggingEngine for it. GetLogger hands out a single LogImpl bound to that engine, whatever
 * name is asked for. LogImpl turns each level call into a line with a five-character level tag and
 * passes it to the engine. It writes an exception's message on a second line.
 */
using System;
using System.Reflection;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement.Interfaces;

namespace IXVEVO.Smarttce.TransferInterface.DependencyManagement.Impl
{
    public class LogManager
    {
        /// <summary>
        /// The per-application folder: ApplicationData, then a fixed subfolder, then the entry
        /// assembly's name.
        /// </summary>
        private static String CurrentDirectory;
        private static String CurrentDateTime;
        private static LoggingEngine _logEngine;
        private static ILog _logInstance;
        /// <summary>
        /// This runs once, before LogManager is first used. If building the path or the engine
        /// throws, the exception surfaces as TypeInitializationException, and every later GetLogger
        /// call fails the same way.
        /// </summary>
        static LogManager()
        {
            //Initialize the logging directory
            String name = Assembly.GetEntryAssembly().GetName().Name;
            // The path is joined with backslashes, so it relies on Windows path separators.
            CurrentDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Contoso\" + name;
            // The date is taken once, when the class is first used. A process that runs past
            // midnight keeps writing to the file of the day it started.
            CurrentDateTime = DateTime.Now.ToString("yyMMdd");
            // The file name is wta_ followed by the two-digit year, month and day, then .log,
            // inside the Logs subfolder.
            String CurrentLogFile = CurrentDirectory + @"\Logs\wta_" + CurrentDateTime + @".log";
            _logEngine = new LoggingEngine(CurrentLogFile);
        }

        /// <summary>
        /// Returns one shared LogImpl for every name. It is created on the first call and reused
        /// afterwards, so all loggers write to the one engine.
        /// </summary>
        public static ILog GetLogger(string loggerName)
        {
            if (_logInstance == null)
                _logInstance = new LogImpl(_logEngine);
            return _logInstance;
        }
    }

    /// <summary>
    /// Writes every level through the shared LoggingEngine. Each of the five level families has the
    /// same shape: a plain message, a message with an exception, and the format overloads.
    /// </summary>
    internal class LogImpl : ILog
    {
        private LoggingEngine _engine;

        public LogImpl(LoggingEngine logEngine)
        {   
            _engine = logEngine;
        }

        /// <summary>
        /// Constant true, so every Is...Enabled property reports true and callers that check them
        /// always log.
        /// </summary>
        private bool EnableLog
        {
            get
            {
                return true;
            }
        }

        public bool IsDebugEnabled
        {
            get
            {
                return EnableLog;
            }
        }

        public bool IsErrorEnabled
        {
            get
            {
                return EnableLog;
            }
        }

        public bool IsFatalEnabled
        {
            get
            {
                return EnableLog;
            }
        }

        public bool IsInfoEnabled
        {
            get
            {
                return EnableLog;
            }
        }

        public bool IsWarnEnabled
        {
            get
            {
                return EnableLog;
            }
        }

        public void Debug(object message)
        {
            // Calling ToString on a null message throws NullReferenceException.
            _engine.WriteLine("DEBUG " + message.ToString());
        }

        public void Debug(object message, Exception exception)
        {
            _engine.WriteLine("DEBUG " + message.ToString());
            // Only the exception's Message is written, under the fixed prefix "System.Exception: "
            // whatever the real type is. The stack trace and inner exceptions are not written.
            _engine.WriteLineNoTime("System.Exception: " + exception.Message);
        }

        /// <summary>
        /// All format overloads end in String.Format, so a placeholder index beyond the supplied
        /// arguments throws FormatException to the caller.
        /// </summary>
        public void DebugFormat(string format, object arg0)
        {
            _engine.WriteLine("DEBUG " + String.Format(format, arg0));
        }

        public void DebugFormat(string format, params object[] args)
        {
            _engine.WriteLine("DEBUG " + String.Format(format, args));
        }

        public void DebugFormat(IFormatProvider provider, string format, params object[] args)
        {
            // The provider controls how numbers and dates in the arguments are formatted; the
            // other overloads use the current culture.
            _engine.WriteLine("DEBUG " + String.Format(provider, format, args));
        }

        public void DebugFormat(string format, object arg0, object arg1)
        {
            _engine.WriteLine("DEBUG " + String.Format(format, arg0, arg1));
        }

        public void DebugFormat(string format, object arg0, object arg1, object arg2)
        {
            _engine.WriteLine("DEBUG " + String.Format(format, arg0, arg1, arg2));
        }

        public void Error(object message)
        {
            _engine.WriteLine("ERROR " + message.ToString());
        }

        public void Error(object message, Exception exception)
        {
            _engine.WriteLine("ERROR " + message.ToString());
            _engine.WriteLineNoTime("System.Exception: " + exception.Message);
        }

        public void ErrorFormat(string format, object arg0)
        {
            _engine.WriteLine("ERROR " + String.Format(format, arg0));
        }

        public void ErrorFormat(string format, params object[] args)
        {
            _engine.WriteLine("ERROR " + String.Format(format, args));
        }

        public void ErrorFormat(IFormatProvider provider, string format, params object[] args)
        {
            _engine.WriteLine("ERROR " + String.Format(provider, format, args));
        }

        public void ErrorFormat(string format, object arg0, object arg1)
        {
            _engine.WriteLine("ERROR " + String.Format(format, arg0, arg1));
        }

        public void ErrorFormat(string format, object arg0, object arg1, object arg2)
        {
            _engine.WriteLine("ERROR " + String.Format(format, arg0, arg1, arg2));
        }

        public void Fatal(object message)
        {
            _engine.WriteLine("FATAL " + message.ToString());
        }

        public void Fatal(object message, Exception exception)
        {
            _engine.WriteLine("FATAL " + message.ToString());
            _engine.WriteLineNoTime("System.Exception: " + exception.Message);
        }

        public void FatalFormat(string format, object arg0)
        {
            _engine.WriteLine("FATAL " + String.Format(format, arg0));
        }

        public void FatalFormat(string format, params object[] args)
        {
            _engine.WriteLine("FATAL " + String.Format(format, args));
        }

        public void FatalFormat(IFormatProvider provider, string format, params object[] args)
        {
            _engine.WriteLine("FATAL " + String.Format(provider, format, args));
        }

        public void FatalFormat(string format, object arg0, object arg1)
        {
            _engine.WriteLine("FATAL " + String.Format(format, arg0, arg1));
        }

        public void FatalFormat(string format, object arg0, object arg1, object arg2)
        {
            _engine.WriteLine("FATAL " + String.Format(format, arg0, arg1, arg2));
        }

        public void Info(object message)
        {
            // The two spaces after INFO pad the tag to five characters, the width of DEBUG, ERROR
            // and FATAL, so messages line up.
            _engine.WriteLine("INFO  " + message.ToString());
        }

        public void Info(object message, Exception exception)
        {
            _engine.WriteLine("INFO  " + message.ToString());
            _engine.WriteLineNoTime("System.Exception: " + exception.Message);
        }

        public void InfoFormat(string format, object arg0)
        {
            _engine.WriteLine("INFO  " + String.Format(format, arg0));
        }

        public void InfoFormat(string format, params object[] args)
        {
            _engine.WriteLine("INFO  " + String.Format(format, args));
        }

        public void InfoFormat(IFormatProvider provider, string format, params object[] args)
        {
            _engine.WriteLine("INFO  " + String.Format(provider, format, args));
        }

        public void InfoFormat(string format, object arg0, object arg1)
        {
            _engine.WriteLine("INFO  " + String.Format(format, arg0, arg1));
        }

        public void InfoFormat(string format, object arg0, object arg1, object arg2)
        {
            _engine.WriteLine("INFO  " + String.Format(format, arg0, arg1, arg2));
        }

        public void Warn(object message)
        {
            // Same padding as INFO: WARN plus one space makes five characters.
            _engine.WriteLine("WARN  " + message.ToString());
        }

        public void Warn(object message, Exception exception)
        {
            // Like every message-plus-exception overload, this writes two lines: the tagged
            // message, then the exception's message.
            _engine.WriteLine("WARN  " + message.ToString());
            _engine.WriteLineNoTime("System.Exception: " + exception.Message);
        }

        public void WarnFormat(string format, object arg0)
        {
            _engine.WriteLine("WARN  " + String.Format(format, arg0));
        }

        public void WarnFormat(string format, params object[] args)
        {
            _engine.WriteLine("WARN  " + String.Format(format, args));
        }

        public void WarnFormat(IFormatProvider provider, string format, params object[] args)
        {
            _engine.WriteLine("WARN  " + String.Format(provider, format, args));
        }

        public void WarnFormat(string format, object arg0, object arg1)
        {
            _engine.WriteLine("WARN  " + String.Format(format, arg0, arg1));
        }

        public void WarnFormat(string format, object arg0, object arg1, object arg2)
        {
            _engine.WriteLine("WARN  " + String.Format(format, arg0, arg1, arg2));
        }
    }
}
