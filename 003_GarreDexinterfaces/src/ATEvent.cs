/*
 * Stamps each event with the creating process ID, a process-wide serial number and the user name,
 * and round-trips events as JSON text wrapped in base64url.
 */
using Newtonsoft.Json;
using System;
using System.Threading;
using Newtonsoft.Json.Converters;
using Microsoft.IdentityModel.Tokens;

namespace GarreDex.interfaces
{
    public class ATEvent
    {
        public ATEvent()
        {
            int PID = Environment.ProcessId;
            // Interlocked keeps serial numbers unique across threads; the static counter starts at
            // 0, so the first event gets 1.
            uint SN = Interlocked.Increment(ref CurrentSN);
            string User = Environment.UserName;

            // keep this last on the list!!!
            this.PID = PID;
            this.SN = SN;
            this.User = User;
        }

        public ATEventChannel Channel { get; set; }

        public int PID { get; set; }
        public uint SN { get; set; }
        public string User { get; set; }

        private static uint CurrentSN;

        public string ToBase64UrlString()
        {
            return Base64UrlEncoder.Encode(JsonConvert.SerializeObject(this));
        }

        public static ATEvent FromBase64UrlString(string b64)
        {
            // Json.NET runs the parameterless constructor first, so each decode also advances this
            // process's counter before the stored values overwrite the properties.
            return JsonConvert.DeserializeObject<ATEvent>(Base64UrlEncoder.Decode(b64));
        }
    }
}
