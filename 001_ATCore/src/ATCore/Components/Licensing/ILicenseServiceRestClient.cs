/*
 * Asynchronously refreshes the license through a service call and returns the response text.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ATCore.Components.Licensing
{
    public interface ILicenseServiceRestClient
    {
        Task<string> RefreshLicenseAsync(CancellationToken ct);
    }
}
