/*
 * Health levels with fixed numeric values, and a query returning the current level, with a force
 * flag.
 */
namespace ATTray.Components
{
    public enum HealthType
    {
        Good = 0,
        Warning = 1,
        Error = 2,
        Initialized = 3,
        Ignored = 4
    }

    public interface IProductHealth
    {
        HealthType GetHealth(bool force);
    }
}
