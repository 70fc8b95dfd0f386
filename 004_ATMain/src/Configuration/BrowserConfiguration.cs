using Chromely.Core;
using Chromely.Core.Configuration;
using Chromely.Core.Host;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Threading;
using Chromely.Core.Infrastructure;
using Chromely.Core.Network;
using System.IO;

namespace ATMain.Configuration
{
    /// <summary>
    /// Builds the frameless fixed-size window, the URL schemes the browser may load, logging and
    /// language settings.
    /// </summary>
    public class BrowserConfiguration : IChromelyConfiguration
    {
        private readonly ICefRuntimeAbstractions _cefruntime;
        public BrowserConfiguration(IConfiguration configuration, ICefRuntimeAbstractions cefRuntimeAbstractions)
        {
            _cefruntime = cefRuntimeAbstractions;
            this.AppName = configuration["PRODUCTNAME"];
            this.Platform = ChromelyRuntime.Platform;
            //The app exe location is set by Chromely.Core as this.AssemblyExecutingLocation;
            this.AppExeLocation = AppDomain.CurrentDomain.BaseDirectory;

            // High-DPI support is enabled here, while the configuration is built.
            _cefruntime.GetEnableDpiSupport();

            //Start URL
            this.StartUrl = "res://app";

            this.UrlSchemes = new List<UrlScheme>();
            this.CefDownloadOptions = new CefDownloadOptions
            {
                AutoDownloadWhenMissing = false
            };

            // Size, minimum and maximum are equal, so the window cannot be resized.
            this.WindowOptions = new WindowOptions
            {
                Title = this.AppName,
                DisableMinMaximizeControls = true,  // When set to true, hit on the icon will not show 3 dot menu click to maximaize sizes
                WindowFrameless = true,
                Size = new WindowSize(1024, 580),
                MaximumSize = new Size(1024, 580),
                MinimumSize = new Size(1024, 580),
                RelativePathToIconFile = "AppIcon.ico",
                FramelessOption = new FramelessOption
                {
                    UseWebkitAppRegions = true,
                    DblClick = delegate (IChromelyNativeHost host) { return; }
                },
                CustomStyle = new WindowCustomStyle(baseStyle: 0x800A0000, baseExStyle: 0x50000),
                WindowBackgroundColor = Convert.ToUInt32(configuration["Theme:WindowBackgroundColor"], 16),
                WindowBorderColor = Convert.ToUInt32(configuration["Theme:WindowBorderColor"], 16),
            };

            //------------------------------------------------------------------------------
            // Url Schemes:
            // For now, res: scheme must be defined in URL Scheme settings as the first scheme.
            // Parameters of res scheme:  Scheme Name = "res", Domain Name = "app", Assembly = ATMain.dll in the application base directory.
            //    This assemlby must be the one that includes Resources folder and Embedded Resources for js and html files.
            //------------------------------------------------------------------------------ 

            var assemblyOption = new AssemblyOptions(
            assemblyLocation: Path.Combine(AppContext.BaseDirectory, "ATMain.dll"),
            manifestResourceInternalRootDir: "app");

            // The res scheme stays first in this list, as the note above requires.
            this.UrlSchemes.AddRange(new List<UrlScheme>() {
                new UrlScheme(schemeName: "default-assembly-resource", scheme: "res", domainName: "app", folderPath: string.Empty,
                    UrlSchemeType.ManifestResource, assemblyOptions: assemblyOption),

                // ------------Site Domain links
                new UrlScheme(schemeName: "selsarex-onboarding", scheme: "https", domainName: configuration["Licensing:CCT:Domain"], folderPath: string.Empty,
                    UrlSchemeType.RemoteUrl, assemblyOptions: null),
                new UrlScheme(schemeName: "selsarex-login", scheme: "https", domainName: configuration["Licensing:CCT:Login"], folderPath: string.Empty,
                    UrlSchemeType.RemoteUrl, assemblyOptions: null),
                // ------------Site Domain links
                new UrlScheme(schemeName: "Window-Command", scheme: "http", domainName: "window-command.com", folderPath: string.Empty,
                    UrlSchemeType.RemoteUrlWithoutPost, assemblyOptions: null),
                // ------------Partner and SiteDirector links
                new UrlScheme(schemeName: "SiteDirector", scheme: string.Empty, domainName: string.Empty, folderPath: configuration["Licensing:CCT:SiteDirector"],
                    UrlSchemeType.ExternalUrl, assemblyOptions: null, SupportMultiLevelPath: true),
                new UrlScheme(schemeName: "SiteDirector-http", scheme: string.Empty, domainName: string.Empty, folderPath: configuration["Licensing:CCT:SiteDirectorHttp"],
                    UrlSchemeType.ExternalUrl, assemblyOptions: null, SupportMultiLevelPath: true),
                new UrlScheme(schemeName: "selsarex-purchase-renew", scheme: string.Empty, domainName: string.Empty, folderPath: configuration["Licensing:CCT:PurchaseUrl"],
                    UrlSchemeType.ExternalUrl, assemblyOptions: null, SupportMultiLevelPath: true),
                new UrlScheme(schemeName: "selsarex-purchase", scheme: string.Empty, domainName: string.Empty, folderPath: "https://www.vendor.example",
                    UrlSchemeType.ExternalUrl, assemblyOptions: null, SupportMultiLevelPath: true),
                new UrlScheme(schemeName: "login-google", scheme: "https", domainName: "accounts.google.com", folderPath: string.Empty,
                    UrlSchemeType.ExternalUrl, assemblyOptions: null, SupportMultiLevelPath: true)
            });

            // CEF log goes to the parent's log folder when given, else the current working
            // directory.
            string logfolder = Environment.GetEnvironmentVariable("PARENTLOGFOLDER");
            if (string.IsNullOrEmpty(logfolder))
            {
                logfolder = Environment.CurrentDirectory;
            }
            // Example: configured "de-DE" becomes "de-DE,en-US" so English is the fallback;
            // "en-US" is left alone.
            string acclangs = configuration["ATMain:Lang"] ?? Thread.CurrentThread.CurrentCulture.Name;
            if (acclangs != "en-US") // the web engine only supports en-US + one other language
            {
                acclangs += $",en-US";
            }

            // Custom settings 
            this.CustomSettings = new Dictionary<string, string>
            {
                { "PERSISTSESSIONCOOKIES", "0" }, // 1 means web cookies will be persisted
                { "PERSISTUSERPREFERENCES", "0" },  // 1 means web user preferences will be persisted
                { "cefLogFile", logfolder + "\\chromely.cef.log" },
                { "logSeverity", "info" }, // debug, info, warning, error, fatal
                { "LOCALE", configuration["ATMain:Lang"] ?? Thread.CurrentThread.CurrentCulture.Name },
                { "ACCEPTLANGUAGELIST", acclangs }, // needed to ensure that the web content shows in the same language rather than en-US
            };

            // Custom commandline args
            this.CommandLineArgs = new Dictionary<string, string>
            {
                {"lang", configuration["ATMain:Lang"] ?? Thread.CurrentThread.CurrentCulture.Name},
                { "disable-site-isolation-trials", string.Empty }
            };
        }
        //------------------------------------------------------------------------------
        // Interface IChromelyConfiguration:
        //    See IChromelyConfiguration for all configuration attributes that can be set.  
        //------------------------------------------------------------------------------
        #region  IChromelyConfiguration
        public string AppName { get; set; }

        public string StartUrl { get; set; }

        public string AppExeLocation { get; set; }

        public string ChromelyVersion { get; set; }

        public ChromelyPlatform Platform { get; set; }

        public bool DebuggingMode { get; set; }

        public string DevToolsUrl { get; set; }

        public Dictionary<string, string> CommandLineArgs { get; set; }

        public List<string> CommandLineOptions { get; set; }

        public Dictionary<string, string> CustomSettings { get; set; }

        public Dictionary<string, object> ExtensionData { get; set; }

        public IChromelyJavaScriptExecutor JavaScriptExecutor { get; set; }

        public List<UrlScheme> UrlSchemes { get; set; }

        public CefDownloadOptions CefDownloadOptions { get; set; }

        public IWindowOptions WindowOptions { get; set; }

        #endregion
    }
}
