/*
 * Callback registry keyed by entity and channel, with removal of one or all registrations and
 * Run/Stop control of the service.
 */
using ATTray.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Security.Principal;

namespace ATCore.Components.SPOC
{
    /// <summary>
    /// Each callback receives the entity, the channel number and the payload text.
    /// </summary>
    public delegate void SpocEventDelegate(string entity, int channel, string payload);
    
    public interface ISPOCService
    {
        void Register(string entity, int channel, SpocEventDelegate callback);

        void Unregister(string entity, int channel);

        void UnregisterAll();

        void Run();

        void Stop();
    }
}
