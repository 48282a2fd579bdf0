namespace RalteRel.Printing.EscPos;

/// <summary>
/// Byte-tunnel underneath an <see cref="IThermalPrinter"/>. A transport owns its
/// connection lifecycle: <see cref="IAsyncDisposable.DisposeAsync"/> shuts down
/// attached handles and releases OS resources. SendAsync is the only mutation
/// surface.
/// </summary>
public interface IPrinterTransport : IAsyncDisposable
{
    /// <summary>True when the underlying transport believes it is currently connected.</summary>
    Task<bool> IsConnectedAsync(CancellationToken ct = default);

    /// <summary>Writes <paramref name="data"/> to the printer.</summary>
    Task SendAsync(byte[] data, CancellationToken ct = default);

    /// <summary>
    /// Human-readable label of the printer this transport is bound to.
    /// </summary>
    string Description { get; }
}
