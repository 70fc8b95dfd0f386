namespace Telemetry
{
    /// <summary>
    /// Registered by the service host; nothing in the product calls a member of it.
    /// </summary>
    public interface IHerpLightClient
    {
    }

    public class HerpLightClient : IHerpLightClient
    {
    }
}
