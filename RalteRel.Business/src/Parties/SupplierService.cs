/*
 * Manages suppliers: paged search with confirmed-invoice totals, single-supplier reads, create,
 * edit and delete, a dated statement, and payments. Reads use no-tracking queries. Edits load
 * tracked rows and commit them with SaveChangesAsync. Totals, counts and last-invoice dates come
 * only from purchase invoices with Confirmed status. A payment changes the supplier's
 * CurrentBalance, stages a treasury cash movement for cash payments and calls the posting service
 * before the one save. Validation failures return Result values carrying user-facing messages
 * instead of throwing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteRel.Accounting.Posting;
using RalteRel.Business.Authentication;
using RalteRel.Business.Treasury;
using RalteRel.Core.Abstractions;
using RalteRel.Core.Common;
using RalteRel.Core.Entities.Parties;
using RalteRel.Core.Entities.Purchasing;
using RalteRel.Core.Entities.Treasury;
using RalteRel.Core.ValueObjects;
using RalteRel.Data;
using RalteRel.Shared.Enums;

namespace RalteRel.Business.Parties;

public sealed class SupplierService : ISupplierService
{
    private readonly RalteRelDbContext _db;
    private readonly IClock _clock;
    /// <summary>
    /// Used only to put the current username in the payment log line.
    /// </summary>
    private readonly CurrentUserService _session;
    private readonly ITreasuryService _treasury;
    private readonly IPostingService _posting;
    private readonly ILogger<SupplierService> _logger;

    public SupplierService(RalteRelDbContext db, IClock clock, CurrentUserService session, ITreasuryService treasury, IPostingService posting, ILogger<SupplierService> logger)
    { _db = db; _clock = clock; _session = session; _treasury = treasury; _posting = posting; _logger = logger; }

    /// <summary>
    /// Filters, then counts, then pages, so the returned total is the full filtered count and not
    /// just the size of the page.
    /// </summary>
    public async Task<PagedResult<SupplierListItem>> SearchAsync(SupplierSearchQuery query, CancellationToken ct = default)
    {
        // A page below 1 becomes 1, and the page size is held to 1..200; for example, PageSize 0
        // becomes 1 and 500 becomes 200.
        var page = Math.Max(1, query.Page);
        var pageSize = Math.Clamp(query.PageSize, 1, 200);
        var q = _db.Suppliers.AsNoTracking();
        // By default only active suppliers are listed and IncludeInactive lists both; InactiveOnly
        // wins even when IncludeInactive is also set.
        if (!query.IncludeInactive && !query.InactiveOnly) q = q.Where(s => s.IsActive);
        if (query.InactiveOnly) q = q.Where(s => !s.IsActive);
        // Keeps only suppliers whose balance is above zero; confirmed invoices raise the balance
        // and payments lower it.
        if (query.CreditorsOnly) q = q.Where(s => s.CurrentBalance.Amount > 0);
        if (!string.IsNullOrWhiteSpace(query.Text))
        {
            var t = query.Text.Trim();
            // The trimmed text is matched as a substring of either the Arabic name or the code.
            q = q.Where(s => EF.Functions.Like(s.NameAr, $"%{t}%") || EF.Functions.Like(s.Code, $"%{t}%"));
        }

        var total = await q.CountAsync(ct);
        // Rows are ordered by Arabic name before paging; page 3 of size 20 skips 40 rows. Each row
        // carries two correlated subqueries, and the nullable casts make a supplier with no
        // confirmed invoices get a null last date and a zero total instead of a failing aggregate.
        var rows = await q.OrderBy(s => s.NameAr).Skip((page - 1) * pageSize).Take(pageSize)
            .Select(s => new
            {
                s.Id, s.Code, s.NameAr, s.Phone,
                s.CurrentBalance, s.IsActive,
                LastInvoiceAt = _db.PurchaseInvoices
                    .Where(i => i.SupplierId == s.Id && i.Status == InvoiceStatus.Confirmed)
                    .Max(i => (DateTime?)i.InvoiceDate),
                TotalPurchasesAmount = _db.PurchaseInvoices
                    .Where(i => i.SupplierId == s.Id && i.Status == InvoiceStatus.Confirmed)
                    .Sum(i => (double?)i.Total.Amount) ?? 0
            })
            .ToListAsync(ct);

        // The purchase total is labelled with the balance's currency code, and the phone is
        // formatted with Display for listing.
        var items = rows.Select(r => new SupplierListItem(
            r.Id, r.Code, r.NameAr,
            r.Phone?.Display(),
            r.CurrentBalance,
            r.LastInvoiceAt,
            new Money((decimal)r.TotalPurchasesAmount, r.CurrentBalance.CurrencyCode),
            r.IsActive)).ToList();
        return new PagedResult<SupplierListItem>(items, total, page, pageSize);
    }

    /// <summary>
    /// Returns null for an unknown id; otherwise it runs three separate queries over confirmed
    /// invoices for the sum, the count and the latest date. Unlike the list, the phone here is
    /// returned in E164 form.
    /// </summary>
    public async Task<SupplierDetail?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        var s = await _db.Suppliers.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        if (s is null) return null;
        var totalPurchases = await _db.PurchaseInvoices.AsNoTracking()
            .Where(i => i.SupplierId == s.Id && i.Status == InvoiceStatus.Confirmed)
            .SumAsync(i => (double?)i.Total.Amount, ct) ?? 0;
        var invoiceCount = await _db.PurchaseInvoices.AsNoTracking().CountAsync(i => i.SupplierId == s.Id && i.Status == InvoiceStatus.Confirmed, ct);
        var lastAt = await _db.PurchaseInvoices.AsNoTracking()
            .Where(i => i.SupplierId == s.Id && i.Status == InvoiceStatus.Confirmed)
            .MaxAsync(i => (DateTime?)i.InvoiceDate, ct);
        return new SupplierDetail(
            s.Id, s.Code, s.NameAr,
            s.Phone?.E164,
            s.Address, s.BankInfo, s.Notes,
            s.CurrentBalance,
            new Money((decimal)totalPurchases, s.CurrentBalance.CurrencyCode),
            invoiceCount, lastAt, s.IsActive);
    }

    /// <summary>
    /// This is the only read without AsNoTracking, so the context tracks the returned supplier.
    /// </summary>
    public Task<Supplier?> GetEntityAsync(Guid id, CancellationToken ct = default) =>
        _db.Suppliers.FirstOrDefaultAsync(s => s.Id == id, ct);

    /// <summary>
    /// A blank code is replaced by a generated one, and a given code is trimmed before the
    /// duplicate check.
    /// </summary>
    public async Task<Result<Guid>> CreateAsync(CreateSupplierRequest req, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(req.NameAr)) return Result<Guid>.Fail("الاسم مطلوب.");

        var code = string.IsNullOrWhiteSpace(req.Code)
            ? await NextSupplierCodeAsync(ct)
            : req.Code.Trim();

        if (await _db.Suppliers.AsNoTracking().AnyAsync(s => s.Code == code, ct))
            return Result<Guid>.Fail("الكود مستخدم بالفعل.");

        PhoneNumber? phone = null;
        if (!string.IsNullOrWhiteSpace(req.Phone))
        {
            if (!PhoneNumber.TryParse(req.Phone, out var p)) return Result<Guid>.Fail("صيغة الهاتف غير صحيحة.");
            phone = p;
        }

        // Takes the currency from the first settings row and falls back to "EGP" when there is no
        // row or its code is null. The new supplier starts active with a zero balance in that
        // currency.
        var cur = (await _db.Settings.AsNoTracking().FirstOrDefaultAsync(ct))?.CurrencyCode ?? "EGP";

        var sup = new Supplier
        {
            Code = code,
            NameAr = req.NameAr.Trim(),
            Phone = phone,
            Address = req.Address?.Trim(),
            BankInfo = req.BankInfo?.Trim(),
            Notes = req.Notes?.Trim(),
            CurrentBalance = Money.Zero(cur),
            IsActive = true
        };
        _db.Suppliers.Add(sup);
        await _db.SaveChangesAsync(ct);
        // The Id is read after the save.
        return Result<Guid>.Ok(sup.Id);
    }

    /// <summary>
    /// Replaces every editable field: a blank phone or a null address, bank info or notes clears
    /// the stored value. Unlike create, the code is required here, and the duplicate check excludes
    /// this supplier itself.
    /// </summary>
    public async Task<Result> UpdateAsync(UpdateSupplierRequest req, CancellationToken ct = default)
    {
        var s = await _db.Suppliers.FirstOrDefaultAsync(x => x.Id == req.Id, ct);
        if (s is null) return Result.Fail("المورد غير موجود.");
        if (string.IsNullOrWhiteSpace(req.Code) || string.IsNullOrWhiteSpace(req.NameAr))
            return Result.Fail("الاسم والكود مطلوبان.");
        if (await _db.Suppliers.AsNoTracking().AnyAsync(x => x.Code == req.Code.Trim() && x.Id != req.Id, ct))
            return Result.Fail("الكود مستخدم بالفعل.");

        PhoneNumber? phone = null;
        if (!string.IsNullOrWhiteSpace(req.Phone))
        {
            if (!PhoneNumber.TryParse(req.Phone, out var p)) return Result.Fail("صيغة الهاتف غير صحيحة.");
            phone = p;
        }

        s.Code = req.Code.Trim();
        s.NameAr = req.NameAr.Trim();
        s.Phone = phone;
        s.Address = req.Address?.Trim();
        s.BankInfo = req.BankInfo?.Trim();
        s.Notes = req.Notes?.Trim();
        await _db.SaveChangesAsync(ct);
        return Result.Ok();
    }

    /// <summary>
    /// Deletes only when the balance is exactly zero and no purchase invoice of any status points
    /// at the supplier; otherwise the message suggests deactivating instead.
    /// </summary>
    public async Task<Result> DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var s = await _db.Suppliers.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (s is null) return Result.Fail("المورد غير موجود.");
        if (s.CurrentBalance.Amount != 0)
            return Result.Fail("لا يمكن حذف مورد له رصيد. سدد الرصيد أو أوقفه بدلاً من الحذف.");
        if (await _db.PurchaseInvoices.AnyAsync(i => i.SupplierId == id, ct))
            return Result.Fail("لا يمكن حذف مورد له فواتير. أوقفه بدلاً من الحذف.");

        _db.Suppliers.Remove(s);
        await _db.SaveChangesAsync(ct);
        return Result.Ok();
    }

    /// <summary>
    /// An unknown supplier gives an empty list, and every amount is labelled with the supplier
    /// balance's currency.
    /// </summary>
    public async Task<List<StatementLine>> GetStatementAsync(Guid id, DateRange range, CancellationToken ct = default)
    {
        var s = await _db.Suppliers.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        if (s is null) return new();

        var currency = s.CurrentBalance.CurrencyCode;

        var startUtc = range.Start.ToDateTime(TimeOnly.MinValue);
        // The end date is inclusive: the bound is midnight after End and the comparison is strict,
        // so a range ending on the 31st takes everything before midnight that begins the 1st. The
        // dates are compared as stored, with no time-zone conversion.
        var endUtc = range.End.AddDays(1).ToDateTime(TimeOnly.MinValue);

        // purchase invoices (increase supplier balance)
        var invs = await _db.PurchaseInvoices.AsNoTracking()
            .Where(i => i.SupplierId == id && i.Status == InvoiceStatus.Confirmed
                        && i.InvoiceDate >= startUtc && i.InvoiceDate < endUtc)
            .Select(i => new { i.InvoiceDate, i.InvoiceNumber, i.Total })
            .ToListAsync(ct);

        // payments (decrease supplier balance)
        var pmts = await _db.Payments.AsNoTracking()
            .Where(p => p.SupplierId == id && p.PaymentDate >= startUtc && p.PaymentDate < endUtc)
            .Select(p => new { p.PaymentDate, p.PaymentNumber, p.Amount, p.Notes })
            .ToListAsync(ct);

        // Invoices fill the credit column and payments the debit column. Payments without notes
        // get a default description.
        var entries = new List<(DateTime At, StatementEntryKind Kind, string Ref, string Desc, decimal Debit, decimal Credit)>();
        foreach (var inv in invs)
            entries.Add((inv.InvoiceDate, StatementEntryKind.PurchaseInvoice, inv.InvoiceNumber, "فاتورة شراء", 0m, inv.Total.Amount));
        foreach (var p in pmts)
            entries.Add((p.PaymentDate, StatementEntryKind.SupplierPayment, p.PaymentNumber, p.Notes ?? "سداد", p.Amount.Amount, 0m));
        // The two sources are merged by timestamp. List.Sort is not stable, so entries with equal
        // timestamps can come out in either order.
        entries.Sort((a, b) => a.At.CompareTo(b.At));

        var lines = new List<StatementLine>();
        // The running figure starts at zero, so it shows movement within the range rather than the
        // supplier's opening balance. For example, an invoice of 1000 and then a payment of 400
        // give running values of 1000 and 600.
        decimal running = 0m;
        foreach (var e in entries)
        {
            running = running + e.Credit - e.Debit;
            lines.Add(new StatementLine(e.At, e.Kind, e.Ref, e.Desc,
                new Money(e.Debit, currency), new Money(e.Credit, currency), new Money(running, currency)));
        }
        return lines;
    }

    /// <summary>
    /// Records a payment to a supplier, adjusts the supplier balance, stages a cash movement for
    /// cash payments and posts the accounting entry, all committed by one SaveChangesAsync at the
    /// end. Nothing is written when the amount is zero or negative, the supplier is not found, or
    /// the supplier holds a nonzero balance in another currency.
    /// </summary>
    public async Task<Result<Guid>> PaySupplierAsync(PaySupplierRequest req, CancellationToken ct = default)
    {
        if (req.Amount.Amount <= 0) return Result<Guid>.Fail("المبلغ يجب أن يكون أكبر من صفر.");

        var supplier = await _db.Suppliers.FirstOrDefaultAsync(s => s.Id == req.SupplierId, ct);
        if (supplier is null) return Result<Guid>.Fail("المورد غير موجود.");
        // A balance held in another currency cannot take this payment, so nothing is recorded.
        if (!supplier.CurrentBalance.IsZero && !string.Equals(supplier.CurrentBalance.CurrencyCode, req.Amount.CurrencyCode, StringComparison.Ordinal))
            return Result<Guid>.Fail("عملة الدفعة تختلف عن عملة رصيد المورد.");

        // The number comes from this year's sequence and the date from the clock in UTC.
        var pay = new Payment
        {
            PaymentNumber = await NextPaymentNumberAsync(ct),
            PaymentDate = _clock.UtcNow,
            PaymentType = PaymentType.SupplierPayment,
            PaymentMethod = req.Method,
            SupplierId = supplier.Id,
            Amount = req.Amount,
            Notes = req.Notes
        };
        _db.Payments.Add(pay);

        // Reduce the running balance when currencies match
        if (string.Equals(supplier.CurrentBalance.CurrencyCode, req.Amount.CurrencyCode, StringComparison.Ordinal))
            supplier.CurrentBalance = supplier.CurrentBalance - req.Amount;
        else if (supplier.CurrentBalance.IsZero)
            supplier.CurrentBalance = new Money(-req.Amount.Amount, req.Amount.CurrencyCode);

        // The balance has already been adjusted above: with matching currencies it is reduced, and
        // a zero balance in another currency is replaced by the negated payment in the payment's
        // currency (a zero USD balance paid 500 EGP becomes −500 EGP). Only cash payments stage an
        // outgoing treasury record here, referenced by the payment's Id.
        if (req.Method == PaymentMethod.Cash)
        {
            _treasury.StageRecord(
                direction: CashDirection.Out,
                source: CashSource.Supplier,
                amount: req.Amount,
                referenceType: "Payment",
                referenceId: pay.Id,
                shiftId: null,
                notes: $"دفعة لـ {supplier.NameAr} ({supplier.Code})");
        }

        // Awaited before the save, so if posting throws, SaveChangesAsync is never reached.
        await _posting.PostSupplierPaymentAsync(pay, ct);

        await _db.SaveChangesAsync(ct);
        // The log line is written only after the save succeeds.
        _logger.LogInformation("Paid {Amount} to supplier {Code} by {User}.",
            req.Amount, supplier.Code, _session.Username);
        return Result<Guid>.Ok(pay.Id);
    }

    /// <summary>
    /// The next code is the highest number among "SUP-" codes plus one, counting rows hidden by
    /// query filters, so a code typed by hand in that form is never handed out again.
    /// Example: "SUP-0041" the highest gives "SUP-0042". CreateAsync rejects the code if that
    /// value is already taken.
    /// </summary>
    private async Task<string> NextSupplierCodeAsync(CancellationToken ct)
    {
        var codes = await _db.Suppliers.IgnoreQueryFilters().Where(s => s.Code.StartsWith("SUP-")).Select(s => s.Code).ToListAsync(ct);
        // c[4..] drops the "SUP-" prefix. A suffix that is not a number counts as 0, and with no
        // such codes DefaultIfEmpty yields 0, so the first code is "SUP-0001". D4 pads to at least
        // four digits; past 9999 the code grows to five.
        var last = codes.Select(c => int.TryParse(c[4..], out var n) ? n : 0).DefaultIfEmpty().Max();
        return $"SUP-{last + 1:D4}";
    }

    /// <summary>
    /// Numbers restart each UTC year and follow the highest payment number with this year's
    /// prefix. Example: "PAY-&lt;year&gt;-000009" the highest gives "PAY-&lt;year&gt;-000010".
    /// </summary>
    private async Task<string> NextPaymentNumberAsync(CancellationToken ct)
    {
        var year = _clock.UtcNow.Year;
        var prefix = $"PAY-{year}-";
        var last = await _db.Payments.IgnoreQueryFilters()
            .Where(p => p.PaymentNumber.StartsWith(prefix)).MaxAsync(p => (string?)p.PaymentNumber, ct);
        // The maximum is taken over strings, which matches numeric order while every suffix has
        // the same width; D6 keeps that true up to 999999. A year with no payments starts at
        // 000001.
        return $"{prefix}{(last is null ? 0 : int.Parse(last[prefix.Length..])) + 1:D6}";
    }
}
