namespace RalteRel.Printing.EscPos;

/// <summary>How a line of text is laid out and emphasised.</summary>
public sealed record TextStyle(
    PrinterAlignment Alignment = PrinterAlignment.Left,
    bool Bold = false,
    bool DoubleWidth = false,
    bool DoubleHeight = false);
