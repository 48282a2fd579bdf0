/*
 * Names three horizontal alignments; Left is zero, so it is the enum's default value.
 */
namespace RalteRel.Printing.EscPos;

/// <summary>Horizontal alignment.</summary>
public enum PrinterAlignment
{
    Left,
    Center,
    Right
}
