/*
 * Declares asynchronous product-update operations keyed by product ID: checking for and executing
 * an update, completing an operation, asking whether a reboot is needed, and getting or setting a
 * numeric language. GetMidex takes no product ID.
 */
using System.Threading.Tasks;

namespace GarreDex.interfaces
{
    public interface IIcarusHelper
    {
        public Task<bool> CompleteOperationAsync(string productId, string cmdParams);
        public Task<object> CheckForUpdateAsync(string productId, string cmdParams);
        public Task<object> ExecuteUpdateAsync(string productId, string cmdParams, bool silent, bool async, string id, int sessionId);
        public Task<bool> IsRebootNeededAsync(string productId);
        public Task<long> GetLanguageAsync(string productId);
        public Task<bool> SetLanguageAsync(string productId, long language);
        public Task<string> GetMidexAsync();
    }
}
