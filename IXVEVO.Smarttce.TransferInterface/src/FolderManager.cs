/*
 * Lays out a working folder tree for file transfers: a base folder with uploaded, retry-later,
 * malformed, size-exceeded and logs subfolders, two append-only log files and a per-caller
 * temporary file, creating any that are missing. The uploaded and retry-later folders share one
 * size limit read from the CPS configuration. Before a file is copied into either of them, their
 * size managers delete the oldest files to make room. The copy methods place files in a folder,
 * adding a timestamp to the name on a clash, and report failure as false.
 */
using System;
using System.IO;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement;
using IXVEVO.Smarttce.TransferInterface.CpsConfig;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement.Interfaces;

namespace IXVEVO.Smarttce.TransferInterface
{
    public class FolderManager
    {
        private static readonly ILog LOG = Logging.GetLogger(typeof(FolderManager));

        public static readonly string FOLDER_UPLOADED = "uploaded";
        public static readonly string FOLDER_RETRY_LATER = "retry-later";
        public static readonly string FOLDER_SIZE_EXCEEDED = "size-exceeded";
        public static readonly string FOLDER_MALFORMED = "malformed";
        public static readonly string FOLDER_LOGS = "logs";
        public static readonly string LOG_UPLOADED = "uploaded_files.log";
        public static readonly string LOG_FAILED = "failed_files.log";

        /// <summary>
        /// Used when the CPS BacklogSize label is missing or not a valid integer.
        /// </summary>
        private const int DEFAULT_BACKLOG_SIZE = 500; // megabytes
        private const string INVOKER_APPLICATION_FOLDER_FORMAT = "{0}_{1}";
        /// <summary>
        /// Timestamp format for renamed files, precise to hundredths of a second.
        /// </summary>
        private const string DATE_FORMAT = "yyyy-MM-dd-HH-mm-ss-ff";

        private DirectoryInfo _baseFolder;
        private DirectoryInfo _uploadedFolder;
        private DirectoryInfo _retryLaterFolder;
        private DirectoryInfo _sizeExceededFolder;
        private DirectoryInfo _malformedFolder;
        private DirectoryInfo _logsFolder;
        private FileInfo _uploadedFilesLog;
        private FileInfo _failedFilesLog;

        private FileInfo _currentUploadsListFile;
        /// <summary>
        /// Holds a format until the constructor fills in the caller's type name. For example, a
        /// caller type "Uploader" gives "current_uploads_Uploader.tmp", so callers of different
        /// types get separate files.
        /// </summary>
        private String TMP_CURRENT_UPLOADS_FILE = "current_uploads_{0}.tmp";
        public FileInfo CurrentUploadsFile
        {
            get { return _currentUploadsListFile; }
        }

        private FolderSizeManager _backlogSizeManager;
        private FolderSizeManager _uploadedSizeManager;

        public enum LogType
        {
            UPLOADED,
            FAILED
        }

        public FolderManager(TransferInterfaceProperties properties, Type callerType)
        {
            // Must run before the current uploads file path is built from this name below.
            TMP_CURRENT_UPLOADS_FILE = string.Format(TMP_CURRENT_UPLOADS_FILE, callerType.Name);

            _baseFolder = new DirectoryInfo(properties.CloudClientBaseFolder);
            if (!_baseFolder.Exists)
            {
                // DirectoryInfo.Create also creates any missing parent folders of the base path.
                _baseFolder.Create();
            }

            // uploaded
            _uploadedFolder = new DirectoryInfo(Path.Combine(_baseFolder.FullName, FOLDER_UPLOADED));
            if (!_uploadedFolder.Exists)
            {
                _uploadedFolder.Create();
            }

            // retry-later
            _retryLaterFolder = new DirectoryInfo(Path.Combine(_baseFolder.FullName, FOLDER_RETRY_LATER));
            if (!_retryLaterFolder.Exists)
            {
                _retryLaterFolder.Create();
            }

            // logs
            _logsFolder = new DirectoryInfo(Path.Combine(_baseFolder.FullName, FOLDER_LOGS));
            if (!_logsFolder.Exists)
            {
                _logsFolder.Create();
            }

            // malformed
            _malformedFolder = new DirectoryInfo(Path.Combine(_baseFolder.FullName, FOLDER_MALFORMED));
            if (!_malformedFolder.Exists)
            {
                _malformedFolder.Create();
            }

            // size-exceeded
            _sizeExceededFolder = new DirectoryInfo(Path.Combine(_baseFolder.FullName, FOLDER_SIZE_EXCEEDED));
            if (!_sizeExceededFolder.Exists)
            {
                _sizeExceededFolder.Create();
            }

            // log files
            _uploadedFilesLog = new FileInfo(Path.Combine(_logsFolder.FullName, LOG_UPLOADED));
            if (!_uploadedFilesLog.Exists)
            {
                // Create returns an open stream; closing it at once releases the file so later
                // appends can open it.
                _uploadedFilesLog.Create().Close();
            }

            // failed files
            _failedFilesLog = new FileInfo(Path.Combine(_logsFolder.FullName, LOG_FAILED));
            if (!_failedFilesLog.Exists)
            {
                _failedFilesLog.Create().Close();
            }

            // current uploads file
            _currentUploadsListFile = new FileInfo(Path.Combine(_logsFolder.FullName, TMP_CURRENT_UPLOADS_FILE));
            if (!_currentUploadsListFile.Exists)
            {
                _currentUploadsListFile.Create().Close();
            }

            // The CPS constructor may download the configuration, and it throws when the download
            // fails and no cached file exists. In that case construction fails after the folders
            // and log files above are already created.
            CpsConfigFile cpsFile = new CpsConfigFile(properties);
            int? maxBacklogSizeMb = cpsFile.ReadIntProperty("BacklogSize");
            // For example, a BacklogSize of "200" gives a 200 MB limit, applied to each folder
            // separately.
            int size = maxBacklogSizeMb.HasValue ? (int)maxBacklogSizeMb : DEFAULT_BACKLOG_SIZE;

            // Each size manager shrinks its folder on construction, deleting the oldest files
            // first when the folder is already above the limit.
            _backlogSizeManager = new FolderSizeManager(_retryLaterFolder, size);
            _uploadedSizeManager = new FolderSizeManager(_uploadedFolder, size);
        }

        #region Coping methods

        /// <summary>
        /// Deletes the oldest files in uploaded until the new file fits, then copies or moves it.
        /// Those deletions remain even if the copy then fails. Any exception, such as a missing
        /// source file, yields false.
        /// </summary>
        public bool CopyToUploaded(string filePath, bool moveInstead = false)
        {
            FileInfo fileToCopy = new FileInfo(filePath);
            try
            {
                _uploadedSizeManager.MakeRoomFor(fileToCopy);
                return CopyFile(_uploadedFolder, fileToCopy, moveInstead);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool CopyToRetryLater(string filePath, bool moveInstead = false)
        {
            FileInfo fileToCopy = new FileInfo(filePath);

            try
            {
                _backlogSizeManager.MakeRoomFor(fileToCopy);
                return CopyFile(_retryLaterFolder, fileToCopy, moveInstead);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The malformed and size-exceeded folders have no size limit, so nothing is deleted before
        /// placing a file there.
        /// </summary>
        public bool CopyToMalformed(string filePath, bool moveInstead = false)
        {
            try
            {
                return CopyFile(_malformedFolder, new FileInfo(filePath), moveInstead);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool CopyToSizeExceeded(string filePath, bool moveInstead = false)
        {
            try
            {
                return CopyFile(_sizeExceededFolder, new FileInfo(filePath), moveInstead);
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        #region Logs

        /// <summary>
        /// Appends the message as one line to the chosen log, opening and closing the file on each
        /// call. Errors opening the log are not caught and reach the caller.
        /// </summary>
        public void WriteToLog(LogType log, string message)
        {
            StreamWriter writer = null;
            switch (log)
            {
                case LogType.UPLOADED:
                    writer = _uploadedFilesLog.AppendText();
                    break;
                case LogType.FAILED:
                    writer = _failedFilesLog.AppendText();
                    break;
                default:
                    return;
            }

            writer.WriteLine(message);
            writer.Close();
        }

        #endregion

        #region Internal methods

        private bool ExistsInFolder(DirectoryInfo folder, FileInfo file)
        {
            string candidatePath = Path.Combine(folder.FullName, file.Name);
            return File.Exists(candidatePath);
        }

        /// <summary>
        /// Checks for a name clash once. If the timestamped name also exists, CopyTo or MoveTo
        /// throws and false is returned, because neither overwrites. For example, an existing
        /// "report.xml" makes the target "report_" plus the timestamp plus ".xml".
        /// </summary>
        private bool CopyFile(DirectoryInfo targetFolder, FileInfo sourceFile, bool moveInstead)
        {
            string filename = sourceFile.Name;
            if (ExistsInFolder(targetFolder, sourceFile))
            {
                filename = FixConflictingFileName(filename);
            }

            string targetPath = Path.Combine(targetFolder.FullName, filename);
            try
            {
                if (moveInstead)
                {
                    // Moving removes the source file, while copying leaves it in place.
                    sourceFile.MoveTo(targetPath);
                }
                else
                {
                    sourceFile.CopyTo(targetPath);
                }
                
                return true;
            }
            catch (Exception)
            {
                // Copy not needed, it could be exist already or any other reason      
                return false;
            }
        }

        private string FixConflictingFileName(string fileBaseName)
        {
            // Uses UTC time, giving names of the pattern "name_yyyy-MM-dd-HH-mm-ss-ff.ext". A name
            // without an extension gets only the timestamp suffix.
            string timestampSuffix = string.Format("_{0}{1}", DateTime.UtcNow.ToString(DATE_FORMAT), Path.GetExtension(fileBaseName));
            return Path.GetFileNameWithoutExtension(fileBaseName) + timestampSuffix;
        }

        #endregion

        public string[] BacklogFiles
        {
            get
            {
                // Returns full paths of files directly in retry-later, excluding subfolders, in no
                // guaranteed order.
                return Directory.GetFiles(_retryLaterFolder.FullName);
            }
        }
    }
}
