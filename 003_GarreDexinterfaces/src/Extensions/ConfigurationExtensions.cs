/*
 * Reads the product display name for the installed UI language, with a fallback to the unqualified
 * setting.
 */
using Microsoft.Extensions.Configuration;
using System.Globalization;

namespace GarreDex.interfaces.Extensions
{
    public static class ConfigurationExtensions
    {
        public static string ProductDisplayName(this IConfiguration configuration)
        {
            string lang = CultureInfo.InstalledUICulture.ThreeLetterISOLanguageName;

            // With an English UI the key is "PRODUCTNAME:eng"; a null or empty value falls back to
            // "PRODUCTNAME", which may be null too.
            string name = configuration["PRODUCTNAME:" + lang];
            if (string.IsNullOrEmpty(name))
                name = configuration["PRODUCTNAME"];
            
            return name;
        }
    }
}
