using RalteRel.Accounting.Posting;
using RalteRel.Business.Authentication;
using RalteRel.Business.Treasury;
using RalteRel.Core.Abstractions;
using RalteRel.Core.Common;
using RalteRel.Core.Entities.Inventory;
using RalteRel.Core.Entities.Sales;
using RalteRel.Core.Entities.Treasury;
using RalteRel.Core.ValueObjects;
using RalteRel.Data;
using RalteRel.Shared.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace RalteRel.Business.Sales.Returns;

public sealed class ReturnService : IReturnService
{
    private readonly RalteRelDbContext _db;
    private readonly IClock _clock;
    private readonly CurrentUserService _session;
    private readonly IPermissionService _permissions;
    private readonly ITreasuryService _treasury;
    private readonly IPostingService _posting;
    private readonly ILogger<ReturnService> _log;

    public ReturnService(RalteRelDbContext db, IClock clock, CurrentUserService session,
                         IPermissionService permissions, ITreasuryService treasury,
                         IPostingService posting, ILogger<ReturnService> logger)
    {
        _db = db; _clock = clock; _session = session; _permissions = permissions;
        _treasury = treasury; _posting = posting; _log = logger;
    }

    // --------------------------------------------------------------------
    // Shape the original for the dialog
    // --------------------------------------------------------------------

    /// <summary>
    /// Finds a non-draft invoice by <c>InvoiceNumber</c> (or GUID) and computes
    /// each line's <b>returnable</b> quantity = its product's quantity on the invoice − (already-returned
    /// quantity summed over earlier "SaleInvoice" return movements for this invoice), up to the
    /// line's own quantity. Drafts are rejected.
    /// </summary>
    public async Task<ReturnableInvoice?> GetOriginalAsync(string invoiceNumberOrId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(invoiceNumberOrId)) return null;
        var key = invoiceNumberOrId.Trim();

        SaleInvoice? inv = null;
        // A key that parses as a GUID is tried as an id first. If nothing matches, the same key is
        // tried as an invoice number.
        if (Guid.TryParse(key, out var id))
            inv = await _db.SaleInvoices.AsNoTracking()
                .Include(i => i.Customer).Include(i => i.Lines).ThenInclude(l => l.Product)
                .FirstOrDefaultAsync(i => i.Id == id, ct);

        inv ??= await _db.SaleInvoices.AsNoTracking()
            .Include(i => i.Customer).Include(i => i.Lines).ThenInclude(l => l.Product)
            .FirstOrDefaultAsync(i => i.InvoiceNumber == key, ct);

        // Drafts are hidden here just like missing invoices, so the caller cannot tell the two
        // apart.
        if (inv is null || inv.Status == InvoiceStatus.Draft) return null;

        // Already-returned quantities, grouped by product.
        var returned = await _db.InventoryMovements.AsNoTracking()
            .Where(m => m.ReferenceType == "SaleInvoice"
                     && m.ReferenceId == inv.Id
                     && m.MovementType == MovementType.Return)
            .GroupBy(m => m.ProductId)
            .Select(g => new { ProductId = g.Key, Qty = g.Sum(x => (double)x.Quantity) })
            .ToDictionaryAsync(x => x.ProductId, x => (decimal)x.Qty, ct);

        // Returned units are known per product only, so a line can take what its product has left,
        // up to the line's own quantity.
        var sold = inv.Lines.GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity));
        var lines = inv.Lines.Select(l =>
        {
            var done = returned.TryGetValue(l.ProductId, out var d) ? d : 0m;
            var left = Math.Max(0m, Math.Min(l.Quantity, sold[l.ProductId] - done));
            return new ReturnableLine(
                l.Id, l.ProductId, l.Product?.Code ?? "", l.Product?.NameAr ?? "—",
                l.Quantity, done, left, l.UnitPrice, l.LineTotal);
        }).ToList();

        return new ReturnableInvoice(
            inv.Id, inv.InvoiceNumber, inv.InvoiceDate,
            inv.CustomerId, inv.Customer?.NameAr,
            inv.Total, inv.Status, lines);
    }

    // --------------------------------------------------------------------
    // Process
    // --------------------------------------------------------------------

    public async Task<Result<RefundReceipt>> ProcessAsync(ProcessReturnRequest req, CancellationToken ct = default)
    {
        var uid = _session.UserId;
        if (uid is null || !await _permissions.HasPermissionAsync(uid.Value, "Sales.Refund", ct))
            return Result<RefundReceipt>.Fail("ليس لديك صلاحية إرجاع المبيعات.");
        // A custom reason is required only when Other is chosen.
        if (req.Reason == ReturnReason.Other && string.IsNullOrWhiteSpace(req.OtherReason))
            return Result<RefundReceipt>.Fail("اختر سبباً أو اكتب سبباً مخصّصاً.");
        if (req.Lines is null || req.Lines.Count == 0)
            return Result<RefundReceipt>.Fail("اختر بنداً واحداً على الأقل.");

        // We need the invoice with lines + customer.
        var inv = await _db.SaleInvoices
            .Include(i => i.Customer)
            .Include(i => i.Lines).ThenInclude(l => l.Product)
            .FirstOrDefaultAsync(i => i.Id == req.OriginalInvoiceId, ct);
        if (inv is null) return Result<RefundReceipt>.Fail("الفاتورة الأصلية غير موجودة.");
        if (inv.Status == InvoiceStatus.Draft) return Result<RefundReceipt>.Fail("لا يمكن إرجاع مسودة لم تُؤكَّد.");
        if (inv.Status == InvoiceStatus.Returned) return Result<RefundReceipt>.Fail("الفاتورة مرتجَعة بالكامل بالفعل.");

        // Already-returned quantities by product (from prior returns).
        var returnedSoFar = await _db.InventoryMovements
            .Where(m => m.ReferenceType == "SaleInvoice"
                     && m.ReferenceId == inv.Id
                     && m.MovementType == MovementType.Return)
            .GroupBy(m => m.ProductId)
            .Select(g => new { ProductId = g.Key, Qty = g.Sum(x => (double)x.Quantity) })
            .ToDictionaryAsync(x => x.ProductId, x => (decimal)x.Qty, ct);

        // Validate refund target.
        if (req.RefundMethod == RefundMethod.CreditToCustomer && inv.CustomerId is null)
            return Result<RefundReceipt>.Fail("الإرجاع لرصيد العميل يتطلب فاتورة مرتبطة بعميل.");
        if (req.RefundMethod == RefundMethod.CreditToCustomer && inv.Customer is { CurrentBalance: { IsZero: false } balance }
            && !string.Equals(balance.CurrencyCode, inv.Total.CurrencyCode, StringComparison.Ordinal))
            return Result<RefundReceipt>.Fail("عملة رصيد العميل تختلف عن عملة الفاتورة.");

        // Build the per-line computation: for each selected line, find the original
        // line, check the cap, compute the proportional refund value and the movement.
        var refundTotal = Money.Zero(inv.Total.CurrencyCode);
        var movements = new List<InventoryMovement>();
        var processed = new List<(SaleInvoiceLine Line, decimal Qty)>();
        var requestedInThisReturn = new Dictionary<Guid, decimal>();
        var sold = inv.Lines.GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity));
        foreach (var rl in req.Lines)
        {
            // Quantities of zero or less are skipped rather than rejected.
            if (rl.Quantity <= 0) continue;
            var l = inv.Lines.FirstOrDefault(x => x.Id == rl.LineId);
            if (l is null) return Result<RefundReceipt>.Fail("سطر فاتورة غير موجود.");
            // Prior returns and units already taken earlier in this same request are keyed by
            // product, not by line. Without the in-request tally, two request lines for one
            // product could each pass the cap and together exceed it. So the cap is what the
            // product has left on the whole invoice, up to this line's own quantity.
            var done = (returnedSoFar.TryGetValue(l.ProductId, out var d) ? d : 0m)
                     + requestedInThisReturn.GetValueOrDefault(l.ProductId);
            var cap = Math.Min(l.Quantity, sold[l.ProductId] - done);
            if (rl.Quantity > cap)
                return Result<RefundReceipt>.Fail(
                    $"كمية الإرجاع لـ \"{l.Product?.NameAr}\" أكبر من المسموح ({cap}).");

            // Pro rata by unit: what the customer paid for this specific quantity.
            var unitCash = l.Quantity == 0m ? 0m : l.LineTotal.Amount / l.Quantity;
            // Each line rounds to 2 places on its own before summing. Example: a 10.00 line total
            // over 3 units gives 3.333… per unit, so returning 1 unit refunds 3.33 and returning
            // all 3 refunds 10.00.
            var refundAmount = Math.Round(unitCash * rl.Quantity, 2, MidpointRounding.AwayFromZero);
            var value = new Money(refundAmount, inv.Total.CurrencyCode);
            refundTotal += value;

            // Reverse movement: comes back at its original recorded cost (COGS).
            movements.Add(new InventoryMovement
            {
                ProductId = l.ProductId,
                WarehouseId = inv.WarehouseId,
                MovementType = MovementType.Return,
                Quantity = rl.Quantity,
                CostAtMovement = l.CostAtSale.IsZero ? l.UnitPrice : l.CostAtSale,
                ReferenceType = "SaleInvoice",
                ReferenceId = inv.Id,
                MovementDate = _clock.UtcNow,
                Notes = ReasonLabel(req),
            });
            processed.Add((l, rl.Quantity));
            requestedInThisReturn[l.ProductId] = requestedInThisReturn.GetValueOrDefault(l.ProductId) + rl.Quantity;
        }
        // This also catches requests whose lines all had quantity zero or less. Those are skipped
        // above, which leaves the total at zero.
        if (refundTotal.Amount <= 0m) return Result<RefundReceipt>.Fail("إجمالي المبلغ المستحق للإرجاع صفر.");

        // Stock, movements, the payment, the customer balance and the invoice note are all saved
        // in this one transaction. A failure anywhere rolls back all of them.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            // 1) Restock.
            foreach (var mv in movements)
            {
                // Quantities are tracked per product and warehouse. A missing row is created
                // holding just the returned amount; a row created for an earlier line is found
                // among the unsaved ones.
                var q = _db.InventoryQuantities.Local.FirstOrDefault(x => x.ProductId == mv.ProductId && x.WarehouseId == mv.WarehouseId)
                    ?? await _db.InventoryQuantities.FirstOrDefaultAsync(x =>
                    x.ProductId == mv.ProductId && x.WarehouseId == mv.WarehouseId, ct);
                if (q is null)
                {
                    q = new InventoryQuantity { ProductId = mv.ProductId, WarehouseId = mv.WarehouseId, Quantity = mv.Quantity };
                    _db.InventoryQuantities.Add(q);
                }
                else q.Quantity += mv.Quantity;
                _db.InventoryMovements.Add(mv);
            }

            // 2) Payment voucher.
            var paymentNo = await NextRefundNumberAsync(ct);
            _db.Payments.Add(new Payment
            {
                PaymentNumber = paymentNo,
                PaymentDate = _clock.UtcNow,
                PaymentType = PaymentType.Refund,
                PaymentMethod = req.RefundMethod == RefundMethod.Cash ? PaymentMethod.Cash : PaymentMethod.Credit,
                CustomerId = inv.CustomerId,
                Amount = refundTotal,
                ReferenceInvoiceId = inv.Id,
                Notes = ReasonLabel(req),
            });

            // 3) Treasury effect — only real cash goes through the cashier drawer.
            if (req.RefundMethod == RefundMethod.Cash)
            {
                _treasury.StageRecord(CashDirection.Out, CashSource.Refund,
                    refundTotal, "SaleInvoice", inv.Id, null, $"إرجاع #{paymentNo} على فاتورة {inv.InvoiceNumber}");
            }
            if (req.RefundMethod == RefundMethod.CreditToCustomer && inv.Customer is not null)
            {
                // Credit back to the customer's account — only the account balance moves.
                // If currencies differ, the balance is only set when it is still zero.
                if (string.Equals(inv.Customer.CurrentBalance.CurrencyCode, refundTotal.CurrencyCode, StringComparison.Ordinal))
                    inv.Customer.CurrentBalance -= refundTotal;
                else if (inv.Customer.CurrentBalance.IsZero)
                    inv.Customer.CurrentBalance = new Money(-refundTotal.Amount, refundTotal.CurrencyCode);
            }

            // 4) Compute full vs partial BEFORE persisting.
            var totalReturnedAfter = processed
                .GroupBy(t => t.Line.ProductId)
                .ToDictionary(g => g.Key, g => g.Sum(t => t.Qty));
            // An invoice counts as fully returned only when every line's product reaches its
            // quantity. Returned units are pooled per product, so a product on two lines is
            // measured against the quantity of both lines together.
            var fullyReturned = inv.Lines.All(l =>
            {
                var before = returnedSoFar.GetValueOrDefault(l.ProductId);
                var after = totalReturnedAfter.GetValueOrDefault(l.ProductId);
                return before + after >= sold[l.ProductId];
            });
            if (fullyReturned) inv.Status = InvoiceStatus.Returned;
            // partial → invoice status unchanged; the Notes trail records each return.
            inv.Notes = AppendNote(inv.Notes, $"إرجاع {refundTotal.Amount:N2} ({(req.RefundMethod==RefundMethod.Cash?"نقدي":"رصيد عميل")}) — {ReasonLabel(req)}");

            // 5) GL posting (proportional if partial).
            var costRefunded = new Money(movements.Sum(m => m.Quantity * m.CostAtMovement.Amount), inv.Total.CurrencyCode);
            var posted = await _posting.PostReturnAsync(inv, refundTotal, costRefunded, req.RefundMethod, paymentNo, ct);
            // A failed ledger posting is only logged. The return is still saved and committed
            // without it.
            if (!posted.Success)
                _log.LogWarning("Return {Payment} GL posting failed: {Errors}", paymentNo, string.Join(" · ", posted.Errors));

            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);

            _log.LogInformation("Return {Payment} processed by {User} for invoice {Invoice}: refund {Amount} ({Method}); full={Full}.",
                paymentNo, _session.Username, inv.InvoiceNumber, refundTotal, req.RefundMethod, fullyReturned);
            return Result<RefundReceipt>.Ok(new RefundReceipt(inv.Id, inv.InvoiceNumber, paymentNo, refundTotal, req.RefundMethod, fullyReturned));
        }
        catch (Exception ex)
        {
            await tx.RollbackAsync(ct);
            _log.LogError(ex, "Return for invoice {Id} failed.", req.OriginalInvoiceId);
            return Result<RefundReceipt>.Fail("حدث خطأ أثناء معالجة الإرجاع.");
        }
    }

    // --------------------------------------------------------------------
    // Helpers
    // --------------------------------------------------------------------
    private async Task<string> NextRefundNumberAsync(CancellationToken ct)
    {
        var year = _clock.UtcNow.Year;
        var prefix = $"RFD-{year}-";
        // The highest number includes query-filtered rows so that filtered payments still use up
        // their numbers. The sequence is per UTC year, for example the refund after 00003 gets
        // the suffix 00004.
        var last = await _db.Payments.IgnoreQueryFilters()
            .Where(p => p.PaymentNumber.StartsWith(prefix)).MaxAsync(p => (string?)p.PaymentNumber, ct);
        return $"{prefix}{(last is null ? 0 : int.Parse(last[prefix.Length..])) + 1:D5}";
    }

    /// <summary>
    /// Other uses the trimmed custom text when one is given.
    /// </summary>
    private static string ReasonLabel(ProcessReturnRequest req) => req.Reason switch
    {
        ReturnReason.Damaged        => "تالف",
        ReturnReason.WrongProduct   => "خطأ في المنتج",
        ReturnReason.WrongQuantity  => "خطأ في الكمية",
        ReturnReason.CustomerRequest=> "طلب العميل",
        ReturnReason.Other          => string.IsNullOrWhiteSpace(req.OtherReason) ? "أخرى" : req.OtherReason!.Trim(),
        _ => "أخرى",
    };

    private static string AppendNote(string? existing, string snippet)
    {
        var add = "[إرجاع] " + snippet;
        // Each return is added to the invoice notes after a " | " separator.
        return string.IsNullOrEmpty(existing) ? add : existing + " | " + add;
    }
}
