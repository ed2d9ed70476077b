/*
 * Stand-in for the Windows Task Scheduler 2.0 service (taskschd.dll), whose COM interop types the
 * TaskScheduler package keeps internal and which this machine lacks. Only the members the updater
 * calls are here. Each registered task is kept as an XML file, <folder path>\<task name>.xml,
 * under the folder that the environment variable TASKSCHEDULER_DIR names (by default
 * TaskScheduler under the user's local application data), so one run sees what another
 * registered. The enums come from the TaskScheduler package.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Microsoft.Win32.TaskScheduler.V2Interop
{
    public class TaskSchedulerClass
    {
        public bool Connected { get; private set; }

        /// <summary>
        /// The arguments are ignored and the call always succeeds, whereas the service's Connect
        /// uses them to reach a machine and log on, and fails when it cannot.
        /// </summary>
        public void Connect(object serverName, object user, object domain, object password)
        {
            Connected = true;
        }

        public ITaskFolder GetFolder(string path)
        {
            return TaskFolder.Open(path);
        }

        /// <summary>
        /// The flags argument is ignored here; the service reserves it and expects 0.
        /// </summary>
        public ITaskDefinition NewTask(uint flags)
        {
            return new TaskDefinition();
        }
    }

    public interface ITaskFolder
    {
        ITaskFolder GetFolder(string path);
        ITaskFolder CreateFolder(string subFolderName, object sddl);
        IRegisteredTask GetTask(string path);
        void DeleteTask(string name, int flags);
        IRegisteredTask RegisterTaskDefinition(string path, ITaskDefinition definition, int flags, object userId, object password, TaskLogonType logonType, object sddl);
    }

    public interface IRegisteredTask
    {
        TaskState State { get; }
        ITaskDefinition Definition { get; }
        void Run(object parameters);
        void Stop(int flags);
    }

    public interface ITaskDefinition
    {
        RegistrationInfo RegistrationInfo { get; }
        TaskSettings Settings { get; }
        Principal Principal { get; }
        ActionCollection Actions { get; }
        TriggerCollection Triggers { get; }
    }

    public interface ITrigger
    {
        string Id { get; set; }
        string StartBoundary { get; set; }
        string EndBoundary { get; set; }
    }

    public interface ITimeTrigger : ITrigger
    {
    }

    public interface IDailyTrigger : ITrigger
    {
        short DaysInterval { get; set; }
        string RandomDelay { get; set; }
    }

    public interface IWeeklyTrigger : ITrigger
    {
        short DaysOfWeek { get; set; }
        string RandomDelay { get; set; }
    }

    public interface IMonthlyTrigger : ITrigger
    {
        int DaysOfMonth { get; set; }
        short MonthsOfYear { get; set; }
        bool RunOnLastDayOfMonth { get; set; }
    }

    public interface ILogonTrigger : ITrigger
    {
        string Delay { get; set; }
    }

    public interface IExecAction
    {
        string Id { get; set; }
        string Path { get; set; }
        string Arguments { get; set; }
        string WorkingDirectory { get; set; }
    }

    internal class TaskFolder : ITaskFolder
    {
        private readonly string _path;

        private TaskFolder(string path)
        {
            _path = path.Trim('\\');
        }

        internal static string Root
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("TASKSCHEDULER_DIR");
                return string.IsNullOrEmpty(root) ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaskScheduler") : root;
            }
        }

        private static string Directory(string path)
        {
            string dir = Root;
            foreach (string part in path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                dir = System.IO.Path.Combine(dir, part);
            }
            return dir;
        }

        private string TaskFile(string name)
        {
            return System.IO.Path.Combine(Directory(_path), name + ".xml");
        }

        /// <summary>
        /// The root always exists; any other folder must have been created, as the service
        /// reports a missing folder with FileNotFoundException.
        /// </summary>
        internal static TaskFolder Open(string path)
        {
            if (path.Trim('\\').Length > 0 && !System.IO.Directory.Exists(Directory(path)))
            {
                throw new FileNotFoundException("The system cannot find the file specified.", path);
            }
            return new TaskFolder(path);
        }

        public ITaskFolder GetFolder(string path)
        {
            return Open(path.StartsWith("\\") ? path : _path + "\\" + path);
        }

        public ITaskFolder CreateFolder(string subFolderName, object sddl)
        {
            string path = subFolderName.StartsWith("\\") ? subFolderName : _path + "\\" + subFolderName;
            if (System.IO.Directory.Exists(Directory(path)))
            {
                throw new IOException("Cannot create a file when that file already exists.");
            }
            System.IO.Directory.CreateDirectory(Directory(path));
            return new TaskFolder(path);
        }

        public IRegisteredTask GetTask(string path)
        {
            if (!File.Exists(TaskFile(path)))
            {
                throw new FileNotFoundException("The system cannot find the file specified.", path);
            }
            return new RegisteredTask(TaskFile(path));
        }

        public void DeleteTask(string name, int flags)
        {
            GetTask(name);
            File.Delete(TaskFile(name));
        }

        /// <summary>
        /// The flags, password and sddl are ignored, and an existing task file is always
        /// overwritten, whereas the service acts on the flags (a create-only registration fails
        /// when the task exists) and checks the password for logon types that need one.
        /// </summary>
        public IRegisteredTask RegisterTaskDefinition(string path, ITaskDefinition definition, int flags, object userId, object password, TaskLogonType logonType, object sddl)
        {
            TaskDefinition taskDef = (TaskDefinition)definition;
            taskDef.Principal.UserId = userId as string;
            taskDef.Principal.LogonType = logonType;
            RegisteredTask task = new RegisteredTask(TaskFile(path))
            {
                TaskState = taskDef.Settings.Enabled ? TaskState.Ready : TaskState.Disabled,
                Task = taskDef,
            };
            task.Save();
            return task;
        }
    }

    [XmlRoot("RegisteredTask")]
    public class RegisteredTask : IRegisteredTask
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(RegisteredTask));
        private string _file;

        public TaskState TaskState { get; set; }
        public TaskDefinition Task { get; set; }

        public RegisteredTask()
        {
        }

        internal RegisteredTask(string file)
        {
            _file = file;
            if (File.Exists(file))
            {
                using (FileStream stream = File.OpenRead(file))
                {
                    RegisteredTask saved = (RegisteredTask)Serializer.Deserialize(stream);
                    TaskState = saved.TaskState;
                    Task = saved.Task;
                }
            }
        }

        internal void Save()
        {
            using (FileStream stream = File.Create(_file))
            {
                Serializer.Serialize(stream, this);
            }
        }

        TaskState IRegisteredTask.State
        {
            get { return TaskState; }
        }

        ITaskDefinition IRegisteredTask.Definition
        {
            get { return Task; }
        }

        /// <summary>
        /// Marks the task running; the stand-in starts no program.
        /// </summary>
        public void Run(object parameters)
        {
            TaskState = TaskState.Running;
            Save();
        }

        /// <summary>
        /// Only resets the saved state to Ready, whereas the service ends the task's running
        /// instances.
        /// </summary>
        public void Stop(int flags)
        {
            TaskState = TaskState.Ready;
            Save();
        }
    }

    public class TaskDefinition : ITaskDefinition
    {
        public RegistrationInfo RegistrationInfo { get; set; } = new RegistrationInfo();
        public TaskSettings Settings { get; set; } = new TaskSettings();
        public Principal Principal { get; set; } = new Principal();
        public ActionCollection Actions { get; set; } = new ActionCollection();
        public TriggerCollection Triggers { get; set; } = new TriggerCollection();
    }

    public class RegistrationInfo
    {
        public string Author { get; set; }
        public string Date { get; set; }
        public string Description { get; set; }
    }

    public class TaskSettings
    {
        public bool WakeToRun { get; set; }
        public string ExecutionTimeLimit { get; set; }
        public bool StopIfGoingOnBatteries { get; set; }
        public bool DisallowStartIfOnBatteries { get; set; }
        public TaskCompatibility Compatibility { get; set; }
        public bool StartWhenAvailable { get; set; }
        public bool Enabled { get; set; } = true;
        public bool RunOnlyIfNetworkAvailable { get; set; }
        public bool RunOnlyIfIdle { get; set; }
        public int RestartCount { get; set; }
        public string RestartInterval { get; set; }
        public IdleSettings IdleSettings { get; set; } = new IdleSettings();
    }

    public class IdleSettings
    {
        public bool RestartOnIdle { get; set; }
        public bool StopOnIdleEnd { get; set; }
    }

    public class Principal
    {
        public string UserId { get; set; }
        public TaskLogonType LogonType { get; set; }
        public TaskRunLevel RunLevel { get; set; }
    }

    public class ActionCollection
    {
        [XmlElement("Exec")]
        public List<ExecAction> Items { get; set; } = new List<ExecAction>();

        public IExecAction Create(TaskActionType type)
        {
            // Only exec actions are built here; the service also creates COM handler, e-mail and
            // message actions instead of throwing.
            if (type != TaskActionType.Execute)
            {
                throw new NotSupportedException(type.ToString());
            }
            ExecAction action = new ExecAction();
            Items.Add(action);
            return action;
        }
    }

    public class ExecAction : IExecAction
    {
        public string Id { get; set; }
        public string Path { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
    }

    /// <summary>
    /// Triggers are numbered from 1, as in the service.
    /// </summary>
    public class TriggerCollection
    {
        [XmlElement("Time", typeof(TimeTrigger)), XmlElement("Daily", typeof(DailyTrigger)), XmlElement("Weekly", typeof(WeeklyTrigger)),
         XmlElement("Monthly", typeof(MonthlyTrigger)), XmlElement("Logon", typeof(LogonTrigger))]
        public List<Trigger> Items { get; set; } = new List<Trigger>();

        public int Count
        {
            get { return Items.Count; }
        }

        public ITrigger this[int index]
        {
            get { return Items[index - 1]; }
        }

        public ITrigger Create(TaskTriggerType type)
        {
            Trigger trigger;
            // Only these five trigger types are built here; the service also creates others, such
            // as boot, idle and event triggers, instead of throwing.
            switch (type)
            {
                case TaskTriggerType.Time: trigger = new TimeTrigger(); break;
                case TaskTriggerType.Daily: trigger = new DailyTrigger(); break;
                case TaskTriggerType.Weekly: trigger = new WeeklyTrigger(); break;
                case TaskTriggerType.Monthly: trigger = new MonthlyTrigger(); break;
                case TaskTriggerType.Logon: trigger = new LogonTrigger(); break;
                default: throw new NotSupportedException(type.ToString());
            }
            Items.Add(trigger);
            return trigger;
        }
    }

    public abstract class Trigger : ITrigger
    {
        public string Id { get; set; }
        public string StartBoundary { get; set; }
        public string EndBoundary { get; set; }
    }

    public class TimeTrigger : Trigger, ITimeTrigger
    {
    }

    public class DailyTrigger : Trigger, IDailyTrigger
    {
        public short DaysInterval { get; set; }
        public string RandomDelay { get; set; }
    }

    public class WeeklyTrigger : Trigger, IWeeklyTrigger
    {
        public short DaysOfWeek { get; set; }
        public string RandomDelay { get; set; }
    }

    public class MonthlyTrigger : Trigger, IMonthlyTrigger
    {
        public int DaysOfMonth { get; set; }
        public short MonthsOfYear { get; set; }
        public bool RunOnLastDayOfMonth { get; set; }
    }

    public class LogonTrigger : Trigger, ILogonTrigger
    {
        public string Delay { get; set; }
    }
}
