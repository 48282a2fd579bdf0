/*
 * Immutable records for one month's expense total and count, broken down per category.
 */
using RalteRel.Core.ValueObjects;

namespace RalteRel.Business.Expenses;

public sealed record MonthlySummary(
    int Year,
    int Month,
    Money Total,
    int Count,
    IReadOnlyList<CategoryTotal> ByCategory);

/// <summary>
/// CategoryId is nullable, so a row can carry a total without a category id.
/// </summary>
public sealed record CategoryTotal(Guid? CategoryId, string CategoryName, Money Total, int Count);
