/*
 * Holds shared notification constants: short category tags, a descending set of integers each
 * named after its own value, and icon file names.
 */
namespace GarreDex.interfaces
{
    public static class NotificationConstant
    {
        // explicit notification categories as opposed to wild idea not to include category
        public const string EXTENSION_ENABLE = "ext_enable";
        public const string EXTENSION_INSTALL = "ext_install";
        public const string EXTENSION_INSTALL_PRIMARY = "ext_primary";
        public const string REPORT_CARD = "reportcard";
        public const string SUBSCRIPTION_EXPIRED_GRACE = "sub_expired_grace";
        public const string SUBSCRIPTION_EXPIRING = "sub_expiring";
        public const string UPDATE = "update";
        public const string KEEP_EMAIL_PRIVATE = "keep_pe";

        /// <summary>
        /// Each T constant equals the number in its name, from 15 down to 0; nothing here gives a
        /// unit, so renaming one must keep the name and value in step.
        /// </summary>
        public const int T15 = 15;
        public const int T10 = 10;
        public const int T5 = 5;
        public const int T3 = 3;
        public const int T1 = 1;
        public const int T0 = 0;

        // identifiers for icons
        public const string AT_PRODUCT_ICON = "anti-track-product-icon-48.png";
        public const string AT_DANGER_ICON = "icon-status-dark-danger-48.png";
        public const string AT_ALERT_ICON = "icon-status-dark-alert-48.png";
    }
}
