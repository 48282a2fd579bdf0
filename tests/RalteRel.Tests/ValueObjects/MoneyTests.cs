/*
 * Exercises the Money value type. Arithmetic and comparison work only between equal currency
 * codes. Codes are validated as three letters and matched case-insensitively. Formatting depends
 * on the culture, and JSON carries exactly an "amount" and a "currency".
 */
using System.Globalization;
using System.Text.Json;
using RalteRel.Core.ValueObjects;

namespace RalteRel.Tests.ValueObjects;

public class MoneyTests
{
    [Fact]
    public void Arithmetic_keeps_currency_and_amount()
    {
        var a = Money.EGP(10.50m);
        // Lowercase "egp" combines with EGP, so currency codes are compared without regard to
        // case.
        Assert.Equal(Money.EGP(13m), a + new Money(2.50m, "egp"));
        Assert.Equal(Money.EGP(8m), a - Money.EGP(2.50m));
        Assert.Equal(Money.EGP(-10.50m), -a);
        Assert.Equal(Money.EGP(31.50m), 3 * a);
        // Division keeps decimal precision, so 10.50 / 2 gives 5.25.
        Assert.Equal(Money.EGP(5.25m), a / 2);
        Assert.True(a > Money.EGP(10) && a >= Money.EGP(10.50m) && Money.EGP(1) < a && a <= Money.EGP(10.50m));
        Assert.False(a < Money.EGP(10) || a <= Money.EGP(10));
    }

    [Theory]
    [InlineData("+")]
    [InlineData("-")]
    [InlineData(">")]
    [InlineData("<")]
    [InlineData(">=")]
    [InlineData("<=")]
    public void Mixing_currencies_throws(string op)
    {
        Money e = Money.EGP(1), u = Money.USD(1);
        // The cast to object gives the switch arms a common type, since + and - yield Money while
        // comparisons yield bool.
        Assert.Throws<InvalidOperationException>(() => op switch
        {
            "+" => e + u,
            "-" => e - u,
            ">" => e > u,
            "<" => e < u,
            ">=" => e >= u,
            _ => (object)(e <= u),
        });
    }

    [Fact]
    public void Divide_by_zero_throws() =>
        Assert.Throws<DivideByZeroException>(() => Money.SAR(5) / 0);

    /// <summary>
    /// A code must be exactly three letters, and ThrowsAny also accepts ArgumentNullException for
    /// the null case.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData(" ")]
    [InlineData("EG")]
    [InlineData("EGPP")]
    [InlineData("E1P")]
    public void Bad_currency_code_is_refused(string? code) =>
        Assert.ThrowsAny<ArgumentException>(() => new Money(1, code!));

    [Fact]
    public void Format_places_symbol_by_language()
    {
        Assert.Equal("$1,234.50", Money.USD(1234.5m).Format(new CultureInfo("en-US")));
        // A currency with no symbol in the culture falls back to its code as a prefix.
        Assert.Equal("GBP1,234.50", new Money(1234.5m, "GBP").Format(new CultureInfo("en-US")));
        var ar = Money.EGP(250).Format(new CultureInfo("ar-EG"));
        Assert.StartsWith("٢٥٠", ar);
        Assert.EndsWith(" ج.م", ar);
        // Arabic formatting uses Arabic-Indic digits throughout and places the symbol after the
        // amount.
        Assert.DoesNotContain(ar, char.IsAsciiDigit);
    }

    [Fact]
    public void Json_round_trips_as_amount_and_currency()
    {
        var json = JsonSerializer.Serialize(Money.KWD(49.50m));
        // The amount keeps its scale, so 49.50 is written as 49.50 rather than 49.5.
        Assert.Equal("""{"amount":49.50,"currency":"KWD"}""", json);
        // Property order does not matter when reading, and unknown properties such as "x" are
        // skipped.
        Assert.Equal(Money.KWD(49.50m), JsonSerializer.Deserialize<Money>("""{"x":[1],"currency":"KWD","amount":49.50}"""));
    }

    /// <summary>
    /// Property names match case-sensitively, so "Amount" counts as missing, and a bare number is
    /// not an object at all.
    /// </summary>
    [Theory]
    [InlineData("""{"currency":"EGP"}""")]
    [InlineData("""{"amount":1}""")]
    [InlineData("""{"Amount":1,"currency":"EGP"}""")]
    [InlineData("12")]
    public void Json_without_both_fields_is_refused(string json) =>
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<Money>(json));
}
