/*
 * Downloads one remote file to a local path in the background, first through a BITS job and, if
 * the job cannot be created, started or resumed, or later reaches its error state, through a
 * WebClient. DownloadFileAsync resets the result fields and starts a background thread that
 * creates or reattaches the BITS job (or falls back), starts a 500 ms timer and then raises the
 * start event. The timer polls the BITS job state, or for the WebClient path re-raises the
 * progress the WebClient handlers recorded and watches network availability. Both paths end in
 * RaiseCompletionEvent, which stops the timer, records the elapsed time, deletes the local file on
 * cancel or failure and raises one of the cancel, complete or error events. Events fire on the
 * worker, timer or WebClient threads, not on the caller's thread.
 */
using System;
using System.IO;
using System.Net;
using System.Timers;
using SolutionsFrameworkService.HPDIA.Bits;
using System.ComponentModel;
using IXVEVO.SupportFramework.Common.Utilities;
namespace VelriFen
{
    /// <summary>
    /// Keeps the job, WebClient, timer and result fields of one download per instance, and each
    /// start overwrites them.
    /// </summary>
    public class WebDownloader : IDisposable
    {
        #region Declarations
        /// <summary>
        /// Carries a DownloadProgress with the bytes received so far and a whole percentage.
        /// </summary>
        public delegate void WebDownloadEventHandler(object sender, DownloadProgress e);
        /// <summary>
        /// Every completion-type event in this class is raised with null EventArgs, so handlers
        /// must read the result from the sender's fields.
        /// </summary>
        public delegate void CompletedEventHandler(object sender, EventArgs e);
        /// <summary>
        /// The final value decides the branch in RaiseCompletionEvent: Cancelled and Downloaded
        /// have their own events, and any other value is turned into Failed before the error event.
        /// </summary>
        public enum DownloadStatusType
        {
            Initializing = 0,
            Downloading = 1,
            Cancelled = 2,
            Failed = 3,
            FileNotFound = 4,
            Downloaded = 5,
            AlreadyDownloaded = 6,
        }

        /// <summary>
        /// When FTP tracking is on, "&amp;jobId=..." is appended to this string as it stands, so
        /// the URL is expected to carry a query string already.
        /// </summary>
        public string RemoteFileUrl;
        /// <summary>
        /// Its directory is created if missing, and the file is deleted when a download is
        /// cancelled or fails.
        /// </summary>
        public string LocalfilePath;
        public string ErrorText = string.Empty;
        /// <summary>
        /// Reset to 0 at each start and fixed by the first known total size; SetDownloadProgress
        /// divides by it to get the percentage.
        /// </summary>
        public ulong DownloadSize;
        /// <summary>
        /// Holds the same first known size but is not reset at start; isValidLocalFile compares the
        /// file length against it, and sends a HEAD request when it is 0.
        /// </summary>
        public ulong DownloadSizeAdvisory;
        public ulong BytesTransferred;
        /// <summary>
        /// Whole seconds from DownloadStart to the completion call, set in RaiseCompletionEvent.
        /// </summary>
        public ulong DownloadTime;
        public DateTime DownloadStart;
        /// <summary>
        /// Read from the BITS job when it finishes, and used only in debug log lines.
        /// </summary>
        public uint BITSErrorCount;
        /// <summary>
        /// Any BITS setup or job failure sets this to 1, and nothing here sets it back to 0, so
        /// later starts on the same instance use the WebClient. It also picks the timer's branch.
        /// </summary>
        public Int16 TransferType; // 0=bits, 1=webclient
        /// <summary>
        /// Holds a BG_JOB_PRIORITY value as Int16; it is cast back to the enum before SetPriority.
        /// </summary>
        public Int16 BITSPriority;
        /// <summary>
        /// Passed to the BITS job only when greater than 0.
        /// </summary>
        public uint RetryDelay; // seconds
        public uint NoProgressTimeout; // seconds
        /// <summary>
        /// When true, download URLs carry a jobId, and completion sends a tracking HEAD request
        /// with the result code.
        /// </summary>
        private bool _ftpTrackingNeeded = false;
        /// <summary>
        /// The BITS job id as a string, or a new random Guid on the WebClient path; it is sent as
        /// jobId in tracking URLs.
        /// </summary>
        private string _downloadGUID = string.Empty;
        /// <summary>
        /// A non-empty value makes the starter reattach to that job through GetJob instead of
        /// creating one. RaiseCompletionEvent clears it.
        /// </summary>
        internal Guid DownloadJobId = Guid.Empty;
        public DownloadStatusType DownloadStatus = DownloadStatusType.Initializing;
        /// <summary>
        /// "0" means success, "-2" cancelled, "-3" BITS reported transferred but completion failed
        /// and the file was not valid, and "-10" a WebClient start failure. Other values are an
        /// HTTP status number, a BITS HRESULT in decimal, or the status enum name when starting the
        /// WebClient throws a WebException.
        /// </summary>
        public string ErrorCode;

        /// <summary>
        /// The download event handler
        /// </summary>
        public event WebDownloadEventHandler OnDownloadProgress;
        /// <summary>
        /// Raised on the worker thread after the timer and the transfer have been started.
        /// </summary>
        public event CompletedEventHandler OnDownloadStart;
        /// <summary>
        /// Raised when the total size first becomes known in SetDownloadProgress, or when
        /// isValidLocalFile confirms a file length.
        /// </summary>
        public event CompletedEventHandler OnDownloadSizeRetrieved;
        public event CompletedEventHandler OnDownloadCancel;
        public event CompletedEventHandler OnDownloadError;
        public event CompletedEventHandler OnDownloadComplete;

        private WebClient webclient = null;
        /// <summary>
        /// Static, so every instance shares it. DownloadUsingWebClient sets it to null, so the next
        /// start by any instance creates a new manager.
        /// </summary>
        private static IBackgroundCopyManager bcm = null;
        private IBackgroundCopyJob downloadJob = null;
        /// <summary>
        /// Ticks every 500 ms. CancelDownload shortens the interval to 5 ms so the cancelled state
        /// is seen almost at once.
        /// </summary>
        private Timer jobTimer = null;
        /// <summary>
        /// Serializes SendFTPTracking, which can be reached from the timer, the WebClient
        /// completion and the worker thread.
        /// </summary>
        private object locker = new object();
        /// <summary>
        /// Cast to ulong, -1 becomes 18446744073709551615 (ulong.MaxValue). BITS reports that value
        /// for an unknown total, and WebClient's -1 TotalBytesToReceive casts to the same value.
        /// </summary>
        private int BG_SIZE_UNKNOWN = -1;


        /// <summary>
        /// Passed to CommonUtils.YieldedDelay in every wait loop; when that call returns false, the
        /// loop stops early.
        /// </summary>
        public CommonUtils.IsYieldCancelled AbortAction = null;

        /// <summary>
        /// Counts GetState exceptions across all ticks of the instance. Once it passes 300, which
        /// is about 150 s at 500 ms per tick, the job is treated as errored.
        /// </summary>
        private int ErrorCount = 0;

        #endregion Declarations

        #region Constructor
        /// <summary>
        /// foreground gives FOREGROUND priority, a 10 s retry delay and a 600 s no-progress
        /// timeout. Otherwise the job gets HIGH priority, 120 s and 259000 s (about 72 hours).
        /// TransferType stays at its default 0, so BITS is tried first.
        /// </summary>
        public WebDownloader( bool foreground)
        {
            if (foreground)
            {
                BITSPriority = (Int16)(BG_JOB_PRIORITY.BG_JOB_PRIORITY_FOREGROUND);
                RetryDelay = 10;
                NoProgressTimeout = 600; // 10 minute
            }
            else
            {
                BITSPriority = (Int16)(BG_JOB_PRIORITY.BG_JOB_PRIORITY_HIGH);
                RetryDelay = 120;
                NoProgressTimeout = 259000;
            }
        }
        #endregion Constructor

        #region Properties
        /// <summary>
        /// Write-only; the flag is read by the URL building and by RaiseCompletionEvent.
        /// </summary>
        public bool FtpTrackingNeeded { set { _ftpTrackingNeeded = value; } }
        #endregion Properties

        #region WebClient Event Handlers
       
        /// <summary>
        /// WebClient completion handler. On success the status becomes Downloaded only if the file
        /// length checks out; otherwise it stays Downloading, and RaiseCompletionEvent turns it
        /// into Failed while ErrorCode still reads "0". On error it keeps the HTTP status number
        /// when there is a response.
        /// </summary>
        private void OnFileDownloadComplete(object sender, AsyncCompletedEventArgs e)
        {

            if (e.Error == null)
            {
                if (isValidLocalFile()) DownloadStatus = DownloadStatusType.Downloaded;
                ErrorCode = "0";
            }
            else
            {
                HttpWebResponse response = (e.Error as WebException).Response as HttpWebResponse;
                if (response != null)
                    ErrorCode = ((int)response.StatusCode).ToString();
                
                // A WebClient cancel arrives with both Error and Cancelled set, so the check sits
                // inside the error branch and overrides any HTTP code with "-2".
                if (e.Cancelled)
                {
                    DownloadStatus = DownloadStatusType.Cancelled;
                    ErrorCode = "-2";
                }
                ErrorText = "OnFileDownloadComplete: " + e.Error.Message;
            }

            RaiseCompletionEvent();
        }

        /// <summary>
        /// Ends a download on either path. It clears the job fields and stops the timer so polling
        /// ends, computes DownloadTime, then branches on DownloadStatus to delete the file and
        /// raise the matching event.
        /// </summary>
        private void RaiseCompletionEvent()
        {
            // Success code "0" is reported as "200"; any other code, for example "404" or "-2", is
            // sent as it is.
            if (_ftpTrackingNeeded)
            {
                SendFTPTracking(ErrorCode != "0" ? ErrorCode : "200");
            }

            //clean up job
            try
            {
                // Clearing the id makes the next DownloadFileAsync create a new BITS job instead
                // of reattaching to this one.
                downloadJob = null;
                DownloadJobId = Guid.Empty;
                if (jobTimer != null)
                {
                    jobTimer.Stop();
                    jobTimer.Dispose();
                }
                jobTimer = null;
            }
            catch { }

            // For example, a start at 10:00:00 and completion at 10:02:05.7 give 125.7 seconds,
            // stored as 125.
            DownloadTime = (ulong)(DateTime.Now - DownloadStart).TotalSeconds;
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Total time taken for " + RemoteFileUrl + " is: " + DownloadTime.ToString());
            switch (DownloadStatus)
            {
                case DownloadStatusType.Cancelled:
                    // GetFileInfo first waits up to about 30 s for the file to be writable, so a
                    // handle still held by the transfer does not block the delete.
                    AttemptToDeleteFile(GetFileInfo());
                    if (OnDownloadCancel != null)
                        OnDownloadCancel(this, null);
                    break;
                case DownloadStatusType.Downloaded:
                    if (OnDownloadComplete != null)
                        OnDownloadComplete(this, null);
                    break;
                default:
                    AttemptToDeleteFile(GetFileInfo());
                    DownloadStatus = DownloadStatusType.Failed;
                    if (OnDownloadError != null)
                        OnDownloadError(this, null);
                    break;
            }

        }
        /// <summary>
        /// Only records size and bytes (updateProgress is false) while still Downloading; the timer
        /// raises OnDownloadProgress from these values on its next tick.
        /// </summary>
        private void OnFileDownloadProgressChanged(object sender ,DownloadProgressChangedEventArgs e)
        {            
            if (DownloadStatus == DownloadStatusType.Downloading)
            {
                try
                {
                    SetDownloadProgress((ulong)e.TotalBytesToReceive, (ulong)e.BytesReceived,false);
                }
                catch { }
            }
        }

        /// <summary>
        /// A size of 0 is ignored entirely. The first non-zero size other than the unknown marker
        /// fixes DownloadSize and raises the size event once per start. The progress event needs
        /// updateProgress and at least one byte. Example: 13107200 of 52428800 bytes gives
        /// 13107200*100/52428800 = 25.
        /// </summary>
        private void SetDownloadProgress(ulong size, ulong transferred, bool updateProgress)
        {
            try
            {
                if (size > 0)
                {
                    if (DownloadSize == 0 && size != (ulong)BG_SIZE_UNKNOWN)
                    {
                        DownloadSize = size;
                        DownloadSizeAdvisory = size;

                        if (OnDownloadSizeRetrieved != null)
                            OnDownloadSizeRetrieved(this, null);
                    }

                    BytesTransferred = transferred;            

                    if (updateProgress)
                    {
                        if (transferred > 0)
                        {
                            // If no total was ever known, DownloadSize is 0 and the division
                            // throws; the catch below only logs it, so no progress event is
                            // raised.
                            int percentCompleted = (int)(BytesTransferred * 100 / DownloadSize);

                            if (OnDownloadProgress != null) OnDownloadProgress(this, new DownloadProgress(BytesTransferred, percentCompleted));
                        }
                    }

            }        
        }
            catch(Exception ex)
        {
            if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetDownloadProgress(size=" + size.ToString() + ", trans=" + transferred.ToString() + ", updateProgress=" + updateProgress.ToString() + "): " + ex.Message + ex.StackTrace);
            }
        }

   
        #endregion WebClient Event Handlers

        #region Public Interface
        /// <summary>
        /// Sets Cancelled first so the progress paths stop reporting. For BITS, completion then
        /// comes from the timer's CANCELLED branch, or at once if Cancel throws. For WebClient it
        /// comes from OnFileDownloadComplete.
        /// </summary>
        public void CancelDownload()
        {
            DownloadStatus = DownloadStatusType.Cancelled;

            //If downloading through BITS, cancel it
            if (downloadJob != null)
            {
                try
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Canceling BITS job");
                    downloadJob.Cancel();
                }
                catch (Exception ex)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Exception canceling BITS job: " + ex.Message);
                    RaiseCompletionEvent();
                }
            }

            //if downlading through webclient,cancel it
            if (webclient != null)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Canceling webclient job");
                ErrorCode = "-2";
                webclient.CancelAsync();
            }

            if (jobTimer != null) jobTimer.Interval = 5;
        }

        /// <summary>
        /// Returns at once; the transfer is set up on a background thread, and the result arrives
        /// only through the events and fields.
        /// </summary>
        public void DownloadFileAsync()
        {
            ErrorText = string.Empty;
            DownloadStatus = DownloadStatusType.Initializing;
            InitializeAndStartDownloadAsync();
        }

        #endregion Public Interface

        #region Private Methods
        /// <summary>
        /// The shared manager is created once; if that fails, TransferType is forced to 1. The
        /// thread is a background thread, so it does not keep the process alive.
        /// </summary>
        private void InitializeAndStartDownloadAsync()
        {
            try
            {
                if (bcm == null) bcm = new BackgroundCopyManager();
            }
            catch (Exception ex)
            {
                bcm = null;                
                TransferType = 1;
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("BackgroundCopyManager instantiation exception: " + ex.Message);
            }
            System.Threading.Thread t = new System.Threading.Thread(new System.Threading.ThreadStart(DownloadFileStarterThread));
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Runs on the background thread. It resets the code, status and size, then tries to get a
        /// running BITS job; every failure along the way switches TransferType to 1 so the
        /// WebClient path below takes over.
        /// </summary>
        private void DownloadFileStarterThread()
        {
            ErrorCode = "0";
            DownloadStatus = DownloadStatusType.Downloading;
            DownloadSize = 0;

            if (TransferType == 0)
            {
                if (DownloadJobId == Guid.Empty)
                {
                    DownloadStart = DateTime.Now;

                    try
                    {
                        // "Application Update" is the display name of the BITS job. If CreateJob
                        // throws, downloadJob stays null and the check below falls back.
                        bcm.CreateJob("Application Update", BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD, out DownloadJobId, out downloadJob);
                    }
                    catch (Exception ex)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("BackgroundCopyManager CreateJob exception: " + ex.Message);
                    }

                    if (downloadJob == null) TransferType = 1;
                    else
                    {
                        try
                        {
                            string directory = Path.GetDirectoryName(LocalfilePath);
                            if (!Directory.Exists(directory))
                                Directory.CreateDirectory(directory);


                            _downloadGUID = DownloadJobId.ToString();
                            // The BITS job id doubles as the tracking id, so the same jobId
                            // appears in the download URL and the later status request.
                            string url = _ftpTrackingNeeded ? RemoteFileUrl + "&jobId=" + _downloadGUID : RemoteFileUrl;
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("BITS Download URL = " + url);
                            downloadJob.AddFile(url, LocalfilePath);
                        }
                        catch (Exception ex)
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("BackgroundCopyManager AddFile exception: " + ex.Message);
                            downloadJob = null;
                            TransferType = 1;
                        }
                    }
                }
                else
                {
                    try
                    {
                        // Reattaches to the job named by DownloadJobId, for example one left
                        // running by an earlier instance.
                        bcm.GetJob(ref DownloadJobId, out downloadJob);
                    }
                    catch (Exception ex)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("BackgroundCopyManager GetJob exception: " + ex.Message);
                        TransferType = 1;
                    }
                }

                // The settings are applied to both new and reattached jobs. Resume is needed
                // because BITS does not transfer a job until it is resumed.
                if (downloadJob != null)
                {
                    try
                    {
                        BG_JOB_PRIORITY prio = (BG_JOB_PRIORITY)BITSPriority;
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Using BG_JOB_PRIORITY = " + prio.ToString());
                        downloadJob.SetPriority(prio);
                        if (RetryDelay > 0)
                            downloadJob.SetMinimumRetryDelay(RetryDelay);
                        if (NoProgressTimeout > 0)
                            downloadJob.SetNoProgressTimeout(NoProgressTimeout);
                        downloadJob.Resume();
                    }
                    catch (Exception ex)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Exception resuming download job: " + ex.Message);
                        TransferType = 1;
                    }
                }
            }

            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("TransferType = " + TransferType.ToString());
            // Created for both transfer types; only its Elapsed handler tells them apart by
            // TransferType.
            jobTimer = new System.Timers.Timer(500);
            jobTimer.Elapsed += new System.Timers.ElapsedEventHandler(jobTimer_Elapsed);
            jobTimer.Start();

            // After the timer exists, so that a WebClient that fails to start stops it.
            if (TransferType == 1)
                DownloadUsingWebClient();

            // Raised last, after the timer and the transfer have been started.
            if (OnDownloadStart != null)
                OnDownloadStart(this, null);
        }
        /// <summary>
        /// Clears all BITS state, including the shared manager, and uses a fresh random Guid as the
        /// tracking id. Start failures set Failed and complete at once: a WebException stores the
        /// status name, and any other exception stores "-10".
        /// </summary>
        private void DownloadUsingWebClient()
        {
            try
            {
                downloadJob = null;
                DownloadJobId = Guid.Empty;
                bcm = null;
                _downloadGUID = Guid.NewGuid().ToString();
                string url = _ftpTrackingNeeded ? RemoteFileUrl + "&jobId=" + _downloadGUID : RemoteFileUrl;
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Webclient Download URL = " + url);
                // A malformed URL makes the Uri constructor throw, which reaches the general catch
                // and gives "-10".
                Uri address = new Uri(url);

                // CreateDirectory does nothing when the directory already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(LocalfilePath));
                webclient = new WebClient();
                webclient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(OnFileDownloadProgressChanged);
                webclient.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(OnFileDownloadComplete);

                webclient.DownloadFileAsync(address, LocalfilePath);
            }
            catch (WebException wx)
            {
                HttpWebResponse response = ((WebException)wx).Response as HttpWebResponse;
                ErrorCode = response.StatusCode.ToString();

                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception initiating download: " + wx.Message);
                DownloadStatus = DownloadStatusType.Failed;
                RaiseCompletionEvent();
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception when using WebClient: " + ex.Message);
                DownloadStatus = DownloadStatusType.Failed;
                ErrorCode = "-10";
                RaiseCompletionEvent();

            }
        }

        /// <summary>
        /// Timer tick. On the BITS path it reads the job state, acts on finished and error states
        /// and reports progress while transferring. On the WebClient path it re-raises the recorded
        /// progress and fails the download if the network is lost.
        /// </summary>
        private void jobTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (TransferType == 0)
                {
                    // The QUEUED default means a failed GetState, while the error count is still
                    // 300 or fewer, only logs and waits for the next tick.
                    BG_JOB_STATE downloadState = BG_JOB_STATE.BG_JOB_STATE_QUEUED;

                   _BG_JOB_PROGRESS downloadProgress = new _BG_JOB_PROGRESS();


                    try
                    {
                        downloadJob.GetState(out downloadState);
                    }
                    catch (Exception ex)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Exception in OnTimerCheck for GetState: " + ex.Message + ex.StackTrace);

                        ErrorCount++;
                        if (ErrorCount > 300)
                        {
                            downloadState = BG_JOB_STATE.BG_JOB_STATE_ERROR;
                        }
                    }

                    // Any state not listed here does nothing this tick.
                    switch (downloadState)
                    {
                        case BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED:
                            try
                            {
                                downloadJob.GetProgress(out downloadProgress);
                                // Passing BytesTotal as the transferred amount reports 100%.
                                // Complete then makes BITS place the finished file at
                                // LocalfilePath.
                                SetDownloadProgress(downloadProgress.BytesTotal, downloadProgress.BytesTotal, true);
                                  downloadJob.Complete();
                                  DownloadStatus = DownloadStatusType.Downloaded;
                            }
                            catch (Exception ex)
                            {
                                DownloadStatus = DownloadStatusType.Failed;
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("Exception completing download job: " + ex.Message);
                                // The file may already be in place even though Complete threw, so
                                // its length decides between Downloaded and "-3".
                                if (isValidLocalFile())
                                    DownloadStatus = DownloadStatusType.Downloaded;
                                else
                                    ErrorCode = "-3";
                            }
                            break;
                        case BG_JOB_STATE.BG_JOB_STATE_ERROR:
                            // Reads the HRESULT before the status becomes Failed, because
                            // GetErrorCode skips jobs already marked Failed.
                            GetErrorCode();
                            try
                            {
                                downloadJob.Cancel();
                            }
                            catch { }
                            DownloadStatus = DownloadStatusType.Failed;
                            break;
                        case BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING:
                            if (DownloadStatus == DownloadStatusType.Downloading)
                            {
                                downloadJob.GetProgress(out downloadProgress);
                                SetDownloadProgress(downloadProgress.BytesTotal, downloadProgress.BytesTransferred, true);
                            }
                            break;
                        case BG_JOB_STATE.BG_JOB_STATE_CANCELLED:
                            ErrorCode = "-2";
                            DownloadStatus = DownloadStatusType.Cancelled;
                            break;
                        case BG_JOB_STATE.BG_JOB_STATE_QUEUED:
                            if (DebugLog.IsDebug)
                              DebugLog.LogDebugMessage("downloadState=" + downloadState.ToString() + "; BITSErrorCount=" + BITSErrorCount.ToString());
                            break;
                        case BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED:
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("downloadState=" + downloadState.ToString());
                            break;
                    }
                    // A BITS error does not complete the download; the WebClient retries it.
                    // TransferType 1 moves later ticks to the WebClient branch.
                    if (downloadState == BG_JOB_STATE.BG_JOB_STATE_ERROR)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("BITS download job cancelled due to  job Error; BITSErrorCount=" + BITSErrorCount.ToString());
                        DownloadUsingWebClient();
                        TransferType = 1;
                    }
                    else if (downloadState == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED || downloadState == BG_JOB_STATE.BG_JOB_STATE_ERROR || downloadState == BG_JOB_STATE.BG_JOB_STATE_CANCELLED || downloadState == BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED)
                    {
                        if (downloadJob != null)
                        {
                            downloadJob.GetErrorCount(out BITSErrorCount);
                        }
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("download job finished, downloadState=" + downloadState.ToString() + "; BITSErrorCount=" + BITSErrorCount.ToString());
                        RaiseCompletionEvent();                       
                    }
                }
                else
                {
                    //Report progress if some progress received.
                    if (DownloadSize > 0 && BytesTransferred > 0)
                    {
                        // updateProgress is true here, so this is where WebClient downloads raise
                        // OnDownloadProgress, once per tick.
                        SetDownloadProgress(DownloadSize, BytesTransferred, true);
                    }

                    //if the network becomes unavailable, mark the job as failed.
                    if(!SharedCommon.IsNetworkAvailable)
                    {
                        // Failed is set before completing so the error branch runs, and the
                        // WebClient is disposed afterwards.
                        DownloadStatus = DownloadStatusType.Failed;
                        RaiseCompletionEvent();
                        if (webclient != null) webclient.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception in a tick is stored in ErrorText and logged; the timer keeps
                // running and tries again on the next tick.
                ErrorText = "Exception in OnTimerCheck: " + ex.Message;
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage(ErrorText);
            }
        }

        /// <summary>
        /// Stores the BITS job's HRESULT as signed decimal, so failure codes, whose top bit is set,
        /// appear as negative numbers. Nothing is read when the status is already Failed, so an
        /// earlier code is kept.
        /// </summary>
        private void GetErrorCode()
        {
            if (DownloadStatus != DownloadStatusType.Failed)
            {
                try
                {
                    IBackgroundCopyError err;
                    downloadJob.GetError(out err);
                    BG_ERROR_CONTEXT context;
                    int hresult;
                    err.GetError(out context, out hresult);
                    ErrorCode = hresult.ToString();
                }
                catch { }
            }
        }

        /// <summary>
        /// Waits until the file can be opened for append, up to 300 tries 100 ms apart (about 30 s)
        /// or until the abort check stops it. It then builds the FileInfo, retrying up to 301
        /// times, and returns null only if every attempt throws.
        /// </summary>
        private FileInfo GetFileInfo()
        {
            int retryCount = 0;
            while (!isFileWriteable(LocalfilePath))
            {
                if (!CommonUtils.YieldedDelay(100, AbortAction))
                    break;

                retryCount++;
                if (retryCount > 300) break;
            }
            retryCount = 0;
            FileInfo downloadedFile = null;
            do
            {
                try
                {
                    downloadedFile = new FileInfo(LocalfilePath);
                    break;
                }
                catch 
                {
                } 
                
                if (!CommonUtils.YieldedDelay(100,AbortAction)) 
                    break;
                retryCount++;
            } while (retryCount <= 300);

            return downloadedFile;
        }

        /// <summary>
        /// Opening for append and closing at once tests for a free handle. It creates an empty file
        /// if none exists, and any exception, such as a locked file or a missing directory, gives
        /// false.
        /// </summary>
        private bool isFileWriteable(string filePath)
        {
            try
            {
                new StreamWriter(filePath, true).Close();
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The file must exist. An unknown expected size (0 from both the advisory and the HEAD
        /// request) accepts it as it is. Otherwise the length must match exactly: an advisory of
        /// 1048576 with a file of 1048000 fails, and the file is deleted.
        /// </summary>
        private bool isValidLocalFile()
        {
            bool validLocalFile = false;
            if (File.Exists(LocalfilePath))
            {
                FileInfo downloadedFile = null;
                ulong fileSize = DownloadSizeAdvisory;
                if (fileSize == 0)
                    fileSize = GetFileSizeFromServer(RemoteFileUrl);

                if (fileSize == 0)
                {
                    validLocalFile = true;
                }
                else
                {
                    try
                    {
                        downloadedFile = GetFileInfo();
                        if (fileSize == (ulong)downloadedFile.Length)
                        {
                            // A matching length confirms the size, so DownloadSize is set and the
                            // size event fires here even if SetDownloadProgress never ran.
                            DownloadSize = fileSize;
                            if (OnDownloadSizeRetrieved != null)
                                OnDownloadSizeRetrieved(this, null);
                            validLocalFile = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("isValidFile exception getting local file size: " + ex.Message);
                    }
                }
                if (!validLocalFile)
                {
                    if (downloadedFile != null) AttemptToDeleteFile(downloadedFile);
                }
            }

            return validLocalFile;
        }

        /// <summary>
        /// Clears attributes first so a read-only flag does not block Delete. It then waits until
        /// the path is gone, retrying up to 30 times 100 ms apart (about 3 s), and the abort check
        /// can end either wait.
        /// </summary>
        private void AttemptToDeleteFile(FileInfo fileInfoObj)
        {
            #region Delete Object
            int retryCount = 0;
            do
            {
                try
                {
                    fileInfoObj.Attributes = FileAttributes.Normal;
                    fileInfoObj.Delete();

                    while (File.Exists(LocalfilePath))
                    {
                        if (!CommonUtils.YieldedDelay(100,AbortAction))
                            break;
                    }
                    break;
                }
                catch 
                {
                }
                if (!CommonUtils.YieldedDelay(100,AbortAction))
                    break;
                retryCount++;
            } while (retryCount < 30);
            #endregion
        }

        /// <summary>
        /// Sends a HEAD request with the default proxy and credentials. It returns 0 when offline,
        /// when the request fails or when the server sends no usable length.
        /// </summary>
        private ulong GetFileSizeFromServer(string RemoteFileUrl)
        {
            ulong fileSize = 0;

            if (CommonUtils.IsInternetConnected())
            {
                try
                {
                    HttpWebRequest resourceRequest = (HttpWebRequest)HttpWebRequest.Create(RemoteFileUrl);
                    resourceRequest.Proxy = WebRequest.DefaultWebProxy;
                    resourceRequest.Method = "HEAD";
                    resourceRequest.Credentials = CredentialCache.DefaultCredentials;

                    HttpWebResponse resourceResponse = (HttpWebResponse)resourceRequest.GetResponse();
                    // -1 when the server sends no length: the size stays unknown (0).
                    if (resourceResponse.ContentLength > 0) fileSize = (ulong)resourceResponse.ContentLength;
                    resourceResponse.Close();
                }
                catch { }
            }
            return fileSize;
        }

        /// <summary>
        /// Sends a HEAD request whose query carries the tracking id and the result code; the
        /// response body is ignored, and WebExceptions are only logged. The lock keeps two
        /// completion paths from sending at the same time.
        /// </summary>
        private void SendFTPTracking(string errorCode)
        {
            
            lock (locker)
            {                
                try
                {
                    // Send ftp tracking string for FTP tracking
                    string url = RemoteFileUrl + "&jobId=" + _downloadGUID + "&status=" + errorCode;

                    HttpWebRequest resourceRequest = (HttpWebRequest)HttpWebRequest.Create(url);
                    resourceRequest.Proxy = WebRequest.DefaultWebProxy;
                    resourceRequest.Method = "HEAD";
                    resourceRequest.Credentials = CredentialCache.DefaultCredentials;

                    if(DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("SendFTPTracking = " + url);

                    HttpWebResponse resourceResponse = (HttpWebResponse)resourceRequest.GetResponse();
                    resourceResponse.Close();
                }
                catch (WebException wex)
                {                    
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("SendFTPTracking Exception = " + wex.Message);
                }
            }
        }
        #endregion Private Methods

        #region IDisposable Members

        /// <summary>
        /// Cleanup is done by the virtual overload, and the finalizer call is suppressed.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Cancels any BITS job and cancels and disposes the WebClient, marking ErrorCode "-2". It
        /// then disposes the timer so polling stops, and clears every event so no handler runs
        /// after disposal.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            //BITS Job
            if (downloadJob != null)
            {
                try
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Canceling BITS job in Dispose function");
                    
                    downloadJob.Cancel();
                    downloadJob = null;
                }
                catch { }
            }

            // Webclient Job
            if (webclient != null)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Canceling webclient job in Dispose function");
                ErrorCode = "-2";
                webclient.CancelAsync();
                webclient.Dispose();
                webclient = null;
            }

            if (jobTimer != null)
            {
                jobTimer.Dispose();
                jobTimer = null;
            }
            if (webclient != null)
            {
                webclient.Dispose();
                webclient = null;
            }

            OnDownloadProgress = null;
            OnDownloadStart = null;
            OnDownloadSizeRetrieved = null;
            OnDownloadCancel = null;
            OnDownloadError = null;
            OnDownloadComplete = null;
        }
        #endregion IDisposable Members

        #region DownloadProgress Class
        /// <summary>
        /// Event data for OnDownloadProgress: bytes received so far and the whole percentage
        /// computed in SetDownloadProgress.
        /// </summary>
        public class DownloadProgress : EventArgs
        {
            public ulong BytesReceived;
            public int ProgressPercentage;
            public DownloadProgress(ulong received, int percentage)
            {
                BytesReceived = received;
                ProgressPercentage = percentage;
            }
        }
        #endregion DownloadProgress Class

    }
}
