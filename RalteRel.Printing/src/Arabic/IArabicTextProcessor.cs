namespace RalteRel.Printing.Arabic;

/// <summary>
/// Makes text printable on a thermal printer that has no Arabic shaping or bidi of its own.
/// </summary>
public interface IArabicTextProcessor
{
    /// <summary>
    /// Shapes Arabic letters to presentation forms where <paramref name="codepage"/> holds them,
    /// puts each line in visual (right-to-left) order and encodes it in that codepage
    /// ("windows-1256" or "ibm864"). Characters the codepage lacks become '?'.
    /// </summary>
    byte[] Encode(string text, string codepage);
}
