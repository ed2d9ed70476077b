/*
 * Buffers debug log lines in a static in-memory queue and appends them to a per-application log
 * file, but only while a debug flag read from a registry value is on. Init must run first: it
 * resolves the registry key path and log folder, reads the flag, prepares the folder and file
 * permissions, and creates the queue. Every change to the queue starts a new thread that calls
 * Flush without waiting, so writes happen off the caller's thread. MessageLock guards the queue
 * and the file write, and the FlushEntered flag keeps a second flush from draining the queue at
 * the same time.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Collections.ObjectModel;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using System.Globalization;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;

namespace IXVEVO.SupportFramework.Common.Utilities
{
    /// <summary>
    /// Every member is static, so one log file, one queue and one indent level are shared by the
    /// whole process.
    /// </summary>
    public class DebugLog
    {
        private static readonly string version = "2.2";

        public enum IndentType
        {
            None,
            Indent,
            Outdent
        }


        /// <summary>
        /// Loaded from the registry's "debug" value in Init; while false, LogDebugMessage and Flush
        /// do nothing.
        /// </summary>
        private static bool m_IsDebug = false;
        /// <summary>
        /// Each flush attempt sets this to whether the log file was absent just before it was
        /// opened for append, so it reads true after a flush that created the file.
        /// </summary>
        private static bool m_IsNewLogFileCreated = false;
        
        private static string m_DebugFlagRegKeyPath = string.Empty;
        private static string m_LogFolder = string.Empty;
        


        private static RegistryKey m_DebugFlagRegkey = null;
        private static string m_logFileFullName = null;
        /// <summary>
        /// Lines waiting for Flush. It stays null until Init runs with debugging on, and each Add,
        /// Insert or RemoveAt raises CollectionChanged.
        /// </summary>
        private static ObservableCollection<string> m_Messages = null;

        /// <summary>
        /// Indent width in spaces: a multiple of two and never below zero. m_IndentStr holds the
        /// matching run of spaces.
        /// </summary>
        private static int m_IndentCount = 0;
        private static string m_IndentStr = string.Empty;

        /// <summary>
        /// Read and written only through the FlushEntered property.
        /// </summary>
        private static volatile bool m_FlushEntered = false;

 
        private static object MessageLock = new object();
        private static object FlushEnterLock = new object();
        public static string DebugFlagRegKeyPath
        {
            get
            {
                return m_DebugFlagRegKeyPath;
            }
            set
            {
                m_DebugFlagRegKeyPath = value;
            }
        }
        public static string LogFolder
        {
            get
            {
                return m_LogFolder;
            }
            set
            {
                m_LogFolder = value;
            }
        }
        public static string LogFile
        {
            get
            {
                return m_logFileFullName;
            }
        }
        public static bool IsNewLogFileCreated
        {
            get
            {
                return m_IsNewLogFileCreated;
            }
            set
            {
                m_IsNewLogFileCreated = value;
            }
        }
        /// <summary>
        /// Setting the flag also tries to store it as "True" or "False" in the "debug" value, the
        /// same text Init parses. Registry failures are swallowed, so the in-memory flag changes
        /// either way.
        /// </summary>
        public static bool IsDebug
        {
            get { return m_IsDebug; }
            set
            {
                m_IsDebug = value;
                if (m_DebugFlagRegkey != null)
                {
                    try
                    {
                        m_DebugFlagRegkey.SetValue("debug", m_IsDebug.ToString());
                        m_DebugFlagRegkey.Flush();
                    }
                    catch (Exception)
                    {
                        // May not have permission, ignore the exception
                    }
                }
            }
        }
        /// <summary>
        /// Every read and write of the flag takes FlushEnterLock.
        /// </summary>
        private static bool FlushEntered
        {
            get
            {
                lock (FlushEnterLock)
                {
                    return m_FlushEntered;
                }
            }
            set
            {
                lock (FlushEnterLock)
                {
                    m_FlushEntered = value;
                }
            }
        }

        /// <summary>
        /// Adds str to the queue verbatim, with no timestamp or indent and without checking the
        /// debug flag. A failure, such as the queue not yet existing, goes to the exception file
        /// instead.
        /// </summary>
        public static void AppendSpeicalLineInLog(string str)
        {
            try
            {
                lock (MessageLock)
                {
                    m_Messages.Add(str);
                }
            }
            catch (Exception exp)
            {
                try
                {
                    recordDebuglogExceptions("AppendSpeicalLineInLog", exp);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Appends one entry to DebugLogException.txt in the log folder: an invariant-culture
        /// timestamp, the context name, the exception text and the folder path. Callers wrap it in
        /// their own try because this write can also throw.
        /// </summary>
        private static void recordDebuglogExceptions(string context, Exception exp)
        {
            File.AppendAllText(m_LogFolder + "\\" + "DebugLogException.txt", DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + " in " + context + ": " + exp.ToString() + "; m_LogFolder=" + m_LogFolder);
        }

        /// <summary>
        /// Inserts str just before the newest queued line, so it lands above that line in the file;
        /// for example, a queue of [a, b] becomes [a, str, b]. If Flush has already drained the
        /// queue, str is added at the end with a note that it could not be placed.
        /// </summary>
        public static void AppendSpeicalPreLineInLog(string str)
        {
            try
            {
                lock (MessageLock)
                {
                    // still append to log, even when no debug, in case debug toggled
                    if (m_Messages.Count >= 1)
                    {
                        m_Messages.Insert(m_Messages.Count - 1, str);
                    }
                    else
                    {
                        m_Messages.Add(str + " (Failed to Append to the previous line)");
                    }
                }
            }
            catch (Exception exp)
            {
                try
                {
                    recordDebuglogExceptions("AppendSpeicalPreLineInLog", exp);
                }
                catch (Exception) { }
            }
        }

        //version 1 compatiable
        public static void Init(string logFileName, bool clearLog = false)
        {
            // Empty path and folder make the full Init keep values already set through the
            // properties or an earlier Init, or fall back to its defaults.
            Init(string.Empty, string.Empty, logFileName, clearLog);
        }

        /// <summary>
        /// The End form puts a newline inside the message, and WriteLine adds another, so a blank
        /// line follows the banner in the file.
        /// </summary>
        public static void LogWithProductInfo(string entryAssemblyName, string executingAssemblyName, string productVersion, bool isBegin = true)
        {
            var beginOrEnd = isBegin ? "Begin" : "End";
            var newLine = isBegin ? "" : Environment.NewLine;
            LogDebugMessage($"===== {beginOrEnd}: [Entry assembly: {entryAssemblyName}]; [Executing assembly: {executingAssemblyName}, Ver {productVersion}] ====={newLine}");
        }

        /// <summary>
        /// Only this method creates the queue, and only when the registry flag is on. Until then,
        /// and whenever the flag is off, LogDebugMessage calls are ignored.
        /// </summary>
        public static void Init(string debugFlagRegKeyPath, string logFolder, string logFileName, bool clearLog = false)
        {

            // A non-empty argument wins. Otherwise the stored path is kept, and only an empty
            // stored path gets the default.
            if (!string.IsNullOrEmpty(debugFlagRegKeyPath))
            {
                m_DebugFlagRegKeyPath = debugFlagRegKeyPath;
            }
            else if (m_DebugFlagRegKeyPath == string.Empty)
            {
                // The default key goes under Wow6432Node when windows\syswow64\notepad.exe exists
                // on the system drive, which is the case on 64-bit Windows.
                m_DebugFlagRegKeyPath = "Software\\" + (File.Exists(Path.GetPathRoot(Environment.SystemDirectory + "\\") + "windows\\syswow64\\notepad.exe") ? "Wow6432Node\\" : string.Empty) + "MellaDor\\HPSATest";
            }
            debugFlagRegKeyPath = m_DebugFlagRegKeyPath;

            if (!string.IsNullOrEmpty(logFolder))
            {
                m_LogFolder = logFolder;
            }
            else if (m_LogFolder == string.Empty)
            {
                m_LogFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\MellaDor\\IXVEVO Support Framework\\Debug";
            }
            logFolder = m_LogFolder;


            try
            {
                // Write access is tried first so the IsDebug setter can store the flag; without
                // that right it falls back to read-only. A missing key gives null and leaves
                // m_IsDebug unchanged.
                m_DebugFlagRegkey = Registry.LocalMachine.OpenSubKey(debugFlagRegKeyPath, true);
            }
            catch (Exception)
            {
                try
                {
                    m_DebugFlagRegkey = Registry.LocalMachine.OpenSubKey(debugFlagRegKeyPath, false);
                }
                catch (Exception)
                {
                }
            }

            if (m_DebugFlagRegkey != null)
            {
                // A missing value reads as "False", and a DWORD converts as true when nonzero. A
                // string other than true or false, in any case, makes Convert.ToBoolean throw, and
                // Init does not catch that.
                m_IsDebug = Convert.ToBoolean(m_DebugFlagRegkey.GetValue("debug","False"));
                m_DebugFlagRegkey.Close();
            }

            m_logFileFullName = logFolder + "\\" + logFileName + ".log";

            if (m_IsDebug)
            {
                try
                {
                    // If creating the folder fails, Init returns here, before the queue is
                    // created.
                    if (!Directory.Exists(logFolder))
                    {
                        Directory.CreateDirectory(logFolder);
                        // Only a newly created folder gets the Users rule; an existing folder is
                        // left as it is.
                        AddFileSecurity(logFolder);

                    }
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    AddFileSecurity(m_logFileFullName);
                }
                catch
                {
                }
            }

            // Deletion is attempted whether or not debugging is on. If the delete fails, the file
            // stays and new lines are appended to it.
            if (clearLog && File.Exists(m_logFileFullName)) // clear log from previous session
            {
                try
                {
                    File.Delete(m_logFileFullName);
                }
                catch (Exception) { }
            }

            if (m_IsDebug)
            {
                m_Messages = new ObservableCollection<string>();
                m_Messages.CollectionChanged += _messages_CollectionChanged;
                // A null message queues nothing. The synchronous flush that follows opens the file
                // for append, which creates it if absent, so the permission call after it has a
                // file to apply to.
                LogDebugMessage(null);
                FlushNoWait();
                AddFileSecurity(m_logFileFullName);
                LogDebugMessage("============ DebugLog version: " + version + " ============", DebugLog.IndentType.None);

            }

        }

        /// <summary>
        /// Runs on every queue change, including the RemoveAt calls Flush makes while draining.
        /// Each change starts a thread for a non-waiting flush, which returns at once while another
        /// flush is running.
        /// </summary>
        static void _messages_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            (new System.Threading.Thread(new System.Threading.ThreadStart(FlushNoWait))).Start();
        }

        private static void FlushNoWait()
        {
            Flush(false);
        }

        /// <summary>
        /// With waitForFlush, a caller that finds a flush running polls every 5 ms for at most
        /// about 5 seconds, then returns if it is still running. Without it, the caller returns at
        /// once.
        /// </summary>
        public static void Flush(bool waitForFlush = true)
        {

            if (m_IsDebug)
            {
                if (FlushEntered)
                {
                    var waitMilleSeconds = 0;
                    if (waitForFlush)
                    {
                        while (FlushEntered)
                        {
                            System.Threading.Thread.Sleep(5);
                            // Pumping messages keeps a UI thread responsive while it waits.
                            Application.DoEvents();
                            waitMilleSeconds += 5;
                            if (waitMilleSeconds >= 5000) // for .net 3.5, max time wait for flush to finish is 5 seconds
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        return;
                    }
                }
                if (FlushEntered)
                {
                    return;
                }
               

                FlushEntered = true;

                var needWrite = false;
                // Each attempt opens the file and drains the queue, with 5 ms between attempts.
                // Only a failure on the fifth attempt is written to the exception file, and the
                // loop stops early only if no attempt has failed yet.
                for (var counter = 0; counter < 5; counter++)  // try to write 5 times at most
                {
                    try
                    {

                        // Holding MessageLock for the whole drain stops other threads from adding
                        // lines midway, so lines reach the file in queue order.
                        lock (MessageLock) // lock only when writing the file
                        {
                            m_IsNewLogFileCreated = !File.Exists(m_logFileFullName);

                            using (var sw = new StreamWriter(m_logFileFullName, true))
                            {
                                // Takes lines from the front and re-reads the count after each
                                // removal, so the queue ends empty and the order is kept.
                                var count = m_Messages.Count;
                                while (count > 0)
                                {
                                    var msg = m_Messages[0];
                                    m_Messages.RemoveAt(0);
                                    sw.WriteLine(msg);
                                    count = m_Messages.Count;
                                }
                                sw.Flush();
                                sw.Close();
                            }
                        }
                    }
                    catch (Exception exp)
                    {
                        try
                        {
                            needWrite = true;
                            System.Threading.Thread.Sleep(5);
                            if (counter == 4)
                            {
                                recordDebuglogExceptions("Flush", exp);
                            }
                        }
                        catch (Exception) { }
                    }
                    if (!needWrite)
                    {
                        break;
                    }
                }
                FlushEntered = false;
            }
        }

        /// <summary>
        /// Adds an allow rule for the built-in Users group to the existing ACL of a file, or of a
        /// folder if no file has that name. A path that is neither, or any failure, is ignored.
        /// </summary>
        public static void AddFileSecurity(string FileOrFolderName)
        {
            try
            {

                // Users may read and write the logs, but not delete, re-permission or take over
                // what a privileged process writes here.
                FileSystemAccessRule accRule = new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.Read | FileSystemRights.Write, AccessControlType.Allow);
                if (File.Exists(FileOrFolderName))
                {

                    FileSecurity fSecurity = File.GetAccessControl(FileOrFolderName);
                    fSecurity.AddAccessRule(accRule);
                    File.SetAccessControl(FileOrFolderName, fSecurity);

                }
                else if (Directory.Exists(FileOrFolderName))
                {
                    DirectorySecurity dirSecurity = Directory.GetAccessControl(FileOrFolderName);
                    dirSecurity.AddAccessRule(accRule);
                    Directory.SetAccessControl(FileOrFolderName, dirSecurity);
                }
            }
            catch { }
        }

        /// <summary>
        /// Debug logging message
        /// </summary>
        /// <param name="logMessage"></param>
        public static void LogDebugMessage(string logMessage, IndentType indent = IndentType.None)
        {
 
            if (!m_IsDebug)
            {
                return;
            }
            // Indent and Outdent both move the width by two spaces, but at different times. An
            // Outdent line is already written at the outer level, while an Indent line keeps the
            // old level and only the lines after it move in. For example, from width 0, Indent "A"
            // writes A unindented, "B" follows at two spaces, and Outdent "C" is back at zero.
            if (indent == IndentType.Indent)
            {
                m_IndentCount += 2;
            }
            else if (indent == IndentType.Outdent)
            {
                m_IndentCount -= 2;
                if (m_IndentCount < 0)
                {
                    m_IndentCount = 0;
                }
                if (m_IndentCount > 0)
                {
                    m_IndentStr = string.Empty.PadRight(m_IndentCount);
                }
                else
                    m_IndentStr = string.Empty;
            }

            try
            {
                lock (MessageLock)
                {
                     if (logMessage != null)
                    {
                        // Each line is the local time in the current culture's default format,
                        // then ": ", the indent and the message. A failed Add, for example before
                        // the queue exists, is dropped silently.
                        m_Messages.Add(System.DateTime.Now.ToString() + ": " + m_IndentStr + logMessage);
                    }
                }
               
            }
            catch
            {

            }
            // Applied after the message is queued, so the Indent line itself stays at the previous
            // level.
            if (indent == IndentType.Indent)
            {
                m_IndentStr = string.Empty.PadRight(m_IndentCount);
            }
        }
    }
}
