// A plain stand-in for a network receipt printer (raw TCP, as printers take it on port 9100). It
// listens on 127.0.0.1 only, answers nothing and keeps every byte it is sent, one job per
// connection. Tests start it on a free port; by hand: `dotnet run --project
// stubs/NetworkReceiptPrinter [port] [file]` listens on 127.0.0.1:9100 and appends each job to
// received.bin.
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;

namespace RalteRel.Stubs;

public sealed class NetworkReceiptPrinter : IAsyncDisposable
{
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly Channel<byte[]> _jobs = Channel.CreateUnbounded<byte[]>();
    private readonly Task _accepting;

    /// <summary>Starts listening on 127.0.0.1:<paramref name="port"/>; 0 takes a free port.</summary>
    public NetworkReceiptPrinter(int port = 0)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _accepting = AcceptAsync();
    }

    public int Port { get; }

    /// <summary>"127.0.0.1:port", as a printer profile names it.</summary>
    public string Address => $"127.0.0.1:{Port}";

    /// <summary>Waits for the next connection to close and returns every byte it sent.</summary>
    public ValueTask<byte[]> ReadJobAsync(CancellationToken ct = default) => _jobs.Reader.ReadAsync(ct);

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
                _ = ReceiveAsync(await _listener.AcceptTcpClientAsync(_stop.Token));
        }
        catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException)
        {
        }
    }

    private async Task ReceiveAsync(TcpClient client)
    {
        using var _ = client;
        var received = new MemoryStream();
        try
        {
            await client.GetStream().CopyToAsync(received, _stop.Token);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException)
        {
            // A reset or a shutdown ends the job; what arrived is kept.
        }
        _jobs.Writer.TryWrite(received.ToArray());
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        await _accepting;
        _jobs.Writer.TryComplete();
    }

    public static async Task Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 9100;
        var file = args.Length > 1 ? args[1] : "received.bin";
        await using var printer = new NetworkReceiptPrinter(port);
        Console.WriteLine($"Receipt printer stand-in on {printer.Address}, writing to {Path.GetFullPath(file)}; Ctrl+C stops it.");
        while (true)
        {
            var job = await printer.ReadJobAsync();
            await File.AppendAllBytesAsync(file, job);
            Console.WriteLine($"{DateTime.Now:T} job of {job.Length} bytes");
        }
    }
}
