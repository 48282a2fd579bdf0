/*
 * Builds stock-on-hand reports by summing inventory quantities for each active product, optionally
 * filtered by warehouse and category, then valuing each product at its cost price.
 * GetLowStockAsync reuses the full report and keeps only rows at or below their minimum level,
 * recomputing the total and count. The report currency comes from the first settings row, with a
 * fixed fallback code.
 */
using Microsoft.EntityFrameworkCore;
using RalteRel.Core.ValueObjects;
using RalteRel.Data;

namespace RalteRel.Reports.Inventory;

public sealed class InventoryReports : IInventoryReports
{
    private readonly RalteRelDbContext _db;
    public InventoryReports(RalteRelDbContext db) { _db = db; }

    public async Task<StockOnHandReport> GetStockOnHandAsync(Guid? warehouseId = null, Guid? categoryId = null, CancellationToken ct = default)
    {
        var settings = await _db.Settings.AsNoTracking().FirstOrDefaultAsync(ct);
        // When no settings row exists, the fixed code becomes the report currency and also fills
        // in for products whose cost has no currency.
        var currency = settings?.CurrencyCode ?? "EGP";

        var iq = _db.InventoryQuantities.AsNoTracking().AsQueryable();
        if (warehouseId.HasValue) iq = iq.Where(x => x.WarehouseId == warehouseId.Value);

        // Grouping by product sums its quantities across all matching warehouse rows, so 5 and 7
        // in two warehouses give 12. Cost comes from the group's first row because every row in a
        // group is the same product.
        var rows = await iq
            .Join(_db.Products.AsNoTracking(), x => x.ProductId, p => p.Id, (iq, p) => new { iq, p })
            .Where(x => x.p.IsActive && (categoryId == null || x.p.CategoryId == categoryId))
            .GroupBy(x => new { x.p.Id, x.p.Code, x.p.NameAr, x.p.MinStockLevel, x.p.CategoryId })
            .Select(g => new
            {
                Code = g.Key.Code, NameAr = g.Key.NameAr, MinStockLevel = g.Key.MinStockLevel, CategoryId = g.Key.CategoryId,
                Qty = g.Sum(x => x.iq.Quantity),
                CostAmount = g.Select(x => x.p.CostPrice.Amount).FirstOrDefault(),
                CostCurrency = g.Select(x => x.p.CostPrice.CurrencyCode).FirstOrDefault() ?? currency
            })
            .OrderBy(x => x.NameAr)
            .ToListAsync(ct);

        // Loads every category name in one query so each row can look up its category in memory;
        // an unknown id gives null.
        var catNames = await _db.Categories.AsNoTracking().ToDictionaryAsync(c => c.Id, c => c.NameAr, ct);

        var list = rows.Select(r =>
        {
            var cost = new Money(r.CostAmount, r.CostCurrency);
            var val = new Money(r.CostAmount * r.Qty, r.CostCurrency);
            // A quantity of zero or less takes the first label, a quantity up to the minimum level
            // takes the second, and anything higher takes the third.
            string status = r.Qty <= 0 ? "نفد" : r.Qty <= r.MinStockLevel ? "تحت الحد" : "متوفر";
            return new StockOnHandRow(r.Code, r.NameAr, catNames.GetValueOrDefault(r.CategoryId), null, r.Qty, r.MinStockLevel, cost, val, status);
        }).ToList();

        var total = new Money(list.Sum(r => r.Value.Amount), currency);
        return new StockOnHandReport(currency, list, total, list.Count);
    }

    public async Task<StockOnHandReport> GetLowStockAsync(Guid? warehouseId = null, CancellationToken ct = default)
    {
        var all = await GetStockOnHandAsync(warehouseId, null, ct);
        // The filter catches rows with the second label, and also rows with the first label
        // whenever the minimum level is zero or more.
        var low = all.Rows.Where(r => r.Quantity <= r.MinLevel).ToList();
        var total = new Money(low.Sum(r => r.Value.Amount), all.Currency);
        return new StockOnHandReport(all.Currency, low, total, low.Count);
    }
}
