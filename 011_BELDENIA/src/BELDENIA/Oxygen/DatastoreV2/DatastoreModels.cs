using Newtonsoft.Json;

namespace BELDENIA.Oxygen.DatastoreV2
{
    /// <summary>
    /// Models the Datastore_LT Entity Node's values
    /// The structure represents a key-value pair where
    /// certain key may have an associated value.
    /// </summary>
    public class Value
    {
        /// <summary>
        /// Sets only the uint32 data field and its matching type tag; the other data fields keep
        /// their defaults and are still serialized.
        /// </summary>
        public Value(string keyname, uint data)
        {
            name = keyname;
            data_uint32 = data;
            type = "TID_UINT32";
        }

        /// <summary>
        /// Sets only the string data field and its matching type tag; the other data fields keep
        /// their defaults.
        /// </summary>
        public Value(string keyname, string data)
        {
            name = keyname;
            data_string = data;
            type = "TID_STRING";
        }

        /// <summary>
        /// The name of key.
        /// </summary>
        [JsonProperty("name")]
        public string name { get; set; }

        /// <summary>
        /// The type of key whose value is given below.
        /// can one of the following
        /// TID_STRING
        /// TID_BOOL
        /// TID_UINT32
        /// TID_UINT64
        /// TID_TIMESTAMP
        /// TID_BINAR
        /// Other types are not supported yet.
        /// </summary>
        [JsonProperty("type")]
        public string type { get; set; }

        /// <summary>
        /// The unsigned integer uint32 is represented in uint32 field.
        /// The bool value is represented in bool field.
        /// The unsigned integer uint64 is represented in string field.
        /// </summary>
        [JsonProperty("data_bool")]
        public uint data_bool { get; set; }

        /// <summary>
        /// The string is represented in string field.
        /// </summary>
        [JsonProperty("data_string")]
        public string data_string { get; set; }

        /// <summary>
        /// The unsigned integer uint32 is represented in uint32 field.
        /// The bh value is represented in bool field.
        /// The unsigned integer uint64 is represented in string field.
        /// </summary>
        [JsonProperty("data_uint32")]
        public uint data_uint32 { get; set; }

        /// <summary>
        /// The unsigned integer (unsigned long) uint64 is represented in uint64 field.
        /// The bh value is represented in bool field.
        /// The unsigned integer uint64 is represented in string field.
        /// </summary>
        [JsonProperty("data_uint64")]
        public UInt64 data_uint64 { get; set; }

        /// <summary>
        /// The timestamp is represented in uint64 field.
        /// The timestamp is represented in milliseconds.
        /// The valid range is 0 to 2^63-1.
        /// This is an unsigned value.
        /// </summary>
        [JsonProperty("data_timestamp")]
        public UInt64 data_timestamp { get; set; }

        /// <summary>
        /// The binary data is represented in binary field.
        /// This is an unsigned value.
        /// </summary>
        [JsonProperty("data_binary")]
        public string data_binary { get; set; }

        /// <summary>
        /// The stream data is represented in stream field.
        /// </summary>
        [JsonProperty("data_stream")]
        public string data_stream { get; set; }
    }

    /// <summary>
    /// Models the Datastore_LT Entity Node's children.
    /// The structure represents the name and url of the node's children
    /// They may exists or not.
    /// </summary>
    public class ChildNodeMeta
    {
        /// <summary>
        /// Name of the node
        /// </summary>
        [JsonProperty("node_name")]
        public string node_name { get; set; }

        /// <summary>
        /// Url of the node
        /// </summary>
        [JsonProperty("node_url")]
        public string node_url { get; set; }
        /// <summary>
        /// Parameterless constructor lets the JSON deserializer create instances when reading child
        /// node metadata.
        /// </summary>
        public ChildNodeMeta() { }
    }

    /// <summary>
    /// Models the Datastore_LT Entity Node header.
    /// The structure is basically a path name identifying a portion in the
    /// hierarchical registry and holds a values field. The values field may
    /// have one or more key-value data entries.
    /// </summary>
    public class Node
    {
        /// <summary>
        /// path of node - which is also the identity of a node
        /// </summary>
        public Node(string nodePath, bool nodeDeleted)
        {
            this.path = nodePath;
            this.deleted = nodeDeleted;
            // Both lists start empty rather than null so callers can add entries straight away.
            this.values = new List<Oxygen.DatastoreV2.Value>();
            this.child_nodes = new List<Oxygen.DatastoreV2.ChildNodeMeta>();
        }

        /// <summary>
        /// node path of node
        /// Mandatory for Put/Get operation. 
        /// </summary>
        [JsonProperty("path")]
        public string path { get; set; }

        /// <summary>
        /// Whether to delete the node. 
        /// Mandatory only for Put operation.
        /// For operations other than Put, this field will be ignored.
        /// Ignored for get operations
        /// </summary>
        [JsonProperty("deleted")]
        public bool deleted { get; set; }

        /// <summary>
        /// Array of key-value pairs for the node Values. The bh of
        /// the key type specified in the "type" field above will be
        /// carried in the corresponding data field in the values.
        /// A put request must have this field populated.
        /// Response of a get operation may or may not populate this field
        /// depending upon whether the requested node holds any value.
        /// When populated, the value array may have one more key-value pair.
        /// </summary>
        [JsonProperty("values")]
        public List<Value> values { get; set; }

        /// <summary>
        /// Time stamp indicating when the node was last modified. This field should be ignored
        /// for requests. Response of a get operation may or may not populate this field depending
        /// on whether the requested node has valid modified time.
        /// </summary>
        [JsonProperty("node_modified")]
        public UInt64 node_modified { get; set; }


        /// <summary>
        /// Array of child nodes meta info. Each node in this array is represented by a name, url.
        /// The name uniquely identifies a child node and url identifies the entity that manages the child node.
        /// The url for a thin clients will say thin_node://&lt;version of client&gt;/&lt;GUID of client&gt;
        /// This might need a documentation on how a client can register to support a custom protocol.
        /// Users of this datastore_lt client should leave this field untouched on PUT operations. The datastore_lt
        /// will parse the url based on what is specified in the url, dummy, thin_node, http, https etc and communicate
        /// with thin client/datastore service accordingly.
        /// Child node will be returned only for HClient requests and remain empty for DCC requests.
        /// </summary>
        [JsonProperty("child_nodes")]
        public List<ChildNodeMeta> child_nodes { get; set; }
        /// <summary>
        /// Newtonsoft only honours a ShouldSerialize method whose suffix matches the property name
        /// exactly; the name here does not match "values", so this method is not applied and values
        /// is always written.
        /// </summary>
        public bool ShouldSerialiezevalues()
        {
            if (values == null || values.Count == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Omits child_nodes when null or empty, so a node built by the constructor does not send
        /// an empty array on PUT.
        /// </summary>
        public bool ShouldSerializechild_nodes()
        {
            if (child_nodes == null || child_nodes.Count == 0)
            {
                return false;
            }
            return true;
        }

    }

    /// <summary>
    /// Models the Datastore_LT Entity Node List
    /// One or more Node can be present.
    /// </summary>
    public class NodeList
    {
        /// <summary>
        /// entity_id starts at zero, which by the rule below means the field is left out of the
        /// serialized request.
        /// </summary>
        public NodeList()
        {
            this.entity_id = 0;
            this.nodes = new List<Oxygen.DatastoreV2.Node>();
        }

        /// <summary>
        /// Entity identifier. For HClient datastore_lt service, should be 0.
        /// This indicates to datastore service to not update the database but to
        /// relay the request to the thin client / data store designated by the url.
        /// DCC must specify the appropriate client GUID in entity_id field for both put/get requests.
        /// </summary>
        [JsonProperty("entity_id")]
        public ulong entity_id { get; set; }
        /// <summary>
        /// Nodes each of which are a of type Node. The Node structure models the 
        /// key-value pair. 
        /// </summary>
        [JsonProperty("nodes")]
        public List<Oxygen.DatastoreV2.Node> nodes { get; set; }

        /// <summary>
        /// A zero entity id is never written, so the JSON only carries entity_id when a nonzero id
        /// was set.
        /// </summary>
        public bool ShouldSerializeentity_id()
        {
            return entity_id != 0;
        }
        /// <summary>
        /// An empty or null node list is omitted entirely instead of being sent as an empty array.
        /// </summary>
        public bool ShouldSerializenodes()
        {
            if (nodes == null || nodes.Count == 0)
            {
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Maps the two named response headers to properties so the serialized Header string can be
    /// read back into them.
    /// </summary>
    public class Headers
    {
        [JsonProperty("X-Syvenor-SERS-Cookie")]
        public string x_syvenor_sers_cookie { get; set; }

        [JsonProperty("X-Syvenor-SERS-Refresh-Token")]
        public string x_syvenor_sers_refresh_token { get; set; }
    }


    /// <summary>
    /// Field names follow the JSON keys sent in the registration request body.
    /// </summary>
    public class MachineInfo
    {
        [JsonProperty("id")]
        public string id { get; set; }

        [JsonProperty("name")]
        public string name { get; set; }

        [JsonProperty("os_name")]
        public string os_name { get; set; }

        [JsonProperty("os_version")]
        public string os_version { get; set; }

        [JsonProperty("machine_key")]
        public string machine_key { get; set; }

        [JsonProperty("machine_guid")]
        public string machine_guid { get; set; }

        [JsonProperty("silo_guid")]
        public string silo_guid { get; set; }

        [JsonProperty("silo_version")]
        public string silo_version { get; set; }

        [JsonProperty("machine_id")]
        public string machine_id { get; set; }
    }
}
