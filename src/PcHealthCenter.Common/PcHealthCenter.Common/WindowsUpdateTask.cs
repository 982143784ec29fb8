/*
 * Maps the task's frequency, day and hour onto the Windows Automatic Updates settings through the
 * WUApiLib object created in the constructor. ScheduleTask writes the notification level, install
 * day and hour and then saves them. IsConfigurationConsistent reads the same settings back and
 * compares them with the task. LastTimeTaskRun, NextTimeScheduled and Running derive times from
 * the update results and settings. StartWatchingForUpdates runs a timer that refreshes the
 * settings and raises TaskUpdateEvent, and a static lock shared by all instances serializes
 * starting, stopping and disposing that timer.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Intel.SBA.Common.Configuration;
using Intel.SBA.ServiceManager.Common;
using Intel.SBA.Utils;
using WUApiLib;

namespace Intel.SBA.PCHealthCenter.Common
{
    internal class WindowsUpdateTask : HealthCenterTaskBase
    {
        /// <summary>
        /// Because the lock is static, one instance starting or stopping its timer blocks every
        /// other instance doing the same.
        /// </summary>
        private static readonly object _locker = new object();
        /// <summary>
        /// Running reports true during this window after the computed install time.
        /// </summary>
        private static readonly TimeSpan MinutesToWaitBeforeUpdateStarts = TimeSpan.FromMinutes(5.0d);
        private readonly AutomaticUpdatesClass _automaticUpdates;
        private Timer _watcher;
        private bool _disposed;

        public WindowsUpdateTask(TaskData taskData, ILogger logger)
            : base(taskData, logger)
        {
            _automaticUpdates = new AutomaticUpdatesClass();
        }

        public override DateTime LastTimeTaskRun
        {
            get
            {
                try
                {
                    // The value stays MinValue when neither date is a DateTime, and MinValue is
                    // then returned.
                    var lastTime = DateTime.MinValue;

                    // get the time of last successful download & install
                    if ((_automaticUpdates.Results.LastInstallationSuccessDate != null) &&
                        (_automaticUpdates.Results.LastInstallationSuccessDate.GetType() == typeof(DateTime)))
                    {
                        lastTime = (DateTime)_automaticUpdates.Results.LastInstallationSuccessDate;
                    }

                    // check if there was a more updated check for updates
                    if ((_automaticUpdates.Results.LastSearchSuccessDate != null) &&
                        (_automaticUpdates.Results.LastSearchSuccessDate.GetType() == typeof(DateTime)))
                    {
                        // The result is the later of the two dates. For example, an install on the
                        // 1st and a search on the 5th gives the 5th. When the install date is
                        // absent or not a DateTime, lastTime is still MinValue, so the search date
                        // wins.
                        lastTime = ((_automaticUpdates.Results.LastInstallationSuccessDate != null) &&
                            (lastTime.CompareTo(_automaticUpdates.Results.LastSearchSuccessDate) > 0)) ? lastTime : (DateTime)_automaticUpdates.Results.LastSearchSuccessDate;
                    }

                    // MinValue is returned unconverted. Any other value goes through ToLocalTime,
                    // which treats a value of unspecified kind as UTC.
                    return lastTime.CompareTo(DateTime.MinValue) == 0 ? lastTime : lastTime.ToLocalTime();
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                    return DateTime.MinValue;
                }
            }
        }

        public override DateTime NextTimeScheduled
        {
            get
            {
                try
                {
                    var currentTime = DateTime.Now;
                    var scheduleInstallationTime = new DateTime(currentTime.Year, currentTime.Month, currentTime.Day);
                    // ScheduledInstallationTime is a whole hour, so the candidate time is today at
                    // that hour.
                    scheduleInstallationTime = scheduleInstallationTime.AddHours(_automaticUpdates.Settings.ScheduledInstallationTime);

                    if (_automaticUpdates.Settings.ScheduledInstallationDay == AutomaticUpdatesScheduledInstallationDay.ausidEveryDay)
                    {
                        // time already passed today so we run in the next day
                        if (scheduleInstallationTime.CompareTo(currentTime) <= 0)
                        {
                            scheduleInstallationTime = scheduleInstallationTime.AddDays(1.0d);
                        }
                    }
                    else
                    {
                        // how many days do we have to add to the current date to reach one in which install is scheduled
                        var increaseInDays = (7 + (int)_automaticUpdates.Settings.ScheduledInstallationDay - 1 - (int)currentTime.DayOfWeek) % 7;

                        // move scheduled time in the future in order to reach the desired day
                        scheduleInstallationTime = scheduleInstallationTime.AddDays(increaseInDays);

                        // already passed today so move it with one week
                        if (scheduleInstallationTime.CompareTo(currentTime) <= 0)
                        {
                            // A scheduled day of today whose hour has passed gives 0 extra days
                            // above, so the result is pushed to the same day next week.
                            scheduleInstallationTime = scheduleInstallationTime.AddDays(7.0d);
                        }
                    }

                    return scheduleInstallationTime;
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                    return DateTime.MinValue;
                }
            }
        }

        public override bool IsConfigurationConsistent
        {
            get
            {
                try
                {
                    bool consistent = true;
                    // Every check is combined with AND, so any single mismatch makes the whole
                    // result false.
                    consistent &= _automaticUpdates.ServiceEnabled;
                    consistent &= (_automaticUpdates.Settings.NotificationLevel == AutomaticUpdatesNotificationLevel.aunlScheduledInstallation);

                    if (TaskFrequency == TaskFrequency.Daily)
                    {
                        consistent &= (_automaticUpdates.Settings.ScheduledInstallationDay == AutomaticUpdatesScheduledInstallationDay.ausidEveryDay);
                    }
                    if (TaskFrequency == TaskFrequency.Weekly)
                    {
                        // Subtracting one converts the update day to DayOfWeek numbering; for
                        // example, setting 2 matches DayOfWeek 1.
                        consistent &= (((int)_automaticUpdates.Settings.ScheduledInstallationDay - 1) == (int)DayOfWeek);
                    }
                    // Only the hour is compared, so a TimeOfDay of 02:45 matches a setting of 2.
                    consistent &= (_automaticUpdates.Settings.ScheduledInstallationTime == TimeOfDay.Hours);

                    return consistent;
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                    return false;
                }
            }
        }

        public override void ScheduleTask()
        {
            if (!Enabled)
            {
                // When the settings are read-only, a request to disable is ignored, while any
                // other frequency fails with a localized message that names the application.
                if (TaskFrequency == TaskFrequency.Disable)
                {
                    return;
                }
                throw new InvalidOperationException(string.Format(LocalizedMessages.GetMessage(MessagesId.CannotSaveManageUpdatesEnableTask), GlobalApplicationInfo.PcHealthAppName));
            }

            if (!_automaticUpdates.ServiceEnabled)
            {
                _automaticUpdates.EnableService();
            }

            // Scheduled installation is set first for every frequency; the Disable case below
            // overwrites it with the disabled level.
            _automaticUpdates.Settings.NotificationLevel = AutomaticUpdatesNotificationLevel.aunlScheduledInstallation;

            switch (TaskFrequency)
            {
                case TaskFrequency.Disable:
                    _automaticUpdates.Settings.NotificationLevel = AutomaticUpdatesNotificationLevel.aunlDisabled;
                    break;
                case TaskFrequency.Daily:
                    _automaticUpdates.Settings.ScheduledInstallationDay = AutomaticUpdatesScheduledInstallationDay.ausidEveryDay;
                    break;
                case TaskFrequency.Weekly:
                    // Shifts DayOfWeek up by one into the update-day numbering, where 0 is every
                    // day; for example, Sunday 0 becomes 1.
                    _automaticUpdates.Settings.ScheduledInstallationDay = (AutomaticUpdatesScheduledInstallationDay)((int)DayOfWeek + 1);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Minutes in TimeOfDay are dropped because the setting holds only an hour.
            _automaticUpdates.Settings.ScheduledInstallationTime = TimeOfDay.Hours;

            // The changes made above take effect only once Save is called.
            _automaticUpdates.Settings.Save();            
        }

        public override bool Enabled
        {
            get
            {
                try
                {
                    // Read-only settings mean the schedule cannot be changed. A failure to read
                    // them also counts as disabled, which makes ScheduleTask throw or return.
                    return !_automaticUpdates.Settings.ReadOnly;
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                    return false;
                }
            }
        }

        public override void StartWatchingForUpdates()
        {
            lock (_locker)
            {
                // Any existing timer is disposed first so a restart never leaves two timers
                // running. The nested lock is fine because Monitor locks are reentrant for the
                // same thread.
                StopWatchingForUpdates();

                // The callback runs on a thread-pool thread without holding _locker, and it raises
                // the event even when the refresh failed.
                _watcher = new Timer(
                    (o) =>
                    {
                        try
                        {
                            using (new RevertToSelfContext())
                            {
                                _automaticUpdates.Settings.Refresh();
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Error(e);
                        }
                        if (TaskUpdateEvent != null)
                        {
                            TaskUpdateEvent.Invoke(Name);
                        }
                    });

                // The timer is built without a schedule, and this call starts it with a first tick
                // after 30 seconds and then one every 30 seconds.
                _watcher.Change(30000, 30000);
            }
        }

        public override void StopWatchingForUpdates()
        {
            lock (_locker)
            {
                if (_watcher == null)
                {
                    return;
                }

                _watcher.Dispose();
                _watcher = null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            lock (_locker)
            {
                if (!_disposed)
                {
                    // The timer is disposed only on an explicit Dispose; the _disposed flag keeps
                    // a second call from repeating this.
                    if (disposing)
                    {
                        if (_watcher != null)
                        {
                            _watcher.Dispose();
                            _watcher = null;
                        }
                    }
                    _disposed = true;
                }
                // The base class is disposed on every call, inside the same lock.
                base.Dispose(disposing);
            }
        }

        public override bool IsTaskRunning
        {
            get { return false; }
        }

        public override bool Running
        {
            get
            {
                // when scheduled
                //  - if current time is past the expected one by less than the wait interval - one point is given by time
                //  - if wuauclt is running or the trusted installer - one point is given by running process

                var currentTime = DateTime.Now;
                var scheduledInstallationTime = new DateTime(currentTime.Year, currentTime.Month, currentTime.Day);
                // Unlike NextTimeScheduled, this never rolls forward past today, so a weekly day
                // later in the week yields a future time and fails the time test below.
                scheduledInstallationTime = scheduledInstallationTime.AddHours(_automaticUpdates.Settings.ScheduledInstallationTime);

                if (_automaticUpdates.Settings.ScheduledInstallationDay != AutomaticUpdatesScheduledInstallationDay.ausidEveryDay)
                {
                    // how many days do we have to add to the current date to reach one in which install is scheduled
                    var increaseInDays = (7 + (int)_automaticUpdates.Settings.ScheduledInstallationDay - 1 - (int)currentTime.DayOfWeek) % 7;

                    // move scheduled time in the future in order to reach the desired day
                    scheduledInstallationTime = scheduledInstallationTime.AddDays(increaseInDays);
                }

                var timeDifference = currentTime.Subtract(scheduledInstallationTime);
                // For example, with an install time of 03:00 today, 03:04 returns true, while
                // 03:06 falls through to the process check.
                if ((currentTime > scheduledInstallationTime) && (timeDifference < MinutesToWaitBeforeUpdateStarts))
                {
                    return true;
                }

                // Process names are given without the .exe extension, and either process running
                // counts as an install in progress.
                return Process.GetProcessesByName("Wuauclt").Length != 0 || Process.GetProcessesByName("TrustedInstaller").Length != 0;
            }
        }

        public override bool Run()
        {
            try
            {
                // DetectNow only starts a detection, so true means the call succeeded, not that
                // updates were found or installed.
                _automaticUpdates.DetectNow();
                return true;
            }
            catch (Exception e)
            {
                // Unlike the other members, this path logs through the SbaLogger singleton rather
                // than the injected Logger.
                SbaLogger.Instance.Error("Unable to run task " + Name);
                SbaLogger.Instance.Error(e);
                return false;
            }
        }
    }
}
