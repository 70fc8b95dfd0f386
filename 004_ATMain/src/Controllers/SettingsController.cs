/*
 * Serves three browser requests for user settings: read, write and clear. The browser sees one
 * JSON Settings object, but storage splits it: the tracker-blocking flag goes to global storage as
 * the text of bool.ToString(), the other fields go to local storage as LocalSetting JSON under the
 * settings key, and reads take the last-cleared time from a separate cleanup-date key. Reads merge
 * these parts back into one Settings object. A write first compares the incoming tracker-blocking
 * flag with the stored one and posts an on or off notification when they differ, then stores both
 * parts.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using GarreDex.interfaces;
using ATTray.Components;
using Chromely;
using Chromely.Core;
using Chromely.Core.Network;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace ATMain.Controllers
{
    /// <summary>
    /// Response body for setData; isSuccess stays false unless the local settings write succeeds.
    /// </summary>
    public class OperationStatus
    {
        public bool isSuccess { get; set; }
    }

    // Define and register flow request and response handlers
    // Use when communicating with the browser to notify js/native.
    [ControllerProperty(Name = "SettingsController")]
    class SettingsController : ChromelyController
    {
        private readonly IStatsStorage _statsStorage;
        internal IConfiguration _configuration;
        private readonly IGlobalStorage _globalStorage;
        private readonly ILocalStorage _localStorage;
        private readonly GarreDex.interfaces.IATNotifications _notifications;
        private readonly ILogger<SettingsController> _logger;


        /// <summary>
        /// Registers the three routes the browser calls; each handler answers with a response
        /// carrying the request's id.
        /// </summary>
        public SettingsController(IStatsStorage statsStorage, ILocalStorage localStorage, IGlobalStorage globalStorage, IATNotifications notifications, IConfiguration configuration, ILogger<SettingsController> logger)
        {
            _statsStorage = statsStorage;
            _localStorage = localStorage;
            _globalStorage = globalStorage;
            _notifications = notifications;
            _configuration = configuration;
            _logger = logger;
            RegisterRequest("/settingsController/setData", SetData);
            RegisterRequest("/settingsController/getData", GetData);
            RegisterRequest("/settingsController/clearData", ClearData);
        }

        /// <summary>
        /// Stores the posted settings JSON and answers with the serialized OperationStatus, status
        /// 200 on success or 400 when the local write reports failure. A null request or missing
        /// post data throws instead of producing an error response.
        /// </summary>
        private IChromelyResponse SetData(IChromelyRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }
            _logger.LogInformation("Received Settings SetData REQUEST: {request}", JsonSerializer.Serialize(request));
            if (request.PostData == null)
            {
                throw new Exception("Post data is null or invalid.");
            }
            OperationStatus os = new OperationStatus();
            // PostData.ToString() must yield the settings JSON text; malformed JSON makes the
            // deserializer throw inside StoreSettingsToDB, and that exception is not caught here.
            if (StoreSettingsToDB(request.PostData.ToString()))
            {
                os.isSuccess = true;
            }
            return new ChromelyResponse(request.Id)
            {
                Data = JsonSerializer.Serialize(os),
                Status = os.isSuccess ? 200 : 400
            };
        }

        /// <summary>
        /// Returns the merged settings as JSON with status 200 even when reading storage failed; in
        /// that case the body can be the JSON text null or a partly loaded object.
        /// </summary>
        private IChromelyResponse GetData(IChromelyRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }
            _logger.LogInformation("Received Settings GetData REQUEST: {request}", JsonSerializer.Serialize(request));
            return new ChromelyResponse(request.Id)
            {
                Data = RetrieveSettingsFromDB(),
                Status = 200
            };
        }

        /// <summary>
        /// Clears stats, then rewrites the settings with lastCleared set to the current Unix time
        /// in milliseconds. If clearing stats throws, 0 is written instead and the response is 400
        /// with no data; otherwise it is 200 with the stored JSON only when the local write also
        /// succeeds.
        /// </summary>
        private IChromelyResponse ClearData(IChromelyRequest request)
        {
            _logger.LogInformation("Received Clear Data REQUEST: {request}", JsonSerializer.Serialize(request));

            var clearTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Reads the current settings first so the rewrite keeps every other field; a null
            // result falls back to defaults below.
            var updatedSettings = JsonSerializer.Deserialize<Settings>(RetrieveSettingsFromDB());

            try
            {
                _statsStorage.ClearStats();
            }
            catch (Exception ex)
            {
                // Zero marks the failed clear both in the stored settings and in the status check
                // below.
                clearTimestamp = 0L;
                _logger.LogError(ex, "Stats clear data failed");
            }

            if (updatedSettings == null)
            {
                updatedSettings = new Settings { allowNotification = true, isClearing = false, lastCleared = DateTime.MinValue.ToBinary(), allowOSTrackerBlocking = true, osTrackerBlockingNotified = false };
            }
            updatedSettings.lastCleared = clearTimestamp;

            var message = JsonSerializer.Serialize(updatedSettings);

            // Uses the same path as setData, so the stored tracker-blocking flag is compared and
            // rewritten too; a notification follows only if the value read above differs from
            // global storage.
            var status = StoreSettingsToDB(message);

            return new ChromelyResponse(request.Id)
            {
                Data = clearTimestamp > 0 && status ? message : null,
                Status = clearTimestamp > 0 && status ? 200 : 400
            };
        }

        /// <summary>
        /// Starts from defaults (notifications on, tracker blocking on, lastCleared as
        /// DateTime.MinValue.ToBinary()) and overlays the stored LocalSetting JSON, the global flag
        /// and the cleanup-date key. Any exception is logged and whatever was built so far is
        /// returned, which is null when the failure happens before the merge step.
        /// </summary>
        protected Settings? RetriveCombineDataFromDB()
        {
            Settings? settings = null;
            LocalSetting? localSetting = null;
            GlobalSetting? globalSetting = null;
            try
            {
                if (localSetting == null)
                {
                    localSetting = new LocalSetting { allowNotification = true, isClearing = false, lastCleared = DateTime.MinValue.ToBinary(), osTrackerBlockingNotified = false };
                }

                if (globalSetting == null)
                {
                    globalSetting = new GlobalSetting { allowOSTrackerBlocking = true };
                }

                var dbSettingValue = "";
                // When the settings key holds a value, the stored JSON replaces the whole default
                // LocalSetting; stored JSON null leaves localSetting null, so the merge below
                // throws into the catch and the method returns null.
                if (_localStorage.getValue(ATMain.Constant.LocalStorageKey.SETTINGS, ref dbSettingValue, ""))
                {
                    localSetting = JsonSerializer.Deserialize<LocalSetting>(dbSettingValue);
                }

                var dbAllowOSTrackerBlocking = "";
                if (_globalStorage.getValue(ATMain.Controllers.GlobalStorageKey.ALLOWOSTRACKERBLOCKING, ref dbAllowOSTrackerBlocking, ""))
                {
                    // Only the exact text "True" reads as enabled; for example a stored "False" or
                    // "true" reads as false, while a missing key keeps the default true.
                    globalSetting.allowOSTrackerBlocking = dbAllowOSTrackerBlocking.Equals("True");
                }

                if (settings == null)
                {
                    settings = new Settings { allowNotification = true, isClearing = false, lastCleared = DateTime.MinValue.ToBinary(), allowOSTrackerBlocking = true, osTrackerBlockingNotified = false };
                }
                settings.isClearing = localSetting.isClearing;
                settings.allowNotification = localSetting.allowNotification;
                settings.osTrackerBlockingNotified = localSetting.osTrackerBlockingNotified;
                settings.allowOSTrackerBlocking = globalSetting.allowOSTrackerBlocking;

                var dbLastCleared = 0L;
                // The last-cleared time comes from its own key, not from the settings JSON, and
                // overwrites the default set above.
                _localStorage.getValue(ATMain.Constant.LocalStorageKey.LAST_CLEANUP_DATE, ref dbLastCleared, 0);
                settings.lastCleared = dbLastCleared;

            }
            catch (System.Exception ex)
            {
                _logger.LogError(ex, "RetriveCombineDataFromDB");
            }
            return settings;
        }

        /// <summary>
        /// Serializing a null merge result yields the JSON text null.
        /// </summary>
        protected string RetrieveSettingsFromDB()
        {
            return System.Text.Json.JsonSerializer.Serialize(RetriveCombineDataFromDB());
        }


        /// <summary>
        /// Reads the stored flag (true when nothing is stored) and posts a notification only on a
        /// change: stored "False" with a request of true posts the on trigger, stored "True" with
        /// true posts nothing. Errors are logged and swallowed.
        /// </summary>
        private void PostOSTrackerBlockingEvent(bool allowOSTrackerBlocking)
        {
            GlobalSetting? globalSetting = null;
            try
            {
                if (globalSetting == null)
                {
                    globalSetting = new GlobalSetting { allowOSTrackerBlocking = true };
                }

                var dbAllowOSTrackerBlocking = "";
                if (_globalStorage.getValue(ATMain.Controllers.GlobalStorageKey.ALLOWOSTRACKERBLOCKING, ref dbAllowOSTrackerBlocking, ""))
                {
                    globalSetting.allowOSTrackerBlocking = dbAllowOSTrackerBlocking.Equals("True");
                }

                if (globalSetting.allowOSTrackerBlocking != allowOSTrackerBlocking)
                {
                    if (allowOSTrackerBlocking)
                    {
                        _logger.LogInformation("Post Notifications:Settings:AllowNotificationOn");
                        _notifications.Post(ATMain.Controllers.NotificationConfiguration.OSTrackerBlockingOnTrigger, true);
                    }
                    else
                    {
                        _logger.LogInformation("Post Notifications:Settings:AllowNotificationOff");
                        _notifications.Post(ATMain.Controllers.NotificationConfiguration.OSTrackerBlockingOffTrigger, true);
                    }
                }
            }
            catch (System.Exception ex)
            {
                _logger.LogError(ex, "Exception in Post notification for toggle button!");
            }
        }

        /// <summary>
        /// Overwrites the whole settings entry with the LocalSetting JSON and passes on local
        /// storage's success result.
        /// </summary>
        private bool StoreSettingsToLocalDB(LocalSetting localSettings)
        {
            string dbSettingValue = System.Text.Json.JsonSerializer.Serialize(localSettings);
            return _localStorage.setValue(ATMain.Constant.LocalStorageKey.SETTINGS, dbSettingValue);
        }

        /// <summary>
        /// Splits one Settings into its local and global parts, creating defaults for any null
        /// argument; a null settings is treated as the defaults, so tracker blocking comes out on.
        /// </summary>
        private static void seperateDataInRespSettings(Settings settings, ref LocalSetting? localSetting, ref GlobalSetting? globalSetting)
        {
            if (settings == null)
            {
                settings = new Settings { allowNotification = true, isClearing = false, lastCleared = DateTime.MinValue.ToBinary(), allowOSTrackerBlocking = true, osTrackerBlockingNotified = false };
            }

            if (localSetting == null)
            {
                localSetting = new LocalSetting { allowNotification = true, isClearing = false, lastCleared = DateTime.MinValue.ToBinary(), osTrackerBlockingNotified = false };
            }
            if (globalSetting == null)
            {
                globalSetting = new GlobalSetting { allowOSTrackerBlocking = true };
            }

            // lastCleared is copied into the local JSON as well, though reads take it from the
            // cleanup-date key.
            localSetting.osTrackerBlockingNotified = settings.osTrackerBlockingNotified;
            localSetting.isClearing = settings.isClearing;
            localSetting.allowNotification = settings.allowNotification;
            localSetting.lastCleared = settings.lastCleared;

            globalSetting.allowOSTrackerBlocking = settings.allowOSTrackerBlocking;

        }

        // Update Settings
        private bool StoreSettingsToDB(string settings)
        {
            // JSON text null deserializes to null and stores the defaults; malformed JSON throws
            // before anything is stored.
            LocalSetting? localSetting = null;
            GlobalSetting? globalSetting = null;
            seperateDataInRespSettings(JsonSerializer.Deserialize<Settings>(settings), ref localSetting, ref globalSetting);

            // Runs before the global write so the comparison still sees the old stored value.
            PostOSTrackerBlockingEvent(globalSetting.allowOSTrackerBlocking);

            // The result of this write is ignored; only the local write decides the returned
            // success.
            _globalStorage.setValue(ATMain.Controllers.GlobalStorageKey.ALLOWOSTRACKERBLOCKING, globalSetting.allowOSTrackerBlocking.ToString());

            return StoreSettingsToLocalDB(localSetting);
        }
    }
}
