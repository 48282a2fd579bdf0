using RalteRel.Core.ValueObjects;

namespace RalteRel.Business.Sales;

/// <summary>
/// Pure, static pricing math. No DB, no config, no DI.
/// Computes prices, discounts and taxes for the Sales domain. Every operation
/// is defined on raw decimals and then wrapped back into a <see cref="Money"/>.
/// </summary>
public static class PricingEngine
{
    // ---- DTOs ---------------------------------------------------------------

    public sealed record LineTotals(
        Money Gross,
        Money Discount,
        Money Net,
        Money Tax,
        Money LineTotal);

    public sealed record InvoiceTotals(
        Money Subtotal,
        Money Discount,
        Money Tax,
        Money Total);

    // ---- Public API ---------------------------------------------------------

    /// <summary>
    /// Computes the canonical totals for a single line.
    /// </summary>
    public static LineTotals ComputeLine(
        decimal quantity,
        Money unitPrice,
        Money lineDiscount,
        PercentageRate taxRate)
    {
        // All amounts of the line take the unit price's currency; a discount in another currency
        // throws unless its amount is zero.
        var currency = unitPrice.CurrencyCode;
        var gross = new Money(Round(unitPrice.Amount * quantity), currency);
        // Clamped to [0, gross], so a discount larger than the gross yields a net of zero rather
        // than a negative line; a negative discount becomes zero.
        var discount = ClampNonNegative(
            EnsureCurrency(lineDiscount, currency, "discount"),
            gross);
        var net = new Money(Round(gross.Amount - discount.Amount), currency);
        // Tax is charged on the discounted net, not the gross. Example: net 100.00 at a rate value
        // of 0.1 gives tax 10.00 and a line total of 110.00.
        var tax = new Money(Round(net.Amount * taxRate.Value), currency);
        var total = new Money(Round(net.Amount + tax.Amount), currency);

        return new LineTotals(gross, discount, net, tax, total);
    }

    /// <summary>
    /// Aggregates already-computed line totals into invoice-level results.
    ///
    /// Invoice tax is the SUM of the already-rounded per-line taxes (NOT a
    /// re-computation on the aggregated net). This guarantees invoice.Tax
    /// == sum(line.Tax).
    ///
    /// When lines is empty, every Money field is zero.
    /// </summary>
    public static InvoiceTotals ComputeInvoice(
        IReadOnlyList<LineTotals> lines,
        Money invoiceDiscount)
    {
        if (lines.Count == 0)
        {
            // With no lines the only currency available is the invoice discount's, so that
            // discount is ignored and every field is zero in its currency.
            var emptyCurrency = invoiceDiscount.CurrencyCode;
            var z = Money.Zero(emptyCurrency);
            return new InvoiceTotals(z, z, z, z);
        }

        // The first line fixes the invoice currency; only each line's Net is checked against it,
        // while Tax and Discount are added as they stand.
        var currency = lines[0].Net.CurrencyCode;
        var subNet = Money.Zero(currency);
        var subTax = Money.Zero(currency);
        var subDiscount = Money.Zero(currency);

        foreach (var line in lines)
        {
            _ = EnsureCurrency(line.Net, currency, "line");
            subNet += line.Net;
            subTax += line.Tax;
            subDiscount += line.Discount;
        }

        // The invoice discount is capped at the sum of line nets, so the total before tax never
        // goes below zero.
        var discount = ClampNonNegative(
            EnsureCurrency(invoiceDiscount, currency, "invoiceDiscount"),
            subNet);

        // invoiceSubtotal = SUM(line gross)  = subNet + subDiscount
        var subtotal = new Money(Round(subNet.Amount + subDiscount.Amount), currency);
        // displayed Discount = line + invoice
        var displayDiscount = new Money(Round(subDiscount.Amount + discount.Amount), currency);
        // Tax is the sum of rounded per-line taxes
        var invoiceTax = new Money(Round(subTax.Amount), currency);
        // Total = net - invoice discount + tax
        var total = new Money(Round(subNet.Amount - discount.Amount + subTax.Amount), currency);

        return new InvoiceTotals(subtotal, displayDiscount, invoiceTax, total);
    }

    /// <summary>
    /// Resolves a discount request into an absolute <see cref="Money"/> amount,
    /// clamped to the base amount so the discount can never exceed it.
    /// </summary>
    public static Money ResolveDiscount(DiscountRequest req, Money baseAmount)
    {
        var currency = baseAmount.CurrencyCode;
        // Zero or negative requests resolve to zero before the kind is looked at, so no branch
        // below sees a non-positive value.
        if (req.Value <= 0m)
            return Money.Zero(currency);

        return req.Kind switch
        {
            // Percent
            DiscountKind.Percent when req.Value > 0m
                => ClampNonNegative(
                    new Money(Round(baseAmount.Amount * (req.Value / 100m)), currency),
                    baseAmount),

            // Absolute amount in base currency
            DiscountKind.Amount
                => ClampNonNegative(new Money(Round(req.Value), currency), baseAmount),

            _ => Money.Zero(currency)
        };
    }

    /// <summary>
    /// Floor(amount / earnRate). Returns 0 if earnRate is non-positive or
    /// the amount is zero or negative. Never negative.
    /// </summary>
    public static int ComputeLoyaltyPoints(Money amount, decimal earnRate)
    {
        if (earnRate <= 0m || amount.IsZero || amount.IsNegative)
            return 0;

        // Example: 250.00 at an earn rate of 100 gives 2 points. The int cast can overflow when
        // the quotient exceeds int range.
        return (int)Math.Floor(amount.Amount / earnRate);
    }

    // ---- Internals ----------------------------------------------------------

    /// <summary>
    /// Standard round-to-2-decimals MidpointRounding.AwayFromZero.
    /// </summary>
    private static decimal Round(decimal v)
        => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    private static Money EnsureCurrency(Money m, string expected, string name)
    {
        // Zero amounts are re-tagged to the expected currency, so a zero in any currency passes
        // the check.
        if (m.IsZero)
            return new Money(0m, expected);
        if (!string.Equals(m.CurrencyCode, expected, StringComparison.Ordinal))
            throw new InvalidOperationException(
                $"Currency mismatch on {name}: expected {expected}, got {m.CurrencyCode}.");
        return m;
    }

    private static Money ClampNonNegative(Money value, Money cap)
        => new Money(Math.Max(0m, Math.Min(value.Amount, cap.Amount)), value.CurrencyCode);
}
