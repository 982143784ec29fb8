/*
 * Reconfigures an existing built-in Windows scheduled task rather than creating a new one.
 * ScheduleTask looks the task up in TaskFolder by TaskName, with both chosen by OS version, then
 * rewrites its enabled state, battery settings and trigger from the task settings, and
 * re-registers it under the System account. Unscheduling, file watching, signature checking and
 * saving sign details do nothing here, and the action path and arguments always report empty.
 */
using System;
using System.Globalization;
using Intel.SBA.ServiceManager.Common;
using Intel.SBA.Utils;

namespace Intel.SBA.PCHealthCenter.Common
{
    internal class WindowsMaintenaceTask : WindowsTaskSchedulerTask
    {
        public WindowsMaintenaceTask(TaskData taskData, ILogger logger)
            : base(taskData, logger)
        {
        }

        public override void StartFileSystemWatcher()
        {
        }

        protected override string TaskName
        {
            // On Win7 or later the task is WinSAT in the Maintenance folder, otherwise Manual
            // Maintenance in the TaskScheduler folder; TaskFolderPath uses the same version test,
            // so name and folder stay paired.
            get { return WindowsVersion.Version >= OsVersion.Win7 ? "WinSAT" : "Manual Maintenance"; }
        }

        protected override string TaskFolderPath
        {
            get { return WindowsVersion.Version >= OsVersion.Win7 ? @"\Microsoft\Windows\Maintenance" : @"\Microsoft\Windows\TaskScheduler"; }
        }

        public override bool IsActionConsistent
        {
            get { return true; }
        }

        public override string ActionArguments
        {
            get { return string.Empty; }
        }

        public override string ActionPath
        {
            get { return string.Empty; }
            set { base.ActionPath = value; }
        }

        public override void ScheduleTask()
        {
            TaskScheduler.IRegisteredTask pcHealthTask;
            try
            {
                Logger.Verbose("Task folderTaskFolder.Path ");
                // If the lookup throws, for example when the task is absent, the error is logged
                // and nothing is changed or registered.
                pcHealthTask = TaskFolder.GetTask(TaskName);
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return;
            }

            var taskDefinition = pcHealthTask.Definition;

            switch (TaskData.TaskFrequency)
            {
                case TaskFrequency.Disable:
                    // Disabling only clears the enabled flag, so existing triggers and settings
                    // stay as they were; the definition is still re-registered below.
                    taskDefinition.Settings.Enabled = false;
                    break;
                default:
                    taskDefinition.Settings.Enabled = true;
                    // The old triggers are removed so that the single trigger created below
                    // becomes the only schedule.
                    taskDefinition.Triggers.Clear();
                    taskDefinition.Settings.DisallowStartIfOnBatteries = true;
                    taskDefinition.Settings.StopIfGoingOnBatteries = true;
                    taskDefinition.Principal.RunLevel = TaskRunLevel;
                    // The start boundary is today's midnight plus TimeOfDay, so 02:30 gives today
                    // at 02:30. It is formatted with the invariant culture so the string does not
                    // vary with the machine's regional settings.
                    var startDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day).Add(TimeOfDay);
                    string dateBoundary = startDate.ToString(TaskSchedulerDateTimeFormat, CultureInfo.InvariantCulture);

                    switch (TaskFrequency)
                    {
                        case TaskFrequency.Daily:
                            var dailyTaskTrigger = taskDefinition.Triggers.Create(TaskScheduler._TASK_TRIGGER_TYPE2.TASK_TRIGGER_DAILY) as TaskScheduler.IDailyTrigger;
                            dailyTaskTrigger.StartBoundary = dateBoundary;
                            dailyTaskTrigger.DaysInterval = 1;
                            break;
                        case TaskFrequency.Weekly:
                            var weekTaskTrigger = taskDefinition.Triggers.Create(TaskScheduler._TASK_TRIGGER_TYPE2.TASK_TRIGGER_WEEKLY) as TaskScheduler.IWeeklyTrigger;
                            weekTaskTrigger.StartBoundary = dateBoundary;
                            weekTaskTrigger.WeeksInterval = 1;
                            // DaysOfWeek is a bit mask with one bit per day, so the day value is
                            // shifted into place; for example, 3 gives 1 << 3 = 8.
                            weekTaskTrigger.DaysOfWeek = Convert.ToInt16(1 << (int)DayOfWeek);
                            break;
                        default:
                            // Any other frequency throws before registration, which leaves the
                            // stored task unchanged.
                            throw new ArgumentOutOfRangeException("TaskFrequency");
                    }
                    break;
            }
            // Create-or-update overwrites the task under the same name, and it runs as System
            // through the service-account logon type with no password.
            TaskFolder.RegisterTaskDefinition(TaskName, taskDefinition, (int)TaskScheduler._TASK_CREATION.TASK_CREATE_OR_UPDATE, "System", null, TaskScheduler._TASK_LOGON_TYPE.TASK_LOGON_SERVICE_ACCOUNT, string.Empty);
        }

        public override void UnScheduleTask()
        {
        }

        public override bool CheckTaskSignature()
        {
            return true;
        }

        public override void SaveTaskSignDetails()
        {
        }
    }
}
