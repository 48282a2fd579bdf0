/*
 * Tests the purchase list, the new-purchase form and the purchase detail page over drafts created
 * straight through IPurchaseService. Draft gives a test a draft for SKU-9010 from a chosen
 * supplier. FirstSearchLate wraps the real service so that the list's opening search answers after
 * a later one. This checks that the page keeps the newest results.
 */
using Bunit;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RalteRel.Business.Purchasing;
using RalteRel.Core.Common;
using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;
using RalteRel.Tests.Business;
using RalteRel.UI.Components.Pages.Purchasing;
using Index = RalteRel.UI.Components.Pages.Purchasing.Index;

namespace RalteRel.Tests.Pages;

public class PurchasingPagesTests
{
    /// <summary>
    /// Looks up the supplier by code, the single warehouse and SKU-9010, then creates a draft of
    /// qty units at 900 EGP each. It returns the id from the result without checking success.
    /// </summary>
    static async Task<Guid> Draft(TestHost host, string supplier, int qty = 1)
    {
        var db = host.Db;
        var created = await host.Get<IPurchaseService>().CreateDraftAsync(new((await db.Suppliers.SingleAsync(s => s.Code == supplier)).Id,
            (await db.Warehouses.SingleAsync()).Id, default, null, [new((await db.Products.SingleAsync(p => p.Code == "SKU-9010")).Id, qty, Money.EGP(900))]));
        return created.Value;
    }

    [Fact]
    public async Task Purchases_list_shows_the_invoices_and_searches_by_supplier()
    {
        await using var shop = await SampleShop.OpenAsync();
        await Draft(shop.Host, "SUP-001");
        await Draft(shop.Host, "SUP-005");
        var cut = shop.Render<Index>();
        // Exactly the two drafts are listed once the opening search has finished.
        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll("tbody tr").Count));

        await cut.Find("input[type=search]").InputAsync(new() { Value = "JBL" });

        // Typing JBL narrows the list to the one invoice whose supplier matches, and the row's
        // third cell shows that supplier's name.
        Assert.Equal("JBL مصر", Assert.Single(cut.FindAll("tbody tr")).Children[2].TextContent);
    }

    /// <summary>The program's purchase service, whose first search answers only once Release is set.</summary>
    sealed class FirstSearchLate(IPurchaseService inner) : IPurchaseService
    {
        public readonly TaskCompletionSource Release = new();
        int _searches;
        public async Task<PagedResult<PurchaseListItem>> SearchAsync(PurchaseSearchQuery q, CancellationToken ct = default)
        {
            // The inner search runs at once and only its answer is held, so the first call returns
            // the full list it fetched before the filter was typed.
            var result = await inner.SearchAsync(q, ct);
            // Only the first call waits; every later search returns as soon as the inner one does.
            if (_searches++ == 0) await Release.Task;
            return result;
        }
        public Task<PurchaseDetail?> GetByIdAsync(Guid id, CancellationToken ct = default) => inner.GetByIdAsync(id, ct);
        public Task<Result<Guid>> CreateDraftAsync(CreatePurchaseRequest req, CancellationToken ct = default) => inner.CreateDraftAsync(req, ct);
        public Task<Result> UpdateDraftAsync(UpdatePurchaseRequest req, CancellationToken ct = default) => inner.UpdateDraftAsync(req, ct);
        public Task<Result> ConfirmAsync(Guid id, CancellationToken ct = default) => inner.ConfirmAsync(id, ct);
    }

    [Fact]
    public async Task Purchases_list_keeps_the_newer_search_when_the_older_answers_last()
    {
        await using var host = await SellKit.StartAsync();
        await Draft(host, "SUP-001");
        await Draft(host, "SUP-005");
        var late = new FirstSearchLate(host.Get<IPurchaseService>());
        await using var ctx = new BunitContext();
        ctx.Services.AddSingleton<IPurchaseService>(late);
        // Every service not registered here comes from the host, so only the purchase service is
        // swapped.
        ctx.Services.AddFallbackServiceProvider(host.Services);
        var cut = ctx.Render<Index>(); // its opening search (every invoice) is held

        await cut.Find("input[type=search]").InputAsync(new() { Value = "JBL" });
        // The render count is taken after the newer search has rendered, so the wait below catches
        // the render caused by the released older answer.
        var renders = cut.RenderCount;
        late.Release.SetResult();
        cut.WaitForState(() => cut.RenderCount > renders);

        // The older full list arrives last, yet the page still shows only the filtered row.
        Assert.Equal("JBL مصر", Assert.Single(cut.FindAll("tbody tr")).Children[2].TextContent);
    }

    [Fact]
    public async Task New_purchase_saves_a_draft_with_its_line()
    {
        await using var shop = await SampleShop.OpenAsync();
        var supplier = (await shop.Host.Db.Suppliers.SingleAsync(s => s.Code == "SUP-002")).Id;
        var product = await shop.Host.Db.Products.AsNoTracking().SingleAsync(p => p.Code == "SKU-9011");
        var cut = shop.Render<New>();
        cut.WaitForAssertion(() => cut.Find("form"));

        await cut.Find("select").ChangeAsync(new() { Value = supplier.ToString() });
        await cut.FindAll("button").Single(b => b.TextContent == "+ سطر").ClickAsync(new());
        // The test picks the line's product and never types a unit cost, so the page is left to
        // fill it.
        await cut.Find("tbody select").ChangeAsync(new() { Value = product.Id.ToString() });
        await cut.Find("tbody input").InputAsync(new() { Value = "4" });
        await cut.Find("form").SubmitAsync();

        var saved = await shop.Host.Db.PurchaseInvoices.AsNoTracking().Include(p => p.Lines).SingleAsync();
        Assert.Equal($"http://localhost/purchasing/{saved.Id}", shop.Uri);
        Assert.Equal((supplier, InvoiceStatus.Draft), (saved.SupplierId, saved.Status));
        var line = Assert.Single(saved.Lines);
        // The saved unit cost equals the product's cost price, which the form supplied because the
        // test typed none.
        Assert.Equal((product.Id, 4m, product.CostPrice), (line.ProductId, line.Quantity, line.UnitCost));
    }

    [Fact]
    public async Task Purchase_detail_confirms_a_draft_and_stock_rises()
    {
        await using var shop = await SampleShop.OpenAsync();
        var stock = await SellKit.StockAsync(shop.Host, "SKU-9010");
        var id = await Draft(shop.Host, "SUP-001", 5);
        var cut = shop.Render<Detail>(p => p.Add(x => x.Id, id));
        cut.WaitForAssertion(() => cut.Find("tbody tr"));

        await cut.FindAll("button").Single(b => b.TextContent == "تأكيد الفاتورة").ClickAsync(new());

        Assert.Equal("تم تأكيد الفاتورة وتحديث المخزون.", cut.Find(".mx-error-card").TextContent);
        Assert.Equal("مؤكَّدة", cut.Find(".mx-badge").TextContent);
        // Confirming the 5-unit draft adds exactly those 5 units to SKU-9010's stock.
        Assert.Equal(stock + 5, await SellKit.StockAsync(shop.Host, "SKU-9010"));
    }
}
