using System.Globalization;

namespace RalteRel.Core.ValueObjects;

/// <summary>
/// A rate expressed as a fraction of a monetary amount (e.g. VAT 14%,
/// service charge 12.5%). Stored internally as a fraction
/// (<c>0.14</c> for 14%) so multiply-by-rate code does not have to
/// redivide by 100 every time. The <see cref="AsPercent"/> helper
/// recovers the human-facing value.
/// </summary>
public readonly record struct PercentageRate
{
    /// <summary>The zero rate (no charge).</summary>
    public static PercentageRate Zero { get; } = new(decimal.Zero);

    /// <summary>The fractional rate value, e.g. <c>0.14</c> for 14%.</summary>
    public decimal Value { get; }

    /// <summary>Construct from a fractional rate, e.g. <c>0.14</c>.</summary>
    public PercentageRate(decimal value)
    {
        // There is no range check, so negative rates and rates above 1 (over 100%) are stored as
        // given.
        Value = value;
    }

    /// <summary>Construct from a 0-100 percent value, e.g. <c>14m</c>.</summary>
    public static PercentageRate FromPercent(decimal percent)
        => new(percent / 100m);

    /// <summary>Construct from a fractional rate, e.g. <c>0.14m</c>. Identity but provided for symmetry.</summary>
    public static PercentageRate FromFraction(decimal fraction) => new(fraction);

    /// <summary>The rate as a 0-100 value, e.g. <c>14</c> for a 0.14 rate.</summary>
    public decimal AsPercent => Value * 100m;

    /// <summary>Apply the rate to a Money amount (returns rate × amount as a new Money, same currency).</summary>
    public Money ApplyTo(Money amount) => new(amount.Amount * Value, amount.CurrencyCode);

    /// <summary>Apply the rate to a raw decimal.</summary>
    public decimal ApplyTo(decimal value) => value * Value;

    /// <summary>Language-aware display: 0.14 → "14%", 0.125 → "12.5%".</summary>
    public string Display(CultureInfo? culture = null)
    {
        // Null falls back to the invariant culture, unlike Money.Format, which falls back to the
        // current culture.
        culture ??= CultureInfo.InvariantCulture;
        // "0.##" drops trailing zeros and shows at most two decimals: a 1/3 rate shows "33.33%",
        // and 0.14 shows "14%" rather than "14.00%".
        return AsPercent.ToString("0.##", culture) + "%";
    }

    /// <inheritdoc/>
    public override string ToString() => Display(CultureInfo.InvariantCulture);
}
