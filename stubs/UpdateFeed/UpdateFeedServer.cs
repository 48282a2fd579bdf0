// A plain stand-in for the server that publishes releases: it serves the files of one folder
// (the feed JSON and the installer it names) over HTTP on 127.0.0.1, nothing else.
using System.Net;
using System.Net.Sockets;

namespace UpdateFeed;

public sealed class UpdateFeedServer : IDisposable
{
    private readonly string _folder;
    private readonly HttpListener _listener = new();

    /// <summary>Port 0 picks a free port.</summary>
    public UpdateFeedServer(string folder, int port = 0)
    {
        _folder = Path.GetFullPath(folder);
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

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }

            using var response = context.Response;
            var path = Path.Combine(_folder, Path.GetFileName(context.Request.Url!.LocalPath));
            if (!File.Exists(path))
            {
                response.StatusCode = 404;
                continue;
            }
            response.ContentType = path.EndsWith(".json") ? "application/json" : "application/octet-stream";
            await using var file = File.OpenRead(path);
            response.ContentLength64 = file.Length;
            try { await file.CopyToAsync(response.OutputStream); }
            catch (HttpListenerException) { } // the client went away
        }
    }

    public void Dispose() => _listener.Close();
}
