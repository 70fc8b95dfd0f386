/*
 * Registers HerpTelemetry once as a singleton IHerpTelemetry and hands that same instance to the
 * host as its hosted service, so one object does both jobs. The HTTP client is transient, so each
 * resolution is a fresh object.
 */
using GarreDex.interfaces;
using Microsoft.Extensions.DependencyInjection;
using Telemetry;

namespace ATTray.Components
{
    public static class TelemetryServiceExtensions
    {
        public static IServiceCollection AddAntiTrackTelemetry(this IServiceCollection services)
        {
            services.AddSingleton<IHerpTelemetry, HerpTelemetry>();
            services.AddHostedService(sp => (sp.GetRequiredService<IHerpTelemetry>() as HerpTelemetry)!);
            services.AddHttpClient();
            services.AddTransient<IHerpHttpClient, HerpHttpClient>();

            return services;
        }
    }
}
