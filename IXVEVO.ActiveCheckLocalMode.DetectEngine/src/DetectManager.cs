/*
 * Runs one detection job at a time and reports it through progress and completion events;
 * DetectManager takes a lock and then runs DetectThread on the calling thread. DetectThread merges
 * the exclusion files, parses the master configuration, and runs HPAsset inventories and then
 * HPDObject for each cycle, reporting progress around each cycle. Files a run would overwrite are
 * first copied to the temp folder. After a cancellation the copies are put back, and in every case
 * they are deleted at the end. Cancellation comes from a registry value; once seen, it stops the
 * helper processes and stays set for that instance.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Security.Principal;

using IXVEVO.ActiveCheckLocalMode.Ccl;
using IXVEVO.ActiveCheckLocalMode.ServiceFacade;
using IXVEVO.ActiveCheckLocalMode.SharedObjects;


namespace IXVEVO.ActiveCheckLocalMode.DetectEngine
{
    public class DetectManager:IDetect
    {
        public event EventHandler<ACLMProgressChangedEventArgs> DetectProgressChanged;
        public event EventHandler<ACLMCompletedEventArgs> DetectCompleted;
        /// <summary>
        /// Handlers run on the thread that called Detect, because the detection work is not moved
        /// to another thread.
        /// </summary>
        internal void OnDetectCompleted(ACLMCompletedEventArgs eventArgs)
        {
            if (DetectCompleted != null)
            {
                this.DetectCompleted(this, eventArgs);
            }
        }
        internal void OnDetectProgressChanged(ACLMProgressChangedEventArgs eventArgs)
        {
            if (DetectProgressChanged != null)
            {
                this.DetectProgressChanged(this, eventArgs);
            }
        }
        /// <summary>
        /// Blocks until the job is finished. When the lock is already held, only an error is
        /// logged, and neither DetectCompleted nor any progress event is raised.
        /// </summary>
        public void Detect()
        {
            bool locked = false;
            try
            {
                locked = SemHelper.Lock(ACLMConstants.ACLMRunningSemFileConstant);
                if (locked)
                {
                    // A new instance per call, so the backup lists and the cached cancel flag
                    // start empty for each job.
                    DetectThread detectThread = new DetectThread(this);
                    detectThread.ThreadProc();
                }
                else
                {
                    LogHelper.LogErr("[   Aborted] as one IXVEVO Active Check Local Mode job already running.");
                }
            }
            finally
            {
                // Only the caller that got the lock releases it, so a rejected second caller
                // leaves the running job's lock in place.
                if (locked)
                {
                    SemHelper.UnLock(ACLMConstants.ACLMRunningSemFileConstant);
                }
            }
        }
    }
    internal class DetectThread
    {
        /// <summary>
        /// Resolved against the ACLM home folder when Detect parses it.
        /// </summary>
        private string masterConfig = "Master.config";
        private bool _cancelled = false;
        private DetectManager detectManager;
        
        // backup file special path
        private static readonly string DetectBackupFilePath = Path.GetTempPath();
        /// <summary>
        /// Result paths already handled in this run; only the first sight of a path leads to a
        /// backup and delete.
        /// </summary>
        private List<string> HPDObjResultFileBackupList = new List<string>();
        /// <summary>
        /// Keys are original paths and values their temp copies; RestoreDetectionFiles copies
        /// values over keys, and DeleteTempDetectionFiles removes the values.
        /// </summary>
        private Dictionary<string, string> RestoreFileList = new Dictionary<string, string>();
        /// <summary>
        /// Reads the registry only until cancellation is found; after that the cached true is
        /// returned. The match is case-insensitive, so "True" also counts. On the first true read
        /// it kills the hpasset and hpdobject processes. The loops in Detect read it several times
        /// per cycle, so a request is noticed between HPAsset runs.
        /// </summary>
        internal bool Cancelled
        {
            get
            {
                bool result = _cancelled;
                lock (this)
                {
                    if (!_cancelled)
                    {
                        result = string.Compare("true", RegistryHelper.ReadReg(@"MellaDor\CPSS8\ActiveCheck", "Cancel"), true) == 0;
                        _cancelled = result;
                        if (result)
                        {
                            ProcessHelper.FindAndKillProcess("hpasset");
                            ProcessHelper.FindAndKillProcess("hpdobject");
                        }
                    }
                }
                return result;
            }
        }
        internal DetectThread(DetectManager dm)
        {
            if (dm == null)
            {
                throw new ArgumentNullException(nameof(dm));
            }
            detectManager = dm;
        }
        /// <summary>
        /// If cancellation is already set, nothing is detected or backed up, but completion is
        /// still reported with the cancelled flag set.
        /// </summary>
        internal void ThreadProc()
        {
            Exception exception = null;
            if (!Cancelled)
            {
                Detect(ref exception);
            }
            ReportCompleted(ref exception);
        }
        /// <summary>
        /// Failures are stored in error instead of thrown, so they reach subscribers through the
        /// completion event.
        /// </summary>
        private void Detect(ref Exception error)
        {
            try
            {
                // Runs first, so ExclusionData.xml is backed up before any cycle and is among the
                // files restored on cancellation.
                MergeExclusionList();
                ActiveCheckDetection masterConfiguration = ActiveCheckParser.ParseMasterConfiguration(PathHelper.Combine(ACLMConstants.ACLMHomeConstant, masterConfig));
                int completedCycles = 0;
                ReportProgressChanged("[10] - [Collecting standard inventory] - Start detecting...", 0);
                HPAsset.HPAssetInit();
                // The ProductLine inventory cycle is kept only when AnalysisStep is 5, 10, 15 or
                // 20. Any other value, including an empty one, drops it before the loop, so it
                // also drops out of the progress count.
                string step = RegistryHelper.ReadReg(@"HKEY_LOCAL_MACHINE\SOFTWARE\MellaDor\HPActiveSupport\HPSF\Progress\AnalysisStep");
                if (!(step == "5" || step == "10" || step == "15" || step == "20"))
                {
                    ActiveCheckCycle cycle = masterConfiguration.ActiveCheckCycleCollection.Find(o => o.Name == "Collecting standard inventory - ProductLine");
                    masterConfiguration.ActiveCheckCycleCollection.Remove(cycle);
                }
                for (int i = 0; i < masterConfiguration.ActiveCheckCycleCollection.Count && !Cancelled; i++)
                {
                    ActiveCheckCycle cycle = masterConfiguration.ActiveCheckCycleCollection[i];
                    LogHelper.LogMsg(string.Format("[ Watching] Detect - ActiveCheckCycle Name: {0}.", cycle.Name));
                    // Integer division: with 3 cycles the start reports are 0, 33 and 66, and the
                    // end reports 33, 66 and 100. With no cycles the loop body never runs, so
                    // nothing divides by zero.
                    int progressPercentage = completedCycles * 100 / masterConfiguration.ActiveCheckCycleCollection.Count;
                    ReportProgressChanged(GetHPSAScriptPhase(cycle.Name) + string.Format("Start Detecting - activeCheckCycle name: {0}.", cycle.Name), progressPercentage);
                    for (int j = 0; j < cycle.HPAssetRunCollection.Count && !Cancelled; j++)
                    {
                        HPAssetRun hpAssetRun = cycle.HPAssetRunCollection[j];
                        string hpassetInputIniFullPath=string.Empty;
                        string hpassetResultFullPath=string.Empty;
                        // Passive and Inventory runs build paths the same way. Any other type
                        // leaves the input path empty, so that run is skipped below. A missing
                        // result file is passed on as an empty string.
                        if (hpAssetRun.Type == HPAssetRunTypes.Passive)
                        {
                            hpassetInputIniFullPath = PathHelper.Combine( hpAssetRun.InputINIFile);
                            if (!string.IsNullOrEmpty(hpAssetRun.ResultFile))
                            {
                                hpassetResultFullPath = PathHelper.Combine(hpAssetRun.ResultFile);
                            }
                        }
                        else if (hpAssetRun.Type == HPAssetRunTypes.Inventory) 
                        {
                            hpassetInputIniFullPath = PathHelper.Combine(hpAssetRun.InputINIFile);
                            if (!string.IsNullOrEmpty(hpAssetRun.ResultFile))
                            {
                                hpassetResultFullPath = PathHelper.Combine(hpAssetRun.ResultFile);
                            }
                        }
                        if (!string.IsNullOrEmpty(hpassetInputIniFullPath))
                        {
                            LogHelper.LogMsg(string.Format("[ Watching]\t\t Run HPAsset with  /silent /newcycle:\"{0}\", /xmloutlite:\"{1}\".", hpassetInputIniFullPath, hpassetResultFullPath));
                            HPAsset.HPAssetInventory(hpassetInputIniFullPath, hpassetResultFullPath);
                        }
                    }
                    if (!Cancelled)
                    {
                        if (cycle.HPDObjectRun != null)
                        {
                            // Polls once a second until HasMultiHPAssetRunning returns false.
                            // Cancelled is not checked while waiting, and there is no time limit.
                            while (ProcessHelper.HasMultiHPAssetRunning())
                            {
                                Thread.Sleep(1000);
                            }
                            //check when other hpasset progress is completely stopped
                            string xmlIn = PathHelper.Combine(cycle.HPDObjectRun.InputIssueListFile);
                            string xmlOut = PathHelper.Combine(cycle.HPDObjectRun.ResultIssueResultFile);
                            // Before this run's first write to a result file, the existing file is
                            // saved aside and deleted. HPDObject therefore starts from an empty
                            // file even with /append, while later cycles of the run append to it.
                            BackupResultIssueResultFile(cycle.HPDObjectRun.ResultIssueResultFile);
                            LogHelper.LogMsg(string.Format("[ Watching]\t\t Run HPDobject with  /xmlin:\"{0}\" /xmlout:\"{1}\" {2}",
                                xmlIn, xmlOut, cycle.HPDObjectRun.Append ? "/append" : ""));
                            HPDObject.HPDObjectRun(xmlIn, xmlOut, cycle.HPDObjectRun.Append);
                        }
                    }
                    // Counted even when cancellation stopped the cycle part way, but then no end
                    // report is sent.
                    completedCycles++; //Done for one Cycle
                    if (!Cancelled)
                    {
                        progressPercentage = completedCycles * 100 / masterConfiguration.ActiveCheckCycleCollection.Count;
                        ReportProgressChanged(GetHPSAScriptPhase(cycle.Name) + string.Format("End Detecting - activeCheckCycle name: {0}.", cycle.Name), progressPercentage);
                    }
                }
                // Once cancellation is seen, backed up files are copied back over their
                // originals, so a cancelled run leaves the earlier results in place. This holds
                // whether a cycle or the loop's own check saw it first.
                if (Cancelled)
                {
                    RestoreDetectionFiles();
                }
                // Sent after a normal or cancelled run, but not after an exception, which jumps to
                // the catch.
                MetricsHelper.SendMetricsRequest();
                LogHelper.LogMsg(string.Format("[Completed] Detect with masterConfig = {0}.", masterConfig));
            }
            catch (Exception e)
            {
                LogHelper.LogMsg(string.Format("[    Fatal] Detect - failed to run detect. Reason is {0}, stack trace is {1}", e.Message, e.StackTrace));
                error = e;
            }
            finally
            {
                // Runs on success, cancellation or failure.
                HPAsset.HPAssetRelease();
                // Backup copies are removed only after any restore has already used them.
                DeleteTempDetectionFiles();
            }
        }

        /// <summary>
        /// Reaching 100 percent raises a second event carrying the end-of-process message at the
        /// same percentage. Detect only does this in the final cycle's end report when the run was
        /// not cancelled.
        /// </summary>
        private void ReportProgressChanged(string details, int progressPercentage)
        {
            ACLMProgressChangedEventArgs progressChanged = new ACLMProgressChangedEventArgs(details, progressPercentage, null);
            detectManager.OnDetectProgressChanged(progressChanged);
            if (progressPercentage >= 100)
            {
                details = "[20] - [End of the process] - All steps completed";
                ACLMProgressChangedEventArgs e = new ACLMProgressChangedEventArgs(details, progressPercentage, null);
                detectManager.OnDetectProgressChanged(e);
            }
        }
        private void ReportCompleted(ref Exception error)
        {
            // Cancelled is read again here, so a request made after the last cycle still marks the
            // job cancelled. An error and the cancelled flag can both be set.
            ACLMCompletedEventArgs completed = new ACLMCompletedEventArgs(error, Cancelled, null);
            detectManager.OnDetectCompleted(completed);
        }
        /// <summary>
        /// Builds ExclusionData.xml from FilteredObjects.xml and ExclusionList.xml. With neither
        /// present, the existing data file is left as it is. With one present, that file is loaded
        /// and saved under the data name. With both, the list's entries are added to the filtered
        /// objects. Any error, including bad XML, is swallowed, and detection goes on.
        /// </summary>
        private void MergeExclusionList()
        {
            string filteredObjectsFile = PathHelper.Combine(ACLMConstants.ACLMHomeConstant, @"FilteredObjects.xml");
            string exclusionListFile = PathHelper.Combine(ACLMConstants.ACLMHomeConstant, @"ExclusionList.xml");
            string exclusionDataFile = PathHelper.Combine(ACLMConstants.ACLMHomeConstant, @"ExclusionData.xml");
            bool modified = true;
            try
            {
                BackupFileToTempDir(exclusionDataFile);
                XmlDocument exclusionData = new XmlDocument();
                // A null resolver keeps the loader from fetching external DTDs or entities.
                exclusionData.XmlResolver = null;
                if ((!File.Exists(filteredObjectsFile)) && (!File.Exists(exclusionListFile)))
                {
                    modified = false;
                }
                else if (!File.Exists(exclusionListFile))
                {
                    exclusionData.Load(filteredObjectsFile);
                }
                else if (!File.Exists(filteredObjectsFile))
                {
                    exclusionData.Load(exclusionListFile);
                }
                else
                {
                    exclusionData.Load(filteredObjectsFile);
                    XmlDocument exclusionList = new XmlDocument();
                    exclusionList.XmlResolver = null;
                    exclusionList.Load(exclusionListFile);
                    XmlElement root = exclusionData.DocumentElement;
                    // Only children of an EXCLUSIONLIST root are taken; a list with another root
                    // adds nothing.
                    XmlNodeList exclusionNodes = exclusionList.SelectNodes("/EXCLUSIONLIST/*");
                    for (int i = 0; i < exclusionNodes.Count; i++)
                    {
                        // A node of another document must be imported before it can be appended.
                        root.AppendChild(exclusionData.ImportNode(exclusionNodes[i], true));
                    }
                }
                if (modified)
                {
                    exclusionData.Save(exclusionDataFile);
                }

            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// Matching ignores case, so the ProductLine cycle also gets the [10] prefix. Names
        /// matching neither phrase get an empty prefix.
        /// </summary>
        private string GetHPSAScriptPhase(string activeCheckCycleName)
        {
            string phase = "";
            if (!String.IsNullOrEmpty(activeCheckCycleName))
            {
                if (activeCheckCycleName.ToLower().Contains("collecting standard inventory"))
                {
                    phase = "[10] - [Collecting standard inventory] - ";
                }
                else if (activeCheckCycleName.ToLower().Contains("detecting sysid"))
                {
                    phase = "[15] - [Detecting SysID objects] - ";
                }
            }

            return phase;
        }
        /// <summary>
        /// Backups go into the temp folder under their number in the list and the file name, so two
        /// sources with the same name keep apart. Copy errors are ignored and nothing is recorded
        /// for the file.
        /// </summary>
        private void BackupFileToTempDir(string srcFullFileName)
        {
            if (File.Exists(srcFullFileName))
            {
                string fileName = Path.GetFileName(srcFullFileName);
                // For example, the third backup of Issues.xml becomes "2_Issues.xml" in the temp
                // folder, replacing any file already there under that name.
                string destFile = PathHelper.Combine(DetectBackupFilePath, RestoreFileList.Count + "_" + fileName);
                try
                {
                    File.Copy(srcFullFileName, destFile, true);
                    RestoreFileList.Add(srcFullFileName, destFile);
                }
                catch (Exception)
                {

                }
            }
        }


        private void BackupResultIssueResultFile(string resultFileName)
        {
            try
            {
                // A path counts as seen even when no file is there yet, so a later cycle appending
                // to it keeps what an earlier cycle of this run wrote.
                if (!HPDObjResultFileBackupList.Contains(resultFileName))
                {
                    if (File.Exists(resultFileName))
                    {
                        BackupFileToTempDir(resultFileName);
                        File.Delete(resultFileName);
                    }
                    HPDObjResultFileBackupList.Add(resultFileName);
                }
            }
            catch
            {
            }
        }
        private void RestoreDetectionFiles()
        {
            try
            {
                foreach (KeyValuePair<string, string> file in RestoreFileList)
                {
                    // Overwrites the original with its saved copy, so the file returns to its
                    // state before this run.
                    File.Copy(file.Value, file.Key, true);
                }
            }
            catch { }
        }
        /// <summary>
        /// RestoreFileList is not cleared; each Detect call uses a fresh DetectThread, so that does
        /// not carry over between jobs.
        /// </summary>
        private void DeleteTempDetectionFiles()
        {
            try
            {
                foreach (string tmpFile in RestoreFileList.Values)
                {
                    File.Delete(tmpFile);
                }
            }
            catch { }
        }
    }
}
