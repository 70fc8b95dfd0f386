using Datastore;
using System.Collections.Concurrent;

namespace BELDENIA.Oxygen.DatastoreV2
{
    /// <summary>
    /// Interface that defines methods to interact with Datastore.
    /// </summary>
    public interface IDatastore
    {
        /// <summary>
        /// Method to establish connection and register the MachineInfo with Datastore.
        /// </summary>
        /// <param name="request">request to be sent to Datastore.</param>
        /// <param name="rebind">whether to register with new GUID.</param>
        /// <param name="headers">custom header used for Datastore operations.</param>
        /// <returns>SERS cookie received in the response</returns>
        Task<DatastoreEvent> RegisterMachineSiloAsync(string request, bool rebind, ConcurrentDictionary<string, string> headers, CancellationToken ct);

        /// <summary>
        /// Method used to retrieve Datastore node.
        /// </summary>
        /// <param name="entityId">machine or user id for which the retrieve operation is to performed.</param>
        /// <param name="path">effective path for which the node values to be retrieved.</param>
        /// <param name="includeSubnodes">whether to get the child node values or not.</param>
        /// <param name="headers">custom header used for Datastore operations.</param>
        /// <returns>effective path and node value</returns>
        Task<DatastoreEvent> GetNodesAsync(string entityId, List<string> path, bool includeSubnodes, ConcurrentDictionary<string, string> headers, CancellationToken ct);

        /// <summary>
        /// Method used to update the Datastore node.
        /// </summary>
        /// <param name="entityId">machine or user id for which the retrieve operation is to performed.</param>
        /// <param name="request">request to be sent to DS.</param>
        /// <param name="headers">custom header used for Datastore operations.</param>
        /// <returns>DatastoreEvent.</returns>
        Task<DatastoreEvent> PutNodesAsync(string entityId, string request, ConcurrentDictionary<string, string> headers, CancellationToken ct);

        /// <summary>
        /// Method used to retrieve Jwt token from machine registration.
        /// </summary>
        /// <param name="endpointId">given endpoint id.</param>
        /// <param name="headers">custom header used for Datastore operations.</param>
        /// <param name="ct">cancellation token.</param>
        /// <returns>Jwt access token and refresh token as DatastoreEvent.</returns>
        Task<DatastoreEvent> GetSersTokenAsync(string endpointId, ConcurrentDictionary<string, string> headers, CancellationToken ct);
    }
}
