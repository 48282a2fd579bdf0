/*
 * Runs a warehouse stock count from start to close. StartAsync freezes each product's on-hand
 * quantity as the expected figure and stores one draft line per product. SaveLineAsync records the
 * counted figures while the count is a draft. CompleteAsync then sets stock to the counted
 * quantities and logs an adjustment movement for each line that differs, inside one transaction.
 * CancelAsync closes a draft without touching stock, and the list and detail queries read counts
 * without tracking.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteRel.Business.Authentication;
using RalteRel.Core.Abstractions;
using RalteRel.Core.Common;
using RalteRel.Core.Entities.Inventory;
using RalteRel.Core.ValueObjects;
using RalteRel.Data;
using RalteRel.Shared.Enums;

namespace RalteRel.Business.Inventory;

/// <summary>
/// Physical inventory counting (spot count / stocktake — Odoo "Inventory Adjustments"). Start
/// a count for a warehouse &rarr; the ERP snapshots every product's current on-hand as the expected
/// quantity &rarr; the operator counts and records an actual quantity per line &rarr; completing the
/// count writes the variances back into stock (adjusting the stock on-hand, at cost, movement
/// "StockCount") so the system reflects reality.
/// </summary>
public sealed class StockCountService : IStockCountService
{
    private readonly RalteRelDbContext _db;
    private readonly IClock _clock;
    /// <summary>
    /// Supplies the user id stored on a new count and the username written to the start and
    /// completion logs.
    /// </summary>
    private readonly CurrentUserService _session;
    private readonly ILogger<StockCountService> _logger;

    public StockCountService(RalteRelDbContext db, IClock clock, CurrentUserService session,
                             ILogger<StockCountService> logger)
    { _db = db; _clock = clock; _session = session; _logger = logger; }

    /// <summary>
    /// Lists counts newest first. The variance figure counts only lines that have a counted value
    /// differing from the snapshot taken at start, so uncounted lines never add to it. A count with
    /// no warehouse shows a dash as its name.
    /// </summary>
    public async Task<List<StockCountListItem>> GetAllAsync(CancellationToken ct = default)
        => await _db.StockCounts.AsNoTracking()
            .Include(c => c.Warehouse).Include(c => c.Lines)
            .OrderByDescending(c => c.StartedAt)
            .Select(c => new StockCountListItem(
                c.Id, c.CountNumber, c.StartedAt, c.CompletedAt,
                c.Warehouse != null ? c.Warehouse.NameAr : "—", c.Lines.Count,
                c.Lines.Count(l => l.CountedQuantity != null && l.CountedQuantity != l.ExpectedQuantity),
                c.Status))
            .ToListAsync(ct);

    public async Task<StockCountDetail?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        // Loads the lines with their products so the detail can show each product's code and name.
        // The lines are sorted by Arabic product name, and a missing product sorts as an empty
        // name.
        var c = await _db.StockCounts.AsNoTracking()
            .Include(c => c.Warehouse)
            .Include(c => c.Lines).ThenInclude(l => l.Product)
            .FirstOrDefaultAsync(c => c.Id == id, ct);
        if (c is null) return null;

        return new StockCountDetail(c.Id, c.CountNumber, c.WarehouseId, c.Warehouse?.NameAr ?? "—",
            c.StartedAt, c.CompletedAt, c.Status, c.Notes,
            c.Lines.OrderBy(l => l.Product?.NameAr ?? "")
                   .Select(l => new StockCountLineDto(l.Id, l.ProductId, l.Product?.Code ?? "",
                       l.Product?.NameAr ?? "—", l.ExpectedQuantity, l.CountedQuantity, l.Notes))
                   .ToList());
    }

    public async Task<Result<Guid>> StartAsync(Guid warehouseId,
                                               IReadOnlyCollection<Guid>? productIds = null,
                                               CancellationToken ct = default)
    {
        // Checks run in order: empty id, then a warehouse that does not exist, then no products in
        // scope. The first failure returns before any number is taken or row written.
        if (warehouseId == Guid.Empty) return Result<Guid>.Fail("اختر مخزناً.");
        if (!await _db.Warehouses.AsNoTracking().AnyAsync(w => w.Id == warehouseId, ct))
            return Result<Guid>.Fail("المخزن المحدد غير موجود.");

        // contributing products — optional explicit scope, otherwise every active product.
        var pidQuery = _db.Products.AsNoTracking().Where(p => p.IsActive).Select(p => p.Id);
        // A null or empty list means every active product. Ids in an explicit list that are
        // inactive or unknown are dropped, because the active filter applies first.
        if (productIds is { Count: > 0 })
            pidQuery = pidQuery.Where(id => productIds.Contains(id));
        var pids = await pidQuery.ToListAsync(ct);
        if (pids.Count == 0) return Result<Guid>.Fail("لا يوجد منتج لإنشاء جرد له.");

        // current on-hand for the warehouse — the "expected" baseline, frozen at start
        var existingQty = await _db.InventoryQuantities.AsNoTracking()
            .Where(iq => iq.WarehouseId == warehouseId && pids.Contains(iq.ProductId))
            .ToDictionaryAsync(iq => iq.ProductId, iq => iq.Quantity, ct);

        // With no user id in the session, CountedBy is stored as Guid.Empty. The count starts as
        // Draft, the only status that later edits, completion and cancellation accept.
        var count = new StockCount
        {
            CountNumber = await NextCountNumberAsync(ct),
            StartedAt = _clock.UtcNow,
            WarehouseId = warehouseId,
            CountedBy = _session.UserId ?? Guid.Empty,
            Status = StockCountStatus.Draft
        };
        // A product with no quantity row in this warehouse gets an expected quantity of 0.
        foreach (var pid in pids)
            count.Lines.Add(new StockCountLine
            {
                ProductId = pid,
                ExpectedQuantity = existingQty.TryGetValue(pid, out var q) ? q : 0m
            });

        _db.StockCounts.Add(count);
        // The count and all its lines are inserted in this single save. The returned id is set
        // only after it succeeds.
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("Stock count {Number} started by {User} ({Lines} lines).",
            count.CountNumber, _session.Username, count.Lines.Count);
        return Result<Guid>.Ok(count.Id);
    }

    /// <summary>
    /// The line must match both its id and the given count id. Passing a null quantity clears an
    /// earlier count, and that blocks CompleteAsync until the line is counted again. Blank notes
    /// are stored as null, and other notes are trimmed.
    /// </summary>
    public async Task<Result> SaveLineAsync(Guid countId, Guid lineId, decimal? countedQuantity,
                                            string? notes, CancellationToken ct = default)
    {
        var line = await _db.StockCountLines.Include(l => l.StockCount)
            .FirstOrDefaultAsync(l => l.Id == lineId && l.StockCountId == countId, ct);
        if (line is null) return Result.Fail("سطر الجرد غير موجود.");
        if (line.StockCount is not { Status: StockCountStatus.Draft })
            return Result.Fail("لا يمكن تعديل جرد مغلق.");

        line.CountedQuantity = countedQuantity;
        line.Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        await _db.SaveChangesAsync(ct);
        return Result.Ok();
    }

    /// <summary>
    /// Finalizes the count and writes the adjustments into stock. Each variance is valued at the
    /// product's cost price; the UI captures only the counted quantity.
    /// </summary>
    public async Task<Result> CompleteAsync(Guid countId, CancellationToken ct = default)
    {
        // Products are loaded with the lines because each movement is valued at the product's cost
        // price.
        var count = await _db.StockCounts.Include(c => c.Lines).ThenInclude(l => l.Product)
            .FirstOrDefaultAsync(c => c.Id == countId, ct);
        if (count is null) return Result.Fail("الجرد غير موجود.");
        if (count.Status != StockCountStatus.Draft) return Result.Fail("الجرد ليس في حالة مسودة.");
        // Completion requires every line to be counted, so the null-forgiving access to
        // CountedQuantity below cannot throw.
        if (count.Lines.Any(l => l.CountedQuantity is null))
            return Result.Fail("أكمِل عدّ كل الأصناف قبل إغلاق الجرد.");

        // The quantity updates, the movements and the status change commit together or not at all.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            var variances = 0;
            foreach (var line in count.Lines)
            {
                // This row is tracked, so setting its quantity below is persisted by the save at
                // the end.
                var iq = await _db.InventoryQuantities
                    .FirstOrDefaultAsync(x => x.ProductId == line.ProductId && x.WarehouseId == count.WarehouseId, ct);
                // the counted quantity vs the stock on hand now, which sales or receipts since the
                // start may have moved away from the snapshot
                var delta = line.CountedQuantity!.Value - (iq?.Quantity ?? 0m);
                // Lines that match the stock on hand change neither stock nor movements and are not
                // counted as variances.
                if (delta == 0m) continue;

                // For example, counted 12 against 15 now on hand gives a delta of -3. Stock is set
                // to 12 and a movement of -3 is recorded.
                variances++;
                // With no quantity row, on hand is taken as 0. A new row is created holding the
                // counted amount, and the delta equals that amount.
                if (iq is null)
                    _db.InventoryQuantities.Add(new InventoryQuantity
                    {
                        ProductId = line.ProductId,
                        WarehouseId = count.WarehouseId,
                        Quantity = line.CountedQuantity.Value
                    });
                else
                    iq.Quantity = line.CountedQuantity.Value;

                // The reference type and count id tie each movement back to this count. A product
                // that could not be loaded is valued at zero EGP.
                _db.InventoryMovements.Add(new InventoryMovement
                {
                    ProductId = line.ProductId,
                    WarehouseId = count.WarehouseId,
                    MovementType = MovementType.Adjustment,
                    Quantity = delta,                 // +ve overage, -ve shortage
                    CostAtMovement = line.Product?.CostPrice ?? Money.Zero("EGP"),
                    ReferenceType = "StockCount",
                    ReferenceId = count.Id,
                    MovementDate = _clock.UtcNow,
                    Notes = line.Notes
                });
            }

            // The status changes in the same save and transaction as the stock writes.
            count.Status = StockCountStatus.Completed;
            count.CompletedAt = _clock.UtcNow;
            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            _logger.LogInformation("Stock count {Number} completed by {User} with {Variances} variance(s).",
                count.CountNumber, _session.Username, variances);
            return Result.Ok();
        }
        catch (Exception ex)
        {
            // Any failure in the loop, the save or the commit rolls back and is logged. The caller
            // gets a generic failure message.
            await tx.RollbackAsync(ct);
            _logger.LogError(ex, "Completing stock count {Id} failed.", countId);
            return Result.Fail("حدث خطأ أثناء إغلاق الجرد.");
        }
    }

    /// <summary>
    /// Only a draft can be cancelled. Its lines remain, and stock is never touched.
    /// </summary>
    public async Task<Result> CancelAsync(Guid countId, CancellationToken ct = default)
    {
        var count = await _db.StockCounts.FirstOrDefaultAsync(c => c.Id == countId, ct);
        if (count is null) return Result.Fail("الجرد غير موجود.");
        if (count.Status != StockCountStatus.Draft)
            return Result.Fail("لا يمكن إلغاء جرد مغلق.");
        count.Status = StockCountStatus.Cancelled;
        await _db.SaveChangesAsync(ct);
        return Result.Ok();
    }

    /// <summary>
    /// Numbers restart each UTC year with the prefix SC- plus the year.
    /// </summary>
    private async Task<string> NextCountNumberAsync(CancellationToken ct)
    {
        var year = _clock.UtcNow.Year;
        var prefix = $"SC-{year}-";
        // ignore query filters so the numbering follows the highest count number of the year.
        var last = await _db.StockCounts.IgnoreQueryFilters()
            .Where(c => c.CountNumber.StartsWith(prefix)).MaxAsync(c => c.CountNumber, ct);
        // The digits after the prefix are parsed from the highest existing number and incremented,
        // then padded to four digits. For example, a highest suffix of 0041 yields 0042, and a
        // year with no counts starts at 0001.
        return $"{prefix}{(last is null ? 0 : int.Parse(last[prefix.Length..])) + 1:D4}";
    }
}
