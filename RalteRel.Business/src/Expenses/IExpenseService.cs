/*
 * Declares expense operations: paged search, listing, creating and deleting categories, creating,
 * updating and deleting expenses, and a monthly summary for one currency. Each create method
 * returns the new record's Guid inside a Result, while update and delete return a plain Result.
 */
using RalteRel.Core.Common;
using RalteRel.Shared.Enums;

namespace RalteRel.Business.Expenses;

public interface IExpenseService
{
    Task<PagedResult<ExpenseListItem>> SearchAsync(ExpenseSearchQuery query, CancellationToken ct = default);

    // Categories
    Task<List<ExpenseCategoryDto>> GetCategoriesAsync(CancellationToken ct = default);
    Task<Result<Guid>> CreateCategoryAsync(CreateExpenseCategoryRequest req, CancellationToken ct = default);
    Task<Result> DeleteCategoryAsync(Guid id, CancellationToken ct = default);

    // Expenses
    Task<Result<Guid>> CreateAsync(CreateExpenseRequest req, CancellationToken ct = default);
    Task<Result> UpdateAsync(UpdateExpenseRequest req, CancellationToken ct = default);
    Task<Result> DeleteAsync(Guid id, CancellationToken ct = default);

    /// <summary>خلاصه هزینه‌های یک ماه.</summary>
    Task<MonthlySummary> GetMonthlySummaryAsync(int year, int month, string currency, CancellationToken ct = default);
}
