/*
 * Saves identity from a response and asynchronously returns an access token.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace ATCore.Components.Licensing
{
    public interface ISSOService
    {
        bool SaveIdentity(string cctResponse);

        Task<string> GetAccessToken(System.Threading.CancellationToken ct);
    }
}
