/*
 * Extension methods on INotificationManager that build toast notifications and return the
 * NativeContent string from a builder chain started by Create(). Each toaster sets a title,
 * content, a logo, one action and an arguments string. The action id and the arguments carry the
 * same page key, in two cases followed by a number, so a click on the body and a click on the
 * button report the same key. Icons are PNG files next to the running executable, combined into an
 * absolute path and wrapped in a Uri. The text comes from resource strings, some of them filled in
 * with String.Format.
 */
using System.Diagnostics;

namespace ATTray.Extension
{
    public static class NotificationManagerExtension
    {
        /// <summary>
        /// Page keys used as action and argument values; ext_install and sub_expiring get an
        /// underscore and a number appended.
        /// </summary>
        private const string EXTENSION_INSTALL_INSTRUCTIONS_PAGE = "ext_install";
        private const string EXTENSION_NOT_ON_PRIMARY = "ext_primary";
        private const string MONTHLY_NOTIFICATION_PAGE = "reportcard";
        private const string PRODUCT_UPDATE_AVAILABLE_PAGE = "update";
        private const string SUBSCRIPTION_EXPIRING = "sub_expiring";
        private const string SUBSCRIPTION_EXPIRED_GRACE = "sub_expired_grace";
        private const string PRIVATE_EMAIL_KEEP = "keep_pe";

        public static string GetExtensionNotInstalledToaster(
            this GarreDex.interfaces.INotificationManager notificationManager, int sequenceID)
        {
            // Builds an absolute path from the main module's directory, which new Uri accepts as a
            // file URI.
            var iconDangerPath = $@"{Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule!.FileName)!, @"icon-status-dark-danger-48.png")}";
            // Titles and contents rotate by sequenceID % 3; for example, sequenceID 4 selects
            // index 1, the setup-prompt title and content. A negative sequenceID gives a negative
            // remainder and the list indexer throws.
            var titles = new List<string>
            {
                ATCore.Properties.Resources.NOT_PROTECTED_TITLE,
                ATCore.Properties.Resources.SETUP_PROMPT_TITLE,
                ATCore.Properties.Resources.NOT_USING_ANTITRACK_TITLE
            };
            var contents = new List<string>
            {
                ATCore.Properties.Resources.NOT_PROTECTED_CONTENT,
                ATCore.Properties.Resources.SETUP_PROMPT_CONTENT,
                ATCore.Properties.Resources.SETUP_PROMPT_CONTENT
            };

            // The action and arguments become for example ext_install_4, so the click handler can
            // tell which variant in the rotation was shown.
            return notificationManager.Create()
                                   .AddTitle(titles[sequenceID % titles.Count])
                                   .AddContent(contents[sequenceID % contents.Count])
                                   .AddLogo(new Uri(iconDangerPath))
                                   .AddAction(ATCore.Properties.Resources.ENABLE_PROTECTION_CTA, $"{EXTENSION_INSTALL_INSTRUCTIONS_PAGE}_{sequenceID}")
                                   .AddArguments($"{EXTENSION_INSTALL_INSTRUCTIONS_PAGE}_{sequenceID}")
                                   .NativeContent;
        }

        public static string GetExtensionNotOnPrimaryToaster(
            this GarreDex.interfaces.INotificationManager notificationManager,
            string name, string productDisplayName)
        {
            var iconPath = $@"{Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule!.FileName)!, @"anti-track-product-icon-48.png")}";

            // Normalises the browser name to title case, so "FIREFOX" becomes "Firefox". An empty
            // name makes Substring throw. Both case changes use the current culture.
            var toTitleCase = name.Substring(0, 1).ToUpper();
            var peBrowser = $@"{toTitleCase}{name[1..].ToLower()}";

            return notificationManager.Create()
                                   .AddTitle(String.Format(ATCore.Properties.Resources.INSTALL_ANTITRACK_PRIMARY_TITLE, productDisplayName))
                                   .AddContent(String.Format(ATCore.Properties.Resources.INSTALL_ANTITRACK_PRIMARY_CONTENT, peBrowser))
                                   .AddLogo(new Uri(iconPath))
                                   .AddAction(ATCore.Properties.Resources.INSTALL_PRIMARY_CTA, EXTENSION_NOT_ON_PRIMARY)
                                   .AddArguments(EXTENSION_NOT_ON_PRIMARY)
                                   .NativeContent;
        }

        /// <summary>
        /// The same total fills the title and the message, and the action and arguments are both
        /// the plain reportcard key.
        /// </summary>
        public static string GetMonthlyNotificationToaster(this GarreDex.interfaces.INotificationManager notificationManager, string productDisplayName, long total)
        {
            var iconPath = $@"{Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule!.FileName)!, @"anti-track-product-icon-48.png")}";
            return notificationManager.Create()
                .AddTitle(string.Format(ATCore.Properties.Resources.MNTitle, total))
                .AddContent(string.Format(ATCore.Properties.Resources.MNMessage, productDisplayName, total))
                .AddArguments(MONTHLY_NOTIFICATION_PAGE)
                .AddLogo(new Uri(iconPath))
                .AddAction(ATCore.Properties.Resources.MNButton, $@"{MONTHLY_NOTIFICATION_PAGE}")
                .NativeContent;
        }

        public static string GetProductUpdateAvailableToaster(this GarreDex.interfaces.INotificationManager notificationManager, string productDisplayName)
        {
            var iconPath = $@"{Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule!.FileName)!, @"anti-track-product-icon-48.png")}";
            return notificationManager.Create()
                .AddTitle(String.Format(ATCore.Properties.Resources.UPDATE_AVAILABLE, productDisplayName))
                .AddContent(ATCore.Properties.Resources.UPDATE_AVAILABLE_CONTENT)
                .AddArguments(PRODUCT_UPDATE_AVAILABLE_PAGE)
                .AddLogo(new Uri(iconPath))
                .AddAction(ATCore.Properties.Resources.UPDATE_NOW, $@"{PRODUCT_UPDATE_AVAILABLE_PAGE}")
                .NativeContent;
        }

        /// <summary>
        /// Below 10 remaining days the toaster turns urgent: it uses the alert icon, a title with
        /// both the product name and the day count, and fixed renew text. At 10 or more it uses the
        /// product icon and a title that holds only the days. For example, 9 days gives the alert
        /// layout and the key sub_expiring_9.
        /// </summary>
        public static string GetSubscriptionStateExpiringToaster(this GarreDex.interfaces.INotificationManager notificationManager, int remainingDays, string productDisplayName)
        {
            var executablePath = Process.GetCurrentProcess().MainModule!.FileName;
            var toasterTitle = remainingDays < 10
                ? String.Format(ATCore.Properties.Resources.EXPIRING_ANTITRACK_WILL_EXPIRE_TITLE, productDisplayName, remainingDays)
                : String.Format(ATCore.Properties.Resources.EXPIRING_ANTITRACK_PROTECTION_ENDS_TITLE, remainingDays);

            var toasterMessage = remainingDays < 10
                ? ATCore.Properties.Resources.CONTENT_RENEW_YOUR_SUBSCRIPTION_NOW
                : String.Format(ATCore.Properties.Resources.EXPIRING_ANTITRACK_PROTECTION_ENDS_CONTENT, productDisplayName);

            var subscriptionStateIcon = remainingDays < 10
                ? @$"icon-status-dark-alert-48.png"
                : @"anti-track-product-icon-48.png";

            var iconPath = @$"{Path.Combine(Path.GetDirectoryName(executablePath)!, subscriptionStateIcon)}";

            return notificationManager.Create()
                .AddTitle(toasterTitle)
                .AddContent(toasterMessage)
                .AddLogo(new Uri(iconPath))
                .AddAction(ATCore.Properties.Resources.EXPIRING_ANTITRACK_CTA, $"{SUBSCRIPTION_EXPIRING}_{remainingDays}")
                .AddArguments($"{SUBSCRIPTION_EXPIRING}_{remainingDays}")
                .NativeContent;
        }

        public static string GetSubscriptionStateExpiredGraceToaster(this GarreDex.interfaces.INotificationManager notificationManager, string productDisplayName)
        {
            // The icon directory comes from Environment.ProcessPath rather than the main module's
            // file name that the other toasters use.
            var iconDanger = @$"{Path.Combine(Path.GetDirectoryName(System.Environment.ProcessPath)!, @"icon-status-dark-danger-48.png")}";

            return notificationManager.Create()
                .AddTitle(String.Format(ATCore.Properties.Resources.EXPIRED_ANTITRACK_TITLE, productDisplayName))
                .AddContent(ATCore.Properties.Resources.CONTENT_RESUBSCRIBE_TO_STOP_TRACKING)
                .AddLogo(new Uri(iconDanger))
                .AddAction(ATCore.Properties.Resources.EXPIRING_ANTITRACK_CTA, $@"{SUBSCRIPTION_EXPIRED_GRACE}")
                .AddArguments($@"{SUBSCRIPTION_EXPIRED_GRACE}")
                .NativeContent;
        }

        /// <summary>
        /// A fixed key, keep_pe, serves as both the action and the arguments, so this toaster
        /// carries no variant number.
        /// </summary>
        public static string GetPrivateEmailToaster(this GarreDex.interfaces.INotificationManager notificationManager,
            string productDisplayName)
        {
            var iconPath = $@"{Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule!.FileName)!, @"anti-track-product-icon-48.png")}";

            return notificationManager.Create()
                                   .AddTitle(String.Format(ATCore.Properties.Resources.PRIVATE_EMAIL_TITLE, productDisplayName))
                                   .AddContent(ATCore.Properties.Resources.PRIVATE_EMAIL_CONTENT)
                                   .AddLogo(new Uri(iconPath))
                                   .AddAction(ATCore.Properties.Resources.KEEPS_EMAIL_PRIVATE, PRIVATE_EMAIL_KEEP)
                                   .AddArguments(PRIVATE_EMAIL_KEEP)
                                   .NativeContent;
        }
    }
}
