/*
 * Tests of sale returns. Each test starts a signed-in sample host through SellKit, makes a sale,
 * then returns lines from it as cash or as credit to the customer's account. The tests check the
 * returnable quantity left on each line, the refund total, the drawer, the customer balance,
 * stock, the invoice status and the refund journal. Returns are limited per line. Once every unit
 * is back, the invoice is Returned and takes no more returns.
 */
using Microsoft.EntityFrameworkCore;
using RalteRel.Business.Parties;
using RalteRel.Business.Sales;
using RalteRel.Business.Sales.Returns;
using RalteRel.Core.Entities.Sales;
using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;

namespace RalteRel.Tests.Business;

public class ReturnsTests
{
    [Fact]
    public async Task Part_returned_as_cash_and_the_rest_to_the_customer_account()
    {
        await using var host = await SellKit.StartAsync();
        var returns = host.Get<IReturnService>();
        // Stock is read before the sale so the test can check that the returns put every sold unit
        // back.
        var stock = await SellKit.StockAsync(host, "SKU-9017");
        // 3 × 296.40 and 1 × 1470.60, tax included.
        var sale = (await SellKit.SellAsync(host, "CUS-004", [("SKU-9017", 3), ("SKU-9010", 1)], SellKit.Pay(PaymentMethod.Cash, 2359.8m))).Invoice;

        var original = await returns.GetOriginalAsync(sale.InvoiceNumber);
        var (cable, jbl) = (original.Lines.Single(l => l.ProductCode == "SKU-9017"), original.Lines.Single(l => l.ProductCode == "SKU-9010"));
        // One of the three cables refunded in cash gives 296.40, the line's tax-included unit
        // price.
        var cash = await returns.ProcessAsync(new(sale.Id, [new(cable.LineId, 1)], ReturnReason.Damaged, null, RefundMethod.Cash));
        Assert.Equal(296.4m, cash.Value!.RefundAmount.Amount);

        // Three exceeds the two units still returnable, so the whole request is refused and
        // MaxReturnable stays 2.
        Assert.False((await returns.ProcessAsync(new(sale.Id, [new(cable.LineId, 3)], ReturnReason.CustomerRequest, null, RefundMethod.Cash))).Success);
        Assert.Equal(2, (await returns.GetOriginalAsync(sale.InvoiceNumber)).Lines.Single(l => l.LineId == cable.LineId).MaxReturnable);

        // The rest goes to account credit: 2 × 296.40 + 1470.60 = 2063.40. With all four units
        // back, the original counts as fully returned.
        var rest = await returns.ProcessAsync(new(sale.Id, [new(cable.LineId, 2), new(jbl.LineId, 1)], ReturnReason.Other, "تغيير رأي", RefundMethod.CreditToCustomer));
        Assert.Equal((2063.4m, true), (rest.Value!.RefundAmount.Amount, rest.Value.OriginalFullyReturned));

        // The drawer keeps 2359.80 − 296.40 = 2063.40, since only the cash refund left it.
        Assert.Equal(2063.4m, await SellKit.DrawerAsync(host));
        // Account credit shows as a negative balance of the whole credited amount.
        Assert.Equal(-2063.4m, await SellKit.BalanceAsync(host, "CUS-004"));
        Assert.Equal(stock, await SellKit.StockAsync(host, "SKU-9017"));
        Assert.Equal(InvoiceStatus.Returned, (await host.Db.SaleInvoices.AsNoTracking().SingleAsync(i => i.Id == sale.Id)).Status);
        var journal = await SellKit.JournalAsync(host, sale.Id, JournalSource.Refund);
        // Values are debits minus credits. Account 42 takes the full 2359.80 as a debit, and 1101
        // and 1103 are credited with the two refunds. Account 1104 is debited with the cost of the
        // returned units, 3 × 180 + 950.
        Assert.Equal((2359.8m, -296.4m, -2063.4m, 3 * 180m + 950m), (journal["42"], journal["1101"], journal["1103"], journal["1104"]));
        // A fully returned invoice refuses any further return.
        Assert.False((await returns.ProcessAsync(new(sale.Id, [new(jbl.LineId, 1)], ReturnReason.Damaged, null, RefundMethod.Cash))).Success);
    }

    /// <summary>
    /// Credit needs a customer on the sale, and ReturnReason.Other needs a note that is not blank.
    /// </summary>
    [Fact]
    public async Task Return_is_refused_without_a_customer_for_account_credit_or_a_reason()
    {
        await using var host = await SellKit.StartAsync();
        var returns = host.Get<IReturnService>();
        var sale = (await SellKit.SellAsync(host, null, [("SKU-9017", 1)], SellKit.Pay(PaymentMethod.Cash, 296.4m))).Invoice;
        var line = sale.Lines.Single().LineId;

        Assert.False((await returns.ProcessAsync(new(sale.Id, [new(line, 1)], ReturnReason.Damaged, null, RefundMethod.CreditToCustomer))).Success);
        Assert.False((await returns.ProcessAsync(new(sale.Id, [new(line, 1)], ReturnReason.Other, " ", RefundMethod.Cash))).Success);
        // An unknown invoice number gives null, not a failure.
        Assert.Null(await returns.GetOriginalAsync("S-0000-000000"));
    }

    /// <summary>
    /// Returns are counted per line, not per product. Returning both units of the first line leaves
    /// the second line's unit returnable and the invoice not fully returned.
    /// </summary>
    [Fact]
    public async Task A_product_on_two_lines_is_returned_line_by_line()
    {
        await using var host = await SellKit.StartAsync();
        var returns = host.Get<IReturnService>();
        var id = await SellKit.DraftAsync(host, null, ("SKU-9017", 2));
        var first = await host.Db.SaleInvoiceLines.AsNoTracking().SingleAsync(l => l.SaleInvoiceId == id);
        // A second line for the same product is inserted straight into the database, copying the
        // first line's prices and cost, so the invoice holds two lines of one product.
        host.Db.SaleInvoiceLines.Add(new SaleInvoiceLine
        {
            SaleInvoiceId = id, ProductId = first.ProductId, Quantity = 1, UnitPrice = first.UnitPrice,
            DiscountAmount = first.DiscountAmount, TaxAmount = first.TaxAmount, CostAtSale = first.CostAtSale, LineTotal = first.LineTotal, DisplayOrder = 1,
        });
        await host.Db.SaveChangesAsync();
        Assert.True((await host.Get<ISalesService>().ConfirmAsync(id, [SellKit.Pay(PaymentMethod.Cash, 889.2m)])).Success);
        var second = (await host.Db.SaleInvoiceLines.AsNoTracking().SingleAsync(l => l.SaleInvoiceId == id && l.Id != first.Id)).Id;

        var two = await returns.ProcessAsync(new(id, [new(first.Id, 2)], ReturnReason.Damaged, null, RefundMethod.Cash));
        Assert.False(two.Value!.OriginalFullyReturned);
        // GetOriginalAsync also accepts the invoice id as text.
        Assert.Equal(1, (await returns.GetOriginalAsync(id.ToString()))!.Lines.Single(l => l.LineId == second).MaxReturnable);
        var last = await returns.ProcessAsync(new(id, [new(second, 1)], ReturnReason.Damaged, null, RefundMethod.Cash));
        Assert.True(last.Value!.OriginalFullyReturned);
    }

    /// <summary>
    /// After a USD payment is collected from the customer, account credit in EGP is refused, and
    /// the refusal writes no refund payment.
    /// </summary>
    [Fact]
    public async Task Credit_to_an_account_held_in_another_currency_is_refused()
    {
        await using var host = await SellKit.StartAsync();
        var sale = (await SellKit.SellAsync(host, "CUS-001", [("SKU-9017", 1)], SellKit.Pay(PaymentMethod.Cash, 296.4m))).Invoice;
        Assert.True((await host.Get<ICustomerService>().CollectPaymentAsync(new(sale.CustomerId!.Value, Money.USD(10), PaymentMethod.Cash, null, null))).Success);

        Assert.False((await host.Get<IReturnService>().ProcessAsync(new(sale.Id, [new(sale.Lines.Single().LineId, 1)], ReturnReason.Damaged, null, RefundMethod.CreditToCustomer))).Success);
        Assert.False(await host.Db.Payments.AnyAsync(p => p.PaymentType == PaymentType.Refund));
    }
}
