/*
 * Tests of the purchase service against a seeded database: drafting, updating, confirming,
 * searching and refusing purchase invoices, checked through stock rows, product cost, supplier
 * balance and inventory movements. Each test builds its own host and calls Arrange before any
 * purchase is made. Arrange sets product A's stock to 10 and resolves the ids the requests need.
 * Draft adds one line of five units of A at 1000 and fails the test on any error, so later steps
 * can rely on its id. The numbers in the assertions follow from these fixed inputs and the seeded
 * data.
 */
using Microsoft.EntityFrameworkCore;
using RalteRel.Business.Purchasing;
using RalteRel.Core.Entities.Catalog;
using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;

namespace RalteRel.Tests.Business;

public class PurchasingTests
{
    sealed record Setup(Guid Supplier, Guid Warehouse, Product A, Product B);

    /// <summary>
    /// Loads SKU-9010 as A, SKU-9011 as B, supplier SUP-001 and the database's only warehouse;
    /// SingleAsync throws if the seed holds more than one warehouse or a duplicate code.
    /// </summary>
    static async Task<Setup> Arrange(TestHost host)
    {
        var db = host.Db;
        // Setting A's stock to 10 gives the cost averaging in the first test a known starting
        // quantity.
        var a = await db.Products.SingleAsync(p => p.Code == "SKU-9010");
        (await db.InventoryQuantities.SingleAsync(q => q.ProductId == a.Id)).Quantity = 10;
        await db.SaveChangesAsync();
        return new((await db.Suppliers.SingleAsync(s => s.Code == "SUP-001")).Id, (await db.Warehouses.SingleAsync()).Id,
            a, await db.Products.SingleAsync(p => p.Code == "SKU-9011"));
    }

    static async Task<Guid> Draft(IPurchaseService purchases, Setup s)
    {
        // The blank supplier invoice number " " is read back as null in the first test.
        var created = await purchases.CreateDraftAsync(new CreatePurchaseRequest(s.Supplier, s.Warehouse, default, " ",
            [new PurchaseLineRequest(s.A.Id, 5, Money.EGP(1000))]));
        // The joined errors become the failure message, so a refused draft shows why it was
        // refused.
        Assert.True(created.Success, string.Join(", ", created.Errors));
        return created.Value;
    }

    /// <summary>
    /// Follows one purchase from draft to confirmation. The draft's total is 5 × 1000 = 5000. The
    /// update replaces its lines rather than adding to them, so A ends at 10 + 30 = 40, not 45.
    /// </summary>
    [Fact]
    public async Task Confirmed_purchase_adds_stock_averages_cost_raises_the_supplier_balance_and_writes_movements()
    {
        await using var host = await TestHost.CreateAsync(seedSamples: true);
        var purchases = host.Get<IPurchaseService>();
        var s = await Arrange(host);
        // B's stock is read first because the seed sets it; only the +2 from this purchase is
        // asserted.
        var stockB = (await host.Db.InventoryQuantities.AsNoTracking().SingleAsync(q => q.ProductId == s.B.Id)).Quantity;

        var id = await Draft(purchases, s);
        var draft = await purchases.GetByIdAsync(id);
        // The first purchase number of the year ends in 00001, and the blank supplier invoice
        // number comes back as null.
        Assert.Equal(($"P-{DateTime.UtcNow.Year}-00001", InvoiceStatus.Draft, Money.EGP(5000), null), (draft!.InvoiceNumber, draft.Status, draft.Total, draft.SupplierInvoiceNumber));

        // The padded " INV-77 " is read back trimmed after confirmation.
        var updated = await purchases.UpdateDraftAsync(new UpdatePurchaseRequest(id, s.Supplier, s.Warehouse, default, " INV-77 ",
            [new PurchaseLineRequest(s.A.Id, 30, Money.EGP(1000)), new PurchaseLineRequest(s.B.Id, 2, Money.EGP(2000))]));
        Assert.True(updated.Success, string.Join(", ", updated.Errors));
        Assert.True((await purchases.ConfirmAsync(id)).Success);

        var db = host.Db;
        Assert.Equal(40m, (await db.InventoryQuantities.AsNoTracking().SingleAsync(q => q.ProductId == s.A.Id)).Quantity);
        Assert.Equal(stockB + 2, (await db.InventoryQuantities.AsNoTracking().SingleAsync(q => q.ProductId == s.B.Id)).Quantity);
        // 10 on hand at 950 and 30 bought at 1000 average to 987.50.
        Assert.Equal(Money.EGP(987.5m), (await db.Products.AsNoTracking().SingleAsync(p => p.Id == s.A.Id)).CostPrice);
        // The supplier balance rises by the invoice total, 30 × 1000 + 2 × 2000 = 34000, on top of
        // the 4200 it starts with.
        Assert.Equal(Money.EGP(4200 + 34000), (await db.Suppliers.AsNoTracking().SingleAsync(x => x.Id == s.Supplier)).CurrentBalance);
        // Movements are tied to the invoice by ReferenceId, one per line. Ordering by quantity
        // fixes the order compared below.
        var moves = await db.InventoryMovements.AsNoTracking().Where(m => m.ReferenceId == id).OrderBy(m => m.Quantity).ToListAsync();
        Assert.Equal([(MovementType.Purchase, 2m, s.B.Id), (MovementType.Purchase, 30m, s.A.Id)], moves.Select(m => (m.MovementType, m.Quantity, m.ProductId)));

        var detail = await purchases.GetByIdAsync(id);
        Assert.Equal(("INV-77", "موزع سامسونج", InvoiceStatus.Confirmed, Money.EGP(34000)), (detail!.SupplierInvoiceNumber, detail.SupplierName, detail.Status, detail.Total));
        // Line totals are quantity × unit cost: 30 × 1000 and 2 × 2000.
        Assert.Equal([("SKU-9010", Money.EGP(30000)), ("SKU-9011", Money.EGP(4000))],
            detail.Lines.OrderBy(l => l.ProductCode).Select(l => (l.ProductCode, l.LineTotal)));
    }

    /// <summary>
    /// With B's stock row removed, two lines of B must end in a single row, since SingleAsync would
    /// throw on two. That row holds 2 + 3 = 5 units, and B's cost becomes (2 × 2000 + 3 × 3000) / 5
    /// = 13000 / 5 = 2600.
    /// </summary>
    [Fact]
    public async Task A_product_on_two_lines_without_a_stock_row_gets_one_row_averaged_over_both_lines()
    {
        await using var host = await TestHost.CreateAsync(seedSamples: true);
        var purchases = host.Get<IPurchaseService>();
        var s = await Arrange(host);
        host.Db.InventoryQuantities.Remove(await host.Db.InventoryQuantities.SingleAsync(q => q.ProductId == s.B.Id));
        await host.Db.SaveChangesAsync();

        var id = (await purchases.CreateDraftAsync(new CreatePurchaseRequest(s.Supplier, s.Warehouse, default, null,
            [new PurchaseLineRequest(s.B.Id, 2, Money.EGP(2000)), new PurchaseLineRequest(s.B.Id, 3, Money.EGP(3000))]))).Value;
        Assert.True((await purchases.ConfirmAsync(id)).Success);
        Assert.Equal(5m, (await host.Db.InventoryQuantities.AsNoTracking().SingleAsync(q => q.ProductId == s.B.Id)).Quantity);
        // Cost is the plain average of the two lines; with no prior stock, the product's earlier
        // cost price adds nothing.
        Assert.Equal(Money.EGP(2600), (await host.Db.Products.AsNoTracking().SingleAsync(p => p.Id == s.B.Id)).CostPrice);
    }

    /// <summary>
    /// The two drafts differ only in supplier, so each text search must single out one of them.
    /// </summary>
    [Fact]
    public async Task Purchases_are_searched_by_number_supplier_invoice_or_supplier_name()
    {
        await using var host = await TestHost.CreateAsync(seedSamples: true);
        var purchases = host.Get<IPurchaseService>();
        var s = await Arrange(host);
        var first = await Draft(purchases, s);
        var second = await Draft(purchases, s with { Supplier = (await host.Db.Suppliers.SingleAsync(x => x.Code == "SUP-005")).Id });

        var all = await purchases.SearchAsync(new PurchaseSearchQuery());
        Assert.Equal(2, all.TotalCount);
        Assert.All(all.Items, i => Assert.Equal((1, InvoiceStatus.Draft), (i.LineCount, i.Status)));
        // "JBL" finds only the draft for supplier SUP-005.
        Assert.Equal(second, (await purchases.SearchAsync(new PurchaseSearchQuery(Text: "JBL"))).Items.Single().Id);
        // "-00001" matches only the first draft's number.
        Assert.Equal(first, (await purchases.SearchAsync(new PurchaseSearchQuery(Text: "-00001"))).Items.Single().Id);
        // Page 2 of size 1 still reports both drafts in TotalCount but holds one item.
        var paged = await purchases.SearchAsync(new PurchaseSearchQuery(Page: 2, PageSize: 1));
        Assert.Equal((2, 1), (paged.TotalCount, paged.Items.Count));
        Assert.Null(await purchases.GetByIdAsync(Guid.NewGuid()));
    }

    /// <summary>
    /// Refusals change nothing. Invalid requests write no invoice, and a confirmed invoice cannot
    /// be confirmed or edited again. A failed confirmation leaves the draft and its stock as they
    /// were.
    /// </summary>
    [Fact]
    public async Task Invalid_or_confirmed_purchases_are_refused()
    {
        await using var host = await TestHost.CreateAsync(seedSamples: true);
        var purchases = host.Get<IPurchaseService>();
        var s = await Arrange(host);

        // An empty supplier, an unknown warehouse and no lines each give one error, in this order.
        var bad = await purchases.CreateDraftAsync(new CreatePurchaseRequest(Guid.Empty, Guid.NewGuid(), default, null, []));
        Assert.Equal(["اختر مورّداً.", "المخزن المحدد غير موجود.", "أضف صنفاً واحداً على الأقل."], bad.Errors);
        // An empty product, a zero quantity and a negative cost each add an error.
        var badLine = await purchases.CreateDraftAsync(new CreatePurchaseRequest(s.Supplier, s.Warehouse, default, null,
            [new PurchaseLineRequest(Guid.Empty, 0, Money.EGP(-1))]));
        Assert.Equal(3, badLine.Errors.Count);
        Assert.False(await host.Db.PurchaseInvoices.AnyAsync());

        var id = await Draft(purchases, s);
        Assert.True((await purchases.ConfirmAsync(id)).Success);
        // A second confirmation of the same invoice is refused.
        Assert.False((await purchases.ConfirmAsync(id)).Success);
        Assert.Equal(["لا يمكن تعديل فاتورة مؤكَّدة."], (await purchases.UpdateDraftAsync(new UpdatePurchaseRequest(id, s.Supplier, s.Warehouse, default, null,
            [new PurchaseLineRequest(s.A.Id, 1, Money.EGP(1))]))).Errors);

        // A supplier owed in another currency cannot take this payable, so the purchase stays a draft.
        (await host.Db.Suppliers.SingleAsync(x => x.Id == s.Supplier)).CurrentBalance = new Money(100, "USD");
        await host.Db.SaveChangesAsync();
        var owed = await Draft(purchases, s);
        // The confirmation fails as a whole: the status stays Draft and A's stock stays at 10 + 5
        // = 15 from the one confirmed draft, not 20.
        Assert.False((await purchases.ConfirmAsync(owed)).Success);
        Assert.Equal(InvoiceStatus.Draft, (await purchases.GetByIdAsync(owed))!.Status);
        Assert.Equal(15m, (await host.Db.InventoryQuantities.AsNoTracking().SingleAsync(q => q.ProductId == s.A.Id)).Quantity);
        // An unknown id is refused without throwing.
        Assert.False((await purchases.ConfirmAsync(Guid.NewGuid())).Success);
    }
}
