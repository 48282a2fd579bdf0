/*
 * Tests the stock-count workflow against a seeded test host: a count is started for a warehouse,
 * its lines are counted, and then it is either completed or cancelled. Starting a count snapshots
 * each line's expected quantity. Completing it writes adjustment movements and sets stock to the
 * counted quantities. The tests check which operations are refused once a count has left the Draft
 * state, and which bad inputs cannot start a count.
 */
using Microsoft.EntityFrameworkCore;
using RalteRel.Business.Authentication;
using RalteRel.Business.Inventory;
using RalteRel.Core.Entities.Inventory;
using RalteRel.Shared.Enums;

namespace RalteRel.Tests.Business;

public class StockCountTests
{
    /// <summary>
    /// Signs in as admin, then fixes the on-hand quantities of two sample products at 10 and 7 so
    /// later arithmetic is predictable. It returns their shared warehouse and both product ids;
    /// both products are taken to sit in the same warehouse as the first.
    /// </summary>
    static async Task<(Guid Warehouse, Guid A, Guid B)> Arrange(TestHost host)
    {
        await host.SignInAsAdminAsync();
        var a = await host.Db.InventoryQuantities.SingleAsync(q => q.Product!.Code == "SKU-9010");
        var b = await host.Db.InventoryQuantities.SingleAsync(q => q.Product!.Code == "SKU-9011");
        (a.Quantity, b.Quantity) = (10, 7);
        await host.Db.SaveChangesAsync();
        return (a.WarehouseId, a.ProductId, b.ProductId);
    }

    /// <summary>
    /// Reads with AsNoTracking so the value comes from the database, not from an entity the shared
    /// context already tracks and may hold stale.
    /// </summary>
    static Task<decimal> Stock(TestHost host, Guid product) =>
        host.Db.InventoryQuantities.AsNoTracking().Where(q => q.ProductId == product).Select(q => q.Quantity).SingleAsync();

    [Fact]
    public async Task Completed_count_sets_stock_to_the_counted_quantities_and_writes_adjustments()
    {
        await using var host = await TestHost.CreateAsync(seedSamples: true);
        var counts = host.Get<IStockCountService>();
        var (warehouse, a, b) = await Arrange(host);

        var started = await counts.StartAsync(warehouse);
        Assert.True(started.Success, string.Join(", ", started.Errors));
        var count = await counts.GetByIdAsync(started.Value);
        // Thirty lines means the count covers every seeded sample product when no product list is
        // given. This is the first count, so its number ends in 0001.
        Assert.Equal((30, StockCountStatus.Draft, $"SC-{DateTime.UtcNow.Year}-0001"), (count!.Lines.Count, count.Status, count.CountNumber));
        Assert.Equal(10m, count.Lines.Single(l => l.ProductId == a).ExpectedQuantity);
        Assert.Equal(host.Get<CurrentUserService>().UserId, (await host.Db.StockCounts.AsNoTracking().SingleAsync()).CountedBy);

        // A sale and a receipt after the start do not move the snapshot; completing counts from
        // the stock on hand then, even for a line equal to its snapshot.
        (await host.Db.InventoryQuantities.SingleAsync(q => q.ProductId == a)).Quantity = 9;
        (await host.Db.InventoryQuantities.SingleAsync(q => q.ProductId == b)).Quantity = 9;
        await host.Db.SaveChangesAsync();
        // Every line must get a counted value; product a is counted at 8 with a padded note, b at
        // its snapshot of 7 with a blank note, and every other line at its expected quantity.
        foreach (var line in count.Lines)
        {
            var counted = line.ProductId == a ? 8 : line.ProductId == b ? 7 : line.ExpectedQuantity;
            Assert.True((await counts.SaveLineAsync(count.Id, line.LineId, counted, line.ProductId == a ? " مكسور " : " ")).Success);
        }
        var saved = (await counts.GetByIdAsync(count.Id))!.Lines;
        // The saved notes are trimmed, and a whitespace-only note is stored as null.
        Assert.Equal([(7m, null), (8m, "مكسور")], saved.Where(l => l.ProductId == a || l.ProductId == b).OrderBy(l => l.CountedQuantity).Select(l => (l.CountedQuantity, l.Notes)));

        Assert.True((await counts.CompleteAsync(count.Id)).Success);
        // Completion sets stock to the counted values, 8 and 7, not to values derived from the
        // snapshot.
        Assert.Equal((8m, 7m), (await Stock(host, a), await Stock(host, b)));
        var moves = await host.Db.InventoryMovements.AsNoTracking().Where(m => m.ReferenceId == count.Id).OrderBy(m => m.Quantity).ToListAsync();
        // Adjustments are measured from stock on hand at completion: b is 7 - 9 = -2 and a is 8 -
        // 9 = -1. Lines whose count equals unchanged stock produce no movement, so only two
        // movements exist.
        Assert.Equal([(b, -2m, null), (a, -1m, "مكسور")], moves.Select(m => (m.ProductId, m.Quantity, m.Notes)));
        Assert.All(moves, m => Assert.Equal((MovementType.Adjustment, "StockCount"), (m.MovementType, m.ReferenceType)));

        var row = (await counts.GetAllAsync()).Single();
        // Variances is measured against the snapshot: a (8 vs 10) differs, while b (7 vs 7) does
        // not, giving 1 even though b got an adjustment.
        Assert.Equal((StockCountStatus.Completed, 1, 30), (row.Status, row.Variances, row.LineCount));
        Assert.NotNull(row.CompletedAt);
        // A completed count refuses further line edits, completion and cancellation.
        Assert.False((await counts.SaveLineAsync(count.Id, count.Lines[0].LineId, 1, null)).Success);
        Assert.False((await counts.CompleteAsync(count.Id)).Success);
        Assert.False((await counts.CancelAsync(count.Id)).Success);
    }

    [Fact]
    public async Task Cancelled_count_leaves_stock_alone_and_accepts_no_more_work()
    {
        await using var host = await TestHost.CreateAsync(seedSamples: true);
        var counts = host.Get<IStockCountService>();
        var (warehouse, a, b) = await Arrange(host);

        // The first count covers only product a; a second Draft count on the same warehouse can
        // still be started while it is open.
        var first = (await counts.StartAsync(warehouse, [a])).Value;
        var other = (await counts.StartAsync(warehouse, [a, b, Guid.NewGuid()])).Value;
        var lines = (await counts.GetByIdAsync(other))!.Lines;
        // The unknown random product id is dropped, leaving lines for a and b only.
        Assert.Equal(2, lines.Count);
        // A line id is accepted only together with the count that owns it.
        Assert.False((await counts.SaveLineAsync(first, lines[0].LineId, 1, null)).Success);
        await counts.SaveLineAsync(other, lines[0].LineId, 1, null);
        // Completion is refused while one of the two lines is still uncounted.
        Assert.False((await counts.CompleteAsync(other)).Success);

        Assert.True((await counts.CancelAsync(other)).Success);
        Assert.Equal(StockCountStatus.Cancelled, (await counts.GetByIdAsync(other))!.Status);
        Assert.False((await counts.SaveLineAsync(other, lines[1].LineId, 1, null)).Success);
        Assert.False((await counts.CompleteAsync(other)).Success);
        Assert.False((await counts.CancelAsync(other)).Success);
        // Cancelling leaves stock at the values Arrange set, and leaves the other Draft count
        // untouched.
        Assert.Equal((10m, 7m), (await Stock(host, a), await Stock(host, b)));
        Assert.Equal(StockCountStatus.Draft, (await counts.GetByIdAsync(first))!.Status);

        // A count cannot start for an unknown warehouse, nor when none of the requested products
        // exist.
        Assert.False((await counts.StartAsync(Guid.NewGuid())).Success);
        Assert.False((await counts.StartAsync(warehouse, [Guid.NewGuid()])).Success);
    }
}
