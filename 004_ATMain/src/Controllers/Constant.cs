/*
 * Names the global storage key for the tracker-blocking flag and the notification IDs posted when
 * that flag turns on or off.
 */
namespace ATMain.Controllers
{
    public static class GlobalStorageKey
    {
        public const string ALLOWOSTRACKERBLOCKING = "allowOSTrackerBlocking";
    }
    public static class NotificationConfiguration
    {
        public const string OSTrackerBlockingOnTrigger = "{10BEAFF3-EE34-46EB-A74D-34D8B100C571}";
        public const string OSTrackerBlockingOffTrigger = "{FC36235D-9ED7-4C4E-9E73-84E0CA6A96D0}";
    }
}
