/*
 * Entry point of the updater. Main turns the first argument into a mode and the rest into
 * SharedCommon flags, and PreUpdaterCheck runs busy checks. Main then exits early, hands off to
 * UpgradeToNew, runs an ExecuteCommand for the mode, or updates itself. Self-update goes through
 * NewUpdaterDownloaded, which fetches and installs a new updater copy. PostNewUpdaterDownloaded
 * then reports, runs that copy with the same arguments plus /n, and has BatchProcess start a batch
 * script that swaps the executables. ProcessExtensions finds the parent process so that runs
 * started from an old lhadmin parent can be refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Net;
using System.Security.Principal;
using System.Windows.Forms;
using System.Net.Cache;
using System.Runtime.InteropServices;

using IXVEVO.SupportFramework.Common.Utilities;


namespace VelriFen
{
    /// <summary>
    /// Finds a process's parent, first through NtQueryInformationProcess and, if that yields
    /// nothing, by scanning a Toolhelp snapshot of all processes.
    /// </summary>
    static class ProcessExtensions
    {

        [DllImport("kernel32.dll")]
        static extern bool Process32First(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);
        [DllImport("kernel32.dll")]
        static extern bool Process32Next(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct ProcessBasicInformation
        {
            // These members must match PROCESS_BASIC_INFORMATION
            public IntPtr ExitStatus;
            public IntPtr PebBaseAddress;
            public IntPtr AffinityMask;
            public IntPtr BasePriority;
            public UIntPtr UniqueProcessId;
            public UIntPtr InheritedFromUniqueProcessId;

            /// <summary>
            /// Passed as the buffer length cb, so the native call knows how much of the struct it
            /// may fill.
            /// </summary>
            public int Size
            {
                get { return Marshal.SizeOf(typeof(ProcessBasicInformation)); }
            }
        }

        [DllImport("NTDLL.DLL", SetLastError = true)]
        static extern int NtQueryInformationProcess(IntPtr hProcess, PROCESSINFOCLASS pic, ref ProcessBasicInformation pbi, int cb, out int pSize);

        /// <summary>
        /// Members take their numbers from their position, starting at 0, so the order must not
        /// change; only ProcessBasicInformation (0) is passed here.
        /// </summary>
        enum PROCESSINFOCLASS : int
        {
            ProcessBasicInformation, // 0, q: PROCESS_BASIC_INFORMATION, PROCESS_EXTENDED_BASIC_INFORMATION
            ProcessQuotaLimits, // qs: QUOTA_LIMITS, QUOTA_LIMITS_EX
            ProcessIoCounters, // q: IO_COUNTERS
            ProcessVmCounters, // q: VM_COUNTERS, VM_COUNTERS_EX
            ProcessTimes, // q: KERNEL_USER_TIMES
            ProcessBasePriority, // s: KPRIORITY
            ProcessRaisePriority, // s: ULONG
            ProcessDebugPort, // q: HANDLE
            ProcessExceptionPort, // s: HANDLE
            ProcessAccessToken, // s: PROCESS_ACCESS_TOKEN
            ProcessLdtInformation, // 10
            ProcessLdtSize,
            ProcessDefaultHardErrorMode, // qs: ULONG
            ProcessIoPortHandlers, // (kernel-mode only)
            ProcessPooledUsageAndLimits, // q: POOLED_USAGE_AND_LIMITS
            ProcessWorkingSetWatch, // q: PROCESS_WS_WATCH_INFORMATION[]; s: void
            ProcessUserModeIOPL,
            ProcessEnableAlignmentFaultFixup, // s: BOOLEAN
            ProcessPriorityClass, // qs: PROCESS_PRIORITY_CLASS
            ProcessWx86Information,
            ProcessHandleCount, // 20, q: ULONG, PROCESS_HANDLE_INFORMATION
            ProcessAffinityMask, // s: KAFFINITY
            ProcessPriorityBoost, // qs: ULONG
            ProcessDeviceMap, // qs: PROCESS_DEVICEMAP_INFORMATION, PROCESS_DEVICEMAP_INFORMATION_EX
            ProcessSessionInformation, // q: PROCESS_SESSION_INFORMATION
            ProcessForegroundInformation, // s: PROCESS_FOREGROUND_BACKGROUND
            ProcessWow64Information, // q: ULONG_PTR
            ProcessImageFileName, // q: UNICODE_STRING
            ProcessLUIDDeviceMapsEnabled, // q: ULONG
            ProcessBreakOnTermination, // qs: ULONG
            ProcessDebugObjectHandle, // 30, q: HANDLE
            ProcessDebugFlags, // qs: ULONG
            ProcessHandleTracing, // q: PROCESS_HANDLE_TRACING_QUERY; s: size 0 disables, otherwise enables
            ProcessIoPriority, // qs: ULONG
            ProcessExecuteFlags, // qs: ULONG
            ProcessResourceManagement,
            ProcessCookie, // q: ULONG
            ProcessImageInformation, // q: SECTION_IMAGE_INFORMATION
            ProcessCycleTime, // q: PROCESS_CYCLE_TIME_INFORMATION // since VISTA
            ProcessPagePriority, // q: ULONG
            ProcessInstrumentationCallback, // 40
            ProcessThreadStackAllocation, // s: PROCESS_STACK_ALLOCATION_INFORMATION, PROCESS_STACK_ALLOCATION_INFORMATION_EX
            ProcessWorkingSetWatchEx, // q: PROCESS_WS_WATCH_INFORMATION_EX[]
            ProcessImageFileNameWin32, // q: UNICODE_STRING
            ProcessImageFileMapping, // q: HANDLE (input)
            ProcessAffinityUpdateMode, // qs: PROCESS_AFFINITY_UPDATE_MODE
            ProcessMemoryAllocationMode, // qs: PROCESS_MEMORY_ALLOCATION_MODE
            ProcessGroupInformation, // q: USHORT[]
            ProcessTokenVirtualizationEnabled, // s: ULONG
            ProcessConsoleHostProcess, // q: ULONG_PTR
            ProcessWindowInformation, // 50, q: PROCESS_WINDOW_INFORMATION
            ProcessHandleInformation, // q: PROCESS_HANDLE_SNAPSHOT_INFORMATION // since WIN8
            ProcessMitigationPolicy, // s: PROCESS_MITIGATION_POLICY_INFORMATION
            ProcessDynamicFunctionTableInformation,
            ProcessHandleCheckingMode,
            ProcessKeepAliveCount, // q: PROCESS_KEEPALIVE_COUNT_INFORMATION
            ProcessRevokeFileHandles, // s: PROCESS_REVOKE_FILE_HANDLES_INFORMATION
            MaxProcessInfoClass
        }

        /// <summary>
        /// Asks CreateToolhelp32Snapshot for every process in the system; the process ID argument
        /// is ignored with this flag.
        /// </summary>
        const uint TH32CS_SNAPPROCESS = 0x00000002;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Layout mirrors the native PROCESSENTRY32; dwSize must be set to Size before
        /// Process32First, or the call fails.
        /// </summary>
        public struct PROCESSENTRY32
        {
            public uint dwSize;
            public uint cntUsage;
            public uint th32ProcessID;
            IntPtr th32DefaultHeapID;
            public uint th32ModuleID;
            public uint cntThreads;
            public uint th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szExeFile;
            public uint Size { get { return (uint)Marshal.SizeOf(typeof(PROCESSENTRY32)); } }
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.ControlThread)]
        public static Process GetParentProcess(this Process process)
        {
            if (process == null)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("GetParentProcess: Current Process is null", DebugLog.IndentType.None);
                }
                return null;
            }
            var parentProcess = GetParentProcess(process.Handle);
            // A null from the native path, caused by a non-zero status or a parent that no longer
            // exists, falls back to the snapshot scan by process ID.
            if (parentProcess == null)
                return GetParentProcessAlternate(process.Id);

            return parentProcess;
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.ControlThread)]
        static Process GetParentProcessAlternate(int pid)
        {
            IntPtr snapshot = IntPtr.Zero;
            try
            {
                snapshot = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);

                if (snapshot == IntPtr.Zero)
                { return null; }

                PROCESSENTRY32 procEntry = new PROCESSENTRY32();
                procEntry.dwSize = procEntry.Size;

                if (Process32First(snapshot, ref procEntry) == false)
                { return null; }

                // parentPid stays 0 until the entry for pid is found, which also ends the loop. A
                // pid absent from the snapshot, or a parent ID of 0, runs to the end and returns
                // null.
                int parentPid = 0;
                do
                {
                    if (pid == procEntry.th32ProcessID)
                    { parentPid = (int)procEntry.th32ParentProcessID; }
                }
                while (parentPid == 0 && Process32Next(snapshot, ref procEntry));

                // GetProcessById throws if the parent has already exited, and the catch turns that
                // into null.
                if (parentPid > 0)
                { return Process.GetProcessById(parentPid); }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("GetParentProcessAlternate(pid) exception: " + ex.Message, DebugLog.IndentType.None);
                }
            }
            finally
            {
                if (snapshot != IntPtr.Zero)
                { CloseHandle(snapshot); }
            }
            return null;
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.ControlThread)]
        public static Process GetParentProcess(IntPtr handle)
        {
            var pbi = new ProcessBasicInformation();
            int returnLength;
            // On success InheritedFromUniqueProcessId holds the parent's ID; any non-zero NTSTATUS
            // means failure and returns null.
            int status = NtQueryInformationProcess(handle, PROCESSINFOCLASS.ProcessBasicInformation, ref pbi, pbi.Size, out returnLength);
            if (status != 0)
            {
                return null;
            }
            try
            {
                // A parent that has exited leaves no process with that ID, so GetProcessById
                // throws and null is returned.
                return Process.GetProcessById((int)pbi.InheritedFromUniqueProcessId.ToUInt32());
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("GetParentProcess(handle) exception: " + ex.Message, DebugLog.IndentType.None);
                }
                return null; // not found
            }
        }
    }

    class Program
    {

        /// <summary>
        /// Full path of the downloaded updater copy, in a VelriFen subfolder under
        /// SharedCommon.UpdaterPath; set in Main and used by the self-update steps.
        /// </summary>
        internal static string newUpdater;
        /// <summary>
        /// Raw arguments joined by GetCommandLinePara, reused when launching the new updater.
        /// </summary>
        internal static string cmdParams;
        internal static string[] CmdArgs;

        /// <summary>
        /// Server-side updater version seen by NewUpdaterDownloaded. It stays null until a
        /// self-update is found and is sent only in PostNewUpdaterDownloaded's report.
        /// </summary>
        private static string ServerUpdaterVersion = null;
        /// <summary>
        /// Returns the exit code, decided as follows. It is 0 for an old lhadmin parent and -1 for
        /// no arguments, for /m with /c, or for /t in manual or check-only mode. It is 100 when
        /// PreUpdaterCheck stops the run and -2 when offline outside /t. Otherwise it is the code
        /// of the command or upgrade path that ran, or Success.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                return -1;
            }

            // Any exception in this block, such as reading the parent's MainModule or parsing its
            // version, is swallowed; the cache policy below is set either way.
            try
            {
                var parentProcess = Process.GetCurrentProcess().GetParentProcess();
                if (parentProcess != null && parentProcess.ProcessName.ToLowerInvariant().Contains("lhadmin"))
                {
                    if (new Version(parentProcess.MainModule.FileVersionInfo.FileVersion) < new Version("1.0.1.0"))
                    {
                        return 0;
                    }
                }
            }
            catch { }
            // Every HttpWebRequest in this process then bypasses caches, so checks and
            // downloads come fresh from the server.
            HttpWebRequest.DefaultCachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);              

            DebugLog.Init(Application.ProductName, false);
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("============Begin " + Application.ProductName + " v" + Application.ProductVersion + "============", DebugLog.IndentType.None);
                DebugLog.LogDebugMessage(Environment.CommandLine, DebugLog.IndentType.None);
            }

            CmdArgs = args;
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage(WindowsIdentity.GetCurrent().Name, DebugLog.IndentType.None);
            }

            // OnProcessExit then runs on exit, whichever return path Main takes.
            AppDomain.CurrentDomain.ProcessExit += new EventHandler(OnProcessExit);

            // Every hyphen becomes a slash and the text is lowercased, so "-T" becomes "/t" and
            // "-Net45" becomes "/net45".
            string mode = args[0].Trim().Replace('-', '/').ToLowerInvariant();//make it case insensitive

            SharedCommon.Mode = mode;

            //other cmdline parameters from #1
            List<string> paramList = new List<string>();
            // Remaining arguments are normalized the same way and matched only against the exact
            // flags below, so unknown ones are ignored.
            if (args.Length > 1)
            {
                for (int i = 1; i < args.Length; i++)
                {
                    paramList.Add(args[i].Trim().Replace('-', '/').ToLowerInvariant());//make it case insensitive
                }
            }

            // /a as the mode means manual plus apply updates, unlike /a after the mode, which sets
            // ForceUpdate.
            if (String.Compare("/m", mode, true) == 0)
            {
                SharedCommon.ManulMode = true;
            }
            else if (String.Compare("/a", mode, true) == 0)
            {
                SharedCommon.ManulMode = true;
                UpgradeUtils.ApplyUpdates = true;
            }

            // Flags apply in order, so a later one wins: "/m /silent" ends with ManulMode false.
            foreach (string s in paramList)
            {
                if (s == "/m")
                {
                    SharedCommon.ManulMode = true;
                }
                else if (s == "/silent")
                {
                    SharedCommon.ManulMode = false;
                }
                else if (s == "/c")
                {
                    SharedCommon.CheckOnly = true;
                }
                else if (s == "/n")
                {
                    SharedCommon.NotSelfUpdate = true;
                }
                else if (s == "/i")
                {
                    SharedCommon.InstallDownloaded = true;
                }
                else if (s == "/p")
                {
                    // /p is ignored unless IsHPSA8OrHigher is true.
                    if (SharedCommon.IsHPSA8OrHigher)
                    {
                        SharedCommon.InstallAdditionalUpdates = true;
                    }
                }
                else if (s == "/logon")
                {
                    SharedCommon.IsLogonTask = true;
                }
                else if (s == "/a")
                {
                    SharedCommon.ForceUpdate = true;
                }
            }

            // A manual run cannot be check-only; for example, mode /m with /c exits -1 before
            // UpgradeUtils.Init runs.
            if (SharedCommon.ManulMode && SharedCommon.CheckOnly)
            {
                return -1;
            }           

            UpgradeUtils.Init();

            // BatchProcess later moves this copy over UpdaterPath + UpdaterName and removes its
            // VelriFen subfolder.
            newUpdater = SharedCommon.UpdaterPath + "VelriFen\\" + SharedCommon.UpdaterName;

            // Before returning false, PreUpdaterCheck may postpone a scheduled task or signal a
            // running instance; Main then exits 100 without doing any update work.
            if (!PreUpdaterCheck(mode))
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exit without run", DebugLog.IndentType.None);
                }
                return 100;
            }

            // Without a network only /t continues normally. An offline manual /u still runs the u
            // command, a manual /m or /a goes to UpgradeToNew, and everything else returns -2.
            if ((!SharedCommon.IsNetworkAvailable) && (string.Compare("/t", mode, true) != 0))
            {
                if (SharedCommon.ManulMode)
                {
                    if (String.Compare("/u", mode, true) == 0)
                    {
                        return new ExecuteCommand(Mode.u).Execute();
                    }
                    else if ((String.Compare("/m", mode, true) == 0) || (String.Compare("/a", mode, true) == 0))
                    {
                        UpgradeUtils.IsHPSA7 = true;
                        return UpgradeToNew.Execute();
                    }
                    else
                        return -2;
                }

                return -2;
            }

            // Raw, not normalized, arguments are kept so the new updater receives them as typed.
            cmdParams = GetCommandLinePara(args);

            //See if there is an update to self-update.

            if (!SharedCommon.NotSelfUpdate && !SharedCommon.InstallDownloaded)
            {
                // This block is skipped with /n or /i, and always for /t, because PreUpdaterCheck
                // sets NotSelfUpdate for that mode.
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Main: Checking if self update needed", DebugLog.IndentType.None);
                }

                // && binds tighter than ||, so this reads (manual and /u) or /m or /a: modes /m
                // and /a always take this branch, while /u needs ManulMode. These interactive runs
                // go to UpgradeToNew for an old install, or otherwise to the u command, and never
                // reach the self-update path below.
                if (SharedCommon.ManulMode && String.Compare("/u", mode, true) == 0 ||
                    (String.Compare("/m", mode, true) == 0) || (String.Compare("/a", mode, true) == 0))
                {
                    SharedCommon.ShowCheckForUpdate = true;
                    if (UpgradeUtils.IsOldHPSA)
                    {                        
                        UpgradeUtils.IsHPSA7 = true;
                        return UpgradeToNew.Execute();
                    }
                    return new ExecuteCommand(Mode.u).Execute();
                }
                else if (NewUpdaterDownloaded())
                {
                    // Main returns whatever PostNewUpdaterDownloaded returns, which is the code
                    // from running the new copy.
                    int returnval = PostNewUpdaterDownloaded();
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("============End with exit code " + returnval + "; v" + Application.ProductVersion + "============", DebugLog.IndentType.None);
                    }
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.Flush(true);
                    }
                    return returnval;
                }
            }           
            
            ExecuteCommand exeCmd = null;
            // Only these modes build an ExecuteCommand. /s, /m and /a do nothing more unless the
            // install is old, and unknown modes fall through; both end in Success. /m and /a reach
            // this switch only with /n or /i, since otherwise they returned above.
            switch (mode)
            {
                case "/t":
                    {
                        //do not do this if you are the installer, or user mode:
                        if(SharedCommon.ManulMode || SharedCommon.CheckOnly)
                        {
                            // /t refuses to run in manual or check-only mode.
                            return -1;
                        }
                        exeCmd = new ExecuteCommand(Mode.t);
                        break;
                    }
                case "/f":
                    exeCmd = new ExecuteCommand(Mode.f);
                    break;
                case "/r":
                    exeCmd = new ExecuteCommand(Mode.r);
                    break;
                case "/u":
                    exeCmd = new ExecuteCommand(Mode.u);
                    break;
                case "/l":
                    exeCmd = new ExecuteCommand(Mode.l);
                    break;
                case "/net45":
                    // /net45 runs the same l command with Net45DownloadAndInstall raised.
                    SharedCommon.Net45DownloadAndInstall = true;
                    exeCmd = new ExecuteCommand(Mode.l);
                    break;
                case "/s":
                    // /s always runs non-interactive, overriding an earlier /m flag.
                    SharedCommon.ManulMode = false;
                    if (UpgradeUtils.IsOldHPSA) //HPSA7
                    {
                        UpgradeUtils.IsHPSA7 = true;
                        return UpgradeToNew.Execute();
                    }
                    break;
                case "/m":

                    if (UpgradeUtils.IsOldHPSA) //HPSA7
                    {
                        UpgradeUtils.IsHPSA7 = true;
                        return UpgradeToNew.Execute();
                    }
                    break;
                case "/a":
                    if (UpgradeUtils.IsOldHPSA) //HPSA7
                    {
                        UpgradeUtils.IsHPSA7 = true;
                        return UpgradeToNew.Execute();
                    }
                    break;

                default:
                    break;
            }

            if (exeCmd != null)
            {
                int exitCode = exeCmd.Execute();

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("============End with exit code " + exitCode + "; v" + Application.ProductVersion + "============", DebugLog.IndentType.None);
                }
                return exitCode;
            }

            return (int)ExitCodes.Success;
        }

        /// <summary>
        /// Errors while disposing the downloader are ignored so the log flush below still happens.
        /// </summary>
        private static void OnProcessExit(object sender, EventArgs e)
        {
            if (WebUtil.downloader != null)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Cancel the current downloading job when app exit", DebugLog.IndentType.None);
                }
                try
                {
                    WebUtil.downloader.Dispose();//change to Dispose in case the thread is hung, CancelAsnyc() would fail too
                }
                catch
                { }
            }

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("OnProcessExit", DebugLog.IndentType.None);
            }
            if (DebugLog.IsDebug)
            {
                DebugLog.Flush(true);
            }
        }

        /// <summary>
        /// Called only after NewUpdaterDownloaded returned true. It reports a successful
        /// self-update and runs the new copy with the original arguments plus /n, so that copy does
        /// not try to update itself again. It then starts the swap script and returns the new
        /// copy's exit code.
        /// </summary>
        internal static int PostNewUpdaterDownloaded()
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("Main: a new updater has been downloaded here: " + newUpdater, DebugLog.IndentType.None);
            }
            //<!>This is special case where only NTUpdater is downloaded, but other updates not downloaded yet.
            //Need to set AppliedUpdates as SelfUpdate
            SharedCommon.AppliedUpdates = UpdateType.SelfUpdate;
            // Needed and applied types are both SelfUpdate here, and ServerUpdaterVersion is the
            // version NewUpdaterDownloaded recorded.
            Report.PostIISLog(StatusCodeEnum.Success, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText, ServerUpdaterVersion, Application.ProductVersion);

            //To fix CQDOM00846104 remove /u option in /n
            int lastExitCode = SharedCommon.RunProcess(newUpdater, false, cmdParams + "/n", 0, true, true);
            // cmdParams ends with a space, so appending /n yields, for example, "/s /p /n". The
            // swap script starts only after RunProcess returns.
            BatchProcess();
            return lastExitCode;
        }

        //This function does some different checks based on what mode we are.
        //It might change our mode to invoke an updated old updater that updates us.
        private static bool PreUpdaterCheck(string mode)
        {
            // Set when killing a hung VelriFen process throws. While it is true, the checks below
            // ignore running VelriFen or HPSFUpdater tasks, so an unkillable process does not block
            // every run.
            bool sysFailToKill = false;
            try
            {
                Process[] processes = Process.GetProcessesByName("VelriFen");
                foreach(Process proc in processes)
                {
                    // Only another running instance can be hung; the list also holds this run.
                    if (!proc.HasExited && proc.Id != Process.GetCurrentProcess().Id)
                    {
                        foreach (ProcessThread thread in proc.Threads)
                        {
                            if (thread.WaitReason == ThreadWaitReason.UserRequest)
                            {
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("VelriFen.exe process hangs, try to kill it now", DebugLog.IndentType.None);
                                }
                                try
                                {
                                    proc.Kill();
                                }
                                catch { sysFailToKill = true; }
                            }
                        }
                    }
                }
            }
            catch
            { }

            // /t is never allowed to self-update, and Main reads this flag afterwards.
            if (mode == "/t")
                SharedCommon.NotSelfUpdate = true;

            // With /n or /i no busy check is made at all.
            if (SharedCommon.NotSelfUpdate || SharedCommon.InstallDownloaded)
                return true;           

            switch (mode)
            {
                case "/t":
                case "/l":
                case "/net45":
                    return true; //Let them run smoke test and generate logs (or register logon task)
                case "/f":
                case "/u":                    
                    {
                        // Only scheduled /f and /u runs without /p are held back. Since && binds
                        // tighter than ||, the test is HPSF running, or VelriFen running when no
                        // kill failed. The named task is then pushed back one hour and Main exits
                        // 100.
                        if(!SharedCommon.ManulMode && !SharedCommon.InstallAdditionalUpdates)
                        {
                            if(SharedCommon.isTaskRunning("HPSF") || !sysFailToKill && SharedCommon.isTaskRunning("VelriFen"))
                            {
                                TaskScheduleManager taskManager = new TaskScheduleManager();
                                taskManager.PostponeTask("IXVEVO Support Solutions Framework Updater", new TimeSpan(1, 0, 0));
                                return false;
                            }
                        }
                    }
                    break;
                case "/r":
                    //always run smoke test after download
                    return true;
                case "/s":
                    {
                        //Don't check for updates if HPSF smartbar is up and running                        
                        if (!SharedCommon.ManulMode)
                        {
                            // A non-manual /s run likewise postpones the Update Check task by one
                            // hour when HPSF or HPSFUpdater is running.
                            if(SharedCommon.isTaskRunning("HPSF") || !sysFailToKill && SharedCommon.isTaskRunning("HPSFUpdater"))
                            {
                                TaskScheduleManager taskManager = new TaskScheduleManager();
                                taskManager.PostponeTask("Update Check", new TimeSpan(1, 0, 0));
                                return false;
                            }
                        }
                    }
                    break;
                case "/a":
                case "/m": //main working modes: if a SysTray has been started, signal it to show its window and stop here.
                    // Set signals the named auto-reset event, opening or creating it; the event
                    // stays signalled until it releases one waiting thread. This run then stops
                    // with false.
                    if (!sysFailToKill && SharedCommon.isTaskRunning("HPSFUpdater"))
                    {
                        EventWaitHandle handle = new EventWaitHandle(false, EventResetMode.AutoReset, "IXVEVO.SupportAssistant.VelriFen.ShowWindow");
                        handle.Set();
                        return false;
                    }
                    break;
                default:
                    break;

            }
            return true;
        }

        /// <summary>
        /// Joins the arguments, each followed by a space: {"/s", "/p"} gives "/s /p ", and no
        /// arguments give an empty string.
        /// </summary>
        private static string GetCommandLinePara(string[] args)
        {
            string parameters = String.Empty;
            foreach (string s in args)
            {
                parameters += s + " ";
            }
            return parameters;
        }

        /// <summary>
        /// Returns true only when a newer updater is found, downloaded and installed. A download
        /// failure records -3 in Report.selfDownloadStatus, and an install failure records
        /// SharedCommon.ErrorCode. When no update is needed, nothing is recorded.
        /// </summary>
        internal static bool NewUpdaterDownloaded()
        {
           SSFUpdater sfUpdater = new SSFUpdater(true);
           if (sfUpdater.IsUpdateNeeded())
           {
               // These are recorded before downloading, so they stay set even if a later step
               // fails.
               ServerUpdaterVersion = sfUpdater.serVersion;
               SharedCommon.NeededUpdates = UpdateType.SelfUpdate;
               if (sfUpdater.Download(false) == ExitCodes.Success)
               {
                   if (sfUpdater.Install() == ExitCodes.Success)
                   {
                       return true;
                   }
                   else
                   {
                       Report.selfDownloadStatus = (int)SharedCommon.ErrorCode;
                   }
               }
               else
               {
                   Report.selfDownloadStatus = -3;
               }
           }
           return false;
       }


        /// <summary>
        /// Writes a batch script to the temp folder and starts it hidden, so it replaces the
        /// updater with the new copy while this process returns and exits.
        /// </summary>
        private static void BatchProcess()
        {
            try
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Main: Kicking batch script to self update", DebugLog.IndentType.None);
                }
                // Used as a pause between retry attempts.
                string waitCmd = "ping 1.1.1.1 -n 1 -w 1000\r\n";
                // GetTempFileName creates an empty unique file. That file is deleted and .bat is
                // appended to get an unused script name: for example %TEMP%\tmpAB12.tmp becomes
                // %TEMP%\tmpAB12.tmp.bat.
                string batchFile = System.IO.Path.GetTempFileName();
                SharedCommon.DeleteFile(batchFile, true);
                batchFile = batchFile + ".bat";
                string cmd = waitCmd;
                // The loop runs at most 60 times. While %1, the new copy, still exists, it renames
                // %2, the current updater, to %3, moves %1 over %2, then pauses and checks again.
                cmd += "set /a waitCount=0\r\n";
                cmd += ":Reattempt\r\n";
                cmd += "set /a waitCount+=1\r\n";
                cmd += "if %waitCount% gtr 60 goto :eof\r\n";
                cmd += "If EXIST %1 (\r\n";
                cmd += "ren %2 %3\r\n";
                cmd += "move /Y %1 %2\r\n";
                cmd += waitCmd;
                cmd += "GOTO Reattempt\r\n";
                // Once %1 is gone the move has succeeded. The new copy's folder is then removed,
                // and the renamed old updater %4 is moved to %5 in the temp folder.
                cmd += ") ELSE (rd \"%~dp1\" /s /q\r\n";
                cmd += "move /Y %4 %5";

                cmd += ")\r\n";
                // With debug logging on, the script is left in place after it runs.
                if(!DebugLog.IsDebug)
                    cmd += "del %0\r\n";

                File.WriteAllText(batchFile, cmd);

                Thread.Sleep(200);

                // The script name without .bat, prefixed, names the renamed old updater:
                // tmpAB12.tmp.bat gives velrifen_tmpAB12.tmp.
                string oldFileName = "velrifen_" + System.IO.Path.GetFileNameWithoutExtension(batchFile);
                string newDirPath = System.IO.Path.GetTempPath() + oldFileName;

                // This order fixes the script's %1 to %5: new copy, current updater, rename target
                // as a bare name as ren requires, the renamed file's full path, and its temp
                // destination.
                String arguments =
                    "\"" + newUpdater + "\" " +
                    "\"" + SharedCommon.UpdaterPath + SharedCommon.UpdaterName + "\" " +
                    "\"" + oldFileName + "\" " +
                    "\"" + SharedCommon.UpdaterPath + oldFileName + "\" " +
                    "\"" + newDirPath + "\"";

                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Just about to perform self update launching batch script " + batchFile + " " + arguments, DebugLog.IndentType.None);

                Process.Start(new ProcessStartInfo(batchFile) { Arguments = arguments, WindowStyle = ProcessWindowStyle.Hidden });

                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Batch script launched. Exiting program and resume with new version for log posting", DebugLog.IndentType.None);

            }// try
            catch (Exception ex)
            {
                // ErrorText is set first so the report below carries the message.
                SharedCommon.ErrorText = "<ExecuteCommand_Execute>:" + ex.Message;
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in selfupdate batch script execution: " + ex.Message, DebugLog.IndentType.None);
                }

                //to get rid of NA report, just post the generic error
                Report.PostIISLog(StatusCodeEnum.UnKnownException, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText, "", "");
            }//catch
        }// end BatchProcess
    }//end Program
}
