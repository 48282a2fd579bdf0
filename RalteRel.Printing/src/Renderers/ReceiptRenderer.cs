using RalteRel.Printing.EscPos;

namespace RalteRel.Printing.Renderers;

/// <summary>One printed line of a receipt and its style.</summary>
public sealed record ReceiptLine(string Text, TextStyle? Style = null);

/// <summary>Prints receipt lines as one receipt: reset, the lines, a few blank lines, a partial cut.</summary>
public sealed class ReceiptRenderer
{
    public async Task RenderAsync(IThermalPrinter printer, IEnumerable<ReceiptLine> lines, CancellationToken ct = default)
    {
        await printer.ResetAsync(ct);
        foreach (var line in lines)
            await printer.PrintTextAsync(line.Text, line.Style, ct);
        // The cutter sits above the print head: feed the last line past it first.
        await printer.FeedLinesAsync(4, ct);
        await printer.CutAsync(CutMode.Partial, ct);
    }
}
