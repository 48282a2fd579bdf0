using System.Text;
using RalteRel.Printing.Arabic;
using RalteRel.Printing.Barcode;
using RalteRel.Printing.Exceptions;

namespace RalteRel.Printing.EscPos;

/// <summary>
/// Writes ESC/POS commands to its transport, which it owns. Text goes through the Arabic text
/// processor into <c>codepage</c> ("windows-1256" or "ibm864").
/// </summary>
public sealed class EscPosPrinter : IThermalPrinter
{
    private const byte Esc = 0x1B, Gs = 0x1D, Lf = 0x0A;

    private readonly IPrinterTransport _transport;
    private readonly IArabicTextProcessor _arabic;
    private readonly string _codepage;
    private readonly byte _codePageNumber;

    public EscPosPrinter(IPrinterTransport transport, IArabicTextProcessor arabic, string codepage)
    {
        _transport = transport;
        _arabic = arabic;
        _codepage = codepage;
        // Code table numbers of ESC t as Epson numbers them (PC864 = 37, WPC1256 = 50); some clones differ.
        _codePageNumber = codepage.ToLowerInvariant() switch
        {
            "windows-1256" => 50,
            "ibm864" => 37,
            _ => throw new PrinterException($"Unsupported printer codepage '{codepage}'; use windows-1256 or ibm864."),
        };
    }

    public Task<bool> IsConnectedAsync(CancellationToken ct = default) => _transport.IsConnectedAsync(ct);

    /// <summary>
    /// The transport cannot read replies, so this only tells whether the printer is reachable: Online,
    /// or Error when it is not. Paper and cover are not known.
    /// </summary>
    public async Task<PrinterStatus> GetStatusAsync(CancellationToken ct = default) =>
        await _transport.IsConnectedAsync(ct)
            ? new PrinterStatus(PrinterStatusFlag.Online, false, false, null)
            : new PrinterStatus(PrinterStatusFlag.Error, false, false, $"Printer not reachable: {_transport.Description}");

    /// <summary>ESC @ (initialise) then ESC t (code table).</summary>
    public Task ResetAsync(CancellationToken ct = default) =>
        _transport.SendAsync([Esc, (byte)'@', Esc, (byte)'t', _codePageNumber], ct);

    /// <summary>Prints the text as one or more lines in the style (ESC a, ESC E, GS !), each ended by LF.</summary>
    public Task PrintTextAsync(string text, TextStyle? style = null, CancellationToken ct = default)
    {
        style ??= new TextStyle();
        var size = (style.DoubleWidth ? 0x10 : 0) | (style.DoubleHeight ? 0x01 : 0);
        byte[] prefix =
        [
            Esc, (byte)'t', _codePageNumber,
            Esc, (byte)'a', (byte)style.Alignment,
            Esc, (byte)'E', (byte)(style.Bold ? 1 : 0),
            Gs, (byte)'!', (byte)size,
        ];
        return _transport.SendAsync([.. prefix, .. _arabic.Encode(text, _codepage), Lf], ct);
    }

    /// <summary>GS h (height), GS H 2 (digits below), then GS k in its counted form.</summary>
    public Task PrintBarcodeAsync(string data, BarcodeKind kind, int height = 80, CancellationToken ct = default)
    {
        var (m, text) = kind switch
        {
            BarcodeKind.UpcA => (65, data),
            BarcodeKind.Ean13 => (67, data),
            BarcodeKind.Ean8 => (68, data),
            // Code 128 data starts with its code set; B covers printable ASCII.
            _ => (73, data.StartsWith('{') ? data : "{B" + data),
        };
        var bytes = Encoding.ASCII.GetBytes(text);
        return _transport.SendAsync(
            [Gs, (byte)'h', (byte)Math.Clamp(height, 1, 255), Gs, (byte)'H', 2, Gs, (byte)'k', (byte)m, (byte)bytes.Length, .. bytes, Lf], ct);
    }

    /// <summary>GS ( k: model 2, module size, error correction M, store the data, print it.</summary>
    public Task PrintQrCodeAsync(string data, int sizeModule = 6, CancellationToken ct = default)
    {
        var bytes = Encoding.UTF8.GetBytes(data);
        var stored = bytes.Length + 3;
        return _transport.SendAsync(
        [
            Gs, (byte)'(', (byte)'k', 4, 0, 49, 65, 50, 0,
            Gs, (byte)'(', (byte)'k', 3, 0, 49, 67, (byte)Math.Clamp(sizeModule, 1, 16),
            Gs, (byte)'(', (byte)'k', 3, 0, 49, 69, 49,
            Gs, (byte)'(', (byte)'k', (byte)(stored % 256), (byte)(stored / 256), 49, 80, 48, .. bytes,
            Gs, (byte)'(', (byte)'k', 3, 0, 49, 81, 48,
        ], ct);
    }

    /// <summary>ESC d n.</summary>
    public Task FeedLinesAsync(int count, CancellationToken ct = default) =>
        _transport.SendAsync([Esc, (byte)'d', (byte)Math.Clamp(count, 0, 255)], ct);

    /// <summary>GS V 0 (full) or GS V 1 (partial).</summary>
    public Task CutAsync(CutMode mode = CutMode.Partial, CancellationToken ct = default) =>
        _transport.SendAsync([Gs, (byte)'V', (byte)(mode == CutMode.Full ? 0 : 1)], ct);

    /// <summary>ESC p: a pulse on drawer pin 2, 50 ms on, 500 ms off.</summary>
    public Task OpenDrawerAsync(CancellationToken ct = default) =>
        _transport.SendAsync([Esc, (byte)'p', 0, 25, 250], ct);

    public ValueTask DisposeAsync() => _transport.DisposeAsync();
}
