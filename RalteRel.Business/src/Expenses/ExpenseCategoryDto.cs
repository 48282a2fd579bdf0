/*
 * Immutable records for expense categories; the create request carries only Name, IsRecurring and
 * Icon.
 */
namespace RalteRel.Business.Expenses;

public sealed record ExpenseCategoryDto(Guid Id, string Name, bool IsRecurring, bool IsSystem, string? Icon);

public sealed record CreateExpenseCategoryRequest(string Name, bool IsRecurring, string? Icon);
