namespace RalteRel.Core.ValueObjects;

/// <summary>
/// A validated barcode plus the symbology it belongs to. <c>Barcode</c>
/// is a readonly record struct: it has structural equality and can be
/// used as a dictionary key without allocation.
/// </summary>
public readonly record struct Barcode
{
    /// <summary>The raw barcode string after normalization.</summary>
    public string Value { get; }

    /// <summary>The detected symbology.</summary>
    public BarcodeKind Kind { get; }

    private Barcode(string value, BarcodeKind kind)
    {
        Value = value;
        Kind = kind;
    }

    /// <summary>
    /// Parse an input string into a <see cref="Barcode"/>.
    /// Throws <see cref="FormatException"/> if the input is not a
    /// valid barcode of any supported kind.
    /// </summary>
    public static Barcode Parse(string input)
    {
        if (TryParse(input, out var barcode))
            return barcode;
        throw new FormatException($"'{input}' is not a recognized barcode.");
    }

    /// <summary>
    /// Try to parse an input string. Returns false for empty, whitespace,
    /// or malformed input. Never throws.
    /// </summary>
    public static bool TryParse(string? input, out Barcode result)
    {
        result = default;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // Only ASCII digits count here, so input written with Arabic-Indic digits falls through to
        // the Code 128 check and is rejected there as non-ASCII.
        if (IsAllDigits(trimmed))
        {
            // Lengths 8, 12 and 13 must carry a valid check digit, and a bad one rejects the input
            // rather than retrying it as Code 128. Any other all-digit length is accepted as Code
            // 128.
            return trimmed.Length switch
            {
                8  => TryBuildNumeric(trimmed, BarcodeKind.Ean8,   out result),
                12 => TryBuildNumeric(trimmed, BarcodeKind.UpcA,   out result),
                13 => TryBuildNumeric(trimmed, BarcodeKind.Ean13,  out result),
                _  => TryBuildCode128(trimmed, out result)
            };
        }

        // Non-numeric fallback — Code 128 alphanumeric.
        return TryBuildCode128(trimmed, out result);
    }

    /// <summary>Quick predicate — same as <see cref="TryParse"/>, discarding the out param.</summary>
    public static bool IsValid(string? input) => TryParse(input, out _);

    /// <summary>
    /// Compute the GS1 mod-10 check digit for a digit string WITHOUT a check digit.
    /// Used by barcode generators. Returns -1 if the input is not all digits.
    /// </summary>
    public static int ComputeCheckDigit(string digitsWithoutCheck)
    {
        if (string.IsNullOrEmpty(digitsWithoutCheck) || !IsAllDigits(digitsWithoutCheck))
            return -1;

        int sum = 0;
        for (int i = 0; i < digitsWithoutCheck.Length; i++)
        {
            // Weights start at the rightmost digit and alternate 3, 1, 3, ... For "123" the sum is
            // 3×3 + 2×1 + 1×3 = 14.
            int d = digitsWithoutCheck[digitsWithoutCheck.Length - 1 - i] - '0';
            sum += d * ((i % 2) == 0 ? 3 : 1);
        }
        // Continuing the example, 14 % 10 = 4, so the check digit is 10 - 4 = 6.
        int mod = sum % 10;
        // A remainder of 0 maps to 0 rather than 10, so the result is always a single digit.
        return mod == 0 ? 0 : 10 - mod;
    }

    /// <inheritdoc/>
    public override string ToString() => Value;

    // ---------------------------------------------------------------- helpers

    private static bool IsAllDigits(string s)
    {
        foreach (var ch in s)
            if (!char.IsAsciiDigit(ch)) return false;
        return true;
    }

    private static bool TryBuildNumeric(string digits, BarcodeKind kind, out Barcode result)
    {
        result = default;
        // Inputs reaching here are all digits and at least 8 long, so this prefix is never empty.
        var withoutCheck = digits[..^1];
        var expected = ComputeCheckDigit(withoutCheck);
        var actual   = digits[^1] - '0';
        if (expected < 0 || expected != actual)
            return false;

        result = new Barcode(digits, kind);
        return true;
    }

    private static bool TryBuildCode128(string s, out Barcode result)
    {
        result = default;
        // Code 128 accepts any 1–80 ASCII characters in 32..126 range (printable).
        if (s.Length is < 1 or > 80) return false;
        // Only printable ASCII 32..126 passes; tabs, newlines and any non-ASCII character reject
        // the input.
        foreach (var ch in s)
            if (ch < 32 || ch > 126) return false;

        result = new Barcode(s, BarcodeKind.Code128);
        return true;
    }
}
