/*
 * Persists per-account Private Email flags as JSON in local storage, keyed by the prefix plus the
 * account GUID from the license data store. StatesJson reads and writes the raw text, and States
 * wraps it with serialization.
 */
using GarreDex.interfaces;
using Newtonsoft.Json;
using ATTray.Components;

namespace ATCore.Components.PrivateEmail
{
    public class PrivateEmailStates
    {
        public bool isAliasCreated { get; set; }
        public bool notificationSuppressed { get; set; }
    }
    
    public class PrivateEmailStatesAccessor : IPrivateEmailStatesAccessor
    {
        public PrivateEmailStatesAccessor(ILocalStorage localStorage, ILicenseDataStore licenseDataStore)
        {
            _localStorage = localStorage;
            _licenseDataStore = licenseDataStore;
        }

        private readonly ILocalStorage _localStorage;
        private readonly ILicenseDataStore _licenseDataStore;
        private const string LOCAL_DB_KEY_BASE = "PrivateEmailStates_";
        /// <summary>
        /// The key is rebuilt on every access, so a change of account switches to that account's
        /// record. A missing record yields the JSON of a default object with both flags false.
        /// </summary>
        public string StatesJson {
            get
            {
                var key = LOCAL_DB_KEY_BASE + _licenseDataStore.GetLicenseData(LicenseDataKeyID.AccountGUID);
                return _localStorage.tryGetValue(key, JsonConvert.SerializeObject(new PrivateEmailStates()));
            }
            set
            {
                var key = LOCAL_DB_KEY_BASE + _licenseDataStore.GetLicenseData(LicenseDataKeyID.AccountGUID);
                _localStorage.setValue(key, value);
            }
        }

        /// <summary>
        /// Each get returns a new object, so changes are saved only when the object is assigned
        /// back.
        /// </summary>
        public PrivateEmailStates States {
            get
            {
                return JsonConvert.DeserializeObject<PrivateEmailStates>(StatesJson);
            }
            set
            {
                StatesJson = JsonConvert.SerializeObject(value);
            }
        }
    }
}
