/*
 * Oxygen client. Setters take tokens and identifiers. Asynchronous calls bind the application,
 * mark it installed or setup complete, and get Sers access, each returning success as a bool.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ATTray.Components
{
    public interface IOxygen
    {
        void SetJWTToken(string token);
        void SetNSLST(string token);
        void SetCCTToken(string token);
        void SetMID(string mid);
        void SetLCID(string lcid);
        void SetNAGUID(string naguid);
        Task<bool> BindApplicationAsync(CancellationToken ct);
        Task<bool> SetApplicationInstalledAsync(CancellationToken ct);
        Task<bool> SetApplicationSetupCompleteAsync(CancellationToken ct);
        bool DeleteOxygenKeys();
        Task<bool> GetSersAccessAsync(CancellationToken ct);
    }
}
