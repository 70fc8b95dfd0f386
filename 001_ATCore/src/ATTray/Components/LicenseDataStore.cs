/*
 * Reads and writes license-related JSON records in global storage, each record kept as one string
 * under its own key. Setters turn a JObject, a number or a status code into text and write it
 * through SetAndValidateValue, which reads the value back to confirm it. Readers go through
 * _licenseDataMappingDictionary, which maps each mapped LicenseDataKeyID name to a storage key
 * plus a JSON path, so several IDs can be fields of the same stored record. GetLicenseData is a
 * string wrapper over GetLicenseObject, and the delete methods remove whole records by key.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using GarreDex.interfaces;
using System.Net;

namespace ATTray.Components
{
    public class LicenseDataStore : ILicenseDataStore
    {
        /// <summary>
        /// One mapping entry: the stored record to read and the SelectToken path into it. An empty
        /// jsonPath means the stored string itself is the value.
        /// </summary>
        class LicenseDataKeyValues
        {
            public string storageKeyID { get; set; }
            public string jsonPath { get; set; }
        }

        /// <summary>
        /// Only the names of these members are used, through nameof, so they must match the literal
        /// keys that the Set and Delete methods write.
        /// </summary>
        enum StorageKeyID
        {
            ProductInstance,
            Identity,
            Oxygen,
            License,
            Fingerprint,
            OxygenBindResponse,
            LEAPLicense,
            LastSubSyncEpoch,
            LicenseServiceStatusCode,
        }

        private readonly IGlobalStorage _globalStorage;
        /// <summary>
        /// Feature ID placed inside the PrivateEmailEnabled filter path, which selects the matching
        /// entry of subscription.featureSet.features.
        /// </summary>
        private const string PrivateEmailFeatureId = "14116eea-8cef-4d94-bb94-12a6cbe13edf";
        private readonly ILogger _logger;

        public LicenseDataStore(IGlobalStorage globalStorage, ILogger<LicenseDataStore> logger)
        {
            _globalStorage = globalStorage;
            _logger = logger;
            
        }


        /// <summary>
        /// Returns default(T) (null, 0 or false) when the record is absent or empty, when the path
        /// finds nothing, or when the JSON cannot be parsed, so callers cannot tell these cases
        /// apart. A LicenseDataKeyID with no entry in the mapping is not handled here, and the
        /// dictionary indexer throws KeyNotFoundException.
        /// </summary>
        public T GetLicenseObject<T>(LicenseDataKeyID licenseDataKeyID)
        {
            // Lookup is by the enum member's name, matching the nameof keys the dictionary is
            // built with.
            var mapValue = _licenseDataMappingDictionary[licenseDataKeyID.ToString()];
            string? storedJObjectString = _globalStorage.tryGetValue<string>(mapValue.storageKeyID, "");

            // tryGetValue falls back to "", so a missing key and a stored empty string both end up
            // here.
            if (string.IsNullOrEmpty(storedJObjectString))
            {
                _logger?.LogWarning("{storageKeyID} is not present in global data storage.", mapValue.storageKeyID);
                return default(T);
            }

            // Plain records such as LastSubSyncEpoch and LicenseServiceStatusCode are stored as
            // bare text, not JSON. The string is wrapped as a JValue and converted, so
            // GetLicenseData returns it unchanged.
            if (string.IsNullOrEmpty(mapValue.jsonPath))
            {
                return ((JToken)storedJObjectString).ToObject<T>();
            }

            try
            {
                JObject storedJObject = JObject.Parse(storedJObjectString);
                // SelectToken returns null when the path matches nothing, and ToObject on that
                // null throws NullReferenceException. Parse errors, and a path matching several
                // tokens (as the CallbackToken filter would with two CALLBACK_TOKEN entries),
                // throw JsonException. The filtered catch turns both into default(T).
                JToken storedToken = storedJObject.SelectToken(mapValue.jsonPath);
                return storedToken.ToObject<T>();
            }
            catch (Exception e) when ((e is JsonException || e is NullReferenceException))
            {
                _logger?.LogWarning(e, "Failed in parsing stored JObject!");
                return default(T);
            }

        }

        /// <summary>
        /// Writes a value and reads it back. Returns true only if the write reported success and
        /// the stored text equals value exactly; any difference, including a re-read that falls
        /// back to "" for a non-empty value, counts as failure.
        /// </summary>
        private bool SetAndValidateValue(string name, string value)
        {
            bool succeeded = _globalStorage.setValue(name, value);

            if (!succeeded)
            {
                _logger?.LogError("Error in saving {name} to datastore", name);
                return false;
            }

            // Re-read result and compare
            string dataInStorage = _globalStorage.tryGetValue<string>(name, "");

            if (dataInStorage != value)
            {
                _logger?.LogError("Error in saving {name} to datastore (mismatch)", name);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the selected token as text, or String.Empty when GetLicenseObject yields null.
        /// Object tokens such as the PrivateEmailEnabled feature entry come back as their JSON
        /// text, so a non-empty result means that feature entry exists.
        /// </summary>
        public string GetLicenseData(LicenseDataKeyID licenseDataKey)
        {
            JToken jToken = GetLicenseObject<JToken>(licenseDataKey);
            if (jToken != null)
            {
                return jToken.ToString();
            }
            return String.Empty;
        }

        public bool SetIdentity(JObject identity)
        {
            // The key literal must equal the StorageKeyID name the mapping reads from. The whole
            // identity object replaces any earlier one.
            return SetAndValidateValue("Identity", identity.ToString());
        }

        public bool SetOxygen(JObject oxygen)
        {
            return SetAndValidateValue("Oxygen", oxygen.ToString());
        }

        public bool SetOxygenBindResponse(JObject oxygenBindResponse)
        {
            return SetAndValidateValue("OxygenBindResponse", oxygenBindResponse.ToString());
        }

        /// <summary>
        /// A null license leaves any LEAPLicense already stored in place and records only the
        /// status code. The code is written only after the license write succeeds, so a failed
        /// license write also leaves the old status code.
        /// </summary>
        public bool SetLEAPLicense(JObject license, HttpStatusCode statusCode)
        {
            if (license != null)
            {
                if (!SetAndValidateValue("LEAPLicense", license.ToString()))
                {
                    return false;
                }
            }
            
            // HttpStatusCode.ToString gives the member name. For example, HttpStatusCode.OK is
            // stored as "OK", and GetLicenseData(LicenseServiceStatusCode) returns that text.
            return SetAndValidateValue("LicenseServiceStatusCode", statusCode.ToString());
        }

        public bool SetLastSubSyncEpochSeconds(Int64 epochSeconds)
        {
            // Stored as decimal text and read back unparsed by the empty-path branch of
            // GetLicenseObject.
            return SetAndValidateValue("LastSubSyncEpoch", epochSeconds.ToString());
        }

        public bool DeleteIdentity()
        {
            return _globalStorage.deleteValue("Identity");
        }

        public bool DeleteOxygen()
        {
            return _globalStorage.deleteValue("Oxygen");
        }

        public bool DeleteOxygenBindResponse()
        {
            return _globalStorage.deleteValue("OxygenBindResponse");
        }

        public bool DeleteLEAPLicense()
        {
            // Short-circuits: if deleting LEAPLicense returns false, LicenseServiceStatusCode
            // stays in storage and false is returned.
            return _globalStorage.deleteValue("LEAPLicense") && _globalStorage.deleteValue("LicenseServiceStatusCode");
        }

        public bool DeleteFingerprint()
        {
            return _globalStorage.deleteValue("Fingerprint");
        }

        /// <summary>
        /// Each entry names the record (storageKeyID) and the Newtonsoft SelectToken path into it.
        /// Paths are property names, e.g. AccessToken reads Identity, then oidctokens, then
        /// access_token. The OxygenBindResponse paths must match the property names of the object
        /// the Oxygen component serializes. The two filter paths select array elements by a field
        /// value.
        /// </summary>
        private readonly Dictionary<string, LicenseDataKeyValues> _licenseDataMappingDictionary = new Dictionary<string, LicenseDataKeyValues>
        {
            { nameof(LicenseDataKeyID.LastSubSyncEpoch), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.LastSubSyncEpoch), jsonPath = "" } },
            { nameof(LicenseDataKeyID.LicenseServiceStatusCode), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.LicenseServiceStatusCode), jsonPath = "" } },
            { nameof(LicenseDataKeyID.FirstName), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.Identity), jsonPath = "firstname" } },
            { nameof(LicenseDataKeyID.LastName), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.Identity), jsonPath = "lastname" } },
            { nameof(LicenseDataKeyID.AccountGUID), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.Identity), jsonPath = "accountguid" } },
            { nameof(LicenseDataKeyID.UserName), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.Identity), jsonPath = "username" } },
            { nameof(LicenseDataKeyID.IdentityProviderID), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.Identity), jsonPath = "identityproviderid" } },
            { nameof(LicenseDataKeyID.RequesterID), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.Identity), jsonPath = "requesterid" } },
            { nameof(LicenseDataKeyID.AccessToken), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.Identity), jsonPath = "oidctokens.access_token" } },
            { nameof(LicenseDataKeyID.RefreshToken), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.Identity), jsonPath = "oidctokens.refresh_token" } },
            { nameof(LicenseDataKeyID.IDToken), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.Identity), jsonPath = "oidctokens.id_token" } },
            { nameof(LicenseDataKeyID.RefreshTokenExpirationDuration), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.Identity), jsonPath = "oidctokens.expires_in" } },
            { nameof(LicenseDataKeyID.LLT), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.Identity), jsonPath = "llt" } },
            { nameof(LicenseDataKeyID.ConnectToken), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.Oxygen), jsonPath = "ConnectToken" } },
            { nameof(LicenseDataKeyID.EndpointId), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.OxygenBindResponse), jsonPath = "EndpointId" } },
            { nameof(LicenseDataKeyID.MachineKey), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.OxygenBindResponse), jsonPath = "MachineKey" } },
            { nameof(LicenseDataKeyID.SersCookie), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.OxygenBindResponse), jsonPath = "SersCookie" } },
            { nameof(LicenseDataKeyID.SersRefreshToken), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.OxygenBindResponse), jsonPath = "SersRefreshToken" } },
            { nameof(LicenseDataKeyID.PSN), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.LEAPLicense), jsonPath = "subscription.psn" } },
            { nameof(LicenseDataKeyID.LicenseID), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.LEAPLicense), jsonPath = "issuedTo.licenseConsumerId" } },
            { nameof(LicenseDataKeyID.SKUP), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.LEAPLicense), jsonPath = "subscription.skup" } },
            { nameof(LicenseDataKeyID.OLPLicenseType), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.LEAPLicense), jsonPath = "subscription.licenseType" } },
            { nameof(LicenseDataKeyID.ProductDisplayName), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.LEAPLicense), jsonPath = "subscription.productDisplayName" } },
            { nameof(LicenseDataKeyID.EndTime), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.LEAPLicense), jsonPath = "subscription.endTime" } },
            { nameof(LicenseDataKeyID.EndTimeWithGrace), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.LEAPLicense), jsonPath = "subscription.endTimeWithGrace" } },
            { nameof(LicenseDataKeyID.EnabledState), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.LEAPLicense), jsonPath = "subscription.enabledState" } },
            { nameof(LicenseDataKeyID.IsTrial), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.LEAPLicense), jsonPath = "subscription.isTrial" } },
            { nameof(LicenseDataKeyID.DurationType), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.LEAPLicense), jsonPath = "subscription.durationType" } },
            { nameof(LicenseDataKeyID.AutoRenew), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.LEAPLicense), jsonPath = "subscription.autoBilling.autoRenew" } },
            { nameof(LicenseDataKeyID.IssuedEndpointId), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.LEAPLicense), jsonPath = "issuedTo.endpointId" } },
            { nameof(LicenseDataKeyID.AppMajorVersionId), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.LEAPLicense), jsonPath = "issuedTo.applicationMajorVersionId" } },
            { nameof(LicenseDataKeyID.ExternalReferenceId), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.LEAPLicense), jsonPath = "externalReferenceId" } },
            { nameof(LicenseDataKeyID.CallbackToken), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.LEAPLicense), jsonPath = "$.tokens[?(@.type=='CALLBACK_TOKEN')].token" } },
            { nameof(LicenseDataKeyID.PartnerID), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.LEAPLicense), jsonPath = "subscription.partnerDetails.partnerId" } },
            { nameof(LicenseDataKeyID.PartnerUnitID), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.LEAPLicense), jsonPath = "subscription.partnerDetails.partnerUnitId" } },
            { nameof(LicenseDataKeyID.LegacyPSN), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.ProductInstance), jsonPath = "OLP.productSerialNumber" } },
            { nameof(LicenseDataKeyID.IssuedTime), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.LEAPLicense), jsonPath = "issuedTime" } },
            { nameof(LicenseDataKeyID.PrivateEmailEnabled), new LicenseDataKeyValues { storageKeyID = nameof(StorageKeyID.LEAPLicense), jsonPath = $"subscription.featureSet.features[?(@.featureId=='{PrivateEmailFeatureId}')]" } },
        };
    }
}
