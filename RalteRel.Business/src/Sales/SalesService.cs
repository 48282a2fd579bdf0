/*
 * Runs a point-of-sale invoice from draft through confirmation or void, all through one EF Core
 * context. Drafts start with zero totals. Each line or discount edit reloads the tracked draft,
 * changes it, reruns ApplyComputedTotals through PricingEngine, saves, and returns a freshly read
 * untracked InvoiceDto. ConfirmAsync recomputes the totals and checks the tendered payments. Then,
 * in one database transaction, it takes stock out, records payments and drawer cash, sets the
 * payment status, adds customer credit and loyalty points, and asks the posting service for a
 * journal entry. VoidAsync undoes those effects for a confirmed sale, or deletes a draft outright.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using RalteRel.Accounting;
using RalteRel.Accounting.Posting;
using RalteRel.Business.Authentication;
using RalteRel.Business.Treasury;
using RalteRel.Core.Abstractions;
using RalteRel.Core.Common;
using RalteRel.Core.Entities;
using RalteRel.Core.Entities.Catalog;
using RalteRel.Core.Entities.Inventory;
using RalteRel.Core.Entities.Marketing;
using RalteRel.Core.Entities.Parties;
using RalteRel.Core.Entities.Sales;
using RalteRel.Core.Entities.Treasury;
using RalteRel.Core.ValueObjects;
using RalteRel.Data;
using RalteRel.Shared.Enums;

namespace RalteRel.Business.Sales;

/// <summary>
/// Public operations report expected business failures through Result.Fail with a user-facing
/// message instead of throwing. GetSuspendedAsync is the exception and returns a plain list.
/// </summary>
public sealed class SalesService : ISalesService
{
    /// <summary>Loyalty earn rate passed to PricingEngine.ComputeLoyaltyPoints for the confirmed invoice total.</summary>
    private const decimal LoyaltyEarnRate = 10m;

    private readonly RalteRelDbContext _db;
    private readonly IClock _clock;
    /// <summary>
    /// Supplies the acting user's id, used as the draft's cashier and for the void permission
    /// check, and the username written to logs.
    /// </summary>
    private readonly CurrentUserService _session;
    private readonly IPermissionService _permissions;
    /// <summary>
    /// The treasury, posting and journaling services are only called inside the ConfirmAsync and
    /// VoidAsync transactions. Drawer cash goes to the treasury, and the sale's journal entry is
    /// posted through _posting and reversed through _journaling.
    /// </summary>
    private readonly ITreasuryService _treasury;
    private readonly IPostingService _posting;
    private readonly IJournalingService _journaling;
    private readonly ILogger<SalesService> _logger;

    public SalesService(
        RalteRelDbContext db,
        IClock clock,
        CurrentUserService session,
        IPermissionService permissions,
        ITreasuryService treasury,
        IPostingService posting,
        IJournalingService journaling,
        ILogger<SalesService> logger)
    {
        _db = db;
        _clock = clock;
        _session = session;
        _permissions = permissions;
        _treasury = treasury;
        _posting = posting;
        _journaling = journaling;
        _logger = logger;
    }

    /// <summary>
    /// Checks the warehouse and the optional customer, then saves an empty draft at once so it gets
    /// an id and an invoice number. A null CustomerId makes an anonymous sale. Every money field
    /// starts at zero in the settings currency and is filled in by later recomputes.
    /// </summary>
    public async Task<Result<Guid>> CreateDraftAsync(CreateInvoiceRequest req, CancellationToken ct = default)
    {
        if (req.WarehouseId == Guid.Empty)
            return Result<Guid>.Fail("اختر المخزن.");

        if (!await _db.Warehouses.AsNoTracking().AnyAsync(w => w.Id == req.WarehouseId, ct))
            return Result<Guid>.Fail("المخزن المحدد غير موجود.");

        if (req.CustomerId is Guid cid &&
            !await _db.Customers.AsNoTracking().AnyAsync(c => c.Id == cid, ct))
            return Result<Guid>.Fail("العميل غير موجود.");

        var settings = await LoadSettingsAsync(ct);
        var currency = settings.CurrencyCode;
        var zero = Money.Zero(currency);

        // InvoiceDate is set now but rewritten at confirmation. CashierId falls back to Guid.Empty
        // when no user id is available.
        var invoice = new SaleInvoice
        {
            InvoiceNumber = await NextInvoiceNumberAsync(ct),
            InvoiceDate = _clock.UtcNow,
            CustomerId = req.CustomerId,
            CashierId = _session.UserId ?? Guid.Empty,
            WarehouseId = req.WarehouseId,
            Subtotal = zero,
            TaxAmount = zero,
            DiscountAmount = zero,
            Total = zero,
            PaymentStatus = PaymentStatus.Pending, // refined at Confirm
            Status = InvoiceStatus.Draft,
            Notes = req.Notes
        };

        _db.SaleInvoices.Add(invoice);
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Sale draft {Number} created by {User}.", invoice.InvoiceNumber, _session.Username);
        return Result<Guid>.Ok(invoice.Id);
    }

    /// <summary>
    /// Returns the invoice whatever its status. ResumeAsync is the one that insists on Draft.
    /// </summary>
    public async Task<Result<InvoiceDto>> GetDraftAsync(Guid id, CancellationToken ct = default)
    {
        var dto = await LoadInvoiceDtoAsync(id, ct);
        return dto is null ? Result<InvoiceDto>.Fail("الفاتورة غير موجودة.") : Result<InvoiceDto>.Ok(dto);
    }

    /// <summary>
    /// Rejects non-positive quantities and finds the product by id, barcode or code. The line is
    /// priced at the override's amount or else the product's sale price, in the settings currency.
    /// </summary>
    public async Task<Result<InvoiceDto>> AddLineAsync(Guid invoiceId, AddLineRequest line, CancellationToken ct = default)
    {
        var inv = await LoadDraftAsync(invoiceId, ct);
        if (inv is null) return Result<InvoiceDto>.Fail("الفاتورة غير موجودة أو ليست مسودة.");

        if (line.Quantity <= 0)
            return Result<InvoiceDto>.Fail("الكمية يجب أن تكون أكبر من صفر.");

        var product = await ResolveProductAsync(line.ProductId, line.Barcode, line.Code, ct);
        if (product is null)
            return Result<InvoiceDto>.Fail("لم يتم العثور على المنتج.");

        var settings = await LoadSettingsAsync(ct);
        var currency = settings.CurrencyCode;

        // Only the Amount of either source is taken, so a price held in another currency keeps its
        // number and takes the settings currency code without conversion.
        var unit = new Money(
            (line.UnitPriceOverride ?? product.SalePrice).Amount,
            currency);

        // One line per product per invoice — re-adding increases quantity.
        var existing = inv.Lines.FirstOrDefault(l => l.ProductId == product.Id);
        // Example: the product is already on the draft with quantity 2 and is added again with 3.
        // That leaves one line of 5 at the latest unit price, and the line's discount is kept as
        // it was.
        if (existing is not null)
        {
            existing.Quantity += line.Quantity;
            existing.UnitPrice = unit;
        }
        else
        {
            // DisplayOrder is the line count before the add, so a new line sorts after the
            // existing ones in LoadInvoiceDtoAsync. Its tax and total stay zero until
            // RecomputeAndSaveAsync runs below.
            _db.SaleInvoiceLines.Add(new SaleInvoiceLine
            {
                SaleInvoiceId = inv.Id,
                ProductId = product.Id,
                Quantity = line.Quantity,
                UnitPrice = unit,
                DiscountAmount = Money.Zero(currency),
                TaxAmount = Money.Zero(currency),
                CostAtSale = Money.Zero(currency), // snapshotted at Confirm
                LineTotal = Money.Zero(currency),
                DisplayOrder = inv.Lines.Count
            });
        }

        // Recomputes and saves the line and header totals, then rereads the invoice untracked so
        // the caller sees what was stored.
        await RecomputeAndSaveAsync(inv, settings.TaxRate, ct);
        return Result<InvoiceDto>.Ok((await LoadInvoiceDtoAsync(inv.Id, ct))!);
    }

    /// <summary>
    /// Both request fields are optional and a null one leaves that value unchanged. A request with
    /// neither still triggers a recompute and save.
    /// </summary>
    public async Task<Result<InvoiceDto>> UpdateLineAsync(
        Guid invoiceId,
        Guid lineId,
        UpdateLineRequest req,
        CancellationToken ct = default)
    {
        var inv = await LoadDraftAsync(invoiceId, ct);
        if (inv is null) return Result<InvoiceDto>.Fail("الفاتورة غير موجودة أو ليست مسودة.");

        var line = inv.Lines.FirstOrDefault(l => l.Id == lineId);
        if (line is null) return Result<InvoiceDto>.Fail("سطر الفاتورة غير موجود.");

        if (req.Quantity is { } qty)
        {
            if (qty <= 0) return Result<InvoiceDto>.Fail("الكمية يجب أن تكون أكبر من صفر.");
            line.Quantity = qty;
        }
        if (req.UnitPriceOverride is { } price)
        {
            if (price.Amount < 0) return Result<InvoiceDto>.Fail("السعر لا يمكن أن يكون سالباً.");
            // As in AddLine, only the amount of an override is used; the line keeps its currency.
            line.UnitPrice = new Money(price.Amount, line.UnitPrice.CurrencyCode);
        }

        var settings = await LoadSettingsAsync(ct);
        await RecomputeAndSaveAsync(inv, settings.TaxRate, ct);
        return Result<InvoiceDto>.Ok((await LoadInvoiceDtoAsync(inv.Id, ct))!);
    }

    public async Task<Result<InvoiceDto>> RemoveLineAsync(Guid invoiceId, Guid lineId, CancellationToken ct = default)
    {
        var inv = await LoadDraftAsync(invoiceId, ct);
        if (inv is null) return Result<InvoiceDto>.Fail("الفاتورة غير موجودة أو ليست مسودة.");

        var line = inv.Lines.FirstOrDefault(l => l.Id == lineId);
        if (line is null) return Result<InvoiceDto>.Fail("سطر الفاتورة غير موجود.");

        // Removing from the DbSet deletes the row on save. Removing it from inv.Lines as well
        // keeps ApplyComputedTotals from counting the line before that save.
        _db.SaleInvoiceLines.Remove(line);
        inv.Lines.Remove(line);

        var settings = await LoadSettingsAsync(ct);
        await RecomputeAndSaveAsync(inv, settings.TaxRate, ct);
        return Result<InvoiceDto>.Ok((await LoadInvoiceDtoAsync(inv.Id, ct))!);
    }

    /// <summary>
    /// Sets the invoice-level discount. It replaces any earlier invoice discount rather than adding
    /// to it, while line discounts stay on their lines.
    /// </summary>
    public async Task<Result<InvoiceDto>> ApplyDiscountAsync(
        Guid invoiceId,
        DiscountRequest req,
        CancellationToken ct = default)
    {
        var inv = await LoadDraftAsync(invoiceId, ct);
        if (inv is null) return Result<InvoiceDto>.Fail("الفاتورة غير موجودة أو ليست مسودة.");

        var settings = await LoadSettingsAsync(ct);
        var taxRate = settings.TaxRate;
        // The discount base is the sum of each line's Net as PricingEngine.ComputeLine returns it
        // at the current tax rate, not the stored Subtotal.
        var lineNetTotal = inv.Lines
            .Select(l => PricingEngine.ComputeLine(l.Quantity, l.UnitPrice, l.DiscountAmount, taxRate))
            .ToList()
            .Aggregate(Money.Zero(settings.CurrencyCode), (acc, lt) => acc + lt.Net);

        var discount = PricingEngine.ResolveDiscount(req, lineNetTotal);

        inv.DiscountAmount = discount;
        // Only a non-blank reason is appended to Notes under the discount label, and each
        // application appends another tagged entry.
        inv.Notes = AppendNote(inv.Notes, req.Reason, "خصم");

        await RecomputeAndSaveAsync(inv, taxRate, ct);
        return Result<InvoiceDto>.Ok((await LoadInvoiceDtoAsync(inv.Id, ct))!);
    }

    public async Task<Result<InvoiceDto>> ApplyLineDiscountAsync(
        Guid invoiceId,
        Guid lineId,
        DiscountRequest req,
        CancellationToken ct = default)
    {
        var inv = await LoadDraftAsync(invoiceId, ct);
        if (inv is null) return Result<InvoiceDto>.Fail("الفاتورة غير موجودة أو ليست مسودة.");

        var line = inv.Lines.FirstOrDefault(l => l.Id == lineId);
        if (line is null) return Result<InvoiceDto>.Fail("سطر الفاتورة غير موجود.");

        var settings = await LoadSettingsAsync(ct);
        // The base is unit price times quantity before any discount, so a new line discount
        // replaces the old one instead of stacking. Example: 3 × 20 gives ResolveDiscount a base
        // of 60.
        var gross = new Money(line.UnitPrice.Amount * line.Quantity, line.UnitPrice.CurrencyCode);
        line.DiscountAmount = PricingEngine.ResolveDiscount(req, gross);

        await RecomputeAndSaveAsync(inv, settings.TaxRate, ct);
        return Result<InvoiceDto>.Ok((await LoadInvoiceDtoAsync(inv.Id, ct))!);
    }

    /// <summary>
    /// All checks run before the transaction: the invoice must be a draft with lines, and the
    /// tendered total must cover the recomputed total. A credit payment also needs a customer whose
    /// non-zero balance is in the sale currency. Every change after that is written by one
    /// SaveChangesAsync and committed together.
    /// </summary>
    public async Task<Result<InvoiceConfirmedResult>> ConfirmAsync(
        Guid invoiceId,
        IReadOnlyList<PaymentRequest> payments,
        CancellationToken ct = default)
    {
        // Loaded tracked, with lines, products and customer, because stock, line costs, balance
        // and points are all changed on these entities.
        var inv = await _db.SaleInvoices
            .Include(i => i.Lines).ThenInclude(l => l.Product)
            .Include(i => i.Customer)
            .FirstOrDefaultAsync(i => i.Id == invoiceId, ct);

        if (inv is null) return Result<InvoiceConfirmedResult>.Fail("الفاتورة غير موجودة.");
        if (inv.Status != InvoiceStatus.Draft)
            return Result<InvoiceConfirmedResult>.Fail("الفاتورة ليست في حالة مسودة.");
        if (inv.Lines.Count == 0)
            return Result<InvoiceConfirmedResult>.Fail("لا يمكن تأكيد فاتورة بدون أصناف.");

        var settings = await LoadSettingsAsync(ct);
        var currency = settings.CurrencyCode;

        // Totals are recomputed in memory from the current lines so the payment check uses fresh
        // figures. They are saved with everything else at the single save below.
        ApplyComputedTotals(inv, settings.TaxRate);

        // SumPayments throws when a positive payment is in another currency. Because this runs
        // before the try block, that exception leaves ConfirmAsync rather than becoming a Fail
        // result.
        var paid = SumPayments(payments, currency);
        // Credit payments count toward the amount paid, so a sale may be settled wholly or partly
        // on credit. Example: a total of 100 with cash 40 and credit 60 passes.
        if (paid.Amount < inv.Total.Amount)
        {
            return Result<InvoiceConfirmedResult>.Fail(
                $"المبلغ المدفوع ({paid.Amount:0.##}) أقل من إجمالي الفاتورة ({inv.Total.Amount:0.##}).");
        }

        var hasCredit = payments.Any(p => p.Method == PaymentMethod.Credit);
        if (hasCredit && inv.CustomerId is null)
            return Result<InvoiceConfirmedResult>.Fail("الدفع الآجل يتطلب اختيار عميل.");
        // A zero balance in any currency is accepted here, because step 3b gives it the sale
        // currency.
        if (hasCredit && inv.Customer is { CurrentBalance: { IsZero: false } balance }
            && !string.Equals(balance.CurrencyCode, currency, StringComparison.Ordinal))
            return Result<InvoiceConfirmedResult>.Fail("عملة رصيد العميل تختلف عن عملة الفاتورة.");

        // Any exception inside the block rolls the transaction back. The early return for a
        // missing product leaves the transaction uncommitted, and disposing it discards the work.
        await using var transaction = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            // 1) Stock out + COGS snapshot per line.
            foreach (var line in inv.Lines)
            {
                // The product is normally already included. This lookup covers a line whose
                // product navigation did not load.
                var product = line.Product ?? await _db.Products.FirstOrDefaultAsync(p => p.Id == line.ProductId, ct);
                if (product is null)
                {
                    return Result<InvoiceConfirmedResult>.Fail(
                        $"المنتج {line.ProductId} غير موجود.");
                }

                // A row added for an earlier line of the same product is still unsaved, so it is
                // looked for among the tracked rows first.
                var stock = _db.InventoryQuantities.Local.FirstOrDefault(x => x.ProductId == line.ProductId && x.WarehouseId == inv.WarehouseId)
                    ?? await _db.InventoryQuantities.FirstOrDefaultAsync(
                    x => x.ProductId == line.ProductId && x.WarehouseId == inv.WarehouseId, ct);

                // Stock can go below zero. A missing row is created with the negative quantity
                // sold, and an existing row is reduced with no floor.
                if (stock is null)
                {
                    stock = new InventoryQuantity
                    {
                        ProductId = line.ProductId,
                        WarehouseId = inv.WarehouseId,
                        Quantity = -line.Quantity
                    };
                    _db.InventoryQuantities.Add(stock);
                }
                else
                {
                    stock.Quantity -= line.Quantity;
                }

                // CostAtSale freezes the product's current cost. That cost is used for the
                // movement and later for the COGS total passed to posting.
                var cost = product.CostPrice;
                line.CostAtSale = cost;

                // A sale movement has a negative quantity. VoidAsync writes a positive Return
                // movement under the same ReferenceType and ReferenceId, and that pair is also
                // what VoidAsync checks for earlier returns.
                _db.InventoryMovements.Add(new InventoryMovement
                {
                    ProductId = line.ProductId,
                    WarehouseId = inv.WarehouseId,
                    MovementType = MovementType.Sale,
                    Quantity = -line.Quantity,
                    CostAtMovement = cost,
                    ReferenceType = "SaleInvoice",
                    ReferenceId = inv.Id,
                    MovementDate = _clock.UtcNow
                });
            }

            // 2) Payments + treasury. The change is handed back out of the cash tendered, so the
            // cash payments, the drawer and the journal entry record the cash kept.
            var changeDue = paid.Amount - inv.Total.Amount;
            // Change is taken from the cash payments in order, each giving back at most its own
            // amount. Example: total 95 with cash 20 and cash 100 tenders 120, so 25 is due; the
            // first cash drops to 0 and the second to 95. Non-cash payments keep their full
            // amounts.
            payments = payments.Select(p =>
            {
                var back = p.Method == PaymentMethod.Cash ? Math.Clamp(changeDue, 0m, Math.Max(0m, p.Amount.Amount)) : 0m;
                changeDue -= back;
                return back == 0m ? p : p with { Amount = new Money(p.Amount.Amount - back, currency) };
            }).ToList();
            // Returns the highest payment number used this year, and the loop pre-increments it,
            // so the payments of one sale get consecutive numbers.
            var seq = await NextPaymentSequenceAsync(_clock.UtcNow.Year, ct);
            foreach (var p in payments)
            {
                // A payment left at zero or below gets no Payment row, including a cash payment
                // fully handed back as change.
                if (p.Amount.Amount <= 0) continue;

                var payment = new Payment
                {
                    PaymentNumber = $"PAY-{_clock.UtcNow.Year}-{++seq:D6}",
                    PaymentDate = _clock.UtcNow,
                    PaymentType = PaymentType.CustomerPayment,
                    PaymentMethod = p.Method,
                    CustomerId = inv.CustomerId,
                    SupplierId = null,
                    Amount = new Money(p.Amount.Amount, currency),
                    ReferenceInvoiceId = inv.Id,
                    Notes = p.Reference
                };
                _db.Payments.Add(payment);

                // Only cash reaches the drawer, recorded as money in and after change has been
                // taken out.
                if (p.Method == PaymentMethod.Cash)
                {
                    _treasury.StageRecord(
                        CashDirection.In,
                        CashSource.Sale,
                        payment.Amount,
                        nameof(SaleInvoice),
                        inv.Id,
                        null,
                        $"بيع #{inv.InvoiceNumber}");
                }
            }

            // 3) Payment status: any credit portion makes it at least partial. The amount settled
            // leaves the credit part and the change out.
            inv.PaymentStatus = !hasCredit
                ? PaymentStatus.Paid
                : (payments.Where(p => p.Method != PaymentMethod.Credit && p.Amount.Amount > 0).Sum(p => p.Amount.Amount) >= inv.Total.Amount
                    ? PaymentStatus.Paid : PaymentStatus.PartiallyPaid);

            // 3b) Credit sale → the unpaid balance becomes a receivable on the customer's account.
            if (inv.Customer is { } custForBalance && hasCredit)
            {
                // Every credit request's amount is summed here. VoidAsync later subtracts the
                // credit Payment rows saved by this method.
                var creditAmount = payments.Where(p => p.Method == PaymentMethod.Credit).Sum(p => p.Amount.Amount);
                // The receivable is added only when the balance is in the sale currency, or when
                // it is zero and can take that currency. A non-zero balance in another currency was
                // refused before the transaction.
                if (string.Equals(custForBalance.CurrentBalance.CurrencyCode, currency, StringComparison.Ordinal))
                    custForBalance.CurrentBalance += new Money(creditAmount, currency);
                else if (custForBalance.CurrentBalance.IsZero)
                    custForBalance.CurrentBalance = new Money(creditAmount, currency);
            }

            // 4) Loyalty points earned on the invoice total (none for anonymous sales).
            var pointsEarned = 0;
            // Anonymous sales earn nothing. Points come from PricingEngine for the recomputed
            // total at LoyaltyEarnRate, and only a positive result is added and recorded as an
            // Earn transaction, which VoidAsync finds by invoice id.
            if (inv.Customer is { } customer)
            {
                pointsEarned = PricingEngine.ComputeLoyaltyPoints(inv.Total, LoyaltyEarnRate);
                if (pointsEarned > 0)
                {
                    customer.LoyaltyPoints += pointsEarned;
                    _db.LoyaltyPointsTransactions.Add(new LoyaltyPointsTransaction
                    {
                        CustomerId = customer.Id,
                        TransactionType = LoyaltyTransactionType.Earn,
                        Points = pointsEarned,
                        ReferenceInvoiceId = inv.Id,
                        Description = $"شراء فاتورة {inv.InvoiceNumber}"
                    });
                }
            }

            // 5) Finalise invoice header.
            inv.Status = InvoiceStatus.Confirmed;
            // The invoice date moves to the confirmation time, replacing the draft's creation
            // time.
            inv.InvoiceDate = _clock.UtcNow;

            // 5b) One balanced journal entry for the whole sale.
            var byMethod = payments
                .Where(p => p.Amount.Amount > 0)
                .GroupBy(p => p.Method)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.Amount.Amount));
            // Example: lines of 4 at cost 3 and 1 at cost 10 give a COGS of 22. byMethod holds
            // only positive, post-change amounts per method, so its cash figure matches what was
            // staged for the drawer.
            var cogsTotal = inv.Lines.Sum(l => l.CostAtSale.Amount * l.Quantity);

            // Called before the save and inside the same transaction. A failed result does not
            // stop the confirmation.
            var posted = await _posting.PostSaleAsync(inv, byMethod, cogsTotal, ct);
            if (!posted.Success)
            {
                // Posting is best-effort here: an unbalanced/failed entry must not strand the cashier.
                _logger.LogWarning("Sale {Invoice} GL posting failed: {Errors}", inv.InvoiceNumber, string.Join(" · ", posted.Errors));
            }

            // This single save writes the stock, movements, payments, invoice status and totals,
            // customer balance and points.
            await _db.SaveChangesAsync(ct);

            await transaction.CommitAsync(ct);
            // Change is worked out from the original tendered total, not the reduced payment
            // amounts. Example: 120 tendered against 95 gives 25.
            var change = new Money(Math.Max(0m, paid.Amount - inv.Total.Amount), currency);
            // Read after the commit so the returned DTO reflects the saved rows.
            var dto = await LoadInvoiceDtoAsync(inv.Id, ct);
            _logger.LogInformation(
                "Sale {Number} confirmed by {User}: total {Total}, paid {Paid}, change {Change}, points {Points}.",
                inv.InvoiceNumber, _session.Username, inv.Total, paid, change, pointsEarned);

            return Result<InvoiceConfirmedResult>.Ok(new InvoiceConfirmedResult(dto!, paid, change, pointsEarned));
        }
        catch (Exception ex)
        {
            // The exception is logged with the invoice id, and the caller only gets a generic
            // failure message.
            await transaction.RollbackAsync(ct);
            _logger.LogError(ex, "Confirming sale {Id} failed.", invoiceId);
            return Result<InvoiceConfirmedResult>.Fail("حدث خطأ أثناء تأكيد الفاتورة.");
        }
    }

    /// <summary>
    /// Suspension does not change Status; the draft is saved as it is. A non-blank tag is put in
    /// front of Notes with the suspend marker. Example: tag T on empty notes leaves the marker and
    /// T, because the trailing separator is trimmed.
    /// </summary>
    public async Task<Result> SuspendAsync(Guid invoiceId, string? tag, CancellationToken ct = default)
    {
        var inv = await LoadDraftAsync(invoiceId, ct);
        if (inv is null) return Result.Fail("الفاتورة غير موجودة أو ليست مسودة.");

        // Drafts stay in the table — suspension is a flag in Notes so it survives restarts.
        if (!string.IsNullOrWhiteSpace(tag))
            inv.Notes = ($"[علّق] {tag} | " + (inv.Notes ?? string.Empty)).TrimEnd(' ', '|');
        await _db.SaveChangesAsync(ct);
        return Result.Ok();
    }

    /// <summary>
    /// Lists every draft, tagged or not, newest created first. Each entry has its last update time,
    /// customer name, line count and stored total, and the suspend marker in Notes plays no part in
    /// the filter.
    /// </summary>
    public async Task<IReadOnlyList<SuspendedInvoice>> GetSuspendedAsync(CancellationToken ct = default)
    {
        return await _db.SaleInvoices
            .AsNoTracking()
            .Include(i => i.Customer)
            .Where(i => i.Status == InvoiceStatus.Draft)
            .OrderByDescending(i => i.CreatedAt)
            .Select(i => new SuspendedInvoice(
                i.Id,
                i.InvoiceNumber,
                i.UpdatedAt ?? i.CreatedAt,
                i.Customer != null ? i.Customer.NameAr : null,
                i.Lines.Count,
                i.Total))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Only reads. It returns the draft's DTO and changes nothing, failing for a missing or
    /// non-draft invoice.
    /// </summary>
    public async Task<Result<InvoiceDto>> ResumeAsync(Guid invoiceId, CancellationToken ct = default)
    {
        var dto = await LoadInvoiceDtoAsync(invoiceId, ct);
        if (dto is null || dto.Status != InvoiceStatus.Draft)
            return Result<InvoiceDto>.Fail("الفاتورة غير موجودة أو ليست مسودة.");

        return Result<InvoiceDto>.Ok(dto);
    }

    /// <summary>
    /// Voiding requires the Sales.Void permission and a non-blank reason. Confirmed sales get their
    /// stock, payments, drawer cash, customer credit, points and journal entry undone in one
    /// transaction.
    /// </summary>
    public async Task<Result> VoidAsync(Guid invoiceId, string reason, CancellationToken ct = default)
    {
        // The user must have an id and hold the void permission, and this is checked before the
        // reason.
        var userId = _session.UserId;
        if (userId is not Guid uid || !await _permissions.HasPermissionAsync(uid, "Sales.Void", ct))
            return Result.Fail("ليس لديك صلاحية إلغاء الفاتورة.");
        if (string.IsNullOrWhiteSpace(reason))
            return Result.Fail("سبب الإلغاء مطلوب.");

        var inv = await _db.SaleInvoices.Include(i => i.Customer).FirstOrDefaultAsync(i => i.Id == invoiceId, ct);
        if (inv is null) return Result.Fail("الفاتورة غير موجودة.");

        // A draft still needs the permission and a reason, though the reason is not kept because
        // the row is deleted.
        if (inv.Status == InvoiceStatus.Draft)
        {
            // Nothing was touched beyond the draft itself — just remove it.
            _db.SaleInvoices.Remove(inv);
            await _db.SaveChangesAsync(ct);
            return Result.Ok();
        }

        // A cancelled invoice stays as a record and cannot be voided a second time.
        if (inv.Status == InvoiceStatus.Cancelled)
            return Result.Fail("الفاتورة ملغاة بالفعل.");
        // A returned part was already restocked and refunded; voiding would give it back twice.
        if (await _db.InventoryMovements.AnyAsync(m => m.ReferenceType == "SaleInvoice" && m.ReferenceId == inv.Id && m.MovementType == MovementType.Return, ct))
            return Result.Fail("لا يمكن إلغاء فاتورة عليها مرتجع.");

        // All undo steps share one transaction and one save. An exception rolls them back and
        // returns a generic failure.
        await using var transaction = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            // The lines are loaded separately because the invoice was loaded without them. Each
            // line's CostAtSale from confirmation becomes the cost of its return movement.
            var lines = await _db.SaleInvoiceLines
                .Where(l => l.SaleInvoiceId == inv.Id)
                .ToListAsync(ct);

            foreach (var l in lines)
            {
                var stock = await _db.InventoryQuantities.FirstOrDefaultAsync(
                    x => x.ProductId == l.ProductId && x.WarehouseId == inv.WarehouseId, ct);

                // Mirrors confirmation: a missing stock row is created with the returned quantity,
                // and an existing one is increased by it.
                if (stock is null)
                {
                    _db.InventoryQuantities.Add(new InventoryQuantity
                    {
                        ProductId = l.ProductId,
                        WarehouseId = inv.WarehouseId,
                        Quantity = l.Quantity
                    });
                }
                else
                {
                    stock.Quantity += l.Quantity;
                }

                _db.InventoryMovements.Add(new InventoryMovement
                {
                    ProductId = l.ProductId,
                    WarehouseId = inv.WarehouseId,
                    MovementType = MovementType.Return,
                    Quantity = l.Quantity,
                    CostAtMovement = l.CostAtSale,
                    ReferenceType = "SaleInvoice",
                    ReferenceId = inv.Id,
                    MovementDate = _clock.UtcNow,
                    Notes = $"إلغاء الفاتورة: {reason}"
                });
            }

            // The confirmation's payments go, its cash leaves the drawer, its credit leaves the
            // customer's account with the points it earned, and its journal entry is reversed.
            var pays = await _db.Payments.Where(p => p.ReferenceInvoiceId == inv.Id && p.PaymentType == PaymentType.CustomerPayment).ToListAsync(ct);
            // Payment rows are deleted, not reversed. The sum of the deleted cash rows is recorded
            // leaving the drawer as a refund.
            _db.Payments.RemoveRange(pays);
            var cash = pays.Where(p => p.PaymentMethod == PaymentMethod.Cash).Sum(p => p.Amount.Amount);
            if (cash > 0)
                _treasury.StageRecord(CashDirection.Out, CashSource.Refund, new Money(cash, inv.Total.CurrencyCode),
                    nameof(SaleInvoice), inv.Id, null, $"إلغاء بيع #{inv.InvoiceNumber}");
            var credit = pays.Where(p => p.PaymentMethod == PaymentMethod.Credit).Sum(p => p.Amount.Amount);
            // Credit and points are only undone when a customer is attached. Every loyalty
            // transaction that references the invoice is summed, subtracted and deleted.
            if (inv.Customer is { } customer)
            {
                if (credit > 0) customer.CurrentBalance -= new Money(credit, inv.Total.CurrencyCode);
                var earned = await _db.LoyaltyPointsTransactions.Where(t => t.ReferenceInvoiceId == inv.Id).ToListAsync(ct);
                customer.LoyaltyPoints -= earned.Sum(t => t.Points);
                _db.LoyaltyPointsTransactions.RemoveRange(earned);
            }
            // Looks only for a sales entry not yet reversed. When none is found, the step counts
            // as successful.
            var entry = await _db.JournalEntries.FirstOrDefaultAsync(e => e.SourceModule == JournalSource.Sales && e.SourceDocumentId == inv.Id && !e.Reversed, ct);
            var reversed = entry is null ? Result.Ok() : await _journaling.ReverseAsync(entry.Id, $"إلغاء الفاتورة: {reason}", ct);
            // As at confirmation, a failed journal entry is only logged.
            if (!reversed.Success)
                _logger.LogWarning("Sale {Invoice} journal reversal failed: {Errors}", inv.InvoiceNumber, string.Join(" · ", reversed.Errors));

            inv.Status = InvoiceStatus.Cancelled;
            // The void reason goes in front of Notes the same way SuspendAsync adds its tag, and
            // trailing separators are trimmed.
            inv.Notes = ($"[إلغاء] {reason} | " + (inv.Notes ?? string.Empty)).TrimEnd(' ', '|');

            await _db.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);

            _logger.LogWarning("Sale {Number} voided by {User}: {Reason}", inv.InvoiceNumber, _session.Username, reason);
            return Result.Ok();
        }
        catch (Exception ex)
        {
            await transaction.RollbackAsync(ct);
            _logger.LogError(ex, "Voiding sale {Id} failed.", invoiceId);
            return Result.Fail("حدث خطأ أثناء إلغاء الفاتورة.");
        }
    }

    // ------------------------------------------------------------------------
    // Helpers.
    // ------------------------------------------------------------------------

    private async Task<SaleInvoice?> LoadDraftAsync(Guid id, CancellationToken ct)
    {
        // Loaded tracked so callers can edit and save it. A non-draft invoice comes back as null,
        // so callers give one message for a missing or non-draft invoice alike.
        var inv = await _db.SaleInvoices
            .Include(i => i.Lines).ThenInclude(l => l.Product)
            .FirstOrDefaultAsync(i => i.Id == id, ct);
        return inv is { Status: InvoiceStatus.Draft } ? inv : null;
    }

    private async Task<InvoiceDto?> LoadInvoiceDtoAsync(Guid id, CancellationToken ct)
    {
        // An untracked read used after each save. Lines sort by DisplayOrder, then CreatedAt, and
        // a line whose product did not load shows an empty code and a dash for its name.
        var inv = await _db.SaleInvoices
            .AsNoTracking()
            .Include(i => i.Lines).ThenInclude(l => l.Product)
            .Include(i => i.Customer)
            .FirstOrDefaultAsync(i => i.Id == id, ct);

        if (inv is null) return null;

        return new InvoiceDto(
            Id: inv.Id,
            InvoiceNumber: inv.InvoiceNumber,
            InvoiceDate: inv.InvoiceDate,
            CustomerId: inv.CustomerId,
            CustomerName: inv.Customer?.NameAr,
            CashierId: inv.CashierId,
            WarehouseId: inv.WarehouseId,
            Status: inv.Status,
            PaymentStatus: inv.PaymentStatus,
            Subtotal: inv.Subtotal,
            DiscountAmount: inv.DiscountAmount,
            TaxAmount: inv.TaxAmount,
            Total: inv.Total,
            Notes: inv.Notes,
            Lines: inv.Lines
                .OrderBy(l => l.DisplayOrder)
                .ThenBy(l => l.CreatedAt)
                .Select(l => new InvoiceLineDto(
                    l.Id,
                    l.ProductId,
                    l.Product?.Code ?? string.Empty,
                    l.Product?.NameAr ?? "—",
                    l.Quantity,
                    l.UnitPrice,
                    l.DiscountAmount,
                    l.TaxAmount,
                    l.LineTotal))
                .ToList());
    }

    private async Task<Product?> ResolveProductAsync(
        Guid? id,
        string? barcode,
        string? code,
        CancellationToken ct)
    {
        // Lookup runs by id, then barcode, then code, and only active products match. A given id
        // ends the search even without a match, while a barcode that fails to parse or finds
        // nothing falls through to the code.
        if (id is Guid pid)
            return await _db.Products.FirstOrDefaultAsync(p => p.Id == pid && p.IsActive, ct);

        if (!string.IsNullOrWhiteSpace(barcode) && Barcode.TryParse(barcode.Trim(), out var bc))
        {
            var byBarcode = await _db.Products.FirstOrDefaultAsync(
                p => p.Barcode == bc && p.IsActive, ct);
            if (byBarcode is not null) return byBarcode;
        }

        if (!string.IsNullOrWhiteSpace(code))
        {
            var c = code.Trim();
            return await _db.Products.FirstOrDefaultAsync(p => p.Code == c && p.IsActive, ct);
        }

        return null;
    }

    /// <summary>
    /// With no settings row, the sale uses a fixed default currency and a zero tax rate. The row is
    /// read fresh on every call.
    /// </summary>
    private async Task<Settings> LoadSettingsAsync(CancellationToken ct)
    {
        var settings = await _db.Settings.AsNoTracking().FirstOrDefaultAsync(ct);
        return settings ?? new Settings
        {
            CurrencyCode = "EGP",
            TaxRate = PercentageRate.Zero
        };
    }

    private async Task<string> NextInvoiceNumberAsync(CancellationToken ct)
    {
        var year = _clock.UtcNow.Year;
        var prefix = $"S-{year}-";
        // Query filters are ignored so that every row with the prefix is looked at. For example,
        // S-{year}-000012 the highest gives S-{year}-000013.
        var last = await _db.SaleInvoices
            .IgnoreQueryFilters()
            .Where(i => i.InvoiceNumber.StartsWith(prefix))
            .MaxAsync(i => (string?)i.InvoiceNumber, ct);
        // The maximum is taken over strings, which orders correctly because the numbers are
        // zero-padded to six digits. With no matching row, the sequence starts at 000001.
        return $"{prefix}{(last is null ? 0 : int.Parse(last[prefix.Length..])) + 1:D6}";
    }

    /// <summary>
    /// Payment numbers follow the highest one the same way, across all rows with the year prefix.
    /// </summary>
    private async Task<int> NextPaymentSequenceAsync(int year, CancellationToken ct) =>
        await _db.Payments.IgnoreQueryFilters()
            .Where(p => p.PaymentNumber.StartsWith($"PAY-{year}-"))
            .MaxAsync(p => (string?)p.PaymentNumber, ct) is { } last ? int.Parse(last[$"PAY-{year}-".Length..]) : 0;

    /// <summary>
    /// Shared by every draft edit: it recomputes totals from the tracked lines and saves all
    /// pending changes in one call.
    /// </summary>
    private async Task RecomputeAndSaveAsync(
        SaleInvoice inv,
        PercentageRate taxRate,
        CancellationToken ct)
    {
        ApplyComputedTotals(inv, taxRate);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Each line's tax and total are overwritten from PricingEngine. The header subtotal, tax and
    /// total come from ComputeInvoice over those line results.
    /// </summary>
    private static void ApplyComputedTotals(SaleInvoice inv, PercentageRate taxRate)
    {
        var lineResults = new List<PricingEngine.LineTotals>(inv.Lines.Count);
        foreach (var line in inv.Lines)
        {
            var lt = PricingEngine.ComputeLine(line.Quantity, line.UnitPrice, line.DiscountAmount, taxRate);
            line.TaxAmount = lt.Tax;
            line.LineTotal = lt.LineTotal;
            lineResults.Add(lt);
        }

        // The header discount is the invoice's own discount (line discounts stay on the lines); it
        // is fed back on every recompute, so the line-plus-invoice figure is not stored over it.
        var totals = PricingEngine.ComputeInvoice(lineResults, inv.DiscountAmount);
        inv.Subtotal = totals.Subtotal;
        inv.TaxAmount = totals.Tax;
        inv.Total = totals.Total;
    }

    /// <summary>
    /// Amounts of zero or below are skipped and never checked for currency, while any positive
    /// amount in another currency throws. Example: 50 and 0 in the sale currency sum to 50.
    /// </summary>
    private static Money SumPayments(IReadOnlyList<PaymentRequest> payments, string currency)
    {
        decimal sum = 0m;
        foreach (var p in payments)
        {
            if (p.Amount.Amount <= 0) continue;
            if (!string.Equals(p.Amount.CurrencyCode, currency, StringComparison.Ordinal))
                throw new InvalidOperationException($"Payment currency must be {currency}.");
            sum += p.Amount.Amount;
        }
        return new Money(sum, currency);
    }

    /// <summary>
    /// Example: existing notes N, label L and note " late " give "N | [L] late". A blank note
    /// returns the existing text, or an empty string when that is null.
    /// </summary>
    private static string AppendNote(string? existing, string? note, string label)
    {
        if (string.IsNullOrWhiteSpace(note)) return existing ?? string.Empty;
        var formatted = $"[{label}] {note.Trim()}";
        return string.IsNullOrEmpty(existing) ? formatted : $"{existing} | {formatted}";
    }
}
