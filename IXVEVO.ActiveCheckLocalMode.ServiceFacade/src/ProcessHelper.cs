/*
 * Starts, inspects and stops processes for the facade. Run launches an executable only after
 * FileValidator.VerifyHPSignature accepts it, and it reports any failure as a null process.
 * ProcessRunning and HasMultiHPAssetRunning scan process names by prefix. The FindAndKillProcess
 * overloads end a whole process tree, using killProcess and getParentProcess to walk parent links
 * through WMI. WasStopRequested polls a named event and keeps the last opened handle in the shared
 * stopEvent field.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Security.AccessControl;
using System.Threading;
using System.IO;

namespace IXVEVO.ActiveCheckLocalMode.ServiceFacade
{
    /// <summary>
    /// Provide some static methods to handle process issue.
    /// </summary>
    public static class ProcessHelper
    {
        /// <summary>
        /// WasStopRequested closes this handle and keeps the new one every time it finds the event;
        /// nothing else reads it.
        /// </summary>
        private static EventWaitHandle stopEvent;

        /// <summary>
        /// Run the command in the background, used to run temp command.
        /// </summary>
        /// <param name="fileName">the name of the file you want to run.</param>
        /// <param name="cmdLine">the command you want to run.</param>
        public static Process Run(string fileName, string cmdLine)
        {
            Process process = null;
            try
            {
                // A failed signature check skips the start entirely, and the method returns null,
                // the same result as a failed start.
                if (FileValidator.VerifyHPSignature(fileName))
                {
                    var processStartInfo = new ProcessStartInfo();
                    processStartInfo.CreateNoWindow = true;
                    processStartInfo.UseShellExecute = false;
                    processStartInfo.FileName = fileName;
                    processStartInfo.WindowStyle = ProcessWindowStyle.Maximized;
                    processStartInfo.Arguments = cmdLine;
                    try
                    {
                        process = Process.Start(processStartInfo);
                    }
                    catch
                    {
                    }

                    // Start failures are swallowed and up to ten retries follow, 100 ms apart, so
                    // a lasting failure costs eleven attempts and about one second before null is
                    // returned.
                    for (int i = 0; i < 10; i++)
                    {
                        if (process != null)
                        {
                            break;
                        }
                        LogUtil.LogMsg("Process is null, retry " + i);
                        Thread.Sleep(100);
                        try
                        {
                            process = Process.Start(processStartInfo);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogMsg("exception in ProcessHelper.Run" + ex.Message);
            }
            return process;
        }

        /// <summary>
        /// Find and kill the process through pid.
        /// </summary>
        /// <param name="id">proces's pid.</param>
        public static void FindAndKillProcess(Int32 id)
        {
            killProcess(id);
        }

        /// <summary>
        /// Whether more than one process whose name starts with "hpasset" is running.
        /// </summary>
        /// <returns>true if more than one is running, else false.</returns>
        public static Boolean HasMultiHPAssetRunning()
        {
            Boolean result = false;
            try
            {
                Int32 count = 0;
                Process[] ps = Process.GetProcesses();
                foreach (Process p in ps)
                {
                    // This prefix test ignores case, and two or more matching processes give true;
                    // a failure while enumerating processes gives false.
                    if (p.ProcessName.StartsWith("hpasset", true, CultureInfo.CurrentCulture))
                    {
                        count++;
                    }
                }

                result = count > 1;
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Whether the process is running.
        /// </summary>
        /// <param name="name">the process name.</param>
        public static Boolean ProcessRunning(String name)
        {
            Boolean isRunning = false;
            try
            {
                Process[] ps = Process.GetProcesses();
                foreach (Process p in ps)
                {
                    // The first case-insensitive prefix match stops the scan; a failure while
                    // enumerating leaves the result false.
                    if (p.ProcessName.StartsWith(name, true, CultureInfo.CurrentCulture))
                    {
                        isRunning = true;
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
            return isRunning;
        }

        /// <summary>
        /// Find and kill all of the process whose name start with the given name.
        /// </summary>
        /// <param name="name">the beginning of the process name.</param>
        public static void FindAndKillProcess(String name)
        {
            LogUtil.LogMsg(String.Format("\t\tKill all threads whose name start with \"{0}\"", name));
            Process[] processes = Process.GetProcesses();
            foreach (Process process in processes)
            {
                // Unlike ProcessRunning, this prefix test is case-sensitive, so a process reported
                // as HPAsset does not match hpasset. A process that ended after the list was
                // taken has no name left to read and is skipped.
                try
                {
                    if (process.ProcessName.StartsWith(name, StringComparison.CurrentCulture))
                    {
                        killProcess(process.Id);
                    }
                }
                catch (InvalidOperationException) { }
            }
        }

        /// <summary>
        /// Whether the stop event is setted.
        /// </summary>
        /// <param name="name">The stop event's name.</param>
        /// <returns>Whether needed to stop the process.</returns>
        public static Boolean WasStopRequested(String name)
        {
            Boolean result = false;

            try
            {
                // The handle of the previous poll is closed before the next one is opened.
                if (stopEvent != null)
                {
                    stopEvent.Close();
                }
                // WaitHandleCannotBeOpenedException and DirectoryNotFoundException both yield
                // false; other errors, such as UnauthorizedAccessException, propagate to the
                // caller.
                stopEvent = EventWaitHandle.OpenExisting(name,
                    EventWaitHandleRights.Synchronize |
                    EventWaitHandleRights.ReadPermissions);
                // A zero timeout makes this a non-blocking poll that is true only if the event is
                // signaled at this moment.
                result = stopEvent.WaitOne(0, false);

            }
            catch (WaitHandleCannotBeOpenedException) { }
            catch (DirectoryNotFoundException) { }

            return result;
        }

        /// <summary>
        /// Kill one process, and kill his child process recursively.
        /// </summary>
        /// <param name="pid">the pid of the father process.</param>
        private static void killProcess(int pid)
        {
            Process[] processes = Process.GetProcesses();
            for (int i = 0; i < processes.Length; i++)
            {
                // Children are found by asking WMI for each process's parent and are killed
                // depth-first before the parent, so a tree is removed bottom-up; this costs one
                // WMI query per running process at every level.
                if (getParentProcess(processes[i].Id) == pid)
                {
                    killProcess(processes[i].Id);
                }
            }
            try
            {
                // A process that has already exited or cannot be killed raises one of the caught
                // exceptions and is skipped silently.
                Process.GetProcessById(pid).Kill();
            }
            catch (ArgumentException) { }
            catch (System.ComponentModel.Win32Exception) { }
            catch (NotSupportedException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Get the parent process by one process handle.
        /// </summary>
        /// <param name="Id">the process handle</param>
        /// <returns>the parent process's pid</returns>
        private static int getParentProcess(int Id)
        {
            int parentPid = 0;
            // Looks up the Win32_Process instance whose Handle property equals the PID, then reads
            // its ParentProcessId.
            using (ManagementObject management = new ManagementObject("win32_process.handle='" + Id.ToString() + "'"))
            {
                try
                {
                    management.Get();
                    parentPid = Convert.ToInt32(management["ParentProcessId"]);
                }
                catch (ManagementException)
                {
                    // -1 never equals a real PID, so a process that vanished between the snapshot
                    // and this query is never treated as a child.
                    parentPid = -1;
                }
            }
            return parentPid;
        }
    }
}
