/*
 * Appends log text to one file, opening an append-mode writer on each call and closing it before
 * returning, so no handle stays open between writes. Every method reports failure by returning
 * false or an empty string rather than throwing.
 */
using System;
using System.Text;
using System.IO;

namespace IXVEVO.Smarttce.TransferInterface.DependencyManagement.Impl
{
    /// <summary>
    /// Stub de Logging.
    /// </summary>
    internal class LoggingEngine
    {
        #region Attributes
        private StringBuilder _newStrings = new StringBuilder();
        private string _fileName;
        /// <summary>
        /// Set only while a write call runs; it is closed and reset to null before that call
        /// returns.
        /// </summary>
        private StreamWriter logFile;

        #endregion

        public LoggingEngine(string fileName)
        {
            _fileName = fileName;
            // The result of Initialize is ignored, so a directory that could not be created shows
            // up later as false from the write methods.
            Initialize();
        }

        #region Properties

        public string LogFileName
        {
            get { return _fileName; }
        }

        #endregion

        /// <summary>
        /// Initialize the log file.
        /// </summary>
        /// <returns>True if the operation is registered succesfully.</returns>
        public bool Initialize()
        {
            try
            {
                // Crea el directorio si no existe
                FileInfo finf = new FileInfo(_fileName);
                string dir = finf.DirectoryName;
                // Any exception here, including a null directory name for a root path, makes
                // Initialize return false.
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
            }
            catch
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Writes the message and a newline with no timestamp. A null message still opens and
        /// closes the file, creating it if missing, and returns true.
        /// </summary>
        public bool WriteLineNoTime(string msg)
        {
            if (logFile == null)
            {
                try
                {
                    // Append mode creates the file if it does not exist and otherwise adds to its
                    // end.
                    logFile = new StreamWriter(_fileName, true);
                }
                catch
                {
                    return false;
                }
            }

            try
            {
                if (msg != null)
                    logFile.WriteLine(msg);
                // Closing and nulling after every write flushes the text immediately, and the next
                // call reopens the file.
                logFile.Close();
                logFile = null;
            }
            catch
            {
                return false;
            }

            return true;
        }

        public bool WriteLine(string msg)
        {
            // Prefixes the local time as month/day/year and 24-hour time, for example "[MM/dd/yyyy
            // HH:mm:ss] - text". A null message becomes an empty text after the dash.
            msg = string.Format("[{0}] - {1}", DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"), msg);
            if (logFile == null)
            {
                try
                {
                    logFile = new StreamWriter(_fileName, true);
                }
                catch
                {
                    return false;
                }
            }

            try
            {
                if (msg != null)
                    logFile.WriteLine(msg);
                logFile.Close();
                logFile = null;
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Like WriteLineNoTime but adds no newline, so consecutive calls run together on one line.
        /// </summary>
        public bool Write(string msg)
        {
            if (logFile == null)
            {
                try
                {
                    logFile = new StreamWriter(_fileName, true);
                }
                catch
                {
                    return false;
                }
            }

            try
            {
                if (msg != null)
                    logFile.Write(msg);
                logFile.Close();
                logFile = null;
            }
            catch
            {
                return false;
            }

            return true;
        }

        public string GetContent()
        {
            // Returns the empty string both for a missing file and for one that cannot be read.
            if (!File.Exists(_fileName)) { return string.Empty; }
            try { return File.ReadAllText(_fileName); }
            catch { return string.Empty; }
        }
    }
}
