/*
 * Drives the stock-count list and detail pages through bUnit over a sample shop, then checks the
 * database and stock that the clicks produced. The list test starts a count from a dialog and
 * expects a single draft count with navigation to its detail route. The detail test starts a count
 * through IStockCountService and fills the counted column row by row. It then closes the count and
 * reads the stock for SKU-9010 back through SellKit.
 */
using Bunit;
using Microsoft.EntityFrameworkCore;
using RalteRel.Business.Inventory;
using StockCountDetail = RalteRel.UI.Components.Pages.Inventory.StockCountDetail;
using RalteRel.Core.Entities.Inventory;
using RalteRel.Tests.Business;
using RalteRel.UI.Components.Pages.Inventory;

namespace RalteRel.Tests.Pages;

public class StockCountPagesTests
{
    [Fact]
    public async Task Stock_count_list_starts_a_count_in_the_default_warehouse()
    {
        await using var shop = await SampleShop.OpenAsync();
        var cut = shop.Render<StockCounts>();
        // Waits for the empty-state card so the header button is clicked only after the first load
        // has rendered.
        cut.WaitForAssertion(() => cut.Find(".mx-card.mx-empty"));

        await cut.Find(".mx-page-header button").ClickAsync(new());
        await cut.FindAll(".mx-dialog button").Single(b => b.TextContent == "بدء الجرد").ClickAsync(new());

        // SingleAsync both proves exactly one count was created and fetches its Id; AsNoTracking
        // keeps this read out of the shared context's change tracker.
        var count = await shop.Host.Db.StockCounts.AsNoTracking().SingleAsync();
        // One tuple checks both the saved status and that the page navigated to the new count's
        // detail route.
        Assert.Equal((StockCountStatus.Draft, $"http://localhost/inventory/stock-count/{count.Id}"), (count.Status, shop.Uri));
    }

    [Fact]
    public async Task Stock_count_detail_takes_the_counted_quantities_and_completes()
    {
        await using var shop = await SampleShop.OpenAsync();
        // Guards the last assertion: if SKU-9010 already held 3, seeing 3 after the close would
        // prove nothing.
        Assert.NotEqual(3m, await SellKit.StockAsync(shop.Host, "SKU-9010"));
        var started = await shop.Host.Get<IStockCountService>().StartAsync((await shop.Host.Db.Warehouses.SingleAsync()).Id);
        var cut = shop.Render<StockCountDetail>(p => p.Add(x => x.Id, started.Value));
        cut.WaitForAssertion(() => Assert.Equal(30, cut.FindAll("tbody tr").Count));

        for (var i = 0; i < 30; i++)
        {
            var cells = cut.FindAll("tbody tr")[i].Children;
            // Column 1 holds the code and column 2 the quantity typed back; SKU-9010 is the one
            // row given a value other than its column 2.
            var counted = cells[1].TextContent == "SKU-9010" ? "3" : cells[2].TextContent;
            await cells[3].QuerySelector("input")!.InputAsync(new() { Value = counted });
            // The row is looked up again rather than reusing cells, since the input event can
            // re-render the table and leave earlier elements stale.
            await cut.FindAll("tbody tr")[i].Children[3].QuerySelector("input")!.BlurAsync(new());
        }
        await cut.FindAll("button").Single(b => b.TextContent == "إغلاق الجرد").ClickAsync(new());

        Assert.Equal("تم إغلاق الجرد وتسجيل التسويات.", cut.Find(".mx-error-card").TextContent);
        Assert.Contains("مكتمل", cut.Find(".mx-badge").TextContent);
        Assert.Equal(3m, await SellKit.StockAsync(shop.Host, "SKU-9010"));
    }
}
