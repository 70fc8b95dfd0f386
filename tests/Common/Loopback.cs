// Shared loopback helpers: a free port, an HttpListener server on 127.0.0.1 that records each
// request, and the product's default configuration with every server address on this machine.
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using GarreDex.Extensions.Configuration;
using Microsoft.Extensions.Configuration;

namespace Tests.Common;

public static class Loopback
{
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// AddAntiTrackDefaultValues with every http(s) value (and the bare CCT host names) pointed at
    /// 127.0.0.1:9, where nothing answers; then <paramref name="values"/> over them.
    /// </summary>
    public static IConfigurationRoot Configuration(IDictionary<string, string> values = null)
    {
        var defaults = new ConfigurationBuilder().AddAntiTrackDefaultValues().Build();
        var local = defaults.AsEnumerable().Where(pair => pair.Value != null)
            .Where(pair => pair.Value.StartsWith("http") || pair.Key.EndsWith("Domain") || pair.Key.EndsWith("Login"))
            .ToDictionary(pair => pair.Key, pair => pair.Value.StartsWith("https") ? "https://127.0.0.1:9/"
                : pair.Value.StartsWith("http") ? "http://127.0.0.1:9/" : "127.0.0.1:9");
        foreach (var kv in values ?? new Dictionary<string, string>())
            local[kv.Key] = kv.Value;
        return new ConfigurationBuilder().AddAntiTrackDefaultValues().AddInMemoryCollection(local).Build();
    }
}

public record LoopbackRequest(string Method, string Url, string Path, NameValueCollection Headers, string Body);

/// <summary>
/// HttpListener on 127.0.0.1 (a free port, or the loopback <c>prefix</c> given); the handler sets
/// status and headers and returns the body. Every request is kept in <see cref="Requests"/>.
/// </summary>
public sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<LoopbackRequest, HttpListenerResponse, byte[]> _handler;
    private readonly Channel<LoopbackRequest> _next = Channel.CreateUnbounded<LoopbackRequest>();
    public ConcurrentQueue<LoopbackRequest> Requests { get; } = new();
    public int Port { get; }
    public string Http => $"http://127.0.0.1:{Port}/";
    public string Https => $"https://127.0.0.1:{Port}/";

    public LoopbackServer(Func<LoopbackRequest, HttpListenerResponse, string> handler, string prefix = null)
        : this((request, response) => Encoding.UTF8.GetBytes(handler(request, response) ?? ""), prefix) { }

    public LoopbackServer(Func<LoopbackRequest, HttpListenerResponse, byte[]> handler, string prefix = null)
    {
        _handler = handler;
        Port = prefix == null ? Loopback.FreePort() : new Uri(prefix).Port;
        _listener.Prefixes.Add(prefix ?? Http);
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            var request = new LoopbackRequest(ctx.Request.HttpMethod, ctx.Request.RawUrl, ctx.Request.Url.AbsolutePath,
                ctx.Request.Headers, new StreamReader(ctx.Request.InputStream).ReadToEnd());
            Requests.Enqueue(request);
            byte[] body;
            try { body = _handler(request, ctx.Response) ?? Array.Empty<byte>(); }
            catch { ctx.Response.StatusCode = 500; body = Array.Empty<byte>(); }
            try { ctx.Response.OutputStream.Write(body); ctx.Response.Close(); } catch { }
            _next.Writer.TryWrite(request);
        }
    }

    /// <summary>The requests in the order they came, one per call, each once it has been answered (at most 30 s).</summary>
    public Task<LoopbackRequest> Next() => _next.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(30));

    public LoopbackRequest[] To(string pathStart) => Requests.Where(r => r.Url.StartsWith(pathStart)).ToArray();

    public void Dispose() => _listener.Close();
}
