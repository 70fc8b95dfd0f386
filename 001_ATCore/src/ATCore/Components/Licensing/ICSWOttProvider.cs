/*
 * Asynchronously obtains an identity string, with cancellation through the token.
 */
using Newtonsoft.Json.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ATCore.Components.Licensing
{
    public interface ICSWOttProvider
    {
        Task<string> GetIdentityAsync(CancellationToken ct);
    }
}
