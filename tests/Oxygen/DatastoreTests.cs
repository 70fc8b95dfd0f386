using System.Net;
using System.Net.Sockets;
using System.Text;
using BELDENIA.Oxygen.DatastoreV2;
using BELDENIA.Oxygen.Spoc;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.Oxygen;

public class DatastoreTests : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly DatastoreClient _client;

    public DatastoreTests()
    {
        var port = FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        var config = new OxygenConfiguration { DatastoreDomain = new Uri($"http://127.0.0.1:{port}/") };
        _client = new DatastoreClient(new BELDENIA.Oxygen.DatastoreV2.Datastore(config, new OxygenHttpClient(config), NullLogger<BELDENIA.Oxygen.DatastoreV2.Datastore>.Instance));
        _client.SetEntityId("ep1");
        _client.SetUserAgent("antitrack");
    }

    public void Dispose() => _listener.Close();

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static void Reply(HttpListenerContext ctx, int status, string body)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.Headers["X-Syvenor-SERS-Cookie"] = "cookie1";
        var bytes = Encoding.UTF8.GetBytes(body);
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }

    [Fact]
    public async Task SetValue_PutsNodesWithSiloAuth()
    {
        _client.SetSiloKey("key1");
        var nodes = new NodeList();
        var node = new Node("/45/antitrack", false);
        node.values.Add(new Value("setupstate", 2u));
        nodes.nodes.Add(node);

        var call = _client.SetValueAsync(nodes, CancellationToken.None);
        var ctx = await _listener.GetContextAsync();
        var body = JObject.Parse(new StreamReader(ctx.Request.InputStream).ReadToEnd());
        Reply(ctx, 200, "");

        Assert.Equal("PUT", ctx.Request.HttpMethod);
        Assert.Equal("/api/datastore/v2/ep1", ctx.Request.RawUrl);
        Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("ep1:key1")), ctx.Request.Headers["X-Syvenor-Auth"]);
        Assert.Equal("antitrack", ctx.Request.Headers["X-Syvenor-User-Agent"]);
        Assert.Equal("application/json", ctx.Request.ContentType?.Split(';')[0]);
        Assert.Null(body["entity_id"]);
        Assert.Equal("/45/antitrack", (string)body["nodes"][0]["path"]);
        Assert.Equal("TID_UINT32", (string)body["nodes"][0]["values"][0]["type"]);
        Assert.Equal(2, (int)body["nodes"][0]["values"][0]["data_uint32"]);
        Assert.True((await call).Succeeded);
    }

    [Fact]
    public async Task GetValue_ReturnsPayloadAndHeaders()
    {
        _client.SetJWTAccessToken("jwt1");
        var call = _client.GetValueAsync(new List<string> { "/45/antitrack", "/45/other" }, true, CancellationToken.None);
        var ctx = await _listener.GetContextAsync();
        Reply(ctx, 200, """{"nodes":[]}""");
        var result = await call;

        Assert.Equal("GET", ctx.Request.HttpMethod);
        Assert.Equal("/api/datastore/v2/ep1//45/antitrack,/45/other?include_sub_nodes=True", ctx.Request.RawUrl);
        Assert.Equal("Bearer jwt1", ctx.Request.Headers["X-Syvenor-Auth"]);
        Assert.True(result.Succeeded);
        Assert.Equal("""{"nodes":[]}""", result.OptionalPayload);
        Assert.Equal("cookie1", (string)JObject.Parse(result.Header)["X-Syvenor-SERS-Cookie"]);
    }

    [Fact]
    public async Task GetValue_ErrorStatus_LeavesPayloadEmpty()
    {
        _client.SetSiloKey("key1");
        var call = _client.GetValueAsync(new List<string> { "/45/antitrack" }, false, CancellationToken.None);
        Reply(await _listener.GetContextAsync(), 404, "missing");
        var result = await call;

        Assert.False(result.Succeeded);
        Assert.Equal(HttpStatusCode.NotFound, result.StatusCode);
        Assert.Null(result.OptionalPayload);
        Assert.Null(result.Header);
    }

    [Fact]
    public async Task SetValue_NoServer_FailsWithoutStatus()
    {
        _client.SetSiloKey("key1");
        _listener.Stop();
        var result = await _client.SetValueAsync(new NodeList(), CancellationToken.None);

        Assert.False(result.Succeeded);
        Assert.Equal((HttpStatusCode)0, result.StatusCode);
    }
}
