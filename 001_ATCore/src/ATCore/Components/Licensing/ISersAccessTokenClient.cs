/*
 * Exchanges a refresh token for a new Sers access token asynchronously, returning text.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ATCore.Components.Licensing
{
    public interface ISersAccessTokenClient
    {
        Task<string> RefreshSersAccessTokenAsync(string refreshToken, CancellationToken ct);
    }
}
