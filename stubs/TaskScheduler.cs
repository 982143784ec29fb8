// Stand-in for Task Scheduler 2.0 (taskschd.dll), which only Windows has; its interfaces are classes here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace TaskScheduler
{
    public enum _TASK_TRIGGER_TYPE2
    {
        TASK_TRIGGER_DAILY = 2,
        TASK_TRIGGER_WEEKLY = 3
    }

    public enum _TASK_CREATION
    {
        TASK_CREATE_OR_UPDATE = 6
    }

    public enum _TASK_LOGON_TYPE
    {
        TASK_LOGON_SERVICE_ACCOUNT = 5
    }

    public enum _TASK_RUNLEVEL
    {
        TASK_RUNLEVEL_HIGHEST = 1
    }

    public enum _TASK_STATE
    {
        TASK_STATE_DISABLED = 1,
        TASK_STATE_READY = 3,
        TASK_STATE_RUNNING = 4
    }

    public class TaskSchedulerClass
    {
        /// <summary>
        /// Connect does nothing in this stub; the Windows service's Connect opens a connection to
        /// Task Scheduler.
        /// </summary>
        public void Connect()
        {
        }

        public ITaskFolder GetFolder(string path)
        {
            return new ITaskFolder(path);
        }
    }

    public class ITaskFolder
    {
        private static readonly Dictionary<string, IRegisteredTask> _tasks = new Dictionary<string, IRegisteredTask>
        {
            { @"\Microsoft\Windows\Maintenance\WinSAT", new IRegisteredTask(new ITaskDefinition()) },
            { @"\Microsoft\Windows\TaskScheduler\Manual Maintenance", new IRegisteredTask(new ITaskDefinition()) }
        };
        private readonly string _path;

        public ITaskFolder(string path)
        {
            _path = path + @"\";
        }

        public IRegisteredTask GetTask(string path)
        {
            IRegisteredTask task;
            if (!_tasks.TryGetValue(_path + path, out task))
            {
                throw new FileNotFoundException("The system cannot find the file specified.", path);
            }
            return task;
        }

        /// <summary>
        /// Flags, account, password, logon type and security descriptor are ignored here; Windows
        /// applies them when registering.
        /// </summary>
        public IRegisteredTask RegisterTaskDefinition(string path, ITaskDefinition definition, int flags, object userId, object password, _TASK_LOGON_TYPE logonType, object sddl)
        {
            return _tasks[_path + path] = new IRegisteredTask(definition);
        }

        public void DeleteTask(string name, int flags)
        {
            _tasks.Remove(_path + name);
        }
    }

    public class IRegisteredTask
    {
        public IRegisteredTask(ITaskDefinition definition)
        {
            Definition = definition;
        }

        public ITaskDefinition Definition { get; private set; }

        public DateTime LastRunTime { get; private set; }

        // intervals of one day or one week
        public DateTime NextRunTime
        {
            get
            {
                if (!Definition.Settings.Enabled || Definition.Triggers.Count == 0)
                {
                    return DateTime.MinValue;
                }
                var trigger = Definition.Triggers[1];
                var weeklyTrigger = trigger as IWeeklyTrigger;
                var next = DateTime.Parse(trigger.StartBoundary, CultureInfo.InvariantCulture);
                while (next <= DateTime.Now || (weeklyTrigger != null && (weeklyTrigger.DaysOfWeek & (1 << (int)next.DayOfWeek)) == 0))
                {
                    next = next.AddDays(1.0d);
                }
                return next;
            }
        }

        /// <summary>
        /// Never reports running here, whereas Windows gives TASK_STATE_RUNNING while the task's
        /// actions run.
        /// </summary>
        public _TASK_STATE State
        {
            get { return Definition.Settings.Enabled ? _TASK_STATE.TASK_STATE_READY : _TASK_STATE.TASK_STATE_DISABLED; }
        }

        /// <summary>
        /// Only stamps LastRunTime; Windows starts the task's actions and returns the running task.
        /// </summary>
        public void Run(object parameters)
        {
            LastRunTime = DateTime.Now;
        }
    }

    public class ITaskDefinition
    {
        public ITaskSettings Settings { get; } = new ITaskSettings { Enabled = true };

        public ITriggerCollection Triggers { get; } = new ITriggerCollection();

        public IPrincipal Principal { get; } = new IPrincipal();
    }

    public class ITaskSettings
    {
        public bool Enabled { get; set; }

        public bool DisallowStartIfOnBatteries { get; set; }

        public bool StopIfGoingOnBatteries { get; set; }
    }

    public class IPrincipal
    {
        public _TASK_RUNLEVEL RunLevel { get; set; }
    }

    public class ITriggerCollection : List<ITrigger>
    {
        // counted from one, as in Windows
        public new ITrigger this[int index]
        {
            get { return base[index - 1]; }
        }

        /// <summary>
        /// Any type but weekly yields a daily trigger here; Windows creates the type asked for.
        /// </summary>
        public ITrigger Create(_TASK_TRIGGER_TYPE2 type)
        {
            var trigger = type == _TASK_TRIGGER_TYPE2.TASK_TRIGGER_WEEKLY ? new IWeeklyTrigger() : new IDailyTrigger() as ITrigger;
            Add(trigger);
            return trigger;
        }
    }

    public class ITrigger
    {
        public string StartBoundary { get; set; }
    }

    public class IDailyTrigger : ITrigger
    {
        public short DaysInterval { get; set; }
    }

    public class IWeeklyTrigger : ITrigger
    {
        public short WeeksInterval { get; set; }

        public short DaysOfWeek { get; set; }
    }
}
