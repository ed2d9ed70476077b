/*
 * Defines the upload workflow shared by every storage back end. A subclass supplies the transport
 * through InternalUploadFile, plus the listing, delete and rename operations. This class chooses
 * remote names, handles retries and files each source file afterwards through FolderManager.
 * UploadFile is the core path: it sanitizes the name, renames on a clash, tries up to a given
 * number of times, then copies or moves the file to the uploaded folder or queues it for retry,
 * and logs the outcome. UploadMultipleFiles and FlushFailedFiles run that path over a list or over
 * the backlog. A text file of container|name entries, guarded by a mutex, records uploads in
 * progress so that DoCleanup can remove leftovers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement.Interfaces;
using IXVEVO.Smarttce.TransferInterface.Utils;

namespace IXVEVO.Smarttce.TransferInterface
{
    public abstract class StorageClient : IDisposable
    {
        private static readonly ILog LOG = DependencyManagement.Logging.GetLogger(typeof(StorageClient));

        /// <summary>
        /// 512 MiB, the default returned by MaxSize; subclasses may override it.
        /// </summary>
        protected const int MAX_SIZE = 512 * 1024 * 1024;
        protected const string ONGOING_FOLDER = "ongoing";

        /// <summary>
        /// A composite format applied to a DateTime through string.Format. It yields year down to
        /// milliseconds, separated by dashes.
        /// </summary>
        protected const string DATE_FORMAT_STRING = "{0:yyyy-MM-dd-HH-mm-ss-fff}";

        protected FolderManager _folderManager;

        /// <summary>
        /// Each line is "container|remoteName". AddToCurrentUploads and RemoveFromCurrentUploads
        /// maintain the file, and DoCleanup consumes it.
        /// </summary>
        protected FileInfo _currentUploadsListFile;
        /// <summary>
        /// An unnamed mutex created per instance. It serializes the read-then-write of the list
        /// file among threads that use this client.
        /// </summary>
        protected Mutex _currentUploadsFileLock;

        #region Abstract methods

        public abstract List<string> ListContainers();

        public abstract List<string> ListFiles(string container);

        public abstract bool DeleteFile(string container, string fileName, bool wasOngoing = false);

        public abstract bool RenameFile(string sourcePath, string destPath);

        public abstract bool FileExists(string container, string fileName);

        protected abstract bool InternalUploadFile(string container, string destinationFileName, FileInfo fileToUpload);

        public abstract bool HasConnectivity();

        #endregion

        #region Virtual imp

        public virtual int MaxSize
        {
            get
            {
                return MAX_SIZE;
            }
        }

        #endregion

        public FolderManager FolderManager
        {
            get
            {
                return _folderManager;
            }
        }

        protected StorageClient(TransferInterfaceProperties properties)
        {
            // C# runs this before a subclass constructor body, so _currentUploadsListFile is
            // already set when a subclass calls DoCleanup.
            this._folderManager = new FolderManager(properties, this.GetType());
            this._currentUploadsListFile = _folderManager.CurrentUploadsFile;
            this._currentUploadsFileLock = new Mutex();
        }

        #region Public methods

        /// <summary>
        /// Uploads a file to the container specified
        /// </summary>
        /// <param name="container"></param>
        /// <param name="fileToUpload"></param>
        /// <param name="tries"></param>
        /// <param name="moveInsteadOfCopying"></param>
        /// <returns></returns>
        public bool UploadFile(string container, FileInfo fileToUpload, int tries = 5, bool moveInsteadOfCopying = false)
        {
            // Reduces the local name to ASCII letters, digits, dots and underscores before the
            // existence check.
            string remoteFileName = GetSafeUri(Path.GetFileName(fileToUpload.FullName));

            LOG.DebugFormat("Entering upload file. [{0}] -> [{1}]", remoteFileName, container);

            // On a name clash the remote name gets a UTC timestamp. The extension comes from the
            // local file, not from the sanitized name: "report.csv" becomes "report_", then the
            // yyyy-MM-dd-HH-mm-ss-fff time, then ".csv".
            if (FileExists(container, remoteFileName))
            {
                remoteFileName = Path.GetFileNameWithoutExtension(remoteFileName) + "_" + string.Format(DATE_FORMAT_STRING, DateTime.UtcNow) + fileToUpload.Extension;
                LOG.DebugFormat("Renaming file to {0}", remoteFileName);
            }

            bool success = false;
            // With tries at 5 there are at most five attempts. A value of 0 or less skips the
            // loop, so success stays false and the file goes to the retry-later folder without
            // being tried.
            while (!success && tries > 0)
            {
                LOG.DebugFormat("Starting upload...  ({0} tries remaining)", tries);
                success = InternalUploadFile(container, remoteFileName, fileToUpload);
                tries--;
            }

            if (success)
            {
                LOG.Debug(string.Format("Copying file [{0}] to uploaded files folder", fileToUpload.FullName));
                _folderManager.CopyToUploaded(fileToUpload.FullName, moveInsteadOfCopying);
                LOG.Debug(string.Format("Success! File [{0}] copied to uploaded files folder", fileToUpload.FullName));
            }
            else
            {
                AddToRetryLaterFolder(fileToUpload.FullName);
            }

            // Both outcomes are logged with the UTC time and the local full path.
            FolderManager.LogType logType = success ? FolderManager.LogType.UPLOADED : FolderManager.LogType.FAILED;
            _folderManager.WriteToLog(logType, string.Format("[{0:yyyy-MM-dd H:mm:ss} UTC] {1}", DateTime.UtcNow, fileToUpload.FullName));

            return success;
        }

        /// <summary>
        /// Uploads a list of files to the target container
        /// </summary>
        /// <param name="container"></param>
        /// <param name="listToUpload"></param>
        /// <param name="tries"></param>
        /// <param name="moveInsteadOfCopying"></param>
        /// <returns></returns>
        public bool UploadMultipleFiles(string container, List<string> listToUpload, int tries = 5, bool moveInsteadOfCopying = false)
        {
            // Used only in the error message below.
            ConnectionType connectionType = ConnectionBuilder.GetConnectionType(this);
            List<string> targetContainers = ListContainers();

            // A missing container fails the whole batch before any file is touched, and nothing is
            // queued for retry.
            if (!targetContainers.Contains(container))
            {
                LOG.ErrorFormat("Container [{0}] doesn't exist on [{1}]", container, connectionType.ToString());
                return false;
            }

            bool sendFailed = false;
            foreach (string filePath in listToUpload)
            {
                // Invalid or vanished paths are skipped. They do not count as failures and are not
                // queued.
                if (IsInvalidFile(filePath))
                {
                    continue;
                }
                // After the first failure no further uploads are attempted. Every remaining valid
                // file is copied straight to the retry-later folder, without the backlog check in
                // AddToRetryLaterFolder.
                if (sendFailed)
                {
                    LOG.WarnFormat("Collecting file [{0}] to resend later", filePath);
                    FolderManager.CopyToRetryLater(filePath, false);
                }
                else
                {
                    LOG.Info("Attempting to send [" + filePath + "]");
                    if (SendFile(filePath, container, tries, moveInsteadOfCopying))
                    {
                        LOG.Info("[" + filePath + "] successfully sent.");
                        continue;
                    }
                    
                    sendFailed = true;
                    LOG.Error("FAILED sending [" + filePath + "]");

                    // UploadFile has already queued the file for a later retry; the path resolved
                    // in IsInvalidFile above, so SendFile cannot fail before reaching it.
                    LOG.WarnFormat("Collected file [{0}] to resend later", filePath);
                    LOG.WarnFormat("WARNING: All remaining files will be handled for later retransmission");
                }
            }
            // Returns true for an empty list, or for a list in which every file was either sent or
            // skipped.
            return !sendFailed;
        }

        private bool SendFile(string fileName, string targetContainer, int tries, bool moveInsteadOfCopying)
        {
            try
            {
                // A relative path resolves against the process's current directory.
                fileName = Path.GetFullPath(fileName); // can throw exception
            }
            catch (Exception ex)
            {
                LOG.Error("Exception when resolving remote file name for [" + fileName + "]", ex);
                return false;
            }
            return UploadFile(targetContainer, new FileInfo(fileName), tries, moveInsteadOfCopying);
        }

        private bool IsInvalidFile(string filePath)
        {
            // Normalize the path to be OS filesystem friendly
            try
            {
                filePath = Path.GetFullPath(filePath);
            }
            catch (Exception)
            {
                LOG.WarnFormat("File name is invalid: [{0}]", filePath);
                return true;
            }

            // The file might have been moved somewhere else or deleted.
            if (!File.Exists(filePath))
            {
                LOG.WarnFormat("File [{0}] doesn't exist", filePath);
                return true;
            }

            return false;
        }

        /// <summary>
        /// This method handles the clean up of artifacts that may have been left behind, for example,
        /// an upload is interrupted. The artifacts have been recorded in a text file as they occur.
        /// </summary>
        protected void DoCleanup()
        {
            // ReadAllLines takes a snapshot, so RemoveFromCurrentUploads can rewrite the file
            // while this loop runs.
            List<string> cleanupFiles = File.ReadAllLines(_currentUploadsListFile.FullName).ToList();

            foreach (string filePath in cleanupFiles)
            {
                // splits[0] is the container and splits[1] is the remote name. A line without '|'
                // makes splits[1] throw IndexOutOfRangeException, which propagates out of
                // DoCleanup.
                string[] splits = filePath.Split('|');
                DeleteFile(splits[0], splits[1], true);
                // The entry is removed whatever DeleteFile returns, so a delete that fails is not
                // tried again on the next start.
                RemoveFromCurrentUploads(splits[0], splits[1]);
            }
        }

        /// <summary>
        /// Copies the specified file into one of the backlog folders
        /// </summary>
        /// <param name="filePath"></param>
        public void AddToRetryLaterFolder(string filePath)
        {
            // A file that already lies in the retry-later folder, as in a failed flush, stays as
            // it is.
            if (!FolderManager.BacklogFiles.Contains(new FileInfo(filePath).FullName))
            {
                FolderManager.CopyToRetryLater(filePath, false);
            }
        }

        /// <summary>
        /// Uploads all files in the backlog folder to the target container
        /// </summary>
        /// <param name="container"></param>
        public bool FlushFailedFiles(string container)
        {
            string[] backlogFiles = FolderManager.BacklogFiles;

            foreach (var file in backlogFiles)
            {
                // Each file gets one try and is moved on success, so a sent file leaves the
                // backlog. The loop stops at the first failure, and later backlog files wait for
                // the next flush.
                if (!this.UploadFile(container, new FileInfo(file), 1, true))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Copies each valid file of the list into the backlog folder.
        /// </summary>
        /// <param name="fileList"></param>
        public void MoveMultipleFilesToBacklog(List<string> fileList)
        {
            foreach (string file in fileList)
            {
                if (IsInvalidFile(file))
                {
                    continue;
                }
                AddToRetryLaterFolder(file);
            }
        }

        #endregion

        /// <summary>
        /// Example trace for "Café menu (1).txt": FormD splits é into e plus a combining accent,
        /// which is dropped as a nonspacing mark. The space becomes "_". The regex then removes the
        /// parentheses, giving "Cafe_menu_1.txt".
        /// </summary>
        protected string GetSafeUri(string text)
        {
            string normalizedString = text.Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < normalizedString.Length; i++)
            {
                Char c = normalizedString[i];
                var cat = CharUnicodeInfo.GetUnicodeCategory(c);
                if (cat == UnicodeCategory.SpaceSeparator)
                {
                    sb.Append("_");
                }
                else if (cat != UnicodeCategory.NonSpacingMark)
                {
                    sb.Append(c);
                }
            }

            string strPattern = @"[^a-zA-Z0-9\._]";
            string str = sb.ToString().Normalize(NormalizationForm.FormC);

            // Letters outside ASCII that do not decompose, such as ß, are removed too. A name made
            // only of such characters becomes empty.
            return Regex.Replace(str, strPattern, "");
        }

        protected HttpWebResponse GetResponseFromRequest(HttpWebRequest request)
        {
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                // The WebException is kept as the inner exception, but callers catch a plain
                // Exception, not a WebException.
                throw new Exception(string.Format("Error while executing a request. Server returned '{0}' with message: {1}", ex.Status.ToString(), ex.Response), ex);
            }
        }

        protected string ReadContentFromResponse(HttpWebResponse response)
        {
            // A null stream gives "" and still closes the response.
            if (response.GetResponseStream() == null)
            {
                response.Close();
                return "";
            }
            StreamReader sr = new StreamReader(response.GetResponseStream());
            string retVal = sr.ReadToEnd();
            // Closing the response also releases its stream and its connection.
            response.Close();

            return retVal;
        }

        protected void AddToCurrentUploads(string container, string remoteFileName)
        {
            // This is the same format that DoCleanup splits on '|'.
            string fileEntry = container + "|" + remoteFileName;
            try
            {
                _currentUploadsFileLock.WaitOne();

                using (StreamReader sr = _currentUploadsListFile.OpenText())
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        // An exact-match duplicate is not added twice. The early return still
                        // passes through finally, so the mutex is released.
                        if (line == fileEntry)
                        {
                            return;
                        }
                    }
                }
        
                using (StreamWriter sw = new StreamWriter(_currentUploadsListFile.FullName, true))
                {
                    sw.WriteLine(fileEntry);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, never thrown to the caller.
                LOG.WarnFormat("Couldn't add {0} to the current uploads file:\n{1}", fileEntry, ex.ToString());
            }
            finally
            {
                _currentUploadsFileLock.ReleaseMutex();
            }
        }

        protected void RemoveFromCurrentUploads(string container, string remoteFileName)
        {
            string fileEntry = container + "|" + remoteFileName;
            try
            {
                _currentUploadsFileLock.WaitOne();

                List<string> currentUploads = new List<string>();

                using (StreamReader sr = new StreamReader(_currentUploadsListFile.FullName))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        // Every line equal to the entry is dropped, duplicates included; the other
                        // lines keep their order.
                        if (line != fileEntry)
                        {
                            currentUploads.Add(line);
                        }
                    }
                }

                // Opening without append truncates the file, so it is rewritten from the kept
                // lines only.
                using (StreamWriter sw = new StreamWriter(_currentUploadsListFile.FullName))
                {
                    foreach (var upload in currentUploads)
                    {
                        sw.WriteLine(upload);
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.WarnFormat("Couldn't remove {0} from the current uploads file:\n{1}", fileEntry, ex.ToString());
            }
            finally
            {
                _currentUploadsFileLock.ReleaseMutex();
            }
        }
        #region IDisposable impl

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Because the field is nulled here, AddToCurrentUploads and RemoveFromCurrentUploads
            // must not be called after Dispose.
            _currentUploadsFileLock.Close();
            _currentUploadsFileLock = null;
        }
        #endregion
    }
}
