/*
 * xUnit tests that check the WindowsUpdate task against Automatic Updates settings and results.
 * ScheduleTask is checked by reading the settings anew. The machine is changed through _machine,
 * whose results, service flag and saved settings are static in the stub and so shared with every
 * task and test; tests that change the policy or the service put it back.
 */
using System;
using System.Threading.Tasks;
using Intel.SBA.Common.Configuration;
using Intel.SBA.ServiceManager.Common;
using WUApiLib;
using Xunit;

namespace Intel.SBA.PCHealthCenter.Common.Tests
{
    public class WindowsUpdateTaskTests
    {
        private readonly AutomaticUpdatesClass _machine = new AutomaticUpdatesClass();

        private static HealthCenterTaskBase CreateTask(TaskFrequency taskFrequency, DayOfWeek dayOfWeek, int hour)
        {
            return new TestTasks().Create("WindowsUpdate", taskFrequency, dayOfWeek, TimeSpan.FromHours(hour));
        }

        [Fact]
        public void ScheduleTaskSavesTheMachinesSettings()
        {
            // Service stopped first; scheduling is expected to turn it back on.
            _machine.ServiceEnabled = false;
            CreateTask(TaskFrequency.Weekly, DayOfWeek.Tuesday, 5).ScheduleTask();
            var settings = new AutomaticUpdatesClass().Settings;
            Assert.True(_machine.ServiceEnabled);
            Assert.Equal(AutomaticUpdatesNotificationLevel.aunlScheduledInstallation, settings.NotificationLevel);
            // Tuesday is 2 in DayOfWeek and is expected as 3, one more, since the day values run 1
            // to 7 from Sunday.
            Assert.Equal(3, (int)settings.ScheduledInstallationDay);
            Assert.Equal(5, settings.ScheduledInstallationTime);

            CreateTask(TaskFrequency.Daily, DayOfWeek.Tuesday, 5).ScheduleTask();
            // Refresh rereads saved values; a settings object keeps what it read when created.
            settings.Refresh();
            Assert.Equal(AutomaticUpdatesScheduledInstallationDay.ausidEveryDay, settings.ScheduledInstallationDay);
            CreateTask(TaskFrequency.Disable, DayOfWeek.Tuesday, 5).ScheduleTask();
            settings.Refresh();
            Assert.Equal(AutomaticUpdatesNotificationLevel.aunlDisabled, settings.NotificationLevel);
        }

        [Fact]
        public void ReadOnlySettingsRefuseAScheduleButNotDisable()
        {
            // Static policy, reset in finally so other tests see writable settings.
            AutomaticUpdatesSettings.ReadOnlyPolicy = true;
            try
            {
                var task = CreateTask(TaskFrequency.Weekly, DayOfWeek.Monday, 5);
                Assert.False(task.Enabled);
                // A schedule under a read-only policy must fail with a message naming the
                // application.
                Assert.Contains(GlobalApplicationInfo.PcHealthAppName, Assert.Throws<InvalidOperationException>(() => task.ScheduleTask()).Message);
                // Disabling under the same policy must not throw.
                CreateTask(TaskFrequency.Disable, DayOfWeek.Monday, 5).ScheduleTask();
            }
            finally
            {
                AutomaticUpdatesSettings.ReadOnlyPolicy = false;
            }
        }

        [Fact]
        public void ReportsTheScheduleAndTheLaterOfSearchAndInstallation()
        {
            var day = DateTime.Today.AddDays(2.0d);
            var task = CreateTask(TaskFrequency.Weekly, day.DayOfWeek, 5);
            task.ScheduleTask();
            Assert.True(task.IsConfigurationConsistent && task.Enabled);
            // Asking hour 6 against the saved hour 5 is inconsistent, so the report comes from the
            // machine, not from this TaskData.
            Assert.False(CreateTask(TaskFrequency.Weekly, day.DayOfWeek, 6).IsConfigurationConsistent);
            // Two days ahead, so the next install is that date at 05:00 whatever the current time.
            Assert.Equal(day.AddHours(5.0d), task.NextTimeScheduled);
            Assert.False(task.Running || task.IsTaskRunning);

            var installed = new DateTime(2026, 12, 1, 3, 0, 0, DateTimeKind.Utc);
            _machine.Results.LastInstallationSuccessDate = null;
            _machine.Results.LastSearchSuccessDate = null;
            // No search and no install date yields DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, task.LastTimeTaskRun);
            _machine.Results.LastInstallationSuccessDate = installed;
            _machine.Results.LastSearchSuccessDate = installed.AddDays(-1.0d);
            // The later of the two, in local time: the install wins over a search a day earlier,
            // and a search a day later wins over the install.
            Assert.Equal(installed.ToLocalTime(), task.LastTimeTaskRun);
            _machine.Results.LastSearchSuccessDate = installed.AddDays(1.0d);
            Assert.Equal(installed.AddDays(1.0d).ToLocalTime(), task.LastTimeTaskRun);
        }

        [Fact]
        public void RunDetectsNowUnlessTheServiceIsOff()
        {
            var task = CreateTask(TaskFrequency.Daily, DayOfWeek.Monday, 5);
            var before = DateTime.Now;
            Assert.True(task.Run());
            // The stub stamps the search time when Run detects, so the last run falls inside the
            // interval.
            Assert.InRange(task.LastTimeTaskRun, before, DateTime.Now);
            _machine.ServiceEnabled = false;
            // A stopped service is expected to make Run return false rather than throw.
            Assert.False(task.Run());
            _machine.ServiceEnabled = true;
        }

        [Fact]
        public async Task WatchingRefreshesTheSettingsAndNamesTheTask()
        {
            using (var task = CreateTask(TaskFrequency.Daily, DayOfWeek.Monday, 5))
            {
                task.ScheduleTask();
                _machine.Settings.ScheduledInstallationTime = 6;
                _machine.Settings.Save();
                // Expected still consistent although hour 6 is saved; only after the update event
                // must the task see the change.
                Assert.True(task.IsConfigurationConsistent);

                var updated = new TaskCompletionSource<string>();
                // TrySetResult lets repeated events pass without throwing.
                task.TaskUpdateEvent = taskName => updated.TrySetResult(taskName);
                task.StartWatchingForUpdates();
                // Waits at most 40 seconds for the event, which must carry the task's name; a
                // timeout fails the test.
                Assert.Equal("WindowsUpdate", await updated.Task.WaitAsync(TimeSpan.FromSeconds(40.0d)));
                Assert.False(task.IsConfigurationConsistent);
            }
        }
    }
}
