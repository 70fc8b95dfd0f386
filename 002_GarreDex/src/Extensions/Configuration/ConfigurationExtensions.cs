/*
 * Registers configuration sources on an IConfigurationBuilder. One method adds a fixed table of
 * string settings as an in-memory source. The other turns a few command-line switches into a
 * second in-memory source and, on Windows only, adds it after the common client configuration.
 * Both methods return the builder they were given, so calls can be chained. Later sources override
 * earlier ones for the same key, so the order in which a caller chains these methods decides which
 * values win.
 */
using ATTray.Win.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Configuration;

namespace GarreDex.Extensions.Configuration;

public static class ConfigurationExtensions
{
    /// <summary>
    /// Adds one in-memory source built from a literal dictionary. Every value is a string, so
    /// durations such as "00:10:00", counts and flags are converted only where a consumer binds or
    /// parses them. Keys use ':' as the section separator, so "Licensing:CCT:Domain" is read as
    /// Domain under the CCT section of Licensing. A new dictionary is built on each call. A
    /// repeated key in the initializer would throw ArgumentException here, because a collection
    /// initializer calls Add. Some values relate by arithmetic: ActiveSubSyncSeconds 259200 is 72
    /// hours, ExpiredSubSyncSeconds 86400 is 24 hours, and IntervalInMinutes 480 is 8 hours.
    /// </summary>
    public static Microsoft.Extensions.Configuration.IConfigurationBuilder AddAntiTrackDefaultValues(this Microsoft.Extensions.Configuration.IConfigurationBuilder configurationBuilder)
    {
        // Please note that use instead env values if possible
        // i.e. Common Client tenantId, sentry:environment ...
        return configurationBuilder.AddInMemoryCollection(new Dictionary<string, string>()
        {
            // Guid for each endpoints
            { "Identifiers:MID", "00000000-0000-0000-0000-000000000000" },

            // Product name
            { "PRODUCTNAME", "Selsarex AntiTrack" },
            { "PRODUCTVERSION", "1.9.0.999" },
            { "BRANDNAME", "Selsarex" },

             // Theme
            { "Theme:WindowBackgroundColor", "0x242424" },
            { "Theme:WindowBorderColor", "0x242e39" },

            // Common client config
            { "Common Client:PathExpansionMap:APPDATA",    @"C:\ProgramData\Selsarex\{babc3057-7f67-432b-9aa4-1b4e869d7347}\NAT_1.9.0.999" },

            // Serilog
            { "Serilog:WriteToFolder",  @"C:\ProgramData\Selsarex\{babc3057-7f67-432b-9aa4-1b4e869d7347}\Logs" },
            { "Serilog:OutputTemplate", "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj} {Properties}{NewLine}{Exception}"},

            // Telemetry
            { "Telemetry:Url", "https://stats-int.selsarex.example/" },

            // SPOC
            { "SPOC:Domain",        "https://spoc-int.selsarex.example" },
            { "SPOC:Timeout",       "00:10:00" },
            { "SPOC:RetryInterval", "00:00:05" },

            // Registration
            { "Registration:Domain",        "https://rs-int.selsarex.example" },
            { "Registration:RedirectUri",   "https%3A%2F%2Faccesstoken.nms.selsarex.example" },

            //DataStore V5Lite
            { "Datastore:Domain",               "https://ncs-ds-int1.selsarex.example" },

            // Sentry
            { "Sentry:Domain", "https://sentry-antitrack.calbevik.example" },

            // License
            { "ProductInfo:PMVID", "1384" },
            { "ProductInfo:XSKU", "2928" },
            { "ProductInfo:SKUm", "99990974-MM" },
            { "ProductInfo:SKUp", "21420066" },
            { "ProductInfo:PUID", "5039" },
            { "ProductInfo:PID", "1000" },
            { "ProductInfo:SchCat", "SBU_AT_W" },
            { "ProductInfo:SchVer", "1.0.0.0" },
            { "ProductInfo:ClientData", "CLIENT_DATA_PLACEHOLDER" },
            { "ProductInfo:TenantId", "TENANT_ID_PLACEHOLDER" },
            { "Licensing:CCT:Domain", "cloudconnect2-int.selsarex.example" },
            { "Licensing:CCT:Login",  "login-int.selsarex.example" },
            { "Licensing:CCT:CdnDomain",      "stage.nortoncdn.example" },
            { "Licensing:CCT:CCTUrl", "https://cloudconnect2-int.selsarex.example/cloudconnect" },
            { "Licensing:CCT:UserAgent",      "AT/1.9.0/Win/6.1/CC/1" },
            { "Licensing:CCT:PurchaseUrl",    "https://buy-qa5.np.selsarex.example" },
            { "Licensing:CCT:SiteDirector",   "https://sitedirector.selsarex.example" },
            { "Licensing:CCT:SiteDirectorHttp", "http://sitedirector.selsarex.example" },
            { "Licensing:NSL:Url",            "https://login-int.selsarex.example" },
            { "Licensing:NSL:UserAgent",      "AntiTrack/22.21.1.151/Win/10.0" },
            { "Licensing:NSL:ClientId",       "CLIENT_ID_PLACEHOLDER" },
            { "Licensing:NSL:RedirectUri",    "https://accesstoken.antitrackv2.selsarex.example" },
            { "Licensing:NSL:TokensRefreshIntervalInHours", "72" },
            { "Licensing:OLP:LicenseServiceUrl", "https://cebe-int.selsarex.example/" },
            { "Licensing:OLP:VendorUrl",          "vnd.selsarex.olp.v202140" },
            { "Licensing:OLP:SubSyncMaxRetry",    "3" },
            { "Licensing:OLP:CheckInterval",      "01:00:00:00" },
            { "Licensing:OLP:ActiveSubSyncSeconds", "259200" },
            { "Licensing:OLP:ExpiredSubSyncSeconds", "86400" },

            { "Sentry:Environment", "Selsarex_int"      },
            { "Sentry:ATTrayURL"      , "https://SENTRY_KEY_PLACEHOLDER@sentry-antitrack.calbevik.example/3" }, //ConogaTrayWatchService
            { "Sentry:ATNMHostURL"    , "https://SENTRY_KEY_PLACEHOLDER@sentry-antitrack.calbevik.example/7" }, //ATNativeMessagingHost
            { "Sentry:ATServiceHostURL","https://SENTRY_KEY_PLACEHOLDER@sentry-antitrack.calbevik.example/9" }, //ATServiceHost
            { "Sentry:ATMainURL"      , "https://SENTRY_KEY_PLACEHOLDER@sentry-antitrack.calbevik.example/6" }, //MainUI

            // WNS Notifications
            { "WNS:NotificationActivatorGUID", "4E318F80-E36F-4C5D-AEEA-1EA235C4168B"},
            { "WNS:AUMID", "CalbeVik.AntiTrack"               },

            // Registry path to report the WinPrivacy status to 
            { "WINPRIVACY:Path", @"HKEY_LOCAL_MACHINE\SOFTWARE\Selsarex\{babc3057-7f67-432b-9aa4-1b4e869d7347}\WINPRIVACY" },

            // Interval in seconds for monitoring winprivacy status
            { "WINPRIVACY:MonitorInterval", "1" },

            // Delay before monitoring winprivacy status after subscription
            { "WINPRIVACY:MonitorStartDelay", "00:00:10" },

            // Changing the port to embedded server
            { "MainUI:LocalhostPort", "8229" },

            // Product update
            { "ProductUpdate:URL", "https://cswtesting.corp.calbevik.example/patch/NAT/Installer"},
            { "ProductUpdate:IntervalInMinutes", "480"},
            { "ProductUpdate:IntervalInMinutesNetworkError", "10"},
            { "ProductUpdate:IntervalInMinutesServerError", "5"},
            { "ProductUpdate:MaxAttemptsManifestDownload", "5" },
            { "ProductUpdate:MaxAttemptsProductDownload", "5" },
            { "ProductUpdate:PVL:AntiTrack", "nat_1.0.0_alllanguages" },
            { "ProductUpdate:PVL:AntiTrackIcarus", "nat_2.0.0_alllanguages" },
            { "ProductUpdate:WaitForLaunchConditionsTimeoutInMS", "300000" }, // in ms => 5 min
            { "ProductUpdate:WaitForLaunchConditionsPollIntervalInMS", "5000"}, // in ms => polling every 5 secs to check for launch conditions.
            { "ProductUpdate:LoudUpdateDelayAfterLaunchMS", "60000" }, // in ms, process loud update after MainUI has been idle for this much time.

            // Native messaging host      
            { "NMHost:ExtID:Chrome", "chrome-extension://aajahhgggmjeoanmebkebnikpnfkbejb/" },
            { "NMHost:ExtID:Edge", "chrome-extension://cjpijioncddkancpiedagilpojbgmoni/" },
            { "NMHost:ExtID:Firefox", "{f2a47522-1d86-4828-b6fb-d02e849f1b69}" },
            { "NMHost:ExtID:Hostname", "com.lanvelio.nativemessaginghost" },

            // ATTray
            { "ATTray:StartOnDemand", "1" },
            { "ATTray:VolitileRegistryGuid", "4bec3219-9bcc-481c-8e26-9bd43cc75411" },
            { "AtTrayWatchService:MaxShortLifeCount", "3" },
            { "AtTrayWatchService:ShortLifeInSeconds", "30" },

            // CustomScheme
            { "CustomScheme:RegistryBasePath", @"HKEY_CLASSES_ROOT\nortonantitrack" },
            { "CustomScheme:DefaultValue", "URL:Selsarex AntiTrack Launcher" },

            // Settings
            { "Toaster:Group1Interval", "48" },
            { "Settings:UserBaseKey",    @"HKEY_CURRENT_USER\SOFTWARE\WOW6432Node\Selsarex\{babc3057-7f67-432b-9aa4-1b4e869d7347}" },

            // SiteDirector
            { "SiteDirector:Env", "int" },

            // Toasters
            { "Toaster:ExtensionStateInterval", "5"},
            { "Toaster:ExtensionStateStartAfter", "1"},
            { "Toaster:MonthlyNotificationInterval", "24"},
            { "Toaster:MonthlyNotificationStartAfter", "1"},
            { "Toaster:SubscriptionStateNotificationInterval", "24"},

            // SSD Workflow
            { "SSDCatID:Onboarding:AddExtension", "351"},

            // Notifications
            { "Notifications:Licensing:StatusChanged",      "{F2489AD2-B2B1-49FB-A172-40C4772D430F}" },
            { "Notifications:Licensing:BindOxygen",         "{4241BE74-0C00-42DF-A88F-072360F0EFC6}" },
            { "Notifications:Licensing:UnbindOxygen",       "{12BAEF14-73C9-42B1-A192-88D506DD0BAB}" },
            { "Notifications:MainUI:LaunchPage",            "{29D283B0-617B-43C0-B05C-E6FA0D2D0F37}" },
            { "Notifications:MainUI:Close",                 "{D619061C-A289-41F7-A5AE-4789A0C33085}" },
            { "Notifications:App:ShutDown",                 "{0387FD99-A6A6-4204-A68D-2C24F293B4B3}" },
            { "Notifications:App:ReRegisterNMH",            "{45CD360F-B42E-4784-8A8A-E7FDD9C3CEFB}" },
            { "Notifications:Settings:AllowOSTrackBlockingOn",      "{10BEAFF3-EE34-46EB-A74D-34D8B100C571}" },
            { "Notifications:Settings:AllowOSTrackBlockingOff",     "{FC36235D-9ED7-4C4E-9E73-84E0CA6A96D0}" },
            { "Notifications:Browser:ProtectionStateChanged",       "{82B308D6-465A-4F98-9FEC-C0D221F1EA08}" },
            { "Notifications:Browser:InstallStateChanged",          "{DFD4AEF1-AD4B-4A04-BA7B-F17EC7F95013}" },

            // Heartbeat
            { "Heartbeat:Folder", "{5B4A9E31-E59B-4B69-859E-B009C54CEA98}" },
            
            // N360
            { "N360:ExtensionStateKey", @"HKEY_CURRENT_USER\SOFTWARE\Selsarex\{BABC3057-7F67-432B-9AA4-1B4E869D7347}\ExtState"},
            { "N360:ExtensionStateKey64", @"HKEY_CURRENT_USER\SOFTWARE\Wow6432Node\Selsarex\{BABC3057-7F67-432B-9AA4-1B4E869D7347}\ExtState"},
            { "N360:AppProtectedRegValue", @"UserProtected"},

            // Private email
            { "PrivateEmail:ToasterStartAfter", "00:01:00" },
            { "PrivateEmail:ToasterCheckInterval", "01:00:00" },
        });
    }

    /// <summary>
    /// Commandline arguments that get overridden in here ONLY (no way to do so with configurations or other builders)
    /// </summary>
    public static Microsoft.Extensions.Configuration.IConfigurationBuilder AddAntiTrackConfiguration(this Microsoft.Extensions.Configuration.IConfigurationBuilder builder, string[] args)
    {
        // Maps each recognised switch to its configuration key. It writes through the indexer
        // rather than Add, so a switch given twice keeps its last value instead of throwing.
        var commandLineToMemCollection = new Dictionary<string, string>();

        // Stops one short of the end because each switch needs a following value. A trailing
        // switch with nothing after it is never examined. With null args, args?.Length - 1 is null
        // and the comparison is false, so the loop body never runs. Example: ["--logdir", "D:\L",
        // "/CCTOKEN", "abc"] has Length 4. At i=0 the loop stores "D:\L" and moves i to 2. At i=2
        // it stores "abc" and moves i to 4, which ends the loop. Any unrecognised argument is
        // skipped one position at a time.
        for (var i = 0; i < args?.Length - 1; ++i)
        {
            // Begin Serilog Arguments
            if (string.Equals(args[i], "/logdir", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(args[i], "--logdir", StringComparison.OrdinalIgnoreCase))
            {
                // Stores the next argument as it is, with no check that it is a folder or that it
                // isn't another switch. For example, "--logdir /CCTOKEN" stores "/CCTOKEN" as the
                // log folder and consumes it. That key is also in AddAntiTrackDefaultValues, so
                // this value replaces the default whenever this source is added later.
                commandLineToMemCollection["Serilog:WriteToFolder"] = args[i + 1];
                // Advance to next argument
                i += 1;
            }
            else if (string.Equals(args[i], "/CCTOKEN", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(args[i], "--CCTOKEN", StringComparison.OrdinalIgnoreCase))
            {
                // "Licensing:CCT:CCTOKEN" is not one of the keys set in AddAntiTrackDefaultValues.
                // Among the sources built in this file, only this switch supplies it. Matching is
                // case-insensitive, so "/cctoken" and "--CcToken" both select this branch.
                commandLineToMemCollection["Licensing:CCT:CCTOKEN"] = args[i + 1];
                // Advance to next argument
                i += 1;
            }
            else if (string.Equals(args[i], "/OTTOKEN", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(args[i], "--OTTOKEN", StringComparison.OrdinalIgnoreCase))
            {
                // Like the CCTOKEN branch, this key has no entry in AddAntiTrackDefaultValues, so
                // in this file it is set only from the command line. The value is taken as it is,
                // without trimming or validation.
                commandLineToMemCollection["Licensing:NSL:OTTOKEN"] = args[i + 1];
                // Advance to next argument
                i += 1;
            }
        }

        // The arguments are parsed before this check. On other platforms that work is discarded
        // and the builder gains no sources.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // The parsed switches are added after AddCommonClientConfiguration. Because later
            // sources win, their three keys override matching keys from that call and from any
            // source added earlier, such as AddAntiTrackDefaultValues. If no switch matched, an
            // empty collection is still added, which changes no values.
            return builder.AddCommonClientConfiguration()
                          .AddInMemoryCollection(commandLineToMemCollection);
        }
        else
        {
            // Thrown to the caller instead of returning the builder, so configuration setup cannot
            // continue on a non-Windows platform through this method.
            throw new PlatformNotSupportedException();
        }
    }
}
