using System;

namespace ATTray.Exceptions
{
    /// <summary>
    /// A storage read of a name that holds no value.
    /// </summary>
    public class ValueNotFoundException : Exception
    {
        public ValueNotFoundException(string message) : base(message)
        {
        }
    }
}
