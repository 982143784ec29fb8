/*
 * Maps a TaskData's Name to its task class by exact, case-sensitive match, passing the data and
 * logger on; any other name, null included, throws ArgumentException naming the taskData
 * parameter.
 */
using System;
using Intel.SBA.ServiceManager.Common;
using Intel.SBA.Utils;

namespace Intel.SBA.PCHealthCenter.Common
{
    public static class HealthCenterTaskFactory
    {
        public static HealthCenterTaskBase CreateTask(TaskData taskData, ILogger logger)
        {
            switch (taskData.Name)
            {
                case "WindowsUpdate":
                    return new WindowsUpdateTask(taskData, logger);
                case "WindowsMaintenance":
                    return new WindowsMaintenaceTask(taskData, logger);
                default:
                    throw new ArgumentException(string.Format("There is no task named {0}.", taskData.Name), "taskData");
            }
        }
    }
}
