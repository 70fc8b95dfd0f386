// Stand-in for Chromely.Core.ChromelyApp and Chromely.Core.ChromelyHandlersResolver.
using System.Reflection;
using Chromely.Core.Network;
using Microsoft.Extensions.DependencyInjection;

namespace Chromely.Core
{
    /// <summary>Returns every registered handler of the given type.</summary>
    public delegate IEnumerable<object> ChromelyHandlersResolver(Type serviceType);

    public abstract class ChromelyApp
    {
        public virtual void ConfigureServices(IServiceCollection services)
        {
            services.AddLogging();
        }

        /// <summary>
        /// Registers every [ControllerProperty] controller of the assembly; the router constructs
        /// them, and their constructors register the routes.
        /// </summary>
        public void RegisterControllerAssembly(IServiceCollection services, Assembly assembly)
        {
            foreach (var type in assembly.GetTypes())
            {
                if (!type.IsAbstract && typeof(ChromelyController).IsAssignableFrom(type)
                    && type.GetCustomAttribute<ControllerPropertyAttribute>() != null)
                {
                    services.AddSingleton(typeof(ChromelyController), type);
                }
            }
        }
    }

    /// <summary>
    /// Runs script in the page: in this stand-in the script goes to the page's output line.
    /// </summary>
    public interface IChromelyJavaScriptExecutor
    {
        object ExecuteScript(string script);
        object GetBrowser();
    }
}
