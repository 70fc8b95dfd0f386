/*
 * Exercises DatastoreClient against a loopback server that answers each request with the current
 * _status and _body and always adds a SERS cookie header. The constructor sets the entity id ep1
 * and the user agent. Each test then sets a silo key or a bearer token, calls SetValueAsync or
 * GetValueAsync, and checks the captured request and the result. The cases are a PUT with Basic
 * auth, a GET with a bearer token, an error status, and a server that is already gone.
 */
using System.Net;
using System.Text;
using BELDENIA.Oxygen.DatastoreV2;
using BELDENIA.Oxygen.Spoc;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Tests.Common;
using Xunit;

namespace Tests.Oxygen;

public class DatastoreTests : IDisposable
{
    /// <summary>
    /// The server callback reads these fields at request time, so a test can change them after
    /// construction and before its call.
    /// </summary>
    private int _status = 200;
    private string _body = "";
    private readonly LoopbackServer _server;
    private readonly DatastoreClient _client;

    public DatastoreTests()
    {
        _server = new LoopbackServer((request, response) =>
        {
            response.StatusCode = _status;
            response.Headers["X-Syvenor-SERS-Cookie"] = "cookie1";
            return _body;
        });
        var config = new OxygenConfiguration { DatastoreDomain = new Uri(_server.Http) };
        _client = new DatastoreClient(new BELDENIA.Oxygen.DatastoreV2.Datastore(config, new OxygenHttpClient(config), NullLogger<BELDENIA.Oxygen.DatastoreV2.Datastore>.Instance));
        _client.SetEntityId("ep1");
        _client.SetUserAgent("antitrack");
    }

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task SetValue_PutsNodesWithSiloAuth()
    {
        _client.SetSiloKey("key1");
        var nodes = new NodeList();
        var node = new Node("/45/antitrack", false);
        node.values.Add(new Value("setupstate", 2u));
        nodes.nodes.Add(node);

        var result = await _client.SetValueAsync(nodes, CancellationToken.None);
        var request = _server.Requests.Single();
        var body = JObject.Parse(request.Body);

        Assert.Equal("PUT", request.Method);
        Assert.Equal("/api/datastore/v2/ep1", request.Url);
        // The Basic value is Base64 of the entity id and silo key joined by a colon, here
        // "ep1:key1".
        Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("ep1:key1")), request.Headers["X-Syvenor-Auth"]);
        Assert.Equal("antitrack", request.Headers["X-Syvenor-User-Agent"]);
        Assert.Equal("application/json", request.Headers["Content-Type"]?.Split(';')[0]);
        // The entity id travels in the URL path and is absent from the body.
        Assert.Null(body["entity_id"]);
        Assert.Equal("/45/antitrack", (string)body["nodes"][0]["path"]);
        // The uint value 2u is sent typed TID_UINT32, with its number under data_uint32.
        Assert.Equal("TID_UINT32", (string)body["nodes"][0]["values"][0]["type"]);
        Assert.Equal(2, (int)body["nodes"][0]["values"][0]["data_uint32"]);
        Assert.True(result.Succeeded);

        // A second call through the same client sends each header once.
        await _client.SetValueAsync(nodes, CancellationToken.None);
        // The second request's user agent is still the single value "antitrack", so headers set on
        // the client do not pile up across calls.
        Assert.Equal("antitrack", _server.Requests.Last().Headers["X-Syvenor-User-Agent"]);
    }

    [Fact]
    public async Task GetValue_ReturnsPayloadAndHeaders()
    {
        _client.SetJWTAccessToken("jwt1");
        _body = """{"nodes":[]}""";
        var result = await _client.GetValueAsync(new List<string> { "/45/antitrack", "/45/other" }, true, CancellationToken.None);
        var request = _server.Requests.Single();

        Assert.Equal("GET", request.Method);
        // The paths are comma-joined after the entity id, which gives a double slash because each
        // path starts with '/'. The flag is written as True.
        Assert.Equal("/api/datastore/v2/ep1//45/antitrack,/45/other?include_sub_nodes=True", request.Url);
        Assert.Equal("Bearer jwt1", request.Headers["X-Syvenor-Auth"]);
        Assert.True(result.Succeeded);
        Assert.Equal("""{"nodes":[]}""", result.OptionalPayload);
        // Header is a JSON object of the response headers, so the server's cookie can be read from
        // it.
        Assert.Equal("cookie1", (string)JObject.Parse(result.Header)["X-Syvenor-SERS-Cookie"]);
    }

    [Fact]
    public async Task GetValue_ErrorStatus_LeavesPayloadEmpty()
    {
        _client.SetSiloKey("key1");
        (_status, _body) = (404, "missing");
        var result = await _client.GetValueAsync(new List<string> { "/45/antitrack" }, false, CancellationToken.None);

        Assert.False(result.Succeeded);
        Assert.Equal(HttpStatusCode.NotFound, result.StatusCode);
        Assert.Null(result.OptionalPayload);
        Assert.Null(result.Header);
    }

    [Fact]
    public async Task SetValue_NoServer_FailsWithoutStatus()
    {
        _client.SetSiloKey("key1");
        // With the server disposed no response arrives, so the result fails with a status of zero.
        _server.Dispose();
        var result = await _client.SetValueAsync(new NodeList(), CancellationToken.None);

        Assert.False(result.Succeeded);
        Assert.Equal((HttpStatusCode)0, result.StatusCode);
    }
}
