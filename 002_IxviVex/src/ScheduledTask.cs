using System.Diagnostics;
using Microsoft.Win32.TaskScheduler;

namespace IxviVex
{
    /// <summary>
    /// The Windows scheduled task that runs the importer, through the TaskScheduler package.
    /// Stop also disables the task and Start enables it again, so the task's state tells which
    /// of the two the task button offers next.
    /// </summary>
    public static class ScheduledTask
    {
        public static void OpenTaskScheduler()
        {
            Process.Start("taskschd.msc");
        }

        /// <summary>
        /// Creates the task in folderPath (the root folder when blank), or replaces one of the same name.
        /// </summary>
        public static void CreateScheduledTask(string folderPath, string taskName, string description, Trigger trigger, Action action, bool highestPrivileges)
        {
            using (TaskService ts = new TaskService())
            {
                TaskDefinition td = ts.NewTask();
                td.RegistrationInfo.Description = description;
                td.Triggers.Add(trigger);
                td.Actions.Add(action);
                td.Principal.RunLevel = highestPrivileges ? TaskRunLevel.Highest : TaskRunLevel.LUA;
                TaskFolder folder = string.IsNullOrWhiteSpace(folderPath) ? ts.RootFolder : ts.GetFolder(folderPath);
                folder.RegisterTaskDefinition(taskName, td);
            }
        }

        public static void StartScheduledTask(string taskName)
        {
            using (TaskService ts = new TaskService())
            {
                Task task = ts.GetTask(taskName);
                task.Enabled = true;
                task.Run();
            }
        }

        public static void StopScheduledTask(string taskName)
        {
            using (TaskService ts = new TaskService())
            {
                Task task = ts.GetTask(taskName);
                task.Stop();
                task.Enabled = false;
            }
        }

        /// <summary>
        /// The task's state, or null when there is no task of that name.
        /// </summary>
        public static TaskState? GetScheduledTaskState(string taskName)
        {
            using (TaskService ts = new TaskService())
            {
                return ts.GetTask(taskName)?.State;
            }
        }
    }
}
