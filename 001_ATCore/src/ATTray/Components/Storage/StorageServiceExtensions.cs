/*
 * Registers the storage services as singletons, using the read-only global storage implementation
 * when globalDbReadOnly is true and the writable one otherwise.
 */
using Microsoft.Extensions.DependencyInjection;
using GarreDex.interfaces;

namespace ATTray.Components.Storage;

public static class StorageServiceExtensions
{
    public static IServiceCollection AddAntiTrackStorage(this IServiceCollection services, bool globalDbReadOnly = false)
    {
        services.AddSingleton<ILocalStorage, ImplLocal>();
        services.AddSingleton<IStatsStorage, StatsStorage>();
        if (globalDbReadOnly)
        {
            services.AddSingleton<IGlobalStorage, ImplGlobalReadOnly>();
        }
        else
        {
            services.AddSingleton<IGlobalStorage, ImplGlobal>();
        }

        return services;
    }
}
