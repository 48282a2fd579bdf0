namespace RalteRel.Core.ValueObjects;

public readonly partial record struct PhoneNumber
{
    private static readonly char[] FormattingChars = [' ', '-', '(', ')', '.'];

    /// <summary>
    /// Takes off a leading <c>+</c> or <c>00</c> marker (reported through the flags), then drops
    /// spaces, dashes, parentheses and dots. What is left is digit-checked by TryBuild.
    /// </summary>
    private static string StripFormatting(string input, out bool hasPlus, out bool hasDoubleZero)
    {
        var s = input.Trim();
        hasPlus = s.StartsWith('+');
        hasDoubleZero = !hasPlus && s.StartsWith("00", StringComparison.Ordinal);
        if (hasPlus) s = s[1..];
        else if (hasDoubleZero) s = s[2..];
        return string.Concat(s.Split(FormattingChars));
    }
}
