using Datastore;

namespace BELDENIA.Oxygen.DatastoreV2
{
    /// <summary>
    /// All operations that an Datastore Client needs implementing.
    /// </summary>
    public interface IDatastoreClient
    {
        /// <summary>
        /// Asynchronous call to Register Machine/Silo to the Datastore.
        /// </summary>
        /// <param name="silo"></param>
        /// <param name="rebind">whether to register with new GUID.</param>
        /// <param name="ct">cancellation token.</param>
        Task<DatastoreEvent> RegisterMachineSiloAsync(MachineInfo silo, bool rebind, CancellationToken ct);

        /// <summary>
        /// Asynchronous call to Get a value from the Datastore.
        /// </summary>
        /// <param name="paths">paths for which the node values to be retrieved.</param>
        /// <param name="includeSubnodes">whether to get the child node values or not.</param>
        /// <param name="ct">cancellation token.</param>
        Task<DatastoreEvent> GetValueAsync(List<string> paths, bool includeSubnodes, CancellationToken ct);

        /// <summary>
        /// Asynchronous call to Set a Datastore value.
        /// </summary>
        /// <param name="nodes">nodes to be retrieved from DS.</param>
        /// <param name="ct">cancellation token.</param>
        Task<DatastoreEvent> SetValueAsync(NodeList nodes, CancellationToken ct);

        /// <summary>
        /// Method used by DCC to communicate with Datastore and retrieve SERS token
        /// </summary>
        /// <param name="ct">cancellation token.</param>
        /// <returns>SERS token in the response payload</returns>
        Task<DatastoreEvent> GetSersTokenValueAsync(CancellationToken ct);

        /// <summary>
        /// Stores the connect token for use on later requests.
        /// </summary>
        void SetConnectToken(string token);

        /// <summary>
        /// Stores the JWT access token for use on later requests.
        /// </summary>
        void SetJWTAccessToken(string token);

        /// <summary>
        /// Method used to Set Node Security List Token
        /// </summary>
        /// <param name="token">given Node Security List Token.</param>
        void SetNSLST(string token);

        /// <summary>
        /// Stores the silo key for use on later requests.
        /// </summary>
        void SetSiloKey(string token);
        /// <summary>
        /// Stores the entity id used to address the machine or user in node operations.
        /// </summary>
        void SetEntityId(string id);
        /// <summary>
        /// Stores the value used as the user agent on requests.
        /// </summary>
        void SetUserAgent(string id);

        /// <summary>
        /// Stores the machine id used on later requests.
        /// </summary>
        void SetMachineId(string id);
    }
}
