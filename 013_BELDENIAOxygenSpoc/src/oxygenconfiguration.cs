/*
 * Holds the settings a client needs to reach a datastore service and a registration service, with
 * defaults set in the constructor, and builds request URLs from them. Datastore URLs start from
 * DatastoreDomain, and machine registration and key URLs start from RegistrationDomain. Each
 * builder keeps the domain's scheme, host and port and replaces any path the domain carries with
 * its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BELDENIA.Oxygen.Spoc
{
    public interface IOxygenConfiguration
    {
        Uri DatastoreDomain { get; set; }
        Uri RegistrationDomain { get; set; }
        TimeSpan Timeout { get; set; }
        TimeSpan ConnectDelay { get; set; }
        string StoragePath { get; set; }

        string AccessToken { get; set; }
        string AccessTokenUser { get; set; }

        string EndpointId { get; set; }

        Uri GetDatastorePutUrl(string entity);
        Uri GetDatastoreGetUrl(string entity, List<string> paths, bool includeSubnodes);
        Uri GetSiloRegistrationUrl(bool rebind);
        Uri GetSersTokenUrl(string endpointId);
    }

    public class OxygenConfiguration : IOxygenConfiguration
    {
        /// <summary>
        /// Timeout and ConnectDelay default to 5 s and 1 s, while AccessToken and EndpointId stay
        /// null until a caller sets them.
        /// </summary>
        public OxygenConfiguration()
        {
            Timeout = TimeSpan.FromSeconds(5);
            ConnectDelay = TimeSpan.FromSeconds(1);
            DatastoreDomain = new Uri("https://datastore.example");
            RegistrationDomain = new Uri("https://registration.example");
            StoragePath = Environment.CurrentDirectory;
            AccessTokenUser = "NSL";
        }

        public Uri DatastoreDomain { get; set; }
        public Uri RegistrationDomain { get; set; }

        public TimeSpan Timeout { get; set; }
        public TimeSpan ConnectDelay { get; set; }

        public string StoragePath { get; set; }
        public string AccessToken { get; set; }
        public string AccessTokenUser { get; set; }

        public string EndpointId { get; set; }

        public Uri GetDatastorePutUrl(string entity)
        {
            // Assigning Path discards whatever path DatastoreDomain had, so only the entity
            // segment follows the fixed api prefix.
            UriBuilder builder = new(DatastoreDomain.AbsoluteUri) { Path = $"api/datastore/v2/{entity}" };
            return builder.Uri;
        }

        public Uri GetDatastoreGetUrl(string entity, List<string> paths, bool includeSubnodes)
        {
            UriBuilder builder = new(DatastoreDomain.AbsoluteUri);
            // Null entries become empty segments, so paths ["a", null, "b"] yields "a,,b". An
            // empty list leaves a trailing slash after the entity, and a null list throws from
            // Select.
            var p = String.Join(",", paths.Select(s => s ?? ""));
            builder.Path = $"api/datastore/v2/{entity}/{p}";
            // Interpolation formats the bool as capitalised True or False.
            builder.Query = $"include_sub_nodes={includeSubnodes}";
            return builder.Uri;
        }

        public Uri GetSiloRegistrationUrl(bool rebind)
        {
            UriBuilder builder = new(RegistrationDomain.AbsoluteUri) {
                Path = $"/api/1/users/machines",
                Query = $"rebind={rebind}"
            };
            return builder.Uri;
        }

        public Uri GetSersTokenUrl(string endpointId)
        {
            // A null endpointId interpolates as empty, leaving two slashes between machines and
            // key.
            UriBuilder builder = new(RegistrationDomain.AbsoluteUri) { Path = $"/api/1/machines/{endpointId}/key" };
            return builder.Uri;
        }

    }
}
