/*
 * Writes raw bytes to a printer on a serial port held in a single SerialPort built from the
 * connection string. IsConnectedAsync and SendAsync both call Open, which opens the port only when
 * it is closed, so it stays open between sends until DisposeAsync. Open and write failures of the
 * caught kinds become PrinterException; a failed write leaves the port open.
 */
using System.IO.Ports;
using RalteRel.Printing.EscPos;
using RalteRel.Printing.Exceptions;

namespace RalteRel.Printing.Transports;

/// <summary>
/// A printer on a serial port: "COM3" or "COM3:19200" (9600 baud when left out, 8N1). Opens the port
/// on first use and keeps it open until disposed.
/// </summary>
public sealed class SerialTransport : IPrinterTransport
{
    private readonly SerialPort _port;

    public SerialTransport(string connection)
    {
        // Splitting at the first colon gives "COM3:19200" as ["COM3", "19200"]; without a colon
        // baud stays 9600, and a failed parse sets it to 0, which baud <= 0 rejects.
        var parts = connection.Split(':', 2);
        var baud = 9600;
        if (parts[0].Trim().Length == 0 || (parts.Length == 2 && !int.TryParse(parts[1], out baud)) || baud <= 0)
            throw new PrinterException($"Invalid serial port '{connection}'; expected a port name such as COM3 or COM3:9600.");
        // The 5000 ms write timeout surfaces as TimeoutException, which SendAsync turns into
        // PrinterException.
        _port = new SerialPort(parts[0].Trim(), baud) { WriteTimeout = 5000 };
    }

    public string Description => $"{_port.PortName} ({_port.BaudRate} baud)";

    public Task<bool> IsConnectedAsync(CancellationToken ct = default)
    {
        try
        {
            // Opening the port is the test, so a successful check leaves it open for the next
            // send.
            Open();
            return Task.FromResult(true);
        }
        catch (PrinterException)
        {
            return Task.FromResult(false);
        }
    }

    public async Task SendAsync(byte[] data, CancellationToken ct = default)
    {
        Open();
        try
        {
            await _port.BaseStream.WriteAsync(data, ct);
            await _port.BaseStream.FlushAsync(ct);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or InvalidOperationException)
        {
            throw new PrinterException($"Sending to printer on {Description} failed: {ex.Message}", ex);
        }
    }

    private void Open()
    {
        if (_port.IsOpen) return;
        try
        {
            _port.Open();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            throw new PrinterException($"Cannot open printer port {Description}: {ex.Message}", ex);
        }
    }

    public ValueTask DisposeAsync()
    {
        _port.Dispose();
        return ValueTask.CompletedTask;
    }
}
