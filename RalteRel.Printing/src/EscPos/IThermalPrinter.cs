using RalteRel.Printing.Barcode;

namespace RalteRel.Printing.EscPos;

/// <summary>
/// Public printer abstraction. All calls are async and cancellable.
/// </summary>
public interface IThermalPrinter : IAsyncDisposable
{
    /// <summary>
    /// True when the transport is currently open and believed to be reachable.
    /// Use this for cheap "is the printer plugged in / paired" checks. Use
    /// <see cref="GetStatusAsync"/> if you need to know whether the printer can take
    /// a job right now.
    /// </summary>
    Task<bool> IsConnectedAsync(CancellationToken ct = default);

    /// <summary>Polls the printer for paper, cover, and online state.</summary>
    Task<PrinterStatus> GetStatusAsync(CancellationToken ct = default);

    /// <summary>Clears the printer's internal protocol state. Safe to call between jobs.</summary>
    Task ResetAsync(CancellationToken ct = default);

    /// <summary>
    /// Prints text with an optional style.
    /// </summary>
    Task PrintTextAsync(string text, TextStyle? style = null, CancellationToken ct = default);

    /// <summary>
    /// Prints a 1D barcode. Height is the bar height in dots.
    /// </summary>
    Task PrintBarcodeAsync(string data, BarcodeKind kind, int height = 80, CancellationToken ct = default);

    /// <summary>
    /// Prints a QR code. <paramref name="sizeModule"/> is the per-module pixel size.
    /// </summary>
    Task PrintQrCodeAsync(string data, int sizeModule = 6, CancellationToken ct = default);

    /// <summary>Feeds <paramref name="count"/> blank lines.</summary>
    Task FeedLinesAsync(int count, CancellationToken ct = default);

    /// <summary>Issues the printer's cut command. Defaults to <see cref="CutMode.Partial"/>.</summary>
    Task CutAsync(CutMode mode = CutMode.Partial, CancellationToken ct = default);

    /// <summary>
    /// Pulses the cash-drawer kick line.
    /// </summary>
    Task OpenDrawerAsync(CancellationToken ct = default);
}
