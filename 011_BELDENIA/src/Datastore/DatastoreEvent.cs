using System.Net;

namespace Datastore
{
    /// <summary>
    /// Defines the structure of the datastore response event.
    /// </summary>
    public class DatastoreEvent
    {
        /// <summary>
        /// Property defining the result of a retrieve operation against the datastore.
        /// </summary>
        public bool Succeeded { get; set; }

        /// <summary>
        /// Property defining the result status codes of an retrieve operation against the datastore.
        /// </summary>
        public HttpStatusCode StatusCode { get; set; }

        /// <summary>
        /// Property defining the header of the response from the datastore.
        /// </summary>
        public string? Header { get; set; }

        /// <summary>
        /// Property defining the response received from the request to the datastore.
        /// </summary>
        /// <remarks>
        /// For the purpose of add/update operation this field could be blank.
        /// For the operations like property retrieve, this field is needed.
        /// </remarks>
        public string? OptionalPayload { get; set; }
    }
}
