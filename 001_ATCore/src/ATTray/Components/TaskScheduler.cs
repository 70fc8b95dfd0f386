/*
 * Runs actions on System.Threading.Timer objects stored by string key, with a one-slot semaphore
 * guarding the dictionary. Scheduling under a key first cancels any timer already stored under it,
 * so a key has at most one live timer. ScheduleDelayedTaskAsync fires once, while
 * ScheduleTaskAsync repeats at its period. StopAsync and Dispose cancel the timers that are left.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;

namespace ATTray.Components
{
    public class TaskScheduler: ITaskScheduler
    {
        public TaskScheduler(ILogger<TaskScheduler> logger)
        {
            _logger = logger;
        }

        public void Dispose()
        {
            foreach (var timerKey in _timers.Keys)
            {
                _logger.LogError("Found unexpected task: " + timerKey + "!");
                _logger.LogError("FIXME: All tasks should be disposed in StopAsync()!");
                CancelTaskAsync(timerKey).Wait();
            }

            GC.SuppressFinalize(this);
        }

        public void ScheduleTask(Action task, long dueTime, long period)
        {
            // A fresh GUID key means these timers never replace each other, and since the key is
            // discarded they can be stopped only by StopAsync or Dispose.
            var loc_key = System.Guid.NewGuid().ToString();
            var loc_task = ScheduleTaskAsync(loc_key,
                                             TimeSpan.FromMilliseconds(dueTime),
                                             TimeSpan.FromMilliseconds(period),
                                             task);
            // Blocks the caller until the timer has been stored.
            loc_task.Wait();
        }

        public async Task ScheduleTaskAsync(string key, TimeSpan dueTime, TimeSpan period, Action task)
        {
            await CancelTaskAsync(key);

            await _timerSem.WaitAsync();
            try
            {
                // Another call under the same key may have stored its timer since the cancel above.
                if (_timers.TryGetValue(key, out var timer)) await timer.DisposeAsync();
                // The callback runs on a thread-pool thread; exceptions thrown by task are not
                // caught here.
                _timers[key] = new Timer(_ =>
                {
                    task();
                }, null, dueTime, period);
            }
            finally
            {
                _timerSem.Release();
            }
        }

        public async Task ScheduleDelayedTaskAsync(string key, TimeSpan delayTime, Action task)
        {
            // An infinite period makes the timer fire once after delayTime.
            await ScheduleTaskAsync(key, delayTime, Timeout.InfiniteTimeSpan, task);
        }

        public async Task CancelTaskAsync(string key)
        {
            await _timerSem.WaitAsync();
            try
            {
                if (_timers.TryGetValue(key, out var timer))
                {
                    // DisposeAsync completes once any running callback has finished, so after
                    // cancellation the action is no longer executing.
                    await timer.DisposeAsync();
                    _timers.Remove(key);
                }
            }
            finally
            {
                _timerSem.Release();
            }
        }

        // nothing to do with IHostedService, merely native implementation
        public Task StartAsync(CancellationToken cancellationToken)
        {
            // Timers start as soon as they are scheduled, so there is nothing to start here.
            return Task.CompletedTask;
        }

        // two different tasks, dispose could also be executed without stop if started not from IHostedService, stop can clear all timers even if they are rescheduled later on
        public async Task StopAsync(CancellationToken cancellationToken)
        {
            foreach (var key in _timers.Keys)
            {
                await CancelTaskAsync(key);
            }
        }

        private readonly ILogger<TaskScheduler> _logger;
        private readonly Dictionary<string, Timer> _timers = new Dictionary<string, Timer>();
        private readonly SemaphoreSlim _timerSem = new SemaphoreSlim(1, 1);
    }
}
