using System.Net.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ATServiceHost.SilentUpdate
{
    interface IProductUpdateFactories
    {
        IUpdateDownloader CreateUpdateDownloader();
        ILaunchConditions CreateLaunchConditions();
    }

    /// <summary>
    /// Creates a downloader over the HttpClient registered by AddHttpClient, and the launch
    /// conditions of the service host.
    /// </summary>
    internal class ProductUpdateFactories : IProductUpdateFactories
    {
        private readonly IServiceProvider _serviceProvider;

        public ProductUpdateFactories(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public IUpdateDownloader CreateUpdateDownloader()
        {
            return new UpdateDownloader(_serviceProvider.GetRequiredService<HttpClient>(),
                _serviceProvider.GetRequiredService<IConfiguration>(),
                _serviceProvider.GetService<ILogger<UpdateDownloader>>());
        }

        public ILaunchConditions CreateLaunchConditions()
        {
            return new LaunchConditions();
        }
    }
}
