/*
 * Sends raw bytes to a network printer over one TCP connection that ConnectAsync opens lazily and
 * keeps in _client. IsConnectedAsync and SendAsync both go through ConnectAsync, so a successful
 * check leaves open the connection that later sends reuse. Connect failures and socket or I/O
 * write failures surface as PrinterException, and a failed write drops the client so the next call
 * reconnects.
 */
using System.Net.Sockets;
using RalteRel.Printing.EscPos;
using RalteRel.Printing.Exceptions;

namespace RalteRel.Printing.Transports;

/// <summary>
/// Raw TCP to a network receipt printer ("host:port", port 9100 when left out). Connects on first
/// use and keeps the connection until disposed.
/// </summary>
public sealed class NetworkTransport : IPrinterTransport
{
    private readonly string _host;
    private readonly int _port;
    private readonly TimeSpan _timeout;
    private TcpClient? _client;

    public NetworkTransport(string address, TimeSpan? timeout = null)
    {
        // The port is taken after the last colon: "printer.local:9101" gives host "printer.local"
        // and port 9101, and with no colon the whole string is the host.
        var colon = address.LastIndexOf(':');
        _host = (colon < 0 ? address : address[..colon]).Trim();
        _port = 9100;
        // With a colon, TryParse overwrites the default 9100 and fails on "host:" or "host:abc";
        // the range test then rejects 0 and anything above 65535.
        if (_host.Length == 0 || (colon >= 0 && !int.TryParse(address[(colon + 1)..], out _port)) || _port is < 1 or > 65535)
            throw new PrinterException($"Invalid printer address '{address}'; expected host:port.");
        _timeout = timeout ?? TimeSpan.FromSeconds(5);
    }

    public string Description => $"{_host}:{_port}";

    public async Task<bool> IsConnectedAsync(CancellationToken ct = default)
    {
        try
        {
            await ConnectAsync(ct);
            return true;
        }
        catch (PrinterException)
        {
            return false;
        }
    }

    public async Task SendAsync(byte[] data, CancellationToken ct = default)
    {
        var stream = await ConnectAsync(ct);
        try
        {
            await stream.WriteAsync(data, ct);
            await stream.FlushAsync(ct);
        }
        catch (Exception ex) when (ex is IOException or SocketException)
        {
            // Dropping the client makes the next send or check open a new connection instead of
            // writing to the broken one.
            Close();
            throw new PrinterException($"Sending to printer {Description} failed: {ex.Message}", ex);
        }
    }

    private async Task<NetworkStream> ConnectAsync(CancellationToken ct)
    {
        // A client that still reports itself connected is reused; any other is disposed and
        // replaced below.
        if (_client is { Connected: true }) return _client.GetStream();
        Close();
        var client = new TcpClient();
        // The linked source fires on either the caller's token or the connect timeout, whichever
        // comes first.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(_timeout);
        // Only a cancellation caused by the timeout becomes PrinterException; when the caller's
        // own token fires, OperationCanceledException passes through unchanged.
        try
        {
            await client.ConnectAsync(_host, _port, timeout.Token);
        }
        catch (Exception ex) when (ex is SocketException || (ex is OperationCanceledException && !ct.IsCancellationRequested))
        {
            client.Dispose();
            var why = ex is SocketException ? ex.Message : "timed out";
            throw new PrinterException($"Cannot connect to printer {Description}: {why}", ex);
        }
        _client = client;
        return client.GetStream();
    }

    private void Close()
    {
        _client?.Dispose();
        _client = null;
    }

    public ValueTask DisposeAsync()
    {
        Close();
        return ValueTask.CompletedTask;
    }
}
