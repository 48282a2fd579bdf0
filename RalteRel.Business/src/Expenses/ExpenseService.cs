/*
 * Manages expenses and their categories over the EF Core context: paged search, category list,
 * create and delete, expense create, update and delete, and a monthly per-currency summary.
 * Creating or deleting an expense has two side effects before the single save. A Cash expense
 * stages a cash-register record through the treasury service, outgoing on create and incoming on
 * delete. Every expense also gets an accounting posting or reversal through the posting service.
 * Updates are limited to fields those records do not depend on, so amount, currency and payment
 * method stay as first saved, and validation failures come back as Result values carrying Arabic
 * messages.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteRel.Accounting.Posting;
using RalteRel.Business.Authentication;
using RalteRel.Business.Treasury;
using RalteRel.Core.Common;
using RalteRel.Core.Entities.Treasury;
using RalteRel.Data;
using RalteRel.Shared.Enums;

namespace RalteRel.Business.Expenses
{
    /// <summary>
    /// المصروفات — يوقّع مستند محاسبي (المصروف المباشر)، والتصنيفات قابلة للإدارة للمدير.
    /// </summary>
    public sealed class ExpenseService : IExpenseService
    {
        private readonly RalteRelDbContext _db;
        /// <summary>
        /// Read only for the Username written into log messages.
        /// </summary>
        private readonly CurrentUserService _session;
        /// <summary>
        /// Used to read the current cash balance before a Cash expense and to stage cash-register
        /// records on create and delete.
        /// </summary>
        private readonly ITreasuryService _treasury;
        private readonly IPostingService _posting;
        private readonly ILogger<ExpenseService> _logger;

        public ExpenseService(RalteRelDbContext db, CurrentUserService session, ITreasuryService treasury,
            IPostingService posting, ILogger<ExpenseService> logger)
        {
            _db = db;
            _session = session;
            _treasury = treasury;
            _posting = posting;
            _logger = logger;
        }

        public async Task<PagedResult<ExpenseListItem>> SearchAsync(ExpenseSearchQuery query, CancellationToken ct = default)
        {
            // Paging is normalised rather than rejected: page 0 becomes 1 and a page size of 500
            // becomes 200, so page 3 with size 20 skips 40 rows.
            var page = Math.Max(1, query.Page);
            var pageSize = Math.Clamp(query.PageSize, 1, 200);
            var q = _db.Expenses.AsNoTracking().AsQueryable();

            if (query.CategoryId is { } cid) q = q.Where(e => e.CategoryId == cid);
            if (query.FromDate is { } fromD)
            {
                // The DateOnly bounds are treated as UTC days; the lower bound starts at midnight
                // and the upper bound uses TimeOnly.MaxValue so the whole last day is included.
                var fromDt = fromD.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
                q = q.Where(e => e.ExpenseDate >= fromDt);
            }
            if (query.ToDate is { } toD)
            {
                var toDt = toD.ToDateTime(TimeOnly.MaxValue, DateTimeKind.Utc);
                q = q.Where(e => e.ExpenseDate <= toDt);
            }
            if (!string.IsNullOrWhiteSpace(query.Text))
            {
                var t = query.Text.Trim();
                // Text matches anywhere in the category name or in non-null notes, and the
                // database's LIKE rules decide case sensitivity.
                q = q.Where(e => EF.Functions.Like(e.CategoryName, $"%{t}%") || (e.Notes != null && EF.Functions.Like(e.Notes, $"%{t}%")));
            }

            // The count runs on the filtered query before paging, so total is the number of all
            // matches, not of the returned page.
            var total = await q.CountAsync(ct);
            // Newest expenses come first; rows sharing an ExpenseDate get no further ordering.
            var items = await q.OrderByDescending(e => e.ExpenseDate)
                .Skip((page - 1) * pageSize).Take(pageSize)
                .Select(e => new ExpenseListItem(e.Id, e.ExpenseDate, e.CategoryId, e.CategoryName, e.Amount, e.PaymentMethod, e.Notes, e.AttachmentPath))
                .ToListAsync(ct);
            return new PagedResult<ExpenseListItem>(items, total, page, pageSize);
        }

        // =====================================================================
        // التصنيفات (Categories CRUD — Admin)
        // =====================================================================

        public async Task<List<ExpenseCategoryDto>> GetCategoriesAsync(CancellationToken ct = default) =>
            await _db.ExpenseCategories.AsNoTracking()
                .OrderBy(c => c.Name)
                .Select(c => new ExpenseCategoryDto(c.Id, c.Name, c.IsRecurring, c.IsSystem, c.Icon))
                .ToListAsync(ct);

        public async Task<Result<Guid>> CreateCategoryAsync(CreateExpenseCategoryRequest req, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(req.Name)) return Result<Guid>.Fail("اسم التصنيف مطلوب.");
            var name = req.Name.Trim();
            // The name is trimmed before the duplicate check, so " Rent " and "Rent" collide; the
            // comparison follows the database's string equality.
            if (await _db.ExpenseCategories.AnyAsync(c => c.Name == name, ct))
                return Result<Guid>.Fail("اسم التصنيف موجود مسبقاً.");

            // User-made categories are never marked IsSystem, which leaves them deletable by
            // DeleteCategoryAsync; a blank icon is stored as null.
            var cat = new ExpenseCategory
            {
                Name = name,
                IsRecurring = req.IsRecurring,
                Icon = string.IsNullOrWhiteSpace(req.Icon) ? null : req.Icon.Trim(),
                IsSystem = false,
            };
            _db.ExpenseCategories.Add(cat);
            await _db.SaveChangesAsync(ct);
            _logger.LogInformation("Created expense category {Name} by {User}.", name, _session.Username);
            return Result<Guid>.Ok(cat.Id);
        }

        public async Task<Result> DeleteCategoryAsync(Guid id, CancellationToken ct = default)
        {
            // Checks run in order: missing category, system category, then any expense still
            // pointing at it; only when all pass is the row removed.
            var cat = await _db.ExpenseCategories.FirstOrDefaultAsync(c => c.Id == id, ct);
            if (cat is null) return Result.Fail("التصنيف غير موجود.");
            if (cat.IsSystem) return Result.Fail("لا يمكن حذف تصنيف افتراضي.");
            var hasLinks = await _db.Expenses.AnyAsync(e => e.CategoryId == id, ct);
            if (hasLinks) return Result.Fail("هناك مصروفات مرتبطة بهذا التصنيف. لا يمكن الحذف.");
            _db.ExpenseCategories.Remove(cat);
            await _db.SaveChangesAsync(ct);
            return Result.Ok();
        }

        public async Task<Result<Guid>> CreateAsync(CreateExpenseRequest req, CancellationToken ct = default)
        {
            if (req.Amount.Amount <= 0) return Result<Guid>.Fail("المبلغ يجب أن يكون أكبر من صفر.");
            // A category name is required even when CategoryId is supplied, because the typed name
            // is the fallback when the id is not found.
            if (string.IsNullOrWhiteSpace(req.CategoryName)) return Result<Guid>.Fail("اختر تصنيف المصروف.");

            var name = req.CategoryName.Trim();

            // When the id resolves, the stored category name replaces the typed one; when it does
            // not, the typed name is kept and the unresolved id is still saved on the expense.
            if (req.CategoryId is { } cid)
            {
                var cat = await _db.ExpenseCategories.AsNoTracking().FirstOrDefaultAsync(c => c.Id == cid, ct);
                if (cat is not null) name = cat.Name;
            }
            if (req.PaymentMethod == PaymentMethod.Cash)
            {
                // The balance is read in the expense's own currency; with a balance of 100 an
                // expense of 150 fails, while an expense of exactly 100 passes because the test is
                // strictly less-than.
                var balance = await _treasury.GetCurrentBalanceAsync(req.Amount.CurrencyCode, ct);
                if (balance.Amount < req.Amount.Amount)
                    return Result<Guid>.Fail($"الرصيد النقدي ({balance.Amount:N2}) أقل من المصروف.");
            }
            // ExpenseDate goes through ToUniversalTime, so a value of unspecified kind is treated
            // as local time before conversion.
            var expense = new Expense
            {
                ExpenseDate = req.ExpenseDate.ToUniversalTime(),
                CategoryId = req.CategoryId,
                CategoryName = name,
                Amount = req.Amount,
                PaymentMethod = req.PaymentMethod,
                AttachmentPath = req.AttachmentPath,
                Notes = req.Notes
            };
            _db.Expenses.Add(expense);

            // === Cash register: a Cash expense reduces the till (a settled outgoing entry) ===
            if (req.PaymentMethod == PaymentMethod.Cash)
                _treasury.StageRecord(CashDirection.Out, CashSource.Expense, req.Amount, nameof(Expense),
                    expense.Id, null, name + (string.IsNullOrWhiteSpace(req.Notes) ? "" : " — " + req.Notes));

            // SaveChangesAsync runs only after the cash record is staged and the posting call
            // returns, so anything those calls track on the same context is saved with the expense
            // in one call.
            await _posting.PostExpenseAsync(expense, ct);   // مستند محاسبي
            await _db.SaveChangesAsync(ct);
            _logger.LogInformation("Created expense {Category} {Amount} by {User}.", name, req.Amount, _session.Username);
            return Result<Guid>.Ok(expense.Id);
        }

        public async Task<Result> UpdateAsync(UpdateExpenseRequest req, CancellationToken ct = default)
        {
            // The entity is loaded tracked so the assignments below are saved by SaveChangesAsync;
            // existence is checked before the amount and name validations.
            var existing = await _db.Expenses.FirstOrDefaultAsync(e => e.Id == req.Id, ct);
            if (existing is null) return Result.Fail("المصروف غير موجود.");
            if (req.Amount.Amount <= 0) return Result.Fail("المبلغ يجب أن يكون أكبر من صفر.");
            if (string.IsNullOrWhiteSpace(req.CategoryName)) return Result.Fail("اختر تصنيف المصروف.");
            // القيد/السند مرتبطان بالمبلغ وطريقة الدفع — لذا التعديل مقصور على الوصف والتاريخ والتصنيف.
            // لتغيير مبلغ/طريقة الدفع: احذف المصروف وأنشئه من جديد.
            if (existing.PaymentMethod != req.PaymentMethod || existing.Amount.Amount != req.Amount.Amount ||
                existing.Amount.CurrencyCode != req.Amount.CurrencyCode)
                return Result.Fail("لتعديل المبلغ أو طريقة الدفع، احذف المصروف وأنشئه من جديد.");

            // Reaching here means amount, currency and payment method all equal the stored values;
            // a change of currency alone, with the same amount, is refused as well.
            existing.ExpenseDate = req.ExpenseDate.ToUniversalTime();
            existing.CategoryId = req.CategoryId;
            // CategoryName is checked as in CreateAsync, but the category id is not looked up to
            // replace the name.
            existing.CategoryName = req.CategoryName.Trim();
            existing.AttachmentPath = req.AttachmentPath;
            existing.Notes = req.Notes;
            await _db.SaveChangesAsync(ct);
            return Result.Ok();
        }

        public async Task<Result> DeleteAsync(Guid id, CancellationToken ct = default)
        {
            // Loaded tracked because Remove below needs the entity instance.
            var existing = await _db.Expenses.FirstOrDefaultAsync(e => e.Id == id, ct);
            if (existing is null) return Result.Fail("المصروف غير موجود.");
            // === Cash register: undo a Cash expense by staging a settled deposit (reversal) ===
            if (existing.PaymentMethod == PaymentMethod.Cash)
            {
                // The reversal reuses the stored amount and the expense id, mirroring the outgoing
                // record staged in CreateAsync, with a description made of a fixed prefix plus the
                // category name.
                _treasury.StageRecord(CashDirection.In, CashSource.Expense, existing.Amount, nameof(Expense),
                    existing.Id, null, "إلغاء مصروف " + existing.CategoryName);
            }

            // The reversal is requested while the entity is still present, before Remove marks it
            // deleted, and everything is saved by the one SaveChangesAsync below.
            await _posting.PostExpenseReversalAsync(existing, ct); // قيد/سند عكسي للترحيل
            _db.Expenses.Remove(existing);
            await _db.SaveChangesAsync(ct);
            _logger.LogInformation("Deleted expense {Id} by {User}.", id, _session.Username);
            return Result.Ok();
        }

        /// <summary>
        /// Totals count only the month's rows stored in the given currency; the grouping key
        /// includes the name, so one category saved under two names yields two rows.
        /// </summary>
        public async Task<MonthlySummary> GetMonthlySummaryAsync(int year, int month, string currency, CancellationToken ct = default)
        {
            // An invalid month or year makes the DateTime constructor throw
            // ArgumentOutOfRangeException; for month 12, AddMonths rolls the end over to January
            // of the next year.
            var monthStart = new DateTime(year, month, 1, 0, 0, 0, DateTimeKind.Utc);
            var monthEnd = monthStart.AddMonths(1);
            // The range is half-open, with the month's start included and next month's first
            // instant excluded, and only amounts stored in the requested currency are loaded.
            var rows = await _db.Expenses.AsNoTracking()
                .Where(e => e.ExpenseDate >= monthStart && e.ExpenseDate < monthEnd && e.Amount.CurrencyCode == currency)
                .Select(e => new { e.CategoryId, e.CategoryName, e.Amount.Amount })
                .ToListAsync(ct);

            // Sums and grouping run in memory over the projected rows; two rows of 30 and 20 with
            // the same category id and name become one CategoryTotal of 50 with count 2, and an
            // empty month yields a zero total and an empty list.
            var total = rows.Sum(r => r.Amount);
            var byCat = rows.GroupBy(r => new { r.CategoryId, r.CategoryName })
                .Select(g => new CategoryTotal(g.Key.CategoryId, g.Key.CategoryName,
                    new Core.ValueObjects.Money(g.Sum(x => x.Amount), currency), g.Count()))
                .OrderByDescending(c => c.Total.Amount)
                .ToList();
            // The count passed here is of expense rows, not of categories.
            return new MonthlySummary(year, month, new Core.ValueObjects.Money(total, currency), rows.Count, byCat);
        }
    }
}
