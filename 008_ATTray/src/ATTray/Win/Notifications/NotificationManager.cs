/*
 * Wraps the native ToastHelper exports. Create hands out Notification builders, and Show displays
 * their XML and reports a ui_cta show event. The other members register, count or remove toasts,
 * turning a failing HRESULT into an exception through ThrowIfFailed.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ATTray.Win.Notifications;
using GarreDex.interfaces;
using Sentry;
using System.Text.RegularExpressions;

namespace ATTray.Win.Notifications
{
    public class NotificationManager : INotificationManager
    {
        private readonly IHerpTelemetry _telemetry;

        public NotificationManager(IHerpTelemetry telemetry)
        {
            _telemetry = telemetry;
        }

        public void RegisterActivator(string commandLine, string CLSID, string appId, string shortcutPath, bool additionalDataOnly)
        {
            ToastHelper.Install(commandLine, CLSID, appId, shortcutPath, additionalDataOnly).ThrowIfFailed();
        }

        public void UnregisterActivator(string CLSID)
        {
            ToastHelper.Uninstall(CLSID).ThrowIfFailed();
        }

        public INotification Create()
        {
            return new Notification();
        }

        /// <summary>
        /// ThrowIfFailed runs first, so size is returned only after a success code.
        /// </summary>
        public int GetCount(string appId)
        {
            ToastHelper.GetToastsCount(appId, out var size).ThrowIfFailed();
            return size;
        }

        /// <summary>
        /// Branches go from most to least specific, so appId plus tag with no group removes by tag
        /// alone and ignores appId; all three null calls Clear().
        /// </summary>
        public void Remove(string appId, string group, string tag)
        {
            if (appId != null && group != null && tag != null)
            {
                ToastHelper.RemoveGroupedTagWithId(tag, group, appId).ThrowIfFailed();
            }
            else if (group != null && tag != null)
            {
                ToastHelper.RemoveGroupedTag(tag, group).ThrowIfFailed();
            }
            else if (appId != null && group != null)
            {
                ToastHelper.RemoveGroupWithId(group, appId).ThrowIfFailed();
            }
            else if (tag != null)
            {
                ToastHelper.Remove(tag).ThrowIfFailed();
            }
            else if (group != null)
            {
                ToastHelper.RemoveGroup(group).ThrowIfFailed();
            }
            else if (appId != null)
            {
                ToastHelper.ClearWithId(appId).ThrowIfFailed();
            }
            else
            {
                ToastHelper.Clear().ThrowIfFailed();
            }
        }

        /// <summary>
        /// Only COMException is caught and sent to Sentry; other exception types, including
        /// Regex.Match on a null tag, reach the caller.
        /// </summary>
        public void Show(string content, string appId, string tag, bool suppressPopup = false, string group = null)
        {
            try
            {
                ToastHelper.DisplayToast(tag, group, appId, content, suppressPopup).ThrowIfFailed();

                // Runs only after DisplayToast succeeded; tag "sub_expiring_7" gives cta_name
                // notification_sub_expiring and cta_data {"action": "show", "days_remaining": 7}.
                var regexSubExpiring = Regex.Match(tag, @"^sub_expiring_(\d+)$");
                string ctaName;
                string ctaData;
                if (regexSubExpiring.Success)
                {
                    ctaName = "notification_sub_expiring";
                    ctaData = "{\"action\": \"show\", \"days_remaining\": " + regexSubExpiring.Groups[1].Value + "}";
                }
                else
                {
                    ctaName = "notification_" + tag;
                    ctaData = "{\"action\": \"show\"}";
                }

                var ctaParams = new Dictionary<string, string> {
                    { "cta_name", ctaName },
                    { "cta_data", ctaData }
                };
                // A null telemetry dependency skips the event.
                _telemetry?.SendEvent("ui_cta", ctaParams);
            }
            catch (COMException ex)
            {
                SentrySdk.CaptureException(ex);
            }
        }
    }
}
