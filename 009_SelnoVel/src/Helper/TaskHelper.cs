using System;
using System.Collections.Generic;
using static Vanara.PInvoke.TaskSchd;

namespace SelnoVel.Helper
{
    public static class TaskHelper
    {
        /// <summary>
        /// Get task information with given the task path and name
        /// </summary>
        /// <param name="_taskInfo">list of TaskInfo</param>
        /// <exception cref="ArgumentNullException">_taskInfo must not be null</exception>
        public static void GetTaskInformation(List<TaskInfo> _taskInfo)
        {
            if (_taskInfo == null) 
            { 
                throw new ArgumentNullException("_taskInfo", "_taskInfo is null"); 
            }

            TaskSchedulerClass schedulerClass = new TaskSchedulerClass();
            ITaskService schedulerInstance = (ITaskService)schedulerClass;
            
            // Type.Missing connects to the local scheduler as the current user.
            schedulerInstance.Connect(Type.Missing, Type.Missing, Type.Missing, Type.Missing);

            foreach (var task in _taskInfo)
            {
                // GetFolder throws on a path that does not exist. Callers catch
                // DirectoryNotFoundException and FileNotFoundException, and the remaining tasks in
                // the list are then left unread.
                ITaskFolder taskfolder = schedulerInstance.GetFolder(task.Path);
                // Hidden tasks are included, because they would otherwise be skipped by the
                // enumeration.
                foreach (IRegisteredTask reTask in taskfolder.GetTasks(TASK_ENUM_FLAGS.TASK_ENUM_HIDDEN))
                {

                    if (reTask.Name.Equals(task.Name))
                    {
                        task.Default = reTask.State;
                    }
                }
            }
        }
        /// <summary>
        /// Set task information with given the task path, name and state bool
        /// </summary>
        /// <param name="_systemHelper">ISystemHelper</param>
        /// <param name="_taskInfo">Liist of TaskInfo</param>
        /// <param name="_taskState">task Enabled state</param>
        /// <returns>Enabled state</returns>
        /// <exception cref="ArgumentNullException">_taskInfo and its memeber must not be null</exception>
        public static bool SetTaskInformation(ISystemHelper _systemHelper, List<TaskInfo> _taskInfo, bool _taskState)
        {
            if (_taskInfo == null)
            {
                throw new ArgumentNullException("_taskInfo", "_taskInfo is null");
            }

            bool isTaskSet = false;

            TaskSchedulerClass schedulerClass = new TaskSchedulerClass();
            ITaskService schedulerInstance = (ITaskService)schedulerClass;
            
            schedulerInstance.Connect(Type.Missing, Type.Missing, Type.Missing, Type.Missing);

            foreach (var task in _taskInfo)
            {
                if(task == null)
                {
                    throw new ArgumentNullException("_taskInfo", "_taskInfo member is null");
                }

                ITaskFolder taskfolder = schedulerInstance.GetFolder(task.Path);
                foreach (IRegisteredTask reTask in taskfolder.GetTasks(TASK_ENUM_FLAGS.TASK_ENUM_HIDDEN))
                {

                    if (reTask.Name.Equals(task.Name))
                    {
                        // The task's own OnState or OffState (by default disabled when protection
                        // is on, ready when off) decides whether it is enabled.
                        bool state = (_taskState ? task.OnState : task.OffState) != TASK_STATE.TASK_STATE_DISABLED;
                        isTaskSet = _systemHelper.SetTaskState(reTask, state);
                    }
                }

            }

            return isTaskSet;
        }
    }
}
