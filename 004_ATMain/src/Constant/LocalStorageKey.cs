/*
 * Holds the key names used for settings in local storage.
 */
namespace ATMain.Constant
{
    public static class LocalStorageKey
    {
        public const string SETTINGS = "settings";

        public const string LAST_CLEANUP_DATE = "statsLastCleanupDate";

    }
}
