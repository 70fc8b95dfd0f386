/*
 * Starts a fresh NativeApiServer on a free loopback port for each test, since xUnit builds a new
 * instance of the class per test and calls Dispose after it, which stops both the server and the
 * HttpClient. Call sends a GET when no body is given and a POST with a UTF-8 body otherwise, then
 * parses the JSON reply whose success, data and error fields the tests check.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using BelbeLia;
using Tests.Common;
using Xunit;

namespace Tests.BelbeLia;

public class NativeApiServerTests : IDisposable
{
    private readonly NativeApiServer _server = new(new AppConfiguration());
    private readonly HttpClient _http = new();

    public NativeApiServerTests()
    {
        _server.Start(Loopback.FreePort());
    }

    public void Dispose()
    {
        _server.Dispose();
        _http.Dispose();
    }

    private async Task<JsonElement> Call(string route, string body = null)
    {
        var url = $"http://127.0.0.1:{_server.Port}/{route}";
        var response = body == null ? await _http.GetAsync(url) : await _http.PostAsync(url, new StringContent(body, Encoding.UTF8));
        // Failures are expected to come back as HTTP 200 as well; the outcome lives only in the
        // success field, which Failure_AnswersSuccessFalseWithError relies on.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    [Fact]
    public async Task Notify_Succeeds()
    {
        var reply = await Call("notify", """{"Title":"Test","Body":"Hello"}""");
        Assert.True(reply.GetProperty("success").GetBoolean());
        Assert.Equal("ok", reply.GetProperty("data").GetString());
    }

    [Fact]
    public async Task FileWrite_ThenRead_ReturnsText()
    {
        var name = Path.GetRandomFileName();
        // The request sends only the bare file name, so this path checks that the server puts
        // relative names under LocalApplicationData/BelbeLia; the finally removes the file even
        // when an assert fails.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelbeLia", name);
        try
        {
            var request = JsonSerializer.Serialize(new { Path = name, Content = "héllo\nworld" });
            Assert.True((await Call("file/write", request)).GetProperty("success").GetBoolean());
            Assert.Equal("héllo\nworld", File.ReadAllText(path));
            var reply = await Call("file/read", JsonSerializer.Serialize(new { Path = name }));
            Assert.Equal("héllo\nworld", reply.GetProperty("data").GetString());
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task FileWrite_OutsideItsFolder_IsRefused()
    {
        // An absolute path in the temp folder lies outside that folder, so the write must be
        // refused and must leave no file behind.
        var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        var reply = await Call("file/write", JsonSerializer.Serialize(new { Path = path, Content = "x" }));
        Assert.False(reply.GetProperty("success").GetBoolean());
        Assert.False(File.Exists(path));
    }

    [Fact]
    public async Task SerialList_ReturnsArray()
    {
        var reply = await Call("serial/list");
        Assert.True(reply.GetProperty("success").GetBoolean());
        // An empty array also passes, so this holds on a machine with no serial ports.
        Assert.Equal(JsonValueKind.Array, reply.GetProperty("data").ValueKind);
    }

    [Theory]
    [InlineData("no/such/route", null)]
    [InlineData("serial/open", """{"PortName":"/dev/no-such-port-xyz","BaudRate":9600}""")]
    public async Task Failure_AnswersSuccessFalseWithError(string route, string body)
    {
        var reply = await Call(route, body);
        Assert.False(reply.GetProperty("success").GetBoolean());
        Assert.False(string.IsNullOrEmpty(reply.GetProperty("error").GetString()));
    }
}
