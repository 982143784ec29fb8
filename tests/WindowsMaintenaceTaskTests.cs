/*
 * xUnit tests for the WindowsMaintenance task, checked against the registered scheduler task:
 * WinSAT under Maintenance from Windows 7 on, otherwise Manual Maintenance under TaskScheduler.
 * Tasks come from the factory through TestTasks, which also counts logged errors. The registered
 * tasks are shared by every test, so the test that deletes one registers its definition again in
 * finally.
 */
using System;
using System.IO;
using Intel.SBA.ServiceManager.Common;
using Intel.SBA.Utils;
using TaskScheduler;
using Xunit;

namespace Intel.SBA.PCHealthCenter.Common.Tests
{
    public class WindowsMaintenaceTaskTests
    {
        /// <summary>
        /// A non-Windows host reports version 0, so it takes the pre-Windows 7 names.
        /// </summary>
        private static readonly bool Win7 = WindowsVersion.Version >= OsVersion.Win7;
        private static readonly string TaskName = Win7 ? "WinSAT" : "Manual Maintenance";
        private readonly TestTasks _tasks = new TestTasks();
        private readonly ITaskFolder _folder;

        public WindowsMaintenaceTaskTests()
        {
            var taskService = new TaskSchedulerClass();
            taskService.Connect();
            _folder = taskService.GetFolder(Win7 ? @"\Microsoft\Windows\Maintenance" : @"\Microsoft\Windows\TaskScheduler");
        }

        [Fact]
        public void ScheduleTaskRegistersOneTriggerOrDisables()
        {
            var timeOfDay = new TimeSpan(4, 30, 0);
            _tasks.Create("WindowsMaintenance", TaskFrequency.Weekly, DayOfWeek.Friday, timeOfDay).ScheduleTask();
            var definition = _folder.GetTask(TaskName).Definition;
            // The scheduled definition must be enabled and must neither start nor keep running on
            // battery.
            Assert.True(definition.Settings.Enabled && definition.Settings.DisallowStartIfOnBatteries && definition.Settings.StopIfGoingOnBatteries);
            Assert.Equal(_TASK_RUNLEVEL.TASK_RUNLEVEL_HIGHEST, definition.Principal.RunLevel);
            var weeklyTrigger = Assert.IsType<IWeeklyTrigger>(Assert.Single(definition.Triggers));
            // Friday is 5 in DayOfWeek, so its bit is 1 << 5 = 32.
            Assert.Equal(32, weeklyTrigger.DaysOfWeek);
            // Only the time part of the boundary is checked, not its date.
            Assert.EndsWith("T04:30:00", weeklyTrigger.StartBoundary);

            _tasks.Create("WindowsMaintenance", TaskFrequency.Daily, DayOfWeek.Friday, timeOfDay).ScheduleTask();
            // Rescheduling the same task daily must leave a daily trigger first.
            Assert.IsType<IDailyTrigger>(_folder.GetTask(TaskName).Definition.Triggers[1]);
            var disabled = _tasks.Create("WindowsMaintenance", TaskFrequency.Disable, DayOfWeek.Friday, timeOfDay);
            disabled.ScheduleTask();
            Assert.False(disabled.Enabled);
            // Disable is consistent once the definition is disabled, with no trigger check.
            Assert.True(disabled.IsConfigurationConsistent);
        }

        [Fact]
        public void ReportsFromTheRegisteredTaskWhetherWatchedOrNot()
        {
            // Two days ahead, so the weekday is never today and the next run is exactly that date;
            // from a Monday this is Wednesday at 5:15.
            var day = DateTime.Today.AddDays(2.0d);
            var timeOfDay = new TimeSpan(5, 15, 0);
            var task = _tasks.Create("WindowsMaintenance", TaskFrequency.Weekly, day.DayOfWeek, timeOfDay);
            task.ScheduleTask();
            task.StartWatchingForUpdates();
            task.StopWatchingForUpdates();
            Assert.True(task.IsConfigurationConsistent && task.Enabled);
            // An unscheduled task for the following weekday reads the same registered definition,
            // whose bit is for day, so it reports inconsistent.
            Assert.False(_tasks.Create("WindowsMaintenance", TaskFrequency.Weekly, day.AddDays(1.0d).DayOfWeek, timeOfDay).IsConfigurationConsistent);
            Assert.Equal(day.Add(timeOfDay), task.NextTimeScheduled);
        }

        [Fact]
        public void RunRunsTheRegisteredTaskAndAMissingTaskIsLogged()
        {
            // Never scheduled: Run acts on whatever is registered under the name.
            var task = _tasks.Create("WindowsMaintenance", TaskFrequency.Daily, DayOfWeek.Monday, TimeSpan.Zero);
            var before = DateTime.Now;
            Assert.True(task.Run());
            Assert.InRange(task.LastTimeTaskRun, before, DateTime.Now);

            // Kept so finally can register the deleted task again.
            var definition = _folder.GetTask(TaskName).Definition;
            _folder.DeleteTask(TaskName, 0);
            try
            {
                task.ScheduleTask();
                // After ScheduleTask the task is still expected to be missing.
                Assert.Throws<FileNotFoundException>(() => _folder.GetTask(TaskName));
                Assert.False(task.Run());
                // The failed Run logs one of the two errors expected in total.
                Assert.Equal(2, _tasks.Errors);
            }
            finally
            {
                // Restores the task even if an assertion failed, since every test reads the same
                // registry.
                _folder.RegisterTaskDefinition(TaskName, definition, (int)_TASK_CREATION.TASK_CREATE_OR_UPDATE, null, null, _TASK_LOGON_TYPE.TASK_LOGON_SERVICE_ACCOUNT, null);
            }
        }

        [Fact]
        public void FactoryRefusesAnUnknownTask()
        {
            Assert.Throws<ArgumentException>(() => _tasks.Create("Defragment", TaskFrequency.Daily, DayOfWeek.Monday, TimeSpan.Zero));
        }
    }

    /// <summary>
    /// Logger that only counts errors, plus a factory shortcut passing itself as the logger.
    /// </summary>
    internal class TestTasks : ILogger
    {
        public int Errors { get; private set; }

        public HealthCenterTaskBase Create(string name, TaskFrequency taskFrequency, DayOfWeek dayOfWeek, TimeSpan timeOfDay)
        {
            var taskData = new TaskData { Name = name, TaskFrequency = taskFrequency, DayOfWeek = dayOfWeek, TimeOfDay = timeOfDay };
            return HealthCenterTaskFactory.CreateTask(taskData, this);
        }

        public void Verbose(string message)
        {
        }

        public void Error(Exception exception)
        {
            Errors++;
        }

        public void Error(string message)
        {
            Errors++;
        }
    }
}
