namespace Telemetry.Events
{
    /// <summary>
    /// A telemetry event. Its public properties are the event's fields; the name is implemented
    /// explicitly so it is not serialized among them.
    /// </summary>
    public interface IEvent
    {
        string EventName { get; }
    }
}
