/*
 * Extension methods that build the application configuration from default values plus settings
 * taken from the command-line arguments. They also set up Serilog as the logging provider, using
 * settings read from the registered configuration.
 */
using GarreDex.Extensions.Configuration;
using GarreDex.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Chromely.Core.Network;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using GarreDex.interfaces;
using Chromely.Core;
using Chromely.Core.Configuration;

namespace ATMain
{
    static class Extensions
    {
        public static IConfigurationRoot CreateAntiTrackConfigurationForChromely(this string[] args)
        {
            IConfigurationRoot configRoot = new ConfigurationBuilder()
                .AddAntiTrackDefaultValues()
                .AddAntiTrackConfiguration(args)
                .Build();

            return configRoot;
        }

        public static IServiceCollection AddAntiTrackLoggingForChromely(this IServiceCollection services)
        {
            // A temporary provider is built only to read IConfiguration, so IConfiguration must
            // already be registered in services. The provider is disposed when the method returns.
            using var tempProvider = services.BuildServiceProvider();
            var configuration = tempProvider.GetRequiredService<IConfiguration>();
            Log.Logger = new LoggerConfiguration()
                .UseSerilogConfiguration(configuration, noConsole: false, singleFile: false, groupByParent: true) 
                .CreateLogger();

            
            return services.AddLogging(loggingBuilder =>
            {
                // dispose: true hands the global Log.Logger created above to the logging provider,
                // which disposes it when the provider itself is disposed.
                loggingBuilder.AddSerilog(dispose: true);
            });

        }
    }
}
