// Stand-in for Chromely.Core.Network: controllers and their routes, requests and responses,
// URL schemes and the command-task runner.
using System.Reflection;

namespace Chromely.Core.Network
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ControllerPropertyAttribute : Attribute
    {
        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandActionAttribute : Attribute
    {
        public string RouteKey { get; set; }
    }

    public abstract class ChromelyController
    {
        internal Dictionary<string, Func<IChromelyRequest, Task<IChromelyResponse>>> Routes { get; } =
            new Dictionary<string, Func<IChromelyRequest, Task<IChromelyResponse>>>(StringComparer.OrdinalIgnoreCase);

        protected void RegisterRequest(string path, Func<IChromelyRequest, IChromelyResponse> action)
        {
            Routes[path] = request => Task.FromResult(action(request));
        }

        protected void RegisterRequestAsync(string path, Func<IChromelyRequest, Task<IChromelyResponse>> action)
        {
            Routes[path] = action;
        }
    }

    public interface IChromelyRequest
    {
        string Id { get; }
        string RouteUrl { get; }
        object PostData { get; }
        string RawJson { get; }
    }

    public class ChromelyRequest : IChromelyRequest
    {
        public ChromelyRequest(string id, string routeUrl, object postData, string rawJson)
        {
            Id = id;
            RouteUrl = routeUrl;
            PostData = postData;
            RawJson = rawJson;
        }

        public string Id { get; }
        public string RouteUrl { get; }
        public object PostData { get; }
        public string RawJson { get; }
    }

    public interface IChromelyResponse
    {
        string RequestId { get; set; }
        int Status { get; set; }
        object Data { get; set; }
    }

    public class ChromelyResponse : IChromelyResponse
    {
        public ChromelyResponse(string requestId)
        {
            RequestId = requestId;
        }

        public string RequestId { get; set; }
        public int Status { get; set; }
        public object Data { get; set; }
    }

    public interface IChromelyCommandTaskRunner
    {
        /// <summary>Runs the [CommandAction] route of the URL's path; false if there is none.</summary>
        bool Run(string url);
    }

    public class ChromelyCommandTaskRunner : IChromelyCommandTaskRunner
    {
        private readonly Dictionary<string, Action<IDictionary<string, string>>> _commands =
            new Dictionary<string, Action<IDictionary<string, string>>>(StringComparer.OrdinalIgnoreCase);

        public ChromelyCommandTaskRunner(IEnumerable<ChromelyController> controllers)
        {
            foreach (var controller in controllers)
            {
                foreach (var method in controller.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    var command = method.GetCustomAttribute<CommandActionAttribute>();
                    if (command != null)
                    {
                        var target = controller;
                        _commands[command.RouteKey] = query => method.Invoke(target, new object[] { query });
                    }
                }
            }
        }

        public bool Run(string url)
        {
            var (path, query) = ChromelyRequestRouter.SplitUrl(url);
            if (!_commands.TryGetValue(path, out var command))
            {
                return false;
            }
            var parameters = new Dictionary<string, string>();
            foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split('=', 2);
                parameters[Uri.UnescapeDataString(parts[0])] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : string.Empty;
            }
            command(parameters);
            return true;
        }
    }

    /// <summary>
    /// Stands in for the browser's message router: routes a page request by its path to the
    /// registered controller route, or to a [CommandAction] route.
    /// </summary>
    public class ChromelyRequestRouter
    {
        private readonly Dictionary<string, Func<IChromelyRequest, Task<IChromelyResponse>>> _routes =
            new Dictionary<string, Func<IChromelyRequest, Task<IChromelyResponse>>>(StringComparer.OrdinalIgnoreCase);
        private readonly IChromelyCommandTaskRunner _commandTaskRunner;

        public ChromelyRequestRouter(IEnumerable<ChromelyController> controllers, IChromelyCommandTaskRunner commandTaskRunner)
        {
            foreach (var controller in controllers)
            {
                foreach (var route in controller.Routes)
                {
                    _routes[route.Key] = route.Value;
                }
            }
            _commandTaskRunner = commandTaskRunner;
        }

        /// <summary>Routes one request line; returns the response as one JSON line.</summary>
        public string Route(string requestLine)
        {
            var request = Helpers.ChromelyRequestJson.Parse(requestLine);
            return Helpers.ChromelyRequestJson.Serialize(Route(request));
        }

        public IChromelyResponse Route(IChromelyRequest request)
        {
            var (path, _) = SplitUrl(request.RouteUrl ?? string.Empty);
            try
            {
                if (_routes.TryGetValue(path, out var action))
                {
                    return action(request).GetAwaiter().GetResult() ?? new ChromelyResponse(request.Id);
                }
                if (_commandTaskRunner.Run(request.RouteUrl ?? string.Empty))
                {
                    return new ChromelyResponse(request.Id) { Status = 200 };
                }
                return new ChromelyResponse(request.Id) { Status = 404, Data = $"Route path not found: {path}" };
            }
            catch (Exception ex)
            {
                var error = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                return new ChromelyResponse(request.Id) { Status = 500, Data = error.Message };
            }
        }

        /// <summary>Path and query of a route URL, relative ("/a/b?x=1") or absolute ("http://host/a/b").</summary>
        internal static (string path, string query) SplitUrl(string url)
        {
            var query = string.Empty;
            var mark = url.IndexOf('?');
            if (mark >= 0)
            {
                query = url.Substring(mark + 1);
                url = url.Substring(0, mark);
            }
            if (!url.StartsWith("/") && Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                url = uri.AbsolutePath;
            }
            return (url, query);
        }
    }

    public enum UrlSchemeType
    {
        ManifestResource,
        RemoteUrl,
        RemoteUrlWithoutPost,
        ExternalUrl
    }

    public class AssemblyOptions
    {
        /// <summary>
        /// The stub keeps neither argument, unlike Chromely's AssemblyOptions, which holds the
        /// assembly and folder that manifest resources are read from.
        /// </summary>
        public AssemblyOptions(string assemblyLocation, string manifestResourceInternalRootDir)
        {
        }
    }

    public class UrlScheme
    {
        public UrlScheme(string schemeName, string scheme, string domainName, string folderPath, UrlSchemeType type,
            AssemblyOptions assemblyOptions = null, bool SupportMultiLevelPath = false)
        {
            Name = schemeName;
            Scheme = scheme;
            Host = domainName;
            BaseUrl = folderPath;
            UrlSchemeType = type;
            AssemblyOptions = assemblyOptions;
            this.SupportMultiLevelPath = SupportMultiLevelPath;
        }

        public string Name { get; }
        public string Scheme { get; }
        public string Host { get; }
        public string BaseUrl { get; }
        public UrlSchemeType UrlSchemeType { get; }
        public AssemblyOptions AssemblyOptions { get; }
        public bool SupportMultiLevelPath { get; }

        /// <summary>A base URL matches by prefix; otherwise scheme and host must both match.</summary>
        public bool IsUrlOfSameScheme(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }
            if (!string.IsNullOrEmpty(BaseUrl))
            {
                return url.StartsWith(BaseUrl, StringComparison.OrdinalIgnoreCase);
            }
            return Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(uri.Host, Host, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static class UrlSchemeCollectionExtension
    {
        public static bool IsUrlRegisteredExternalBrowserScheme(this List<UrlScheme> urlSchemes, string url)
        {
            return urlSchemes.Any(scheme => scheme.UrlSchemeType == UrlSchemeType.ExternalUrl && scheme.IsUrlOfSameScheme(url));
        }
    }
}
