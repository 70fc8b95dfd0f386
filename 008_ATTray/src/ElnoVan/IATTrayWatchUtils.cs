/*
 * Declares a setter and a query for a keep-alive flag keyed by user SID and session ID, plus
 * parameterless Enable and Disable.
 */
using System.Security.Principal;
using GarreDex.interfaces;
using Vanara.PInvoke;
using static Vanara.PInvoke.Kernel32;

namespace ElnoVan
{
    public interface IATTrayWatchUtils
    {
        void SetKeepAliveState(bool enable, string userSID, int sessionID);
        bool KeepAliveDisabled(string userSID, int sessionID);
        void Enable();
        void Disable();
    }
}
