/*
 * For a weekly WindowsUpdate and a daily WindowsMaintenance TaskData, has the factory build each
 * task, schedules it, and prints its consistency, next time, the result of Run and the last run
 * time.
 */
using System;
using System.Diagnostics;
using Intel.SBA.PCHealthCenter.Common;
using Intel.SBA.ServiceManager.Common;
using Intel.SBA.Utils;

namespace Intel.SBA.PCHealthCenter.Example
{
    internal static class Program
    {
        private static void Main()
        {
            // Sends the logger's Trace output to the console.
            Trace.Listeners.Add(new ConsoleTraceListener());
            Show(new TaskData { Name = "WindowsUpdate", TaskFrequency = TaskFrequency.Weekly, DayOfWeek = DayOfWeek.Wednesday, TimeOfDay = TimeSpan.FromHours(3.0d) });
            Show(new TaskData { Name = "WindowsMaintenance", TaskFrequency = TaskFrequency.Daily, TimeOfDay = TimeSpan.FromHours(2.5d) });
        }

        private static void Show(TaskData taskData)
        {
            using (var task = HealthCenterTaskFactory.CreateTask(taskData, SbaLogger.Instance))
            {
                task.ScheduleTask();
                // C# evaluates arguments left to right, so the next time is read before Run and
                // the last run time after it.
                Console.WriteLine(string.Format("{0}: consistent {1}, next {2}, run {3}, last run {4}", task.Name, task.IsConfigurationConsistent, task.NextTimeScheduled, task.Run(), task.LastTimeTaskRun));
            }
        }
    }
}
