using System.Text;

namespace RalteRel.Printing.Arabic;

/// <inheritdoc cref="IArabicTextProcessor"/>
public sealed class ArabicTextProcessor : IArabicTextProcessor
{
    // Number of presentation forms (from U+FE80 on, in this order) of each letter U+0621..U+064A:
    // 4 = joins on both sides (isolated, final, initial, medial), 2 = joins only to the letter
    // before it (isolated, final), 1 = never joins, 0 = no forms.
    private const string FormCounts = "122224242444442222444444440000004444444224";
    private const char Tatweel = '\u0640';

    static ArabicTextProcessor() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public byte[] Encode(string text, string codepage)
    {
        var encoding = Encoding.GetEncoding(codepage, EncoderFallback.ReplacementFallback, DecoderFallback.ReplacementFallback);
        // The characters the codepage can hold: every byte decoded once.
        var printable = new HashSet<char>(encoding.GetChars(Enumerable.Range(0, 256).Select(b => (byte)b).ToArray()));
        var shape = printable.Contains('\uFE8F'); // holds presentation forms (ibm864), so the printer needs them
        var lines = text.Replace("\r", "").Split('\n')
            .Select(line => ToVisual(shape ? Shape(line, printable) : line));
        return encoding.GetBytes(string.Join('\n', lines));
    }

    private static int Forms(char c) => c is >= '\u0621' and <= '\u064A' ? FormCounts[c - 0x621] - '0' : 0;

    private static bool JoinsNext(char c) => Forms(c) == 4 || c == Tatweel;

    private static bool JoinsPrevious(char c) => Forms(c) >= 2 || c == Tatweel;

    private static bool IsMark(char c) => c is >= '\u064B' and <= '\u0652';

    private static char Isolated(char c)
    {
        var code = 0xFE80;
        for (var l = '\u0621'; l < c; l++) code += Forms(l);
        return (char)code;
    }

    /// <summary>Replaces each letter by its contextual form, in logical order.</summary>
    private static string Shape(string line, HashSet<char> printable)
    {
        var sb = new StringBuilder(line.Length);
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (Forms(c) == 0) { sb.Append(c); continue; }
            var p = i - 1;
            while (p >= 0 && IsMark(line[p])) p--;
            var n = i + 1;
            while (n < line.Length && IsMark(line[n])) n++;
            var joinsBefore = p >= 0 && JoinsNext(line[p]) && JoinsPrevious(c);
            var after = n < line.Length ? line[n] : '\0';

            // Lam followed by an alef is one ligature (U+FEF5.., isolated then final form).
            var alef = "\u0622\u0623\u0625\u0627".IndexOf(after);
            if (c == '\u0644' && alef >= 0)
            {
                sb.Append(Pick(printable, c, (char)(0xFEF5 + 2 * alef + (joinsBefore ? 1 : 0)), (char)(0xFEF5 + 2 * alef)));
                i = n;
                continue;
            }

            var joinsAfter = JoinsNext(c) && JoinsPrevious(after);
            var iso = Isolated(c);
            sb.Append((joinsBefore, joinsAfter) switch
            {
                (true, true) => Pick(printable, c, (char)(iso + 3), (char)(iso + 2), iso),
                (true, false) => Pick(printable, c, (char)(iso + 1), iso),
                (false, true) => Pick(printable, c, (char)(iso + 2), iso),
                _ => Pick(printable, c, iso),
            });
        }
        return sb.ToString();
    }

    /// <summary>The first form the codepage holds (a codepage often lacks medial and final forms), else the letter.</summary>
    private static char Pick(HashSet<char> printable, char letter, params char[] forms)
    {
        foreach (var f in forms)
            if (printable.Contains(f)) return f;
        return letter;
    }

    private static bool IsRtl(char c) => !char.IsDigit(c) && c is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFEFC';

    private static bool IsLtr(char c) => char.IsDigit(c) || (char.IsLetter(c) && !IsRtl(c));

    /// <summary>
    /// Puts a line holding right-to-left text in the order it is printed from left to right: runs of
    /// Latin letters and digits keep their order, everything else is reversed, and so is the order of
    /// the runs.
    /// </summary>
    private static string ToVisual(string line)
    {
        if (!line.Any(IsRtl)) return line;
        var runs = new List<string>();
        var i = 0;
        while (i < line.Length)
        {
            var j = i;
            if (IsLtr(line[i]))
            {
                // A left-to-right run goes up to its last letter or digit before the next RTL letter.
                for (var k = i; k < line.Length && !IsRtl(line[k]); k++)
                    if (IsLtr(line[k])) j = k + 1;
                runs.Add(line[i..j]);
            }
            else
            {
                while (j < line.Length && !IsLtr(line[j])) j++;
                runs.Add(new string(line[i..j].Reverse().Select(Mirror).ToArray()));
            }
            i = j;
        }
        runs.Reverse();
        return string.Concat(runs);
    }

    private static char Mirror(char c) => c switch
    {
        '(' => ')', ')' => '(', '[' => ']', ']' => '[', '<' => '>', '>' => '<', '{' => '}', '}' => '{',
        _ => c,
    };
}
