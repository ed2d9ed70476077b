/*
 * Appends timestamped lines to AclmLog.log in the ACLM home directory and rotates the file once it
 * passes 1 MiB. Every write reopens the file and checks its size. When the file is too large,
 * StartNewLogFile uses GetLogFileNumber to find the highest existing backup number, shifts the
 * numbered backups up by one, and moves the current log to _1 before a fresh file is created. All
 * failures are swallowed, so logging never throws to callers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;


namespace IXVEVO.ActiveCheckLocalMode.ServiceFacade
{
    /// <summary>
    /// A log utility for libs.
    /// </summary>
    public class LogUtil
    {
        /// <summary>
        /// ACLMHomeConstant carries forward slashes from PathHelper.Combine, so this path mixes
        /// separators; if that registry path is empty, the log lands at \AclmLog.log on the root of
        /// the current drive.
        /// </summary>
        private static readonly string strFileName = ACLMConstants.ACLMHomeConstant + @"\" + "AclmLog.log";
        /// <summary>
        /// The limit is 1,048,576 bytes. The size is checked before each write, so a file can pass
        /// the limit by one message before it is rotated.
        /// </summary>
        private static int MaxTraceFileSize = 1024 * 1024;

        /// <summary>
        /// Log the msg in the log file.
        /// </summary>
        /// <param name="message">The message to be logged.</param>
        public static void LogMsg(String message)
        {
            WriteMsg(message);
        }
        
        /// <summary>
        /// Log the error message in the log file.
        /// </summary>
        /// <param name="message">Original message.</param>
        public static void LogErr(String message)
        {
            WriteMsg(BuildStackTrace(message));
        }
        
        /// <summary>
        /// Save the messag to the task log file.
        /// </summary>
        /// <param name="message">the message.</param>
        private static void WriteMsg(String message)
        {
            try
            {
                if (!Directory.Exists(Path.GetDirectoryName(strFileName)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(strFileName));
                }

                // Each line is local time in yyyy/MM/dd HH:mm:ss, then " - ", the message and a
                // newline, encoded as UTF-8 so it can be written in one call.
                Byte[] msgBuf = Encoding.UTF8.GetBytes(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " - " + message + Environment.NewLine);

                FileStream stream = new FileStream(strFileName, FileMode.Append, FileAccess.Write);

                // Append mode positions the stream at the end, so Length is the current file size;
                // the file must be closed before StartNewLogFile can rename it.
                if (stream.Length > MaxTraceFileSize)
                {
                    stream.Close();
                    stream.Dispose();

                    StartNewLogFile();

                    // Create truncates, so if the rename in StartNewLogFile failed, the existing
                    // log content is discarded here.
                    stream = new FileStream(strFileName, FileMode.Create, FileAccess.Write);
                }

                stream.Write(msgBuf, 0, msgBuf.Length);

                stream.Close();
            }
            catch (Exception)
            {
            }
        }
          
        /// <summary>
        /// Build the stack trace information and add the callStack and inner
        /// exception if exists.
        /// </summary>
        /// <param name="message">User-defined message.</param>
        /// <returns>The message followed by the current stack trace.</returns>
        private static String BuildStackTrace(String message)
        {
            // Passing true asks for file and line information, which appears when debug symbols
            // are available; the text begins with this method's own frame and then LogErr's.
            StackTrace stackTrace = new StackTrace(true);
            StringBuilder builder = new StringBuilder(message);
            builder.Append(System.Environment.NewLine);
            builder.Append("  StackTrace is: ");
            builder.Append(stackTrace.ToString());
            return builder.ToString();       
        }
        
         /// <summary>
        /// Get the newest file number of this file name.
        /// </summary>
        /// <returns>the newest file number.</returns>
        private static Int32 GetLogFileNumber()
        {
            Int32 fileNumber = 0;

            try
            {
                // If the file is not there, return 0
                if (File.Exists(strFileName))
                {
                    if (!Directory.Exists(Path.GetDirectoryName(strFileName)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(strFileName));
                    }

                    String directory = Path.GetDirectoryName(strFileName);
                    String baseName = Path.GetFileNameWithoutExtension(strFileName);
                    String extension = Path.GetExtension(strFileName);

                    // The wildcard also returns AclmLog.log itself and other names with that
                    // prefix; the regex below keeps only names of the form AclmLog_N.log.
                    String[] fileNames = Directory.GetFiles(directory, baseName + "*");

                    // The pattern is unanchored and matched against full paths. Because \d* can
                    // match nothing, such a name fails TryParse and is skipped. With AclmLog_1.log
                    // and AclmLog_3.log present, the result is 3.
                    Regex expression = new Regex(Regex.Escape(baseName) + @"_(\d*)" + Regex.Escape(extension), RegexOptions.Compiled | RegexOptions.IgnoreCase);

                    foreach (String name in fileNames)
                    {
                        // No need for the whole path only the filenames.
                        Match match = expression.Match(name);
                        Int32 tempNumber;

                        if (match != null && match.Groups.Count >= 1 && 
                            Int32.TryParse(match.Groups[1].Value, out tempNumber) && 
                            tempNumber >= fileNumber)
                        {
                            fileNumber = tempNumber;
                        }
                    }
                }
            }
                // Ignore any exceptions during the process and just return
                // what we have at this point in time.
            catch { }

            return fileNumber;
        }

        /// <summary>
        /// Start a new log file, put the log file in sequence.
        /// </summary>
        private static void StartNewLogFile()
        {
            try
            {
                // We need to make sure that either the file number we get back is less than 10 or
                // none of the old numbered file is greater than the acceptable amount.
                Int32 fileNumber = GetLogFileNumber();
                String directory = Path.GetDirectoryName(strFileName);
                String baseName = Path.GetFileNameWithoutExtension(strFileName);
                String extension = Path.GetExtension(strFileName);

                // Rename the old file from 0 - (n-1), only if the n'th log file exists
                if (fileNumber > 0)
                {
                    // At nine or more, the highest-numbered backup is deleted so that slot nine is
                    // free for the shift below.
                    if (fileNumber >= 9)
                    {
                        if (File.Exists(Path.Combine(directory, baseName + "_" + fileNumber + extension)))
                        {
                            File.Delete(Path.Combine(directory, baseName + "_" + fileNumber + extension));
                        }
                    }

                    // Descending order moves _8 to _9 before _7 moves to _8, so no rename targets
                    // a name that still exists. With the base, _1 and _2 present, _2 becomes _3,
                    // _1 becomes _2, and the base then becomes _1.
                    for (int i = 8; i > 0; i--)
                    {
                        String oldFile = Path.Combine(directory, baseName + "_" + i + extension);
                        if (File.Exists(oldFile))
                        {
                            File.Move(oldFile, Path.Combine(directory, baseName + "_" + (i + 1) + extension));
                        }
                    }
                }
                if (File.Exists(strFileName))
                {
                    // This runs even when no backups exist, so the first rotation simply renames
                    // the current log to AclmLog_1.log.
                    File.Move(strFileName, Path.Combine(directory, baseName + "_" + 1 + extension));
                }
            }
            catch { }
        }
    }
}
