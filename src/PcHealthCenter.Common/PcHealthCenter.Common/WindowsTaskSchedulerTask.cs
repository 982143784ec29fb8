/*
 * Base for tasks kept in the Windows Task Scheduler: subclasses name the task and its folder, and
 * this class reads that registered task to report run times, state and whether its definition
 * matches the requested TaskData. Each report and Run looks the task up again through
 * FromRegisteredTask, which logs any exception and returns a fixed fallback instead. As a result,
 * a missing scheduler, folder or task never throws from these members. The folder is connected on
 * first use and kept.
 */
using System;
using System.Globalization;
using Intel.SBA.ServiceManager.Common;
using Intel.SBA.Utils;

namespace Intel.SBA.PCHealthCenter.Common
{
    internal abstract class WindowsTaskSchedulerTask : HealthCenterTaskBase
    {
        protected const string TaskSchedulerDateTimeFormat = "yyyy-MM-ddTHH:mm:ss";
        private TaskScheduler.ITaskFolder _taskFolder;

        protected WindowsTaskSchedulerTask(TaskData taskData, ILogger logger)
            : base(taskData, logger)
        {
        }

        protected abstract string TaskName { get; }

        protected abstract string TaskFolderPath { get; }

        protected TaskScheduler.ITaskFolder TaskFolder
        {
            get
            {
                // Connects on first use only; if Connect or GetFolder throws, the field stays null
                // and the next access tries again.
                if (_taskFolder == null)
                {
                    var taskService = new TaskScheduler.TaskSchedulerClass();
                    taskService.Connect();
                    _taskFolder = taskService.GetFolder(TaskFolderPath);
                }
                return _taskFolder;
            }
        }

        protected TaskScheduler._TASK_RUNLEVEL TaskRunLevel
        {
            get { return TaskScheduler._TASK_RUNLEVEL.TASK_RUNLEVEL_HIGHEST; }
        }

        public abstract bool IsActionConsistent { get; }

        public abstract string ActionArguments { get; }

        public virtual string ActionPath { get; set; }

        public override DateTime LastTimeTaskRun
        {
            get { return FromRegisteredTask(task => task.LastRunTime, DateTime.MinValue); }
        }

        public override DateTime NextTimeScheduled
        {
            get { return FromRegisteredTask(task => task.NextRunTime, DateTime.MinValue); }
        }

        public override bool IsConfigurationConsistent
        {
            get { return FromRegisteredTask(task => IsDefinitionConsistent(task.Definition), false); }
        }

        public override bool Enabled
        {
            get { return FromRegisteredTask(task => task.Definition.Settings.Enabled, false); }
        }

        public override bool IsTaskRunning
        {
            get { return FromRegisteredTask(task => task.State == TaskScheduler._TASK_STATE.TASK_STATE_RUNNING, false); }
        }

        public override bool Running
        {
            get { return IsTaskRunning; }
        }

        /// <summary>
        /// True means only that the scheduler's Run call returned without throwing, not that the
        /// task finished.
        /// </summary>
        public override bool Run()
        {
            return FromRegisteredTask(
                task =>
                {
                    task.Run(null);
                    return true;
                },
                false);
        }

        public override void StartWatchingForUpdates()
        {
            StartFileSystemWatcher();
        }

        public override void StopWatchingForUpdates()
        {
            // the base starts no watcher of its own
        }

        public abstract void StartFileSystemWatcher();

        public abstract void UnScheduleTask();

        public abstract bool CheckTaskSignature();

        public abstract void SaveTaskSignDetails();

        private bool IsDefinitionConsistent(TaskScheduler.ITaskDefinition taskDefinition)
        {
            // For Disable only the enabled flag counts; triggers and time are not checked.
            if (TaskFrequency == TaskFrequency.Disable)
            {
                return !taskDefinition.Settings.Enabled;
            }
            // An enabled definition must have exactly one trigger, which the collection numbers
            // from 1.
            if (!taskDefinition.Settings.Enabled || taskDefinition.Triggers.Count != 1)
            {
                return false;
            }

            var trigger = taskDefinition.Triggers[1];
            var weeklyTrigger = trigger as TaskScheduler.IWeeklyTrigger;
            // DayOfWeek counts Sunday as 0, so Friday (5) needs a mask of exactly 1 << 5 = 32; a
            // daily trigger matches whatever weekday was asked.
            bool consistent = TaskFrequency == TaskFrequency.Weekly
                ? weeklyTrigger != null && weeklyTrigger.DaysOfWeek == 1 << (int)DayOfWeek
                : trigger is TaskScheduler.IDailyTrigger;
            // Only the time of day of StartBoundary is compared, to the second: a boundary ending
            // T04:30:00 matches 4:30 on any date.
            return consistent && DateTime.Parse(trigger.StartBoundary, CultureInfo.InvariantCulture).TimeOfDay == TimeOfDay;
        }

        /// <summary>
        /// Every exception, including one thrown by answer itself, is logged through
        /// Logger.Error(Exception) and replaced by failed.
        /// </summary>
        private T FromRegisteredTask<T>(Func<TaskScheduler.IRegisteredTask, T> answer, T failed)
        {
            try
            {
                return answer(TaskFolder.GetTask(TaskName));
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return failed;
            }
        }
    }
}
