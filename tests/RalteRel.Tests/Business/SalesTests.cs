/*
 * Tests of the sales service, with SellKit holding the steps the Business tests share. SellKit
 * starts a sample host signed in as admin and builds a draft in the only warehouse by product
 * code. It then confirms the draft with EGP payments and reads back stock, the EGP drawer,
 * customer balances and the balanced journal of a document. The tests go from editing a draft
 * through discounts and mixed payments to confirmation. They then cover refused confirmations,
 * suspending and resuming, and voiding with its permission check and its undoing of stock,
 * balance, points, drawer, payments and journal.
 */
using Microsoft.EntityFrameworkCore;
using RalteRel.Core.Abstractions;
using RalteRel.Business.Sales;
using RalteRel.Business.Sales.Returns;
using RalteRel.Business.Treasury;
using RalteRel.Business.Users;
using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;

namespace RalteRel.Tests.Business;

/// <summary>Shared steps of the Business tests: a sample database signed in as admin, and a sale.</summary>
internal static class SellKit
{
    /// <summary>
    /// Seeds sample data and signs in as admin, whose rights the void tests rely on.
    /// </summary>
    public static async Task<TestHost> StartAsync()
    {
        var host = await TestHost.CreateAsync(seedSamples: true);
        await host.SignInAsAdminAsync();
        return host;
    }

    /// <summary>
    /// Every payment is in EGP, and the third field is left null.
    /// </summary>
    public static PaymentRequest Pay(PaymentMethod method, decimal amount) => new(method, Money.EGP(amount), null);

    /// <summary>
    /// The customer code, when given, is resolved to its id; null makes an anonymous draft.
    /// </summary>
    public static async Task<Guid> DraftAsync(TestHost host, string? customerCode, params (string Code, decimal Qty)[] lines)
    {
        var sales = host.Get<ISalesService>();
        var customer = customerCode is null ? (Guid?)null : (await host.Db.Customers.SingleAsync(c => c.Code == customerCode)).Id;
        // The draft is placed in the single seeded warehouse; SingleAsync throws if there are
        // more.
        var id = (await sales.CreateDraftAsync(new(customer, (await host.Db.Warehouses.SingleAsync()).Id, null))).Value;
        // Each line is added by the product code in the request's third field, and any refused
        // line fails the test at once.
        foreach (var (code, qty) in lines)
            Assert.True((await sales.AddLineAsync(id, new(null, null, code, qty, null))).Success);
        return id;
    }

    /// <summary>
    /// Confirms the draft with the given payments and fails the test with the service's errors if
    /// refused, so callers may use Value without a check.
    /// </summary>
    public static async Task<InvoiceConfirmedResult> SellAsync(TestHost host, string? customerCode, (string, decimal)[] lines, params PaymentRequest[] pays)
    {
        var id = await DraftAsync(host, customerCode, lines);
        var confirmed = await host.Get<ISalesService>().ConfirmAsync(id, pays);
        Assert.True(confirmed.Success, string.Join(", ", confirmed.Errors));
        return confirmed.Value!;
    }

    /// <summary>
    /// Sums the product's quantity over all of its stock rows, so the result covers every
    /// warehouse.
    /// </summary>
    public static async Task<decimal> StockAsync(TestHost host, string code) =>
        await host.Db.InventoryQuantities.AsNoTracking().Where(q => q.Product!.Code == code).SumAsync(q => q.Quantity);

    /// <summary>
    /// Reads the treasury's current EGP balance, the cash held in the drawer.
    /// </summary>
    public static async Task<decimal> DrawerAsync(TestHost host) =>
        (await host.Get<ITreasuryService>().GetCurrentBalanceAsync("EGP")).Amount;

    public static async Task<decimal> BalanceAsync(TestHost host, string customerCode) =>
        (await host.Db.Customers.AsNoTracking().SingleAsync(c => c.Code == customerCode)).CurrentBalance.Amount;

    /// <summary>The posted journal entry of a document: its debits and credits by account code, checked balanced.</summary>
    public static async Task<Dictionary<string, decimal>> JournalAsync(TestHost host, Guid documentId, JournalSource source)
    {
        // Takes the lines of every entry posted for the document from this source, so a posting
        // and its reversal are summed together.
        var lines = await host.Db.JournalEntries.AsNoTracking()
            .Where(e => e.SourceDocumentId == documentId && e.SourceModule == source)
            .SelectMany(e => e.Lines).Select(l => new { l.Account.Code, Debit = l.Debit.Amount, Credit = l.Credit.Amount })
            .ToListAsync();
        Assert.NotEmpty(lines);
        // Total debits must equal total credits.
        Assert.Equal(lines.Sum(l => l.Debit), lines.Sum(l => l.Credit));
        // Each account's net is debit minus credit. A positive value is a net debit, a negative
        // one a net credit, and zero means the postings cancel out.
        return lines.GroupBy(l => l.Code).ToDictionary(g => g.Key, g => g.Sum(l => l.Debit - l.Credit));
    }
}

public class SalesTests
{
    /// <summary>
    /// Builds a draft through each editing call, then confirms it with cash, card and credit that
    /// together pay more than the total.
    /// </summary>
    [Fact]
    public async Task Draft_with_lines_and_discounts_confirmed_with_cash_card_credit_and_change()
    {
        await using var host = await SellKit.StartAsync();
        var sales = host.Get<ISalesService>();
        var (jbl, cable) = (await SellKit.StockAsync(host, "SKU-9010"), await SellKit.StockAsync(host, "SKU-9017"));
        // SKU-9012 is added only to be removed again, which exercises RemoveLineAsync.
        var id = await SellKit.DraftAsync(host, "CUS-002", ("SKU-9010", 1), ("SKU-9012", 1));
        // The second field finds a product by the code given there; the lookups below show it
        // resolves to SKU-9017.
        var invoice = (await sales.AddLineAsync(id, new(null, "6291041500367", null, 2, null))).Value!;
        invoice = (await sales.RemoveLineAsync(id, invoice.Lines.Single(l => l.ProductCode == "SKU-9012").LineId)).Value!;
        // UpdateLineAsync sets the quantity to 3 rather than adding to it.
        invoice = (await sales.UpdateLineAsync(id, invoice.Lines.Single(l => l.ProductCode == "SKU-9017").LineId, new(3, null))).Value!;
        // Lines[0] is the line whose 1290 falls to 1200 with the 90 off, as the figures below
        // show.
        invoice = (await sales.ApplyLineDiscountAsync(id, invoice.Lines[0].LineId, new(DiscountKind.Amount, 90, null))).Value!;
        invoice = (await sales.ApplyDiscountAsync(id, new(DiscountKind.Percent, 10, "عميل دائم"))).Value!;
        // Lines 1290 - 90 and 3 × 260 make 1980 net; 10 % off that is 198; tax 14 % on the line nets is 277.20.
        Assert.Equal((2070m, 198m, 277.2m, 2059.2m), (invoice.Subtotal.Amount, invoice.DiscountAmount.Amount, invoice.TaxAmount.Amount, invoice.Total.Amount));

        // The 2059.20 total is 1980 − 198 + 277.20, while the 2070 subtotal is 1290 + 3 × 260
        // before any discount. The payments offer 1200 + 500 + 400 = 2100.
        var confirmed = await sales.ConfirmAsync(id, [SellKit.Pay(PaymentMethod.Cash, 1200), SellKit.Pay(PaymentMethod.Card, 500), SellKit.Pay(PaymentMethod.Credit, 400)]);

        Assert.True(confirmed.Success, string.Join(", ", confirmed.Errors));
        // The change is 2100 − 2059.20 = 40.80.
        Assert.Equal((2059.2m, 40.8m, 205), (confirmed.Value!.Invoice.Total.Amount, confirmed.Value.Change.Amount, confirmed.Value.LoyaltyPointsEarned));
        // The part on credit leaves the invoice PartiallyPaid.
        Assert.Equal(PaymentStatus.PartiallyPaid, confirmed.Value.Invoice.PaymentStatus);
        Assert.Equal((jbl - 1, cable - 3), (await SellKit.StockAsync(host, "SKU-9010"), await SellKit.StockAsync(host, "SKU-9017")));
        // The change is handed back from the cash: the drawer, the payments and the journal hold 1159.20 of cash.
        Assert.Equal(1159.2m, await SellKit.DrawerAsync(host));
        // Payments record the amount kept, 1159.20 + 500 + 400 = 2059.20, not the 2100 offered.
        Assert.Equal(2059.2m, await host.Db.Payments.Where(p => p.ReferenceInvoiceId == id).SumAsync(p => p.Amount.Amount));
        var customer = await host.Db.Customers.AsNoTracking().SingleAsync(c => c.Code == "CUS-002");
        // CUS-002's balance goes from 150 to 550 with the 400 on credit; 150 is the balance the
        // void test below returns it to.
        Assert.Equal((550m, 205), (customer.CurrentBalance.Amount, customer.LoyaltyPoints));
        var journal = await SellKit.JournalAsync(host, id, JournalSource.Sales);
        // Accounts 1101, 1102 and 1103 are debited with the cash, card and credit parts. Account
        // 41 is credited with 1782 = 1980 − 198, and 22 with the tax.
        Assert.Equal((1159.2m, 500m, 400m, -1782m, -277.2m), (journal["1101"], journal["1102"], journal["1103"], journal["41"], journal["22"]));
        // Account 51 is debited with the cost of the goods sold: 950 for the SKU-9010 unit and 180
        // for each SKU-9017 unit.
        Assert.Equal(950m + 3 * 180m, journal["51"]);
    }

    /// <summary>
    /// The draft costs 296.40. Each refusal leaves it a draft, so the later exact cash payment
    /// still confirms it.
    /// </summary>
    [Fact]
    public async Task Confirm_is_refused_when_underpaid_or_on_credit_without_a_customer()
    {
        await using var host = await SellKit.StartAsync();
        var sales = host.Get<ISalesService>();
        var id = await SellKit.DraftAsync(host, null, ("SKU-9017", 1));

        Assert.False((await sales.ConfirmAsync(id, [SellKit.Pay(PaymentMethod.Cash, 100)])).Success);
        Assert.False((await sales.ConfirmAsync(id, [SellKit.Pay(PaymentMethod.Credit, 296.4m)])).Success);
        Assert.True((await sales.ConfirmAsync(id, [SellKit.Pay(PaymentMethod.Cash, 296.4m)])).Success);
        // Once confirmed, the invoice takes no more lines.
        Assert.False((await sales.AddLineAsync(id, new(null, null, "SKU-9017", 1, null))).Success);
    }

    /// <summary>
    /// Suspending with a note lists the draft among the suspended ones, and resuming returns it
    /// with its note and lines.
    /// </summary>
    [Fact]
    public async Task Suspended_draft_is_listed_and_resumed()
    {
        await using var host = await SellKit.StartAsync();
        var sales = host.Get<ISalesService>();
        var id = await SellKit.DraftAsync(host, "CUS-001", ("SKU-9017", 2));

        Assert.True((await sales.SuspendAsync(id, "طاولة 3")).Success);

        var parked = Assert.Single(await sales.GetSuspendedAsync());
        // 592.80 is 2 × 296.40.
        Assert.Equal((id, 1, 592.8m), (parked.Id, parked.LineCount, parked.Total.Amount));
        var resumed = await sales.ResumeAsync(id);
        Assert.Contains("طاولة 3", resumed.Value!.Notes);
        Assert.Equal(2, resumed.Value.Lines.Single().Quantity);
    }

    /// <summary>
    /// A StockKeeper user may not void. The admin may, but not with a blank reason and not twice.
    /// </summary>
    [Fact]
    public async Task Void_needs_the_permission_restocks_a_confirmed_sale_and_deletes_a_draft()
    {
        await using var host = await SellKit.StartAsync();
        var sales = host.Get<ISalesService>();
        var stock = await SellKit.StockAsync(host, "SKU-9017");
        // Paying 600 for 592.80 leaves change; voiding this sale puts its two units back.
        var sold = (await SellKit.SellAsync(host, null, [("SKU-9017", 2)], SellKit.Pay(PaymentMethod.Cash, 600))).Invoice.Id;
        // Voiding a draft deletes it rather than cancelling it.
        var draft = await SellKit.DraftAsync(host, null, ("SKU-9017", 1));

        // LoginAsync switches the current user to the new keeper, so the next void runs under that
        // role.
        var roleId = (await host.Db.Roles.SingleAsync(r => r.NameEn == "StockKeeper")).Id;
        Assert.True((await host.Get<IUserManagementService>().CreateAsync(new("أمين", "keeper", roleId, "keeper123"))).Success);
        Assert.True((await host.Get<IAuthenticationService>().LoginAsync("keeper", "keeper123")).Success);
        Assert.False((await sales.VoidAsync(sold, "خطأ")).Success);

        await host.SignInAsAdminAsync();
        // A blank reason is refused even for the admin.
        Assert.False((await sales.VoidAsync(sold, " ")).Success);
        Assert.True((await sales.VoidAsync(sold, "خطأ في الصنف")).Success);
        Assert.True((await sales.VoidAsync(draft, "لم يكتمل")).Success);

        // Stock returns to its level before the sale.
        Assert.Equal(stock, await SellKit.StockAsync(host, "SKU-9017"));
        Assert.Equal(InvoiceStatus.Cancelled, (await host.Db.SaleInvoices.AsNoTracking().SingleAsync(i => i.Id == sold)).Status);
        Assert.False(await host.Db.SaleInvoices.AnyAsync(i => i.Id == draft));
        // A cancelled sale cannot be voided again.
        Assert.False((await sales.VoidAsync(sold, "مرة أخرى")).Success);
    }

    /// <summary>
    /// Voiding undoes each checked effect of a confirmed sale, but a sale with a return against it
    /// cannot be voided.
    /// </summary>
    [Fact]
    public async Task Void_undoes_the_credit_points_drawer_payments_and_journal_and_is_refused_after_a_return()
    {
        await using var host = await SellKit.StartAsync();
        var sales = host.Get<ISalesService>();
        // 1000 in cash plus 470.60 on credit pays the 1470.60 of one SKU-9010.
        var sold = (await SellKit.SellAsync(host, "CUS-002", [("SKU-9010", 1)], SellKit.Pay(PaymentMethod.Cash, 1000), SellKit.Pay(PaymentMethod.Credit, 470.6m))).Invoice.Id;

        Assert.True((await sales.VoidAsync(sold, "خطأ في الصنف")).Success);

        var customer = await host.Db.Customers.AsNoTracking().SingleAsync(c => c.Code == "CUS-002");
        // The balance back at 150, points at 0 and the drawer at 0 show that the credit, the
        // loyalty points and the cash are all undone.
        Assert.Equal((150m, 0, 0m), (customer.CurrentBalance.Amount, customer.LoyaltyPoints, await SellKit.DrawerAsync(host)));
        Assert.False(await host.Db.Payments.AnyAsync(p => p.ReferenceInvoiceId == sold));
        // The payments are deleted, while the journal keeps its postings together with their
        // reversal, so every account nets to zero.
        Assert.All((await SellKit.JournalAsync(host, sold, JournalSource.Sales)).Values, net => Assert.Equal(0m, net));

        var other = (await SellKit.SellAsync(host, null, [("SKU-9017", 2)], SellKit.Pay(PaymentMethod.Cash, 592.8m))).Invoice;
        Assert.True((await host.Get<IReturnService>().ProcessAsync(new(other.Id, [new(other.Lines.Single().LineId, 1)], ReturnReason.Damaged, null, RefundMethod.Cash))).Success);
        // After a partial return, the void is refused.
        Assert.False((await sales.VoidAsync(other.Id, "خطأ")).Success);
    }
}
