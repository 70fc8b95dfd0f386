/*
 * Entry point of the Windows service host. Main builds the host and starts Sentry with a hashed
 * machine identifier as the user. With a first argument it installs or uninstalls the service;
 * with none it runs the host until it stops. CreateHostBuilder replaces the default configuration
 * sources with the product's own and registers the update, session watch, privacy, notification
 * and native messaging services. It also makes the host run as a Windows service when the service
 * manager starts it.
 */
using GarreDex.Extensions.Configuration;
using GarreDex.Extensions.Logging;
using GarreDex.Helpers;
using GarreDex.interfaces;
using ATServiceHost.ATTrayWatch;
using ATServiceHost.SelnoVelWatch;
using ATTray.Components;
using ATTray.Win;
using ElnoVan;
using SelnoVel;
using SelnoVel.Helper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Diagnostics.Abstractions;
using System.Runtime.Versioning;
using Sentry;
using Telemetry;
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using System.IO.Abstractions;
using System.Security.Cryptography;
using System.Text;
using GarreDex.Extensions.Service;
using ATServiceHost.SilentUpdate;

namespace ATServiceHost;

[SupportedOSPlatform("windows")]
internal class Program
{
    public static int Main(string[] args)
    {
        using CancellationTokenSource cts = new();
        IHost host = CreateHostBuilder(args)
            .Build();

        // Services used before the host runs, such as configuration and the logger, come from this
        // scope, which is disposed when Main returns.
        using (IServiceScope serviceScope = host.Services.CreateScope())
        {
                IServiceProvider services = serviceScope.ServiceProvider;
                IConfiguration configuration = services.GetRequiredService<IConfiguration>();

                // Sentry stays initialised for the whole run, including host.Run, and is flushed
                // and closed when this using block ends.
                using (SentrySdk.Init(options =>
                {
                        options.Environment = configuration["Sentry:Environment"];
                        options.Dsn = configuration["Sentry:ATServiceHostURL"];
                }))
                {
                        // Hash the MID for sentry
                        string hashedMid;
                        string mid = configuration["Identifiers:MID"]!;
                        using (var sha256 = SHA256.Create())
                        {
                                // The identifier is not sent as it is: its UTF-8 bytes are hashed
                                // with SHA-256, and the 32-byte digest becomes a 64-character
                                // uppercase hex string used as the Sentry user id.
                                hashedMid = Convert.ToHexString(sha256.ComputeHash(Encoding.UTF8.GetBytes(mid)));
                                SentrySdk.ConfigureScope(scope => { scope.User = new SentryUser { Id = hashedMid }; });

                                if (args.Length > 0)
                                {
                                        var logger = services.GetRequiredService<ILogger<Program>>();
                                        // For example, a BRANDNAME of "X" gives the service name
                                        // "XATServiceHost".
                                        string serviceName = configuration["BRANDNAME"] + "ATServiceHost";
                                        string displayName = configuration["PRODUCTNAME"] + " Services";
                                        switch (args[0])
                                        {
                                                case "--install":
                                                        return ServiceControl.Install(serviceName, logger, displayName);
                                                case "--uninstall":
                                                        return ServiceControl.Uninstall(serviceName, logger);
                                                // Any other first argument, such as a misspelt flag,
                                                // ends with -1 without starting the host.
                                                default:
                                                        return -1;
                                        }
                                }
                                else
                                {
                                        // Blocks until the host shuts down, then Main returns 0.
                                        host.Run();
                                        return 0;
                                }
                        }
                }
        }
    }

    public static IHostBuilder CreateHostBuilder(string[] args)
    {
        return Host.CreateDefaultBuilder(args)
                .UseAntiTrackSerilog(noConsole: false, groupByParent: false)
                .ConfigureAppConfiguration((_, configuration) =>
                {
                        // Clearing drops the sources that CreateDefaultBuilder added, such as
                        // appsettings files, environment variables and the command line, so only
                        // the two sources added next are read. The defaults are added first, so
                        // the configuration added after them overrides any key the two share.
                        configuration.Sources.Clear();
                        configuration
                                .AddAntiTrackDefaultValues();
                        configuration.AddAntiTrackConfiguration(args);
                })
                .ConfigureServices((_, services) =>
                {
                        services.AddCommonClientServices();
                        services.AddHostedService<ProductUpdateService>();
                        services.AddTransient<IProductUpdateFlow, ProductUpdateFlow>();
                        services.AddTransient<IProductUpdateRoutines, ProductUpdateRoutines>();
                        services.AddTransient<IProductUpdateFactories, ProductUpdateFactories>();
                        services.AddTransient<ITPSFileLocker, TPSFileLocker>();
                        services.AddTransient<ITPSFileReader, TPSFileReader>();
                        services.AddSingleton<IFileSystem, FileSystem>();
                        services.AddSingleton<IProductUpdateTelemetry, ProductUpdateTelemetry>();
                        services.AddTransient<IHerpHttpClient, HerpHttpClient>();
                        services.AddTransient<IHerpLightClient, HerpLightClient>();
                        services.AddHttpClient();
                        services.AddSingleton<IProductInfo, ProductInfo>();
                        services.AddTransient<ILauncher, Launcher>();
                        services.AddTransient<ISecureLauncher, SecureLauncher>();
                        services.AddSingleton<IATTrayWatchUtils, ATTrayWatchUtils>();
                        services.AddSingleton<ISessionLauncher, SessionLauncher>();
                        services.AddTransient<SessionWatch>();
                        // Registered as a singleton and then as a hosted service through a
                        // factory, so the host starts the same instance that other services
                        // resolve, not a second copy.
                        services.AddSingleton<SessionWatchService>()
                                .AddHostedService(sp => sp.GetRequiredService<SessionWatchService>());
                        services.AddSingleton<SelnoVel.Helper.ISystemHelper, SelnoVel.Helper.SystemHelper>();
                        services.AddSingleton<ITaskScheduler, ATTray.Components.TaskScheduler>();
                        services.AddSingleton<IWinPrivacy, WinPrivacy>();
                        services.AddSingleton<IATNotifications, ATNotifications>();
                        // The handler's constructor only stores its dependencies; IWinPrivacy and
                        // the registrar are resolved later, inside StartAsync and its callbacks.
                        services.AddHostedService<ATServiceHostNotificationsHandler>();
                        services.AddHostedService<WinPrivacyWatchService>();
                        services.AddSingleton<IProcessAbstractions, ProcessAbstractions>();
                        // Same pattern: the notifications handler's re-register callback and the
                        // host's start-up call both reach one NMHRegistrarService.
                        services.AddSingleton<INMHRegistrarService, NMHRegistrarService>()
                                .AddHostedService(sp => sp.GetRequiredService<INMHRegistrarService>());
               })
                .UseWindowsServiceEx();
    }
}
