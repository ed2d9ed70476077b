using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using Microsoft.Win32.TaskScheduler.V2Interop;
using IXVEVO.SupportFramework.Common.Utilities;
using System.Diagnostics;


namespace VelriFen
{
    /// <summary>
    /// Wraps the Task Scheduler 2.0 COM service for the updater's tasks. Every lookup except
    /// PostponeTask and createTask reads only from the one fixed task folder, and most methods
    /// swallow scheduler errors rather than throwing to the caller.
    /// </summary>
    class TaskScheduleManager
    {
        // This is the unique string identifier we are assigning to our scheduled task - 
        internal static readonly string UpdaterTaskName = "IXVEVO Support Solutions Framework Updater";//Task Scheduler manages tasks with this path/name combination.

        // This is our interface to the task scheduler service -
        // it is used to create, manage, and remove tasks.
        TaskSchedulerClass tasks = new TaskSchedulerClass();
        /// <summary>
        ///     hook to the service
        /// </summary>
        private void connectSched()
        {
            // Null arguments connect to the local machine as the current user.
            tasks.Connect(null, null, null, null); //connect to same computer we are running on
        }
        /// <summary>
        /// Checks to see if the HPSA task already exists in the task scheduler.
        /// This is used by InstallerRestarter (because it has no Logger).
        /// </summary>
        /// <param name="taskName"></param>
        /// <returns></returns>
        internal bool DoesHPSATaskExist(String taskName)
        {
            return DoesTaskExist(taskName, @"\MellaDor\IXVEVO Support Assistant");
        }
        /// <summary>
        /// Checks to see if a task exists in the task scheduler.
        /// </summary>
        /// <param name="strName"></param>
        /// <param name="taskFolder"></param>
        /// <returns></returns>
        internal bool DoesTaskExist(String strName, string taskFolder)
        {
            // Any scheduler error, including a missing folder or task, is reported as "does not
            // exist".
            try
            {
                // The connection is opened lazily and reused by later calls.
                if (!tasks.Connected)
                {
                    connectSched();
                }
                //get the folder that the updater task is in
                ITaskFolder folder = tasks.GetFolder(taskFolder);
                if (folder != null)
                {
                    if (folder.GetTask(strName) != null)
                    {
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Gets the status of a task and return true is it is running.
        /// This is used by the cleanup (in thsi mode the HPSA task
        /// should always not be running, because closing the process 
        /// will kill the thread)
        /// </summary>
        /// <param name="strName"></param>
        /// <returns></returns>
        internal bool IsTaskRunning(String strName)
        {
            // Any error, or a missing folder or task, reads as "not running". The state is a
            // snapshot taken at the moment of the call.
            try
            {
                if (!tasks.Connected)
                {
                    connectSched();
                }
                //get the folder that the updater task is in
                ITaskFolder folder = tasks.GetFolder(@"\MellaDor\IXVEVO Support Assistant");
                    if (folder != null)
                    {
                    IRegisteredTask hpsaTask = folder.GetTask(strName);
                    if (hpsaTask != null)
                    {
                        return hpsaTask.State == TaskState.Running;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// This will stop the specified task.
        /// </summary>
        /// <param name="strName"></param>
        internal void StopTask(String strName)
        {
            try
            {
                if (!tasks.Connected)
                {
                    connectSched();
                }
                //get the folder that the updater task is in
                ITaskFolder folder = tasks.GetFolder(@"\MellaDor\IXVEVO Support Assistant");
                if (folder != null)
                {
                    IRegisteredTask foundTask = folder.GetTask(strName);
                    if (foundTask != null)
                    {
                        // Only a running or queued instance is stopped. Any other state does
                        // nothing.
                        if (foundTask.State == TaskState.Running || foundTask.State == TaskState.Queued)
                        {
                            // The Stop flags value is reserved and must be 0.
                            foundTask.Stop(0);
                        }
                    }
                }
            }
            catch
            {
                //eat it 
            }
        }
        /// <summary>
        /// This will start the specified task asyncronously (TaskScheduler main thread will wait for the return).
        /// This allows the task to run without waiting for its return.
        /// </summary>
        /// <param name="strName"></param>
        internal void StartTask(String strName)
        {
            try
            {
                if (!tasks.Connected)
                {
                    connectSched();
                }
                //get the folder that the updater task is in
                ITaskFolder folder = tasks.GetFolder(@"\MellaDor\IXVEVO Support Assistant");
                    if (folder != null)
                    {
                        IRegisteredTask foundTask = folder.GetTask(strName);
                        if (foundTask != null)
                        {
                            // Run is only requested from Ready or Queued. A task that is already
                            // running or is disabled is left untouched. Run(null) passes no
                            // parameters.
                            if (foundTask.State == TaskState.Ready || foundTask.State == TaskState.Queued)
                            {
                                foundTask.Run(null);   
                            }
                        }
                    }
            }
            catch
            {
                //Eat it.
            }
        }

        /// <summary>
        /// This method will remove the task from the Task Scheduler.
        /// It is called from the manual uninstaller to cleanly remove 
        /// the task if it exists.
        /// </summary>
        /// <param name="taskName"></param>
        internal bool DeleteTask(String taskName)
        {
            try
            {
                if (!tasks.Connected)
                {
                    connectSched();
                }
                //get the folder that the updater task is in
                ITaskFolder folder = tasks.GetFolder(@"\MellaDor\IXVEVO Support Assistant");
                if (folder != null)
                {
                    if (folder.GetTask(taskName) != null)
                    {
                        folder.DeleteTask(taskName, 0);
                    }
                }
            }
            catch (Exception e)
            {
                //This catch is intended to cover the inability to find or stop any
                //running task with this name. It is assuming any task existing would
                //be the HPSA one. The CBUpdater should not be setting this when it
                //is running.
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Error removing " + taskName + ": " + e.Message, DebugLog.IndentType.None);
                // This is the fallback path. It tries to stop the task first, then deletes through
                // schtasks. The method still returns false here even if schtasks removes the task.
                StopTask(taskName);

                ProcessStartInfo _psi = new ProcessStartInfo();
                _psi.FileName = Environment.GetEnvironmentVariable("windir") + @"\system32\SCHTASKS.exe";
                // Quotes are stripped so the name cannot close the quoted /TN argument early, and
                // a null name becomes empty. /F deletes without asking for confirmation.
                _psi.Arguments = @"/Delete /TN ""\MellaDor\IXVEVO Support Assistant\" + (taskName ?? String.Empty).Replace("\"", String.Empty) + @""" /F";
                _psi.CreateNoWindow = true;
                _psi.WindowStyle = ProcessWindowStyle.Hidden;
                Process _p = new Process();
                _p.StartInfo = _psi;
                _p.Start();
                // This blocks until schtasks exits. The exit code is never read.
                _p.WaitForExit();
                _p.Dispose();

                return false;
            }
            return true;
        }

        /// <summary>
        /// This method will move the existing task forward its StartBoundary
        /// time so it is not executed immediately after it is postponed
        /// This should only be called from NotificationDialogs when SC is close to being called
        /// </summary>
        /// <param name="taskName"></param>
        /// <param name="timeToPostpone"></param>
        internal void PostponeTask(String taskName, TimeSpan timeToPostpone)
        {

            // Unlike the other methods, connecting and reading the root folder sit outside any try
            // block, so failures here reach the caller.
            if (!tasks.Connected)
            {
                connectSched();
            }

            //get the folder that the updater task is in (root)
            ITaskFolder folder = tasks.GetFolder(@"\");

            // Start building strings for new task definition
            ITaskFolder taskFolder = null;

            //if the FP folder does not exist, create it.
            try
            {
                // GetFolder throws when the folder is missing, so the folder is only created from
                // the catch.
                taskFolder = folder.GetFolder(@"\MellaDor\IXVEVO Support Assistant");
            }
            catch
            {
                taskFolder = folder.CreateFolder(@"\MellaDor\IXVEVO Support Assistant", null);
            }

            try
            {
                //get the folder that the updater task is in
                ITaskFolder taskfolder = tasks.GetFolder(@"\MellaDor\IXVEVO Support Assistant");
                if (taskfolder != null)
                {
                    IRegisteredTask foundTask = taskfolder.GetTask(taskName);
                    if (foundTask != null)
                    {
                        ITaskDefinition foundTaskDef = foundTask.Definition;
                        if (foundTaskDef.Triggers.Count > 0)
                        {
                            //just in case the start time is in a crazy format like mm/dd/yy instead of mm/dd/yyyy
                            //as it has been known to be... but the logic is to just add the time, you know, too easy.
                            foundTaskDef.Triggers[1].StartBoundary = getLocalizedDateString(getLocalizedDate(foundTaskDef.Triggers[1].StartBoundary).Add(timeToPostpone));
                            //don't have access to the existing string to use for the description, so just close it...
                            taskFolder.RegisterTaskDefinition(taskName, foundTaskDef, (int)TaskCreation.CreateOrUpdate,
                                                        foundTaskDef.Principal.UserId, null, TaskLogonType.Group, "");
                        }
                    }
                }
            }
            catch
            {
                //Eat it.
            }

        }



        /// <summary>
        /// This will create a twice-daily updater task that will call the updater apps
        /// in their respective mode with the appropriate switch.
        /// </summary>
        internal void CreateUpdaterTask()
        {
            // Make sure that the task has not been already defined
            String exePath = SharedCommon.UpdaterPath + "VelriFen.exe"; // command entry in task scheduler
            // Opt-in counts only when the registry value equals "1". A missing value or any other
            // text means not opted in.
            bool isOptin = string.Compare(RegistryHelper.GetValueAsString(RegPaths.Local_HPSSF, "UpdatesOptin", false), "1") == 0;

            // The condition below reduces to isHPSA8 || isOptin. On version 8 or higher the task
            // is created regardless of opt-in, and the worker switch there is /u rather than /f.
            var isHPSA8 = SharedCommon.IsHPSA8OrHigher;

            // create the updater task on hpsa8 or higher, or on an older hpsa when optin is checked
            if ((!isHPSA8 && isOptin) || isHPSA8)
            {
                //updater parameter can be /l /u /f w/e
                String workerArgs = SharedCommon.IsHPSA8OrHigher ? "/u" : "/f";
                // Beginning of the task time and date when we expect it to run for the first time
                String dtStartTime = GetUpdaterStartDateTime();

                // Create task defaults to time trigger.  Time trigger is default anyway
                createTask(true, UpdaterTaskName, "Check for updates to IXVEVO Support Solutions Framework components", dtStartTime, getDailyUpdaterBitmask(), TaskTriggerType.Weekly, exePath, workerArgs);
            }

            // The flag is compared case-insensitively. It is deleted once the task is registered,
            // so a failed registration is tried again by the next run.
            if (String.Compare(RegistryHelper.GetValueAsString(RegPaths.Local_HPSSF, "InstallHPSA", false), "1",true) == 0)
            {
                if (CreateInstallHPSATask())
                    RegistryHelper.DeleteValue(RegPaths.Local_HPSSF, "InstallHPSA", false); //we've processed it, so clean it
            }
        }


        /// <summary>
        /// This method will create a ONE time task to immediately check for updates
        /// once it has been installed.  It is initiated by the cleanup.
        /// This creates a "scheduled" install task because that way we can run the UpdaterTask
        /// concurrently while the install is still going (since its list needs to be cleared of course).
        /// </summary>
        internal bool CreateInstallHPSATask()
        {
            //updater parameter can be /l /u /f w/e
            String exePath = SharedCommon.UpdaterPath + "VelriFen.exe"; // command entry in task scheduler
            String workerArgs = "/l"; //manual removal = don't touch the packages, just restart the framework after hpsa install

            // This is a one-time trigger 15 minutes from now. createTask ends Time triggers 30
            // days after creation.
            return createTask(true, "IXVEVO Support Solutions Framework Updater – Install HPSA", "IXVEVO Support Solutions Framework Updater – Install HPSA", getLocalizedDateString(getLocalizedDate().AddMinutes(15)), 0, TaskTriggerType.Time, exePath, workerArgs);
        }

        internal void CreateInstallLogonTask(string sApp, string sComm)
        {
            // The start boundary is an empty string. The logon trigger in createTask adds a
            // 2-minute delay after logon.
            createTask(true, "IXVEVO Support Solutions Framework Updater – Install HPSA Logon Task", "IXVEVO Support Solutions Framework Updater – Install HPSA Logon Task", "", 0, TaskTriggerType.Logon, sApp, sComm);

        }
        /// <summary>
        /// This will return the localized date.
        /// </summary>
        /// <returns></returns>
        private DateTime getLocalizedDate()
        {
            try
            {
                // For Arabic cultures the date is rebuilt from its numeric parts, which drops
                // milliseconds. All branches return the same point in time down to the second.
                if (Thread.CurrentThread.CurrentCulture.ToString().StartsWith("ar"))
                {
                    DateTime tmpCurDate = Convert.ToDateTime(DateTime.Now);

                    DateTimeFormatInfo dfinfo = new CultureInfo("en-US", false).DateTimeFormat;
                    return Convert.ToDateTime(new DateTime(tmpCurDate.Year, tmpCurDate.Month, tmpCurDate.Day, tmpCurDate.Hour, tmpCurDate.Minute, tmpCurDate.Second), dfinfo);
                }
                else
                {
                    return Convert.ToDateTime(DateTime.Now, new CultureInfo("en-US"));
                }
            }
            catch
            {
                return Convert.ToDateTime(DateTime.Now, new CultureInfo("en-US"));
            }
        }
        /// <summary>
        /// This will return the localized date from a DateTime object
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        private DateTime getLocalizedDate(DateTime date)
        {

            try
            {
                // This follows the same rule as the parameterless overload, applied to the given
                // date.
                if (Thread.CurrentThread.CurrentCulture.ToString().StartsWith("ar"))
                {
                    DateTime tmpDate = Convert.ToDateTime(date);

                    DateTimeFormatInfo dfinfo = new CultureInfo("en-US", false).DateTimeFormat;
                    return Convert.ToDateTime(new DateTime(tmpDate.Year, tmpDate.Month, tmpDate.Day, tmpDate.Hour, tmpDate.Minute, tmpDate.Second), dfinfo);
                }
                else
                {
                    return Convert.ToDateTime(date, new CultureInfo("en-US"));
                }
            }
            catch
            {
                return Convert.ToDateTime(date, new CultureInfo("en-US"));
            }
        }
        /// <summary>
        /// This will get the localized date from a datestring typically from the Task XML
        /// </summary>
        /// <param name="dateTimeStr"></param>
        /// <returns></returns>
        internal DateTime getLocalizedDate(string dateTimeStr)
        {
            try
            {
                // The string is first parsed with the current culture in the Arabic branch, but
                // with en-US formatting in the other branch and in the fallback. A string that
                // parses in neither throws out of this method.
                if (Thread.CurrentThread.CurrentCulture.ToString().StartsWith("ar"))
                {
                    DateTime tmpDate = Convert.ToDateTime(dateTimeStr);

                    DateTimeFormatInfo dfinfo = new CultureInfo("en-US", false).DateTimeFormat;
                    return Convert.ToDateTime(new DateTime(tmpDate.Year, tmpDate.Month, tmpDate.Day, tmpDate.Hour, tmpDate.Minute, tmpDate.Second), dfinfo);
                }
                else
                {
                    return Convert.ToDateTime(dateTimeStr, new CultureInfo("en-US"));
                }
            }
            catch
            {
                return Convert.ToDateTime(dateTimeStr, new CultureInfo("en-US"));

            }
        }
        /// <summary>
        /// This will return a string to the datetime value passed in.
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        internal string getLocalizedDateString(DateTime dt)
        {
            try
            {
                if (Thread.CurrentThread.CurrentCulture.ToString().StartsWith("ar"))
                {
                    DateTimeFormatInfo dfinfo = new CultureInfo("en-US", false).DateTimeFormat;
                    // The format is fixed with en-US, so the scheduler always gets Western digits
                    // and a Gregorian date, e.g. 2012-01-20T14:38:58.
                    return dt.ToString("yyyy-MM-ddTHH:mm:ss", dfinfo);
                }
                else
                {
                    return dt.ToString("yyyy-MM-ddTHH:mm:ss", new CultureInfo("en-US"));
                }
            }
            catch
            {
                // This fallback keeps only the date, so the time becomes 00:00:00.
                return dt.Date.ToString("yyyy-MM-ddTHH:mm:ss", new CultureInfo("en-US"));
            }
        }

        /// <summary>
        /// This will convert a one digit string to a two digit string.
        /// </summary>
        /// <param name="iVal"></param>
        /// <returns></returns>
        private string convertDouble(int iVal)
        {
            // int.ToString never yields null or empty, so the "00" branch cannot run. For example,
            // 7 gives "07" and 12 gives "12". "-5" is already two characters and stays as is.
            string sVal = iVal.ToString();
            if (!string.IsNullOrEmpty(sVal))
            {
                if (sVal.Length == 1)
                {
                    return "0" + sVal;
                }
                return sVal;
            }
            else
            {
                return "00";
            }
        }

        /// <summary>
        /// This will create a trigger and action called by caller with the paramaters passed to it the task to the Main Folder of the TaskScheduler.
        /// </summary>
        /// <param name="isAdmin"></param>
        /// <param name="strName"></param>
        /// <param name="strDescription"></param>
        /// <param name="strStartTime"></param>
        /// <param name="shrDOW"></param>
        /// <param name="trigType"></param>
        /// <param name="strExePath"></param>
        /// <param name="strExeArgs"></param>
        private bool createTask(bool isAdmin, String strName, String strDescription, String strStartTime, short shrDOW, TaskTriggerType trigType, String strExePath, String strExeArgs)
        {
            try
            {
                //use local time for the creation month/day
                DateTime now = getLocalizedDate();

                //set the task to end in 8 years
                String endDateStr = getLocalizedDateString(now.AddYears(8));  //in create below

                ITaskDefinition newTaskDef;
                    // This connects on every call, whether or not a connection already exists.
                    connectSched(); //Defensive: in case this is the first time being run on the system, do not assume the schedclass is instantiated
                    // The NewTask flags are reserved and must be 0.
                    newTaskDef = tasks.NewTask(0);//0 flags - this is reserved

                    newTaskDef.Settings.WakeToRun = false;
                    // Durations use ISO 8601 form. PT24H is 24 hours, PT30M is 30 minutes, PT60M
                    // is 60 minutes.
                    newTaskDef.Settings.ExecutionTimeLimit = "PT24H";      // PC should not be ON for more than a day
                    newTaskDef.Settings.StopIfGoingOnBatteries = false;    // Do not stop if PC on the battery. 
                    newTaskDef.Settings.DisallowStartIfOnBatteries = false;// Running on the battery is OK. 
                    newTaskDef.Principal.RunLevel = TaskRunLevel.Highest;
                    newTaskDef.RegistrationInfo.Author = "IXVEVO Inc.";
                    newTaskDef.RegistrationInfo.Date = getLocalizedDateString(getLocalizedDate());
                    newTaskDef.RegistrationInfo.Description = strDescription;
                    // V2 compatibility is needed for the settings below, which older task formats
                    // do not support.
                    newTaskDef.Settings.Compatibility = TaskCompatibility.V2;
                    //these properties were not added to IPrincipal until Vista/Windows7
                    newTaskDef.Settings.StartWhenAvailable = true;
                    newTaskDef.Settings.Enabled = true;


                    // Add an Action to the Task
                    IExecAction newTaskAction = (IExecAction)newTaskDef.Actions.Create(TaskActionType.Execute);
                    newTaskAction.Id = "Action";
                    newTaskAction.Path = strExePath;
                    newTaskAction.Arguments = strExeArgs;
                    newTaskAction.WorkingDirectory = SharedCommon.UpdaterPath;


                    // A run is skipped while no network is available. Together with
                    // StartWhenAvailable, a missed run starts once conditions allow.
                    newTaskDef.Settings.RunOnlyIfNetworkAvailable = true;
                    newTaskDef.Settings.StartWhenAvailable = true;
                    //check for each type of trigger and add the appropriate values to it
                    //create a time trigger
                    switch (trigType)
                    {
                        case TaskTriggerType.Time:
                            ITimeTrigger newTask_TimeTrigger = (ITimeTrigger)newTaskDef.Triggers.Create(trigType);
                            newTask_TimeTrigger.Id = "Time";
                            newTask_TimeTrigger.StartBoundary = strStartTime;
                            // A one-time task expires 30 days after creation. The other triggers
                            // end after 8 years.
                            newTask_TimeTrigger.EndBoundary = getLocalizedDateString(now.AddDays(30));

                            newTaskDef.Settings.RunOnlyIfIdle = false;
                            newTaskDef.Settings.IdleSettings.RestartOnIdle = false;
                            newTaskDef.Settings.IdleSettings.StopOnIdleEnd = false;
                            // This allows up to 8 restarts 30 minutes apart, which is 4 hours of
                            // retries after a failed run.
                            newTaskDef.Settings.RestartCount = 8;
                            newTaskDef.Settings.RestartInterval = "PT30M";
                            break;
                        case TaskTriggerType.Weekly:
                            IWeeklyTrigger newTask_WeeklyTrigger = (IWeeklyTrigger)newTaskDef.Triggers.Create(trigType);
                            newTask_WeeklyTrigger.Id = "Weekly";
                            newTask_WeeklyTrigger.DaysOfWeek = shrDOW;
                            newTask_WeeklyTrigger.StartBoundary = strStartTime;
                            newTask_WeeklyTrigger.EndBoundary = endDateStr;
                            // A random delay of up to 60 minutes spreads the weekly runs across
                            // machines.
                            newTask_WeeklyTrigger.RandomDelay = "PT60M";

                            newTaskDef.Settings.RunOnlyIfIdle = false;
                            newTaskDef.Settings.IdleSettings.RestartOnIdle = false;
                            newTaskDef.Settings.IdleSettings.StopOnIdleEnd = false;
                            newTaskDef.Settings.RestartCount = 8;
                            newTaskDef.Settings.RestartInterval = "PT30M";
                            break;
                        case TaskTriggerType.Daily:
                            IDailyTrigger newTask_DayTrigger = (IDailyTrigger)newTaskDef.Triggers.Create(trigType);
                            newTask_DayTrigger.Id = "Daily";
                            newTask_DayTrigger.StartBoundary = strStartTime;
                            newTask_DayTrigger.EndBoundary = endDateStr;
                            newTask_DayTrigger.DaysInterval = 1;
                            newTask_DayTrigger.RandomDelay = "PT60M";

                            newTaskDef.Settings.RunOnlyIfIdle = false;
                            newTaskDef.Settings.IdleSettings.RestartOnIdle = false;
                            newTaskDef.Settings.IdleSettings.StopOnIdleEnd = false;
                            break;
                        case TaskTriggerType.Logon:
                            ILogonTrigger newTask_LogonTrigger = (ILogonTrigger)newTaskDef.Triggers.Create(trigType);
                            newTask_LogonTrigger.Delay = "PT2M";
                            newTask_LogonTrigger.StartBoundary = strStartTime;
                            newTask_LogonTrigger.EndBoundary = endDateStr;

                            newTaskDef.Settings.IdleSettings.RestartOnIdle = false;
                            newTaskDef.Settings.IdleSettings.StopOnIdleEnd = false;
                            // This overrides the StartWhenAvailable = true set above, so a logon
                            // task does not start late. It only works because the trigger switch
                            // runs after those common settings.
                            newTaskDef.Settings.StartWhenAvailable = false;
                            newTaskDef.Settings.RunOnlyIfIdle = false;
                            break;
                        case TaskTriggerType.Monthly:
                            IMonthlyTrigger newTask_MonthTrigger = (IMonthlyTrigger)newTaskDef.Triggers.Create(trigType);
                            newTask_MonthTrigger.Id = "Monthly";
                            newTask_MonthTrigger.RunOnLastDayOfMonth = false;
                            // The value is a single day bit from getDaysBitmask.
                            newTask_MonthTrigger.DaysOfMonth = getDaysBitmask(); //apparently bugged - wants you to send it 1 to 31 (not 0 to 31 as it says)
                            // An interval of 1 selects all twelve months.
                            newTask_MonthTrigger.MonthsOfYear = getMonthBitmask(1); //12 months - get all
                            newTask_MonthTrigger.StartBoundary = strStartTime;
                            newTask_MonthTrigger.EndBoundary = endDateStr;

                            newTaskDef.Settings.RunOnlyIfIdle = false;
                            newTaskDef.Settings.IdleSettings.RestartOnIdle = false;
                            newTaskDef.Settings.IdleSettings.StopOnIdleEnd = false;
                            newTaskDef.Settings.RestartCount = 8;
                            newTaskDef.Settings.RestartInterval = "PT30M";
                            break;
                    }


                    // Start building strings for new task definition
                    ITaskFolder folder = tasks.GetFolder(@"\"); //root

                    ITaskFolder taskFolder = null; 

                    try
                    {
                        // The folder is created only when GetFolder throws.
                        taskFolder = folder.GetFolder(@"\MellaDor\IXVEVO Support Assistant");
                    }
                    catch
                    {
                        taskFolder = folder.CreateFolder(@"\MellaDor\IXVEVO Support Assistant", null);
                    }

                    // The Administrators SID is resolved to its account name on this machine, so
                    // the group name matches on non-English Windows. The task is then registered
                    // with the group logon type under that name.
                    String localUser = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null).Translate(typeof(System.Security.Principal.NTAccount)).Value;
                    taskFolder.RegisterTaskDefinition(strName, newTaskDef, (int)TaskCreation.CreateOrUpdate,
                                                localUser, null, TaskLogonType.Group, "");


                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Main: Task " + strName + " created successfully, start a program: " + strExePath + " " + strExeArgs, DebugLog.IndentType.None);
                    return true;
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage(e.Message, DebugLog.IndentType.None);
                return false;
            }
        }

        private String GetUpdaterStartDateTime()
        {
            // Get local time and date. 
            // PCs can not all be intialized at the same time of the day. 
            // Post First Boot software update can happen any time during the day. To avoid simultaneous 
            // activity loud we assign each PC unique time to execute software update. 


            DateTime foo ;

            // If the "First Boot" task is running, the first run is 3 hours from now. Otherwise it
            // is the same time tomorrow.
            if (IsTaskRunning("First Boot"))
            {
                foo = getLocalizedDate().AddHours(3);
            }
            else
            {
                foo = getLocalizedDate().AddDays(1);
            }

            // This forms valid task scheduler date time string 2012-01-20T14:38:58; 
            return getLocalizedDateString(foo);
        }

        /// <summary>
        /// this returns a random value from min (inclusive) to max (exclusive) that differs from skip
        /// </summary>
        /// <param name="skip"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <returns></returns>
        private int GetRandom(int skip, int min, int max)
        {
            int rand = skip;
            // This loops until a value other than skip comes up, so the result never equals skip.
            while (rand == skip)
            {
                rand = new Random().Next(min, max);
            }

            return rand;
        }

        private bool Between(int value, int left, int right)
        {
            // Both ends are exclusive, so Between(5, 5, 10) is false and Between(6, 5, 10) is
            // true.
            return (value > left && value < right);
        }

        /// <summary>
        /// This function will retrieve this frameworks daily setting on when it should check its daily updates.
        /// For now, by default it will check on tuesday.  In the event of other pkgs updating it is set daily.
        /// In the future this will retrieve the setting from somewhere.
        /// </summary>
        /// <returns></returns>
        private short getDailyUpdaterBitmask()
        {
            AnalysisSettings settings = new AnalysisSettings();
                
            if (IsTaskRunning("First Boot"))
            {
                DateTime current = getLocalizedDate();
                DateTime next = current.AddHours(3);
                // Uses the DaysOfWeek bits, where Sunday is 1 and each following day doubles, up
                // to Saturday at 64. The day is taken 3 hours ahead to match the start time. For
                // example, Saturday at 22:00 gives Sunday, so 1.
                switch (next.DayOfWeek)
                {
                    case DayOfWeek.Sunday: return 1;
                    case DayOfWeek.Monday: return 2;
                    case DayOfWeek.Tuesday: return 4;
                    case DayOfWeek.Wednesday: return 8;
                    case DayOfWeek.Thursday: return 16;
                    case DayOfWeek.Friday: return 32;
                    case DayOfWeek.Saturday: return 64;
                    default: break;
                }
            }
            else if (!SharedCommon.IsHPSAInstalled ||
                settings.AnalysisFrequency == "Daily" ||
                settings.AnalysisFrequency == "Never")
                switch (getLocalizedDate().DayOfWeek)
                {
                    // Picks tomorrow's bit, matching the next-day start from
                    // GetUpdaterStartDateTime. Saturday maps to 1, the Sunday bit.
                    case DayOfWeek.Sunday: return 2;
                    case DayOfWeek.Monday: return 4;
                    case DayOfWeek.Tuesday: return 8;
                    case DayOfWeek.Wednesday: return 16;
                    case DayOfWeek.Thursday: return 32;
                    case DayOfWeek.Friday: return 64;
                    case DayOfWeek.Saturday: return 1;
                    default: break;
                }
            else
                switch (settings.AnalysisFrequency)
                {
                    // The setting name maps to a different weekday bit. For example, "Sunday"
                    // returns 16, the Thursday bit.
                    case "Sunday": return 16; // hpsa's sunday is ssf monday
                    case "Monday":  return 32; // hpsa's monday is ssf's tuesday
                    case "Tuesday": return 64;  //hpsa's tuesday is ssf's wednesday
                    case "Wednesday": return 1; // hpsa's wednesday is ssf's thursday (n.b. ssf's wednesday is hpsa's monday)
                    case "Thursday": return 2; // hpsa's thursday is ssf's friday
                    case "Friday": return 4; // pretty self explanatory
                    case "Saturday": return 8; // hpsa's where both SSF and HPSA's week start on Saturday
                    default: break;
                }

            // Returned when no case matched. 8 is the Wednesday bit.
            return 8;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        private int getDaysBitmask()
        {
            // Next has an exclusive upper bound, so iDay is 1 to 27 and the result is 1 << (iDay -
            // 1). For example, 10 gives 512.
            int iDay = new Random().Next(1, 28);
            switch (iDay)
            {
                case 1: return 1;
                case 2: return 2;
                case 3: return 4;
                case 4: return 8;
                case 5: return 16;
                case 6: return 32;
                case 7: return 64;
                case 8: return 128;
                case 9: return 256;
                case 10: return 512;
                case 11: return 1024;
                case 12: return 2048;
                case 13: return 4096;
                case 14: return 8192;
                case 15: return 16384;
                case 16: return 32768;
                case 17: return 65536;
                case 18: return 131072;
                case 19: return 262144;
                case 20: return 524288;
                case 21: return 1048576;
                case 22: return 2097152;
                case 23: return 4194304;
                case 24: return 8388608;
                case 25: return 16777216;
                case 26: return 33554432;
                case 27: return 67108864;
                case 28: return 134217728;
            }
            return 1;
        }

        private short getMonthBitmask(int iInterval)
        {
            if (iInterval == 1)
            {
                // 4095 has the low 12 bits set, one bit per month.
                return 4095; //11110101111 getting all 12 months
            }
            else
            {
                switch (getLocalizedDate().Month)
                {
                    case 1: if (iInterval == 2) { return 1365; } else { return 585; } //01010110101 : 1001001001
                    case 2: if (iInterval == 2) { return 2730; } else { return 1170; } //10101011010 : 10010010010
                    case 3: if (iInterval == 2) { return 1365; } else { return 2340; } //01010110101 : 100100100100
                    case 4: if (iInterval == 2) { return 2730; } else { return 585; } //10101011010 : 1001001001
                    case 5: if (iInterval == 2) { return 1365; } else { return 1170; } //01010110101 : 10010010010
                    case 6: if (iInterval == 2) { return 2730; } else { return 2340; } //10101011010 : 100100100100
                    case 7: if (iInterval == 2) { return 1365; } else { return 585; } //01010110101 : 1001001001
                    case 8: if (iInterval == 2) { return 2730; } else { return 1170; } //10101011010 : 10010010010
                    case 9: if (iInterval == 2) { return 1365; } else { return 2340; } //01010110101 : 100100100100
                    case 10: if (iInterval == 2) { return 2730; } else { return 585; } //10101011010 : 1001001001
                    case 11: if (iInterval == 2) { return 1365; } else { return 1170; } //01010110101 : 10010010010
                    case 12: if (iInterval == 2) { return 2730; } else { return 2340; } //10101011010 : 100100100100
                }
            }
            return 4095; //11110101111
        }
    }

}
