/*
 * Turns sales, returns, customer and supplier payments, and expenses into double-entry journal
 * drafts and hands each one to the journaling service for staging. Expense reversals work
 * differently: they look up the existing expense entry and ask the journaling service to reverse
 * it. Each posting method resolves chart accounts by code through a per-instance cache, builds
 * debit and credit lines in one currency, and wraps them in a draft tagged with a source module
 * and source document id. A missing account makes the method return a failure before anything is
 * staged. The reversal lookup depends on the module and id that PostExpenseAsync writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteRel.Core.Common;
using RalteRel.Core.Entities.Accounting;
using RalteRel.Core.ValueObjects;
using RalteRel.Data;
using RalteRel.Shared.Enums;

namespace RalteRel.Accounting.Posting;

/// <summary>
/// Maps business events (sale, payment, expense, etc.) to balanced journal entries.
/// The methods are not idempotent — calling one twice for the same source document
/// produces two journal entries, so callers must guard against re-execution.
/// </summary>
public sealed class PostingService : IPostingService
{
    /// <summary>
    /// Used for the account lookups in GetAccountAsync and for finding the expense entry to
    /// reverse.
    /// </summary>
    private readonly RalteRelDbContext            _db;
    /// <summary>
    /// Every draft built here goes to StagePostAsync, and expense reversals go to ReverseAsync, so
    /// all writes to the journal pass through this service.
    /// </summary>
    private readonly IJournalingService         _journaling;
    /// <summary>
    /// Only the sale posting logs; the other methods return the staging errors without logging.
    /// </summary>
    private readonly ILogger<PostingService>    _logger;

    // Standard chart codes
    private static class Codes
    {
        public const string Cash         = "1101";
        public const string Bank         = "1102";
        public const string AR           = "1103";
        public const string Inventory    = "1104";
        /// <summary>
        /// Lookups match Account.Code exactly as a string, so these shorter codes must equal the
        /// stored codes character for character.
        /// </summary>
        public const string AP           = "21";
        public const string TaxPayable   = "22";
        public const string Sales        = "41";
        public const string SalesReturns = "42";
        public const string COGS         = "51";
        public const string MiscExpense  = "59";
    }

    // Cache accounts by code to avoid repeated round trips per document
    private readonly Dictionary<string, Account> _accountCache = new();

    /// <summary>
    /// Stores the dependencies only; the account cache belongs to this instance and lives exactly
    /// as long as it does.
    /// </summary>
    public PostingService(
        RalteRelDbContext         db,
        IJournalingService      journaling,
        ILogger<PostingService> logger)
    {
        _db         = db;
        _journaling = journaling;
        _logger     = logger;
    }

    // =====================================================================
    // Sale posting
    //
    //   Cash legs:  Dr Cash/Bank  / Cr Sales  / Cr Tax
    //   Credit leg: Dr AR        / Cr Sales  / Cr Tax
    //   COGS:       Dr COGS      / Cr Inventory
    // =====================================================================

    public async Task<Result> PostSaleAsync(
        Core.Entities.Sales.SaleInvoice invoice,
        IReadOnlyDictionary<PaymentMethod, decimal> paymentSplit,
        decimal cogsTotal,
        CancellationToken ct = default)
    {
        // The invoice currency is used for every line, including COGS and the payment split
        // amounts, which are taken as already being in that currency.
        var currency = invoice.Total.CurrencyCode;
        var lines    = new List<JournalLineDraft>();

        // --- Cash / Bank ---
        foreach (var (method, amount) in paymentSplit)
        {
            // Zero or negative splits add no line. For example, Cash 0 and Card 150 produce a
            // single Bank debit of 150.
            if (amount <= 0m) continue;

            // Card and bank transfer both debit Bank, credit sales debit AR, and any other method
            // falls back to Cash with the enum name as its memo.
            var (accountCode, memo) = method switch
            {
                PaymentMethod.Cash        => (Codes.Cash, "نقدي"),
                PaymentMethod.Card        => (Codes.Bank, "بطاقة"),
                PaymentMethod.BankTransfer=> (Codes.Bank, "تحويل بنكي"),
                PaymentMethod.Credit      => (Codes.AR,   "بيع آجل"),
                _                         => (Codes.Cash, method.ToString()),
            };

            // A missing account ends the method here; the lines built so far are dropped and
            // nothing is staged.
            var account = await GetAccountAsync(accountCode, ct);
            if (account is null)
                return Result.Fail($"حساب {accountCode} غير موجود في دليل الحسابات.");

            // Each split becomes its own debit line, so two splits that both map to Bank give two
            // Bank lines rather than one merged line.
            lines.Add(new JournalLineDraft(
                AccountId: account.Id,
                Debit:     new Money(amount, currency),
                Credit:    Money.Zero(currency),
                Description: $"{invoice.InvoiceNumber} — {memo}"));
        }

        // --- Sales revenue ---
        var taxAmount    = invoice.TaxAmount.Amount;
        // Revenue is net of tax. A total of 115 with tax of 15 credits Sales 100 and Tax 15,
        // balancing payment debits of 115.
        var salesAmount  = invoice.Total.Amount - taxAmount;

        // The sales account is resolved even when the net amount is zero, so a chart without it
        // fails every sale.
        var salesAccount = await GetAccountAsync(Codes.Sales, ct);
        if (salesAccount is null) return Result.Fail("حساب المبيعات غير موجود.");

        // A zero or negative net amount adds no revenue line.
        if (salesAmount > 0m)
        {
            lines.Add(new JournalLineDraft(
                AccountId:    salesAccount.Id,
                Debit:        Money.Zero(currency),
                Credit:       new Money(salesAmount, currency),
                Description:  $"إيراد بيع {invoice.InvoiceNumber}"));
        }

        // --- Tax collected ---
        if (taxAmount > 0m)
        {
            // Looked up only when tax is positive, so untaxed sales still post on a chart that
            // lacks the tax account.
            var taxAccount = await GetAccountAsync(Codes.TaxPayable, ct);
            if (taxAccount is null) return Result.Fail("حساب الضرائب المستحقة غير موجود.");

            lines.Add(new JournalLineDraft(
                AccountId:    taxAccount.Id,
                Debit:        Money.Zero(currency),
                Credit:       new Money(taxAmount, currency),
                Description:  $"ضريبة بيع {invoice.InvoiceNumber}"));
        }

        // --- COGS (only if items have an inventory cost) ---
        if (cogsTotal > 0m)
        {
            // Both accounts are fetched before the combined null check, so each code is cached
            // even if the other one is missing.
            var cogsAccount = await GetAccountAsync(Codes.COGS, ct);
            var inventoryAccount = await GetAccountAsync(Codes.Inventory, ct);

            if (cogsAccount is null || inventoryAccount is null)
                return Result.Fail("حسابات COGS / المخزون غير موجودة.");

            // Positional order is account, debit, credit, description. A COGS total of 60 gives Dr
            // COGS 60 and Cr Inventory 60, a pair that balances on its own.
            lines.Add(new JournalLineDraft(cogsAccount.Id,
                new Money(cogsTotal, currency), Money.Zero(currency),
                $"تكلفة بضاعة بيع {invoice.InvoiceNumber}"));

            lines.Add(new JournalLineDraft(inventoryAccount.Id,
                Money.Zero(currency), new Money(cogsTotal, currency),
                $"خروج مخزون {invoice.InvoiceNumber}"));
        }

        // The entry is dated to the invoice date and tagged with the Sales module and the invoice
        // id.
        var draft = new JournalEntryDraft(
            EntryDate:        invoice.InvoiceDate,
            Description:      $"بيع {invoice.InvoiceNumber}",
            Reference:        invoice.InvoiceNumber,
            SourceModule:     JournalSource.Sales,
            SourceDocumentId: invoice.Id,
            Lines:            lines);

        // The staging result carries an error list, which is joined into the warning and passed
        // back unchanged.
        var result = await _journaling.StagePostAsync(draft, ct);
        if (!result.Success)
            _logger.LogWarning(
                "Sale posting failed for {Invoice}: {Errors}",
                invoice.InvoiceNumber, string.Join(" · ", result.Errors));

        return result.Success ? Result.Ok() : Result.Fail(result.Errors);
    }

    // =====================================================================
    // Sale return
    //
    //   Dr Sales Returns / Cr Cash or AR
    //   Dr Inventory     / Cr COGS (if physical return)
    // =====================================================================

    public async Task<Result> PostReturnAsync(
        Core.Entities.Sales.SaleInvoice originalInvoice,
        Money refundAmount,
        Money cogsRestored,
        Shared.Enums.RefundMethod method,
        string referenceNumber,
        CancellationToken ct = default)
    {
        // The currency comes from the refund, and cogsRestored is placed on its lines as given.
        var currency = refundAmount.CurrencyCode;
        var lines    = new List<JournalLineDraft>();

        // --- Sales return (contra-revenue) — we don't separately account tax on returns ---
        var returnsAccount = await GetAccountAsync(Codes.SalesReturns, ct);
        if (returnsAccount is null) return Result.Fail("حساب مرتجعات المبيعات غير موجود.");

        // The whole refund is debited to returns with no separate tax leg, so any tax inside the
        // refund amount lands in this account too.
        lines.Add(new JournalLineDraft(returnsAccount.Id,
            refundAmount, Money.Zero(currency),
            $"إرجاع {referenceNumber}"));

        // --- Customer-side leg ---
        var fundingCode = method == Shared.Enums.RefundMethod.Cash ? Codes.Cash : Codes.AR;
        // A cash refund credits Cash; every other refund method credits AR. Either way the credit
        // equals the refund and balances the returns debit.
        var funding     = await GetAccountAsync(fundingCode, ct);
        if (funding is null) return Result.Fail($"حساب {fundingCode} غير موجود.");

        lines.Add(new JournalLineDraft(funding.Id,
            Money.Zero(currency), refundAmount,
            method == Shared.Enums.RefundMethod.Cash ? "نقدي مردود" : "إضافة لرصيد العميل"));

        // --- Restock leg (if physical) ---
        if (cogsRestored.Amount > 0m)
        {
            // The restock pair is added only when a positive cost comes back, for example when
            // goods are physically returned.
            var inventory = await GetAccountAsync(Codes.Inventory, ct);
            var cogs      = await GetAccountAsync(Codes.COGS, ct);

            if (inventory is null || cogs is null)
                return Result.Fail("حسابات COGS / المخزون غير موجودة.");

            // This mirrors the sale's COGS pair in reverse: Inventory is debited and COGS credited
            // by the same amount.
            lines.Add(new JournalLineDraft(inventory.Id,
                cogsRestored, Money.Zero(currency),
                $"إعادة مخزون من {referenceNumber}"));

            lines.Add(new JournalLineDraft(cogs.Id,
                Money.Zero(currency), cogsRestored,
                $"عكس تكلفة من {referenceNumber}"));
        }

        // The entry is dated to the current UTC time, not the invoice date. It points at the
        // original invoice id under the Refund module, so it stays distinct from the sale entry.
        var draft = new JournalEntryDraft(
            EntryDate:        DateTime.UtcNow,
            Description:      $"إرجاع {referenceNumber} على {originalInvoice.InvoiceNumber}",
            Reference:        referenceNumber,
            SourceModule:     JournalSource.Refund,
            SourceDocumentId: originalInvoice.Id,
            Lines:            lines);

        // Staging errors are returned without a log entry.
        var result = await _journaling.StagePostAsync(draft, ct);
        return result.Success ? Result.Ok() : Result.Fail(result.Errors);
    }

    // =====================================================================
    // Customer payment
    //   Dr Cash/Bank  / Cr AR
    // =====================================================================

    public async Task<Result> PostCustomerPaymentAsync(
        Core.Entities.Treasury.Payment payment,
        CancellationToken ct = default)
    {
        var currency    = payment.Amount.CurrencyCode;
        // Credit and any unlisted method fall back to Cash; only card and bank transfer map to
        // Bank.
        var fundingCode = payment.PaymentMethod switch
        {
            PaymentMethod.Cash         => Codes.Cash,
            PaymentMethod.Card         => Codes.Bank,
            PaymentMethod.BankTransfer => Codes.Bank,
            _                          => Codes.Cash,
        };

        // Both accounts are resolved before the check, so one failure message covers a missing
        // funding account or a missing AR account.
        var funding = await GetAccountAsync(fundingCode, ct);
        var ar      = await GetAccountAsync(Codes.AR, ct);

        if (funding is null || ar is null)
            return Result.Fail("حسابات الصندوق/البنك/العملاء غير موجودة.");

        // Debit funding and credit AR for the same payment amount, so the entry balances by
        // construction.
        var lines = new List<JournalLineDraft>
        {
            new(funding.Id, payment.Amount, Money.Zero(currency),
                Description: $"تحصيل {payment.PaymentNumber}"),
            new(ar.Id, Money.Zero(currency), payment.Amount,
                Description: $"تخفيض رصيد عميل {payment.PaymentNumber}"),
        };

        // Tagged with the Payments module and the payment id, dated to the payment date.
        var draft = new JournalEntryDraft(
            EntryDate:        payment.PaymentDate,
            Description:      $"تحصيل عميل {payment.PaymentNumber}",
            Reference:        payment.PaymentNumber,
            SourceModule:     JournalSource.Payments,
            SourceDocumentId: payment.Id,
            Lines:            lines);

        var result = await _journaling.StagePostAsync(draft, ct);
        return result.Success ? Result.Ok() : Result.Fail(result.Errors);
    }

    // =====================================================================
    // Supplier payment
    //   Dr AP / Cr Cash/Bank
    // =====================================================================

    public async Task<Result> PostSupplierPaymentAsync(
        Core.Entities.Treasury.Payment payment,
        CancellationToken ct = default)
    {
        var currency    = payment.Amount.CurrencyCode;
        // Uses the same method-to-account mapping as customer payments.
        var fundingCode = payment.PaymentMethod switch
        {
            PaymentMethod.Cash         => Codes.Cash,
            PaymentMethod.Card         => Codes.Bank,
            PaymentMethod.BankTransfer => Codes.Bank,
            _                          => Codes.Cash,
        };

        var funding = await GetAccountAsync(fundingCode, ct);
        var ap      = await GetAccountAsync(Codes.AP, ct); // accounts payable

        if (funding is null || ap is null)
            return Result.Fail("حسابات الصندوق/البنك/الموردين غير موجودة.");

        // This is the mirror of the customer payment: AP is debited and the cash or bank account
        // is credited.
        var lines = new List<JournalLineDraft>
        {
            new(ap.Id, payment.Amount, Money.Zero(currency),
                Description: $"تخفيض رصيد مورد {payment.PaymentNumber}"),
            new(funding.Id, Money.Zero(currency), payment.Amount,
                Description: $"دفع {payment.PaymentNumber}"),
        };

        // Supplier and customer payments share the Payments module; within one entry only the
        // lines and description tell them apart.
        var draft = new JournalEntryDraft(
            EntryDate:        payment.PaymentDate,
            Description:      $"دفع مورد {payment.PaymentNumber}",
            Reference:        payment.PaymentNumber,
            SourceModule:     JournalSource.Payments,
            SourceDocumentId: payment.Id,
            Lines:            lines);

        var result = await _journaling.StagePostAsync(draft, ct);
        return result.Success ? Result.Ok() : Result.Fail(result.Errors);
    }

    // =====================================================================
    // Expense posting
    //   Dr Expense account / Cr Cash/Bank
    // =====================================================================

    public async Task<Result> PostExpenseAsync(
        Core.Entities.Treasury.Expense expense,
        CancellationToken ct = default)
    {
        var currency       = expense.Amount.CurrencyCode;
        // The category name must match a map key exactly under ordinal comparison; unknown or
        // differently spelled names fall back to MiscExpense.
        var expenseCode    = ExpenseCategoryToCode.GetValueOrDefault(expense.CategoryName, Codes.MiscExpense);
        var fundingCode    = expense.PaymentMethod switch
        {
            PaymentMethod.Cash         => Codes.Cash,
            PaymentMethod.Card         => Codes.Bank,
            PaymentMethod.BankTransfer => Codes.Bank,
            _                          => Codes.Cash,
        };

        // The expense account code comes from the category map, so a mapped code that is missing
        // from the chart fails the posting.
        var expenseAccount = await GetAccountAsync(expenseCode, ct);
        var funding        = await GetAccountAsync(fundingCode, ct);

        if (expenseAccount is null || funding is null)
            return Result.Fail("حسابات المصروف / الصندوق غير موجودة.");

        // Line descriptions are the raw category name and the payment method enum name.
        var lines = new List<JournalLineDraft>
        {
            new(expenseAccount.Id, expense.Amount, Money.Zero(currency), expense.CategoryName),
            new(funding.Id, Money.Zero(currency), expense.Amount, expense.PaymentMethod.ToString()),
        };

        // There is no reference number. The Expenses module plus the expense id is the key
        // PostExpenseReversalAsync uses to find this entry again.
        var draft = new JournalEntryDraft(
            EntryDate:        expense.ExpenseDate,
            Description:      $"مصروف — {expense.CategoryName}",
            Reference:        null,
            SourceModule:     JournalSource.Expenses,
            SourceDocumentId: expense.Id,
            Lines:            lines);

        var result = await _journaling.StagePostAsync(draft, ct);
        return result.Success ? Result.Ok() : Result.Fail(result.Errors);
    }

    /// <summary>
    /// Finds the first unreversed Expenses entry for this expense id, loading its lines, and hands
    /// its id to the journaling service for reversal.
    /// </summary>
    public async Task<Result> PostExpenseReversalAsync(
        Core.Entities.Treasury.Expense expense,
        CancellationToken ct = default)
    {
        // Find the original journal entry and reverse it
        var original = await _db.JournalEntries
            .Include(e => e.Lines)
            .Where(e => e.SourceModule == JournalSource.Expenses
                        && e.SourceDocumentId == expense.Id
                        && !e.Reversed)
            .FirstOrDefaultAsync(ct);

        // With no matching unreversed entry the method reports success without changing anything,
        // so repeating the call after a reversal also succeeds.
        if (original is null)
            return Result.Ok(); // No entry to reverse

        // The journaling service builds and records the reversing entry and returns its result
        // directly.
        return await _journaling.ReverseAsync(original.Id, "حذف مصروف", ct);
    }

    // =====================================================================
    // Helpers
    // =====================================================================

    private static readonly Dictionary<string, string> ExpenseCategoryToCode =
        new(StringComparer.Ordinal)
        {
            ["إيجار"]          = "52",
            ["كهرباء"]          = "53",
            ["ماء"]             = "53",
            ["غاز"]             = "53",
            ["إنترنت/تليفون"]   = "55",
            ["رواتب"]            = "54",
            ["مرتبات"]           = "54",
            ["نقل"]             = "58",
            ["صيانة"]           = "56",
            ["تنظيف"]           = "56",
            ["ضرائب"]           = "57",
            ["تأمين"]           = "59",
            ["مستهلكات"]         = "56",
            ["متفرقات"]          = "59",
        };

    /// <summary>
    /// Returns the account for a code, querying the database only on the first request for each
    /// code on this instance.
    /// </summary>
    private async Task<Account?> GetAccountAsync(string code, CancellationToken ct)
    {
        // A hit returns whatever was stored, including a stored null for a code that was not
        // found.
        if (_accountCache.TryGetValue(code, out var cached)) return cached;

        // Read without tracking, since callers use the account only for its Id.
        var account = await _db.Accounts
            .AsNoTracking()
            .FirstOrDefaultAsync(a => a.Code == code, ct);

        // The result is stored even when null, so a missing code is not queried again while this
        // instance lives and keeps failing postings that need it.
        _accountCache[code] = account!;
        return account;
    }
}
