/*
 * Declares sending a named event with string parameters, returning a flag and a string.
 */
using System.Collections.Generic;

namespace GarreDex.interfaces
{
    public interface IHerpTelemetry
    {
        (bool, string) SendEvent(string eventName, Dictionary<string, string> eventParameters);
    }
}
