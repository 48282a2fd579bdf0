/*
 * Covers phone parsing to E.164. A leading "+", a leading "00" or a bare country code decides the
 * country. Spaces, parentheses, dashes and dots are dropped. The country hint applies only to
 * numbers without a code. Wrong lengths, wrong prefixes, the +44 code and non-ASCII digits are
 * refused, and Display renders national grouping per country.
 */
using RalteRel.Core.ValueObjects;

namespace RalteRel.Tests.ValueObjects;

public class PhoneNumberTests
{
    /// <summary>
    /// An explicit code wins over the hint, so "+966…" with an Egypt hint stays Saudi. A national
    /// leading zero is replaced by the hint's code, so "0791234567" for Jordan becomes
    /// "+962791234567". Lebanon and Kuwait numbers without a zero take the code directly.
    /// </summary>
    [Theory]
    [InlineData("+201001234567", null, Country.Egypt, "+201001234567")]
    [InlineData("00966501234567", null, Country.SaudiArabia, "+966501234567")]
    [InlineData("971501234567", null, Country.UnitedArabEmirates, "+971501234567")]
    [InlineData(" +20 (100) 123-45.67 ", null, Country.Egypt, "+201001234567")]
    [InlineData("+212612345678", null, Country.Morocco, "+212612345678")]
    [InlineData("+96550123456", null, Country.Kuwait, "+96550123456")]
    [InlineData("+96171123456", null, Country.Lebanon, "+96171123456")]
    [InlineData("+966501234567", Country.Egypt, Country.SaudiArabia, "+966501234567")]
    [InlineData("01001234567", Country.Egypt, Country.Egypt, "+201001234567")]
    [InlineData("0791234567", Country.Jordan, Country.Jordan, "+962791234567")]
    [InlineData("3123456", Country.Lebanon, Country.Lebanon, "+9613123456")]
    [InlineData("96612345", Country.Kuwait, Country.Kuwait, "+96596612345")]
    public void Parse_normalises_to_e164(string input, Country? hint, Country country, string e164)
    {
        var p = PhoneNumber.Parse(input, hint);
        Assert.Equal(country, p.Country);
        Assert.Equal(e164, p.E164);
    }

    /// <summary>
    /// A national number needs a hint to be accepted. "+2010012345" is one digit short, and "13" is
    /// not an accepted Egyptian prefix. A zero right after the code is rejected, and a Saudi-style
    /// mobile fails under an Egypt hint.
    /// </summary>
    [Theory]
    [InlineData("01001234567", null)]
    [InlineData("+2010012345", null)]
    [InlineData("+201301234567", null)]
    [InlineData("+2001001234567", null)]
    [InlineData("+44123456789", null)]
    [InlineData("+20100123456a", null)]
    [InlineData("- ()", Country.Egypt)]
    [InlineData("", Country.Egypt)]
    [InlineData("0501234567", Country.Egypt)]
    [InlineData("+2010١٢٣٤٥٦٧٨", null)]
    public void Bad_input_is_refused(string input, Country? hint)
    {
        Assert.False(PhoneNumber.TryParse(input, hint, out _));
        Assert.Throws<FormatException>(() => PhoneNumber.Parse(input, hint));
    }

    /// <summary>
    /// Display restores a leading zero for most countries shown, while Kuwait numbers get none and
    /// only digit grouping.
    /// </summary>
    [Theory]
    [InlineData("+201001234567", "0100 1234 567")]
    [InlineData("+966501234567", "050 123 4567")]
    [InlineData("+96550123456", "5012 3456")]
    [InlineData("+962791234567", "079 1234567")]
    [InlineData("+212612345678", "06 12 34 56 78")]
    [InlineData("+9613123456", "03123456")]
    public void Display_groups_per_country(string input, string expected) =>
        Assert.Equal(expected, PhoneNumber.Parse(input).Display());
}
