/*
 * Plain data for a requested schedule and the frequencies it may ask for.
 */
using System;

namespace Intel.SBA.ServiceManager.Common
{
    public class TaskData
    {
        public string Name { get; set; }

        public TaskFrequency TaskFrequency { get; set; }

        public DayOfWeek DayOfWeek { get; set; }

        public TimeSpan TimeOfDay { get; set; }
    }

    public enum TaskFrequency
    {
        /// <summary>
        /// Being 0, Disable is what a TaskData whose frequency was never set asks for.
        /// </summary>
        Disable,
        Daily,
        Weekly
    }

    public enum EventState
    {
    }
}
