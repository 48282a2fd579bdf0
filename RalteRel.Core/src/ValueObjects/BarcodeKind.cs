namespace RalteRel.Core.ValueObjects;

/// <summary>The symbology a <see cref="Barcode"/> was recognised as.</summary>
public enum BarcodeKind
{
    Ean8,
    UpcA,
    Ean13,
    Code128
}
