using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using ATTray.Win;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;

namespace ATServiceHost;

[SupportedOSPlatform("windows")]
public static class HostBuilderExtension
{
    /// <summary>
    ///     Configures the <see cref="IHostBuilder"/> to run as a Windows Service.
    ///     Modiifed to uses ContentRoot
    /// </summary>
    /// <param name="hostBuilder">The <see cref="IHostBuilder" /> to configure.</param>
    /// <returns>The <see cref="IHostBuilder" />.</returns>
    public static IHostBuilder UseWindowsServiceEx(this IHostBuilder hostBuilder)
    {
        return hostBuilder.UseWindowsServiceEx(_ => {});
    }

    /// <summary>
    ///     Configures the <see cref="IHostBuilder"/> to run as a Windows Service.
    ///     Modiifed to uses ContentRoot
    /// </summary>
    /// <param name="hostBuilder">The <see cref="IHostBuilder"/> to configure.</param>
    /// <param name="configure">An optional callback to apply <see cref="WindowsServiceLifetimeOptions"/></param>
    /// <returns>The <see cref="IHostBuilder"/>.</returns>
    public static IHostBuilder UseWindowsServiceEx(this IHostBuilder hostBuilder, Action<WindowsServiceLifetimeOptions> configure)
    {
        // Outside the service control manager, such as a console run or the install and uninstall
        // switches, the builder is returned unchanged.
        if (WindowsServiceHelpers.IsWindowsService())
        {
            // Services start with the system directory as the working directory, so the content
            // root is pinned to the executable folder for relative configuration and log paths.
            hostBuilder.UseContentRoot(AppContext.BaseDirectory);
            
            hostBuilder.ConfigureServices((hostContext, services) =>
            {

                // Always true on this Windows-only type, but it keeps the platform analyzer
                // satisfied for the Windows-specific lifetime.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // Setup optional LifetimeOptions with callback
                    services.AddSingleton<IHostLifetime, ATTrayWatch.WindowsService>();
                    // With the parameterless overload the callback is empty, so the options stay
                    // at their defaults.
                    services.Configure(configure);
                    
                }
            });
            
        }
        return hostBuilder;
    }
}
