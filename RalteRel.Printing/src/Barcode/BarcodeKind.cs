namespace RalteRel.Printing.Barcode;

/// <summary>1D symbologies an <see cref="EscPos.IThermalPrinter"/> can print.</summary>
public enum BarcodeKind
{
    Ean8,
    UpcA,
    Ean13,
    Code128
}
