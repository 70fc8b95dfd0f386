/*
 * Puts the two machine-changing actions, setting a scheduled task's enabled flag and stopping a
 * service, behind ISystemHelper, which TaskHelper and WinPrivacy call.
 */
using System.Runtime.Versioning;
using System.ServiceProcess;
using static Vanara.PInvoke.TaskSchd;

namespace SelnoVel.Helper
{
    public interface ISystemHelper
    {
        public bool SetTaskState(IRegisteredTask task, bool taskState);
        public void StopService(ServiceController service);
        
    }
    [SupportedOSPlatform("windows")]
    public class SystemHelper :  ISystemHelper
    {
        /// <summary>
        /// Disable or enable registered task from task scheduler
        /// </summary>
        /// <param name="task"></param>
        /// <param name="taskState"></param>
        /// <returns>enabled state</returns>
        public bool SetTaskState(IRegisteredTask task, bool taskState)
        {
            // The assignment expression yields taskState itself; the task is not read back.
            return task.Enabled = taskState;
        }

        public void StopService(ServiceController service)
        {
            // A service that refuses stopping is left alone silently, and Stop returns without
            // waiting for the Stopped status.
            if (service.CanStop)
            {
                service.Stop();
            }
        }

    }
    
}
