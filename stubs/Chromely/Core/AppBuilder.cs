// Stand-in for Chromely.Core.AppBuilder (Chromely is not served by NuGet here). It builds the app's
// service provider and runs the window; the page is stood in for by request lines on standard input.
using Chromely.Core.Configuration;
using Chromely.Core.Host;
using Chromely.Core.Network;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Chromely.Core
{
    public sealed class AppBuilder
    {
        private Type _configType = typeof(DefaultConfiguration);
        private Type _windowType = typeof(Window);
        private ChromelyApp _app;

        private AppBuilder()
        {
        }

        /// <summary>The provider built by <see cref="Build"/>.</summary>
        public IServiceProvider ServiceProvider { get; private set; }

        public static AppBuilder Create()
        {
            return new AppBuilder();
        }

        public AppBuilder UseConfig<TConfig>() where TConfig : IChromelyConfiguration
        {
            _configType = typeof(TConfig);
            return this;
        }

        public AppBuilder UseWindow<TWindow>() where TWindow : Window
        {
            _windowType = typeof(TWindow);
            return this;
        }

        public AppBuilder UseApp<TApp>() where TApp : ChromelyApp, new()
        {
            _app = new TApp();
            return this;
        }

        public AppBuilder UseApp<TApp>(TApp app) where TApp : ChromelyApp
        {
            _app = app;
            return this;
        }

        /// <summary>
        /// Runs the app's ConfigureServices, adds the configuration, window, handlers resolver,
        /// command-task runner and native host, builds the provider and constructs the controllers
        /// (their constructors register the routes).
        /// </summary>
        public AppBuilder Build()
        {
            var services = new ServiceCollection();
            (_app ?? new ChromelyBasicApp()).ConfigureServices(services);

            services.TryAddSingleton(typeof(IChromelyConfiguration), _configType);
            services.TryAddSingleton(typeof(IChromelyWindow), _windowType);
            services.TryAddSingleton<ChromelyHandlersResolver>(sp => serviceType => sp.GetServices(serviceType));
            services.TryAddSingleton<IChromelyCommandTaskRunner, ChromelyCommandTaskRunner>();
            services.TryAddSingleton<IChromelyNativeHost, ChromelyNativeHost>();
            services.TryAddSingleton<ChromelyRequestRouter>();

            ServiceProvider = services.BuildServiceProvider();
            ServiceProvider.GetRequiredService<ChromelyRequestRouter>();
            return this;
        }

        /// <summary>
        /// Creates the window, routes each standard-input line as a page request and writes its
        /// response as one JSON line to standard output; end of input closes the window.
        /// </summary>
        public void Run(string[] args)
        {
            var window = ServiceProvider.GetRequiredService<IChromelyWindow>();
            var nativeHost = ServiceProvider.GetRequiredService<IChromelyNativeHost>();
            var router = ServiceProvider.GetRequiredService<ChromelyRequestRouter>();
            var page = TextWriter.Synchronized(Console.Out);

            var browserWindow = window as Window;
            browserWindow.PageOutput = page;
            browserWindow.Create(nativeHost.Handle, IntPtr.Zero);

            string line;
            while (!browserWindow.IsClosed && (line = Console.In.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                page.WriteLine(router.Route(line));
            }

            if (!browserWindow.IsClosed)
            {
                window.Close();
            }
        }
    }
}
