/*
 * Hosted, disposable scheduler. It runs actions periodically or once after a delay, and keyed
 * tasks can be cancelled by key.
 */
using Microsoft.Extensions.Hosting;
using System;
using System.Threading.Tasks;

namespace ATTray.Components
{
    public interface ITaskScheduler : IDisposable, IHostedService
    {
        void ScheduleTask(Action task, long dueTime, long period);

        Task ScheduleTaskAsync(string key, TimeSpan dueTime, TimeSpan period, Action task);

        Task ScheduleDelayedTaskAsync(string key, TimeSpan delayTime, Action task);

        Task CancelTaskAsync(string key);
    }
}
