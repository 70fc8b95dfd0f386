/*
 * Plain data types for licensing: settings for the CCT endpoints, a container describing one Cloud
 * Connect job, and a sealed shape for client data whose property names match many keys that
 * GetCCTMiningParams writes.
 */
using GarreDex.interfaces;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using ATTray.Components;

namespace ATCore.Components.Licensing
{
    /// <summary>
    /// Settings holder made only of string properties; each stays null until it is bound or
    /// assigned.
    /// </summary>
    public class CCTSettings
    {
        public string Domain { get; set; }
        public string Login { get; set; }
        public string CdnDomain { get; set; }
        public string CCTUrl { get; set; }
        public string UserAgent { get; set; }
        public string PurchaseUrl { get; set; }
        public string SiteDirector { get; set; }
        public string SiteDirectorHttp { get; set; }
        public string CCTOKEN { get; set; }
    }

    /// <summary>
    /// Data is typed as object, so it can carry any payload; the two flags are plain booleans with
    /// no logic attached here.
    /// </summary>
    public class CloudConnectJobContainer
    {
        public object Data { get; set; }
        public string Job { get; set; }
        public bool Required { get; set; }
        public bool IsJobTobeIssued { get; set; }
    }
  
#pragma warning disable CS8618 // Non-nullable property  is uninitialized. Consider declaring as nullable.
    public sealed class CCTMiningData
    {
    public int ApplicationMajorVersionId { get; set; }
    public string ClientCustomData { get; set; } = string.Empty;
    public string ClientData { get; set; }
    public string ConnectToken { get; set; }
    public string EndPointId { get; set; }
    public string Fingerprint { get; set; }
    public string HighContrastTheme { get; set; } = string.Empty;
    public string LayoutMediaSKU { get; set; }
    public string LayoutProductLanguage { get; set; }
    public int LayoutXlokSKU { get; set; }
    public string LicensePSN { get; set; }
    public string LicenseProductKey { get; set; }
    public string LicenseProductSKU { get; set; }
    public string LicenseType { get; set; }
    public string MachineName { get; set; }
    public string OSLanguage { get; set; }
    public string OSLocale { get; set; }
    public int PartnerUnitId { get; set; }
    public int ProductMajorVersionId { get; set; }
    public string SchemaCategory { get; set; }
    public string SchemaVersion { get; set; }
    }
#pragma warning restore CS8618
}
