// Stand-in for the Windows Update Agent (wuapi.dll), which only Windows has.
using System;
using System.Runtime.InteropServices;

namespace WUApiLib
{
    public enum AutomaticUpdatesNotificationLevel
    {
        aunlDisabled = 1,
        aunlScheduledInstallation = 4
    }

    // 1 to 7 are every Sunday to every Saturday
    public enum AutomaticUpdatesScheduledInstallationDay
    {
        ausidEveryDay = 0
    }

    public class AutomaticUpdatesSettings
    {
        private static AutomaticUpdatesSettings _machine = new AutomaticUpdatesSettings();

        public AutomaticUpdatesNotificationLevel NotificationLevel { get; set; }

        public AutomaticUpdatesScheduledInstallationDay ScheduledInstallationDay { get; set; }

        public int ScheduledInstallationTime { get; set; }

        // set by a test as the machine's policy
        public static bool ReadOnlyPolicy { get; set; }

        public bool ReadOnly
        {
            get { return ReadOnlyPolicy; }
        }

        public void Save()
        {
            _machine = (AutomaticUpdatesSettings)MemberwiseClone();
        }

        public void Refresh()
        {
            NotificationLevel = _machine.NotificationLevel;
            ScheduledInstallationDay = _machine.ScheduledInstallationDay;
            ScheduledInstallationTime = _machine.ScheduledInstallationTime;
        }
    }

    public class AutomaticUpdatesResults
    {
        public object LastInstallationSuccessDate { get; set; }

        public object LastSearchSuccessDate { get; set; }
    }

    public class AutomaticUpdatesClass
    {
        private static readonly AutomaticUpdatesResults _results = new AutomaticUpdatesResults();
        private static bool _serviceEnabled = true;

        public AutomaticUpdatesClass()
        {
            Settings.Refresh();
        }

        public AutomaticUpdatesSettings Settings { get; } = new AutomaticUpdatesSettings();

        public AutomaticUpdatesResults Results
        {
            get { return _results; }
        }

        // set off by a test, as a stopped service
        public bool ServiceEnabled
        {
            get { return _serviceEnabled; }
            // Windows offers this property read-only.
            set { _serviceEnabled = value; }
        }

        public void EnableService()
        {
            _serviceEnabled = true;
        }

        /// <summary>
        /// Stamps the search time at once here; Windows only starts detection, and results change
        /// when it finishes.
        /// </summary>
        public void DetectNow()
        {
            if (!_serviceEnabled)
            {
                throw new COMException("Automatic Updates was unable to service incoming requests.", unchecked((int)0x8024A000));
            }
            _results.LastSearchSuccessDate = DateTime.UtcNow;
        }
    }
}
