// Stand-in for Chromely.Browser.ChromiumBrowser and its event args. The browser has no renderer:
// loading a URL records it and raises the frame-load events; script goes to the page's output.
using Chromely.Core;
using Chromely.Core.Configuration;
using Chromely.Core.Host;
using Xilium.CefGlue;

namespace Chromely.Browser
{
    public abstract class ChromiumBrowser
    {
        protected IChromelyConfiguration _config;
        private readonly ChromelyHandlersResolver _handlersResolver;

        protected ChromiumBrowser(IChromelyNativeHost nativeHost, IChromelyConfiguration config, ChromelyHandlersResolver handlersResolver)
        {
            NativeHost = nativeHost;
            _config = config;
            _handlersResolver = handlersResolver;
        }

        public IChromelyNativeHost NativeHost { get; }

        public CefBrowser Browser { get; protected set; }

        /// <summary>Where script run in the page is written, one JSON line each.</summary>
        public TextWriter PageOutput { get; set; } = TextWriter.Null;

        /// <summary>
        /// ConsoleMessage and LoadError are never raised in this stub, unlike Chromely, where the
        /// browser raises them for console output and failed loads.
        /// </summary>
        public event EventHandler<FrameLoadStartEventArgs> FrameLoadStart;
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        public event EventHandler<ConsoleMessageEventArgs> ConsoleMessage;
        public event EventHandler<AddressChangedEventArgs> AddressChanged;
        public event EventHandler<LoadErrorEventArgs> LoadError;

        /// <summary>The last registered handler of the type (the app's registration wins).</summary>
        internal T GetHandler<T>() where T : class
        {
            return _handlersResolver?.Invoke(typeof(T))?.OfType<T>().LastOrDefault();
        }

        internal void OnBrowserAfterCreated(CefBrowser browser)
        {
            Browser = browser;
            _config.JavaScriptExecutor = new JavaScriptExecutor(browser);
        }

        /// <summary>
        /// Raises the whole load sequence at once, and apart from FrameLoadEnd's frame the event
        /// args carry no data; in Chromely these events follow the real navigation and carry its
        /// details.
        /// </summary>
        internal void OnFrameLoad(CefFrame frame)
        {
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs());
            FrameLoadStart?.Invoke(this, new FrameLoadStartEventArgs());
            AddressChanged?.Invoke(this, new AddressChangedEventArgs());
            FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs(frame));
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs());
        }

        internal void OnScript(CefFrame frame, string code)
        {
            PageOutput.WriteLine(Newtonsoft.Json.JsonConvert.SerializeObject(new { frame = frame.Name, script = code }));
        }
    }

    public class FrameLoadStartEventArgs : EventArgs
    {
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public FrameLoadEndEventArgs(CefFrame frame) { Frame = frame; }
        public CefFrame Frame { get; }
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
    }

    public class ConsoleMessageEventArgs : EventArgs
    {
    }

    public class AddressChangedEventArgs : EventArgs
    {
    }

    public class LoadErrorEventArgs : EventArgs
    {
    }

    /// <summary>Runs script in the browser's main frame.</summary>
    public class JavaScriptExecutor : IChromelyJavaScriptExecutor
    {
        private readonly CefBrowser _browser;

        public JavaScriptExecutor(CefBrowser browser)
        {
            _browser = browser;
        }

        public object ExecuteScript(string script)
        {
            var frame = _browser.GetMainFrame();
            if (frame == null)
            {
                return false;
            }
            frame.ExecuteJavaScript(script, null, 0);
            return true;
        }

        public object GetBrowser()
        {
            return _browser;
        }
    }

    public static class HandlerBaseExtension
    {
        /// <summary>The stand-in has a single browser thread, so the action runs at once.</summary>
        public static void InvokeAsyncIfPossible(this object sender, Action action)
        {
            action();
        }
    }
}
