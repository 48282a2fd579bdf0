/*
 * Manages purchase invoices through the EF Core context: search and detail reads are untracked
 * projections, while drafts are created or rewritten after ValidateAsync checks supplier,
 * warehouse and lines and BuildLines computes the totals. Saving a draft changes nothing outside
 * the invoice itself. Only ConfirmAsync, inside one database transaction, moves stock, reprices
 * products and raises the supplier balance, then sets the status so a second confirm is refused.
 * Expected failures come back as Result values with messages; inside the confirm transaction,
 * exceptions are also caught, rolled back, logged and turned into a generic failure. The clock
 * sets default invoice dates and the year in invoice numbers.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using RalteRel.Business.Authentication;
using RalteRel.Core.Abstractions;
using RalteRel.Core.Common;
using RalteRel.Core.Entities.Catalog;
using RalteRel.Core.Entities.Inventory;
using RalteRel.Core.Entities.Parties;
using RalteRel.Core.Entities.Purchasing;
using RalteRel.Core.ValueObjects;
using RalteRel.Data;
using RalteRel.Shared.Enums;

namespace RalteRel.Business.Purchasing;

/// <summary>
/// Purchase invoices: list/get, create & edit drafts, and confirm.
///
/// Confirming a purchase applies the weighted-average cost rule:
/// new CostPrice = (oldQty · oldCost + newQty · newCost)
/// / (oldQty + newQty). It also adds stock and raises the payable.
/// </summary>
public sealed class PurchaseService : IPurchaseService
{
    /// <summary>
    /// Shared context: confirm's queries, the tracker's Local lookup and the single SaveChanges all
    /// go through this one instance.
    /// </summary>
    private readonly RalteRelDbContext _db;
    /// <summary>
    /// Source of the default invoice date on create and of the year in new invoice numbers.
    /// </summary>
    private readonly IClock _clock;
    /// <summary>
    /// Used here only for the username written to log entries.
    /// </summary>
    private readonly CurrentUserService _session;
    private readonly ILogger<PurchaseService> _logger;

    public PurchaseService(RalteRelDbContext db, IClock clock,
                           CurrentUserService session,
                           ILogger<PurchaseService> logger)
    {
        _db = db;
        _clock = clock;
        _session = session;
        _logger = logger;
    }

    // ──────────────────────── List / Get ───────────────────────

    public async Task<PagedResult<PurchaseListItem>> SearchAsync(
        PurchaseSearchQuery query,
        CancellationToken ct = default)
    {
        // Page numbers below 1 become 1 and page size is held to 1..200; for example page 0 with
        // size 500 reads the first 200 rows, and page 3 with size 20 skips 40 rows.
        var page = Math.Max(1, query.Page);
        var size = Math.Clamp(query.PageSize, 1, 200);

        // No tracking since results are only projected for display; Supplier is included so the
        // text filter and the name column can reach it.
        var q = _db.PurchaseInvoices
            .AsNoTracking()
            .Include(p => p.Supplier)
            .AsQueryable();

        // Blank or whitespace text applies no filter; otherwise the trimmed text matches as a
        // substring of the invoice number, the supplier's own invoice number or the supplier's
        // Arabic name, any one being enough.
        if (!string.IsNullOrWhiteSpace(query.Text))
        {
            var t = query.Text.Trim();
            q = q.Where(p =>
                EF.Functions.Like(p.InvoiceNumber, $"%{t}%") ||
                (p.SupplierInvoiceNumber != null &&
                 EF.Functions.Like(p.SupplierInvoiceNumber, $"%{t}%")) ||
                (p.Supplier != null &&
                 EF.Functions.Like(p.Supplier.NameAr, $"%{t}%")));
        }

        // Counted after filtering but before paging, so total is the full number of matches for
        // the pager.
        var total = await q.CountAsync(ct);
        // Newest invoice date first; the projection runs in the database, counting lines there and
        // showing a dash when no supplier is linked.
        var rows = await q
            .OrderByDescending(p => p.InvoiceDate)
            .Skip((page - 1) * size)
            .Take(size)
            .Select(p => new PurchaseListItem(
                p.Id,
                p.InvoiceNumber,
                p.InvoiceDate,
                p.Supplier != null ? p.Supplier.NameAr : "—",
                p.Lines.Count,
                p.Total,
                p.Status))
            .ToListAsync(ct);

        return new PagedResult<PurchaseListItem>(rows, total, page, size);
    }

    public async Task<PurchaseDetail?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        // Loads header, supplier, warehouse and every line with its product in one untracked
        // query, since the result is only mapped to a detail record.
        var pinv = await _db.PurchaseInvoices
            .AsNoTracking()
            .Include(p => p.Supplier)
            .Include(p => p.Warehouse)
            .Include(p => p.Lines).ThenInclude(l => l.Product)
            .FirstOrDefaultAsync(p => p.Id == id, ct);

        // An unknown id gives null rather than a failure Result.
        if (pinv is null) return null;

        // Missing related names fall back to a dash and a missing product code to an empty string,
        // so the detail carries no null names.
        return new PurchaseDetail(
            pinv.Id,
            pinv.InvoiceNumber,
            pinv.InvoiceDate,
            pinv.SupplierId,
            pinv.Supplier?.NameAr ?? "—",
            pinv.WarehouseId,
            pinv.Warehouse?.NameAr ?? "—",
            pinv.SupplierInvoiceNumber,
            pinv.Subtotal,
            pinv.Total,
            pinv.Status,
            pinv.Lines.Select(l => new PurchaseDetailLine(
                l.Id,
                l.ProductId,
                l.Product?.NameAr ?? "—",
                l.Product?.Code ?? "",
                l.Quantity,
                l.UnitCost,
                l.LineTotal)).ToList());
    }

    // ─────────────────────── Create / Update ───────────────────

    public async Task<Result<Guid>> CreateDraftAsync(
        CreatePurchaseRequest req,
        CancellationToken ct = default)
    {
        // Validation runs first and collects every problem, so the caller gets all messages at
        // once; an empty line list is rejected there, which keeps BuildLines from throwing.
        var errors = await ValidateAsync(req.SupplierId, req.WarehouseId, req.Lines, ct);
        if (errors.Count > 0) return Result<Guid>.Fail(errors);

        var (subtotal, total, lines) = BuildLines(req.Lines);

        // Tax and discount start at zero in the subtotal's currency; with status Draft and payment
        // on credit, nothing touches stock, cost prices or the supplier's balance until
        // ConfirmAsync.
        var inv = new PurchaseInvoice
        {
            InvoiceNumber = await NextInvoiceNumberAsync(ct),
            InvoiceDate = req.InvoiceDate == default ? _clock.UtcNow : req.InvoiceDate,
            SupplierId = req.SupplierId,
            WarehouseId = req.WarehouseId,
            SupplierInvoiceNumber = string.IsNullOrWhiteSpace(req.SupplierInvoiceNumber)
                ? null
                : req.SupplierInvoiceNumber.Trim(),
            Subtotal = subtotal,
            TaxAmount = Money.Zero(subtotal.CurrencyCode),
            DiscountAmount = Money.Zero(subtotal.CurrencyCode),
            Total = total,
            Status = InvoiceStatus.Draft,
            PaymentStatus = PaymentStatus.Credit,
            Lines = lines.ToList()
        };

        _db.PurchaseInvoices.Add(inv);
        // The invoice and its lines are inserted in one save.
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation(
            "Purchase draft {Number} created by {User}.",
            inv.InvoiceNumber, _session.Username);

        // The caller receives the new invoice's Id for later edits or confirmation.
        return Result<Guid>.Ok(inv.Id);
    }

    public async Task<Result> UpdateDraftAsync(
        UpdatePurchaseRequest req,
        CancellationToken ct = default)
    {
        // Loaded tracked with its lines, since the header is edited in place and the lines are
        // replaced.
        var inv = await _db.PurchaseInvoices
            .Include(p => p.Lines)
            .FirstOrDefaultAsync(p => p.Id == req.Id, ct);

        if (inv is null) return Result.Fail("الفاتورة غير موجودة.");
        // Only drafts can be edited; a confirmed invoice has already moved stock and balances from
        // its lines.
        if (inv.Status != InvoiceStatus.Draft)
            return Result.Fail("لا يمكن تعديل فاتورة مؤكَّدة.");

        var errors = await ValidateAsync(req.SupplierId, req.WarehouseId, req.Lines, ct);
        if (errors.Count > 0) return Result.Fail(errors);

        var (subtotal, total, lines) = BuildLines(req.Lines);

        inv.SupplierId = req.SupplierId;
        inv.WarehouseId = req.WarehouseId;
        // Unlike create, an unset date keeps the stored date instead of taking the clock's time.
        inv.InvoiceDate = req.InvoiceDate == default ? inv.InvoiceDate : req.InvoiceDate;
        inv.SupplierInvoiceNumber = string.IsNullOrWhiteSpace(req.SupplierInvoiceNumber)
            ? null
            : req.SupplierInvoiceNumber.Trim();
        inv.Subtotal = subtotal;
        inv.Total = total;

        // Old lines are removed through the set so they are marked deleted, iterating a copy since
        // removal can alter the collection; clearing and re-adding then puts the rebuilt lines in
        // place, and one save applies deletions, inserts and header changes together.
        foreach (var old in inv.Lines.ToList()) _db.PurchaseInvoiceLines.Remove(old);
        inv.Lines.Clear();
        foreach (var line in lines) inv.Lines.Add(line);

        await _db.SaveChangesAsync(ct);
        return Result.Ok();
    }

    // ───────────────────────── Confirm ─────────────────────────

    /// <summary>
    /// Confirm a draft purchase. Atomic:
    ///   1. Status      → Confirmed
    ///   2. CurrentBalance += Total     (we owe the supplier more)
    ///   3. For each line:
    ///        a. Update Product.CostPrice with weighted-average formula
    ///        b. Upsert inventory_quantity += line.Quantity
    ///        c. Insert inventory_movement (Purchase)
    /// </summary>
    public async Task<Result> ConfirmAsync(Guid id, CancellationToken ct = default)
    {
        // Tracked load, because the status, and later the supplier and products, are changed and
        // saved in this call.
        var inv = await _db.PurchaseInvoices
            .Include(p => p.Lines)
            .FirstOrDefaultAsync(p => p.Id == id, ct);

        if (inv is null) return Result.Fail("الفاتورة غير موجودة.");
        // Only Confirmed is rejected here; a Draft or any other status goes ahead.
        if (inv.Status == InvoiceStatus.Confirmed)
            return Result.Fail("الفاتورة مؤكَّدة بالفعل.");
        // A line-less invoice is refused before any transaction starts.
        if (inv.Lines.Count == 0)
            return Result.Fail("لا يمكن تأكيد فاتورة بدون أصناف.");

        // Tracked, since its balance is raised below.
        var supplier = await _db.Suppliers
            .FirstOrDefaultAsync(s => s.Id == inv.SupplierId, ct);
        if (supplier is null)
            return Result.Fail("المورد غير موجود.");
        // A nonzero balance in another currency cannot take the payable, so the invoice is left unconfirmed.
        if (supplier.CurrentBalance.CurrencyCode != inv.Total.CurrencyCode && !supplier.CurrentBalance.IsZero)
            return Result.Fail("رصيد المورد بعملة أخرى، فلا يمكن تأكيد الفاتورة بعملتها.");

        // The transaction starts only after the checks above; the reads and the single SaveChanges
        // below run inside it, and disposing it without a commit leaves none of the changes
        // applied.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            // Lines are handled in stored order; product prices and stock rows changed by earlier
            // lines stay in the tracker and are saved together at the end.
            foreach (var line in inv.Lines)
            {
                var product = await _db.Products
                    .FirstOrDefaultAsync(p => p.Id == line.ProductId, ct);

                // A missing product ends the call with a failure before anything is saved, and the
                // transaction is disposed without commit.
                if (product is null)
                    return Result.Fail($"المنتج {line.ProductId} غير موجود.");

                var currentStock = await _db.InventoryQuantities
                    .Where(iq => iq.ProductId == product.Id)
                    .SumAsync(iq => (double?)iq.Quantity, ct);

                // The stock sum spans every warehouse, so the average weighs the product's whole
                // on-hand quantity, and it is read before this line's quantity is added below; the
                // earlier lines of this invoice for the same product are not saved yet, so they are
                // added here. The double cast lets an empty set give null, which counts as zero.
                var oldQty = (decimal)(currentStock ?? 0) +
                             inv.Lines.TakeWhile(l => l != line).Where(l => l.ProductId == product.Id).Sum(l => l.Quantity);
                var newQty = line.Quantity;

                // Weighted-average cost (only when the currencies match).
                if (oldQty + newQty > 0 &&
                    product.CostPrice.CurrencyCode == line.UnitCost.CurrencyCode)
                {
                    // Example: 10 on hand at cost 5 and 30 bought at 7 give (10·5 + 30·7) / 40 =
                    // 260 / 40 = 6.5, kept in the product's currency. When the currencies differ
                    // and stock exists, the cost price is left unchanged.
                    var newAvg = ((oldQty * product.CostPrice.Amount) +
                                  (newQty * line.UnitCost.Amount)) /
                                 (oldQty + newQty);
                    product.CostPrice = new Money(newAvg, product.CostPrice.CurrencyCode);
                }
                else if (oldQty <= 0)
                {
                    // No prior stock — just use the new cost as-is.
                    product.CostPrice = line.UnitCost;
                }

                // Upsert inventory quantity; a row added for an earlier line is only in the tracker.
                var iq = await _db.InventoryQuantities
                    .FirstOrDefaultAsync(x =>
                        x.ProductId == product.Id &&
                        x.WarehouseId == inv.WarehouseId, ct)
                    ?? _db.InventoryQuantities.Local.FirstOrDefault(x =>
                        x.ProductId == product.Id && x.WarehouseId == inv.WarehouseId);

                // No row yet for this product and warehouse: a new one starts at this line's
                // quantity.
                if (iq is null)
                {
                    iq = new InventoryQuantity
                    {
                        ProductId   = product.Id,
                        WarehouseId = inv.WarehouseId,
                        Quantity    = newQty
                    };
                    _db.InventoryQuantities.Add(iq);
                }
                else
                {
                    // An existing row, whether from the database or added for an earlier line,
                    // grows by the line quantity.
                    iq.Quantity += newQty;
                }

                // Record movement.
                _db.InventoryMovements.Add(new InventoryMovement
                {
                    ProductId      = product.Id,
                    WarehouseId    = inv.WarehouseId,
                    MovementType   = MovementType.Purchase,
                    Quantity       = newQty,
                    CostAtMovement = line.UnitCost,
                    ReferenceType  = nameof(PurchaseInvoice),
                    ReferenceId    = inv.Id,
                    MovementDate   = inv.InvoiceDate
                });
            }

            // Payable: purchase increases what we owe the supplier.
            if (supplier.CurrentBalance.CurrencyCode == inv.Total.CurrencyCode)
            {
                // Same currency, so the invoice total is added to the balance; given the check
                // before the transaction, one of these two branches always applies.
                supplier.CurrentBalance += inv.Total;
            }
            else if (supplier.CurrentBalance.IsZero)
            {
                // A zero balance in another currency is replaced outright, so the balance takes on
                // the invoice's currency.
                supplier.CurrentBalance = inv.Total;
            }

            // Status is set last so a later call sees Confirmed and refuses a second confirm,
            // which would add the stock and balance again.
            inv.Status = InvoiceStatus.Confirmed;
            // One save writes the status, cost prices, stock rows, movements and balance; the
            // commit then applies them together.
            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);

            _logger.LogInformation(
                "Purchase {Number} confirmed by {User}: total {Total}.",
                inv.InvoiceNumber, _session.Username, inv.Total);

            return Result.Ok();
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, rolls back the transaction, is logged with the
            // invoice id and becomes a generic failure message.
            await tx.RollbackAsync(ct);
            _logger.LogError(ex, "Confirming purchase {Id} failed.", id);
            return Result.Fail("حدث خطأ أثناء تأكيد الفاتورة.");
        }
    }

    // ─────────────────────── Helpers ────────────────────────

    private async Task<List<string>> ValidateAsync(
        Guid supplierId, Guid warehouseId,
        IReadOnlyList<PurchaseLineRequest> lines,
        CancellationToken ct)
    {
        // Errors accumulate rather than stopping at the first, so one call reports every problem.
        var errors = new List<string>();

        // An empty Guid means nothing was chosen; only a chosen id costs a database existence
        // check, and the warehouse follows the same pattern.
        if (supplierId == Guid.Empty) errors.Add("اختر مورّداً.");
        else if (!await _db.Suppliers.AsNoTracking().AnyAsync(s => s.Id == supplierId, ct))
            errors.Add("المورد المحدد غير موجود.");

        if (warehouseId == Guid.Empty) errors.Add("اختر مخزناً.");
        else if (!await _db.Warehouses.AsNoTracking().AnyAsync(w => w.Id == warehouseId, ct))
            errors.Add("المخزن المحدد غير موجود.");

        if (lines.Count == 0) errors.Add("أضف صنفاً واحداً على الأقل.");

        // Each line error names its 1-based position, so the first line reports as 1; a zero cost
        // passes, and only negative costs fail.
        for (int i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            if (l.ProductId == Guid.Empty) errors.Add($"السطر {i+1}: منتج غير محدد.");
            if (l.Quantity <= 0)           errors.Add($"السطر {i+1}: الكمية يجب أن تكون أكبر من صفر.");
            if (l.UnitCost.Amount < 0)     errors.Add($"السطر {i+1}: سعر التكلفة لا يمكن أن يكون سالباً.");
        }

        return errors;
    }

    /// <summary>
    /// Turns request lines into invoice lines and sums them; the subtotal is returned twice because
    /// the total equals the subtotal when no tax or discount is applied.
    /// </summary>
    private static (Money Subtotal, Money Total, List<PurchaseInvoiceLine> Lines) BuildLines(
        IReadOnlyList<PurchaseLineRequest> requests)
    {
        // Both callers reject empty lists in ValidateAsync before calling, so this throw is not
        // reached from them.
        if (requests.Count == 0) throw new InvalidOperationException("Empty lines.");

        // The first line's currency is used for every line total, line tax and the subtotal, while
        // each line keeps its own UnitCost as given.
        var currency = requests[0].UnitCost.CurrencyCode;
        var subtotal = Money.Zero(currency);
        var lines = new List<PurchaseInvoiceLine>(requests.Count);

        foreach (var l in requests)
        {
            // Example: 4 units at 2.50 give 10.00; lines of 10.00 and 3.00 make a subtotal of
            // 13.00.
            var lineTotal = new Money(l.UnitCost.Amount * l.Quantity, currency);
            lines.Add(new PurchaseInvoiceLine
            {
                ProductId   = l.ProductId,
                Quantity    = l.Quantity,
                UnitCost    = l.UnitCost,
                TaxAmount   = Money.Zero(currency),
                LineTotal   = lineTotal
            });
            subtotal += lineTotal;
        }

        return (subtotal, subtotal, lines);
    }

    private async Task<string> NextInvoiceNumberAsync(CancellationToken ct)
    {
        var year = _clock.UtcNow.Year;
        var prefix = $"P-{year}-";

        // This takes the highest number that already carries this year's prefix, filters
        // included, and adds one. Example: "P-2024-00041" as the highest gives "P-2024-00042". Two
        // drafts created at the same time can read the same number. The year comes from the
        // clock, not from the invoice date.
        var last = await _db.PurchaseInvoices
            .IgnoreQueryFilters()
            .Where(p => p.InvoiceNumber.StartsWith(prefix))
            .MaxAsync(p => p.InvoiceNumber, ct);

        // The maximum is taken on the string, which matches the numeric maximum while every suffix
        // has five digits; the digits after the prefix are parsed, incremented and padded to five,
        // and with no number yet for the year MaxAsync yields null, so numbering starts at 00001.
        return $"{prefix}{(last is null ? 0 : int.Parse(last[prefix.Length..])) + 1:D5}";
    }
}
