/*
 * Verifies that PercentageRate stores a fraction and multiplies it into Money or plain decimals.
 * It also displays the rate as a percent with up to two decimals in the given culture.
 */
using System.Globalization;
using RalteRel.Core.ValueObjects;

namespace RalteRel.Tests.ValueObjects;

public class PercentageRateTests
{
    [Fact]
    public void Rate_is_stored_as_fraction_and_applied()
    {
        var vat = PercentageRate.FromPercent(14);
        Assert.Equal(0.14m, vat.Value);
        Assert.Equal(Money.EGP(28m), vat.ApplyTo(Money.EGP(200)));
        // A fraction of 0.125 applied to 100 gives 12.5.
        Assert.Equal(12.5m, PercentageRate.FromFraction(0.125m).ApplyTo(100m));
    }

    /// <summary>
    /// One third is cut to 33.33 for display, and one eighth shows as 12.5 with the German decimal
    /// comma.
    /// </summary>
    [Theory]
    [InlineData(14, 100, null, "14%")]
    [InlineData(1, 8, null, "12.5%")]
    [InlineData(1, 3, null, "33.33%")]
    [InlineData(1, 8, "de-DE", "12,5%")]
    public void Display_shows_percent_with_at_most_two_decimals(int num, int den, string? culture, string expected) =>
        Assert.Equal(expected, new PercentageRate((decimal)num / den).Display(culture is null ? null : new CultureInfo(culture)));
}
