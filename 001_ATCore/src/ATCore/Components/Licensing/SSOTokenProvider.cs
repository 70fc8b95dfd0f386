using ATTray.Components;
using System.Threading;
using System.Threading.Tasks;

namespace ATCore.Components.Licensing
{
    /// <summary>
    /// Hands out the tokens of the stored identity as they are; it neither refreshes nor logs in.
    /// An absent identity gives empty strings.
    /// </summary>
    public class SSOTokenProvider : ISSOTokenProvider
    {
        private readonly ILicenseDataStore _licenseDataStore;

        public SSOTokenProvider(ILicenseDataStore licenseDataStore)
        {
            _licenseDataStore = licenseDataStore;
        }

        public Task<string> GetAccessToken(CancellationToken ct)
        {
            return Task.FromResult(_licenseDataStore.GetLicenseData(LicenseDataKeyID.AccessToken));
        }

        public Task<string> GetIDToken(CancellationToken ct)
        {
            return Task.FromResult(_licenseDataStore.GetLicenseData(LicenseDataKeyID.IDToken));
        }

        public Task<string> GetRefreshToken(CancellationToken ct)
        {
            return Task.FromResult(_licenseDataStore.GetLicenseData(LicenseDataKeyID.RefreshToken));
        }
    }
}
