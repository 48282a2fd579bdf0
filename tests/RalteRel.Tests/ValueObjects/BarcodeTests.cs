/*
 * Checks how barcode parsing classifies input and which input it refuses. Eight-, twelve- and
 * thirteen-digit strings with a valid check digit become EAN-8, UPC-A and EAN-13. Other printable
 * text of up to 80 characters becomes Code128, and surrounding spaces are trimmed.
 */
using RalteRel.Core.ValueObjects;

namespace RalteRel.Tests.ValueObjects;

public class BarcodeTests
{
    [Theory]
    [InlineData("96385074", BarcodeKind.Ean8)]
    [InlineData("036000291452", BarcodeKind.UpcA)]
    [InlineData("4006381333931", BarcodeKind.Ean13)]
    [InlineData(" 4006381333931 ", BarcodeKind.Ean13)]
    [InlineData("12345", BarcodeKind.Code128)]
    [InlineData("ABC-123 x", BarcodeKind.Code128)]
    public void Parse_detects_kind(string input, BarcodeKind kind)
    {
        var b = Barcode.Parse(input);
        Assert.Equal(kind, b.Kind);
        Assert.Equal(input.Trim(), b.Value);
    }

    /// <summary>
    /// A wrong final check digit, blank, null, a tab or non-ASCII digits must fail both TryParse
    /// and Parse.
    /// </summary>
    [Theory]
    [InlineData("96385075")]
    [InlineData("036000291453")]
    [InlineData("4006381333932")]
    [InlineData("")]
    [InlineData("   ")]
    [InlineData(null)]
    [InlineData("AB\tC")]
    [InlineData("١٢٣٤٥")]
    public void Bad_input_is_refused(string? input)
    {
        Assert.False(Barcode.TryParse(input, out _));
        Assert.Throws<FormatException>(() => Barcode.Parse(input!));
    }

    [Fact]
    public void Code128_is_limited_to_80_characters()
    {
        Assert.True(Barcode.IsValid(new string('A', 80)));
        Assert.False(Barcode.IsValid(new string('A', 81)));
    }

    /// <summary>
    /// GS1 mod 10 weights the digits 3, 1, 3 and so on from the right. For "123" that gives
    /// 3×3+2×1+1×3=14, so the check digit is (10−4)%10=6. Empty or non-digit input yields −1.
    /// </summary>
    [Theory]
    [InlineData("123", 6)]
    [InlineData("9638507", 4)]
    [InlineData("400638133393", 1)]
    [InlineData("0", 0)]
    [InlineData("12a", -1)]
    [InlineData("", -1)]
    public void ComputeCheckDigit_is_gs1_mod10(string digits, int expected) =>
        Assert.Equal(expected, Barcode.ComputeCheckDigit(digits));
}
