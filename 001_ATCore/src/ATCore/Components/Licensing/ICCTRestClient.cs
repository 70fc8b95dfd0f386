/*
 * Sends mining data for silent activation asynchronously and returns the response text.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ATCore.Components.Licensing
{
    public interface ICCTRestClient
    {
        Task<string> SilentActivationAsync(CCTMiningData requestContent, CancellationToken ct);
    }
}
