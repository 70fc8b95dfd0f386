/*
 * Declares the same seven asynchronous operations, with the same parameter lists, as the update
 * helper interface but without the Async suffix; update checks and executions return untyped
 * objects.
 */
using System.Threading.Tasks;

namespace GarreDex.interfaces
{
    public interface IPsCmdlet
    {
        public Task<bool> CompleteOperation(string productId, string cmdParams);
        public Task<object> CheckForUpdate(string productId, string cmdParams);
        public Task<object> ExecuteUpdate(string productId, string cmdParams, bool silent, bool async, string id, int sessionId);
        public Task<bool> IsRebootNeeded(string productId);
        public Task<long> GetLanguage(string productId);
        public Task<bool> SetLanguage(string productId, long language);
        public Task<string> GetMidex();
    }
}
