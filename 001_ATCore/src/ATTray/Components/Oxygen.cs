/*
 * Registers this machine with a remote datastore, then writes product setup state and refreshes
 * session tokens there, resolving an IDatastoreClient from the service provider for each call.
 * Credentials and installation identifiers are held as instance state set through the Set methods,
 * and BindApplicationAsync needs at least MID before it is called. A successful bind stores the
 * endpoint ID, machine key and two header tokens as one OxygenBindResponse record through
 * ILicenseDataStore. The state and token calls then authenticate with that endpoint ID and machine
 * key, read first from local storage and otherwise from the license store.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using GarreDex.interfaces;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using BELDENIA.Oxygen.DatastoreV2;
using Datastore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static System.Environment;
using System.Threading;

namespace ATTray.Components
{
    /**
    This implements the base class for Oxygen protocol which abstracts away the logic for persisting data in datastore.
     Internally it has an instance of the Oxygen client which is used to talk http to the Oxygen datastore.
    **/
    public class Oxygen : IOxygen
    {
        /// <summary>
        /// Local-storage keys checked before the license store for the endpoint ID and machine key;
        /// DeleteOxygenKeys removes both.
        /// </summary>
        private const string StorageOxygenId = "Oxygen.siloId";
        private const string StorageOxygenKey = "Oxygen.siloKey";

        private const string SiloGUID = "SILO_GUID_PLACEHOLDER";
        /// <summary>
        /// Datastore node under which SetStateAsync writes its values.
        /// </summary>
        private const string Path = "/45/antitrack";

        /// <summary>
        /// Value names written inside the Path node.
        /// </summary>
        private const string KeyNameSetupstate = "setupstate";
        private const string KeyNameNAGUID = "naguid";
        private const string KeyNameMID = "mid";
        private const string KeyNameLCID = "lcid";

        // User Agent
        private const string UserAgent = "antitrack";

        /// <summary>
        /// These three credentials are used only by BindAsync and are handed to the client as they
        /// are, without checks.
        /// </summary>
        private string JWTToken { get; set; }
        private string ST { get; set; }
        private string CCTToken { get; set; }
        /// <summary>
        /// MID is required for binding. Together with LCID and NAGUID, it is added to the state
        /// node only when non-empty.
        /// </summary>
        private string MID { get; set; }
        private string LCID { get; set; }
        private string NAGUID { get; set; }

        private readonly ILocalStorage _localStorage;
        private readonly ILicenseDataStore _licenseStorage;
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger _logger;

        /// <summary>
        /// Property names here become the JSON field names of the stored record, which
        /// LicenseDataStore reads by the paths EndpointId, MachineKey, SersCookie and
        /// SersRefreshToken.
        /// </summary>
        private class OxygenBindResponse
        {
            public string? EndpointId { get; set; }
            public string? MachineKey { get; set; }
            public string? SersCookie { get; set; }
            public string? SersRefreshToken { get; set; }
        }

        /// <summary>
        /// Sent as the setupstate number: Installed as 1, SetupComplete as 2.
        /// </summary>
        private enum ProductState
        {
            Installed = 0x1,
            SetupComplete = 0x2
        }

        public Oxygen(IServiceProvider serviceProvider, ILocalStorage localStorage, ILicenseDataStore licenseStorage, ILogger<Oxygen> logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
            _localStorage = localStorage;
            _licenseStorage = licenseStorage;
        }

        /**
        These functions are exposed for activation to set the credentials information needed to poke the Oxygen datastore
        **/

        public void SetJWTToken(string token)
        {
            JWTToken = token;
        }

        public void SetNSLST(string token)
        {
            ST = token;
        }

        public void SetCCTToken(string token)
        {
            CCTToken = token;
        }
 
        /**
        These functions are exposed for activation to set the MID and NAGUID needed for identifying this installation.
        **/

        public void SetMID(string mid)
        {
            MID = mid;
        }

        public void SetLCID(string lcid)
        {
            LCID = lcid;
        }

        public void SetNAGUID(string naguid)
        {
            NAGUID = naguid;
        }

        /**
        Creates an Oxygen client and binds this machine to the Oxygen datastore.
        Binding will persist the EndpointID and MachineKey (PCID) information that is the result of the activity in the datastore
        **/
        private async Task<bool> BindAsync( CancellationToken ct)
        {
            // Checked before a client is resolved, so a missing MID fails without any network
            // call.
            if (string.IsNullOrEmpty(MID)) {
                _logger?.LogError("MID cannot be empty!");
                return false;
            }

            // The client is configured from the current fields on every call, so the credential
            // setters must run before binding.
            var client = _serviceProvider.GetRequiredService<IDatastoreClient>();

            client.SetJWTAccessToken(JWTToken);
            client.SetNSLST(ST);
            client.SetConnectToken(CCTToken);
            client.SetUserAgent(UserAgent);
            client.SetMachineId(MID);

            var machineInfo = new MachineInfo
            {
                machine_guid = MID,
                name = Environment.MachineName,
                os_name = RuntimeInformation.OSDescription,
                silo_guid = SiloGUID,
                silo_version = "1.0"
            };

            var response = await client.RegisterMachineSiloAsync(machineInfo, true, ct);

            if (!response.Succeeded)
            {
                _logger?.LogError("Encountered error when transacting with Oxygen datastore");
                return false;
            }

            try
            {
                // The payload supplies id and machine_key, and the header string supplies the two
                // sers tokens. A null deserialization result leaves the matching fields null
                // instead of failing, and the record is still stored.
                var machineResult = JsonConvert.DeserializeObject<MachineInfo>(response.OptionalPayload);
                var headers = JsonConvert.DeserializeObject<Headers>(response.Header);
                var oxygenBindResponse = new OxygenBindResponse
                {
                    EndpointId = machineResult?.id,
                    MachineKey = machineResult?.machine_key,
                    SersCookie = headers?.x_syvenor_sers_cookie,
                    SersRefreshToken = headers?.x_syvenor_sers_refresh_token
                };
                // Returns the license store's write-and-verify result, so binding reports failure
                // if saving fails even though registration succeeded.
                return _licenseStorage.SetOxygenBindResponse(JObject.FromObject(oxygenBindResponse));
            }
            catch(JsonException jex)
            {
                _logger?.LogError(jex, "in _client.RegisterMachineSiloAsync(...)");
                return false;
            }
        }

        /**
        Uses the Oxygen client to set the application state sub tree to the specfied state after binding
        **/
        private async Task<bool> SetStateAsync( ProductState productState, CancellationToken ct)
        {
            // Both identifiers come from an earlier bind or from local storage. Without either,
            // false is returned, and the getter has already logged why.
            var endpointId = GetEndpointId();
            if (string.IsNullOrEmpty(endpointId))
            {
                return false;
            }

            var machineKey = GetMachineKey();
            if (string.IsNullOrEmpty(machineKey))
            {
                return false;
            }

            // Builds one node at Path holding setupstate. For example,
            // SetApplicationSetupCompleteAsync sends setupstate = 2 plus whichever of lcid, mid
            // and naguid are set.
            NodeList nodes = new NodeList();
            var node = new Node(Path, false);
            var setupstate = new Value(KeyNameSetupstate, (uint)productState);
            node.values.Add(setupstate);

            if (!string.IsNullOrEmpty(LCID))
            {
                var lcid = new Value(KeyNameLCID, LCID);
                node.values.Add(lcid);
            }

            if (!string.IsNullOrEmpty(MID))
            {
                var mid = new Value(KeyNameMID, MID);
                node.values.Add(mid);
            }

            if (!string.IsNullOrEmpty(NAGUID))
            {
                var naguid = new Value(KeyNameNAGUID, NAGUID);
                node.values.Add(naguid);
            }

            nodes.nodes.Add(node);

            var client = _serviceProvider.GetRequiredService<IDatastoreClient>();

            // This request authenticates with the endpoint ID as entity ID and the machine key as
            // silo key, not with the bind credentials.
            client.SetEntityId(endpointId);
            client.SetSiloKey(machineKey);
            client.SetUserAgent(UserAgent);

            var response = await client.SetValueAsync(nodes, ct);

            if (!response.Succeeded)
            {
                _logger?.LogError("Encountered HTTP error when transacting with Oxygen datastore");
                return false;
            }

            return true;
        }

        /**
        Uses the Oxygen client to get the ser_s cookie
        **/
        private async Task<bool> GetSersTokenAsync(CancellationToken ct)
        {
            // Same precondition as SetStateAsync: no request is made without both identifiers.
            var endpointId = GetEndpointId();
            if (string.IsNullOrEmpty(endpointId))
            {
                return false;
            }

            var machineKey = GetMachineKey();
            if (string.IsNullOrEmpty(machineKey))
            {
                return false;
            }

            var client = _serviceProvider.GetRequiredService<IDatastoreClient>();

            client.SetEntityId(endpointId);
            client.SetSiloKey(machineKey);
            client.SetUserAgent(UserAgent);

            var response = await client.GetSersTokenValueAsync(ct);

            if (!response.Succeeded)
            {
                _logger?.LogError("Encountered error when transacting with Oxygen datastore");
                return false;
            }

            try
            {
                // Only the headers are read here. The stored record is rebuilt with the endpoint
                // ID and machine key used for the request and replaces the previous bind record,
                // so an ID found only in local storage is copied into the license store.
                var headers = JsonConvert.DeserializeObject<Headers>(response.Header);
                var oxygenBindResponse = new OxygenBindResponse
                {
                    EndpointId = endpointId,
                    MachineKey = machineKey,
                    SersCookie = headers?.x_syvenor_sers_cookie,
                    SersRefreshToken = headers?.x_syvenor_sers_refresh_token
                };
                return _licenseStorage.SetOxygenBindResponse(JObject.FromObject(oxygenBindResponse));
            }
            catch (JsonException jex)
            {
                _logger?.LogError(jex, "in _client.GetSersTokenValueAsync(...)");
                return false;
            }
        }

        /**
        Implements the IOxygen BindApplicationAsync operation.
        **/
        public async Task<bool> BindApplicationAsync(CancellationToken ct)
        {
            return await BindAsync(ct);
        }

        /**
        Implements the IOxygen SetApplicationInstalledAsync operation.
        **/
        public async Task<bool> SetApplicationInstalledAsync(CancellationToken ct)
        {
            return await SetStateAsync(ProductState.Installed, ct);
        }

        /**
        Implements the IOxygen SetApplicationSetupCompleteAsync operation.
        **/
        public async Task<bool> SetApplicationSetupCompleteAsync( CancellationToken ct)
        {
            return await SetStateAsync(ProductState.SetupComplete, ct);
        }

        /**
        Implements the IOxygen GetSersAccessAsync operation.
        **/

        public async Task<bool> GetSersAccessAsync(CancellationToken ct)
        {
            return await GetSersTokenAsync(ct);
        }

        /**
        Deletes all of the Oxygen values we've persisted at activation.
        This doesn't delete the license as we may want that somewhat later.
        **/
        public bool DeleteOxygenKeys()
        {
            // The results of the two local deletes are ignored; only the license-store delete
            // decides the return value. The LEAPLicense record is not touched.
            _localStorage.deleteValue(StorageOxygenId);
            _localStorage.deleteValue(StorageOxygenKey);
            return _licenseStorage.DeleteOxygenBindResponse();
        }

        /**
        Retrieves the Oxygen EndpointID from the appropriate storage.
        **/
        private string GetEndpointId()
        {
            
            string eid = "";
            // Local storage wins; the license store is consulted only when the local value is null
            // or empty.
            _localStorage.getValue(StorageOxygenId, ref eid, "");
            if (String.IsNullOrEmpty(eid))
            {
                eid = _licenseStorage.GetLicenseData(LicenseDataKeyID.EndpointId);
                if (String.IsNullOrEmpty(eid))
                {
                    _logger?.LogError("Failed retrieving LicenseDataKeyID.EndpointId from gloabal storage - data not found");
                }
            }
            // Returns "" when neither source has a value, which callers treat as failure.
            return eid;
        }

        /**
        Retrieves the Oxygen MachineKey (PCID) from the appropriate storage.
        **/
        private string GetMachineKey()
        {
            string pcid = "";
            // Same lookup order as GetEndpointId, applied to the machine key.
            _localStorage.getValue(StorageOxygenKey, ref pcid, "");
            if (String.IsNullOrEmpty(pcid))
            {
                pcid = _licenseStorage.GetLicenseData(LicenseDataKeyID.MachineKey);
                if (String.IsNullOrEmpty(pcid))
                {
                    _logger?.LogError("Failed retrieving LicenseDataKeyID.MachineKey from global storage - data not found");
                }
            }
            return pcid;
        }


    }
}
