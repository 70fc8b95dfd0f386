/*
 * Supplies access, ID and refresh tokens asynchronously, each as a cancellable string result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ATCore.Components.Licensing
{
    public interface ISSOTokenProvider
    {
        Task<string> GetAccessToken(CancellationToken ct);

        Task<string> GetIDToken(CancellationToken ct);

        Task<string> GetRefreshToken(CancellationToken ct);
    }
}
