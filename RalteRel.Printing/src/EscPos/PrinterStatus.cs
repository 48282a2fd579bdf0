namespace RalteRel.Printing.EscPos;

/// <summary>Snapshot of the printer's most recent status response.</summary>
/// <param name="Flag">Decoded high-level state.</param>
/// <param name="PaperOut">True if the printer reports the paper roll is empty.</param>
/// <param name="CoverOpen">True if the lid is open.</param>
/// <param name="LastError">Free-text error description, populated when <paramref name="Flag"/> is <see cref="PrinterStatusFlag.Error"/>.</param>
public sealed record PrinterStatus(
    PrinterStatusFlag Flag,
    bool PaperOut,
    bool CoverOpen,
    string? LastError);

/// <summary>Coarse classification of a <see cref="PrinterStatus"/> response.</summary>
public enum PrinterStatusFlag
{
    /// <summary>
    /// Separate PaperOut and CoverOpen booleans let both conditions be reported together, while a
    /// single flag names only one.
    /// </summary>
    Online,
    OutOfPaper,
    CoverOpen,
    Error,
    /// <summary>
    /// Not the same as Error: Unknown carries no LastError, since that text is documented only for
    /// Error.
    /// </summary>
    Unknown
}
