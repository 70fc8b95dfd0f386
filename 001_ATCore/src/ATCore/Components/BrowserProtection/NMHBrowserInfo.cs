using System.ComponentModel;
using Newtonsoft.Json;

namespace ATCore.Components.BrowserProtection
{
    /// <summary>
    /// The browser info deserialized data allowing extension of browser invormation by using the current BrowserID-known information above.
    /// </summary>
    /*
    NMH JSON with the Browser info, not the presence and state one 
    {
    "name": "browser_status", 
    "browser": "chrome",
    "browserVersion": "120.0.6099.71",
    "extensionName": "Google-n360-chrome",
    "extensionVersion": "1.2.7.11"
    }
    * @note browserVersion, extensionName and extensionVersion will have the value "unknown" in case NMH cannot extract the information
    */
    public class NMHBrowserInfo
    {
        /// <summary>
        /// <para>
        /// Deserialize the mandatory browser string.
        /// </para>
        /// <para>
        /// Possible values are : "chrome", "edge" and "firefox".
        /// </para>
        /// </summary>
        [JsonProperty("browser", Required = Required.Always)]
        public string Name { get; set; }

        /// <summary>
        /// <para>
        /// Deserialize the optional browser version, default value if not present is "unknown".
        /// </para>
        /// </summary>
        [JsonProperty("browserVersion", DefaultValueHandling = DefaultValueHandling.Populate, Required = Required.Default), DefaultValue("unknown")]
        public string Version { get; set; }

        /// <summary>
        /// <para>
        /// Deserialize the optional extension name, default value if not present is "unknown".
        /// </para>
        /// </summary>
        [JsonProperty("extensionName", DefaultValueHandling = DefaultValueHandling.Populate, Required = Required.Default), DefaultValue("unknown")]
        public string ExtensionName { get; set; }

        /// <summary>
        /// <para>
        /// Deserialize the optional extension version, default value if not present is "unknown".
        /// </para>
        /// </summary>
        [JsonProperty("extensionVersion", DefaultValueHandling = DefaultValueHandling.Populate, Required = Required.Default), DefaultValue("unknown")]
        public string ExtensionVersion { get; set; }
    }
}
