/*
 * Abstract base for a scheduled maintenance task: it keeps the TaskData and logger handed to it,
 * answers the requested schedule from that TaskData, and leaves reading the actual schedule,
 * scheduling, running and watching for changes to subclasses.
 */
using System;
using Intel.SBA.ServiceManager.Common;
using Intel.SBA.Utils;

namespace Intel.SBA.PCHealthCenter.Common
{
    public abstract class HealthCenterTaskBase : IDisposable
    {
        protected HealthCenterTaskBase(TaskData taskData, ILogger logger)
        {
            TaskData = taskData;
            Logger = logger;
        }

        /// <summary>
        /// A public delegate field, not an event; a test sets it and expects the task's name when
        /// watched settings change.
        /// </summary>
        public Action<string> TaskUpdateEvent;

        public string Name
        {
            get { return TaskData.Name; }
        }

        public TaskFrequency TaskFrequency
        {
            get { return TaskData.TaskFrequency; }
        }

        public DayOfWeek DayOfWeek
        {
            get { return TaskData.DayOfWeek; }
        }

        public TimeSpan TimeOfDay
        {
            get { return TaskData.TimeOfDay; }
        }

        public abstract DateTime LastTimeTaskRun { get; }

        public abstract DateTime NextTimeScheduled { get; }

        public abstract bool IsConfigurationConsistent { get; }

        public abstract bool Enabled { get; }

        public abstract bool IsTaskRunning { get; }

        public abstract bool Running { get; }

        /// <summary>
        /// Held by reference, so later edits to the caller's TaskData change what Name and the
        /// schedule properties return.
        /// </summary>
        protected TaskData TaskData { get; private set; }

        protected ILogger Logger { get; private set; }

        public abstract void ScheduleTask();

        public abstract bool Run();

        public abstract void StartWatchingForUpdates();

        public abstract void StopWatchingForUpdates();

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Empty here; subclasses override it to release what they hold.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
