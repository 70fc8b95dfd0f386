using System.Net;
using System.Text;
using System.Text.Json;
using BelbeLia.Services;

namespace BelbeLia;

public class NativeApiServer : IDisposable
{
    private readonly AppConfiguration _config;
    private readonly NotificationService _notify;
    private readonly FileSystemService _fileSystem;
    private readonly SerialPortService _serialPort;
    private HttpListener? _listener;
    private CancellationTokenSource? _cts;

    /// <summary>
    /// These static callbacks are shared by all instances and are set by the host; if one is null,
    /// its route still answers "ok" but does nothing.
    /// </summary>
    public static Action? OpenDevTools { get; set; }
    public static Action? CheckUpdateRequested { get; set; }
    public int Port { get; private set; }

    public NativeApiServer(AppConfiguration config)
    {
        _config = config;
        _notify = new NotificationService();
        _fileSystem = new FileSystemService();
        _serialPort = new SerialPortService();
    }

    public void Start(int port)
    {
        const int maxRetries = 100;
        for (int attempt = 0; attempt < maxRetries; attempt++)
        {
            // Ports are tried one after another: a request for 5000 tries 5000, 5001 and so on, up
            // to 5099.
            var tryPort = port + attempt;
            try
            {
                _listener = new HttpListener();
                _listener.Prefixes.Add($"http://127.0.0.1:{tryPort}/");
                _listener.Start();
                Port = tryPort;

                _cts = new CancellationTokenSource();
                Console.WriteLine($"Native API server started on http://127.0.0.1:{tryPort}/");

                // Port and _cts are assigned before the loop is started, and the loop is never
                // awaited.
                _ = Task.Run(() => ProcessRequests(_cts.Token));
                return; // success — exit loop
            }
            catch (HttpListenerException) when (attempt < maxRetries - 1)
            {
                _listener?.Close();
                _listener = null;
                // 端口被占用，换下一个
                continue;
            }
        }
        throw new HttpListenerException(183, $"无法找到可用端口 (尝试 {port}~{port + maxRetries - 1})");
    }

    public void Stop()
    {
        _cts?.Cancel();
        try { _listener?.Stop(); } catch { }
    }

    private async Task ProcessRequests(CancellationToken ct)
    {
        // The loop ends when Stop cancels the token or the listener is no longer listening.
        while (!ct.IsCancellationRequested && (_listener?.IsListening ?? false))
        {
            try
            {
                // WaitAsync lets cancellation end a pending wait for a request that would
                // otherwise never complete.
                var context = await _listener.GetContextAsync().WaitAsync(ct);
                // Requests are not awaited, so several can run at once; HandleRequest catches its
                // own errors.
                _ = HandleRequest(context);
            }
            catch (OperationCanceledException) { break; }
            catch (HttpListenerException) { break; }
            catch (Exception) { }
        }
    }

    private async Task HandleRequest(HttpListenerContext ctx)
    {
        try
        {
            // Slashes at both ends are trimmed, so "/file/read/" matches the route "file/read".
            var path = ctx.Request.Url?.AbsolutePath?.Trim('/') ?? "";
            var method = ctx.Request.HttpMethod;
            string? body = null;

            // Only POST bodies are read; other methods pass null, and each handler then
            // deserializes "{}".
            if (method == "POST" && ctx.Request.HasEntityBody)
            {
                using var reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding);
                body = await reader.ReadToEndAsync();
            }

            var result = RouteRequest(path, method, body);
            // A handler that returns "ok" produces {"success":true,"data":"ok"}.
            var json = JsonSerializer.Serialize(new { success = true, data = result });
            var buffer = Encoding.UTF8.GetBytes(json);

            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentEncoding = Encoding.UTF8;
            ctx.Response.StatusCode = 200;
            await ctx.Response.OutputStream.WriteAsync(buffer);
        }
        catch (Exception ex)
        {
            try
            {
                var errJson = JsonSerializer.Serialize(new { success = false, error = ex.Message });
                var errBuffer = Encoding.UTF8.GetBytes(errJson);
                ctx.Response.ContentType = "application/json";
                // Failures also return status 200, so callers must check the success field instead
                // of the HTTP status.
                ctx.Response.StatusCode = 200;
                await ctx.Response.OutputStream.WriteAsync(errBuffer);
            }
            catch { }
        }
        finally
        {
            // Closing the output stream sends the response; this runs on both the success path and
            // the error path.
            try { ctx.Response.OutputStream.Close(); } catch { }
        }
    }

    private object? RouteRequest(string path, string method, string? body)
    {
        // Paths must match exactly and case-sensitively; an unknown path throws, and the catch in
        // HandleRequest turns that into an error reply.
        return path switch
        {
            "notify" => HandleNotify(body),
            "file/read" => HandleFileRead(body),
            "file/write" => HandleFileWrite(body),
            "serial/list" => _serialPort.GetPortNames(),
            "serial/open" => HandleSerialOpen(body),
            "serial/close" => HandleSerialClose(),
            "serial/send" => HandleSerialSend(body),
            "devtools/open" => HandleDevToolsOpen(),
            "update/check" => HandleCheckUpdate(),
            _ => throw new Exception($"Unknown API: /{path}")
        };
    }

    private string HandleNotify(string? body)
    {
        var req = JsonSerializer.Deserialize<NotifyRequest>(body ?? "{}");
        _notify.Show(req?.Title ?? "", req?.Body ?? "");
        return "ok";
    }

    private string HandleFileRead(string? body)
    {
        var req = JsonSerializer.Deserialize<FilePathRequest>(body ?? "{}");
        return _fileSystem.ReadAllText(req?.Path ?? "");
    }

    private string HandleFileWrite(string? body)
    {
        var req = JsonSerializer.Deserialize<FileWriteRequest>(body ?? "{}");
        _fileSystem.WriteAllText(req?.Path ?? "", req?.Content ?? "");
        return "ok";
    }

    private string HandleSerialOpen(string? body)
    {
        var req = JsonSerializer.Deserialize<SerialOpenRequest>(body ?? "{}");
        _serialPort.Open(req?.PortName ?? "", req?.BaudRate ?? 9600);
        return "ok";
    }

    private string HandleSerialSend(string? body)
    {
        var req = JsonSerializer.Deserialize<SerialSendRequest>(body ?? "{}");
        _serialPort.Send(req?.Data ?? "");
        return "ok";
    }

    private string HandleSerialClose()
    {
        _serialPort.Close();
        return "ok";
    }

    private string HandleDevToolsOpen()
    {
        OpenDevTools?.Invoke();
        return "ok";
    }

    private string HandleCheckUpdate()
    {
        CheckUpdateRequested?.Invoke();
        return "ok";
    }

    public void Dispose()
    {
        // Stop cancels the loop before the listener is closed and the serial port is released.
        Stop();
        _listener?.Close();
        _serialPort.Dispose();
    }

    /// <summary>
    /// These are the request-body shapes that the handlers deserialize from the POST JSON.
    /// </summary>
    private record NotifyRequest(string Title, string Body);
    private record FilePathRequest(string Path);
    private record FileWriteRequest(string Path, string Content);
    private record SerialOpenRequest(string PortName, int BaudRate);
    private record SerialSendRequest(string Data);
}
