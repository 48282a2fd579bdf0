using RalteRel.Core.Entities.Marketing;
using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;

namespace RalteRel.Business.Sales;

/// <summary>
/// Promotion <b>selection</b> (not just math). Picks the single best active,
/// targeting-matching, minimum-subtotal promotion for one invoice line and returns
/// its discount amount.
///
/// Arguments are primitives + <see cref="Money"/> only, so this is pure
/// (no DB / EF / IO).
/// </summary>
public static class PromotionEngine
{
    /// <summary>
    /// Among the given active promotions, picks the best for the line:
    /// date-validity, targeting, min-subtotal, and the LARGEST computed
    /// amount wins (strict &gt; on ties). Returns that amount, or zero if none apply
    /// or the line gross is zero.
    ///
    /// Min-subtotal is judged using <paramref name="basketSubtotal"/>,
    /// NOT the bare <paramref name="lineGross"/>. A 40k line in a 200k basket correctly
    /// reaches a 100k threshold.
    /// </summary>
    public static Money ResolveBestLineDiscount(
        IReadOnlyList<Discount> activePromotions,
        Guid productId,
        Guid? categoryId,
        Money lineGross,
        Money basketSubtotal,
        DateTime now)
    {
        var currency = lineGross.CurrencyCode;
        var best = Money.Zero(currency);
        if (lineGross.IsZero) return best;

        foreach (var p in activePromotions)
        {
            // Both ends of the date range are inclusive.
            var eligible = p.IsActive && p.StartDate <= now && p.EndDate >= now;
            if (!eligible) continue;

            // A minimum in a different currency is not compared at all, so it never excludes the
            // promotion.
            if (!p.MinPurchaseAmount.IsZero &&
                string.Equals(p.MinPurchaseAmount.CurrencyCode, currency, StringComparison.Ordinal) &&
                basketSubtotal.Amount < p.MinPurchaseAmount.Amount)
                continue;

            // Category targeting needs both a line category and a target id; an unknown AppliesTo
            // value never matches.
            var targeted = p.AppliesTo switch
            {
                DiscountAppliesTo.Item => p.TargetId is { } tProd && tProd == productId,
                DiscountAppliesTo.Category => categoryId is { } cid && p.TargetId is { } tCat && tCat == cid,
                DiscountAppliesTo.AllProducts => true,
                _ => false,
            };
            if (!targeted) continue;

            // A percentage may exceed the gross when the value is above 100, while a fixed amount
            // is capped at the line gross; an unknown type yields zero.
            var amount = p.DiscountType switch
            {
                DiscountType.PercentOff => Math.Round((lineGross.Amount * (p.Value / 100m)), 2, MidpointRounding.AwayFromZero),
                DiscountType.AmountOff => Math.Min(p.Value, lineGross.Amount),
                _ => 0m,
            };
            // On equal amounts the earlier promotion in the list is kept, and negative amounts
            // never replace the zero starting value.
            if (amount > best.Amount)
                best = new Money(amount, currency); // only replaced when this beats the best (strict >)
        }
        return best;
    }
}
