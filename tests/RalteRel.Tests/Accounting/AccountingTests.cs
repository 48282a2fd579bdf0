/*
 * Exercises the accounting services end to end, each test on its own fresh TestHost. Journal
 * entries are posted by hand or staged by the posting service from sales, returns, payments and
 * expenses, then checked through account balances, a ledger, the reports and the period-close
 * service. The helpers at the bottom build one-sided lines, wrap them in manual drafts, look
 * accounts up by seeded code and turn saved entries into leg strings such as "1101+50" for a debit
 * or "41-100" for a credit, so most assertions compare plain lists. Staged postings reach the
 * database only when the test saves, which Stage does after checking the result.
 */
using Microsoft.EntityFrameworkCore;
using RalteRel.Accounting;
using RalteRel.Accounting.Close;
using RalteRel.Accounting.Posting;
using RalteRel.Accounting.Reports;
using RalteRel.Core.Common;
using RalteRel.Core.Entities.Accounting;
using RalteRel.Core.Entities.Sales;
using RalteRel.Core.Entities.Treasury;
using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;

namespace RalteRel.Tests.Accounting;

public class AccountingTests
{
    /// <summary>
    /// A fixed UTC date in May 2024 keeps entry numbers and fiscal periods predictable. The report
    /// test uses UtcNow instead, because its ranges are built from today.
    /// </summary>
    private static readonly DateTime May10 = new(2024, 5, 10, 9, 0, 0, DateTimeKind.Utc);

    [Fact]
    public async Task Chart_of_accounts_shows_balances_as_list_and_tree_and_a_ledger_runs_on()
    {
        await using var host = await TestHost.CreateAsync();
        // These are seeded account codes, bound to the test's names cash, capital, rent and sales.
        var (cash, capital, rent, sales) = (await Id(host, "1101"), await Id(host, "31"), await Id(host, "52"), await Id(host, "41"));
        await Post(host, May10, Dr(cash, 1000), Cr(capital, 1000));
        await Post(host, May10.AddDays(1), Dr(rent, 300), Cr(cash, 300));
        await Post(host, May10.AddDays(2), Dr(cash, 50), Cr(sales, 50));
        var accounts = host.Get<IAccountService>();

        var flat = await accounts.GetFlatListAsync();
        // 32 is the seeded chart as it stands, since nothing here adds accounts.
        Assert.Equal(32, flat.Count);
        // Balances show on each account's normal side as positive numbers: cash is 1000 - 300 + 50
        // = 750 as a debit, while capital 1000 and sales 50 are credits.
        Assert.Equal([750m, 1000m, 300m, 50m], new[] { "1101", "31", "52", "41" }.Select(c => flat.Single(n => n.Code == c).CurrentBalance.Amount));

        var tree = await accounts.GetTreeAsync();
        Assert.Equal(["1", "2", "3", "4", "5"], tree.Select(n => n.Code));
        Assert.Equal(["11", "12"], tree[0].Children.Select(n => n.Code));
        // Each root sums its branch. Root 1 holds only cash at 750 and root 2 has nothing, while
        // roots 3, 4 and 5 carry capital 1000, sales 50 and rent 300.
        Assert.Equal([750m, 0m, 1000m, 50m, 300m], tree.Select(n => n.CurrentBalance.Amount));

        // The range starts on May 11, so the May 10 debit of 1000 gets no row but still opens the
        // running balance: 1000 - 300 = 700, then 700 + 50 = 750.
        var ledger = await accounts.GetLedgerAsync(cash, new DateRange(new(2024, 5, 11), new(2024, 5, 31)));
        Assert.Equal([(0m, 300m, 700m), (50m, 0m, 750m)], ledger.Select(l => (l.Debit.Amount, l.Credit.Amount, l.RunningBalance.Amount)));
    }

    [Fact]
    public async Task Balanced_manual_entry_is_posted_and_reversed_once()
    {
        await using var host = await TestHost.CreateAsync();
        var journal = host.Get<IJournalingService>();
        var posted = await journal.PostAsync(Draft(May10, Dr(await Id(host, "1101"), 100), Cr(await Id(host, "31"), 100)));
        Assert.True(posted.Success);
        var entry = await journal.GetByIdAsync(posted.Value);
        // An entry number is the entry year plus a six-digit sequence, and this is the first entry
        // of 2024.
        Assert.Equal(("JE-2024-000001", JournalStatus.Posted), (entry!.EntryNumber, entry.Status));

        Assert.True((await journal.ReverseAsync(posted.Value, "خطأ")).Success);
        // The same call fails the second time because the entry is already reversed, and the
        // two-entry list below shows that no third entry was made.
        Assert.False((await journal.ReverseAsync(posted.Value, "خطأ")).Success);
        var entries = await Entries(host, JournalSource.Manual, null);
        // Ordering by number puts the original first, and the reversal swaps every debit and
        // credit.
        Assert.Equal([["1101+100", "31-100"], ["1101-100", "31+100"]], entries.Select(Legs));
        Assert.True(entries[0].Reversed);
        // The reversal refers back to the original's number through Reference.
        Assert.Equal(entries[0].EntryNumber, entries[1].Reference);
    }

    [Fact]
    public async Task Entries_staged_before_one_save_get_their_own_numbers_and_one_period()
    {
        await using var host = await TestHost.CreateAsync();
        var journal = host.Get<IJournalingService>();
        var (cash, capital) = (await Id(host, "1101"), await Id(host, "31"));
        // Both drafts are staged before anything is saved, so numbering and period creation must
        // account for pending entries.
        Assert.True((await journal.StagePostAsync(Draft(May10, Dr(cash, 100), Cr(capital, 100)))).Success);
        Assert.True((await journal.StagePostAsync(Draft(May10, Dr(cash, 50), Cr(capital, 50)))).Success);
        await host.Db.SaveChangesAsync();

        // The two entries get 000001 and 000002, and only one row is created for May 2024.
        Assert.Equal(["JE-2024-000001", "JE-2024-000002"], await host.Db.JournalEntries.Select(e => e.EntryNumber).OrderBy(n => n).ToListAsync());
        Assert.Equal(1, await host.Db.FiscalPeriods.CountAsync(p => p.Year == 2024 && p.Month == 5));
    }

    [Fact]
    public async Task Unbalanced_one_line_and_closed_period_entries_are_refused()
    {
        await using var host = await TestHost.CreateAsync();
        var journal = host.Get<IJournalingService>();
        var (cash, capital) = (await Id(host, "1101"), await Id(host, "31"));

        // A 100 debit against a 90 credit and a one-line draft are each refused, and only a
        // fragment of the first error text is matched.
        Assert.Contains("غير متوازن", (await journal.PostAsync(Draft(May10, Dr(cash, 100), Cr(capital, 90)))).Errors[0]);
        Assert.Contains("سطرين", (await journal.PostAsync(Draft(May10, Dr(cash, 100)))).Errors[0]);
        var close = host.Get<IPeriodCloseService>();
        // The 2024 periods are fetched before May is closed, and the result is not used.
        await close.GetPeriodsAsync(2024);
        Assert.True((await close.CloseMonthAsync(2024, 5)).Success);
        Assert.Contains("مغلقة", (await journal.PostAsync(Draft(May10, Dr(cash, 100), Cr(capital, 100)))).Errors[0]);
        // None of the three refused attempts left an entry behind.
        Assert.False(await host.Db.JournalEntries.AnyAsync());
    }

    [Fact]
    public async Task Business_events_post_balanced_entries_to_their_accounts()
    {
        await using var host = await TestHost.CreateAsync();
        var posting = host.Get<IPostingService>();
        var now = DateTime.UtcNow;

        var invoice = new SaleInvoice { InvoiceNumber = "INV-1", InvoiceDate = now, Total = E(115), TaxAmount = E(15) };
        var split = new Dictionary<PaymentMethod, decimal> { [PaymentMethod.Cash] = 50, [PaymentMethod.Card] = 40, [PaymentMethod.Credit] = 25 };
        // Total 115 includes tax 15, so 41 is credited 100 and 22 is credited 15. The split debits
        // 1101 50, 1102 40 and 1103 25, which sum to 115. The cost of 60 is debited to 51 and
        // credited to 1104.
        await Stage(host, posting.PostSaleAsync(invoice, split, 60));
        Assert.Equal(["1101+50", "1102+40", "1103+25", "41-100", "22-15", "51+60", "1104-60"], Legs((await Entries(host, JournalSource.Sales, invoice.Id)).Single()));

        // The return of 23 is credited to the customer, so it debits 42 and reduces 1103. Its cost
        // of 12 goes back from 51 into 1104.
        await Stage(host, posting.PostReturnAsync(invoice, E(23), E(12), RefundMethod.CreditToCustomer, "RFD-1"));
        Assert.Equal(["42+23", "1103-23", "1104+12", "51-12"], Legs((await Entries(host, JournalSource.Refund, invoice.Id)).Single()));

        var received = new Payment { PaymentNumber = "PAY-1", PaymentDate = now, PaymentMethod = PaymentMethod.BankTransfer, Amount = E(30) };
        // A bank transfer lands on 1102, the same account as the card share above, and settles
        // 1103.
        await Stage(host, posting.PostCustomerPaymentAsync(received));
        Assert.Equal(["1102+30", "1103-30"], Legs((await Entries(host, JournalSource.Payments, received.Id)).Single()));

        var paid = new Payment { PaymentNumber = "PAY-2", PaymentDate = now, PaymentMethod = PaymentMethod.Cash, Amount = E(20) };
        // A supplier payment in cash debits 21 and credits 1101.
        await Stage(host, posting.PostSupplierPaymentAsync(paid));
        Assert.Equal(["21+20", "1101-20"], Legs((await Entries(host, JournalSource.Payments, paid.Id)).Single()));

        var expense = new Expense { ExpenseDate = now, CategoryName = "إيجار", Amount = E(40), PaymentMethod = PaymentMethod.Card };
        await Stage(host, posting.PostExpenseAsync(expense));
        // Reversing the expense stages a mirrored entry and marks the first one Reversed.
        await Stage(host, posting.PostExpenseReversalAsync(expense));
        var entries = await Entries(host, JournalSource.Expenses, expense.Id);
        Assert.Equal([["52+40", "1102-40"], ["52-40", "1102+40"]], entries.Select(Legs));
        Assert.True(entries[0].Reversed);
    }

    [Fact]
    public async Task Reports_follow_posted_entries_and_the_balance_sheet_balances()
    {
        await using var host = await TestHost.CreateAsync();
        var posting = host.Get<IPostingService>();
        var now = DateTime.UtcNow;
        var today = DateOnly.FromDateTime(now);
        await Post(host, now, Dr(await Id(host, "1101"), 1000), Cr(await Id(host, "31"), 1000));
        var invoice = new SaleInvoice { InvoiceNumber = "INV-1", InvoiceDate = now, Total = E(115), TaxAmount = E(15) };
        await Stage(host, posting.PostSaleAsync(invoice, new Dictionary<PaymentMethod, decimal> { [PaymentMethod.Cash] = 115 }, 60));
        await Stage(host, posting.PostReturnAsync(invoice, E(23), E(12), RefundMethod.Cash, "RFD-1"));
        await Stage(host, posting.PostExpenseAsync(new Expense { ExpenseDate = now, CategoryName = "إيجار", Amount = E(40), PaymentMethod = PaymentMethod.Cash }));
        var reports = host.Get<IAccountingReports>();

        // Debits are cash 1000 + 115 - 23 - 40 = 1052, plus cost 60 - 12 = 48, returns 23 and
        // expense 40, giving 1163. Credits are capital 1000, sales 100, tax 15 and inventory 60 -
        // 12 = 48, also 1163.
        var trial = await reports.GetTrialBalanceAsync(today);
        Assert.Equal((1163m, 1163m, true), (trial.TotalDebit.Amount, trial.TotalCredit.Amount, trial.IsBalanced));

        // Net sales are 100 - 23 = 77, gross profit is 77 - 48 = 29, and net income is 29 - 40 =
        // -11.
        var income = await reports.GetIncomeStatementAsync(new DateRange(new(today.Year, 1, 1), today));
        Assert.Equal([100m, 23m, 77m, 48m, 29m, 40m, -11m], new[] { income.Revenues.Sum(l => l.Amount.Amount), income.ContraRevenues.Sum(l => l.Amount.Amount),
            income.NetSales.Amount, income.Cogs.Amount, income.GrossProfit.Amount, income.OperatingExpenses.Amount, income.NetIncome.Amount });

        var sheet = await reports.GetBalanceSheetAsync(today);
        // Assets are cash 1052 less the inventory credit of 48, giving 1004. Equity is capital
        // 1000 plus the -11 of net income, giving 989, so liabilities 15 + 989 match the 1004.
        Assert.Equal((1004m, 15m, 989m, true), (sheet.Assets.Total.Amount, sheet.Liabilities.Total.Amount, sheet.Equity.Total.Amount, sheet.IsBalanced));
    }

    [Fact]
    public async Task Month_closes_only_without_draft_entries_and_reopens_unless_locked()
    {
        await using var host = await TestHost.CreateAsync();
        var close = host.Get<IPeriodCloseService>();
        var periods = await close.GetPeriodsAsync(2024);
        Assert.Equal(Enumerable.Range(1, 12), periods.Select(p => p.Month));
        Assert.All(periods, p => Assert.Equal(FiscalPeriodStatus.Open, p.Status));
        // Index 1 is February, and 2024 is a leap year, so that period ends on the 29th.
        Assert.Equal(new DateOnly(2024, 2, 29), periods[1].EndDate);

        // A draft dated in the last hour of March 31 UTC, added straight to the context without
        // lines, is enough to stop March from closing.
        var draft = new JournalEntry { EntryNumber = "JE-D", EntryDate = new(2024, 3, 31, 23, 0, 0, DateTimeKind.Utc), Description = "مسودة", Status = JournalStatus.Draft };
        host.Db.JournalEntries.Add(draft);
        await host.Db.SaveChangesAsync();
        Assert.False((await close.CloseMonthAsync(2024, 3)).Success);
        draft.Status = JournalStatus.Posted;
        await host.Db.SaveChangesAsync();
        Assert.True((await close.CloseMonthAsync(2024, 3)).Success);
        // Index 2 is March.
        Assert.Equal(FiscalPeriodStatus.Closed, (await close.GetPeriodsAsync(2024))[2].Status);

        Assert.True((await close.ReopenAsync(2024, 3)).Success);
        var march = (await close.GetPeriodsAsync(2024))[2];
        // Reopening returns March to Open and clears ClosedAt.
        Assert.Equal((FiscalPeriodStatus.Open, (DateTime?)null), (march.Status, march.ClosedAt));
        // Locked is set directly on the tracked period, and a locked month is refused on reopen.
        march.Status = FiscalPeriodStatus.Locked;
        await host.Db.SaveChangesAsync();
        Assert.False((await close.ReopenAsync(2024, 3)).Success);
    }

    private static Money E(decimal amount) => Money.EGP(amount);
    /// <summary>
    /// Every amount is in EGP, and Dr and Cr put the amount on one side with zero on the other.
    /// </summary>
    private static JournalLineDraft Dr(Guid account, decimal amount) => new(account, E(amount), E(0));
    private static JournalLineDraft Cr(Guid account, decimal amount) => new(account, E(0), E(amount));
    /// <summary>
    /// Every draft here is manual, with one fixed description and no reference or source document.
    /// </summary>
    private static JournalEntryDraft Draft(DateTime date, params JournalLineDraft[] lines) => new(date, "قيد يدوي", null, JournalSource.Manual, null, lines);

    /// <summary>
    /// The null-forgiving access throws if the seeded chart lacks the code.
    /// </summary>
    private static async Task<Guid> Id(TestHost host, string code) => (await host.Get<IAccountService>().GetByCodeAsync(code))!.Id;

    private static async Task Post(TestHost host, DateTime date, params JournalLineDraft[] lines) =>
        Assert.True((await host.Get<IJournalingService>().PostAsync(Draft(date, lines))).Success);

    /// <summary>Posting only stages its entry; like the program's callers, the test then saves.</summary>
    private static async Task Stage(TestHost host, Task<Result> posting)
    {
        // The errors are joined into the assertion message, so a failed posting shows why.
        var result = await posting;
        Assert.True(result.Success, string.Join(", ", result.Errors));
        // Saving makes the staged entry visible to Entries, which queries the store.
        await host.Db.SaveChangesAsync();
    }

    /// <summary>The saved entries of one source document, each checked to balance.</summary>
    private static async Task<List<JournalEntry>> Entries(TestHost host, JournalSource source, Guid? document)
    {
        // Lines and their accounts are loaded because Legs prints account codes. Ordering by
        // number keeps an original ahead of its reversal.
        var entries = await host.Db.JournalEntries.AsNoTracking().Include(e => e.Lines).ThenInclude(l => l.Account)
            .Where(e => e.SourceModule == source && e.SourceDocumentId == document).OrderBy(e => e.EntryNumber).ToListAsync();
        // Each entry's debit total must equal its credit total, whatever the test checks next.
        Assert.All(entries, e => Assert.Equal(e.Lines.Sum(l => l.Debit.Amount), e.Lines.Sum(l => l.Credit.Amount)));
        return entries;
    }

    /// <summary>
    /// Lines are read in DisplayOrder. A line with a debit prints as code+debit and any other line
    /// as code-credit; the 0.## format drops trailing zeros, so 50.00 prints as 50.
    /// </summary>
    private static string[] Legs(JournalEntry entry) => entry.Lines.OrderBy(l => l.DisplayOrder)
        .Select(l => l.Debit.Amount > 0 ? $"{l.Account.Code}+{l.Debit.Amount:0.##}" : $"{l.Account.Code}-{l.Credit.Amount:0.##}").ToArray();
}
