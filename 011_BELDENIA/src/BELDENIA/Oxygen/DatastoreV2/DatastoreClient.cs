/*
 * Wraps an IDatastore backend, holding credentials and identity values that callers supply through
 * the setter methods, and builds a new header dictionary for each request before handing the call
 * on. The async methods read those stored values at call time, so the tokens, entity id, machine
 * id and user agent should be set before a request is made. GetAuthorization turns the stored
 * credentials into a single auth value. Machine registration and the token fetch send that value
 * in the standard Authorization header, while node reads and writes send it in a custom auth
 * header. Request bodies are serialized to JSON with Newtonsoft.Json.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Datastore;
using Newtonsoft.Json;
using BELDENIA.Oxygen.DatastoreV2;

namespace BELDENIA.Oxygen.DatastoreV2
{
    public class DatastoreClient : IDatastoreClient
    {
        private readonly IDatastore _client;
        private string JWTAccessToken { get; set; }
        private string ST { get; set; }
        private string EntityId { get; set; }
        private string ConnectToken { get; set; }
        private string SiloKey { get; set; }
        private string UserAgent { get; set; }
        private string MachineId { get; set; }

        public DatastoreClient(IDatastore client)
        {
            _client = client;
        }

        public void SetJWTAccessToken(string token)
        {
            JWTAccessToken = token;
        }

        public void SetNSLST(string token)
        {
            ST = token;
        }

        public void SetSiloKey(string token)
        {
            SiloKey = token;
        }

        public void SetConnectToken(string token)
        {
            ConnectToken = token;
        }

        public void SetUserAgent(string value)
        {
            UserAgent = value;
        }

        public void SetEntityId(string id)
        {
            EntityId = id;
        }
        
        public void SetMachineId(string id)
        {
            MachineId = id;
        }

        /// <summary>
        /// Encodes the text as UTF-8 bytes and then as Base64, as Basic credentials require.
        /// </summary>
        public static string Base64Encode(string plainText)
        {
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }

        /// <summary>
        /// Returns the first credential that is set, in fixed priority: JWT bearer, then ST as
        /// "token:ST", then SiloKey paired with EntityId, then ConnectToken. For example, with only
        /// SiloKey "k" and EntityId "e" set, it Base64-encodes "e:k" and returns "Basic ZTpr". If
        /// nothing is set it returns an empty string, and callers still add that empty string as
        /// the header value.
        /// </summary>
        private string GetAuthorization()
        {
            if (!string.IsNullOrEmpty(JWTAccessToken))
            {
                return $"Bearer {JWTAccessToken}";
            }

            if (!string.IsNullOrEmpty(ST))
            {
                return $"Basic {Base64Encode($"token:{ST}")}";
            }

            if (!string.IsNullOrEmpty(SiloKey))
            {
                return $"Basic {Base64Encode($"{EntityId}:{SiloKey}")}";
            }

            if (!string.IsNullOrEmpty(ConnectToken))
            {
                return $"Basic {Base64Encode($"connectToken:{ConnectToken}")}";
            }

            // No credential is set, so this empty string is what callers add.
            return "";
        }

        public async Task<DatastoreEvent> RegisterMachineSiloAsync(MachineInfo silo, bool rebind, CancellationToken ct)
        {
            // A new dictionary is built on each call, so the headers always reflect the latest
            // setter values. Each key is distinct, so every TryAdd succeeds.
            ConcurrentDictionary<string, string> _headers = new ConcurrentDictionary<string, string>();
            _headers.TryAdd("Authorization", GetAuthorization());
            _headers.TryAdd("X-Syvenor-Machine-ID", MachineId);
            _headers.TryAdd("X-Syvenor-Origin", MachineId);
            _headers.TryAdd("X-Syvenor-User-Agent", UserAgent);

            // Null properties are left out of the registration JSON. SetValueAsync uses default
            // settings, so it writes nulls.
            string data = JsonConvert.SerializeObject(silo, Formatting.None,
                new JsonSerializerSettings {NullValueHandling = NullValueHandling.Ignore});
            return await _client.RegisterMachineSiloAsync(data, rebind, _headers, ct);
        }

        public async Task<DatastoreEvent> GetValueAsync(List<string> paths, bool includeSubnodes, CancellationToken ct)
        {
            ConcurrentDictionary<string, string> _headers = new ConcurrentDictionary<string, string>();
            _headers.TryAdd("X-Syvenor-Auth", GetAuthorization());
            _headers.TryAdd("X-Syvenor-Machine-ID", MachineId);
            _headers.TryAdd("X-Syvenor-Origin", MachineId);
            _headers.TryAdd("X-Syvenor-User-Agent", UserAgent);

            // EntityId decides whose nodes are read, and includeSubnodes is passed through
            // unchanged.
            return await _client.GetNodesAsync(EntityId, paths, includeSubnodes, _headers, ct);
        }

        public async Task<DatastoreEvent> SetValueAsync(NodeList nodes, CancellationToken ct)
        {
            ConcurrentDictionary<string, string> _headers = new ConcurrentDictionary<string, string>();
            _headers.TryAdd("X-Syvenor-Auth", GetAuthorization());
            _headers.TryAdd("X-Syvenor-Machine-ID", MachineId);
            _headers.TryAdd("X-Syvenor-Origin", MachineId);
            _headers.TryAdd("X-Syvenor-User-Agent", UserAgent);
            string data = JsonConvert.SerializeObject(nodes);
            return await _client.PutNodesAsync(EntityId, data, _headers, ct);
        }

        public async Task<DatastoreEvent> GetSersTokenValueAsync(CancellationToken ct)
        {
            ConcurrentDictionary<string, string> _headers = new ConcurrentDictionary<string, string>();
            _headers.TryAdd("Authorization", GetAuthorization());
            // This request sends only the auth and standard User-Agent headers, with no machine or
            // origin id.
            _headers.TryAdd("User-Agent", UserAgent);

            return await _client.GetSersTokenAsync(EntityId, _headers, ct);
        }
    }
}
