// A plain stand-in for the licence server: on 127.0.0.1 it reads each POST /api/v1/activate
// ({key, fingerprint}) and refuses it with a JSON {error, message}, as a server that knows no key
// would: 404 for a key, 400 for a body without one. It holds no keys and never issues a licence.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace LicenseServer;

public sealed class RefusingLicenseServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentQueue<string> _keys = new();

    /// <summary>Port 0 picks a free port.</summary>
    public RefusingLicenseServer(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseAddress.ToString());
        _listener.Start();
        _ = ServeAsync();
    }

    public Uri BaseAddress { get; }

    /// <summary>The key of every activation request received, in order (empty when it carried none).</summary>
    public IReadOnlyCollection<string> ReceivedKeys => _keys;

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }

            using var response = context.Response;
            var request = context.Request;
            if (request.HttpMethod != "POST" || request.Url!.AbsolutePath != "/api/v1/activate")
            {
                response.StatusCode = 404;
                continue;
            }

            string? key = null;
            try
            {
                using var body = await JsonDocument.ParseAsync(request.InputStream);
                if (body.RootElement.TryGetProperty("key", out var k) && k.ValueKind == JsonValueKind.String)
                    key = k.GetString();
            }
            catch (JsonException) { }

            _keys.Enqueue(key ?? "");
            if (string.IsNullOrWhiteSpace(key))
            {
                await RefuseAsync(response, 400, "bad_request", "طلب التفعيل لا يحمل مفتاحاً.");
                continue;
            }
            await RefuseAsync(response, 404, "unknown_key", $"المفتاح {key} غير مسجّل لدى خادم التراخيص.");
        }
    }

    private static async Task RefuseAsync(HttpListenerResponse response, int status, string error, string message)
    {
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new { error, message });
        response.ContentLength64 = bytes.Length;
        try { await response.OutputStream.WriteAsync(bytes); }
        catch (HttpListenerException) { } // the client went away
    }

    public void Dispose() => _listener.Close();
}
