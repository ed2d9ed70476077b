/*
 * Downloads a remote file to a local path and blocks until the transfer ends, and unpacks signed
 * zip archives with an external unzip.exe. Each synchronous DownloadFileFromServer variant
 * prepares the static downloader and calls DownloadFileFromServerAsync. That method checks the
 * URL's host and scheme and, for https, the server certificate through CheckCertificate, then
 * starts the transfer. The caller waits on the shared _downloadEvent, which is reset when a
 * download begins and set by the downloader's handlers or by an early failure branch; only then
 * does it read downloader.DownloadStatus. Because the downloader and the event are static, only
 * one download is tracked at a time.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using IXVEVO.SupportFramework.Common;
using IXVEVO.SupportFramework.Common.Security;
using System.Collections.Generic;
using Microsoft.Win32;
using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SupportFramework.ServiceManager.Utilities;

namespace VelriFen
{
    class WebUtil
    {

        /// <summary>
        /// Starts signaled. DownloadFileFromServerAsync resets it, and either one of its failure
        /// branches or the downloader's complete or error handler sets it again, which releases the
        /// WaitOne in the synchronous caller.
        /// </summary>
        private static ManualResetEvent _downloadEvent = new ManualResetEvent(true);

        /// <summary>
        /// Same path that UnzipFile builds for the unzip.exe it runs.
        /// </summary>
        internal static string UnZipFilePath
        {
            get
            {
                return SharedCommon.UpdaterPath + "unzip.exe";
            }
        }

        /// <summary>
        /// Shared by DownloadFileFromServerAsync and the synchronous wrappers. The wrappers have it
        /// in place before the async call, then dispose and null it after reading its status.
        /// </summary>
        internal static WebDownloader downloader;

        /// <summary>
        /// identify if the server file is .net localized language
        /// </summary>
        /// <param name="filename">along with CultureInfo.Name</param>
        /// <returns></returns>
        internal static bool ServerFileExists(string filename)
        {
            // The match is exact and case-sensitive, since List.Contains uses the string's default
            // equality: "de-DE" returns true, but "de-de" or a file name such as "de-DE.dll"
            // returns false.
            List<string> cultureList = new List<string>();
            cultureList.AddRange(new string[]{"ar-SA", "bg-BG", "cs-CZ", "da-DK"
                                , "de-DE", "et-EE", "es-ES", "en-US", "el-GR", "he-IL", "hr-HR"
                                , "hu-HU", "pt-BR", "pt-PT", "nl-NL", "fi-FI", "fr-FR", "it-IT"
                                , "ja-JP", "ko-KR", "lt-LT", "lv-LV", "nb-NO", "pl-PL", "ro-RO"
                                , "ru-RU", "sk-SK", "sl-SI", "sr-BA", "zh-CN", "zh-HK", "zh-TW"
                                , "sv-SE","th-TH","tr-TR","uk-UA"});
            return cultureList.Contains(filename);
        }

        /// <summary>
        /// download the file from server
        /// </summary>
        /// <param name="serverFile">file to be downloaded</param>
        /// <param name="destinationFilePath">absolute path of the file to be generated</param>
        /// <param name="isHPURL">valification of its URL</param>
        /// <returns></returns>
        internal static bool DownloadFileFromServer2(string serverFile, string destinationFilePath, bool isHPURL = true)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("Server file to be download: " + serverFile);
                DebugLog.LogDebugMessage("Destination file to be generate: " + destinationFilePath);
            }

            // Unlike DownloadFileFromServer, an existing downloader is reused together with any
            // properties already set on it; a new one is made only when none is left.
            if (downloader == null)
            {
                downloader = new WebDownloader(SharedCommon.ManulMode);
            }

            DownloadFileFromServerAsync(serverFile, destinationFilePath, isHPURL);
            if (SharedCommon.ManulMode)
            {
                // The result is taken from DownloadStatus whether the wait ends by signal or by
                // timeout. Manual mode waits at most 2 hours; otherwise 21,600,000 ms, which is 6
                // hours.
                _downloadEvent.WaitOne(7200000);//waitOne (milliseconds) at most 120 minutes
            }
            else
            {
                _downloadEvent.WaitOne(21600000);
            }

            // Only the Downloaded status counts as success. Any other status copies the
            // downloader's error code into the report, and the downloader is then disposed and
            // cleared so that the next call starts from a new instance.
            bool isSuccess = downloader.DownloadStatus == WebDownloader.DownloadStatusType.Downloaded;
            if (!isSuccess)
            {
                Report.DownloadErrorCodes = downloader.ErrorCode;
            }
            downloader.Dispose();
            downloader = null;
            return isSuccess;
        }

        internal static bool DownloadFileFromServer(string serverFile, string destinationFilePath, bool isHPURL = true)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("Server file to be download: " + serverFile);
                DebugLog.LogDebugMessage("Destination file to be generate: " + destinationFilePath);
            }

            // A new downloader replaces any existing one on every call.
            downloader = new WebDownloader(SharedCommon.ManulMode);

            DownloadFileFromServerAsync(serverFile, destinationFilePath, isHPURL);
            if (SharedCommon.ManulMode)
            {
                _downloadEvent.WaitOne(7200000);//waitOne (milliseconds) at most 120 minutes
            }
            else
            {
                _downloadEvent.WaitOne(21600000);
            }

            bool isSuccess = downloader.DownloadStatus == WebDownloader.DownloadStatusType.Downloaded;
            if (!isSuccess)
            {
                Report.DownloadErrorCodes = downloader.ErrorCode;
            }
            downloader.Dispose();
            downloader = null;
            return isSuccess;
        }

        internal static bool DownloadFileFromServer(bool ftpTrackingNeeded, string serverFile, string destinationFilePath)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("Server file to be download: " + serverFile);
                DebugLog.LogDebugMessage("Destination file to be generate: " + destinationFilePath);
            }

            downloader = new WebDownloader(SharedCommon.ManulMode);
            // Set before the async call so that the transfer it starts sees the flag. This
            // overload always passes isHPURL as true.
            downloader.FtpTrackingNeeded = ftpTrackingNeeded;

            DownloadFileFromServerAsync(serverFile, destinationFilePath, true);
            if (SharedCommon.ManulMode)
            {
                _downloadEvent.WaitOne(7200000);//waitOne (milliseconds) at most 120 minutes
            }
            else
            {
                // 259,200,000 ms is 72 hours, longer than the 6 hours used by the other overloads.
                _downloadEvent.WaitOne(259200000);//waitOne (milliseconds) at most 72 hours
            }


            bool isSuccess = downloader.DownloadStatus == WebDownloader.DownloadStatusType.Downloaded;
            if (!isSuccess)
            {
                Report.DownloadErrorCodes = downloader.ErrorCode;
            }
            downloader.Dispose();
            downloader = null;
            return isSuccess;
        }

        internal static void DownloadFileFromServerAsync(string serverFile, string destinationFilePath, bool isHPURL = true)
        {
            // An old file at the destination is removed first. If that delete throws, the error is
            // only logged and the download still goes ahead.
            if (File.Exists(destinationFilePath))
            {
                try
                {
                    File.Delete(destinationFilePath);
                }
                catch (Exception ex)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("DownloadFileFromServerAsync: " + "exception: " + ex.Message);
                    }
                }
            }

            downloader.RemoteFileUrl = serverFile;
            downloader.LocalfilePath = destinationFilePath;

            bool isNetWorkAvailable = SharedCommon.IsNetworkAvailable;
            // Reset before any check, so that each failure branch below, or a download handler, is
            // what signals the waiting caller.
            _downloadEvent.Reset();

            if (isNetWorkAvailable)
            {
                //Check remote file URL
                // A URL without a path has its host up to its end; a shorter one has none.
                string remoteUrl = downloader.RemoteFileUrl.ToLowerInvariant().PadRight(8);
                int hostEnd = remoteUrl.IndexOf("/", 8);
                string serverStr = remoteUrl.Substring(8, (hostEnd < 0 ? remoteUrl.Length : hostEnd) - 8);
                // With isHPURL true, the host must end in one of the two suffixes, including the
                // leading dot, so a bare "vendor.example" fails. A mismatch fails with NotHPURL
                // before any request is made.
                if (isHPURL && !(serverStr.EndsWith(".vendor.example") || serverStr.EndsWith(".vendorcorp.example")))
                {
                    downloader.DownloadStatus = WebDownloader.DownloadStatusType.Failed;
                    _downloadEvent.Set();
                    SharedCommon.ErrorCode = StatusCodeEnum.NotHPURL;
                    return;
                }
                // Only http and https transfers are started; any other scheme fails with
                // InvalidURL.
                if (downloader.RemoteFileUrl.ToLowerInvariant().StartsWith("http://") || downloader.RemoteFileUrl.ToLowerInvariant().StartsWith("https://"))
                {
                    // The certificate check runs only when isHPURL is true. CheckCertificate
                    // returns true for plain http, so an http URL proceeds once the host test
                    // passes.
                    if (!isHPURL || (isHPURL && CheckCertificate(downloader.RemoteFileUrl)))
                    {
                        // Both handlers only set the event, so success and failure both release
                        // the caller, which tells them apart by DownloadStatus.
                        downloader.OnDownloadComplete += downloader_OnDownloadComplete;
                        downloader.OnDownloadError += downloader_OnDownloadError;

                        downloader.DownloadFileAsync();
                    }
                    else
                    {

                        downloader.DownloadStatus = WebDownloader.DownloadStatusType.Failed;
                        _downloadEvent.Set();
                        SharedCommon.ErrorCode = StatusCodeEnum.SSLCertificateError;
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("WebUtil - A SSL certificate error happened when try to download file: " + serverFile);
                        }
                    }
                }
                else
                {
                    downloader.DownloadStatus = WebDownloader.DownloadStatusType.Failed;
                    _downloadEvent.Set();
                    SharedCommon.ErrorCode = StatusCodeEnum.InvalidURL;
                }
            }
            else
            {
                // Unlike the URL and certificate failures, this branch sets no
                // SharedCommon.ErrorCode; only the status is marked Failed.
                downloader.DownloadStatus = WebDownloader.DownloadStatusType.Failed;

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("WebUtil - Network is not available when try to download file: " + serverFile);
                }
                _downloadEvent.Set();
            }
        }

        static void downloader_OnDownloadError(object sender, EventArgs e)
        {
            _downloadEvent.Set();
        }

        static void downloader_OnDownloadComplete(object sender, EventArgs e)
        {
            _downloadEvent.Set();
        }


        /// <summary>
        /// unzip the file
        /// </summary>
        /// <param name="zipPath">the file to be unpacked</param>
        /// <param name="destinationPath">destination</param>
        /// <returns>valification of unpacking success or failure</returns>
        internal static bool UnzipFile(string zipPath, string destinationPath)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("UnzipFile: Entered for " + zipPath + " unzipping to " + destinationPath);
            }

            // A missing archive fails with FileNotExist before the try block, so the cleanup in
            // the finally block does not run for it.
            if (!File.Exists(zipPath))
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("UnzipFile: File " + zipPath + " not exist.");
                }
                SharedCommon.ErrorCode = StatusCodeEnum.FileNotExist;
                return false;
            }

            bool isUnzipSuccess = false;

            try
            {
                string unzipPath = SharedCommon.UpdaterPath + "unzip.exe";
                string parameter = "-qq \"" + zipPath + "\" -d \"" + destinationPath;
                // The closing quote is always added. A trailing backslash before it is doubled,
                // since a single one would be read as escaping the quote on the command line.
                parameter += destinationPath.EndsWith("\\") ? "\\\"" : "\"";
                // The archive must pass the signature check before unzip.exe is started. An
                // unsigned archive returns false with FileNotSigned, and the finally block still
                // deletes it.
                if (WinTrust.VerifyHPSignature(zipPath))
                {
                    // Only exit code 0 counts as success; any other code is logged and leaves
                    // isUnzipSuccess false.
                    int unzipExitCode = SharedCommon.RunProcess(unzipPath, true, parameter, 60000, true, false);

                    //Return whether unzip success or not by the exist code
                    isUnzipSuccess = (unzipExitCode == 0);
                    if (DebugLog.IsDebug && !isUnzipSuccess)
                    {
                        DebugLog.LogDebugMessage("Unzip error code: " + unzipExitCode);
                    }
                }
                else
                {
                    SharedCommon.ErrorCode = StatusCodeEnum.FileNotSigned;
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("File not signed: " + zipPath);
                    }

                    return false;
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("UnzipFile: exception: " + ex.Message);
                }
            }
            finally
            {
                // The archive is deleted whatever the outcome, including a signature failure or an
                // exception. A failed delete is only logged.
                if (File.Exists(zipPath))
                {
                    try
                    {
                        File.Delete(zipPath);
                    }
                    catch (Exception e)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("UnzipFile: fail to delete file: " + zipPath + "\n" + e.Message);
                        }
                    }
                }

                // Polls up to 10 times at 300 ms, about 3 seconds in all, for an unzip process
                // still running. If one remains after that, it is killed.
                int times = 10;
                //If unzip.exe is running, then wait unzip.exe's complete
                while (SharedCommon.isTaskRunning("unzip") && times > 0)
                {
                    System.Threading.Thread.Sleep(300);
                    times--;
                }
                //If the times are empty, the unzip.exe is timeout!
                if (times == 0 && SharedCommon.isTaskRunning("unzip"))
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("UnzipFile: kill unzip.exe");
                    }
                    SharedCommon.KillTask("unzip.exe", false);
                }
            }

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("UnzipFile: Exiting with isUnzipSuccess=" + isUnzipSuccess.ToString());
            }

            // An exception in the try block leaves isUnzipSuccess false and ends here with
            // ExtractFailuare. The FileNotSigned branch returned earlier and keeps its own code.
            if (!isUnzipSuccess)
            {
                SharedCommon.ErrorCode = StatusCodeEnum.ExtractFailuare;
            }

            return isUnzipSuccess;
        }


        /// <summary>
        /// Makes a HEAD request so the TLS handshake runs under ServerCertificateValidationScope
        /// without downloading the body. An HTTP error status means the certificate was accepted,
        /// so it returns true and the download reports it; any other exception returns false, so
        /// an unreachable host is reported as SSLCertificateError by the caller.
        /// </summary>
        internal static bool CheckCertificate(string remoteFileUrl)
        {
            // Any URL not starting with https, including http, counts as passing without a
            // request.
            if (remoteFileUrl.ToLowerInvariant().StartsWith("https"))
            {
                try
                {
                    HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(remoteFileUrl);
                    webRequest.Proxy = WebRequest.DefaultWebProxy;
                    webRequest.Method = "Head";
                    webRequest.Credentials = CredentialCache.DefaultCredentials;
                    webRequest.KeepAlive = false;
                    webRequest.Timeout = 60000;

                    using (new ServerCertificateValidationScope(webRequest))
                    {
                        using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
                        {
                            return true;
                        }
                    }
                }
                catch (WebException wex)
                {
                    // Only TrustFailure is logged here. Other WebException statuses reach the
                    // return without a log entry; of these, only ProtocolError yields true.
                    if (wex.Status == WebExceptionStatus.TrustFailure && DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("ssl certificate validation failed: " + wex.Message);
                    }
                    return wex.Status == WebExceptionStatus.ProtocolError;
                }
                catch (Exception ex)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage(ex.Message);
                    }
                    return false;
                }
            }
            else
            {
                return true;
            }
        }
    }
}
