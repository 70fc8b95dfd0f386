/*
 * Registers the Windows implementations of the common client services and the tray icon services
 * with dependency injection. Each method checks the OS first and throws NotImplementedException on
 * any other platform, so callers must only use them on Windows.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using GarreDex.interfaces;
using ATTray.Win;
using ATTray.Win.Notifications;
using ElnoVan;

namespace GarreDex.Extensions.Service
{
    public static class ServiceExtensions
    {
        public static IServiceCollection AddCommonClientServices(this IServiceCollection services)
        {
            if (OperatingSystem.IsWindows())
            {
                // All three are singletons, so every consumer shares one instance of the client,
                // trust checker and registry-backed settings.
                return services.AddSingleton<ICommonClient, CommonClient>()
                    .AddSingleton<IVerifyTrust, VerifyTrust>()
                    .AddSingleton<ISystemSettings, WindowsRegistry>()
                    ;
            }
            else
            {
                throw new NotImplementedException();
            }
        }
        public static IServiceCollection AddTrayIconService(this IServiceCollection services)
        {
            if (OperatingSystem.IsWindows())
            {
                // The watch utility is registered as a singleton and then added as a hosted
                // service by resolving that same singleton. This way the instance the host starts
                // is the one other services get through IATTrayWatchUtils.
                return services.AddHostedService<TrayIconService>()
                    .AddTransient<NotificationActivatorCallback>()
                    .AddSingleton<INotificationManager, NotificationManager>()
                    .AddSingleton<IATTrayWatchUtils, ATTrayWatchUtils>()
                    .AddHostedService(sp => sp.GetRequiredService<IATTrayWatchUtils>() as ATTrayWatchUtils)
                    ;
            }
            else
            {
                throw new NotImplementedException();
            }
        }
    }
}
