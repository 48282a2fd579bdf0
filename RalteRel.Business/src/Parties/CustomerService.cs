/*
 * Serves customer records over the EF Core context: paged search with purchase totals, detail and
 * phone lookups, create, update and delete with code and phone checks, a dated account statement
 * with a running balance, and payment collection. Collection links several services: it adds a
 * Payment, adjusts the customer's stored balance, stages a treasury record for cash, asks the
 * posting service for the voucher, and only then makes the method's single SaveChangesAsync call.
 * Validation failures come back as Result values with Arabic messages. Two helpers derive the next
 * customer code and payment number from rows already stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalteRel.Core.Entities.Parties;
using RalteRel.Core.Entities.Sales;
using RalteRel.Core.Entities.Treasury;
using RalteRel.Shared.Enums;
using RalteRel.Core.ValueObjects;
using RalteRel.Core.Abstractions;
using RalteRel.Core.Common;
using RalteRel.Data;
using RalteRel.Business.Authentication;
using RalteRel.Business.Treasury;
using RalteRel.Accounting.Posting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace RalteRel.Business.Parties;

public sealed class CustomerService : ICustomerService
{
    /// <summary>
    /// Shared by every method; reads use AsNoTracking, while methods that change a customer load it
    /// tracked so SaveChangesAsync picks up the edits.
    /// </summary>
    private readonly RalteRelDbContext db;
    private readonly IClock clock;
    private readonly CurrentUserService session;
    private readonly ITreasuryService treasury;
    private readonly IPostingService posting;
    private readonly ILogger<CustomerService> logger;

    public CustomerService(RalteRelDbContext db, IClock clock, CurrentUserService session,
        ITreasuryService treasury, IPostingService posting, ILogger<CustomerService> logger)
    {
        this.db = db; this.clock = clock; this.session = session;
        this.treasury = treasury; this.posting = posting; this.logger = logger;
    }

    // ---------- Queries ----------

    public async Task<PagedResult<CustomerListItem>> SearchAsync(CustomerSearchQuery query, CancellationToken ct = default)
    {
        // Normalises paging: page 0 becomes 1, and a PageSize of 500 becomes 200 while 0 becomes
        // 1.
        int page = Math.Max(1, query.Page);
        int pageSize = Math.Clamp(query.PageSize, 1, 200);

        var q = db.Customers.AsNoTracking();
        // By default only active customers are listed; InactiveOnly overrides IncludeInactive.
        // With both DebtorsOnly and CreditorsOnly set, no row can pass.
        if (!query.IncludeInactive && !query.InactiveOnly) q = q.Where(c => c.IsActive);
        if (query.InactiveOnly) q = q.Where(c => !c.IsActive);
        // A positive balance means the customer owes money, because invoices raise it and
        // collected payments lower it.
        if (query.DebtorsOnly) q = q.Where(c => c.CurrentBalance.Amount > 0);
        if (query.CreditorsOnly) q = q.Where(c => c.CurrentBalance.Amount < 0);

        if (!string.IsNullOrWhiteSpace(query.Text))
        {
            var t = query.Text.Trim();
            // Matches customers whose Arabic name or code contains the trimmed search text
            // anywhere.
            q = q.Where(c => EF.Functions.Like(c.NameAr, $"%{t}%") || EF.Functions.Like(c.Code, $"%{t}%"));
        }

        // Counted before Skip and Take, so the total covers every match and not just the current
        // page.
        int total = await q.CountAsync(ct);

        // Ordering is applied on EF entity fields (not on the anonymous type)
        // so EF translation is reliable.
        var rows = await q
            .OrderBy(c => c.NameAr)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(c => new
            {
                c.Id,
                c.Code,
                c.NameAr,
                c.Phone,
                c.CurrentBalance,
                c.LoyaltyPoints,
                c.IsActive,
                LastInvoiceAt = db.SaleInvoices
                    .Where(i => i.CustomerId == c.Id && i.Status == InvoiceStatus.Confirmed)
                    .Max(i => (DateTime?)i.InvoiceDate),
                TotalPurchasesAmount = db.SaleInvoices
                    .Where(i => i.CustomerId == c.Id && i.Status == InvoiceStatus.Confirmed)
                    .Sum(i => (double?)i.Total.Amount) ?? 0d,
            })
            .ToListAsync(ct);

        // The purchases sum arrives as a double, 0 when there are no confirmed invoices, and is
        // turned back into decimal Money in the customer's balance currency.
        var items = rows.Select(r =>
            new CustomerListItem(
                r.Id, r.Code, r.NameAr, r.Phone?.Display(), r.CurrentBalance, r.LoyaltyPoints,
                r.LastInvoiceAt, new Money((decimal)r.TotalPurchasesAmount, r.CurrentBalance.CurrencyCode), r.IsActive)
        ).ToList();

        return new PagedResult<CustomerListItem>(items, total, page, pageSize);
    }

    /// <summary>
    /// Returns null for an unknown id; otherwise it adds figures from three separate queries over
    /// the customer's confirmed invoices.
    /// </summary>
    public async Task<CustomerDetail?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        var c = await db.Customers.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        if (c is null) return null;

        var invoices = db.SaleInvoices.AsNoTracking().Where(i => i.CustomerId == c.Id && i.Status == InvoiceStatus.Confirmed);
        // Summing a nullable double gives null instead of an error on an empty set, so a customer
        // with no invoices gets 0 purchases, count 0 and a null last date.
        double? totalSum = await invoices.SumAsync(i => (double?)i.Total.Amount, ct);
        decimal totalPurchases = (decimal)totalSum.GetValueOrDefault();
        int invoiceCount = await invoices.CountAsync(ct);
        DateTime? last = await invoices.MaxAsync(i => (DateTime?)i.InvoiceDate, ct);

        return new CustomerDetail(
            c.Id, c.Code, c.NameAr, c.Phone?.E164, c.Address, c.Notes,
            c.CurrentBalance, c.LoyaltyPoints, new Money(totalPurchases, c.CurrentBalance.CurrencyCode),
            invoiceCount, last, c.IsActive);
    }

    /// <summary>
    /// Returns a tracked entity, so a caller's changes can be saved through this same context.
    /// </summary>
    public Task<Customer?> GetEntityAsync(Guid id, CancellationToken ct = default) =>
        db.Customers.FirstOrDefaultAsync(c => c.Id == id, ct);

    /// <summary>
    /// Blank or unparseable input gives null without querying; otherwise the lookup compares parsed
    /// PhoneNumber values.
    /// </summary>
    public async Task<Customer?> GetByPhoneAsync(string? phone, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(phone)) return null;
        if (!PhoneNumber.TryParse(phone, out var pn)) return null;
        return await db.Customers.AsNoTracking().FirstOrDefaultAsync(c => c.Phone == pn, ct);
    }

    // ---------- Commands ----------

    public async Task<Result<Guid>> CreateAsync(CreateCustomerRequest req, CancellationToken ct = default)
    {
        // Checks run in order, name, then code uniqueness, then phone format, and the first
        // failure returns before anything is added.
        if (string.IsNullOrWhiteSpace(req.NameAr))
            return Result<Guid>.Fail("الاسم مطلوب.");

        // A blank code is generated; a supplied code is trimmed and then goes through the same
        // uniqueness check.
        var code = string.IsNullOrWhiteSpace(req.Code) ? await NextCustomerCodeAsync(ct) : req.Code.Trim();
        var exists = await db.Customers.AsNoTracking().AnyAsync(c => c.Code == code, ct);
        if (exists) return Result<Guid>.Fail("الكود مستخدم بالفعل.");

        PhoneNumber? phone = null;
        if (!string.IsNullOrWhiteSpace(req.Phone))
        {
            if (!PhoneNumber.TryParse(req.Phone, out var pn)) return Result<Guid>.Fail("صيغة الهاتف غير صحيحة.");
            phone = pn;
        }

        // The balance currency comes from the first Settings row, falling back to "EGP" when none
        // exists, and the new customer starts at zero in it.
        var cur = (await db.Settings.AsNoTracking().FirstOrDefaultAsync(ct))?.CurrencyCode ?? "EGP";
        var c = new Customer
        {
            Code = code,
            NameAr = req.NameAr.Trim(),
            Phone = phone,
            Address = req.Address?.Trim(),
            Notes = req.Notes?.Trim(),
            CurrentBalance = Money.Zero(cur),
            IsActive = true,
        };
        db.Customers.Add(c);
        await db.SaveChangesAsync(ct);
        return Result<Guid>.Ok(c.Id);
    }

    /// <summary>
    /// Rewrites code, name, phone, address and notes; a blank phone clears the stored number.
    /// Balance and the active flag stay as they are.
    /// </summary>
    public async Task<Result> UpdateAsync(UpdateCustomerRequest req, CancellationToken ct = default)
    {
        var c = await db.Customers.FirstOrDefaultAsync(x => x.Id == req.Id, ct);
        if (c is null) return Result.Fail("العميل غير موجود.");

        if (string.IsNullOrWhiteSpace(req.Code) || string.IsNullOrWhiteSpace(req.NameAr))
            return Result.Fail("الاسم والكود مطلوبان.");

        // The customer's own row is excluded, so saving with an unchanged code passes.
        var codeExists = await db.Customers.AsNoTracking().AnyAsync(x => x.Code == req.Code.Trim() && x.Id != req.Id, ct);
        if (codeExists) return Result.Fail("الكود مستخدم بالفعل.");

        PhoneNumber? phone = null;
        if (!string.IsNullOrWhiteSpace(req.Phone))
        {
            if (!PhoneNumber.TryParse(req.Phone, out var pn)) return Result.Fail("صيغة الهاتف غير صحيحة.");
            phone = pn;
        }

        c.Code = req.Code.Trim();
        c.NameAr = req.NameAr.Trim();
        c.Phone = phone;
        c.Address = req.Address?.Trim();
        c.Notes = req.Notes?.Trim();
        await db.SaveChangesAsync(ct);
        return Result.Ok();
    }

    /// <summary>
    /// Deletion is refused while the balance is not zero or while any invoice of any status points
    /// at the customer.
    /// </summary>
    public async Task<Result> DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var c = await db.Customers.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (c is null) return Result.Fail("العميل غير موجود.");
        if (c.CurrentBalance.Amount != 0) return Result.Fail("لا يمكن حذف عميل له رصيد. سدد الرصيد أو أوقفه بدلاً من الحذف.");
        var hasInvoices = await db.SaleInvoices.AnyAsync(i => i.CustomerId == id, ct);
        if (hasInvoices) return Result.Fail("لا يمكن حذف عميل له فواتير. أوقفه بدلاً من الحذف.");
        db.Customers.Remove(c);
        await db.SaveChangesAsync(ct);
        return Result.Ok();
    }

    // ---------- Statement ----------

    public async Task<List<StatementLine>> GetStatementAsync(Guid id, DateRange range, CancellationToken ct = default)
    {
        // An unknown customer yields an empty statement rather than a failure.
        var c = await db.Customers.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        if (c is null) return new List<StatementLine>();
        string currency = c.CurrentBalance.CurrencyCode;

        // Load both sources, then combine and sort in memory on DateTime.
        var startUtc = range.Start.ToDateTime(TimeOnly.MinValue);
        // The end bound is midnight after the last day and is exclusive: a 1–31 March range
        // includes everything up to the end of 31 March.
        var endUtc = range.End.AddDays(1).ToDateTime(TimeOnly.MinValue);

        var rawInvoices = await db.SaleInvoices.AsNoTracking()
            .Where(i => i.CustomerId == id && i.Status == InvoiceStatus.Confirmed
                && i.InvoiceDate >= startUtc && i.InvoiceDate < endUtc)
            .Select(i => new { i.InvoiceDate, i.InvoiceNumber, i.Total })
            .ToListAsync(ct);

        // A sale's credit part is recorded as a payment but no money came in: the invoice stays owed.
        var rawPayments = await db.Payments.AsNoTracking()
            .Where(p => p.CustomerId == id && p.PaymentDate >= startUtc && p.PaymentDate < endUtc)
            .Where(p => p.PaymentType != PaymentType.CustomerPayment || p.PaymentMethod != PaymentMethod.Credit)
            .Select(p => new { p.PaymentDate, p.PaymentNumber, p.Amount, p.PaymentType, p.Notes })
            .ToListAsync(ct);

        // Debit raises what the customer owes and credit lowers it, matching the sign of
        // CurrentBalance.
        var entries = new List<(DateTime date, StatementEntryKind kind, string reference, string description, decimal debit, decimal credit)>();

        foreach (var r in rawInvoices)
            entries.Add((r.InvoiceDate, StatementEntryKind.SaleInvoice, r.InvoiceNumber, "فاتورة بيع", r.Total.Amount, 0m));

        foreach (var r in rawPayments)
        {
            // Refunds pay money back, so they count as debit; every other kept payment is a
            // credit, with a default description when Notes is null.
            if (r.PaymentType == PaymentType.Refund)
                entries.Add((r.PaymentDate, StatementEntryKind.Refund, r.PaymentNumber, r.Notes ?? "إرجاع", r.Amount.Amount, 0m));
            else
                entries.Add((r.PaymentDate, StatementEntryKind.CustomerPayment, r.PaymentNumber, r.Notes ?? "تحصيل", 0m, r.Amount.Amount));
        }

        entries.Sort((a, b) => a.date.CompareTo(b.date));

        var lines = new List<StatementLine>();
        // The running total starts at zero, not at the balance before the range, so it shows
        // movement within the range only: an invoice of 500 then a payment of 200 give 500 then
        // 300.
        decimal running = 0m;
        foreach (var e in entries)
        {
            running += e.debit - e.credit;
            lines.Add(new StatementLine(
                e.date, e.kind, e.reference, e.description,
                new Money(e.debit, currency), new Money(e.credit, currency), new Money(running, currency)));
        }
        return lines;
    }

    // ---------- Payment collection ----------

    public async Task<Result<Guid>> CollectPaymentAsync(CollectPaymentRequest req, CancellationToken ct = default)
    {
        // Zero and negative amounts are rejected before any lookup.
        if (req.Amount.Amount <= 0) return Result<Guid>.Fail("المبلغ يجب أن يكون أكبر من صفر.");

        var customer = await db.Customers.FirstOrDefaultAsync(c => c.Id == req.CustomerId, ct);
        if (customer is null) return Result<Guid>.Fail("العميل غير موجود.");
        // A balance held in another currency cannot take this payment, so nothing is recorded.
        if (!customer.CurrentBalance.IsZero && !string.Equals(customer.CurrentBalance.CurrencyCode, req.Amount.CurrencyCode, StringComparison.Ordinal))
            return Result<Guid>.Fail("عملة الدفعة تختلف عن عملة رصيد العميل.");

        // The number is worked out from existing payments before this one is added.
        var pay = new Payment
        {
            PaymentNumber = await NextPaymentNumberAsync(ct),
            PaymentDate = clock.UtcNow,
            PaymentType = PaymentType.CustomerPayment,
            PaymentMethod = req.Method,
            CustomerId = customer.Id,
            Amount = req.Amount,
            Notes = req.Notes,
        };
        db.Payments.Add(pay);

        // Reduce the customer receivable — only when currencies match (never silently mix-up).
        if (string.Equals(customer.CurrentBalance.CurrencyCode, req.Amount.CurrencyCode, StringComparison.Ordinal))
            customer.CurrentBalance = customer.CurrentBalance - req.Amount;
        else if (customer.CurrentBalance.IsZero)
            customer.CurrentBalance = new Money(-req.Amount.Amount, req.Amount.CurrencyCode);

        // Cash receipt: stage the treasury record inside the open save.
        if (req.Method == PaymentMethod.Cash)
        {
            // Only cash receipts touch the treasury; the record points back to the payment through
            // the "Payment" type and its Id.
            treasury.StageRecord(
                CashDirection.In,
                CashSource.Customer,
                req.Amount,
                "Payment",
                pay.Id,
                null,
                $"تحصيل من {customer.NameAr} ({customer.Code})");
        }

        // Post the double-entry voucher.
        await posting.PostCustomerPaymentAsync(pay, ct);

        // Payment, balance change and anything staged by treasury and posting on this context are
        // saved in this one call. Example: a balance of 1000 EGP and a 300 EGP payment leave 700
        // EGP; a zero balance held in USD with a 50 EGP payment becomes −50 EGP, a credit.
        await db.SaveChangesAsync(ct);
        // Logged only after the save succeeds, with the signed-in user's name.
        logger.LogInformation("Collected {Amount} from customer {Code} by {User}.", req.Amount, customer.Code, session.Username);
        return Result<Guid>.Ok(pay.Id);
    }

    // ---------- helpers ----------

    private async Task<string> NextCustomerCodeAsync(CancellationToken ct)
    {
        // The highest number among "CUS-" codes, including rows hidden by query filters, plus one,
        // so a code typed by hand in that form is never handed out again. With "CUS-0041" the
        // highest, the next code is "CUS-0042". Padding to four digits only sets a minimum width.
        var codes = await db.Customers.IgnoreQueryFilters().Where(c => c.Code.StartsWith("CUS-")).Select(c => c.Code).ToListAsync(ct);
        // Codes whose suffix is not a number count as 0, and with no "CUS-" codes at all the
        // maximum is 0, so the first code is "CUS-0001".
        int last = codes.Select(c => int.TryParse(c[4..], out var n) ? n : 0).DefaultIfEmpty().Max();
        return $"CUS-{last + 1:D4}";
    }

    private async Task<string> NextPaymentNumberAsync(CancellationToken ct)
    {
        // The year comes from the injected clock, so the prefix follows its UTC time.
        int year = clock.UtcNow.Year;
        string prefix = $"PAY-{year}-";
        // Numbering restarts each UTC year because only the current year's prefix is looked at.
        // The payment after PAY-{year}-000014 gets sequence 000015 under that prefix.
        var last = await db.Payments.IgnoreQueryFilters().Where(p => p.PaymentNumber.StartsWith(prefix)).MaxAsync(p => (string?)p.PaymentNumber, ct);
        // The highest number is picked by string comparison, which agrees with numeric order while
        // every suffix has six digits; with no payment yet this year the result is
        // PAY-{year}-000001.
        return $"{prefix}{(last is null ? 0 : int.Parse(last[prefix.Length..])) + 1:D6}";
    }
}
