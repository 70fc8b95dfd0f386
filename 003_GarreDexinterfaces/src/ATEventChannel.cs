using System;

namespace GarreDex.interfaces
{
    /// <summary>
    /// Identifies a notification channel; two channels are equal only when both Name and Global
    /// match, and the hash combines the same two fields.
    /// </summary>
    public class ATEventChannel
    {
        public string Name { get; set; }

        public bool Global { get; set; }

        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            var rhs = obj as ATEventChannel;
            // A null or non-channel obj yields false; two null Names are equal.
            return rhs != null && string.Equals(rhs.Name, this.Name) ? rhs.Global.Equals(this.Global) : false;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(this.Name, this.Global);
        }
    }
}
