/*
 * Builds a fixed chart of accounts from the static tuple table and inserts it in a single save,
 * but only when the Accounts table is empty. SeedAsync walks the table in order and turns each row
 * into an Account. It derives the account's level from the code length and links it to a parent
 * created earlier in the same loop, looked up through a code-keyed dictionary. Every account takes
 * its currency from the first Settings row, falling back to EGP, and opens with a zero balance in
 * that currency.
 */
using RalteRel.Core.Entities.Accounting;
using RalteRel.Shared.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace RalteRel.Data.Seeding;

/// <summary>
/// Seeds the '<see cref="AccountingSeeder.ChartOfAccounts"/>'.
/// Idempotent: does nothing if any accounts already exist. Must run after SystemSeeder
/// (which creates the Settings row used for the currency code).
/// </summary>
public sealed class AccountingSeeder
{
    private readonly RalteRelDbContext _db;
    private readonly ILogger<AccountingSeeder> _logger;

    public AccountingSeeder(RalteRelDbContext db, ILogger<AccountingSeeder> logger)
    {
        _db = db;
        _logger = logger;
    }

    /// <summary>
    /// (Code, ParentCode?, NameAr, AccountType, IsHeader, IsControlAccount).
    /// Arabic names only.
    /// </summary>
    public static readonly (string Code, string? ParentCode, string NameAr, AccountType Type, bool IsHeader, bool IsControl)[] ChartOfAccounts =
    [
        // Assets
        ("1", null,  "الأصول", AccountType.Asset, true, false),
        ("11", "1",  "الأصول المتداولة", AccountType.Asset, true, false),
        ("1101", "11", "الصندوق", AccountType.Asset, false, false),
        ("1102", "11", "البنك", AccountType.Asset, false, false),
        ("1103", "11", "العملاء (مدينون)", AccountType.Asset, false, true),
        ("1104", "11", "المخزون", AccountType.Asset, false, false),
        ("1105", "11", "ضرائب قابلة للاسترداد", AccountType.Asset, false, false),
        ("12", "1",  "الأصول الثابتة", AccountType.Asset, true, false),
        ("1201", "12", "المعدات", AccountType.Asset, false, false),
        ("1202", "12", "الأثاث والديكور", AccountType.Asset, false, false),
        // Liabilities
        ("2", null,  "الخصوم", AccountType.Liability, true, false),
        ("21", "2",  "الموردون (دائنون)", AccountType.Liability, false, true),
        ("22", "2",  "ضرائب مستحقة الدفع", AccountType.Liability, false, false),
        ("23", "2",  "رواتب مستحقة", AccountType.Liability, false, false),
        // Equity
        ("3", null,  "حقوق الملكية", AccountType.Equity, true, false),
        ("31", "3",  "رأس المال", AccountType.Equity, false, false),
        ("32", "3",  "الأرباح المحتجزة", AccountType.Equity, false, false),
        ("33", "3",  "ملخص الدخل", AccountType.Equity, false, false),
        // Revenue
        ("4", null,  "الإيرادات", AccountType.Revenue, true, false),
        ("41", "4",  "المبيعات", AccountType.Revenue, false, false),
        ("42", "4",  "مرتجعات المبيعات", AccountType.Revenue, false, false),
        ("43", "4",  "خصومات المبيعات", AccountType.Revenue, false, false),
        // Expenses
        ("5", null,  "المصروفات", AccountType.Expense, true, false),
        ("51", "5",  "تكلفة البضاعة المباعة", AccountType.Expense, false, false),
        ("52", "5",  "الإيجار", AccountType.Expense, false, false),
        ("53", "5",  "الكهرباء والماء", AccountType.Expense, false, false),
        ("54", "5",  "الرواتب", AccountType.Expense, false, false),
        ("55", "5",  "الإنترنت والاتصالات", AccountType.Expense, false, false),
        ("56", "5",  "صيانة ومستهلكات", AccountType.Expense, false, false),
        ("57", "5",  "ضرائب ورسوم", AccountType.Expense, false, false),
        ("58", "5",  "نقل ومواصلات", AccountType.Expense, false, false),
        ("59", "5",  "مصروفات أخرى", AccountType.Expense, false, false),
    ];

    /// <summary>
    /// Inserts every table row as a system account, or nothing if any account already exists; a
    /// partially filled Accounts table is also skipped, not completed.
    /// </summary>
    public async Task SeedAsync(CancellationToken ct = default)
    {
        if (await _db.Accounts.AnyAsync(ct))
        {
            _logger.LogDebug("Chart of accounts already seeded; skipping.");
            return;
        }

        // With no Settings row, or a null CurrencyCode on it, the currency falls back to "EGP",
        // and that code goes on both CurrencyCode and the zero opening balance.
        var currencyCode = (await _db.Settings.FirstOrDefaultAsync(ct))?.CurrencyCode ?? "EGP";

        // First pass: create all accounts, remember by Code.
        var byCode = new Dictionary<string, Account>();
        // Parent lookup only finds codes added earlier in this loop, so the table must list each
        // parent before its children, as "11" follows "1" and "1101" follows "11".
        foreach (var (code, parentCode, nameAr, type, isHeader, isControl) in ChartOfAccounts)
        {
            // Level comes from code length alone: "1" gives 0, "11" gives 1, and "1101" (or any
            // code of three or more characters) gives 2.
            var account = new Account
            {
                Code = code,
                NameAr = nameAr,
                AccountType = type,
                IsHeader = isHeader,
                IsControlAccount = isControl,
                IsSystem = true,
                CurrencyCode = currencyCode,
                OpeningBalance = RalteRel.Core.ValueObjects.Money.Zero(currencyCode),
                Level = code.Length switch { 1 => 0, 2 => 1, _ => 2 },
            };
            // A root row (null ParentCode) or a parent code not yet in the dictionary leaves
            // Parent unset without any error.
            if (parentCode is not null && byCode.TryGetValue(parentCode, out var parent))
            {
                account.Parent = parent;
            }
            _db.Accounts.Add(account);
            // The indexer overwrites on a repeated code, so a later duplicate would become the
            // parent for rows that follow it, while both rows are still added.
            byCode[code] = account;
        }

        // All accounts go to the database in this one call; parent links are set through
        // navigation properties, so no foreign key is assigned by hand.
        await _db.SaveChangesAsync(ct);
        // The logged count is the table length, which matches the number of accounts added in the
        // loop above.
        _logger.LogInformation("Seeded {Count} accounts in chart of accounts.", ChartOfAccounts.Length);
    }
}
