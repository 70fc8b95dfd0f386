/*
 * Periodically derives a health value from license status and extension protection state and saves
 * it in local storage under "product_health". Sends an app_state telemetry event when that saved
 * value changes. ExecuteAsync only hands EvaluateAndSave to the task scheduler and returns.
 * GetHealth returns the last computed value and can force an evaluation first.
 */
using GarreDex.interfaces;
using ATCore.Components.BrowserProtection;
using ATCore.Components.Licensing;
using CLT.Defines;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace ATTray.Components
{
    public class ProductHealth: BackgroundService, IProductHealth
    {
        /// <summary>
        /// Milliseconds: passed as a 20 000 ms start delay and a 60 000 ms interval.
        /// </summary>
        private const int TimeInterval = 60 * 1000;
        private const int TimeStartAfter = 20 * 1000;

        private readonly ILocalStorage _storage;
        private readonly IExtensionStateReader _extStateReader;
        private readonly ITaskScheduler _scheduler;
        private readonly IHerpTelemetry _telemetry;
        private readonly ILicenseRules _licenseRules;
        private readonly ILogger _logger;

        /// <summary>
        /// Initialized until the first evaluation; after that Evaluate assigns only Good or Error.
        /// </summary>
        private HealthType _currenthealth;

        public ProductHealth(IServiceProvider serviceProvider)
        {
            _currenthealth = HealthType.Initialized;

            _storage = serviceProvider.GetRequiredService<ILocalStorage>();
            _extStateReader = serviceProvider.GetRequiredService<IExtensionStateReader>();
            _licenseRules = serviceProvider.GetRequiredService<ILicenseRules>();
            _scheduler = serviceProvider.GetRequiredService<ITaskScheduler>();
            _telemetry = serviceProvider.GetRequiredService<IHerpTelemetry>();

            _logger = serviceProvider.GetRequiredService<ILogger<ProductHealth>>();
        }

        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // every ~1 minute evaluate the health
            _scheduler?.ScheduleTask(() => { EvaluateAndSave(); }, TimeStartAfter, TimeInterval);
            // Completes at once; the repeating work runs on the scheduler, not in this task.
            return Task.CompletedTask;
        }

        private void EvaluateAndSave()
        {
            Evaluate();

            // get the previous value
            var previoushealth = _storage.tryGetValue<HealthType>("product_health", HealthType.Initialized);
            // save the current status
            bool succ =_storage.setValue("product_health", _currenthealth);
            // A failed write returns before the comparison, so no telemetry is sent for that run.
            if (!succ) 
            {
                _logger?.LogError("Failed writing product health state to storage");
                return;
            }

            // When nothing is stored yet, the default Initialized is compared. Because Evaluate
            // never yields Initialized, an event is sent in that case.
            if (previoushealth != _currenthealth)
            {
                _telemetry.SendEvent("app_state", new Dictionary<string, string>() { { "op_name", "STATE_CHANGE" } });
            }
        }

        private void Evaluate()
        {
            try
            {
                var licensestatus = _licenseRules.Status;
                // Any of these four statuses gives Error regardless of protection; other statuses
                // fall through to the protection check.
                switch (licensestatus)
                {
                    case LicenseStatusType.Unknown:
                    case LicenseStatusType.Expired:
                    case LicenseStatusType.Cancelled:
                    case LicenseStatusType.Disabled:
                        {
                            _currenthealth = HealthType.Error;
                            return;
                        }
                }

                var isprotected = _extStateReader.AppProtectedState;
                if (!isprotected)
                {
                    _currenthealth = HealthType.Error;
                    return;
                }

                _currenthealth = HealthType.Good;
            }
            catch(Exception ex)
            {
                // An exception from either reader also gives Error instead of keeping the previous
                // value.
                _currenthealth = HealthType.Error;
                _logger?.LogWarning(ex, "An exception occurred while evaluating product health!");
            }
        }

        public HealthType GetHealth(bool force)
        {
            // Without force this returns the cached value, which is Initialized before the
            // scheduler's first run.
            if(force)
            {
                EvaluateAndSave();
            }
            return _currenthealth;
        }
    }
}
