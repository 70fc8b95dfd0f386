/*
 * Asynchronously supplies a Sers token string, with cancellation through the token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ATCore.Components.Licensing
{
    public interface ISersTokenProvider
    {
        Task<string> GetSersTokenAsync(CancellationToken ct);
    }
}
